/*
 * Stands in for the DelaunatorSharp package (Delaunator, IPoint, Point, IVoronoiCell,
 * VoronoiCell), with only what Riverheim's Util/Tilings/Internal calls: the Delaunay
 * triangulation of a point set, its convex hull, the triangles' point indices, and each point's
 * Voronoi cell built from the circumcentres or from the centroids of the triangles around it.
 * Points are inserted one at a time in spatial order (Bowyer-Watson); the outside of the hull is
 * held by "ghost" triangles that share one vertex at infinity, so the hull stays convex.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DelaunatorSharp
{
    public interface IPoint
    {
        double X { get; }
        double Y { get; }
    }

    public struct Point : IPoint
    {
        public double X { get; }
        public double Y { get; }

        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public interface IVoronoiCell
    {
        /// <summary>The cell's corners, counter-clockwise around its point.</summary>
        IPoint[] Points { get; }
        /// <summary>Index of the cell's point.</summary>
        int Index { get; }
    }

    public struct VoronoiCell : IVoronoiCell
    {
        public IPoint[] Points { get; }
        public int Index { get; }

        public VoronoiCell(int index, IPoint[] points)
        {
            Index = index;
            Points = points;
        }
    }

    public interface IDelaunayTriangulation
    {
        /// <summary>Point indices, three per triangle, counter-clockwise.</summary>
        int[] Triangles { get; }
        IEnumerable<int> PointsOfTriangle(int t);
    }

    public class Delaunator : IDelaunayTriangulation
    {
        public IPoint[] Points { get; }
        public int[] Triangles { get; }
        /// <summary>Point indices of the convex hull, counter-clockwise.</summary>
        public int[] Hull { get; }

        // Working triangulation: three vertices per triangle (counter-clockwise; the vertex at
        // infinity is `ghost`), and per corner the triangle across the edge opposite that corner.
        private readonly List<int> verts = new List<int>();
        private readonly List<int> nbrs = new List<int>();
        private readonly List<bool> alive = new List<bool>();
        private readonly double[] xs, ys;
        private readonly int ghost;
        // For each point, one triangle of the final triangulation around it, or -1.
        private readonly int[] pointTriangle;
        private int last;
        // reused by each insertion
        private readonly List<int> cavity = new List<int>();
        private readonly List<(int t, int k)> boundary = new List<(int t, int k)>();
        private readonly Dictionary<int, int> byFirst = new Dictionary<int, int>();
        private readonly List<int> created = new List<int>();

        public Delaunator(IPoint[] points)
        {
            Points = points;
            int n = points.Length;
            ghost = n;
            xs = points.Select(p => p.X).ToArray();
            ys = points.Select(p => p.Y).ToArray();
            pointTriangle = Enumerable.Repeat(-1, n).ToArray();

            var order = SpatialOrder();
            int third = FirstTriangle(order);
            if (third >= 0)
            {
                foreach (int p in order)
                {
                    if (p != order[0] && p != order[1] && p != third) Insert(p);
                }
            }

            var tris = new List<int>();
            var hull = new Dictionary<int, int>();
            for (int t = 0; t < alive.Count; t++)
            {
                if (!alive[t]) continue;
                if (IsGhost(t))
                {
                    // ghost triangle (a, b, inf): the hull runs b -> a counter-clockwise
                    int g = Corner(t, ghost);
                    hull[verts[3 * t + (g + 2) % 3]] = verts[3 * t + (g + 1) % 3];
                    continue;
                }
                for (int k = 0; k < 3; k++)
                {
                    tris.Add(verts[3 * t + k]);
                    pointTriangle[verts[3 * t + k]] = t;
                }
            }
            Triangles = tris.ToArray();
            var hullList = new List<int>();
            if (hull.Count > 0)
            {
                int start = hull.Keys.First(), h = start;
                do
                {
                    hullList.Add(h);
                    h = hull[h];
                } while (h != start);
            }
            Hull = hullList.ToArray();
        }

        public IEnumerable<int> PointsOfTriangle(int t)
        {
            yield return Triangles[3 * t];
            yield return Triangles[3 * t + 1];
            yield return Triangles[3 * t + 2];
        }

        public IEnumerable<IVoronoiCell> GetVoronoiCellsBasedOnCircumcenters() => GetCells(Circumcenter);

        public IEnumerable<IVoronoiCell> GetVoronoiCellsBasedOnCentroids() => GetCells(Centroid);

        private IEnumerable<IVoronoiCell> GetCells(Func<int, int, int, IPoint> center)
        {
            for (int p = 0; p < pointTriangle.Length; p++)
            {
                if (pointTriangle[p] < 0) continue;
                // walk counter-clockwise around p; a hull point's fan starts after the outside
                int start = pointTriangle[p];
                for (int prev = Previous(start, p); !IsGhost(prev) && prev != pointTriangle[p]; prev = Previous(start, p))
                    start = prev;
                var corners = new List<IPoint>();
                int t = start;
                do
                {
                    if (!IsGhost(t)) corners.Add(center(verts[3 * t], verts[3 * t + 1], verts[3 * t + 2]));
                    t = nbrs[3 * t + (Corner(t, p) + 1) % 3];
                } while (t != start);
                yield return new VoronoiCell(p, corners.ToArray());
            }
        }

        /// <summary>The triangle before t, clockwise around its corner p.</summary>
        private int Previous(int t, int p) => nbrs[3 * t + (Corner(t, p) + 2) % 3];

        private IPoint Circumcenter(int a, int b, int c)
        {
            double bx = xs[b] - xs[a], by = ys[b] - ys[a];
            double cx = xs[c] - xs[a], cy = ys[c] - ys[a];
            double bl = bx * bx + by * by, cl = cx * cx + cy * cy;
            double d = 0.5 / (bx * cy - by * cx);
            return new Point(xs[a] + (cy * bl - by * cl) * d, ys[a] + (bx * cl - cx * bl) * d);
        }

        private IPoint Centroid(int a, int b, int c)
            => new Point((xs[a] + xs[b] + xs[c]) / 3, (ys[a] + ys[b] + ys[c]) / 3);

        /// <summary>A fixed pseudo-random order, inserted in rounds of doubling size, each round
        /// sorted along alternating grid rows: few triangles change per insertion, and each search
        /// starts next to the previous point.</summary>
        private int[] SpatialOrder()
        {
            int n = xs.Length;
            var order = Enumerable.Range(0, n).OrderBy(i => Scramble((uint)i)).ToArray();
            if (n == 0) return order;
            double minX = xs.Min(), minY = ys.Min();
            double size = Math.Max(Math.Max(xs.Max() - minX, ys.Max() - minY), double.Epsilon);
            for (int start = 0, end = Math.Min(n, 64); start < n; start = end, end = Math.Min(n, 2 * end))
            {
                double cell = size / Math.Sqrt(end);
                var round = order.Skip(start).Take(end - start).OrderBy(i => (long)((ys[i] - minY) / cell))
                    .ThenBy(i => (long)((ys[i] - minY) / cell) % 2 == 0 ? xs[i] : -xs[i]).ToArray();
                round.CopyTo(order, start);
            }
            return order;
        }

        private static uint Scramble(uint x)
        {
            x ^= x >> 16;
            x *= 0x7feb352d;
            x ^= x >> 15;
            x *= 0x846ca68b;
            return x ^ (x >> 16);
        }

        /// <summary>Builds the first triangle from the first two points and the first point not
        /// on their line; returns that point, or -1 if all points are collinear.</summary>
        private int FirstTriangle(int[] order)
        {
            if (order.Length < 3) return -1;
            int a = order[0], b = order[1];
            foreach (int c in order)
            {
                double o = Orient(a, b, c);
                if (o == 0) continue;
                if (o < 0) (a, b) = (b, a);
                // t0 = (a, b, c); ghosts across each edge
                AddTriangle(a, b, c);
                AddTriangle(b, a, ghost);
                AddTriangle(c, b, ghost);
                AddTriangle(a, c, ghost);
                Link(0, 2, 1, 2);
                Link(0, 0, 2, 2);
                Link(0, 1, 3, 2);
                Link(1, 0, 3, 1);
                Link(1, 1, 2, 0);
                Link(2, 1, 3, 0);
                return c;
            }
            return -1;
        }

        private int AddTriangle(int a, int b, int c)
        {
            verts.Add(a);
            verts.Add(b);
            verts.Add(c);
            nbrs.Add(-1);
            nbrs.Add(-1);
            nbrs.Add(-1);
            alive.Add(true);
            return alive.Count - 1;
        }

        private void Link(int t, int k, int u, int j)
        {
            nbrs[3 * t + k] = u;
            nbrs[3 * u + j] = t;
        }

        private bool IsGhost(int t) => verts[3 * t] == ghost || verts[3 * t + 1] == ghost || verts[3 * t + 2] == ghost;

        private int Corner(int t, int p) => verts[3 * t] == p ? 0 : verts[3 * t + 1] == p ? 1 : 2;

        private double Orient(int a, int b, int c)
            => (xs[b] - xs[a]) * (ys[c] - ys[a]) - (ys[b] - ys[a]) * (xs[c] - xs[a]);

        /// <summary>Whether point p lies in triangle t's circumcircle; for a ghost triangle,
        /// whether p lies outside its hull edge (or on the edge itself).</summary>
        private bool Conflicts(int t, int p)
        {
            int g = IsGhost(t) ? Corner(t, ghost) : -1;
            if (g >= 0)
            {
                int a = verts[3 * t + (g + 1) % 3], b = verts[3 * t + (g + 2) % 3];
                double o = Orient(a, b, p);
                if (o != 0) return o > 0;
                double dot = (xs[p] - xs[a]) * (xs[b] - xs[a]) + (ys[p] - ys[a]) * (ys[b] - ys[a]);
                double len = (xs[b] - xs[a]) * (xs[b] - xs[a]) + (ys[b] - ys[a]) * (ys[b] - ys[a]);
                return dot > 0 && dot < len;
            }
            int i = verts[3 * t], j = verts[3 * t + 1], k = verts[3 * t + 2];
            double ax = xs[i] - xs[p], ay = ys[i] - ys[p];
            double bx = xs[j] - xs[p], by = ys[j] - ys[p];
            double cx = xs[k] - xs[p], cy = ys[k] - ys[p];
            double det = (ax * ax + ay * ay) * (bx * cy - cx * by)
                       - (bx * bx + by * by) * (ax * cy - cx * ay)
                       + (cx * cx + cy * cy) * (ax * by - bx * ay);
            return det > 0;
        }

        /// <summary>Walks from the last new triangle towards p; returns the finite triangle that
        /// holds p, or the ghost triangle beyond the hull edge that p lies outside of.</summary>
        private int Locate(int p)
        {
            int t = last;
            while (IsGhost(t)) t = nbrs[3 * t + Corner(t, ghost)];
            for (int steps = 0; steps < alive.Count + 8; steps++)
            {
                int next = -1;
                for (int k = 0; k < 3 && next < 0; k++)
                {
                    int e = (k + steps) % 3;
                    if (Orient(verts[3 * t + (e + 1) % 3], verts[3 * t + (e + 2) % 3], p) < 0) next = nbrs[3 * t + e];
                }
                if (next < 0 || IsGhost(next)) return next < 0 ? t : next;
                t = next;
            }
            throw new InvalidOperationException("Delaunay point location did not terminate");
        }

        private void Insert(int p)
        {
            int seed = Locate(p);
            for (int k = 0; k < 3; k++)
            {
                int v = verts[3 * seed + k];
                if (v != ghost && xs[v] == xs[p] && ys[v] == ys[p]) return; // duplicate point
            }

            // the cavity: all triangles in conflict with p, reached from the seed
            cavity.Clear();
            boundary.Clear();
            byFirst.Clear();
            created.Clear();
            cavity.Add(seed);
            alive[seed] = false;
            for (int i = 0; i < cavity.Count; i++)
            {
                int t = cavity[i];
                for (int k = 0; k < 3; k++)
                {
                    int u = nbrs[3 * t + k];
                    if (!alive[u]) continue;
                    if (Conflicts(u, p))
                    {
                        alive[u] = false;
                        cavity.Add(u);
                    }
                    else boundary.Add((t, k));
                }
            }

            // connect each boundary edge (a, b) to p: new triangle (p, a, b)
            foreach (var (t, k) in boundary)
            {
                int a = verts[3 * t + (k + 1) % 3], b = verts[3 * t + (k + 2) % 3];
                int outer = nbrs[3 * t + k];
                int nt = AddTriangle(p, a, b);
                Link(nt, 0, outer, nbrs[3 * outer] == t ? 0 : nbrs[3 * outer + 1] == t ? 1 : 2);
                byFirst[a] = nt;
                created.Add(nt);
            }
            foreach (int nt in created)
            {
                // edge (b, p) of (p, a, b) is edge (p, b) of the new triangle (p, b, c)
                int u = byFirst[verts[3 * nt + 2]];
                Link(nt, 1, u, 2);
            }
            last = created[0];
        }
    }
}
