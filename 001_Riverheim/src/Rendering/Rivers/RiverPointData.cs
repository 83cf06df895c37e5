/*
 * Holds the river cross-section at one spline vertex. Lerp blends width, blending and the bank
 * profile component by component, so PolylineData can interpolate between vertices; RiverRenderer
 * passes this Lerp to PolylineData. For example, at t = 0.25 widths 2 and 6 give 3.
 */
using Riverheim.Util;
using static Riverheim.Util.ProfileUtility;

namespace Riverheim.Rendering.Rivers {
    public struct RiverPointData {
        public double width;
        public double blending;
        public BiasedRational.Config profile;

        public static RiverPointData Lerp(double t, RiverPointData lhs, RiverPointData rhs) {
            return new RiverPointData {
                width = Rmath.Lerp(t, lhs.width, rhs.width),
                blending = Rmath.Lerp(t, lhs.blending, rhs.blending),
                profile = BiasedRational.Config.Lerp(t, lhs.profile, rhs.profile),
            };
        }
    }
}
