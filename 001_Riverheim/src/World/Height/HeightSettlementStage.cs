/*
 * Copies the shaped heightmap and reworks the copy in a fixed sequence. First, droplet erosion is
 * steered toward mountain tiles. Next, impact erosion wears mountains down until only a target
 * share of land stays at mountain height. Then mountain patches below a minimum area are lowered,
 * ocean near the poles is blended toward ocean depth, and the outer rim is set to ocean depth.
 * Both erosion passes use an ErosionGuide: a heap of candidate tiles weighted by Gumbel noise
 * around the log of mountain quality, whose top tile is the next erosion site.
 */
using System;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Primitives;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using Riverheim.Util.Tilings.Processing;
using Riverheim.World.Height.Mountains;
using Riverheim.World.Rivers;

namespace Riverheim.World.Height;

[Producer(OUTPUT)]
[Fork(Pipelines.REGION)]
public class HeightSettlementStage: IGeneratorStage<TileData<InertFloat>> {
  public const string OUTPUT = "Heights/SettledHeightMap";

  [Random(OUTPUT)]
  public RandomDirectory random;

  [Config]
  public CommonConfig commonConfig;

  [LaneConfig]
  public Config config;
  [Serializable] public struct Config {
    public double hydraulicErosionRate;
    public double mountainCutdownRatio;
    public double mountainMinPatchSize;

    public DropletErosionSimulator.Config hydraulicErosion;
    public ImpactErosionSimulator.Config impactErosion;
    public double erosionTemperature;
    public double settlementTemperature;

    public double polarTrenchWidth;
  }

  [Resource(Tiling.RESOURCE)]
  public Tiling tiling;

  [Resource(HeightShapingStage.OUTPUT)]
  public TileData<InertFloat> input;

  [Resource(PolarProximityStage.OUTPUT)]
  public PolarProximityMap polarProximity;

  [Resource(FlagExtensionStage.OUTPUT)]
  public TileData<ExtendedTileFlags> flags;

  [Resource(RiverPruneStage.OUTPUT)]
  public TileData<RiverTile> prunedRivers;

  [Resource(MountainQualityStage.OUTPUT)]
  public TileData<InertFloat> mountainQuality;

  /// <summary>
  /// Drop below mountainHeight applied to culled tiles, so they fall clearly under the threshold
  /// instead of sitting on it.
  /// </summary>
  private const double MOUNTAIN_REMOVAL_CUTDOWN = 4;
  public TileData<InertFloat> Compute () {
    // Work on a copy so the shaped-heights resource, which MountainEdgeProximityStage also reads,
    // is left unmodified.
    var heights = input.Copy();

    DoHydraulicErosion(heights, config.hydraulicErosionRate);

    // The argument is the fraction of land tiles allowed to stay mountains; e.g. a
    // mountainCutdownRatio of 0.3 keeps at most 70%.
    SettleHeights(heights, 1-config.mountainCutdownRatio);

    // Patch sizes are measured on the settled heights, after both erosion passes have reshaped the
    // mountains.
    CullMountains(heights, config.mountainMinPatchSize);

    EnsurePolarTrenches(heights);

    // Runs last, so rim tiles end at exactly oceanDepth whatever the earlier steps wrote.
    SinkWorldEdge(heights);

    return heights;
  }

  private void SettleHeights (MutableTileData<InertFloat> heights, double targetRatio) {
    // With a non-positive impact rate the mountain share is left as erosion produced it.
    if (config.impactErosion.rate <= 0) return;

    var simulator = new ImpactErosionSimulator(config.impactErosion, _ => true);
    // Min heap, so Next is the lowest-weight candidate: low-quality mountains tend to be worn down
    // first, the reverse of the hydraulic pass.
    var guide = new ErosionGuide(HeapType.Min, random.MultiSequence("ImpactErosion"), tiling, mountainQuality, config.settlementTemperature);

    var landCount = 0;
    var mountainCount = 0;
    foreach (var tile in tiling.Tiles) {
      if (!flags[tile].IsLand) continue;

      landCount++;
      // Update returns 1 for each newly added tile, so after this loop mountainCount equals the
      // number of land tiles at or above mountainHeight.
      if (!(heights[tile] < commonConfig.mountainHeight)) {
        mountainCount += guide.Update(tile, true);
      }
    }

    // E.g. 1000 land tiles with a ratio of 0.7 gives a target of 700; the ceiling rounds any
    // fraction up, keeping one more mountain.
    var targetCount = Rmath.CeilToInt(landCount * targetRatio);
    // Each round erodes at the top candidate, then re-checks every tile the simulator reports:
    // tiles that fell below mountainHeight leave the heap and lower the count by one, and tiles
    // that reached it are added. The loop ends at the target count or when no candidates remain.
    while (!guide.IsEmpty && mountainCount > targetCount) {
      foreach (var tile in simulator.RunAt(heights, guide.Next)) {
        mountainCount += guide.Update(tile, heights[tile] >= commonConfig.mountainHeight);
      }
    }
  }

