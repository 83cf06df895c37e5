/*
 * Computes a downward height offset for lava regions and reports a lava amount through a ref
 * parameter. The constructor builds a fractal cellular transition field and a biased depression
 * field from named random keys. Render overlay-blends the transition noise with the input. It
 * gates the result by height and saturation, then scales it by a noise-varied depression depth.
 */
using System;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;

namespace Riverheim.Rendering
{
    public class LavaRenderer
    {
        private readonly Config config;
        private readonly NoiseField transitionNoise;
        private readonly NoiseField depressionNoise;

        [Serializable]
        public struct Config
        {
            public double transitionNoiseScale;
            public NoiseField.FractalConfig transitionFractal;
            public double transitionMultiplier;
            public int transitionPower;

            public double depressionNoiseScale;
            public double depressionNoisePower;
            public double minDepression;
            public double maxDepression;

            public double minHeightClamp;
            public double lavaStart;
        }

        public LavaRenderer(RandomDirectory random, Config config)
        {
            this.config = config;
            transitionNoise = config.transitionFractal.GetMultiplier() *
                              random.CellularNoise2D("Transition", config.transitionNoiseScale)
                                  .Fractal(config.transitionFractal);

            depressionNoise = random.BiasedNoise2D("Depression", config.depressionNoiseScale);
        }

        /// <summary>
        /// Overlay blend: with b = 0.5 the input a comes back unchanged, e.g. a = 0.25 gives
        /// 2*0.25*0.5 = 0.25 and a = 0.75 gives 1 - 2*0.25*0.5 = 0.75.
        /// </summary>
        private static double BlendOverlay(double a, double b) =>
            a < 0.5
                ? (2.0 * a * b)
                : (1.0 - 2.0 * (1.0 - a) * (1.0 - b));

        public double Render(Rfloat2 pos, double input, double height, double saturation, ref double lava)
        {
            var noise = transitionNoise.Sample(pos);
            // Maps a sample of -1 to 0 and 1 to 1 before the power and multiplier are applied.
            noise = 0.5 * (noise + 1.0);
            noise = Rmath.Clamp01(Rmath.Pow(noise, config.transitionPower) * config.transitionMultiplier);

            var g = BlendOverlay(input, noise) * Rmath.Clamp01(0.5 * height - config.minHeightClamp);

            // Weights g by where saturation lies between 0.8 and 1, smoothed by Smooth3.
            g *= Rmath.Smooth3(Rmath.InverseLerp(saturation, 0.8, 1));
            lava = Rmath.InverseLerp(g, config.lavaStart, 1);


            var d = depressionNoise.Sample(pos);
            d = Rmath.Clamp01(d);
            d = Rmath.Pow(d, config.depressionNoisePower);
            // Lerp takes the weight first, so with lava 0 dp is 0.5 and with lava 1 dp equals the
            // noise d. Full lava therefore follows the noise, and no lava sits midway between min
            // and max depression.
            var dp = Rmath.Lerp(lava, 0.5, d);
            var dq = Rmath.Lerp(dp, config.minDepression, config.maxDepression);


            // The depth is capped at height minus minHeightClamp and negated, so the renderer only
            // ever lowers terrain by g times that depth.
            return -(g * Rmath.Min(dq, height - config.minHeightClamp));
        }
    }
}
