/*
 * Places an ISplat at a world position and base height. Render moves the query into the splat's
 * local coordinates and adds the base height to the result; blend mode and cliffiness pass
 * straight through.
 */
using Riverheim.Util;
using Riverheim.Util.Geometry;

namespace Riverheim.Rendering.Splats {
    public class SplatObject {
        private readonly ISplat impl;

        private readonly Rfloat2 pos;
        private readonly double height;

        public SplatObject(ISplat impl, Rfloat2 pos, double height) {
            this.impl = impl;
            this.pos = pos;
            this.height = height;
        }

        public ISplat.SplatBlendMode BlendMode => impl.BlendMode;
        public double Cliff => impl.Cliffiness;

        public double Render(Rfloat2 pos, double noise, out double slope, out double t) {
            return impl.Render(pos - this.pos, noise, out slope, out t) + height;
        }
    }
}
