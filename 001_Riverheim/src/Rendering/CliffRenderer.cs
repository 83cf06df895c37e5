/*
 * Adds cliff detail as a height delta, which the caller adds to the height rather than using as a
 * new height. The slope is mapped through SmoothRamp to a ramp value, and that value scales both
 * the terrace snapping and a caller-supplied profile noise term. The terraces are bands of fixed
 * height whose boundaries are shifted by volumetric noise and by 2D offset noise, so they don't
 * form flat contours.
 */
using System;
using Riverheim.Util;
using static Riverheim.Util.ProfileUtility;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;

namespace Riverheim.Rendering
{
    public class CliffRenderer
    {
        private readonly Config config;
        private readonly NoiseField terraceOffsetNoise;
        private readonly NoiseField3d volumetricNoise;

        public CliffRenderer(RandomDirectory random, Config config)
        {
            this.config = config;

            // The offset field is built as offsetNoiseMagnitude times the 2D noise, so its samples
            // arrive already scaled in height units.
            terraceOffsetNoise = config.terracing.offsetNoiseMagnitude *
                                 random.Noise2D("TerraceOffset", config.terracing.offsetNoiseScale);
            volumetricNoise = random.Noise3D("Volumetric", 1);
        }

        [Serializable]
        public struct Config
        {
            public bool isEnabled;
            public double gradientMagnitude;
            public SmoothRamp.Config ramping;
            public TerracingConfig terracing;
        }

        [Serializable]
        public struct TerracingConfig
        {
            public double height;

            // Relative amplitude of additive noise
            public double variability;

            public double varianceFrequency;

            public double slopeFalloff;

            public double offsetNoiseScale;
            public double offsetNoiseMagnitude;
        }

        public double Render(Rfloat2 pos, double height, double slope, double profileNoise)
        {
            if (!config.isEnabled) return 0;
            var ramping = SmoothRamp.Profile(slope, config.ramping);
            // The ramp value, not the raw slope, is what SampleTerraced receives as its slope
            // argument.
            var deltaTerraceNoise = SampleTerraced(pos, height, ramping);

            var deltaRandomProfile = config.gradientMagnitude * profileNoise * ramping;

            return deltaTerraceNoise + deltaRandomProfile;
        }

        private double SampleTerraced(Rfloat2 pos, double height, double slope)
        {
            var heightStep = config.terracing.height;
            // Dividing by heightStep ties the noise's frequency to terrace size, so taller
            // terraces vary over longer distances. The vertical axis is sampled at half that
            // frequency.
            var freq = config.terracing.varianceFrequency / heightStep;
            var randomHeightDelta = heightStep * volumetricNoise.Sample(new Rfloat3(
                freq * pos.x,
                freq * pos.y,
                0.5 * freq * height
            ));
            // stepHeight is the height counted in terraces. For example, height 10 with heightStep
            // 4 and zero noise gives 2.5, so stepInt is 2.
            var stepHeight = (height + config.terracing.variability * randomHeightDelta +
                              terraceOffsetNoise.Sample(pos)) / heightStep;
            var stepInt = stepHeight.FloorToInt();
            // alpha is 0 at zero ramp, where no terracing applies, and rises toward 1. With
            // slopeFalloff 2 and ramp 1, alpha is 1 - e^-2, about 0.86.
            var alpha = 1 - (-config.terracing.slopeFalloff * slope).Exp();
            // The terraced height keeps the whole step and smooths the fraction, then alpha blends
            // it with the original height. Subtracting height turns the result into a delta.
            return alpha.Lerp(height, heightStep * (stepInt + (stepHeight - stepInt).Smooth5())) -
                   height;
        }
    }
}
