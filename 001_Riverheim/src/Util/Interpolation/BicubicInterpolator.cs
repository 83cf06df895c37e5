/*
 * Samples a 2D signal onto a regular grid once, then evaluates it anywhere with a bicubic spline
 * over the 4x4 block of samples around the query. Queries outside the grid return defaultValue.
 * The grid is centred on the origin: size = ceil(range / resolution) + 1 per axis, and the grid
 * holds 2 * size + 1 samples at positions resolution * (index - size). For example, range (10, 10)
 * with resolution (1, 1) gives a 23x23 grid spanning -11 to 11. Data passed in directly must have
 * the shape PrepareData builds for the same range and resolution, because the bounds checks use
 * the size computed here.
 */
using System;
using Riverheim.Util.Mathematics;

namespace Riverheim.Util.Interpolation {

public class BicubicInterpolator {

  public enum Method {
    CatmullRom,  // C1 everywhere, interpolating, but produces overshoot that is problematic for some uses
    BSpline      // C2 everywhere, smooth partition of unity, but not interpolating
  }

  private readonly Rint2 size;
  private readonly Rfloat2 scale;
  private readonly float[,] data;
  private readonly Rfloat4X4 matrix;

  public BicubicInterpolator (Rfloat2 range, Rfloat2 resolution, Func<Rfloat2, double> signal, Method method = Method.CatmullRom)
  : this(range, resolution, PrepareData(range, resolution, signal), method) { }

  public BicubicInterpolator (Rfloat2 range, Rfloat2 resolution, float[,] data, Method method = Method.CatmullRom) {
    this.size = (range / resolution).CeilToInt() + Rint2.One;
    scale = 1.0 / resolution;
    this.matrix = method switch {
      Method.CatmullRom => InterpolationTools.MatrixCatmullRom,
      Method.BSpline => InterpolationTools.MatrixBSpline,
      _ => throw new ArgumentOutOfRangeException(nameof(method))
    };
    this.data = data;
  }

  /// <summary>
  /// Columns are filled in parallel, so signal is called concurrently from several threads and must
  /// tolerate that.
  /// </summary>
  public static float[,] PrepareData (Rfloat2 range, Rfloat2 resolution, Func<Rfloat2, double> signal) {
    Rint2 size = (range / resolution).CeilToInt() + Rint2.One;
    float[,] data = new float[2 * size.x + 1, 2 * size.y + 1];

    System.Threading.Tasks.Parallel.For(0, data.GetLength(1), j => {
      for (int i = 0; i < data.GetLength(0); i++)
        data[i,j] = (float) signal(resolution * (new Rfloat2(i, j) - (Rfloat2) size));
    });

    return data;
  }

  public double Interpolate (Rfloat2 pos, double defaultValue = 0) {
    Rint2 cell = (pos * scale).FloorToInt();
    Rfloat2 p = pos * scale - (Rfloat2) cell;

    // Moves from cell coordinates to the array index of the stencil's first sample, which is one
    // cell before the containing cell. For example, with resolution 1 and size 11, pos.x = 0.3
    // gives cell 0, fraction 0.3 and cellX 10, the sample at position -1.
    cell += size - Rint2.One;
    int cellX = cell.x;
    int cellY = cell.y;

    // The stencil reads cellX through cellX + 3. The largest allowed cellX is therefore 2 * size -
    // 3, which reaches the last index, 2 * size.
    if (cellX < 0 || cellX >= 2*size.x-2)
      return defaultValue;
    if (cellY < 0 || cellY >= 2*size.y-2)
      return defaultValue;

    float[,] values = data;
    Rfloat4X4 vmat = new Rfloat4X4(
        values[cellX,   cellY], values[cellX+1, cellY], values[cellX+2, cellY], values[cellX+3, cellY],
        values[cellX,   cellY+1], values[cellX+1, cellY+1], values[cellX+2, cellY+1], values[cellX+3, cellY+1],
        values[cellX,   cellY+2], values[cellX+1, cellY+2], values[cellX+2, cellY+2], values[cellX+3, cellY+2],
        values[cellX,   cellY+3], values[cellX+1, cellY+3], values[cellX+2, cellY+3], values[cellX+3, cellY+3]);

    return InterpolationTools.Bicubic(p, vmat, matrix);
  }

  public double Interpolate (Rfloat2 pos, out Rfloat2 gradient, double defaultValue = 0) {
    gradient = Rfloat2.Zero;

    Rint2 cell = (pos * scale).FloorToInt();
    Rfloat2 p = pos * scale - (Rfloat2) cell;

    cell += size - Rint2.One;
    int cellX = cell.x;
    int cellY = cell.y;

    if (cellX < 0 || cellX >= 2*size.x-2)
      return defaultValue;
    if (cellY < 0 || cellY >= 2*size.y-2)
      return defaultValue;

    float[,] values = data;
    Rfloat4X4 vmat = new Rfloat4X4(
        values[cellX,   cellY], values[cellX+1, cellY], values[cellX+2, cellY], values[cellX+3, cellY],
        values[cellX,   cellY+1], values[cellX+1, cellY+1], values[cellX+2, cellY+1], values[cellX+3, cellY+1],
        values[cellX,   cellY+2], values[cellX+1, cellY+2], values[cellX+2, cellY+2], values[cellX+3, cellY+2],
        values[cellX,   cellY+3], values[cellX+1, cellY+3], values[cellX+2, cellY+3], values[cellX+3, cellY+3]);

    (double s, Rfloat2 d) = InterpolationTools.BicubicWithGradient(p, vmat, matrix);
    // The spline's derivative is measured per grid cell. Multiplying by scale (1 / resolution)
    // converts it to a derivative per unit of pos.
    gradient = d * scale;
    return s;
  }
}

}
