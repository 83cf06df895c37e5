/*
 * Turns a set of points into a Tiling of Voronoi cells. The builder's constructor triangulates and
 * prunes the points through DelaunayGraph. Build then makes one TileInfo per pruned vertex,
 * holding its center, Voronoi area, adjacency and hops to the bounds, and attaches a
 * VoronoiSpatialIndex. That index buckets vertices into a uniform grid of spacingHint-sized cells
 * and maps a position to a tile id by a nearest-point search over nearby cells.
 */
using System.Linq;
using Riverheim.Util.Geometry;
using Riverheim.Util.Mathematics;
using Riverheim.Util.Tilings.Internal;

#nullable enable

namespace Riverheim.Util.Tilings;

public class VoronoiTilingBuilder
{
    private readonly DelaunayGraph graph;
    private readonly double spacingHint;
    private readonly double boundingRadius;

    public VoronoiTilingBuilder(InertFloat2[] points, double spacingHint, double boundingRadius)
    {
        this.graph = new DelaunayGraph(points);
        this.spacingHint = spacingHint;
        this.boundingRadius = boundingRadius;
    }

    /// <summary>
    /// Tile i is pruned vertex i, because Points, VoronoiAreas, GetAdjacency and GetHopsToBounds
    /// all use the pruned numbering, so their entries line up. Points can hold more entries than
    /// PrunedCount, and the loop stops at PrunedCount.
    /// </summary>
    private static Tiling.TileInfo[] BuildTileInfos(DelaunayGraph graph)
    {
        var tiles = new Tiling.TileInfo[graph.PrunedCount];
        var points = graph.Points.ToArray();
        var areas = graph.VoronoiAreas;
        for (int i = 0; i < graph.PrunedCount; ++i)
        {
            tiles[i] = new Tiling.TileInfo
            {
                center = points[i],
                area = areas[i],
                adjacency = graph.GetAdjacency(i),
                hopsToBounds = graph.GetHopsToBounds(i),
            };
        }
        return tiles;
    }

    public Tiling Build()
    {
        var tileInfo = BuildTileInfos(graph);
        return new Tiling(spacingHint, tileInfo, new VoronoiSpatialIndex(graph, spacingHint, boundingRadius), null);
    }
}

public class VoronoiSpatialIndex : ITilingSpatialIndex
{
    /// <summary>
    /// Spatial grid of tile points, used to quickly find the closest tile point
    /// of an arbitrary location.
    /// </summary>
    private readonly System.Collections.Generic.List<TilePointRef>[,] grid;

    /// <summary>
    /// Capture radius of tiles.
    /// </summary>
    private readonly double queryRadius;

    /// <summary>
    /// Spatial grid offset.
    /// </summary>
    private readonly Rfloat2 offset;

    /// <summary>
    /// Spatial grid cell size.
    /// </summary>
    private readonly double cellSize;

    /// <summary>
    /// Island radius squared.
    /// </summary>
    private readonly double? boundingR2;

    /// <summary>
    /// Island bounding box.
    /// </summary>
    private readonly BoundingBox boundingBox;

    public VoronoiSpatialIndex(DelaunayGraph graph, double spacingHint, double? boundingRadius)
    {
        var gridBB = graph.Bounds;
        // There is one cell per spacingHint plus one extra per axis. For example, a 10 by 4 box
        // with spacing 2 gives ceil(5, 2) + (1, 1) = 6 by 3 cells.
        var gridSize = ((gridBB.Size / spacingHint).CeilToInt() + Rint2.One);
        this.grid = new System.Collections.Generic.List<TilePointRef>[gridSize.x, gridSize.y];
        // Centers the grid on the box: in that example the grid spans 12 by 6, so offset is the
        // box center minus (6, 3).
        this.offset = gridBB.Center - 0.5 * spacingHint * (Rfloat2)gridSize;
        this.cellSize = spacingHint;

        FillGrid(graph);
        this.boundingR2 = boundingRadius == null ? null : boundingRadius * boundingRadius;
        this.boundingBox = gridBB;
        this.queryRadius = spacingHint * 0.5;
    }

    private Rint2 GridPos(Rfloat2 pos)
        => ((pos - offset) / cellSize).RoundToInt();

    /// <summary>
    /// With a radius, the test is a circle around the coordinate origin, not around the box center.
    /// Without one, the hull's bounding box is used.
    /// </summary>
    private bool InBounds(Rfloat2 pos)
    {
        if (boundingR2 == null)
        {
            return boundingBox.Contains(pos);
        }
        return pos.SqrLength <= boundingR2;
    }

    private void FillGrid(DelaunayGraph graph)
    {
        // Initialize grid cells
        for (int x = 0; x < this.grid.GetLength(0); ++x)
        {
            for (int y = 0; y < this.grid.GetLength(1); ++y)
            {
                this.grid[x, y] = new System.Collections.Generic.List<TilePointRef>();
            }
        }

        // Fill grid cells, also add those points that got filtered out by
        // the pruning of the delaunay graph (in case of 'deep-paddling',
        // where tiles are dilated until the bounds become a non-issue)
        var points = graph.Points.ToArray();
        // Entries at or past PrunedCount are pruned vertices and get index -1. A query whose
        // nearest point is one of them returns -1 rather than a neighbouring tile.
        for (int i = 0; i < points.Length; ++i)
        {
            var pos = points[i];
            Rint2 gridPos = GridPos(pos);
            this.grid[gridPos.x, gridPos.y].Add(new TilePointRef
            {
                pos = pos,
                index = i < graph.PrunedCount ? i : -1,
            });
        }
    }

    /// <summary>
    /// Scans the cells covering a square around pos for the nearest point strictly within the
    /// current radius. If none is found, the radius grows by 1.4 until it reaches 100 times
    /// queryRadius. That gives radii of queryRadius times 1.4^0 through 1.4^13, fourteen passes,
    /// before it gives up.
    /// </summary>
    public int GetTileId(Rfloat2 pos)
    {
        if (!InBounds(pos))
        {
            return Tiling.TILE_ID_INVALID;
        }

        // Run multiple iterations with increasing radii until the closest
        // point can be guaranteed to have been discovered
        double radius = this.queryRadius;
        do
        {
            double radiusSqr = radius * radius;
            double minSqr = double.MaxValue;
            int minIdx = -1;
            Rint2 bl = GridPos(pos - Rfloat2.One * radius);
            Rint2 tr = GridPos(pos + Rfloat2.One * radius);
            for (int x = Rmath.Max(0, bl.x); x <= Rmath.Min(grid.GetLength(0) - 1, tr.x); ++x)
            {
                for (int y = Rmath.Max(0, bl.y); y <= Rmath.Min(grid.GetLength(1) - 1, tr.y); ++y)
                {
                    foreach (var pointRef in grid[x, y])
                    {
                        double distr = (pos - (Rfloat2)pointRef.pos).SqrLength;
                        // Only points inside the circle are accepted. The scanned cells cover that
                        // whole circle, so any closer point would also have been scanned.
                        if (distr < radiusSqr && distr < minSqr)
                        {
                            minSqr = distr;
                            minIdx = pointRef.index;
                        }
                    }
                }
            }
            if (minSqr < double.MaxValue)
            {
                return minIdx;
            }
            radius *= 1.4;
        } while (radius < 100 * this.queryRadius);

        return Tiling.TILE_ID_INVALID;
    }

    private struct TilePointRef
    {
        public InertFloat2 pos;
        public int index;
    }
}
