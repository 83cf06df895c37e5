/*
 * Cellular noise on a unit grid in which each cell owns one feature point. The point is displaced
 * from the cell centre by one of 64 fixed offsets, chosen by hashing the cell with the seed. Every
 * query searches the 3x3 block of cells around the containing cell. Depending on the method, it
 * reports the nearest feature point's squared distance, the winning cell's hash, or the point's
 * position; Sample also returns the second-nearest squared distance. displacementMult scales every
 * offset, so 0 puts each feature point at its cell centre.
 */
using Riverheim.Util.Mathematics;

namespace Riverheim.Util.Random.Noise.Primitives {

public static class VoronoiNoise {
  /// <summary>
  /// Squared distances to the nearest and second-nearest feature points, as filled in by Sample.
  /// </summary>
  public struct Result {
    public double d1Sqr, d2Sqr;
  }

  private static readonly Rfloat2[] Displacements = PrecomputeDisplacements();

  /// <summary>
  /// The offsets lie on a circle of radius 0.49 at 64 equal angles, so at displacementMult 1 each
  /// feature point stays strictly inside its own cell.
  /// </summary>
  private static Rfloat2[] PrecomputeDisplacements () {
    const int COUNT = 64;
    Rfloat2[] displacements = new Rfloat2[COUNT];
    const double RADIUS = 0.49;

    for (int i = 0; i < COUNT; i++) {
      double angle = i * 2.0 / COUNT * Rmath.PI;
      displacements[i] = RADIUS * new Rfloat2(Rmath.Cos(angle), Rmath.Sin(angle));
    }

    return displacements;
  }

  public static double SampleSimple (uint seed, double x, double y, double displacementMult = 1.0) {
    int xr = Rmath.FloorToInt(x);
    int yr = Rmath.FloorToInt(y);
    // Coordinates become relative to the centre of the containing cell.
    x -= xr + 0.5;
    y -= yr + 0.5;
    double d1Sqr = double.MaxValue;

    for (int j = -1; j <= 1; j++)
    for (int i = -1; i <= 1; i++) {
      int curX = xr + i;
      int curY = yr + j;
      Rfloat2 displacement = displacementMult * Displacements[HashTools.IntHash32(seed, curX, curY) & 0b111111];
      // Neighbour (i, j)'s feature point sits at centre offset (i, j) plus its displacement.
      // Subtracting the query's own offset from its cell centre gives the vector from the query to
      // that point.
      double dx = i - x + displacement.x;
      double dy = j - y + displacement.y;
      double dSqr = dx * dx + dy * dy;
      if (dSqr < d1Sqr)
        d1Sqr = dSqr;
    }

    return d1Sqr;
  }

  public static uint ClosestCell (uint seed, double x, double y, double displacementMult = 1.0) {
    int xr = Rmath.FloorToInt(x);
    int yr = Rmath.FloorToInt(y);
    x -= xr + 0.5;
    y -= yr + 0.5;
    uint index = 0;
    double d1Sqr = double.MaxValue;

    for (int j = -1; j <= 1; j++)
    for (int i = -1; i <= 1; i++) {
      int curX = xr + i;
      int curY = yr + j;
      uint cellHash = HashTools.IntHash32(seed, curX, curY);
      Rfloat2 displacement = displacementMult * Displacements[cellHash & 0b111111];
      double dx = i - x + displacement.x;
      double dy = j - y + displacement.y;
      double dSqr = dx * dx + dy * dy;

      if (dSqr < d1Sqr) {
        // Keeps the full hash of the winning cell, not only the six bits used to pick its
        // displacement.
        index = cellHash;
        d1Sqr = dSqr;
      }
    }

    return index;
  }

  public static Rfloat2 ClosestCellPosition (uint seed, double x, double y, double displacementMult = 1.0) {
    int xr = Rmath.FloorToInt(x);
    int yr = Rmath.FloorToInt(y);
    x -= xr + 0.5;
    y -= yr + 0.5;
    Rfloat2 position = Rfloat2.Zero;
    double d1Sqr = double.MaxValue;

    for (int j = -1; j <= 1; j++)
    for (int i = -1; i <= 1; i++) {
      int curX = xr + i;
      int curY = yr + j;
      uint cellHash = HashTools.IntHash32(seed, curX, curY);
      Rfloat2 displacement = displacementMult * Displacements[cellHash & 0b111111];
      double dx = i - x + displacement.x;
      double dy = j - y + displacement.y;
      double dSqr = dx * dx + dy * dy;

      if (dSqr < d1Sqr) {
        // Converts back to absolute coordinates: the cell centre plus the same displacement used
        // in the distance test.
        position = new Rfloat2(curX + 0.5, curY + 0.5) + displacement;
        d1Sqr = dSqr;
      }
    }

    return position;
  }

  public static Result Sample (uint seed, double x, double y, double displacementMult = 1.0) {
    int xr = Rmath.FloorToInt(x);
    int yr = Rmath.FloorToInt(y);
    x -= xr + 0.5;
    y -= yr + 0.5;
    double d1Sqr = double.MaxValue;
    double d2Sqr = double.MaxValue;

    for (int j = -1; j <= 1; j++)
    for (int i = -1; i <= 1; i++) {
      int curX = xr + i;
      int curY = yr + j;
      Rfloat2 displacement = displacementMult * Displacements[HashTools.IntHash32(seed, curX, curY) & 0b111111];
      double dx = i - x + displacement.x;
      double dy = j - y + displacement.y;
      double dSqr = dx * dx + dy * dy;
      // Order matters: d2 is updated using the old d1 before d1 changes. A new nearest value
      // pushes the old d1 into d2, and a value between the two replaces d2. For example, squared
      // distances 4, 1, 2 leave (d1, d2) at (4, Max), then (1, 4), then (1, 2).
      d2Sqr = Rmath.Max(Rmath.Min(d2Sqr, dSqr), d1Sqr);
      d1Sqr = Rmath.Min(d1Sqr, dSqr);
    }

    return new Result { d1Sqr = d1Sqr, d2Sqr = d2Sqr };
  }
}

}
