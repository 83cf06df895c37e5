/*
 * Estimates a value at any 2D position from per-tile values. It finds the mesh triangle that
 * contains the position and blends the values at that triangle's three vertices, weighted by the
 * barycentric coordinates the mesh returns. Mesh vertex indices are used directly as tile indices,
 * so a vertex numbered at or beyond the tiling's tile count contributes the default value instead.
 * A position outside every triangle (index -1) returns the default directly. One variant reads
 * values through a subtiling mapping, and another perturbs the weights with noise before blending.
 */
using System;
using Riverheim.Util.Geometry;
using Riverheim.Util.Mathematics;
using Riverheim.Util.Random.Noise.Primitives;
using Riverheim.Util.Tilings;

namespace Riverheim.Util.Interpolation {

public class BarycentricInterpolator {

  private readonly Tiling tiling;
  private readonly TriangleMesh mesh;

  public BarycentricInterpolator (Tiling tiling, TriangleMesh mesh) {
    this.tiling = tiling;
    this.mesh = mesh;
  }

  public double Interpolate (Rfloat2 pos, TileData<InertFloat> values, double defaultValue = 0) {
    int triangle = mesh.GetTriangleIndex(pos, out BarycentricCoordinates bc);

    if (triangle == -1)
      return defaultValue;

    double value = 0;
    for (int i = 0; i < 3; i++) {
      int index = mesh.GetVertex(triangle, i);
      value += bc[i] * (index < tiling.Count ? (double) tiling.GetTile(index).Data(values) : defaultValue);
    }

    return value;
  }

  /// <summary>
  /// Each vertex's tile is first mapped to its child tile. When the mapping gives no child for a
  /// vertex, that vertex uses defaultValue and keeps its barycentric weight.
  /// </summary>
  public double InterpolateOnSubtilingData (Rfloat2 pos, TileData<InertFloat> values, SubtilingMapping mapping, double defaultValue = 0) {
    int triangle = mesh.GetTriangleIndex(pos, out BarycentricCoordinates bc);

    if (triangle == -1)
      return defaultValue;

    double value = 0;
    for (int i = 0; i < 3; i++) {
      int index = mesh.GetVertex(triangle, i);
      double x = defaultValue;
      if (index < tiling.Count) {
        Tile? tile = mapping.GetChildTile(tiling.GetTile(index));
        if (tile != null)
          x = values[tile.Value];
      }
      value += bc[i] * x;
    }

    return value;
  }

  // The Warped methods scale each vertex's barycentric coordinates by independent noise
  // multipliers (seeded by vertex index, centered at 1) before re-normalizing.

  private BarycentricCoordinates WarpedBc (int tri, BarycentricCoordinates bc, double warp) {
    // Noise is sampled along the line y = 0.5 at twice the coordinate, so each multiplier changes
    // smoothly as the position moves inside the triangle.
    double perturbedU = bc.u * (1 + warp * GradientNoise.Sample((uint) mesh.GetVertex(tri, 0), 2 * bc.u, 0.5));
    double perturbedV = bc.v * (1 + warp * GradientNoise.Sample((uint) mesh.GetVertex(tri, 1), 2 * bc.v, 0.5));
    double perturbedW = bc.w * (1 + warp * GradientNoise.Sample((uint) mesh.GetVertex(tri, 2), 2 * bc.w, 0.5));
    // Dividing by the sum makes the weights add up to 1 again. With warp 0 every multiplier is 1,
    // so weights that already summed to 1 come back unchanged.
    double renorm = 1 / (perturbedU + perturbedV + perturbedW);
    return new BarycentricCoordinates(perturbedV * renorm, perturbedW * renorm);
  }

  public double Interpolate (Rfloat2 pos, double warp, TileData<InertFloat> values, double defaultValue = 0) {
    int triangle = mesh.GetTriangleIndex(pos, out BarycentricCoordinates bc);
    if (triangle == -1)
      return defaultValue;

    // Warping happens after the triangle lookup, so the blended vertices are still those of the
    // triangle that actually contains pos.
    bc = WarpedBc(triangle, bc, warp);

    double value = 0;
    for (int i = 0; i < 3; i++) {
      int index = mesh.GetVertex(triangle, i);
      value += bc[i] * (index < tiling.Count ? (double) tiling.GetTile(index).Data(values) : defaultValue);
    }

    return value;
  }

}

}
