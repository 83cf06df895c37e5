/*
 * Polynomial smooth minimum and maximum, which blend two inputs within a band set by k instead of
 * switching sharply between them. Variants also carry a derivative, and a few easing curves on [0,
 * 1] are included.
 */
namespace Riverheim.Util.Mathematics {

public static class Smoothing {

  /// <summary>
  /// A value paired with its derivative. The Val overloads blend the derivative alongside the
  /// value.
  /// </summary>
  public struct Val {
    public double x, dx;
    public Val (double x, double dx) { this.x = x; this.dx = dx; }
  }

  /// <summary>
  /// The blend width is 6k: zclamp falls from 1 at a = b to 0 once |a - b| &gt;= 6k, and the result
  /// lies k * zclamp^3 below the plain minimum. For example, a = 0, b = 1, k = 0.5 gives zclamp =
  /// 2/3 and a result of about -0.148. Equal inputs always give m - k.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
  public static double Min (double a, double b, double k) {
    double m = Rmath.Min(a, b);
    if (k <= 0)
      return m;
    double x = k * 6;
    double zclamp = Rmath.Max(0, x - Rmath.Abs(a - b)) / x;
    return m - zclamp * zclamp * zclamp * k;
  }

  /// <summary>
  /// In the derivative blend, b.dx gets weight w: 0.5 * zclamp^2 when a is smaller, and the
  /// complement otherwise. At a = b both derivatives count half; far apart, the smaller input's
  /// derivative wins.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
  public static Val Min (Val a, Val b, double k) {
    double m = Rmath.Min(a.x, b.x);
    if (k <= 0)
      return new Val(m, a.x < b.x ? a.dx : b.dx);
    double x = k * 6;
    double zclamp = Rmath.Max(0, x - Rmath.Abs(a.x - b.x)) / x;
    double zclampsqr = zclamp * zclamp;
    double w = a.x < b.x ? 0.5 * zclampsqr : (1 - 0.5 * zclampsqr);
    return new Val(m - zclamp * zclampsqr * k, Rmath.UnclampedLerp(w, a.dx, b.dx));
  }

  /// <summary>
  /// Mirror of Min: the same cubic term is added above the plain maximum.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
  public static double Max (double a, double b, double k) {
    double m = Rmath.Max(a, b);
    if (k <= 0)
      return m;
    double x = k * 6;
    double zclamp = Rmath.Max(0, x - Rmath.Abs(a - b)) / x;
    return m + zclamp * zclamp * zclamp * k;
  }

  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
  public static Val Max (Val a, Val b, double k) {
    double m = Rmath.Max(a.x, b.x);
    if (k <= 0)
      return new Val(m, a.x > b.x ? a.dx : b.dx);
    double x = k * 6;
    double zclamp = Rmath.Max(0, x - Rmath.Abs(a.x - b.x)) / x;
    double zclampsqr = zclamp * zclamp;
    double w = a.x > b.x ? 0.5 * zclampsqr : (1 - 0.5 * zclampsqr);
    return new Val(m + zclamp * zclampsqr * k, Rmath.UnclampedLerp(w, a.dx, b.dx));
  }

  /// <summary>
  /// Returns 1 at x = 1 and k / (1 + k) at x = 0.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
  public static double ClampLower(double x, double k) { return x * x / (x + k) - 1 / (1 + k) + 1; }
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
  public static double ClampUpper(double x, double k) { return 1 - ClampLower(1 - x, k); }
  /// <summary>
  /// Maps 0 to 0 and 1 to 1. Small k keeps the curve near x, and large k pushes it toward x^2; for
  /// example, k = 1 sends 0.5 to 1/3.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
  public static double EaseIn(double x, double k) { return x * x * (1 + k) / (x + k); }
  /// <summary>
  /// EaseIn reflected through the point (0.5, 0.5).
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
  public static double EaseOut(double x, double k) { return 1 - EaseIn(1 - x, k); }

}

}
