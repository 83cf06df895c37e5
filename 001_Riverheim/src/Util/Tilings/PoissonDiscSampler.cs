/*
 * Scatters points so that no two lie closer than minSpacing, and runs the whole generation inside
 * the constructor. Starting from one seed point, it picks a random active point and tries up to K
 * candidates in the ring between one and two spacings around it. A point is retired once all K
 * candidates fail. The grid maps each cell to the index of the point in it, or -1, so distance
 * checks only look at nearby cells. Generation stops when no active points remain.
 */
using System.Collections.Generic;

using Riverheim.Util.Grids;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Primitives;

namespace Riverheim.Util.Tilings {

    public partial class PoissonDiscSampler {
        /// <summary>
        /// Number of candidates tried around an active point before it is retired.
        /// </summary>
        private const int K = 10;
        
        private readonly RandomSequence random;
        private readonly double minSpacing;
        private readonly List<Rfloat2> points;
        private readonly RandomSet<int> active;
        private readonly SquareGrid<int> grid;
        
        public PoissonDiscSampler(RandomSequence random, double boundingRadius, double minSpacing) {
            this.random = random;
            this.minSpacing = minSpacing;
            this.points = new List<Rfloat2>();
            this.active = new RandomSet<int>(random);
            this.grid = InitGrid(boundingRadius, minSpacing);
            this.Generate();
        }

        /// <summary>
        /// Cells of side minSpacing/√2 hold at most one point, and a point closer than minSpacing
        /// lies at most two cells away, so neighbours reach two cells.
        /// </summary>
        private SquareGrid<int> InitGrid(double boundingRadius, double minSpacing)
            => new SquareGrid<int>(boundingRadius, minSpacing / Rmath.Sqrt(2), 2, -1);

        private void AddPoint(Rfloat2 p) {
            points.Add(p);
            if (grid.GetCell(p) is RectangularGrid<int>.Cell cell)
                cell.Data = points.Count - 1;
            active.Add(points.Count - 1);
        }

        public List<Rfloat2> GetPoints()
            => points;

        private void Generate() {
            AddPoint(random.Double.Range(-minSpacing, minSpacing));
            while (active.Count > 0) {
                var fromIdx = active.Sample();
                var found = false;
                var discard = 0;
                // The post-increment test discard++ < K allows exactly K attempts.
                while (!found && discard++ < K) {
                    var newPoint = points[fromIdx] + RandomOffset();
                    found = TryAddPoint(newPoint);
                }
                if (!found)
                    active.Remove(fromIdx);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private bool HasPointWithinRange(Rfloat2 point, RectangularGrid<int>.Cell cell) {
            // Compares squared distances so that no square root is taken per neighbour.
            foreach (var neighbor in cell.GetNeighbors())
                if (neighbor.Data != -1)
                    if ((points[neighbor.Data] - point).SqrLength < minSpacing * minSpacing)
                        return true;
            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private bool TryAddPoint(Rfloat2 point) {
            // A candidate that has no grid cell, meaning it lies outside the grid, is rejected.
            if (!(grid.GetCell(point) is RectangularGrid<int>.Cell cell))
                return false;
            if (cell.Data != -1)
                return false;

            if (HasPointWithinRange(point, cell))
                return false;

            AddPoint(point);
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private Rfloat2 RandomOffset() {
            var r = minSpacing * minSpacing;
            // Makes the squared radius uniform between minSpacing^2 and 4*minSpacing^2, which
            // spreads candidates evenly by area over the ring from minSpacing to 2*minSpacing.
            // With spacing 1 and a draw of 0.5 the radius is sqrt(2.5), about 1.58.
            var radius = Rmath.Sqrt(3 * r * random.Single.Value + r);
            var angle = random.Single.Range(0, Rmath.TWO_PI);
            return new Rfloat2(radius * Rmath.Cos(angle), radius * Rmath.Sin(angle));
        }
    }
}
