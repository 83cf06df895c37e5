/*
 * Scores how well one tile suits one biome by adding a constant bias to terrain and water features
 * of that tile, each passed through its own configured piecewise curve. The constructor keeps the
 * per-tile maps it is given and builds one curve per feature. Get reads those maps for the
 * requested tile and sums the curve outputs, a river-termination bonus and optional gradient
 * noise.
 */
using System;
using System.Linq;
using Riverheim.Util;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Random;
using Riverheim.Util.Tilings;
using Riverheim.World.Height;
using Riverheim.World.Rivers;

namespace Riverheim.World.Biomes.Competitive
{
public class BiomeAffinity
{
    /// <summary>
    /// Per-biome tuning: each point array defines the curve for the feature of the same name, and
    /// riverSourceBias is added as a flat amount on river-termination tiles.
    /// </summary>
    [Serializable]
    public record Config
    {
        public double bias;
        public NoiseConfig noise;
        public StaticArray<Rpoint2> radialDistance;
        public StaticArray<Rpoint2> travelDistance;
        public StaticArray<Rpoint2> relativeTravelDistance;
        public StaticArray<Rpoint2> coastalDistance;
        public StaticArray<Rpoint2> lakeDistance;
        public StaticArray<Rpoint2> riverDistance;
        public StaticArray<Rpoint2> height;
        public StaticArray<Rpoint2> roughness;
        public StaticArray<Rpoint2> angle;
        public StaticArray<Rpoint2> neighborHeight;
        public double riverSourceBias;
    }

    /// <summary>
    /// The noise field is built with scale and its samples are multiplied by magnitude. A magnitude
    /// of zero or less turns noise off, and the field is then never created.
    /// </summary>
    [Serializable]
    public struct NoiseConfig
    {
        public double scale;
        public double magnitude;
    }


    private readonly CommonConfig commonConfig;
    private readonly Config config;

    /// <summary>
    /// Stays null when noise.magnitude is not positive, which is why Get repeats the same magnitude
    /// check before sampling.
    /// </summary>
    private readonly NoiseField noise;

    private readonly PiecewiseCurve heightCurve;
    private readonly PiecewiseCurve radialDistanceCurve;
    private readonly PiecewiseCurve travelDistanceCurve;
    private readonly PiecewiseCurve relativeTravelDistanceCurve;
    private readonly PiecewiseCurve coastalDistanceCurve;
    private readonly PiecewiseCurve lakeDistanceCurve;
    private readonly PiecewiseCurve riverDistanceCurve;
    private readonly PiecewiseCurve roughnessCurve;
    private readonly PiecewiseCurve angleCurve;
    private readonly PiecewiseCurve neighborHeightCurve;

    private readonly TileData<ExtendedTileFlags> flags;
    private readonly TileData<InertFloat> heights;
    private readonly TileData<InertFloat> travelDistance;
    private readonly TileData<InertFloat> coastalProximity;
    private readonly TileData<InertFloat> lakeProximity;
    private readonly TileData<InertFloat> riverProximity;
    private readonly TileData<RiverTile> rivers;

    private readonly TileData<HeightUtility.Roughness> roughness;


    public BiomeAffinity(RandomDirectory random, CommonConfig commonConfig, Config config,
                         TileData<ExtendedTileFlags> flags, TileData<InertFloat> heights,
                         TileData<InertFloat> travelDistance,
                         TileData<InertFloat> coastalProximity, TileData<InertFloat> lakeProximity,
                         TileData<InertFloat> riverProximity,
                         TileData<RiverTile> rivers, TileData<HeightUtility.Roughness> roughness)
    {
        // A missing config falls back to defaults, whose zero noise magnitude leaves noise off.
        config ??= new Config();

        this.commonConfig = commonConfig;
        this.config = config;

        this.flags = flags;
        this.heights = heights;
        this.travelDistance = travelDistance;
        this.coastalProximity = coastalProximity;
        this.lakeProximity = lakeProximity;
        this.riverProximity = riverProximity;
        this.rivers = rivers;
        this.roughness = roughness;

        if (config.noise.magnitude > 0)
            noise = random.Noise2D("GradientNoise", config.noise.scale);

        heightCurve = new PiecewiseCurve(config.height);
        radialDistanceCurve = new PiecewiseCurve(config.radialDistance);
        travelDistanceCurve = new PiecewiseCurve(config.travelDistance);
        relativeTravelDistanceCurve = new PiecewiseCurve(config.relativeTravelDistance);
        coastalDistanceCurve = new PiecewiseCurve(config.coastalDistance);
        lakeDistanceCurve = new PiecewiseCurve(config.lakeDistance);
        riverDistanceCurve = new PiecewiseCurve(config.riverDistance);
        roughnessCurve = new PiecewiseCurve(config.roughness);
        angleCurve = new PiecewiseCurve(config.angle);
        neighborHeightCurve = new PiecewiseCurve(config.neighborHeight);
    }

    /// <summary>
    /// Each term is added to the running total on its own, so the terms are independent. For
    /// example, a bias of 0.5, a height term of 0.2 and every other term 0 gives 0.7.
    /// </summary>
    public double Get(Tile tile)
    {
        var affinity = config.bias;

        affinity += heightCurve.Eval(heights[tile]);

        // Distance from the world origin as a fraction of worldSize, so a tile centred at half the
        // world size evaluates the curve at 0.5. The travel-distance terms below use the raw value
        // and then the value divided by worldSize.
        affinity += radialDistanceCurve.Eval(tile.Center.Length / commonConfig.worldSize);
        affinity += travelDistanceCurve.Eval(travelDistance[tile]);
        affinity += relativeTravelDistanceCurve.Eval(travelDistance[tile] / commonConfig.worldSize);

        // Water tiles pass 0 to both the coastal and lake curves instead of their stored
        // proximity. River proximity, on the next line, is used for every tile.
        affinity += coastalDistanceCurve.Eval(flags[tile].IsLand ? coastalProximity[tile] : 0);
        affinity += lakeDistanceCurve.Eval(flags[tile].IsLand ? lakeProximity[tile] : 0);
        affinity += riverDistanceCurve.Eval(riverProximity[tile]);

        affinity += roughnessCurve.Eval(roughness[tile].variance);

        // Skipped when the curve is trivial, which saves the trigonometry. The factor 180/Pi
        // converts to degrees, and because only the absolute y enters, tiles at (x, y) and (x, -y)
        // get the same angle.
        if (!angleCurve.IsTrivial)
            affinity += angleCurve.Eval(180 / Rmath.Pi * Rmath.Atan2(tile.Center.x, Rmath.Abs(tile.Center.y)));
        
        // Uses the highest height among the neighbours, so the tile needs at least one neighbour,
        // because LINQ Max throws on an empty sequence. When the curve is trivial, the neighbours
        // are not enumerated at all.
        if(!neighborHeightCurve.IsTrivial)
            affinity += neighborHeightCurve.Eval(tile.GetNeighbors().Select(neighbor => (double) heights[neighbor]).Max());

        if (rivers[tile].IsRiverTermination())
            affinity += config.riverSourceBias;

        if (config.noise.magnitude > 0)
            affinity += config.noise.magnitude * noise.Sample(tile.Center);

        return affinity;
    }
}
}
