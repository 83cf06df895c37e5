/*
 * Marks tiles as flatland when they are basins (if useBasins is set) or when domain-warped fractal
 * noise falls below a threshold. Flags are only ever set to true, so the two tests combine as an
 * OR. The result feeds the land pass of DifferentialHeightStage as predefined flat ground.
 */
using System;
using Riverheim.Pipeline;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Tilings;
using Riverheim.World.Landmass;

namespace Riverheim.World.Height;

[Producer(OUTPUT)]
[Fork("Region")]
public class FlatlandsStage : IGeneratorStage<TileData<bool>>
{
	public const string OUTPUT = "Heights/Flatlands";

	[Random(OUTPUT)]
	public RandomDirectory random;
	
	[LaneConfig] public Config config;
	
	[Resource("Regions/Tiling")] public Tiling tiling;
	[Resource("Flags/Base")] public TileData<TileFlags> flags;
	[Resource("PolarProximity")] public PolarProximityMap polarProximity;
	[Resource("Landmasses/Artifacts")] public TileData<LandmassArtifacts> artifacts;

	public TileData<bool> Compute()
	{
		var result = tiling.CreateData(false);
		
		// Sharing noiseScale between the noise and the warp keeps the warp displacement in
		// proportion to the noise features.
		var noiseField = random.BiasedNoise2D("Noise", config.noiseScale).Fractal(config.noiseFractal);
		var warp = random.WarpNoise("Warp", config.noiseScale, config.warp);
		
		foreach (var tile in tiling.Tiles)
		{
			if (artifacts[tile].isBasin && config.useBasins)
				result[tile] = true;

			// The noise is sampled at the warped position, which bends the flat patch outlines
			// without moving their average size.
			if (noiseField.Sample(tile.Center + warp.Sample(tile.Center)) < config.noiseThreshold)
				result[tile] = true;
		}

		return result;
	}
	
	[Serializable]
	public struct Config
	{
		public bool useBasins;
		public double noiseScale;
		public NoiseField.FractalConfig noiseFractal;
		public VectorNoiseField.RelativeWarpConfig warp;
		public double noiseThreshold;
	}
}
