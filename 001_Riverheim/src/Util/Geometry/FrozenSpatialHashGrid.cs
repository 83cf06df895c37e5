/*
 * Keeps items in square cells of side cellSize so that a lookup by point costs one dictionary
 * read. Items go into a mutable Builder, which files each one under every cell it passes the
 * intersection test for. Build then copies each cell's list into an array behind a read-only
 * dictionary. ApproximateQuery returns every item filed under the cell that holds the point, and
 * these items need not contain the point, so callers must test each candidate exactly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Riverheim.Util.Geometry
{
    public class FrozenSpatialHashGrid<T>
    {
        private readonly double cellSize;
        private readonly ReadOnlyDictionary<Rint2, T[]> data;

        private FrozenSpatialHashGrid(double cellSize, ReadOnlyDictionary<Rint2, T[]> data)
        {
            this.cellSize = cellSize;
            this.data = data;
        }

        public T[] ApproximateQuery(Rfloat2 pos)
        {
            // The cell key is the scaled position floored per axis: with cellSize 10, pos (25, -3)
            // becomes (2.5, -0.3) and then (2, -1). Floor rather than truncation keeps negative
            // coordinates in their own cell.
            if (!data.TryGetValue((pos / cellSize).FloorToInt(), out var items))
                return Array.Empty<T>();
            // The stored array itself is returned, so writing into it changes what later queries
            // of that cell see.
            return items;
        }

        public class Builder
        {
            private readonly double cellSize;
            private readonly Dictionary<Rint2, List<T>> data;

            public Builder(double cellSize)
            {
                this.cellSize = cellSize;
                data = new Dictionary<Rint2, List<T>>();
            }

            /// <summary>
            /// Every cell from the floor of the box's low edge to the floor of its high edge is
            /// tried, both ends included. By default a cell is kept when the box overlaps it, and a
            /// caller may pass a tighter shape test instead.
            /// </summary>
            public void Add(T geometry, BoundingBox bbox, Predicate<BoundingBox>? bboxIntersection = null)
            {
                for (var ix = Index(bbox.x); ix <= Index(bbox.x + bbox.w); ++ix)
                {
                    for (var iy = Index(bbox.y); iy <= Index(bbox.y + bbox.h); ++iy)
                    {
                        TryAdd(new Rint2(ix, iy), geometry, bboxIntersection ?? new Predicate<BoundingBox>(bbox.Overlaps));
                    }
                }
            }

            private void TryAdd(Rint2 index, T geometry, Predicate<BoundingBox> bboxIntersection)
            {
                // Cells that fail the test get no key, so a query there returns the shared empty
                // array.
                if (!bboxIntersection(CellRect(index))) return;

                if (!data.ContainsKey(index))
                    data[index] = new List<T>();
                data[index].Add(geometry);
            }

            private int Index(double x)
            {
                return (x / cellSize).FloorToInt();
            }

            private BoundingBox CellRect(Rint2 index)
            {
                return new BoundingBox(cellSize * (Rfloat2)index, cellSize * Rfloat2.One);
            }

            /// <summary>
            /// The lists are copied into arrays, so calling Add after Build does not change a grid
            /// that was already built.
            /// </summary>
            public FrozenSpatialHashGrid<T> Build()
            {
                var frozen = new Dictionary<Rint2, T[]>();
                foreach (var key in data.Keys)
                {
                    frozen[key] = data[key].ToArray();
                }
                return new FrozenSpatialHashGrid<T>(cellSize, new ReadOnlyDictionary<Rint2, T[]>(frozen));
            }
        }
    }
}
