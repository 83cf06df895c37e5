/*
 * Holds one river as an ordered list of vertex IDs, with per-vertex shape data and meander
 * amplitudes wrapped in PolylineData for interpolation along the line, plus the junctions where
 * other rivers join. Instances come only from the nested Builder. AddVertex appends to three
 * parallel lists that stay index-aligned. AddTributary records junction vertices, and
 * CorrectVertexData can rewrite the shape data walking from the last vertex back to the first.
 * Build wraps the lists, and it hands over the builder's own vertex list reference, so the builder
 * should not be changed after Build.
 */
using System.Collections.Generic;
using System.Linq;
using Riverheim.Util;
using Riverheim.Util.Splines;

namespace Riverheim.World.Rivers
{
    public class RiverData
    {
        /// <summary>
        /// Entry i lines up with entry i of the data and meander polylines, and each ID indexes the
        /// shared position table of the owning index.
        /// </summary>
        public List<int> vertices = new List<int>();
        private PolylineData<RiverVertexData> data;
        private PolylineData<double> meander;
        /// <summary>
        /// Ordered by where the junction vertex sits along this river, because BuildTributaries
        /// scans the vertices in list order.
        /// </summary>
        private Tributary[] tributaries;

        public IEnumerable<int> Vertices() => vertices;

        public PolylineData<RiverVertexData> Data() => data;

        public PolylineData<double> Meander() => meander;

        public IEnumerable<Tributary> Tributaries() => tributaries;

        /// <summary>
        /// riverId is the joining river, vertexId is the shared vertex on this river, and progress
        /// is that vertex's list index divided by the vertex count.
        /// </summary>
        public readonly struct Tributary
        {
            public readonly int riverId;
            public readonly int vertexId;
            public readonly double progress;

            public Tributary(int riverId, int vertexId, double progress)
            {
                this.riverId = riverId;
                this.vertexId = vertexId;
                this.progress = progress;
            }
        }

        /// <summary>
        /// Receives a vertex's current data, the already corrected data of the next vertex in list
        /// order, and the distance between their positions. For the last vertex the neighbour is
        /// default and the distance is double.MaxValue.
        /// </summary>
        public delegate RiverVertexData VertexDataCorrection(
            RiverVertexData data,
            RiverVertexData upstreamData,
            double distance
        );

        public class Builder
        {
            private readonly List<int> vertices = new List<int>();
            private readonly List<RiverVertexData> data = new List<RiverVertexData>();
            private readonly List<double> meander = new List<double>();
            /// <summary>
            /// Keyed by vertex ID, so a second tributary recorded at the same vertex replaces the
            /// first.
            /// </summary>
            private readonly Dictionary<int, int> tributaries = new Dictionary<int, int>();

            public void AddVertex(
                int vertexId,
                double width,
                double depth,
                double steepness,
                double blending,
                double meanderAmplitude
                )
            {
                this.vertices.Add(vertexId);
                this.data.Add(new RiverVertexData
                {
                    width = width,
                    depth = depth,
                    steepness = steepness,
                    blending = blending,
                });
                this.meander.Add(meanderAmplitude);
            }

            /// <summary>
            /// Enumerable.Last throws InvalidOperationException if no vertex has been added yet.
            /// </summary>
            public int GetLastVertexId() => this.vertices.Last();

            public void AddTributary(int riverId, int vertexId)
            {
                this.tributaries[vertexId] = riverId;
            }

            private Tributary[] BuildTributaries()
            {
                var tributaries = new List<Tributary>();
                for (int i = 0; i < this.vertices.Count; i++)
                {
                    int vertexId = this.vertices[i];
                    if (this.tributaries.TryGetValue(vertexId, out int riverId))
                    {
                        // With 5 vertices, a junction at index 2 gets progress 0.4, and the last
                        // vertex would get 0.8, so progress never reaches 1.
                        tributaries.Add(new Tributary(riverId, vertexId, (double)i / this.vertices.Count));
                    }
                }
                return tributaries.ToArray();
            }

            public void CorrectVertexData(VertexDataCorrection correction, List<InertFloat2> vertexPositions)
            {
                // Runs backwards so each step sees the neighbour at index i already corrected,
                // which lets limits chain along the whole list. An empty builder runs no step.
                for (int i = this.vertices.Count; i > 0; i--)
                {
                    if (i == this.vertices.Count)
                    {
                        // The last vertex has no neighbour beyond it, so it gets a default
                        // neighbour with every field zero.
                        this.data[i - 1] = correction.Invoke(this.data[i - 1], default, double.MaxValue);
                    }
                    else
                    {
                        this.data[i - 1] = correction.Invoke(
                            this.data[i - 1],
                            this.data[i],
                            Rfloat2.Distance(
                                vertexPositions[this.vertices[i]],
                                vertexPositions[this.vertices[i - 1]]
                            )
                        );
                    }
                }
            }

            public RiverData Build()
            {
                // The correction pass must run before this, because the polylines are built from
                // the data list as it stands now.
                return new RiverData()
                {
                    vertices = this.vertices,
                    data = new PolylineData<RiverVertexData>(this.data, RiverVertexData.Lerp),
                    meander = new PolylineData<double>(this.meander, Rmath.UnclampedLerp),
                    tributaries = this.BuildTributaries(),
                };
            }
        }
    }
}
