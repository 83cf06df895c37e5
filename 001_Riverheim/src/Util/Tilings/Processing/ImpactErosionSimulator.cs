/*
 * Lowers terrain around an impact tile: RunAt scans every reachable tile within reach of the
 * origin, rewrites its height through CalcHeight, and returns the tiles it changed.
 */
using System;
using Riverheim.Util.Random.Primitives;
using Riverheim.Util.Mathematics;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;

#nullable enable

namespace Riverheim.Util.Tilings.Processing;

public class ImpactErosionSimulator
{
    private readonly Config config;
    private readonly System.Predicate<Tile> isReachable;

    [Serializable]
    public struct Config
    {
        public double rate;
        public double reach;
    }

    public ImpactErosionSimulator(Config config, System.Predicate<Tile> isReachable)
    {
        this.config = config;
        this.isReachable = isReachable;
    }

    public TileList RunAt(MutableTileData<InertFloat> heights, Tile origin)
    {
        // h0 sits one rate below the origin's height, so for the origin itself the ratio (h - h0)
        // / rate is exactly 1.
        double h0 = heights[origin] - config.rate;
        var changed = new TileList(origin.Tiling);

        // Erode around the impact site according to distance-scaled function of the
        // height of the impact tile.
        foreach (var tile in origin.Scan(config.reach, includeSelf: true))
        {
            if (isReachable(tile))
            {
                heights[tile] = CalcHeight(heights[tile], h0, (tile.Center - origin.Center).SqrLength);
                changed.Add(tile);
            }
        }

        return changed;
    }

    private double CalcHeight(double h, double h0, double d2)
    {
        // The weight given to Lerp is a distance factor times this smoothed height ratio. The
        // distance factor is 1 at the origin and falls to 0 at distance reach. The ratio is 0 for
        // any tile at or below h0.
        double heightImpact = Rmath.Smooth3(Rmath.Clamp01((h - h0) / config.rate));
        return Rmath.Lerp((1 - d2 / (config.reach * config.reach)) * heightImpact, h, h - config.rate);
    }
}
