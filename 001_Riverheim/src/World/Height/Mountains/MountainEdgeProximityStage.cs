/*
 * Builds a distance field that spreads through mountain tiles from the mountain edge. Every tile
 * with a non-mountain neighbor is seeded with a negative trim offset jittered by noise. Because
 * seeds start below zero, the field crosses zero some way inside the edge.
 */
using System;
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Tilings;

namespace Riverheim.World.Height.Mountains;

[Producer(OUTPUT)]
[Fork(Pipelines.REGION)]
public class MountainEdgeProximityStage: IGeneratorStage<TileData<InertFloat>> {
  public const string OUTPUT = "Heights/MountainEdgeProximity";

  [Random(OUTPUT)]
  public RandomDirectory random;

  [Config]
  public CommonConfig commonConfig;

  [LaneConfig]
  public Config config;

  [Serializable]
  public struct Config {
    public double trim;
    public double trimNoiseScale;
    public double trimNoiseMagnitude;
  }

  [Resource(Tiling.RESOURCE)]
  public Tiling tiling;

  [Resource(HeightShapingStage.OUTPUT)]
  public TileData<InertFloat> input;

  public TileData<InertFloat> Compute () {
    var noise = random.BiasedNoise2D("MountainTrim", config.trimNoiseScale);

    return TilingUtility.DistanceTransform(tiling,
        tile => tile.GetNeighbors().Any(neighbor => !IsMountain(neighbor))
            ? -config.trim + config.trimNoiseMagnitude * noise.Sample(tile.Center)
            : (double?) null,
        IsMountain
    );
  }

  private bool IsMountain(Tile tile) {
    return input[tile] >= commonConfig.mountainHeight;
  }
} // MountainEdgeProximityStage
