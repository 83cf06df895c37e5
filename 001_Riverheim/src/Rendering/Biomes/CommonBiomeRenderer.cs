/*
 * Gives a biome its coarse height variation from a shared QuadNoise and returns fixed clutter and
 * fertility in the fine pass. QuadNoise multiplies two offset coarse noises and modulates the
 * product by the product of two fine noises. The renderer does not build its QuadNoise but is
 * handed one, so one instance can feed several renderers; DeepNorthRenderer takes one as well.
 */
using System;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;

namespace Riverheim.Rendering.Biomes {
    public class CommonBiomeRenderer : ISingleBiomeRenderer {
        public class QuadNoise {
            private const double NOISE_MULT_AVERAGE = 1.0 / 4;
            /// <summary>
            /// This fixed shift is subtracted from every sample unless `compensation` is false.
            /// </summary>
            private const double FINAL_AVERAGE = 0.28125;

            private readonly Config config;

            private readonly NoiseField noise1, noise2;
            private readonly NoiseField noise3, noise4;

            public QuadNoise(RandomDirectory random, Config config) {
                this.config = config;

                noise1 = random.BiasedNoise2D("Noise1", config.coarse1);
                noise2 = random.BiasedNoise2D("Noise2", config.coarse2);

                noise3 = random.BiasedNoise2D("Noise3", config.fine1);
                noise4 = random.BiasedNoise2D("Noise4", config.fine2);
            }

            public double Sample(Rfloat2 pos, bool compensation = true) {
                double o = config.offset;
                // Adding the offset to each coarse noise before multiplying keeps the product from
                // collapsing when one factor is near zero. Expanded, the product is n1·n2 + o·(n1
                // + n2) + o², and the o² term is removed again on return.
                double nmod = (noise1.Sample(pos) + o) * (noise2.Sample(pos) + o);
                // The fine product scales the coarse shape by (1 + 0.5·n); for example, n = 0.4
                // scales it by 1.2.
                double n = noise3.Sample(pos) * noise4.Sample(pos);

                // Worked example with offset 0.5, both coarse noises 0.5 and fine product 0: nmod
                // = 1, and the result is 1 - 0.25 - 0.28125 = 0.46875.
                return nmod * (1 + 0.5 * n) - o * o - (compensation ? FINAL_AVERAGE : 0);
            }
            
            [Serializable]
            public struct Config {
                public double coarse1;
                public double coarse2;
                     
                public double fine1;
                public double fine2;
                     
                /// <summary>
                /// The value added to each coarse noise before they are multiplied; its square is
                /// subtracted from the result.
                /// </summary>
                public double offset;
            }
        }
        
        [Serializable]
        public struct Config {
            public double coarseAmplitude;
            
            public ClutterRenderer.Params clutter;
            public double fertility;
        }
        
        private readonly Config config;

        private readonly QuadNoise coarseNoise;

        public CommonBiomeRenderer(Config config, QuadNoise coarseNoise) {
            this.config = config;
            this.coarseNoise = coarseNoise;
        }

        public double RenderCoarse(Rfloat2 pos, double height, double saturation, ref double meta) {
            // Coarse height is only the scaled shared noise. Height and saturation are ignored,
            // and `meta` is left unchanged.
            return config.coarseAmplitude * coarseNoise.Sample(pos);
        }
        
        public BiomeRenderer.RenderResult RenderFine(Rfloat2 pos, double slope, double meta) {
            // The fine result is the same at every position and slope.
            return new BiomeRenderer.RenderResult {
                clutter = config.clutter,
                fertility = config.fertility,
            };
        }
    }
}
