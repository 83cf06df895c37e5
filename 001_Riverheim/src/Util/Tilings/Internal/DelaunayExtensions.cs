/*
 * Helpers that turn a Delaunay triangulation into a neighbour map between point indices, convert
 * library points to Rfloat2 and compute the area of a Voronoi cell.
 */
using System.Collections.Generic;
using DelaunatorSharp;
using static Riverheim.Util.Rmath;

namespace Riverheim.Util.Tilings.Internal {
    internal static class DelaunayExtensions {
        private static IEnumerable<(int, int)> GetEdgeConnections(this IDelaunayTriangulation delaunay) {
            // Triangles holds three point indices per triangle, so its length divided by 3 is the
            // triangle count.
            for (var e = 0; e < delaunay.Triangles.Length / 3; e++) {
                var points = new List<int>(delaunay.PointsOfTriangle(e));
                for (var p = 0; p < points.Count; p++) {
                    // Yields each triangle's edges in order and wraps from the last point back to
                    // the first, e.g. (a, b), (b, c), (c, a).
                    yield return (points[p], points[p < points.Count - 1 ? p + 1 : 0]);
                }
            }
        }

        public static Dictionary<int, List<int>> ComputeAdjacency(this IDelaunayTriangulation delaunay) {
            var map = new Dictionary<int, List<int>>();
            foreach (var (a, b) in delaunay.GetEdgeConnections()) {
                if (!map.ContainsKey(a)) map[a] = new();
                // Only the forward direction of each yielded edge is added, with no check for
                // repeats; points that lie in no triangle get no entry.
                map[a].Add(b);
            }
            return map;
        }

        public static Rfloat2 ToRfloat2(this IPoint p) => new(p.X, p.Y);

        public static double Area(this IVoronoiCell cell) {
            // shoelace formula
            var sum = 0d;
            for (var i = 0; i < cell.Points.Length; i++) {
                sum += Rfloat2.Cross(cell.Points[i].ToRfloat2(), cell.Points[(i+1) % cell.Points.Length].ToRfloat2());
            }
            // A negative signed sum, which comes from the opposite vertex winding, returns 0
            // rather than its absolute value.
            return Max(0d, sum * 0.5);
        }
    }
}
