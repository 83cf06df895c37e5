/*
 * Gathers summary statistics of the generated world and formats them as text.
 * WorldMetricCalculator joins per-region rivers and biomes into whole-world data and counts
 * landmasses separately on each region tiling. It also reads the highest joined height and the
 * coastal proximity at the origin tile. Areas are expressed as fractions of the main tiling's
 * total area, which ToString prints as percentages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Riverheim.Pipeline;
using Riverheim.Util.Tilings;
using Riverheim.World.Biomes;
using Riverheim.World.Rivers;

namespace Riverheim.World {
public class LandmassInfo {
	public int border;
	public double area;
	public double coastline;

	/// <summary>
	/// The ratio 4πA/P² is 1 for a circle and smaller for ragged shapes; area 100 with coastline 40
	/// gives about 0.785. A zero coastline with positive area gives infinity.
	/// </summary>
	public double Compactness => 4 * Math.PI * area / (coastline * coastline);
}

public class BiomeMetrics {
	public double totalArea;
	public double innerArea;
}

public struct LandmassMetrics {
	public int count;
	public double totalArea;
	public double maxArea;
	public double avgArea;
	public double avgCompactness;
}

public struct RiverMetrics {
	public int count;
	public double maxLength;
	public double avgLength;
}

public struct WorldMetrics {
	public LandmassMetrics landmassMetrics;
	public RiverMetrics riverMetrics;
	public Dictionary<Biome, BiomeMetrics> biomeMetrics;
	public double highestPoint;
	public double centerCoastalProximity;

	public override string ToString() {
		StringBuilder result = new StringBuilder();

		result.AppendLine("World Metrics:");
		result.AppendLine("  Total Land: " + ToPercentage(landmassMetrics.totalArea));
		result.AppendLine($"  Landmass Count: {landmassMetrics.count}");
		result.AppendLine("  Largest Landmass: " + ToPercentage(landmassMetrics.maxArea));
		result.AppendLine("  Average Landmass: " + ToPercentage(landmassMetrics.avgArea));
		result.AppendLine($"  Average Compactness: {landmassMetrics.avgCompactness:0.0}");
		result.AppendLine($"  Highest point: {highestPoint:0.0}m");
		result.AppendLine();
		result.AppendLine($"  Total Rivers: {riverMetrics.count}");
		result.AppendLine($"  Longest River: {riverMetrics.maxLength:0.0}m");
		result.AppendLine($"  Average River: {riverMetrics.avgLength:0.0}m");
		result.AppendLine();

		// Biomes are listed in dictionary enumeration order, one line for each biome present on
		// the main tiling.
		foreach (Biome biome in biomeMetrics.Keys) {
			BiomeMetrics bio = biomeMetrics[biome];
			result.AppendLine($"  {biome} Total Area (Inner): {ToPercentage(bio.totalArea)} ({ToPercentage(bio.innerArea)})");
		}

		return result.ToString();

		// For example, 0.1234 prints as "12.34%".
		static string ToPercentage(double value) {
			return $"{value * 100:0.00}%";
		}
	}
}

[Producer(OUTPUT)]
public class WorldMetricCalculator : IGeneratorStage<WorldMetrics> {
	public const string OUTPUT = "WorldMetrics";

	[Resource("MainTiling")]
	public Tiling tiling = null!;
	[Resource("Regions/Tiling")]
	public Tiling[] regionTilings = null!;
	[Resource("Regions/Mapping")]
	public SubtilingMapping[] regionMappings = null!;
	[Resource("LandmassIds")]
	public TileData<int>[] landmassIds = null!;
	[Resource("Rivers/Splines")]
	public River[][] rivers = null!;
	[Resource("Biomes")]
	public TileData<Biome>[] biomes = null!;
	[Resource("Heights/JoinedHeights")]
	public TileData<InertFloat> heights = null!;
	[Resource("CoastalProximity")]
	public TileData<InertFloat>[] coastalProximity = null!;

	public WorldMetrics Compute() {
		// A tile must exist at the origin for the Value access in centerCoastalProximity to
		// succeed.
		return new WorldMetrics {
			landmassMetrics = ComputeLandmassMetrics(),
			riverMetrics = ComputeRiverMetrics(RegionStage.JoinRegionData(rivers)),
			biomeMetrics = ComputeBiomeMetrics(tiling, RegionStage.JoinRegionData(tiling, regionTilings, regionMappings, biomes)),
			highestPoint = tiling.Tiles.Max(tile => (double)heights[tile]),
			centerCoastalProximity = coastalProximity[0][tiling.GetTile(Rfloat2.Zero).Value]
		};
	}

	private static List<LandmassInfo> ComputeLandmassInfos(Tiling tiling, TileData<int> landmassIds) {
		Dictionary<int, LandmassInfo> landmasses = new Dictionary<int, LandmassInfo>();

		foreach (Tile tile in tiling.Tiles) {
			int landmassId = tile.Data(landmassIds);
			// An id of -1 marks water, and those tiles belong to no landmass.
			if (landmassId == -1) continue;

			if (!landmasses.ContainsKey(landmassId)) {
				landmasses[landmassId] = new LandmassInfo();
			}

			landmasses[landmassId].area += tile.Area;
			// A tile counts as border when any neighbour has a different id, whether that
			// neighbour is water or another landmass.
			if (tile.GetNeighbors().Any(neighbor => neighbor.Data(landmassIds) != landmassId)) {
				landmasses[landmassId].border++;
			}
		}
		
		foreach (LandmassInfo info in landmasses.Values) {
			// Coastline is approximated as the border tile count times the tile spacing; 12 border
			// tiles at spacing 50 give 600.
			info.coastline = info.border * tiling.Spacing;
		}

		return landmasses.Values.ToList();
	}

	private LandmassMetrics ComputeLandmassMetrics() {
		List<LandmassInfo> infos = new();

		foreach (int region in Enum.GetValues(typeof(Region))) {
			infos.AddRange(ComputeLandmassInfos(regionTilings[region], landmassIds[region]));
		}

		// Max and Average throw InvalidOperationException on an empty list, so at least one
		// landmass is required. Region areas are divided by the main tiling's total area.
		return new LandmassMetrics {
			count = infos.Count,
			totalArea = infos.Sum(x => x.area) / tiling.TotalArea,
			maxArea = infos.Max(x => x.area) / tiling.TotalArea,
			avgArea = infos.Average(x => x.area) / tiling.TotalArea,
			avgCompactness = infos.Average(x => x.Compactness)
		};
	}

	private static RiverMetrics ComputeRiverMetrics(River[] rivers) {
		List<double> lengths = rivers.Select(RiverLength).ToList();

		return new RiverMetrics {
			count = rivers.Length,
			maxLength = rivers.Length != 0 ? lengths.Max() : 0,
			avgLength = rivers.Length != 0 ? lengths.Average() : 0
		};
	}

	private static double RiverLength(River river) {
		return river.spline.Length;
	}

	private static Dictionary<Biome, BiomeMetrics> ComputeBiomeMetrics(Tiling tiling, TileData<Biome> biomes) {
		Dictionary<Biome, BiomeMetrics> biomeMetrics = new Dictionary<Biome, BiomeMetrics>();

		foreach (Tile tile in tiling.Tiles) {
			if (!biomeMetrics.ContainsKey(tile.Data(biomes))) {
				biomeMetrics[tile.Data(biomes)] = new BiomeMetrics();
			}

			// Area is stored as a fraction: a tile of area 2 in a world of area 1000 adds 0.002.
			double tileArea = tile.Area / tiling.TotalArea;
			biomeMetrics[tile.Data(biomes)].totalArea += tileArea;

			// Inner tiles have every neighbour in the same biome. A tile with no neighbours counts
			// as inner because All returns true on an empty sequence.
			if (tile.GetNeighbors().All(neighbor => neighbor.Data(biomes) == tile.Data(biomes))) {
				biomeMetrics[tile.Data(biomes)].innerArea += tileArea;
			}
		}

		return biomeMetrics;
	}
}
}
