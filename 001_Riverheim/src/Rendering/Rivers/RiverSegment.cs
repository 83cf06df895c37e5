/*
 * A fixed river segment between two tessellated points. It stores the spline position and bank
 * radius at each end. Its bounding box is padded by the larger radius, so grid insertion and
 * HitTest include every point the segment can reach within its radius.
 */
using System.Collections.Generic;
using Riverheim.Util;
using Riverheim.Util.Geometry;

namespace Riverheim.Rendering.Rivers {
    public readonly struct RiverSegment {
        public BoundingBox Bbox { get; }

        private readonly Rfloat2 p1, p2;
        public readonly double splinePos1, splinePos2;
        public readonly double r1, r2;

        public RiverSegment(
            Rfloat2 p1,
            Rfloat2 p2,
            double splinePos1,
            double splinePos2,
            double r1,
            double r2
        ) {
            this.p1 = p1;
            this.p2 = p2;
            this.splinePos1 = splinePos1;
            this.splinePos2 = splinePos2;
            this.r1 = r1;
            this.r2 = r2;

            // Both ends are padded by the larger radius, which over-covers the narrower end.
            double maxr = Rmath.Max(r1, r2);
            var vertexBbox = new BoundingBox(new List<Rfloat2> { p1, p2 });

            // For example, points (0,0) and (10,0) with radii 2 and 3 give a box at (-3,-3) of
            // size (16,6).
            Bbox = new BoundingBox(vertexBbox.Pos - maxr, vertexBbox.Size + 2 * maxr);
        }

        public double SqrDistance(Rfloat2 pos, out double t) {
            // Returns the squared distance to the segment and the parameter `t` of the closest
            // point along p1→p2. RiverRenderer uses `t` to interpolate the radius and the spline
            // position.
            return DistanceFunctions.SegmentSquared(pos, p1, p2, out t);
        }

        public bool HitTest(BoundingBox rect) {
            return rect.Overlaps(Bbox);
        }
    }
}
