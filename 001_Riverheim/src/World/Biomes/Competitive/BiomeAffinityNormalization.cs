/*
 * Turns per-biome affinity functions into per-tile competitive scores by running a softmax across
 * the biomes on each selected tile. For each such tile, Normalize evaluates every affinity and
 * adds a zero-weight Biome.None baseline. It converts the weights with ComputeProbabilities and
 * stores the probabilities, scaled by multiplier, in one map per biome. Tiles rejected by the
 * predicate are never written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Util;
using Riverheim.Util.Mathematics;
using Riverheim.Util.Tilings;


namespace Riverheim.World.Biomes.Competitive
{


public static class BiomeAffinityNormalization
{
    [Serializable]
    public struct Config
    {
        public double temperature;
        public double multiplier;
    }


    public static Dictionary<Biome, TileData<InertFloat>> Normalize(Config config, Tiling tiling, Predicate<Tile> predicate,
                                                    Dictionary<Biome, Func<Tile, double>> affinities)
    {
        var biomeKeys = affinities.Keys.ToList();
        var biomeMaps = new Dictionary<Biome, MutableTileData<InertFloat>>();
        foreach (var biome in biomeKeys)
            biomeMaps[biome] = tiling.CreateData<InertFloat>();

        foreach (var tile in tiling.Tiles)
            if (predicate(tile))
            {
                // The None baseline takes its share of the softmax and is then dropped. The stored
                // scores of the real biomes therefore sum to less than multiplier, and a biome
                // needs an affinity above 0 to outweigh the baseline.
                var weights = new Dictionary<Biome, double>
                {
                    [Biome.None] = 0.0
                };
                foreach (var biome in biomeKeys)
                    weights[biome] = affinities[biome](tile);

                var probabilities = ComputeProbabilities(weights, config.temperature);

                foreach (var biome in biomeKeys)
                    biomeMaps[biome][tile] = config.multiplier * probabilities[biome];
            }

        return biomeMaps.ToDictionary(kv => kv.Key, kv => (TileData<InertFloat>) kv.Value);
    }

    static Dictionary<Biome, double> ComputeProbabilities(Dictionary<Biome, double> weights, double temperature)
    {
        // Keys and values are read from this one list, so index i of the softmax output maps back
        // to list[i].Key.
        var list = weights.ToList();
        var softmax = list.Select(kv => kv.Value).ToArray().Softmax(temperature);
        var result = new Dictionary<Biome, double>();
        for (var i = 0; i < softmax.Length; i++) result[list[i].Key] = softmax[i];

        return result;
    }
}
}
