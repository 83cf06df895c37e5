/*
 * Builds a per-tile forestation value for one region's tiling. Fractal noise is sampled at each
 * tile centre and inverted, AdjustResult adds a biome-dependent adjustment, and the sum is clamped
 * to [0, 1]. Biomes, river proximity and settled heights are read per tile from resources indexed
 * by the same tiling.
 */
using System;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Tilings;
using Riverheim.World.Biomes;

namespace Riverheim.World {
[Producer(OUTPUT)]
[Fork("Region")]
public class ForestationStage : IGeneratorStage<TileData<InertFloat>> {
	public const string OUTPUT = "Forestation";

	[Random(OUTPUT)]
	public RandomDirectory random = null!;

	[LaneConfig]
	public Config config;

	[Resource("Regions/Tiling")]
	public Tiling tiling = null!;
	[Resource("Biomes")]
	public TileData<Biome> biomes = null!;
	[Resource("Rivers/Proximity")]
	public TileData<InertFloat> riverProximity = null!;
	[Resource("Heights/SettledHeightMap")]
	public TileData<InertFloat> heights = null!;
	
	public TileData<InertFloat> Compute() {
		NoiseField noise = random
			.BiasedNoise2D(OUTPUT, config.noiseScale)
			.Fractal(config.noiseFractal);

		return tiling.CreateData<InertFloat>(tile => {
			// Inverting the noise makes low noise values give dense forest; for example, a sample
			// of 0.3 starts the tile at 0.7.
			double noiseSample = 1 - noise.Sample(tile.Center);
			double result = AdjustResult(biomes[tile], tile, noiseSample);
			// Clamping absorbs bonuses that push past 1: with marshBonus 0.5, that 0.7 becomes 1.2
			// and is stored as 1.
			return Rmath.Clamp01(result);
		});
	}

	private double AdjustResult(Biome biome, Tile tile, double result) {
		switch (biome) {
			case Biome.Meadows: {
				double bonus = config.meadowsRiverBonus;
				bonus *= 1 - Rmath.InverseLerp(riverProximity[tile], config.meadowsRiverBonusProximityRange);
				return result + bonus;
			}
			case Biome.Marsh:
				return result + config.marshBonus;
			case Biome.Plains: {
				double bonus = config.plainsRiverBonus;
				bonus *= 1 - Rmath.InverseLerp(riverProximity[tile], config.plainsRiverBonusProximityRange);
				// The plains bonus is multiplied by both a river-proximity factor and a height
				// factor, so either factor reaching zero removes the bonus.
				bonus *= 1 - Rmath.InverseLerp(heights[tile], config.plainsRiverBonusHeightRange);
				return result + bonus;
			}
			case Biome.Mistglade:
				return 0;
			default:
				return result;
		}
	}
	
	[Serializable]
	public struct Config {
		public double noiseScale;
		public NoiseField.FractalConfig noiseFractal;

		public double marshBonus;
		public double plainsRiverBonus;
		public Rmath.Range plainsRiverBonusProximityRange;
		public Rmath.Range plainsRiverBonusHeightRange;
		public double meadowsRiverBonus;
		public Rmath.Range meadowsRiverBonusProximityRange;
	}
}
}
