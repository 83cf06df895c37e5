/*
 * A flattening splat. It always returns height 0 and slope 0 and controls its effect only through
 * the blend weight `t`, in Mix mode. The weight is 1 on and inside the contour and fades smoothly
 * to 0 at blendRange outside it. Noise shifts the contour by up to contourVarianceRange.
 */
using Riverheim.Util;
using Riverheim.Util.Geometry;
using static Riverheim.Util.Geometry.DistanceFunctions;
using Riverheim.Util.Interpolation;
using static Riverheim.Util.ProfileUtility;

namespace Riverheim.Rendering.Splats {
    public readonly struct FlatSplat : ISplat {
        public struct Config {
            public double blendRange;
            public double contourVarianceRange;
        }

        public BoundingBox Bbox { get; }

        public ISplat.SplatBlendMode BlendMode => ISplat.SplatBlendMode.Mix;
        public double Cliffiness => 0.0;

        private readonly Config config;
        private readonly Sdf sdf;

        public FlatSplat(Config config, Sdf sdf, BoundingBox contour) {
            this.config = config;
            this.sdf = sdf;

            // The box grows by the fade distance plus the largest noise shift of the contour.
            Bbox = contour.Expand(config.blendRange + config.contourVarianceRange);
        }
        
        public double Render(Rfloat2 pos, double noise, out double slope, out double t) {
            double distance = Rmath.Rectifier(sdf(pos) - config.contourVarianceRange * noise);

            slope = 0;
            // For example, blendRange 10 and distance 5 give InverseLerp 0.5, and Smooth3 of 0.5
            // is 0.5; distance 0 gives full weight.
            t = Rmath.Smooth3(Rmath.InverseLerp(distance, config.blendRange, 0));

            return 0;
        }
    }
}
