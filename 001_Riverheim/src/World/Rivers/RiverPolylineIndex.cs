using System.Collections.Generic;
using System.Linq;
using Riverheim.Util;

namespace Riverheim.World.Rivers
{
    public class RiverPolylineIndex
    {
        private InertFloat2[] vertices;
        private Dictionary<int, RiverData> rivers;
        private int[] principals;

        public IEnumerable<Rfloat2> Vertices() => this.vertices.Select(pos => (Rfloat2)pos);

        public RiverData GetRiverData(int riverId) => this.rivers[riverId];

        /// <summary>
        /// Outputs the list of IDs of all principal rivers in the index.
        /// </summary>
        public IEnumerable<int> Principals() => this.principals;

        public class Builder
        {
            private int maxRiverId = -1;

            private readonly List<InertFloat2> vertices = new List<InertFloat2>();
            private readonly Dictionary<int, RiverData.Builder> rivers
                = new Dictionary<int, RiverData.Builder>();
            private readonly List<int> principals = new List<int>();

            /// <summary>
            /// Adds a vertex into the index's table of vertices.
            /// Returns the ID of the vertex so that it can be used when
            /// building a new river.
            ///
            /// This method doesn't guarantee that there are no vertices that
            /// have the same position in the table.
            /// </summary>
            public int AddVertex(Rfloat2 pos)
            {
                int vertexId = this.vertices.Count;
                this.vertices.Add(pos);
                return vertexId;
            }

            /// <summary>
            /// Constructs and adds a low-level river to the index.
            ///
            /// Use this method only when you're constructing exotic topologies/forms
            /// from first principles. The generation pipeline stage
            /// RiverPolylineIndexBuilder will give you
            /// a more streamlined API for constructing river morphologies.
            /// </summary>
            public RiverData.Builder AddRiver(int riverId, bool isPrincipal = false)
            {
                this.maxRiverId = Rmath.Max(maxRiverId, riverId);
                var builder = new RiverData.Builder();
                this.rivers[riverId] = builder;
                if (isPrincipal)
                {
                    principals.Add(riverId);
                }
                return builder;
            }

            /// <inheritdoc cref="AddRiver(int, bool)"/>
            public RiverData.Builder AddRiver(bool isPrincipal = false)
            {
                return this.AddRiver(this.maxRiverId + 1, isPrincipal);
            }

            public RiverData.Builder GetRiver(int riverId)
            {
                return this.rivers[riverId];
            }

            public void CorrectVertexData(RiverData.VertexDataCorrection correction)
            {
                foreach (var river in this.rivers.Values)
                {
                    river.CorrectVertexData(correction, this.vertices);
                }
            }

            public RiverPolylineIndex Build()
            {
                return new RiverPolylineIndex()
                {
                    vertices = this.vertices.ToArray(),
                    rivers = this.rivers.ToDictionary(
                        kv => kv.Key,
                        kv => kv.Value.Build()
                    ),
                    principals = this.principals.ToArray(),
                };
            }
        }
    }
}
