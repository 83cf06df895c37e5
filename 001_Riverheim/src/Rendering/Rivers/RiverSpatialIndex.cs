/*
 * A uniform grid that maps each cell to the rivers whose segment boxes overlap it. The Builder
 * gathers, per cell, a dictionary from river id to segments. Build turns these into arrays of
 * LocalRiver sorted by id. Query maps a position to its single cell's array, or to a shared empty
 * array outside the grid. Builder and index both flatten cell (x, y) to x·size.y + y, so the two
 * layouts must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Riverheim.Util;
using Riverheim.Util.Geometry;

namespace Riverheim.Rendering.Rivers {
    public class RiverSpatialIndex {
        public readonly struct LocalRiver {
            public readonly int id;
            public readonly RiverSegment[] segments;

            public LocalRiver(int id, RiverSegment[] segments) {
                this.id = id;
                this.segments = segments;
            }
        }

        public class Builder {
            private readonly Dictionary<int, List<RiverSegment>>[] segments;
            
            private readonly double cellSize;
            private readonly Rfloat2 offset;
            private readonly Rint2 size;

            public Builder(double cellSize, BoundingBox bounds) {
                this.cellSize = cellSize;
                this.offset = bounds.Pos;
                // Cell counts are rounded up so the grid fully covers the bounds; for example, a
                // span of 100 with cell size 30 gives 4 cells.
                this.size = (bounds.Size / cellSize).CeilToInt();

                segments = new Dictionary<int, List<RiverSegment>>[size.x * size.y];
                for (int i = 0; i < segments.Length; i++) {
                    segments[i] = new();
                }
            }

            public RiverSpatialIndex Build() {
                LocalRiver[][] data = new LocalRiver[size.x * size.y][];
                for (int i = 0; i < segments.Length; i++) {
                    List<LocalRiver> localRivers = new();
                    foreach (var id in segments[i].Keys) {
                        localRivers.Add(new LocalRiver(id, segments[i][id].ToArray()));
                    }

                    // Dictionary key order is not a defined order, so sorting by id makes the
                    // order returned by Query fixed. BlendRivers applies rivers in that order.
                    localRivers.Sort((a, b) => a.id.CompareTo(b.id));
                    data[i] = localRivers.ToArray();
                }

                return new RiverSpatialIndex(
                    cellSize,
                    offset,
                    size,
                    data
                );
            }
            
            public void Add(int riverId, RiverSegment segment) {
                BoundingBox bbox = segment.Bbox;
                // Moves the box into grid-local coordinates so Index can floor against cell
                // boundaries starting at 0.
                bbox.x -= offset.x;
                bbox.y -= offset.y;

                // Both ends are inclusive: every cell from the floor of the box's minimum edge to
                // the floor of its maximum edge is tried.
                for (int i = Index(bbox.x); i <= Index(bbox.x + bbox.w); i++) {
                    for (int j = Index(bbox.y); j <= Index(bbox.y + bbox.h); j++) {
                        TryAdd(new Rint2(i, j), riverId, segment);
                    }
                }
            }

            private void TryAdd(Rint2 index, int riverId, RiverSegment segment) {
                // CellRect adds the offset back, so the overlap check is done in world coordinates
                // against the segment's own box.
                if (!segment.HitTest(CellRect(index))) {
                    return;
                }

                // Candidate cells beyond the grid are skipped, so a segment near the edge is only
                // stored in its in-grid cells.
                if (index.x < 0 || index.y < 0 || index.x >= size.x || index.y >= size.y) {
                    return;
                }
                
                var localSegments = segments[index.x * size.y + index.y];
                if (!localSegments.ContainsKey(riverId)) {
                    localSegments.Add(riverId, new List<RiverSegment>());
                }
                
                localSegments[riverId].Add(segment);
            }

            private int Index(double x) {
                return Rmath.FloorToInt(x / cellSize);
            }

            private BoundingBox CellRect(Rint2 index) {
                return new BoundingBox(cellSize * index + offset, cellSize * Rfloat2.One);
            }
        }
        
        private readonly double cellSize;
        private readonly Rfloat2 offset;
        private readonly Rint2 size;

        private readonly LocalRiver[][] data;
        /// <summary>
        /// A single empty array returned for every out-of-grid query.
        /// </summary>
        private readonly LocalRiver[] sentinel;

        private RiverSpatialIndex(double cellSize, Rfloat2 offset, Rint2 size, LocalRiver[][] data) {
            this.cellSize = cellSize;
            this.offset = offset;
            this.size = size;
            this.data = data;
            sentinel = Array.Empty<LocalRiver>();
        }

        public LocalRiver[] Query(Rfloat2 pos) {
            // Only one cell is looked up, with no neighbour search. This works because every
            // segment was stored in each cell its padded box touches.
            pos -= offset;
            
            int i = Index(pos.x);
            int j = Index(pos.y);
            if (i < 0 || i >= size.x || j < 0 || j >= size.y) {
                return sentinel;
            }

            return data[i * size.y + j];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int Index(double x) {
            return Rmath.FloorToInt(x / cellSize);
        }
    }
}