  private void DoHydraulicErosion (MutableTileData<InertFloat> heights, double rate) {
    if (rate <= 0) return;

    // The first predicate admits every tile; the second passes water tiles and tiles on a pruned
    // river to the simulator.
    var simulator = new DropletErosionSimulator(config.hydraulicErosion,
        _ => true,
        tile => flags[tile].IsWater || RiverTileUtility.IsRiver(prunedRivers[tile])
    );
    // Max heap, so the highest-weight candidates, which tend to have high mountain quality, erode
    // first.
    var guide = new ErosionGuide(HeapType.Max, random.MultiSequence("HydraulicErosion"), tiling, mountainQuality, config.erosionTemperature);

    // The run count scales with all tiles, not only land; e.g. rate 0.05 on 20000 tiles gives 1000
    // runs.
    var iterations = Rmath.FloorToInt(tiling.Count * rate);
    foreach (var tile in tiling.Tiles) {
      if (!(heights[tile] < commonConfig.mountainHeight)) {
        guide.Update(tile, true);
      }
    }

    for (var i = 0; i < iterations; i++) {
      foreach (var tile in simulator.RunAt(heights, guide.Next)) {
        // Reported tiles are always kept as candidates here, even if they dropped below mountain
        // height, so the candidate set only grows.
        guide.Update(tile, true);
      }
    }
  }

  private void EnsurePolarTrenches (MutableTileData<InertFloat> heights) {
    foreach (var tile in tiling.Tiles) {
      if (!flags[tile].IsOcean) continue;

      // t maps the absolute polar proximity from polarTrenchWidth down to 0, so it grows as the
      // tile nears a pole. SmoothStep then blends the current height toward oceanDepth by t.
      var t = Rmath.InverseLerp(Rmath.Abs(polarProximity(tile.Center, PolarProximityType.Any)), config.polarTrenchWidth, 0);
      heights[tile] = Rmath.SmoothStep(t, heights[tile], commonConfig.oceanDepth);
    }
  }

  private void SinkWorldEdge (MutableTileData<InertFloat> heights) {
    foreach (var tile in tiling.Tiles) {
      // Distance is measured from the origin; e.g. worldSize 1000 and spacing 10 sink every tile
      // centred beyond radius 990.
      if (tile.Center.Length > commonConfig.worldSize - commonConfig.tileSpacing) {
        tile.Data(heights) = commonConfig.oceanDepth;
      }
    }
  }

  private void CullMountains (MutableTileData<InertFloat> heights, double minPatchSize) {
    foreach (var tile in FindSmallMountains(heights, minPatchSize).ConsistentOrdering()) {
      tile.Data(heights) = commonConfig.mountainHeight - MOUNTAIN_REMOVAL_CUTDOWN;
    }
  }

  /// <summary>
  /// Breadth-first flood fill over tiles at or above mountainHeight that sums tile areas per
  /// connected patch. The shared visited set ensures each tile is enqueued once across all patches,
  /// and the queue is empty again after each patch.
  /// </summary>
  private TileSet FindSmallMountains (TileData<InertFloat> heights, double minPatchSize) {
    var smallMountains = new TileSet(tiling);
    var visited = new TileSet(tiling);
    var queue = new TileQueue(tiling);
    // minPatchSize is a length, so squaring it gives the area threshold; e.g. 50 gives 2500.
    var minArea = minPatchSize * minPatchSize;

    foreach (var tile in tiling.Tiles) {
      if (tile.Data(heights) < commonConfig.mountainHeight || visited.Contains(tile)) continue;

      var patch = new TileSet(tiling);
      var area = 0.0d;
      visited.Add(tile);
      queue.Enqueue(tile);

      while (queue.Count > 0) {
        var current = queue.Dequeue();
        patch.Add(current);
        area += current.Area;

        foreach (var neighbor in current.GetNeighbors()) {
          if (!visited.Contains(neighbor) && neighbor.Data(heights) >= commonConfig.mountainHeight) {
            visited.Add(neighbor);
            queue.Enqueue(neighbor);
          }
        }
      }

      // A patch whose area exactly equals minArea is kept.
      if (!(area >= minArea)) {
        smallMountains.UnionWith(patch);
      }
    }

    return smallMountains;
  }

  /// <summary>
  /// Holds the erosion candidates keyed by randomized weight. Update keeps heap membership in sync
  /// and returns the change in membership, which callers sum to track how many candidates exist.
  /// </summary>
  private class ErosionGuide {
    private readonly TileHeap targets;
    private readonly RandomMultiSequence random;
    private readonly TileData<InertFloat> mountainQuality;
    private readonly double temperature;

    public ErosionGuide (HeapType heapType, RandomMultiSequence random, Tiling tiling, TileData<InertFloat> mountainQuality, double temperature) {
      targets = new(tiling, heapType);
      this.random = random;
      this.mountainQuality = mountainQuality;
      this.temperature = temperature;
    }

    public bool IsEmpty => targets.Count == 0;
    /// <summary>
    /// Peeks without removing, so a tile stays the next site until an Update with viable false
    /// removes it or its weight is outranked.
    /// </summary>
    public Tile Next => targets.Peek();

    /// <returns>1 for an increase, -1 for a decrease, and 0 for no
    /// change; their values correspond to the (signed) amount of units changed</returns>
    public int Update (Tile tile, bool viable) {
      bool contains = targets.Contains(tile);

      if (!viable) {
        targets.Remove(tile);

        if (!contains) return 0;
        else return -1;
      } else {
        // AddOrUpdate also re-weights a tile that is already present, so the return is 1 only for
        // a tile that was absent.
        targets.AddOrUpdate(tile, Weight(tile));

        return contains ? 0 : 1;
      }
    }

    private double Weight (Tile tile) {
      // Gumbel noise with location log(quality) and scale temperature; the random draw is keyed by
      // tile id. Under the Gumbel-max rule, a top pick from a Max heap has probability
      // proportional to quality raised to 1/temperature.
      return Distribution.Gumbel(random.Single(tile.Id), Rmath.Log(mountainQuality[tile]), temperature);
    }
  }
}
