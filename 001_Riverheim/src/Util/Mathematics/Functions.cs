/*
 * Small scalar shaping helpers: saturating and sigmoid curves, a Gaussian, a bump added onto a
 * ramp, and a softmax that cannot overflow.
 */
namespace Riverheim.Util.Mathematics {
public static class Functions {
  private const System.Runtime.CompilerServices.MethodImplOptions INLINE = System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining;

  /// <summary>
  /// Returns x^p / (x^p + midpoint^p). The result is 0 at x = 0, exactly 0.5 at x = midpoint, and
  /// approaches 1 for large x. Negative x counts as 0.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(INLINE)]
  public static double Saturation(double x, double midpoint, double p) {
    double v = Rmath.Pow(Rmath.Max(0.0, x), p);
    return v / (v + Rmath.Pow(midpoint, p));
  }

  /// <summary>
  /// The negated comparison also sends a NaN temperature to 0.5.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(INLINE)]
  public static double Sigmoid (double value, double temp = 1.0) {
    if (!(temp > 0))
      return 0.5;
    return 1.0 / (1.0 + Rmath.Exp(-value/temp));
  }

  /// <summary>
  /// Algebraic sigmoid: 0.5 at x = 0 with slope 0.25 there, the same as the logistic curve, but it
  /// approaches 0 and 1 much more slowly.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(INLINE)]
  public static double SoftSigmoid (double x, double temp = 1.0) {
    if (temp <= 0)
      return 0.5;
    x /= temp;
    return 0.5 * (1 + x / Rmath.Sqrt(4 + x*x));
  }

  [System.Runtime.CompilerServices.MethodImpl(INLINE)]
  public static double Tanh (double value) {
    return 2.0 / (1.0 + Rmath.Exp(-2.0 * value)) - 1.0;
  }

  [System.Runtime.CompilerServices.MethodImpl(INLINE)]
  public static double Gauss (double x, double nSigmas) {
    return Gauss2(x * x, nSigmas);
  }

  /// <summary>
  /// Takes the squared distance, so no square root is needed. At x = 1 the result is exp(-nSigmas^2
  /// / 2), which places x = 1 at nSigmas standard deviations.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(INLINE)]
  public static double Gauss2 (double x2, double nSigmas) {
    return Rmath.Exp(-0.5 * nSigmas * nSigmas * x2);
  }

  /// <summary>
  /// Zero at 0, 0.5 and 1; positive on (0, 0.5) and negative on (0.5, 1). For example, 0.25 gives
  /// 0.140625.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(INLINE)]
  private static double PolySinglet (double x) {
    return -8 * x * x * (x - 1) * (x - 1) * (2 * x - 1);
  }

  [System.Runtime.CompilerServices.MethodImpl(INLINE)]
  public static double ShapeStep(double x, double start, double end, double magnitude = 1.0) {
    return x + (end - start) * magnitude * PolySinglet(Rmath.InverseLerp(x, start, end));
  }

  /// <summary>
  /// Subtracting the maximum keeps every exponent at or below zero, so Exp cannot overflow, and the
  /// normalized result is unchanged. An empty array gives an empty result.
  /// </summary>
  public static double[] Softmax (this double[] values, double temperature = 1.0) {
    double max = double.MinValue;
    foreach (double v in values)
      if (max < v)
        max = v;

    double tempInv = 1.0 / temperature;
    double denom = 0.0;
    double[] result = new double[values.Length];
    for (int i = 0; i < values.Length; i++) {
      result[i] = Rmath.Exp(tempInv * (values[i] - max));
      denom += result[i];
    }

    for (int i = 0; i < values.Length; i++)
      result[i] /= denom;

    return result;
  }
}

}
