using Riverheim.Util.Geometry;

namespace Riverheim.Rendering.Splats {
    /// <summary>
    /// A splat's shape around its own origin: Render gives the height at pos relative to the
    /// splat, its slope and the blend weight t; Bbox bounds where it has any effect.
    /// </summary>
    public interface ISplat {
        public enum SplatBlendMode {
            SMax,
            SMin,
            Mix
        }

        BoundingBox Bbox { get; }
        SplatBlendMode BlendMode { get; }
        double Cliffiness { get; }

        double Render(Rfloat2 pos, double noise, out double slope, out double t);
    }
}
