/*
 * Builds a Tiling whose tiles are the first PrunedCount points of a Delaunay triangulation, with
 * each tile's area taken from the graph's barycentric dual areas. The constructor triangulates
 * once and keeps the mesh, which BuildMesh returns and every Build reuses. A position lookup finds
 * the triangle that contains the position, then the vertex of that triangle nearest to it by
 * barycentric coordinates.
 */
using System.Linq;

using Riverheim.Util.Geometry;
using Riverheim.Util.Tilings.Internal;

namespace Riverheim.Util.Tilings {

    public class BarycentricDualTilingBuilder {
        private readonly DelaunayGraph graph;
        private readonly TriangleMesh mesh;
        private readonly double spacingHint;

        public BarycentricDualTilingBuilder(InertFloat2[] points, double spacingHint) {
            this.graph = new DelaunayGraph(points);
            this.mesh = new TriangleMesh(graph.Points.ToList(), graph.Triangles.ToList(), graph.Bounds, spacingHint);
            this.spacingHint = spacingHint;
        }

        /// Create a barycentrically-dual `Tiling` from the pruned points.
        public Tiling Build()
            => new Tiling(
                spacing: spacingHint,
                tileInfos: BuildTileInfos(graph),
                spatialIndex: new BarycentricDualSpatialIndex(mesh, graph.PrunedCount)
            );

        public TriangleMesh BuildMesh()
            => mesh;

        private static Tiling.TileInfo[] BuildTileInfos(DelaunayGraph graph) {
            // Only points with an index below PrunedCount get tiles, while the rest stay in the
            // triangulation.
            var tileInfos = new Tiling.TileInfo[graph.PrunedCount];
            // Copied to an array once so that each tile can be indexed directly.
            var points = graph.Points.ToArray();
            var areas = graph.BarycentricDualAreas;
            for (var i = 0; i < graph.PrunedCount; i++) {
                tileInfos[i] = new Tiling.TileInfo {
                    center = points[i],
                    area = areas[i],
                    adjacency = graph.GetAdjacency(i),
                    hopsToBounds = graph.GetHopsToBounds(i),
                };
            }

            return tileInfos;
        }
    }

    public class BarycentricDualSpatialIndex : ITilingSpatialIndex {
        private readonly TriangleMesh mesh;
        private readonly int maxTileId;

        public BarycentricDualSpatialIndex(TriangleMesh mesh, int maxTileId) {
            this.mesh = mesh;
            this.maxTileId = maxTileId;
        }

        public int GetTileId(Rfloat2 pos) {
            var triangleIndex = mesh.GetTriangleIndex(pos, out var barycentricCoordinates);
            // -1 means the position lies in no triangle of the mesh.
            if (triangleIndex == -1)
                return Tiling.TILE_ID_INVALID;

            var tileId = mesh.GetClosestVertex(triangleIndex, barycentricCoordinates);
            // Vertices at or above maxTileId have no tile, so a position nearest one of them
            // counts as outside the tiling.
            if (tileId >= maxTileId)
                return Tiling.TILE_ID_INVALID;

            return tileId;
        }
    }
}
