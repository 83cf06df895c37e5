using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Util.Mathematics;
using Riverheim.Util.Tilings.Containers;

#nullable enable

namespace Riverheim.Util.Tilings;

public static class TilingUtility
{
    public const int UNMARKED = -1;

    public static Direction DirectionTo(this Tile tile, Tile to)
    {
        return new Direction(to.Center - tile.Center);
    }

    public static Tile GetNeighbor(this Tile tile, Direction direction)
    {
        double min = double.MaxValue;
        Tile closest = default;
        foreach (var neighbor in tile.GetNeighbors())
        {
            double dist = Rmath.Abs(new Direction(neighbor.Center - tile.Center) - direction);
            if (dist < min)
            {
                min = dist;
                closest = neighbor;
            }
        }
        return closest;
    }

    /// <summary>
    /// Unordered scan, starting from <paramref name="from"/>, yielding connected
    /// tiles within a radius <paramref name="radius"/> around the center of <paramref name="from"/>.
    /// </summary>
    /// <param name="from">Starting point.</param>
    /// <param name="radius">Yield radius.</param>
    /// <param name="includeSelf">Whether to include <paramref name="from"/> itself in the collection.</param>
    /// <returns>Yields connected tiles within a circle of radius <paramref name="radius"/></returns>
    public static IEnumerable<Tile> Scan(this Tile from, double radius, bool includeSelf = false)
    {
        var visited = TileSet.Of(from);
        var queue = TileQueue.Of(from);

        double r2 = radius * radius;

        if (includeSelf)
        {
            yield return from;
        }

        while (queue.Count > 0)
        {
            var tile = queue.Dequeue();
            foreach (var neighbor in tile.GetNeighbors())
            {
                // make sure no neighbor is ever added twice
                if (visited.Add(neighbor))
                {
                    if ((neighbor.Center - from.Center).SqrLength <= r2)
                    {
                        yield return neighbor;
                        queue.Enqueue(neighbor);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Smooth <paramref name="data"/> on a local scale within the range of
    /// <paramref name="range"/> at a tile <paramref name="tile"/> by gaussian blur.
    /// &lt;/br&gt;
    /// Gauss(<paramref name="sigmas"/>): how many sigmas away from the mean should
    /// contribute to the smoothing.
    /// </summary>
    public static double Smooth(this Tile tile, TileData<InertFloat> data, double range, double sigmas = 3, Predicate<Tile>? predicate = null)
    {
        double smoothed = data[tile];
        double total = 1;
        foreach (var other in tile.Scan(range))
        {
            if (predicate == null || predicate(other))
            {
                var relPos = (other.Center - tile.Center) / range;
                double weight = Functions.Gauss2(relPos.SqrLength, sigmas);
                smoothed += data[other] * weight;
                total += weight;
            }
        }
        return smoothed / total;
    }

    /// <summary>
    /// Create a new TileData which is a smoothed copy of <paramref name="data"/> over
    /// the <paramref name="predicate"/>-utilized <paramref name="tiling"/>, using a
    /// base <paramref name="range"/>, including <paramref name="sigmas"/> multiple 
    /// spacings away from the mean.
    /// </summary>
    /// <returns>TileData<InertFloat></returns>
    public static TileData<InertFloat> Smooth(Tiling tiling, TileData<InertFloat> data, double range, double sigmas = 3, Predicate<Tile>? predicate = null)
    {
        var smoothed = tiling.CreateData<InertFloat>();
        foreach (var tile in tiling.Tiles)
        {
            if (predicate == null || predicate(tile))
            {
                smoothed[tile] = Smooth(tile, data, range, sigmas, predicate);
            }
        }
        return smoothed;
    }

    /// <summary>
    /// Perform a distance transformation, i.e. compute the distance from
    /// each tile to the nearest tile that passes <paramref name="indicator"/>.
    /// <br/>
    /// Builds minimum distance field over all tiles. If <paramref name="isReachable"/> is given,
    /// only tiles that satisfy it will be traversed.
    ///
    /// </summary>
    /// <returns>TileData<InertFloat></returns>
    public static TileData<InertFloat> DistanceTransform(this Tiling tiling, TileData<bool> indicator, Predicate<Tile>? isReachable = null)
    {
        return DistanceTransform(tiling, tile => tile.Data(indicator) ? 0 : null, isReachable);
    }

    /// <summary>
    /// Perform a distance transformation, i.e. compute the distance from
    /// each tile to the nearest tile that passes <paramref name="indicator"/>.
    /// <br/>
    /// Builds minimum distance field over all tiles. If <paramref name="isReachable"/> is given,
    /// only tiles that satisfy it will be traversed.
    ///
    /// </summary>
    /// <returns>TileData<InertFloat></returns>
    public static TileData<InertFloat> DistanceTransform(this Tiling tiling, Func<Tile, bool> indicator, Predicate<Tile>? isReachable = null)
    {
        return DistanceTransform(tiling, tile => indicator(tile) ? 0 : null, isReachable);
    }

    /// <summary>
    /// Perform a distance transformation, i.e. compute the distance from
    /// each tile to the nearest tile that returns not <c>null</c> on <paramref name="init"/>,
    /// while using the optional <paramref name="init"/> return value as the initial
    /// value of the tile.
    /// <br/>
    /// Builds minimum distance field over all tiles. If <paramref name="isReachable"/> is given,
    /// only tiles that satisfy it will be traversed.
    /// </summary>
    /// <returns>TileData<InertFloat></returns>
    public static TileData<InertFloat> DistanceTransform(this Tiling tiling, Func<Tile, double?> init, Predicate<Tile>? isReachable = null)
    {
        isReachable ??= (_) => true;
        var data = tiling.CreateData<InertFloat>(tile => isReachable(tile) ? init(tile) ?? double.MaxValue : double.MaxValue);
        var queue = new TileQueue(tiling);

        // initialize queue
        foreach (var tile in tiling.Tiles)
        {
            if (isReachable(tile) && data[tile] < double.MaxValue)
            {
                queue.Enqueue(tile);
            }
        }

        // perform distance transformation
        while (queue.Count > 0)
        {
            var tile = queue.Dequeue();
            foreach (var neighbor in tile.GetNeighbors())
            {
                if (isReachable(neighbor))
                {
                    double dist = Rfloat2.Distance(tile.Center, neighbor.Center);
                    if (neighbor.Data(data) > tile.Data(data) + dist)
                    {
                        neighbor.Data(data) = tile.Data(data) + dist;
                        queue.Enqueue(neighbor);
                    }
                }
            }
        }

        return data;
    }

    /// <summary>
    /// Perform a weighted distance transformation, i.e. compute the distance from
    /// each tile to the nearest tile that returns not <c>null</c> on <paramref name="init"/>,
    /// while using the optional <paramref name="init"/> return value as the initial
    /// value of the tile.
    /// <br/>
    /// Builds minimum distance field over all tiles. If <paramref name="isReachable"/> is given,
    /// only tiles that satisfy it will be traversed. The distance weight between tiles
    /// defaults to the euclidean distance, unless <paramref name="distanceFunc"/> is given,
    /// which should return the weight for two adjacent tiles.
    /// </summary>
    /// <returns>TileData<InertFloat></returns>
    public static TileData<InertFloat> DistanceTransform(
        this Tiling tiling,
        Func<Tile, double?> init,
        Predicate<Tile> isReachable,
        Func<Tile, Tile, double> distanceFunc)
    {
        var data = tiling.CreateData<InertFloat>(double.MaxValue);
        var heap = new TileHeap(tiling, HeapType.Min);
        var visited = new TileSet(tiling);

        // initialize heap
        foreach (var tile in tiling.Tiles)
        {
            if (isReachable(tile))
            {
                double? start = init(tile);
                if (start != null)
                {
                    heap.AddOrUpdate(tile, (double)start);
                }
            }
        }

        // perform distance transformation
        while (heap.Count > 0)
        {
            var tile = heap.Pop(out double distance);
            data[tile] = distance;
            visited.Add(tile);
            foreach (var neighbor in tile.GetNeighbors())
            {
                if (isReachable(neighbor) && !visited.Contains(neighbor))
                {
                    double dist = distanceFunc(tile, neighbor);
                    if (!heap.Contains(neighbor, out double existing) || existing > distance + dist)
                    {
                        heap.AddOrUpdate(neighbor, distance + dist);
                    }
                }
            }
        }

        return data;
    }

    /// <param name="origin">Start of desired path.</param>
    /// <param name="target">End of desired path.</param>
    /// <param name="isTraversable">Tile validator.</param>
    /// <returns>Found path or null if none exists.</returns>
    public static TileList? FindPathToTile(Tile origin, Tile target, Predicate<Tile> isTraversable)
    {
        var heap = TileHeap.InitMin(origin, 0);
        var visited = new TileSet(origin.Tiling);
        var backlinks = new Dictionary<Tile, Tile>();

        while (heap.Count > 0)
        {
            var tile = heap.Pop(out double value);
            if (visited.Add(tile))
            {
                // check if desired path was found
                if (tile == target)
                {
                    break;
                }
                // continue search to neighbors if tile passes the validator
                foreach (var neighbor in tile.GetNeighbors())
                {
                    if (isTraversable(neighbor) && !visited.Contains(neighbor))
                    {
                        double neighborValue = value + Rfloat2.Distance(tile.Center, neighbor.Center);
                        if (!heap.Contains(neighbor, out double existing) || existing > neighborValue)
                        {
                            backlinks[neighbor] = tile;
                            heap.AddOrUpdate(neighbor, neighborValue);
                        }
                    }
                }
            }
        }

        return UnwindPath(origin, target, backlinks);
    }

    /// <param name="origin">Start of desired path.</param>
    /// <param name="target">End of desired path.</param>
    /// <param name="isTraversable">Tile validator, usually restricted by height.</param>
    /// <returns>Found path or null if none exists.</returns>
    public static TileList? FindPathToValue(Tile origin, double target, TileData<InertFloat> values, Predicate<Tile> isTraversable)
    {
        var heap = TileHeap.InitMax(origin, 0);
        var visited = new TileSet(origin.Tiling);
        var backlinks = new Dictionary<Tile, Tile>();

        while (heap.Count > 0)
        {
            var tile = heap.Pop();
            // continue search to neighbors if tile passes the validator and hasn't been seen
            if (visited.Add(tile))
            {

                // check if desired path was found
                if (values[tile] >= target)
                {
                    return UnwindPath(origin, tile, backlinks);
                }
                foreach (var neighbor in tile.GetNeighbors())
                {
                    if (isTraversable(neighbor) && !visited.Contains(neighbor) && !heap.Contains(neighbor))
                    {
                        backlinks[neighbor] = tile;
                        heap.AddOrUpdate(neighbor, values[neighbor]);
                    }
                }
            }
        }

        return null;
    }

    public static TileList JoinPaths(TileList lhs, TileList rhs)
    {
        if (lhs.Count == 0 || rhs.Count == 0)
        {
            throw new ArgumentException("empty path");
        }
        if (lhs[lhs.Count - 1] != rhs[0])
        {
            throw new ArgumentException("paths don't meet");
        }
        var path = new TileList(lhs);
        foreach (var tile in rhs.Skip(1))
        {
            path.Add(tile);
        }
        return path;
    }

    private static TileList? UnwindPath(Tile origin, Tile target, Dictionary<Tile, Tile> backlinks)
    {
        var path = new TileList(origin.Tiling);
        var current = target;
        while (current != origin)
        {
            path.Add(current);
            if (!backlinks.TryGetValue(current, out current))
            {
                return null;
            }
        }
        path.Add(origin);
        path.Reverse();
        return path;
    }

    /// <summary>
    /// Mark the connected components of tiles by performing a breadth-first search
    /// from every tile that satisfies the provided predicate.
    /// </summary>
    public static MutableTileData<int> MarkConnectedComponents(this Tiling tiling, Predicate<Tile> predicate)
    {
        var connected = tiling.CreateData<int>(UNMARKED);
        int component = 0;
        var queue = new TileQueue(tiling);

        foreach (var start in tiling.Tiles)
        {
            if (connected[start] == UNMARKED && predicate(start))
            {
                connected[start] = component;
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    var tile = queue.Dequeue();

                    foreach (var neighbor in tile.GetNeighbors())
                    {
                        if (predicate(neighbor) && connected[neighbor] == UNMARKED)
                        {
                            connected[neighbor] = component;
                            queue.Enqueue(neighbor);
                        }
                    }
                }
                // process of finding a component is done, move on to the next unmarked
                // tile that satisfies the provided predicate
                component++;
            }
        }

        return connected;
    }

    /// <summary>
    /// Find the points of local maxima according to <paramref name="data"/>,
    /// that is, the points where height characteristics descent in every direction.
    /// </summary>
    public static TileList FindLocalMaxima(this Tiling tiling, TileData<InertFloat> data, double spacing = 0)
    {
        var maxima = new TileList(tiling);

        foreach (var tile in tiling.Tiles)
        {
            var vd = data[tile];
            if (tile.GetNeighbors().All(neighbor => data[neighbor] < vd))
            {
                maxima.Add(tile);
            }
        }

        // sort on descending local maxima
        maxima.Sort((a, b) => -((double)data[a]).CompareTo((double)data[b]));

        if (spacing <= 0)
        {
            return maxima;
        }

        // Pick a subset of the local maxima by discarding tiles within a given
        // radius. Points are checked in descending order of height (above, the local
        // maxima tile list is descendingly sorted on characteristic value), meaning
        // that the highest point will be kept out of a cluster of a guaranteed 
        // spacing.

        var taken = new TileSet(tiling);
        foreach (var tile in maxima)
        {
            if (!tile.Scan(spacing).Any(taken.Contains))
            {
                taken.Add(tile);
            }
        }

        var filtered = new TileList(tiling);
        foreach (var tile in maxima)
        {
            if (taken.Contains(tile))
            {
                filtered.Add(tile);
            }
        }

        return filtered;
    }

    /// <summary>
    /// Build a pre-computed map of all neighbors reachable within <paramref name="maxHops"/>
    /// for each tile.
    /// </summary>
    public static TileData<int[]> BuildHopMap(this Tiling tiling, int maxHops)
    {
        return tiling.CreateData(tile => tile.GetNeighbors(maxHops).Select(t => t.Id).ToArray());
    }

    /// <summary>
    /// Build a pre-computed map of all tiles within <paramref name="scanRange"/>
    /// for each tile.
    /// </summary>
    public static TileData<int[]> BuildScanMap(this Tiling tiling, double scanRange)
    {
        return tiling.CreateData(tile => tile.Scan(scanRange).Select(t => t.Id).ToArray());
    }
}
