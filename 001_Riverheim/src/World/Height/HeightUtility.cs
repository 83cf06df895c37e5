/*
 * Slope helpers for tile heightmaps: an incline vector between two points, and per-tile roughness
 * computed from height differences to each neighbor, weighted by inverse distance.
 */
using Riverheim.Util;
using Riverheim.Util.Tilings;

namespace Riverheim.World.Height;

/// <summary>
/// Utility for dealing with heightmaps.
/// </summary>
public static class HeightUtility {
  public struct Roughness {
    public InertFloat variance;
    public InertFloat laplacian;
    public InertFloat2 gradient;
    public Rfloat2 Gradient => gradient;
    public double Steepness => Gradient.Length;
  }

  public static Rfloat2 InclineVector (this TileData<InertFloat> heights, Tile t1, Tile t2) {
    return InclineVector(
        t1.Center, t1.Data(heights),
        t2.Center, t2.Data(heights)
    );
  }

  /// <summary>
  /// Returns dh·d/|d|², which points along the displacement with length dh/distance; e.g. (0,0) at
  /// height 0 to (2,0) at height 4 gives (2,0), a slope of 2.
  /// </summary>
  public static Rfloat2 InclineVector (Rfloat2 v1, double h1, Rfloat2 v2, double h2) {

    var disp = v2-v1;
    return (h2-h1) * disp / disp.SqrLength;
  }

  public static Roughness ComputeRoughness (this Tile tile, TileData<InertFloat> heights) {
    // copied some from https://github.com/scipy/scipy/blob/v1.7.2/scipy/ndimage/filters.py#L1369-L1510 to verify
    var variance = 0.0d;
    var laplacian = 0.0d;
    var gradient = Rfloat2.Zero;
    var weightSum = 0.0d;

    foreach (var neighbor in tile.GetNeighbors()) {
      var difference = neighbor.Center - tile.Center;
      var distance = difference.Length;
      var heightDiff = heights[neighbor] - heights[tile];

      // A neighbor exactly one Spacing away weighs 1, and farther neighbors weigh less.
      var weight = tile.Tiling.Spacing / distance;

      variance += weight * heightDiff * heightDiff / (distance * distance);
      // The gradient sum is not divided by weightSum, unlike variance and laplacian.
      gradient += weight * heightDiff / (distance * distance) * difference;

      laplacian += weight * heightDiff / distance;

      weightSum += weight;
    }

    var ret = new Roughness();
    // A tile with no neighbors gets a Roughness with every field zero.
    if (weightSum == 0) {
      // for some reason, rarely, neighborless tiles slip through all termination
      return ret;
    }

    ret.variance = Rmath.Sqrt(variance/weightSum);
    ret.gradient = gradient;
    ret.laplacian = laplacian/weightSum;

    return ret;
  }
} // HeightUtility
