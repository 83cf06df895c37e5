/*
 * Seeds the height spread by giving every tile an upper bound that starts at double.MaxValue
 * (unset). Land tiles on rivers, inside the starting area or on faults, and all coast tiles, then
 * lower that bound, and the smallest applicable limit wins. The configured values are heights,
 * which are turned into the spread's distance units by inverting the land or water shaping curves.
 * Coastal water limits also grow near river mouths, using a distance transform from sea outlets.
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
[Fork("Region")]
public class DifferentialHeightBoundaryStage : IGeneratorStage<TileData<InertFloat>>
{
	public const string OUTPUT = "Heights/DifferentialHeightBoundary";

	[Random(OUTPUT)]
	public RandomDirectory random;

	[Config] public CommonConfig commonConfig;
	[LaneConfig] public Config heightBasedConfig;
	[LaneConfig] public HeightShapingStage.Config shapingConfig;

	[Resource("Regions/Tiling")] public Tiling tiling;
	[Resource("Flags/Extended")] public TileData<ExtendedTileFlags> flags;
	[Resource("RiverTileMetrics")] public TileData<RiverBasinTile> basins;
	[Resource("PrunedRivers")] public TileData<RiverTile> rivers;
	[Resource("Landmasses/Artifacts")] public TileData<LandmassArtifacts> artifacts;

	public TileData<InertFloat> Compute()
	{
		// double.MaxValue marks "no seed"; DifferentialHeightStage seeds only from tiles below it.
		var result = tiling.CreateData((InertFloat)double.MaxValue);
		var mouthDistance = RiverMouthProximity();
		var config = ConvertHeightBasedConfigToDistanceBased();

		var coastNoise = random.BiasedNoise2D("CoastalDisplacement", config.coastalNoiseScale);

		foreach (var tile in tiling.Tiles)
		{
			// Each land rule is skipped when its config is empty or not positive, and Math.Min
			// lets the tightest rule win.
			if (flags[tile].IsLand)
			{
				// Rivers
				if (!config.river.IsEmpty && rivers[tile].IsRiver())
					result[tile] = Math.Min(result[tile], Rmath.Remap(basins[tile].width, config.river));

				// Starting Area
				if (config.startingArea > 0)
					if (tile.Center.Length < commonConfig.startingAreaRadius)
						result[tile] = Math.Min(result[tile], config.startingArea);

				// Faults
				if (config.fault > 0 && artifacts[tile].isFault)
					result[tile] = Math.Min(result[tile], config.fault);
			}

			if (flags[tile].IsCoast)
			{
				// The base coast limit is half a tile spacing scaled by the bonus; for example,
				// spacing 10 with bonus 0.5 gives 7.5.
				double coastLimit = 0.5 * commonConfig.tileSpacing * (1 + config.coastalBonus);

				// The same noise sample feeds both the land height and water depth remaps, so it
				// is drawn once per tile.
				double displacement = coastNoise.Sample(tile.Center);

				if (flags[tile].IsLand)
				{
					// Math.Max means the noise-driven height can only raise the coastal limit
					// above the base, never lower it.
					if (!config.coastalLandHeight.IsEmpty)
						coastLimit = Math.Max(coastLimit, Rmath.Remap(displacement, config.coastalLandHeight));
				}
				else
				{
					if (!config.coastalWaterDepth.IsEmpty)
						coastLimit = Math.Max(coastLimit, Rmath.Remap(displacement, config.coastalWaterDepth));

					// The limit shrinks one unit per unit of distance from a river mouth; for
					// example, delta depth 20 at distance 5 gives 15, and once the distance
					// exceeds the depth the term falls below the base and has no effect.
					coastLimit = Math.Max(coastLimit, config.riverDeltaDepth - mouthDistance[tile]);
				}

				// Math.Min combines the coastal limit with any land limits already set on this
				// tile.
				result[tile] = Math.Min(result[tile], coastLimit);
			}
		}

		return result;
	}

	/// <summary>
	/// Only the output ends of each remap are converted through the inverse shaping curves; the
	/// input domains (basin width, noise value), the coastal bonus and the noise scale are in other
	/// units and are copied unchanged.
	/// </summary>
	private Config ConvertHeightBasedConfigToDistanceBased() =>
		new()
		{
			coastalBonus = heightBasedConfig.coastalBonus,
			startingArea = LandTarget(heightBasedConfig.startingArea),
			fault = LandTarget(heightBasedConfig.fault),
			river = new Rmath.RemapConfig
			{
				fromA = heightBasedConfig.river.fromA,
				fromB = heightBasedConfig.river.fromB,
				toA = LandTarget(heightBasedConfig.river.toA),
				toB = LandTarget(heightBasedConfig.river.toB),
			},
			coastalNoiseScale = heightBasedConfig.coastalNoiseScale,
			coastalLandHeight = new Rmath.RemapConfig
			{
				From = heightBasedConfig.coastalLandHeight.From,
				toA = LandTarget(heightBasedConfig.coastalLandHeight.toA),
				toB = LandTarget(heightBasedConfig.coastalLandHeight.toB)
			},
			coastalWaterDepth = new Rmath.RemapConfig
			{
				From = heightBasedConfig.coastalWaterDepth.From,
				toA = WaterTarget(heightBasedConfig.coastalWaterDepth.toA),
				toB = WaterTarget(heightBasedConfig.coastalWaterDepth.toB)
			},
			riverDeltaDepth = WaterTarget(heightBasedConfig.riverDeltaDepth)
		};

	/// <summary>
	/// Inverting the land shaping curve gives the spread distance that shaping will later map back
	/// to the requested height.
	/// </summary>
	private double LandTarget(double height) =>
		shapingConfig.land.Inverse(height);

	private double WaterTarget(double height) =>
		shapingConfig.water.Inverse(height);

	/// <summary>
	/// Does a distance transform over coastal ocean tiles to find their distance to the closest river outlet.
	/// This is used to generate the ocean floor near the mouths of ocean connected rivers.
	/// </summary>
	private TileData<InertFloat> RiverMouthProximity()
	{
		// Collects the outlet tile of every river mouth; several mouths that share an outlet add
		// the same tile once.
		var seaOutletIds = new TileSet(tiling);

		foreach (var tile in tiling.Tiles)
		{
			var river = tile.Data(this.rivers);

			if (river.IsRiverMouth())
				seaOutletIds.Add(tiling.GetTile(river.outletId));
		}

		// Outlet membership is passed as the source test and coastal ocean tiles as the area test
		// of the distance transform.
		return TilingUtility.DistanceTransform(tiling,
			seaOutletIds.Contains,
			tile =>
			{
				var flags = tile.Data(this.flags);
				return flags.IsOcean && flags.IsCoast;
			});
	}

	/// <summary>
	/// Holds the values in height units as configured; ConvertHeightBasedConfigToDistanceBased
	/// returns the same struct holding converted values.
	/// </summary>
	[Serializable]
	public struct Config
	{
		// General Config
		public double coastalBonus;

		// Height Based Config
		public double startingArea;
		/// <summary>
		/// A value of zero or less disables the fault limit, as does startingArea for its rule.
		/// </summary>
		public double fault;

		// Distance Based Config
		public Rmath.RemapConfig river;
		public double coastalNoiseScale;
		public Rmath.RemapConfig coastalLandHeight;
		public Rmath.RemapConfig coastalWaterDepth;
		/// <summary>
		/// This is the depth at the mouth itself and decreases with distance from the outlet.
		/// </summary>
		public double riverDeltaDepth;
	}
}
