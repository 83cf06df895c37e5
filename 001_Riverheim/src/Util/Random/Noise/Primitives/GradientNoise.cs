/*
 * Deterministic lattice gradient noise in 2D and 3D, keyed by a seed. Each sample floors the
 * coordinates to find the containing unit cell and hashes every corner with the seed to pick a
 * gradient from a fixed table. It takes the dot product of that gradient with the sample's offset
 * from the corner, blends the corner results with Smooth5-faded weights, and multiplies by a fixed
 * scale constant. Each corner's contribution depends only on the hash of its integer coordinates
 * and the offset, so the same seed and coordinates always give the same value. Besides scalar
 * noise, there is a two-component variant and a variant whose corners add a constant offset.
 */
using Riverheim.Util.Mathematics;

namespace Riverheim.Util.Random.Noise.Primitives {

public static class GradientNoise {

  /// <summary>
  /// Sixteen unit vectors spaced 22.5 degrees apart, the first at 11.25 degrees from the x axis, so
  /// none lies on an axis. The table length matches the 4-bit masks used to index it.
  /// </summary>
  private static readonly Rfloat2[] Gradients2D = {
       new Rfloat2( 0.9807852804032304,  0.1950903220161283),
       new Rfloat2( 0.8314696123025452,  0.5555702330196022),
       new Rfloat2( 0.5555702330196022,  0.8314696123025452),
       new Rfloat2( 0.1950903220161283,  0.9807852804032304),
       new Rfloat2(-0.1950903220161283,  0.9807852804032304),
       new Rfloat2(-0.5555702330196022,  0.8314696123025452),
       new Rfloat2(-0.8314696123025452,  0.5555702330196022),
       new Rfloat2(-0.9807852804032304,  0.1950903220161283),
       new Rfloat2(-0.9807852804032304, -0.1950903220161283),
       new Rfloat2(-0.8314696123025452, -0.5555702330196022),
       new Rfloat2(-0.5555702330196022, -0.8314696123025452),
       new Rfloat2(-0.1950903220161283, -0.9807852804032304),
       new Rfloat2( 0.1950903220161283, -0.9807852804032304),
       new Rfloat2( 0.5555702330196022, -0.8314696123025452),
       new Rfloat2( 0.8314696123025452, -0.5555702330196022),
       new Rfloat2( 0.9807852804032304, -0.1950903220161283)
  };

  /// <summary>
  /// Thirty-two unit vectors: the eight normalized cube diagonals plus twenty-four others, all of
  /// length 1. The count matches the 5-bit mask used in the 3D Grad.
  /// </summary>
  private static readonly Rfloat3[] Gradients3D = {
       new Rfloat3( 0.577350269189626,  0.577350269189626,  0.577350269189626),
       new Rfloat3( 0.577350269189626,  0.577350269189626, -0.577350269189626),
       new Rfloat3( 0.577350269189626, -0.577350269189626,  0.577350269189626),
       new Rfloat3( 0.577350269189626, -0.577350269189626, -0.577350269189626),
       new Rfloat3(-0.577350269189626,  0.577350269189626,  0.577350269189626),
       new Rfloat3(-0.577350269189626,  0.577350269189626, -0.577350269189626),
       new Rfloat3(-0.577350269189626, -0.577350269189626,  0.577350269189626),
       new Rfloat3(-0.577350269189626, -0.577350269189626, -0.577350269189626),
       new Rfloat3( 0.000000000000000,  0.356822089773090,  0.934172358962716),
       new Rfloat3( 0.000000000000000,  0.356822089773090, -0.934172358962716),
       new Rfloat3( 0.000000000000000, -0.356822089773090,  0.934172358962716),
       new Rfloat3( 0.000000000000000, -0.356822089773090, -0.934172358962716),
       new Rfloat3( 0.356822089773090,  0.934172358962716,  0.000000000000000),
       new Rfloat3( 0.356822089773090, -0.934172358962716,  0.000000000000000),
       new Rfloat3(-0.356822089773090,  0.934172358962716,  0.000000000000000),
       new Rfloat3(-0.356822089773090, -0.934172358962716,  0.000000000000000),
       new Rfloat3( 0.934172358962716,  0.000000000000000,  0.356822089773090),
       new Rfloat3( 0.934172358962716,  0.000000000000000, -0.356822089773090),
       new Rfloat3(-0.934172358962716,  0.000000000000000,  0.356822089773090),
       new Rfloat3(-0.934172358962716,  0.000000000000000, -0.356822089773090),
       new Rfloat3( 0.525731112119134,  0.000000000000000,  0.850650808352040),
       new Rfloat3( 0.850650808352040,  0.525731112119134,  0.000000000000000),
       new Rfloat3( 0.000000000000000,  0.850650808352040,  0.525731112119134),
       new Rfloat3( 0.525731112119134,  0.000000000000000, -0.850650808352040),
       new Rfloat3( 0.000000000000000,  0.850650808352040, -0.525731112119134),
       new Rfloat3( 0.000000000000000, -0.850650808352040,  0.525731112119134),
       new Rfloat3( 0.850650808352040, -0.525731112119134,  0.000000000000000),
       new Rfloat3( 0.000000000000000, -0.850650808352040, -0.525731112119134),
       new Rfloat3(-0.850650808352040,  0.525731112119134,  0.000000000000000),
       new Rfloat3(-0.525731112119134,  0.000000000000000,  0.850650808352040),
       new Rfloat3(-0.525731112119134,  0.000000000000000, -0.850650808352040),
       new Rfloat3(-0.850650808352040, -0.525731112119134,  0.000000000000000)
  };

