/*
 * Assigns each tile of a region a fixed biome before the competitive stage: Ocean, Mountain, or
 * None for tiles left open. Compute maps CalculateBiome over the tiling. CalculateBiome tests for
 * ocean first and mountain second, so a tile that meets both becomes Ocean.
 */
using System;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Tilings;
using Riverheim.World.Height;
using Riverheim.World.Height.Mountains;


namespace Riverheim.World.Biomes
{


[Producer(OUTPUT)]
[Fork("Region")]
public class ConditionalBiomePlacementStage : IGeneratorStage<TileData<Biome>>
{
    public const string OUTPUT = "Biomes/ConditionalPlacement";


    /// <summary>
    /// Thresholds for both tests. mountainCriterion chooses between a plain height check and a
    /// roughness-aware score that is compared with mountainScoreThreshold.
    /// </summary>
    [Serializable]
    public struct Config
    {
        public enum MountainCriterion
        {
            Simple,
            Scoring
        }


        public MountainCriterion mountainCriterion;
        public double oceanDepth;
        public double oceanCoastalProximity;
        public double mountainScoreThreshold;
        public MountainUtility.MountainScoringConfig mountainScore;
        public double mountainScoreTemp;
    }


    [Lane] public Region region;

    [Config] public CommonConfig commonConfig;

    [LaneConfig] public Config config;


    [Resource("Regions/Tiling")] public Tiling tiling;

    [Resource("Flags/Base")] public TileData<TileFlags> flags;

    [Resource("CoastalProximity")] public TileData<InertFloat> coastalProximity;

    [Resource("Heights/SettledHeightMap")]
    public TileData<InertFloat> heights;

    [Resource("Heights/Roughness")] public TileData<HeightUtility.Roughness> roughness;

    [Resource("Heights/RoughnessAnalyzer")]
    public RoughnessAnalyzer roughnessAnalyzer;


    public TileData<Biome> Compute()
    {
        return tiling.CreateData(CalculateBiome);
    }

    Biome CalculateBiome(Tile tile)
    {
        return IsOcean(tile)
            ? Biome.Ocean
            : IsMountain(tile)
                ? Biome.Mountain
                : Biome.None;
    }

    bool IsOcean(Tile tile)
    {
        // The checks run in order and the first decisive one wins. The south pole region never
        // gets ocean, and any tile farther from the origin than worldSize is ocean regardless of
        // its flags or height.
        if (region == Region.SouthPole) return false;
        if (tile.Center.Length > commonConfig.worldSize) return true;
        // Inside the world, an ocean-flagged tile must also lie no higher than oceanDepth and have
        // a coastalProximity of at least oceanCoastalProximity. For example, with an oceanDepth of
        // -0.2, a tile at height -0.1 is not ocean.
        if (!flags[tile].IsOcean) return false;
        if (heights[tile] > config.oceanDepth) return false;
        if (coastalProximity[tile] < config.oceanCoastalProximity) return false;
        return true;
    }

    bool IsMountain(Tile tile)
    {
        // Mountains are placed only in the Main region, so every other region gets None or Ocean
        // here.
        if (region != Region.Main) return false;

        switch (config.mountainCriterion)
        {
            case Config.MountainCriterion.Simple:
                return heights[tile] >= commonConfig.mountainHeight;

            case Config.MountainCriterion.Scoring:
                return MountainUtility.NormalizedMountainScore(
                           heights[tile], commonConfig.mountainHeight,
                           roughness[tile], roughnessAnalyzer,
                           config.mountainScore, config.mountainScoreTemp)
                       >= config.mountainScoreThreshold;

            default:
                // Reached only for enum values outside Simple and Scoring, such as an integer cast
                // to the enum.
                throw new ArgumentOutOfRangeException();
        }
    }
}
}
