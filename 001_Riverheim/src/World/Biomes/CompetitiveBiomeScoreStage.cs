/*
 * Pipeline stage that produces competitive biome scores and the origin tiles derived from them.
 * ComputeScores wraps the affinity of every non-trivial biome with a per-tile random offset. It
 * then normalizes the results over land tiles that conditional placement left as Biome.None.
 * ComputeOrigins picks spaced local maxima from each finished score map, so it has to run after
 * the scores exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using Riverheim.World.Biomes.Competitive;


namespace Riverheim.World.Biomes
{


[Producer(SCORES, ORIGINS)]
[Fork("Region")]
public class CompetitiveBiomeScoreStage :
    IGeneratorStage<(Dictionary<Biome, TileData<InertFloat>> scores, Dictionary<Biome, TileList> origins)>
{
    public const string SCORES = "Biomes/CompetitivePlacement/Scores";
    public const string ORIGINS = "Biomes/CompetitivePlacement/Origins";

    [Serializable]
    public struct Config
    {
        public BiomeAffinityNormalization.Config normalization;
        public double randomness;
        public double originSpacing;
    }

    [Random("Biomes/CompetitiveScoring")] public RandomDirectory random;

    [LaneConfig] public Config config;

    [LaneConfig] public CompetitiveBiomePlacementStage.Config placementConfig;

    [Resource("Regions/Tiling")] public Tiling tiling;

    [Resource("Flags/Extended")] public TileData<ExtendedTileFlags> flags;

    [Resource("Biomes/ConditionalPlacement")]
    public TileData<Biome> biomes;

    [Resource("Biomes/Affinities")]
    public Dictionary<Biome, BiomeAffinity> affinities;

    public (Dictionary<Biome, TileData<InertFloat>> scores, Dictionary<Biome, TileList> origins) Compute()
    {
        var scores = ComputeScores();
        var origins = ComputeOrigins(scores);
        return (scores, origins);
    }


    Dictionary<Biome, TileData<InertFloat>> ComputeScores()
    {
        // Clamped to at least 0.01, so a configured randomness of 0 still yields a range of 0.01.
        var randomness = Rmath.Max(0.01, config.randomness);
        var affinityGetters = new Dictionary<Biome, Func<Tile, double>>();
        foreach (var (biome, biomeConfig) in placementConfig.biomes.All())
            if (!biomeConfig.IsTrivial)
            {
                // Each biome gets its own named indexer, and the offset is drawn by tile Id. The
                // offset therefore depends on the biome name and the tile, not on the order in
                // which tiles are evaluated.
                var indexer = random.Indexer($"AffinityRandomization/{biome}");
                affinityGetters[biome] = tile =>
                    affinities[biome].Get(tile) + indexer.Single(tile.Id).Range(randomness);
            }

        // Only land tiles still unassigned after conditional placement compete. Ocean and mountain
        // tiles are left unwritten in every score map.
        return BiomeAffinityNormalization.Normalize(config.normalization, tiling,
            tile => flags[tile].IsLand && biomes[tile] == Biome.None,
            affinityGetters);
    }

    Dictionary<Biome, TileList> ComputeOrigins(Dictionary<Biome, TileData<InertFloat>> scores)
    {
        var map = new Dictionary<Biome, TileList>();
        // originSpacing sets the spacing for FindLocalMaxima, which gives one origin list per
        // scored biome.
        foreach (var biome in scores.Keys)
            map[biome] = tiling.FindLocalMaxima(scores[biome], config.originSpacing);
        return map;
    }
}
}
