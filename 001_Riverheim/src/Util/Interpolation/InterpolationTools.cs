/*
 * Bicubic interpolation over a 4×4 patch of samples, the patch's rows running along y and its
 * columns along x, with t in [0, 1] between the two middle samples of each axis. The basis matrix
 * turns the powers (1, t, t², t³) into the four sample weights of one axis.
 */
namespace Riverheim.Util.Interpolation {

public static class InterpolationTools {

  /// C1 and interpolating: passes through the middle samples.
  public static readonly Rfloat4X4 MatrixCatmullRom = new Rfloat4X4(
     0,  2,  0,  0,
    -1,  0,  1,  0,
     2, -5,  4, -1,
    -1,  3, -3,  1) / 2.0;

  /// C2 and a partition of unity, but not interpolating.
  public static readonly Rfloat4X4 MatrixBSpline = new Rfloat4X4(
     1,  4,  1,  0,
    -3,  0,  3,  0,
     3, -6,  3,  0,
    -1,  3, -3,  1) / 6.0;

  public static double Bicubic (Rfloat2 frac, Rfloat4X4 values, Rfloat4X4 basis) {
    Rfloat4 wx = Powers(frac.x) * basis;
    Rfloat4 wy = Powers(frac.y) * basis;
    // wy * values blends the rows, leaving one value per column, which wx then blends.
    return Rfloat4.Dot(wy * values, wx);
  }

  /// The gradient is per unit of frac; callers scale it to world units.
  public static (double value, Rfloat2 gradient) BicubicWithGradient (Rfloat2 frac, Rfloat4X4 values, Rfloat4X4 basis) {
    Rfloat4 wx = Powers(frac.x) * basis;
    Rfloat4 wy = Powers(frac.y) * basis;
    Rfloat4 dwx = DerivedPowers(frac.x) * basis;
    Rfloat4 dwy = DerivedPowers(frac.y) * basis;
    Rfloat4 columns = wy * values;
    return (Rfloat4.Dot(columns, wx), new Rfloat2(Rfloat4.Dot(columns, dwx), Rfloat4.Dot(dwy * values, wx)));
  }

  private static Rfloat4 Powers (double t) => new Rfloat4(1, t, t * t, t * t * t);

  private static Rfloat4 DerivedPowers (double t) => new Rfloat4(0, 1, 2 * t, 3 * t * t);
}

}
