/*
 * Cubic smooth maximum and minimum (Smoothing.Max and Smoothing.Min), optionally with the blend:
 * the weight of b in [0, 1], to mix other quantities of a and b the same way.
 */
using Riverheim.Util.Mathematics;

namespace Riverheim.Util.Interpolation {

public static class SmoothMax {

  public static double Cubic (double a, double b, double k) => Smoothing.Max(a, b, k);

  public static double Cubic (double a, double b, double k, out double blend) {
    blend = Blend(a > b, a, b, k);
    return Smoothing.Max(a, b, k);
  }

  /// Half the squared closeness on the side of the winner: 0 or 1 far apart, 0.5 when equal.
  internal static double Blend (bool aWins, double a, double b, double k) {
    double z = k > 0 ? Rmath.Max(0, 6 * k - Rmath.Abs(a - b)) / (6 * k) : 0;
    return aWins ? 0.5 * z * z : 1 - 0.5 * z * z;
  }
}

public static class SmoothMin {

  public static double Cubic (double a, double b, double k) => Smoothing.Min(a, b, k);

  public static double Cubic (double a, double b, double k, out double blend) {
    blend = SmoothMax.Blend(a < b, a, b, k);
    return Smoothing.Min(a, b, k);
  }
}

}
