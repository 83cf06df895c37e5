/*
 * Picks lake seeds among land tiles far enough from the coast, scoring each by weighted placement
 * noise, flatland membership and river curiosity. It keeps the top scorers up to a budget
 * proportional to tile count. It then grows the seeds through eligible tiles, out to a radius that
 * noise varies per tile.
 */
using System;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using Riverheim.World.Landmass;
using Riverheim.World.Rivers;

namespace Riverheim.World.Height;

[Producer(OUTPUT)]
[Fork(Pipelines.REGION)]
public class LakeStage: IGeneratorStage<TileSet> {
  public const string OUTPUT = "Heights/Lakes";

  [Random(OUTPUT)]
  public RandomDirectory random;

  [LaneConfig]
  public Config config;

  [Serializable]
  public struct Config {
    public double budget;
    public AffinityConfig affinity;
    public double minCoastalProximity;

    public double expansionNoiseScale;
    public double expansionVariability;
    public double expansion;
  }

  [Serializable]
  public struct AffinityConfig {
    public double noiseScale;
    public double kNoise;
    public double kFlatland;
    public double kCuriosity;
  }

  [Resource(Tiling.RESOURCE)]
  public Tiling tiling;

  [Resource(TileFlagStage.OUTPUT)]
  public TileData<TileFlags> flags;

  [Resource(CoastalProximityStage.OUTPUT)]
  public TileData<InertFloat> coastalProximity;

  [Resource(RiverCuriosityStage.OUTPUT)]
  public TileData<InertFloat> riverCuriosities;

  [Resource(FlatlandsStage.OUTPUT)]
  public TileData<bool> flatlands;

  public TileSet Compute () {
    var placementNoise = random.BiasedNoise2D("Placement", config.affinity.noiseScale);

    var heap = new TileHeap(tiling, HeapType.Max);
    foreach (var tile in tiling.Tiles) {
      if (!CanBeLake(tile)) continue;

      var score = 0d;
      score += config.affinity.kNoise * placementNoise.Sample(tile.Center);
      score += config.affinity.kFlatland * (flatlands[tile] ? 1 : 0);
      score += config.affinity.kCuriosity * riverCuriosities[tile];

      heap.AddOrUpdate(tile, score);
    }

    // E.g. a budget of 0.001 on 50000 tiles gives 50 seeds.
    var lakeBudget = Rmath.RoundToInt(config.budget * tiling.Count);
    var tiles = new TileSet(tiling);

    // The post-decrement allows at most lakeBudget pops; a zero or negative budget picks none.
    while (heap.Count > 0 && lakeBudget-- > 0) {
      tiles.Add(heap.Pop());
    }

    return Expand(tiles);
  }

  private TileSet Expand (TileSet tiles) {
    // Seeds start at distance 0, and distances spread only through tiles that CanBeLake accepts.
    var distance = TilingUtility.DistanceTransform(tiling,
        tile => tiles.Contains(tile) ? 0.0d : (double?) null,
        CanBeLake
    );

    var expansionNoise = random.Noise2D("Expansion", config.expansionNoiseScale);
    var newTiles = new TileSet(tiling);
    foreach (var tile in tiling.Tiles) {
      // Threshold is expansion·(1+variability·noise); e.g. expansion 3, variability 0.5 and noise
      // 0.4 give 3.6.
      if (distance[tile] <= config.expansion * (1 + config.expansionVariability * expansionNoise.Sample(tile.Center))) {
        newTiles.Add(tile);
      }
    }

    return newTiles;
  }

  private bool CanBeLake (Tile tile) {
    // Strict comparison: a tile exactly at minCoastalProximity is not eligible.
    return flags[tile].IsLand && coastalProximity[tile] > config.minCoastalProximity;
  }
} // LakeStage