  private const System.Runtime.CompilerServices.MethodImplOptions INLINE = System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining;

  //=================================================================================
  //=== 2D NOISE ===================================================================
  //=================================================================================

  [System.Runtime.CompilerServices.MethodImpl(INLINE)]
  private static Rfloat2 Grad (uint hash) {
    // Only the low four bits of the hash pick the gradient. VGrad and WiggledGrad use the next
    // four bits for a second, separate choice.
    return Gradients2D[hash & 0b1111];
  }

  [System.Runtime.CompilerServices.MethodImpl(INLINE)]
  private static double Grad (uint seed, int x, int y, double u, double v) {
    // (u, v) is the sample's offset from this corner, so each corner contributes a linear ramp
    // that passes through zero at the corner itself.
    Rfloat2 g = Grad(HashTools.IntHash32(seed, x, y));
    return g.x * u + g.y * v;
  }

  public static double Sample (uint seed, double x, double y) {
    int x0 = Rmath.FloorToInt(x);
    int y0 = Rmath.FloorToInt(y);
    // x and y now hold the position relative to the cell's lower corner.
    x -= x0;
    y -= y0;

    // The faded weights are used only for blending. The raw offsets still feed the dot products,
    // so each corner's ramp stays linear while the transition between corners is smoothed.
    double u = Rmath.Smooth5(x);
    double v = Rmath.Smooth5(y);

    const double SCALE = 1.43815;
    // Corners at x0+1 see offset x - 1 and corners at y0+1 see y - 1, giving the sample's offset
    // from each of the four corners.
    return SCALE * Rmath.UnclampedLerp(v,
               Rmath.UnclampedLerp(u, Grad(seed, x0  , y0  , x    , y    ), Grad(seed, x0+1, y0  , x-1.0, y    )),
               Rmath.UnclampedLerp(u, Grad(seed, x0  , y0+1, x    , y-1.0), Grad(seed, x0+1, y0+1, x-1.0, y-1.0))
             );
  }

  [System.Runtime.CompilerServices.MethodImpl(INLINE)]
  private static Rfloat2 VGrad (uint seed, int x, int y, double u, double v) {
    // One hash serves both components: bits 0-3 choose the gradient for the x output and bits 4-7
    // the gradient for the y output. The two outputs are therefore two different noise fields on
    // the same lattice.
    uint hash = HashTools.IntHash32(seed, x, y);
    Rfloat2 g0 = Grad(hash);
    Rfloat2 g1 = Grad(hash >> 4);
    return new Rfloat2(g0.x * u + g0.y * v, g1.x * u + g1.y * v);
  }

  /// <summary>
  /// Two-component form of Sample, with the same cell lookup, fading, blending and scale applied to
  /// each component.
  /// </summary>
  public static Rfloat2 SampleVector (uint seed, double x, double y) {
    int x0 = Rmath.FloorToInt(x);
    int y0 = Rmath.FloorToInt(y);
    x -= x0;
    y -= y0;

    double u = Rmath.Smooth5(x);
    double v = Rmath.Smooth5(y);

    const double SCALE = 1.43815;
    return SCALE * Rfloat2.UnclampedLerp(v,
               Rfloat2.UnclampedLerp(u, VGrad(seed, x0  , y0  , x    , y    ), VGrad(seed, x0+1, y0  , x-1.0, y    )),
               Rfloat2.UnclampedLerp(u, VGrad(seed, x0  , y0+1, x    , y-1.0), VGrad(seed, x0+1, y0+1, x-1.0, y-1.0))
             );
  }

