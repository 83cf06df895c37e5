/*
 * Copies the vertices once into an array and computes the total length once at construction.
 * Segments and Vertices are rebuilt lazily on every enumeration from that array.
 */
using System.Collections.Generic;
using System.Linq;

namespace Riverheim.Util.Geometry
{
    public struct Segment
    {
        public Rfloat2 a, b;
        public double Length => Rfloat2.Distance(a, b);
    }

    public class Polyline
    {
        private readonly InertFloat2[] vertices;
        public Polyline(IEnumerable<Rfloat2> vertices)
        {
            // The input sequence is read only once, here, so later changes to it do not reach the
            // polyline.
            this.vertices = vertices.Select(vertex => (InertFloat2)vertex).ToArray();
            Length = Segments.Sum(segment => segment.Length);
        }

        public IEnumerable<Rfloat2> Vertices => vertices.Select(t => (Rfloat2)t);
        public IEnumerable<Segment> Segments
        {
            get
            {
                // n vertices give n-1 segments, so zero or one vertex yields no segments and a
                // Length of 0.
                for (var i = 0; i < vertices.Length - 1; ++i)
                {
                    yield return new Segment
                    {
                        a = vertices[i],
                        b = vertices[i + 1],
                    };
                }
            }
        }
        public double Length { get; }
    }
}
