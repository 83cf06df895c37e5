/*
 * Axis-aligned rectangle given by its low corner (x, y) and its size (w, h). Mutable, so that a
 * caller can shift a copy in place. Edges count as inside: boxes that only touch overlap, and a
 * point on the edge is contained.
 */
using System.Collections.Generic;

namespace Riverheim.Util.Geometry
{
    public struct BoundingBox
    {
        public double x, y, w, h;

        public BoundingBox(Rfloat2 pos, Rfloat2 size)
        {
            x = pos.x;
            y = pos.y;
            w = size.x;
            h = size.y;
        }

        /// <summary>
        /// The smallest box holding every point; at least one point is expected.
        /// </summary>
        public BoundingBox(IEnumerable<Rfloat2> points)
        {
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (var p in points)
            {
                minX = Rmath.Min(minX, p.x);
                minY = Rmath.Min(minY, p.y);
                maxX = Rmath.Max(maxX, p.x);
                maxY = Rmath.Max(maxY, p.y);
            }
            x = minX;
            y = minY;
            w = maxX - minX;
            h = maxY - minY;
        }

        public static BoundingBox ZeroCentered(Rfloat2 size) => new BoundingBox(-0.5 * size, size);

        public Rfloat2 Pos => new Rfloat2(x, y);
        public Rfloat2 Size => new Rfloat2(w, h);
        public Rfloat2 Center => new Rfloat2(x + 0.5 * w, y + 0.5 * h);

        public bool Contains(Rfloat2 p) => p.x >= x && p.x <= x + w && p.y >= y && p.y <= y + h;

        public bool Overlaps(BoundingBox other)
            => other.x <= x + w && x <= other.x + other.w && other.y <= y + h && y <= other.y + other.h;

        /// <summary>
        /// Grows the box by margin on every side.
        /// </summary>
        public BoundingBox Expand(double margin) => new BoundingBox(Pos - margin, Size + 2 * margin);

        public BoundingBox Translate(Rfloat2 offset) => new BoundingBox(Pos + offset, Size);
    }
}
