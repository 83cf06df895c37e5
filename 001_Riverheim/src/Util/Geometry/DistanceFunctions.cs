/*
 * Signed distance functions of simple shapes, each returned with the shape's bounding box, and the
 * squared distance from a point to a segment.
 */
namespace Riverheim.Util.Geometry
{
    public static class DistanceFunctions
    {
        /// <summary>
        /// Distance from pos to a shape's outline: negative inside, positive outside.
        /// </summary>
        public delegate double Sdf(Rfloat2 pos);

        public static Sdf DiskSdf(Rfloat2 center, double radius, out BoundingBox bbox)
        {
            bbox = new BoundingBox(center - radius, 2 * radius * Rfloat2.One);
            return pos => Rfloat2.Distance(pos, center) - radius;
        }

        /// <summary>
        /// A segment has no inside: its distance is never negative.
        /// </summary>
        public static Sdf SegmentSdf(Rfloat2 a, Rfloat2 b, out BoundingBox bbox)
        {
            bbox = new BoundingBox(new[] { a, b });
            return pos => Rmath.Sqrt(SegmentSquared(pos, a, b, out _));
        }

        /// <summary>
        /// Squared distance from p to the segment ab; t is the position of the closest point along
        /// the segment, from 0 at a to 1 at b.
        /// </summary>
        public static double SegmentSquared(Rfloat2 p, Rfloat2 a, Rfloat2 b, out double t)
        {
            var ab = b - a;
            double len2 = ab.SqrLength;
            t = len2 > 0 ? Rmath.Clamp01(Rfloat2.Dot(p - a, ab) / len2) : 0;
            return (a + t * ab - p).SqrLength;
        }
    }
}
