/*
 * Labels tiles as Main, NorthPole or SouthPole from the polar proximity map, once for the main
 * tiling (LOD 0) and once for each entry of tilingLods. Only LOD 0 is cleaned up afterwards:
 * MarkRegionComponents splits it into connected same-region components, and FixOrphanRegions keeps
 * the component holding each region's origin tile and lets those components flood over all the
 * others. The static JoinRegionData helpers merge per-region outputs back into one tiling or one
 * array, indexing arrays by the integer value of each Region.
 */
using System;
using System.Collections.Generic;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World {
[Producer(OUTPUT)]
[ForkingDimension(FORK_DIMENSION, typeof(Region))]
public class RegionStage : IGeneratorStage<TileData<Region>[]> {
	public const string OUTPUT = "Regions";
	public const string FORK_DIMENSION = "Region";
	
	[Config]
	public CommonConfig commonConfig;
	[Config]
	public PolarBeltConfig polarBeltConfig;

	[Resource("MainTiling")]
	public Tiling tiling = null!;
	[Resource("TilingLods")]
	public Tiling[] tilingLods = null!;

	[Resource("PolarProximity")]
	public PolarProximityMap polarProximity = null!;

	public TileData<Region>[] Compute() {
		// Slot 0 holds the main tiling and slot i holds tilingLods[i - 1], which is why the array
		// has one extra element.
		TileData<Region>[] lods = new TileData<Region>[tilingLods.Length + 1];
		for (int lod = 0; lod < lods.Length; lod++) {
			lods[lod] = ComputeLod(lod);
		}

		return lods;
	}

	private TileData<Region> ComputeLod(int lod) {
		if (lod == 0) {
			MutableTileData<Region> result = tiling.CreateData(tile => GetRegion(tile, polarProximity));
			FixOrphanRegions(result);
			return result;
		}

		return tilingLods[lod - 1].CreateData(tile => GetRegion(tile, polarProximity));
	}

	private static Region GetRegion(Tile tile, PolarProximityMap polarProximity) {
		// North is tested first, so a tile inside both belts becomes NorthPole.
		if (polarProximity(tile.Center, PolarProximityType.North) > 0) return Region.NorthPole;
		if (polarProximity(tile.Center, PolarProximityType.South) > 0) return Region.SouthPole;

		return Region.Main;
	}

	private Rfloat2 RegionOrigin(Region region) {
		double originMagnitude = Rmath.Lerp(0.5, commonConfig.worldSize, polarBeltConfig.radius - polarBeltConfig.offset);
		return region switch {
			Region.Main => Rfloat2.Zero,
			Region.NorthPole => new Rfloat2(0, originMagnitude),
			Region.SouthPole => new Rfloat2(0, -originMagnitude),
			_ => throw new ArgumentOutOfRangeException()
		};
	}

	private void FixOrphanRegions(MutableTileData<Region> regions) {
		MutableTileData<int> ids = MarkRegionComponents(regions);

		// Every region's origin must fall on the tiling, because the goodIds[region] lookups below
		// throw KeyNotFoundException for any region missing here.
		Dictionary<Region, int> goodIds = new();
		foreach (Region region in Enum.GetValues(typeof(Region))) {
			if (tiling.GetTile(RegionOrigin(region)) is { } tile) {
				goodIds[region] = ids[tile];
			}
		}

		TileQueue queue = new TileQueue(tiling);

		foreach (Tile tile in tiling.Tiles) {
			Region region = regions[tile];

			// Flooding starts only from tiles of kept components. Any neighbour outside its own
			// region's kept component is relabelled to this region, so an orphan island is
			// absorbed by the first kept region whose flood touches it.
			if (ids[tile] != goodIds[region]) continue;

			queue.Enqueue(tile);
			while (queue.Count > 0) {
				Tile t = queue.Dequeue();

				foreach (Tile neighbor in t.GetNeighbors()) {
					if (ids[neighbor] != goodIds[regions[neighbor]]) {
						regions[neighbor] = region;
						ids[neighbor] = goodIds[region];

						queue.Enqueue(neighbor);
					}
				}
			}
		}
	}

	private MutableTileData<int> MarkRegionComponents(TileData<Region> regions) {
		// Component ids run 0, 1, 2, … in tile order, and -1 marks a tile not yet visited.
		MutableTileData<int> ids = tiling.CreateData(-1);

		int current = 0;
		TileQueue queue = new TileQueue(tiling);

		foreach (Tile tile in tiling.Tiles) {
			if (ids[tile] != -1) continue;

			ids[tile] = current;
			queue.Enqueue(tile);

			while (queue.Count > 0) {
				Tile t = queue.Dequeue();

				foreach (Tile neighbor in t.GetNeighbors()) {
					if (regions[neighbor] == regions[tile] && ids[neighbor] == -1) {
						ids[neighbor] = current;
						queue.Enqueue(neighbor);
					}
				}
			}

			current++;
		}

		return ids;
	}

	public static TileData<T> JoinRegionData<T>(Tiling tiling, Tiling[] regionTilings, SubtilingMapping[] regionMappings,
		TileData<T>[] regionData) {
		MutableTileData<T> result = tiling.CreateData<T>();
		foreach (int region in Enum.GetValues(typeof(Region))) {
			SubtilingMapping mapping = regionMappings[region];
			foreach (Tile tile in regionTilings[region].Tiles) {
				// If two regions map to the same parent tile, the later region in enum order
				// overwrites the earlier one.
				result[mapping.GetParentTile(tile)] = regionData[region][tile];
			}
		}

		return result;
	}

	public static T[] JoinRegionData<T>(T[][] regionData) {
		List<T> result = new();
		foreach (int region in Enum.GetValues(typeof(Region))) {
			result.AddRange(regionData[region]);
		}

		return result.ToArray();
	}
}
}
