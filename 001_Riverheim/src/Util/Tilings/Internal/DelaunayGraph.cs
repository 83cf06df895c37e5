using System.Collections.Generic;
using System.Linq;
using DelaunatorSharp;
using Riverheim.Util.Geometry;
using Riverheim.Util.Mathematics;

namespace Riverheim.Util.Tilings.Internal;

/// <summary>
/// Delaunay triangulation.
/// </summary>
public class DelaunayGraph
{
    private readonly Delaunator delaunay;
    private readonly Dictionary<int, List<int>> adjacency;
    private readonly Dictionary<int, int> boundsHops;

    private readonly int[] prunedToOriginal;
    private readonly int[] originalToPruned;

    public DelaunayGraph(InertFloat2[] points)
    {
        this.delaunay = ComputeDelaunay(points);
        this.adjacency = delaunay.ComputeAdjacency();
        this.boundsHops = ComputeHopsToBounds(adjacency, new HashSet<int>(delaunay.Hull), start: -2);

        // handle very thin bounding border on the convex hull:
        // prune all points with negative graph distance to the bounds
        foreach (int idx in boundsHops.Keys)
        {
            if (boundsHops[idx] < 0)
            {
                foreach (int neighbor in adjacency[idx])
                {
                    if (adjacency.ContainsKey(neighbor))
                    {
                        adjacency[neighbor].Remove(idx);
                    }
                }
                adjacency.Remove(idx);
            }
        }

        // handle components that have been disconnected by applied pruning
        var disconnected = FindDisconnectedVertices(adjacency, boundsHops);
        foreach (int idx in disconnected)
        {
            adjacency.Remove(idx);
        }

        // sanity check
        if (adjacency.Count == 0)
        {
            throw new System.Exception("DelaunayGraph left with no vertices after culling border!");
        }

        prunedToOriginal = ComputeReordering();
        originalToPruned = new int[prunedToOriginal.Length];
        for (int i = 0; i < prunedToOriginal.Length; ++i)
        {
            originalToPruned[prunedToOriginal[i]] = i;
        }
    }

    #region Constructors

    /// <returns>Original points, no <i>normalization</i>, i.e. index of point in argument, index of point in result.</returns>
    private static Delaunator ComputeDelaunay(InertFloat2[] points)
    {
        var delaunayPoints = new IPoint[points.Length];
        for (int i = 0; i < delaunayPoints.Length; ++i)
        {
            var ri = (Rfloat2)points[i];
            delaunayPoints[i] = new DelaunatorSharp.Point(ri.x, ri.y);
        }
        return new Delaunator(delaunayPoints);
    }

    /// <summary>
    /// Build graph from seed indices and an adjacency map.
    /// </summary>
    /// <param name="graph">Graph in adjacency format.</param>
    /// <param name="bounds">Seeds to map distance from.</param>
    /// <param name="start">Start distance of seeds.</param>
    /// <returns>Dictionary of start distances from indices.</returns>
    private static Dictionary<int, int> ComputeHopsToBounds(Dictionary<int, List<int>> graph, HashSet<int> bounds, int start = 0)
    {
        var hops = new Dictionary<int, int>();
        foreach (int idx in graph.Keys)
        {
            hops[idx] = bounds.Contains(idx) ? start : int.MaxValue;
        }
        // seed algorithm with the bounds
        var queue = new Queue<int>(bounds);
        // uses distance as a marking for each visited node, by assigning nodes
        // with higher distance if reached via recursion
        // recursively traverse all neighbors
        while (queue.Count > 0)
        {
            int idx = queue.Dequeue();
            int hop = hops[idx] + 1;
            foreach (int neighborIdx in graph[idx])
            {
                // only distances are updated and queued for traversal, if they are
                // new or updated with a closer distance, 
                if (hops[neighborIdx] > hop)
                {
                    hops[neighborIdx] = hop;
                    queue.Enqueue(neighborIdx);
                }
            }
        }
        return hops;
    }

    /// <summary>
    /// Compute all vertices disconnected from the main body of vertices.
    /// </summary>
    /// <remarks>
    /// The computation is split up into:
    /// 1. find the vertex with the longest distance to the bounds, i.e. a vertex that is part of the main body.
    /// 2. find all vertices not connected to the main body.
    /// </remarks>
    /// <param name="graph">Adjacency graph.</param>
    /// <param name="hopsToBounds">Distance of each vertex to the bounds.</param>
    /// <returns>All disconnected vertices.</returns>
    private static IEnumerable<int> FindDisconnectedVertices(Dictionary<int, List<int>> graph, Dictionary<int, int> hopsToBounds)
    {
        int maxLength = 0;
        int seed = -1;

        // find the longest distance to the bounds
        foreach (var keyVal in hopsToBounds)
        {
            if (keyVal.Value > maxLength)
            {
                maxLength = keyVal.Value;
                seed = keyVal.Key;
            }
        }

        // assume all are disconnected until proven otherwise
        var disconnected = new HashSet<int>(graph.Keys);
        // main body started from the seed isn't a disconnected island
        disconnected.Remove(seed);

        // find all disconnected islands
        var queue = new Queue<int>();
        queue.Enqueue(seed);
        while (queue.Count > 0)
        {
            int index = queue.Dequeue();
            foreach (int neighborIdx in graph[index])
            {
                if (disconnected.Contains(neighborIdx))
                {
                    disconnected.Remove(neighborIdx);
                    queue.Enqueue(neighborIdx);
                }
            }
        }

        foreach (int vtx in disconnected)
        {
            yield return vtx;
        }
    }

    #endregion

    /// <returns>Mapping of pruned indices to original indices.</returns>
    private int[] ComputeReordering()
    {
        int[] reordering = Enumerable.Range(0, delaunay.Points.Length).ToArray();
        int endBound = delaunay.Points.Length;
        int cur = 0;
        while (cur < endBound)
        {
            if (!adjacency.ContainsKey(reordering[cur]))
            {
                (reordering[endBound - 1], reordering[cur]) = (reordering[cur], reordering[endBound - 1]);
                --endBound;
            }
            else
            {
                ++cur;
            }
        }

        return reordering;
    }

    public int PrunedCount => adjacency.Count;

    public IEnumerable<Rfloat2> Points => prunedToOriginal.Select(
        (oldIdx) => DelaunayExtensions.ToRfloat2(delaunay.Points[oldIdx])
    );

    public IEnumerable<Rfloat2> HullPoints => delaunay.Hull.Select(
        (oldIdx) => DelaunayExtensions.ToRfloat2(delaunay.Points[oldIdx])
    );

    public int[] GetAdjacency(int idx) => adjacency[prunedToOriginal[idx]].Select((i) => originalToPruned[i]).ToArray();
    public int GetHopsToBounds(int idx) => boundsHops[prunedToOriginal[idx]];

    public IEnumerable<int> Triangles => delaunay.Triangles.Select(
        (oldIdx) => originalToPruned[oldIdx]
    );

    public double[] VoronoiAreas => ComputeAreas(delaunay.GetVoronoiCellsBasedOnCircumcenters());

    public double[] BarycentricDualAreas => ComputeAreas(delaunay.GetVoronoiCellsBasedOnCentroids());

    private double[] ComputeAreas(IEnumerable<IVoronoiCell> cells)
    {
        double[] areas = new double[this.PrunedCount];
        foreach (var cell in cells)
        {
            int index = originalToPruned[cell.Index];
            if (index < this.PrunedCount)
            {
                areas[index] = cell.Area();
            }
        }
        return areas;
    }

    public BoundingBox Bounds => new BoundingBox(HullPoints);
}
