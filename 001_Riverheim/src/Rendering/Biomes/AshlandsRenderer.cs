/*
 * Decides where lava appears in ash terrain and how much clutter is left around it. RenderCoarse
 * samples a warped cellular noise field and turns it into a lava strength: a soft threshold band,
 * then a gate by height range, then an integer power. That strength goes to LavaRenderer, which
 * returns the height and writes the `lava` ref value. RenderFine takes a lava value and lowers
 * clutter in proportion to it.
 */
using System;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;

namespace Riverheim.Rendering.Biomes {
    public class AshlandsRenderer : ISingleBiomeRenderer {
        [Serializable]
        public struct Config {
            public double noiseScale;
            public VectorNoiseField.RelativeWarpConfig warp;
            
            public double noiseThreshold;
            public double noiseBandWidth;
            public int noisePower;
            
            public Rmath.Range heightRange;

            public LavaRenderer.Config lava;
            public ClutterRenderer.Params clutter;
        }
        
        private readonly Config config;
        
        private readonly NoiseField lavaNoise;
        private readonly VectorNoiseField lavaWarp;
        private readonly LavaRenderer lavaRenderer;
        
        public AshlandsRenderer(RandomDirectory random, Config config) {
            this.config = config;
            
            // Subtracting from 1 inverts the cellular field, so lava strength peaks where the raw
            // cellular noise is lowest.
            lavaNoise = 1 - random
                .CellularNoise2DDiv("LavaPlacement", config.noiseScale);
            lavaWarp = random.WarpNoise("LavaWarp", config.noiseScale, config.warp);

            lavaRenderer = new LavaRenderer(random, config.lava);
        }

        public double RenderCoarse(Rfloat2 pos, double height, double saturation, ref double lava) {
            // The field is sampled at a point displaced by the warp vector at that same point,
            // which bends the cell shapes. The square root is taken before thresholding.
            double ld = Rmath.Sqrt(lavaNoise.Sample(pos + lavaWarp.Sample(pos)));
            // This maps the band [threshold - bandWidth, threshold + bandWidth] onto 0..1. For
            // example, threshold 0.5 and band 0.1 give a range of 0.4..0.6, so a value of 0.55
            // becomes 0.75.
            ld = Rmath.InverseLerp(ld, config.noiseThreshold - config.noiseBandWidth, config.noiseThreshold + config.noiseBandWidth);

            ld *= Rmath.InverseLerp(height, config.heightRange);
            // An integer power sharpens the falloff; for example, 0.75 squared is 0.5625.
            ld = Rmath.Pow(ld, config.noisePower);
            
            return lavaRenderer.Render(pos, ld, height, saturation, ref lava);
        }

        public BiomeRenderer.RenderResult RenderFine(Rfloat2 pos, double slope, double lava) {
            // Clutter shrinks linearly with lava: lava 0 keeps all the configured clutter and lava
            // 1 leaves none.
            return new BiomeRenderer.RenderResult {
                clutter = (1 - lava) * config.clutter,
                lava = lava,
            };
        }
    }
}
