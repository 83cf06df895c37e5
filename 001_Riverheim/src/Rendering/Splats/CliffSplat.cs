/*
 * Builds a cliff-shaped height field around an SDF contour. The height is a flat band of fixed
 * width plus a noise-scaled width, then a rational skirt profile, plus a linear incline and a
 * quadratic bulge along two perpendicular axes. Inverted cliffs blend with smooth min and others
 * with smooth max, and cliffiness is always 1. The bounding box grows the contour by the flat
 * ranges plus the distance at which the skirt reaches the target height.
 */
using System;
using Riverheim.Util;
using Riverheim.Util.Geometry;
using static Riverheim.Util.Geometry.DistanceFunctions;
using static Riverheim.Util.ProfileUtility;

namespace Riverheim.Rendering.Splats {
    public readonly struct CliffSplat : ISplat {
        public struct Config {
            public double fixedFlatRange;
            public double variableFlatRange;
            public Rational.Config skirt;
            public Rfloat2 incline;
            public Direction bulgeDirection;
            public Rfloat2 bulgeMagnitude;
            public bool inverted;
        }

        public BoundingBox Bbox { get; }

        public ISplat.SplatBlendMode BlendMode =>
            config.inverted ? ISplat.SplatBlendMode.SMin : ISplat.SplatBlendMode.SMax;

        public double Cliffiness => 1.0;

        private readonly Config config;
        private readonly Sdf sdf;

        private readonly Rfloat2 bulgeX, bulgeY;

        public CliffSplat(Config config, Sdf sdf, BoundingBox contour, double targetHeight) {
            this.config = config;
            this.sdf = sdf;

            bulgeX = config.bulgeDirection.ToVector();
            // bulgeY is bulgeX turned a quarter turn, so the two bulge terms act along
            // perpendicular axes.
            bulgeY = config.bulgeDirection.Rotate(Math.PI / 2).ToVector();

            Bbox = contour.Expand(
                config.fixedFlatRange + config.variableFlatRange +
                Rational.Inverse(targetHeight, config.skirt)
            );
        }

        public double Render(Rfloat2 pos, double noise, out double slope, out double t) {
            // The cliff splat gives no blend factor and always reports 0.
            t = 0;

            // Inside the flat band the distance is 0. For example, sdf 5, fixed 2, variable 4 and
            // noise 0.5 give 5 - 2 - 2 = 1.
            double distance = Rmath.Rectifier(sdf(pos) - config.fixedFlatRange - config.variableFlatRange * noise);

            double r = Rational.Profile(distance, config.skirt);
            slope = Rational.Derivative(distance, config.skirt);

            double k = Rfloat2.Dot(pos, config.incline);

            double bx = Rfloat2.Dot(pos, bulgeX);
            double by = Rfloat2.Dot(pos, bulgeY);

            // The bulge lowers height by magnitude times the squared coordinate; for example, bx 3
            // with magnitude.x 0.1 lowers it by 0.9. The returned slope covers only the skirt and
            // leaves out incline and bulge.
            return r + k - config.bulgeMagnitude.x * bx * bx - config.bulgeMagnitude.y * by * by;
        }
    }
}
