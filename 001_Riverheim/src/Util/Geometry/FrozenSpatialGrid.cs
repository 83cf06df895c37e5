/*
 * Dense twin of FrozenSpatialHashGrid for items inside a known rectangle: square cells of side
 * spacing cover the rectangle from origin over size, and every item is filed under each cell its
 * box overlaps. ApproximateQuery returns the items of the cell that holds the point, or none
 * outside the rectangle; callers must test each candidate exactly.
 */
using System;
using System.Collections.Generic;

namespace Riverheim.Util.Geometry
{
    public class FrozenSpatialGrid<T>
    {
        private readonly double spacing;
        private readonly Rfloat2 origin;
        private readonly T[,][] cells;

        private FrozenSpatialGrid(double spacing, Rfloat2 origin, T[,][] cells)
        {
            this.spacing = spacing;
            this.origin = origin;
            this.cells = cells;
        }

        public T[] ApproximateQuery(Rfloat2 pos)
        {
            var index = ((pos - origin) / spacing).FloorToInt();
            if (index.x < 0 || index.y < 0 || index.x >= cells.GetLength(0) || index.y >= cells.GetLength(1))
                return Array.Empty<T>();
            return cells[index.x, index.y];
        }

        public class Builder
        {
            private readonly double spacing;
            private readonly Rfloat2 origin;
            private readonly List<T>[,] cells;

            public Builder(double spacing, Rfloat2 origin, Rfloat2 size)
            {
                this.spacing = spacing;
                this.origin = origin;
                var count = (size / spacing).FloorToInt() + Rint2.One;
                cells = new List<T>[count.x, count.y];
            }

            public void Add(T item, BoundingBox bbox)
            {
                var low = ((bbox.Pos - origin) / spacing).FloorToInt();
                var high = ((bbox.Pos + bbox.Size - origin) / spacing).FloorToInt();
                for (var ix = Rmath.Max(low.x, 0); ix <= Rmath.Min(high.x, cells.GetLength(0) - 1); ++ix)
                {
                    for (var iy = Rmath.Max(low.y, 0); iy <= Rmath.Min(high.y, cells.GetLength(1) - 1); ++iy)
                    {
                        (cells[ix, iy] ??= new List<T>()).Add(item);
                    }
                }
            }

            public FrozenSpatialGrid<T> Build()
            {
                var frozen = new T[cells.GetLength(0), cells.GetLength(1)][];
                for (var ix = 0; ix < cells.GetLength(0); ++ix)
                {
                    for (var iy = 0; iy < cells.GetLength(1); ++iy)
                    {
                        frozen[ix, iy] = cells[ix, iy]?.ToArray() ?? Array.Empty<T>();
                    }
                }
                return new FrozenSpatialGrid<T>(spacing, origin, frozen);
            }
        }
    }
}
