/*
 * Builds each region's height map by spreading outward from seeded boundary heights in a
 * Dijkstra-style shortest-path search, where each step costs the directional incline times the
 * distance between tile centers. Land tiles are filled first and water tiles second. Each pass has
 * its own random stream and config, and only land treats the widened starting area and flatlands
 * as predefined flat. Tiles that no seed can reach keep their boundary value.
 */
using System;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using Riverheim.World.Rivers;

namespace Riverheim.World.Height;

[Producer(OUTPUT)]
[Fork("Region")]
public class DifferentialHeightStage : IGeneratorStage<TileData<InertFloat>>
{
	public const string OUTPUT = "Heights/DifferentialHeightMap";

	[Random("Heights/IntegralHeightMap")]
	public RandomDirectory random;

	[Config] public CommonConfig commonConfig;
	[LaneConfig] public Config config;
	
	[Resource("Regions/Tiling")] public Tiling tiling;
	[Resource(DifferentialHeightBoundaryStage.OUTPUT)] public TileData<InertFloat> boundary;
	[Resource("Flags/Extended")] public TileData<ExtendedTileFlags> flags;
	[Resource("PrunedRivers")] public TileData<RiverTile> riverGraph;
	[Resource("RiverTileMetrics")] public TileData<RiverBasinTile> basins;
	[Resource("Landmasses/MergedPartitions")] public TileData<int> landmassPartitions;
	[Resource(FlatlandsStage.OUTPUT)] public TileData<bool> flatlands;
	[Resource("TravelDistance")] public TileData<InertFloat> travelDistance;

	public TileData<InertFloat> Compute()
	{
		var result = boundary.Copy();
		// The starting area radius is widened by the bonus; for example, radius 100 with bonus 0.2
		// gives 120.
		double startingAreaRadius = commonConfig.startingAreaRadius * (1.0 + config.startingAreaBonus);

		Compute(result, tile => flags[tile].IsLand,
			new DifferentialInclineCalculator(random.Sub("Incline/Land"), config.land,
				tile => travelDistance[tile] < startingAreaRadius || flatlands[tile],
				landmassPartitions, riverGraph, basins));

		// The water pass cannot reach land tiles, so the land heights written above neither seed
		// nor block it; water depths grow only from water boundary seeds.
		Compute(result, tile => flags[tile].IsWater,
			new DifferentialInclineCalculator(random.Sub("Incline/Water"), config.water,
				_ => false,
				landmassPartitions, riverGraph, basins));

		return result;
	}

	private void Compute(MutableTileData<InertFloat> result, Predicate<Tile> isReachable, DifferentialInclineCalculator calculator)
	{
		var frontier = new TileHeap(tiling, HeapType.Min);
		var visit = new TileSet(tiling);

		// Only tiles in this pass whose boundary value is below double.MaxValue become seeds;
		// MaxValue means the boundary stage set no limit there.
		foreach (var tile in tiling.Tiles)
			if (isReachable(tile) && result[tile] < double.MaxValue)
				frontier.AddOrUpdate(tile, result[tile]);

		while (frontier.Count > 0)
		{
			// Tiles pop in increasing distance order, so the first pop fixes the final value; this
			// needs every incline to be non-negative, which Incline guarantees by clamping.
			var start = frontier.Pop(out double startDistance);
			result[start] = startDistance;
			visit.Add(start);

			foreach (var end in start.GetNeighbors())
			{
				if (!isReachable(end)) continue;
				if (visit.Contains(end)) continue;

				// The incline per unit length is scaled by the center-to-center distance, so
				// uneven tile spacing does not skew the heights.
				double incline = calculator.Incline(start, end) * Rfloat2.Distance(start.Center, end.Center);

				// Standard relaxation: a queued neighbor is lowered only if this route is cheaper,
				// and an unqueued one is inserted.
				if (!frontier.Contains(end, out double endDistance) || endDistance > startDistance + incline)
					frontier.AddOrUpdate(end, startDistance + incline);
			}
		}
	}

	[Serializable]
	public struct Config
	{
		public double startingAreaBonus;
		public DifferentialInclineCalculator.Config land, water;
	}
}
