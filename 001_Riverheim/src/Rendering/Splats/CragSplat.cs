/*
 * Renders a round crag as a disk SDF at the local origin. The disk's radius is perturbed by noise,
 * shaped by a rational profile and optionally terraced. Terracing shifts the height by gradient
 * noise and quantises it into steps of size `terrace`, smoothing within each step. The crag always
 * blends with smooth max.
 */
using Riverheim.Util;
using Riverheim.Util.Geometry;
using static Riverheim.Util.Geometry.DistanceFunctions;
using static Riverheim.Util.ProfileUtility;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise.Primitives;

namespace Riverheim.Rendering.Splats {
    public readonly struct CragSplat : ISplat {
        /// <summary>
        /// A fixed seed, so the terrace noise is the same for every crag at the same local
        /// position.
        /// </summary>
        private const int NOISE_SEED = 734855;

        public struct Config {
            public double radius;
            public double radiusVariability;
            public double terrace;
            public double terraceVariability;
            public double cliffiness;
            public Rational.Config profile;
        }

        public BoundingBox Bbox { get; }

        public ISplat.SplatBlendMode BlendMode => ISplat.SplatBlendMode.SMax;
        public double Cliffiness => config.cliffiness;

        private readonly Config config;
        private readonly Sdf sdf;

        public CragSplat(Config config, double targetHeight) {
            this.config = config;

            BoundingBox bbox;
            // The disk is centred at the origin, so Render expects positions relative to the crag;
            // SplatObject subtracts its own position before calling.
            sdf = DistanceFunctions.DiskSdf(Rfloat2.Zero, config.radius, out bbox);

            Bbox = bbox.Expand(
                config.radiusVariability + Rational.Inverse(targetHeight, config.profile)
            );
        }
        
        public double Render(Rfloat2 pos, double profileNoise, out double slope, out double t) {
            t = 0;

            double distance = Rmath.Rectifier(sdf(pos) - config.radiusVariability * profileNoise);

            double r = Rational.Profile(distance, config.profile);
            slope = Rational.Derivative(distance, config.profile);

            // A terrace of 0 or less turns terracing off. The slope always comes from the
            // unterraced profile.
            if (config.terrace <= 0) {
                return r;
            }
            
            // The noise amplitude is tied to the terrace size, and the frequency is its inverse;
            // for example, terrace 4 and profile slope 0.5 give amplitude 2 and frequency 1.
            double noiseHeight = config.terrace * config.profile.slope;
            double noiseFreq = 2 / noiseHeight;

            double nmod = noiseHeight * GradientNoise.Sample(NOISE_SEED, noiseFreq * pos.x, noiseFreq * pos.y);
            // Converts height to terrace units. For example, r = 9 and terrace 4 with no noise
            // give 2.25, floor 2, and 4·(2 + Smooth5(0.25)) ≈ 8.41.
            double t1 = (r + config.terraceVariability * nmod) / config.terrace;
            int floor = Rmath.FloorToInt(t1);

            return config.terrace * (floor + Rmath.Smooth5(t1 - floor));
        }
        
    }
}
