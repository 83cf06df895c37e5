/*
 * Turns the coarse layer-0 landmass ids into a land mask at region resolution and labels its
 * islands. The same mask is edited in order: noisy coastline trim, clearing the bounds ring,
 * filling enclosed water (kept as basins), and forcing land around the origin. Connected-component
 * labeling and culling of small islands come last.
 */
using System;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using TileData = Riverheim.Util.Tilings.TileData<int>;

namespace Riverheim.World.Landmass {
[Producer(LANDMASS_IDS, BASINS), Fork("Region")]
public class LandmassPostprocessor : IGeneratorStage<(TileData, TileSet)> {
	public const string
		LANDMASS_IDS = "LandmassIds",
		BASINS = "Landmasses/Basins";
	
	[Random("LandmassPostprocessor")] public RandomDirectory random;
	[LaneConfig] public LandmassPostprocessingConfig config;

	[Resource("Regions/Tiling")] public Tiling tiling;
	[Resource("Regions/Mapping")] public SubtilingMapping mapping;
	[Resource("LandmassLayers")] public TileData[] layeredLandmassIds;

	public (TileData, TileSet) Compute() {
		var land = tiling.CreateData(tile => layeredLandmassIds[0][mapping.GetParentTile(tile)] != -1);

		var coastalTrimNoise = random.Noise2D("CoastalTrim", config.coastalTrimNoiseScale);
		var spawnArea = Rmath.PI * config.effectiveSpawnRadius * config.effectiveSpawnRadius;
		
		LandmassUtility.TrimCoastline(tiling, land, coastalTrimNoise, config.coastalTrimDistance, config.coastalTrimVariance);
		// Clearing the bounds ring before RemoveLakes gives it ocean at the bounds to flood from.
		LandmassUtility.Trim(tiling, land);
		LandmassUtility.RemoveLakes(tiling, land, out var basins);
		LandmassUtility.EnsureStartingAreaIsLand(tiling, land, spawnArea);
		var landmassIds = TilingUtility.MarkConnectedComponents(tiling, tile => land[tile]).Copy();

		// Squared because it is compared with an area.
		var sizeMin = config.smallIslandSizeThreshold * config.smallIslandSizeThreshold;
		LandmassUtility.CullSmallIslandsInRegion(tiling, landmassIds, _ => true, sizeMin);

		return ((TileData) landmassIds, basins);
	}
}
}
