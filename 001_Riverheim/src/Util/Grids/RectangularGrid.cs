/*
 * A fixed grid of square cells from origin over width × height cells, each holding one value.
 * GetCell maps a position to its cell, or null outside the grid. A Cell is a handle into the grid,
 * so writing its Data changes the grid. Its neighbours are the cells up to reach cells away along
 * either axis, itself left out, cut at the grid's edge.
 */
using System.Collections.Generic;

namespace Riverheim.Util.Grids {

    public class RectangularGrid<T> {
        private readonly Rfloat2 origin;
        private readonly double cellSize;
        private readonly int reach;
        private readonly T[,] data;

        public RectangularGrid(Rfloat2 origin, int width, int height, double cellSize, int reach, T initial) {
            this.origin = origin;
            this.cellSize = cellSize;
            this.reach = reach;
            this.data = new T[width, height];
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    data[x, y] = initial;
        }

        public Cell? GetCell(Rfloat2 pos) {
            var index = ((pos - origin) / cellSize).FloorToInt();
            if (index.x < 0 || index.y < 0 || index.x >= data.GetLength(0) || index.y >= data.GetLength(1))
                return null;
            return new Cell(this, index.x, index.y);
        }

        public readonly struct Cell {
            private readonly RectangularGrid<T> grid;
            private readonly int x, y;

            internal Cell(RectangularGrid<T> grid, int x, int y) {
                this.grid = grid;
                this.x = x;
                this.y = y;
            }

            public T Data {
                get => grid.data[x, y];
                set => grid.data[x, y] = value;
            }

            public IEnumerable<Cell> GetNeighbors() {
                int r = grid.reach;
                for (int nx = Rmath.Max(0, x - r); nx <= Rmath.Min(grid.data.GetLength(0) - 1, x + r); nx++)
                    for (int ny = Rmath.Max(0, y - r); ny <= Rmath.Min(grid.data.GetLength(1) - 1, y + r); ny++)
                        if (nx != x || ny != y)
                            yield return new Cell(grid, nx, ny);
            }
        }
    }

    /// <summary>
    /// A grid of n × n cells centred on the origin, covering at least [-halfSize, halfSize] on
    /// both axes.
    /// </summary>
    public class SquareGrid<T> : RectangularGrid<T> {
        public SquareGrid(double halfSize, double cellSize, int reach, T initial)
            : base(new Rfloat2(-halfSize), Count(halfSize, cellSize), Count(halfSize, cellSize), cellSize, reach, initial) { }

        private static int Count(double halfSize, double cellSize) => Rmath.CeilToInt(2 * halfSize / cellSize);
    }
}
