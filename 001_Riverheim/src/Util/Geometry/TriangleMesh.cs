/*
 * Finds which triangle of a fixed mesh contains a point and that point's barycentric weights. The
 * constructor validates the flat index list, in which every three ints form one triangle. For each
 * triangle it precomputes a BcCache and registers its bounding box in a spatial grid. A lookup
 * takes the grid's candidates for the point, tests each one through its cache, and returns the
 * first triangle that has the point inside. The vertex helpers then map a triangle index and its
 * weights back to mesh vertex indices.
 */
using System;
using System.Collections.Generic;

namespace Riverheim.Util.Geometry
{
    public class TriangleMesh
    {
        private readonly int[] triangles;
        /// <summary>
        /// One entry per triangle, at the same index the spatial grid stores, so a candidate from
        /// the grid reads its cache directly.
        /// </summary>
        private readonly BcCache[] cache;

        /// Spatial index to accelerate locating containing triangles by list
        private readonly FrozenSpatialGrid<int> spatialIndex;

        /// <summary>
        /// Holds the point-independent part of the barycentric solve, so each point test needs only
        /// two dot products. Example: a=(0,0), b=(1,0), c=(0,1), point (0.25,0.5) gives invDenom 1,
        /// dot02 0.25 and dot12 0.5, so w=0.25 and v=0.5.
        /// </summary>
        private readonly struct BcCache
        {
            private readonly Rfloat2 a, v0, v1;
            private readonly double dot00, dot01, dot11; // Dot Products
            private readonly double invDenom; // Divisor for linear system

            public BcCache(Rfloat2 a, Rfloat2 b, Rfloat2 c)
            {
                // Algorithm adapted from Christer Ericson - Real-Time Collision Detection
                this.a = a;
                v0 = b - a;
                v1 = c - a;

                dot00 = Rfloat2.Dot(v0, v0);
                dot01 = Rfloat2.Dot(v0, v1);
                dot11 = Rfloat2.Dot(v1, v1);
                // The denominator is nonzero only when v0 and v1 are not parallel, that is, when
                // the three corners are not collinear.
                invDenom = 1.0 / (dot00 * dot11 - dot01 * dot01);
            }

            public BarycentricCoordinates GetBc(Rfloat2 point)
            {
                var v2 = point - a;

                var dot02 = Rfloat2.Dot(v0, v2);
                var dot12 = Rfloat2.Dot(v1, v2);

                // w is the weight along v0 (toward b) and v is the weight along v1 (toward c), in
                // the solve point = a + w*v0 + v*v1.
                var w = invDenom * (dot11 * dot02 - dot01 * dot12);
                var v = invDenom * (dot00 * dot12 - dot01 * dot02);

                return new BarycentricCoordinates(w, v);
            }
        }

        public TriangleMesh(List<Rfloat2> points, List<int> triangles, BoundingBox bounds, double spacingHint)
        {
            this.triangles = triangles.ToArray();
            // Validation happens after the copy, and a failed check throws ArgumentException
            // before any cache or index is built.
            if (triangles.Count % 3 != 0)
                throw new ArgumentException("Triangle count must be a multiple of 3");

            cache = new BcCache[triangles.Count / 3];

            // Validate indices
            for (var i = 0; i < triangles.Count; i += 3)
            {
                var ia = triangles[i];
                var ib = triangles[i + 1];
                var ic = triangles[i + 2];

                if (ia == ib || ib == ic || ic == ia)
                    throw new ArgumentException($"Triangle #{i} is degenerate");

                if (ia < 0 || ib < 0 || ic < 0)
                    throw new ArgumentException($"Triangle #{i} has negative vertex indices");

                if (ia >= points.Count || ib >= points.Count || ic >= points.Count)
                    throw new ArgumentException($"Triangle #{i} has invalid vertex indices");
            }

            FrozenSpatialGrid<int>.Builder builder = new(spacingHint, bounds.Pos, bounds.Size);

            for (var i = 0; i < triangles.Count; i += 3)
            {
                var a = points[triangles[i]];
                var b = points[triangles[i + 1]];
                var c = points[triangles[i + 2]];
                BoundingBox triangleBbox = new(new List<Rfloat2> { a, b, c });
                var triangleIndex = i / 3;

                cache[triangleIndex] = new BcCache(a, b, c);
                builder.Add(triangleIndex, triangleBbox);
            }

            spatialIndex = builder.Build();
        }

