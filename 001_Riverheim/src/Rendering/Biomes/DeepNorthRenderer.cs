/*
 * Renders the far-north biome. Coarse height comes from the shared QuadNoise scaled by
 * coarseMagnitude, the same way CommonBiomeRenderer does it. The fine pass adds snow cover from a
 * fractal noise field built once in the constructor, and clutter comes straight from the config.
 */
using System;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;

namespace Riverheim.Rendering.Biomes {
    public class DeepNorthRenderer : ISingleBiomeRenderer {
        [Serializable]
        public struct Config { 
            public double coarseMagnitude;

            public double snowBase;
            public double snowVariability;
            public double snowScale;
            public NoiseField.FractalConfig snowFractal;

            public ClutterRenderer.Params clutter;
        }

        private readonly Config config;
        private readonly CommonBiomeRenderer.QuadNoise commonCoarseNoise;
            
        private readonly NoiseField snowNoise;
        
        public DeepNorthRenderer(RandomDirectory random, Config config, CommonBiomeRenderer.QuadNoise commonCoarseNoise) {
            this.config = config;
            this.commonCoarseNoise = commonCoarseNoise;

            // The snow field is drawn from the "Snow" stream of the random directory at snowScale,
            // then layered using the fractal settings.
            snowNoise = random
                .BiasedNoise2D("Snow", config.snowScale)
                .Fractal(config.snowFractal);
        }

        public double RenderCoarse(Rfloat2 pos, double height, double saturation, ref double meta) {
            return config.coarseMagnitude * commonCoarseNoise.Sample(pos);
        }

        public BiomeRenderer.RenderResult RenderFine(Rfloat2 pos, double slope, double meta) {
            // Snow is a linear spread around snowBase with no clamping here. For example, base
            // 0.6, variability 0.3 and noise 0.5 give 0.75.
            double snow = config.snowBase + config.snowVariability * snowNoise.Sample(pos);
            
            return new BiomeRenderer.RenderResult {
                clutter = config.clutter,
                snow = snow,
            };
        }
    }
}
