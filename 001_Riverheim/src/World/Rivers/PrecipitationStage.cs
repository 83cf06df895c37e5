/*
 * Builds a per-tile rainfall value around 1 from scaled 2D noise, clamped below by a bound that
 * depends on the distance from the centre, raised in basins and kept at or above a configured
 * minimum.
 */
namespace Riverheim.World.Rivers {
	using Riverheim.Util;
	using Riverheim.Util.Random;
	using Riverheim.Util.Random.Noise;
	using Riverheim.Util.Tilings;
	using Riverheim.Pipeline;
	using Landmass;

	[Producer(OUTPUT)]
	[Fork("Region")]
	public class PrecipitationStage : IGeneratorStage<TileData<InertFloat>> {
		public const string OUTPUT = "Precipitation";

		[Random("PrecipitationMap")]
		public RandomDirectory random;

		[LaneConfig]
		public PrecipitationConfig config;

		[Resource("Regions/Tiling")]
		public Tiling tiling;

		[Resource("Landmasses/Artifacts")]
		public TileData<LandmassArtifacts> artifacts;

		public TileData<InertFloat> Compute() {
			var noise = random.Noise2D("Noise", config.noiseScale);

			return tiling.CreateData<InertFloat>(tile => {
				// The clamp's lower bound comes from a Lerp between 1 and -1, driven by where the
				// tile's distance from the centre falls between spawnMinRadius and spawnMaxRadius.
				// The upper bound is always 1.
				var raw = Rmath.Clamp(
					config.variability * noise.Sample(tile.Center),
					Rmath.Lerp(Rmath.InverseLerp(tile.Center.Length, config.spawnMinRadius, config.spawnMaxRadius), 1, -1),
					1);

			    if (tile.Data(artifacts).isBasin) {
			        // The basin bonus is added after the clamp, so basin tiles can go past the
			        // clamp's upper bound.
			        raw += config.basinContribution;
			    }

				// For example, raw -1 with a basin contribution of 0.3 gives 1 + (-0.7) = 0.3,
				// unless config.minimum is higher.
				return Rmath.Max(config.minimum, 1 + raw);
			});
		}
	}
}