        public int GetTriangleIndex(Rfloat2 pos, out BarycentricCoordinates bc)
        {
            bc = default;
            var candidates = spatialIndex.ApproximateQuery(pos);
            // The result is -1 when no triangle contains the point, including when the point's
            // cell holds no candidates.
            if (candidates.Length == 0) return -1;

            foreach (var triangleIndex in candidates)
            {
                bc = cache[triangleIndex].GetBc(pos);
                if (bc.IsInterior)
                {
                    return triangleIndex;
                }
            }

            // When every candidate fails, bc still holds the weights from the last candidate
            // tried, not the default.
            return -1;
        }

        public int GetClosestVertex(int triangleIndex, BarycentricCoordinates bc)
        {
            var vertexOffset = triangleIndex * 3;
            // The offset points to the largest weight, and ties go to the lower offset. For
            // example, u=0.2, v=0.5, w=0.3 gives v>u and then w>v false, so the offset is 1.
            var offset = bc.v > bc.u ? (bc.w > bc.v ? 2 : 1) : (bc.w > bc.u ? 2 : 0);
            return triangles[vertexOffset + offset];
        }

        public int GetVertex(int triangleIndex, int vertexIndex)
        {
            // vertexIndex is expected in 0..2; any other value reads a neighbouring triangle's
            // slot or goes outside the array.
            return triangles[triangleIndex * 3 + vertexIndex];
        }

        public IEnumerable<int> GetVertices(int triangleIndex)
        {
            var offset = triangleIndex * 3;
            yield return triangles[offset];
            yield return triangles[offset + 1];
            yield return triangles[offset + 2];
        }


        /// Returns the vertices in order of decreasing importance, i.e. the barycentric coordinate of the first vertex is set greater or equal to the others
        public bool GetSortedVertices(Rfloat2 pos, ref Span<(int vertIndex, double bc)> result)
        {
            // On false, result is left untouched. The span must hold at least three entries.
            var triIndex = GetTriangleIndex(pos, out BarycentricCoordinates bc);
            if (triIndex == -1) return false;
            var triOffset = triIndex * 3;

            // Sort u, v and w in decreasing order
            var uBig = bc.u > bc.v;
            var vBig = bc.v > bc.w;
            var wBig = bc.w > bc.u;
            int largest, middle, smallest;

            // The three comparisons pick one of six orders, and largest, middle and smallest are the
            // positions of the largest, middle and smallest weight. For u=0.2, v=0.5, w=0.3 the
            // flags are uBig false, wBig true and vBig true, which gives the order 1, 2, 0.
            if (!uBig)
            {
                if (!wBig)
                {
                    largest = 1; middle = 0; smallest = 2;
                }
                else if (!vBig)
                {
                    largest = 2; middle = 1; smallest = 0;
                }
                else
                {
                    largest = 1; middle = 2; smallest = 0;
                }
            }
            else if (!vBig)
            {
                if (!wBig)
                {
                    largest = 0; middle = 2; smallest = 1;
                }
                else
                {
                    largest = 2; middle = 0; smallest = 1;
                }
            }
            else
            {
                largest = 0; middle = 1; smallest = 2;
            }

            result[0] = (triangles[triOffset + largest], bc[largest]);
            result[1] = (triangles[triOffset + middle], bc[middle]);
            result[2] = (triangles[triOffset + smallest], bc[smallest]);
            return true;
        }
    }
}