  [System.Runtime.CompilerServices.MethodImpl(INLINE)]
  private static double WiggledGrad (uint seed, int x, int y, double u, double v) {
    uint hash = HashTools.IntHash32(seed, x, y);
    Rfloat2 g00 = Gradients2D[hash & 0b1111];
    Rfloat2 g11 = Gradients2D[(hash >> 4) & 0b1111];
    // Expands to g00 · (u, v) + 0.225 * (g00 · g11): the usual ramp plus a per-corner constant.
    // Because both gradients have unit length, that constant lies between -0.225 and 0.225, so the
    // noise gains value offsets at the corners as well as slopes.
    return g00.x * (u + 0.225 * g11.x) + g00.y * (v + 0.225 * g11.y);
  }

  /// <summary>
  /// Same cell lookup and blending as Sample, but with WiggledGrad at the corners and its own scale
  /// constant.
  /// </summary>
  public static double SampleWiggled (uint seed, double x, double y) {
    int x0 = Rmath.FloorToInt(x);
    int y0 = Rmath.FloorToInt(y);
    x -= x0;
    y -= y0;

    double u = Rmath.Smooth5(x);
    double v = Rmath.Smooth5(y);

    const double SCALE = 1.10822;
    return SCALE * Rmath.UnclampedLerp(v,
               Rmath.UnclampedLerp(u, WiggledGrad(seed, x0  , y0  , x    , y    ), WiggledGrad(seed, x0+1, y0  , x-1.0, y    )),
               Rmath.UnclampedLerp(u, WiggledGrad(seed, x0  , y0+1, x    , y-1.0), WiggledGrad(seed, x0+1, y0+1, x-1.0, y-1.0))
             );
  }



  //=================================================================================
  //=== 3D NOISE ===================================================================
  //=================================================================================

  [System.Runtime.CompilerServices.MethodImpl(INLINE)]
  private static double Grad (uint seed, int x, int y, int z, double u, double v, double w) {
    // The 5-bit mask can select any of the 32 table entries.
    Rfloat3 g = Gradients3D[HashTools.IntHash32(seed, x, y, z) & 0b11111];
    return g.x * u + g.y * v + g.z * w;
  }

  /// <summary>
  /// The same scheme in three dimensions. It uses eight corners, with offsets x - 1, y - 1 and z -
  /// 1 for the upper corners, and blends with the faded weights along x first, then y, then z.
  /// </summary>
  public static double Sample3D (uint seed, double x, double y, double z) {
    int x0 = Rmath.FloorToInt(x);
    int y0 = Rmath.FloorToInt(y);
    int z0 = Rmath.FloorToInt(z);
    x -= x0;
    y -= y0;
    z -= z0;

    double u = Rmath.Smooth5(x);
    double v = Rmath.Smooth5(y);
    double w = Rmath.Smooth5(z);

    const double SCALE = 1.21718;
    return SCALE * Rmath.UnclampedLerp(w,
               Rmath.UnclampedLerp(v,
                 Rmath.UnclampedLerp(u, Grad(seed, x0  , y0  , z0  , x    , y    , z    ), Grad(seed, x0+1, y0  , z0  , x-1.0, y    , z    )),
                 Rmath.UnclampedLerp(u, Grad(seed, x0  , y0+1, z0  , x    , y-1.0, z    ), Grad(seed, x0+1, y0+1, z0  , x-1.0, y-1.0, z    ))
               ),
               Rmath.UnclampedLerp(v,
                 Rmath.UnclampedLerp(u, Grad(seed, x0  , y0  , z0+1, x    , y    , z-1.0), Grad(seed, x0+1, y0  , z0+1, x-1.0, y    , z-1.0)),
                 Rmath.UnclampedLerp(u, Grad(seed, x0  , y0+1, z0+1, x    , y-1.0, z-1.0), Grad(seed, x0+1, y0+1, z0+1, x-1.0, y-1.0, z-1.0))
               )
             );
  }

}

}
