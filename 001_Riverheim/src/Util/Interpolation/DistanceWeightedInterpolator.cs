/*
 * Interpolates tile values as the kernel-weighted mean of the tiles whose centers lie within the
 * kernel's reach of the position. The tiles are found from the tile that holds the position,
 * spreading through neighbours while their centers stay within reach. A position in no tile, or
 * with no weight, gives the default.
 */
using System;
using System.Collections.Generic;
using Riverheim.Util.Tilings;

namespace Riverheim.Util.Interpolation {

public class DistanceWeightedInterpolator {

  [Serializable]
  public struct Config {
    public enum Truncation {
      /// Full weight up to the reach, none beyond.
      Hard,
      /// Weight faded out smoothly toward the reach.
      SmoothStep,
    }

    public Truncation truncation;
  }

  private readonly RadialKernels.Kernel kernel;
  private readonly Config config;
  private readonly Tiling tiling;
  private readonly TileData<InertFloat> values;

  public DistanceWeightedInterpolator (RadialKernels.Kernel kernel, Config config, Tiling tiling, TileData<InertFloat> values) {
    this.kernel = kernel;
    this.config = config;
    this.tiling = tiling;
    this.values = values;
  }

  public double Interpolate (Rfloat2 pos, double defaultValue) {
    if (!(tiling.GetTile(pos) is Tile start))
      return defaultValue;

    double sum = 0, weights = 0;
    var visited = new HashSet<int> { start.Id };
    var queue = new Queue<Tile>();
    queue.Enqueue(start);
    while (queue.Count > 0) {
      var tile = queue.Dequeue();
      double distance = Rfloat2.Distance(pos, tile.Center);
      if (distance >= kernel.reach)
        continue;
      double weight = kernel.weight(distance);
      if (config.truncation == Config.Truncation.SmoothStep)
        weight *= 1 - Rmath.Smooth3(distance / kernel.reach);
      sum += weight * values[tile];
      weights += weight;
      foreach (var neighbor in tile.GetNeighbors())
        if (visited.Add(neighbor.Id))
          queue.Enqueue(neighbor);
    }

    return weights > 0 ? sum / weights : defaultValue;
  }
}

}
