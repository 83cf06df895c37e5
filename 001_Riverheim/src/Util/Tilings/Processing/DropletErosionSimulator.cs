using System;
using Riverheim.Util.Random.Primitives;
using Riverheim.Util.Mathematics;
using Riverheim.Util.Debug;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;

#nullable enable

namespace Riverheim.Util.Tilings.Processing;

public class DropletErosionSimulator
{
    private readonly Config config;
    private readonly System.Predicate<Tile> isDrain;
    private readonly System.Predicate<Tile> isReachable;

    private class Droplet
    {
        public double water;
        public double speed;
        public double sediment;
    }

    [Serializable]
    public struct Config
    {
        public double bedrockLevel;
        public double evaporationRate;
        public double sedimentCapacity;
        public double erosionRate;
        public double slopePower;
    }

    private const int MAX_ITERATIONS = 100;

    public DropletErosionSimulator(
        Config config,
        System.Predicate<Tile> isReachable,
        System.Predicate<Tile> isDrain)
    {
        this.config = config;
        this.isDrain = isDrain;
        this.isReachable = isReachable;
    }

    public void Run(RandomSequence random, Tiling tiling, MutableTileData<InertFloat> heights, int maxIterations)
    {
        // pre-flight water drop spawn point validation
        var origins = new TileList(tiling);
        foreach (var tile in tiling.Tiles)
        {
            if (isReachable(tile))
            {
                origins.Add(tile);
            }
        }
        if (origins.Count == 0)
        {
            return;
        }

        // perform erosion steps starting from random tiles
        for (int i = 0; i < maxIterations; ++i)
        {
            var origin = origins[random.Single.Range(origins.Count - 1)];
            RunAt(heights, origin);
        }
    }

    public TileList RunAt(MutableTileData<InertFloat> heights, Tile tile)
    {
        var drop = new Droplet
        {
            water = 1,
        };

        var path = new TileList(tile.Tiling);
        var until = tile;

        int count = 0;
        while (count++ < MAX_ITERATIONS)
        {
            // check break criteria
            if (isDrain(tile))
            {
                break;
            }

            // keep track of path (*including* *erroneous* backtrack spikes!)
            path.Add(tile);

            // find neighbor with steepest gradient
            var neighbor = FindMostSlopedNeighbor(heights, tile);
            if (heights[neighbor] >= heights[tile])
            {
                heights[tile] += drop.sediment;
                break;
            }

            // update droplet state
            double gradient = (heights[tile] - heights[neighbor]) / (neighbor.Center - tile.Center).Length;
            drop.speed = Rmath.Pow(gradient, config.slopePower);
            drop.water *= 1 - config.evaporationRate;

            // Compute maximum amount of sediment that the droplet can carry.
            // if above the capacity, deposit the overshoot.
            // The measure for the carried amount being over its limit is the elevation
            // difference between the latest tile and the current tile.
            // To combat spiking artifacts, we limit deposition to the level demanded by
            // the overshoot which coincides with the least elevated tile of the path
            double maxSediment = config.sedimentCapacity * drop.water * drop.speed;
            if (drop.sediment > maxSediment)
            {
                heights[tile] += Rmath.Min(drop.sediment - maxSediment, until.Data(heights) - tile.Data(heights));
                drop.sediment = maxSediment;
            }

            // Erode bedrock, uniform rate of elevation decrease (t), but limited to distance
            // from existing elevation to bedrock height (h - h(t) >= h(B)).
            // To preserve the physical consistency, add the eroded material to the droplet.
            double gap = Rmath.Max(0, heights[tile] - config.bedrockLevel);
            double erosion = maxSediment * config.erosionRate;
            erosion = Rmath.Min(erosion, gap);
            drop.sediment += erosion;
            heights[tile] -= erosion;

            // update tiles
            until = tile;
            tile = neighbor;
        }

        if (count > MAX_ITERATIONS)
        {
            Logger.LogWarning($"Max droplet simulation iterations reached for tile {tile}");
        }

        return path;
    }

    private Tile FindMostSlopedNeighbor(TileData<InertFloat> heights, Tile tile)
    {
        double min = double.MaxValue;
        Tile result = default;
        foreach (var neighbor in tile.GetNeighbors())
        {
            if (isReachable(neighbor))
            {
                double diff = heights[neighbor] - heights[tile];
                double squareDiff = diff * Rmath.Abs(diff) / (neighbor.Center - tile.Center).SqrLength;
                if (min > squareDiff)
                {
                    min = squareDiff;
                    result = neighbor;
                }
            }
        }
        return result;
    }
}
