/*
 * Holds one value per biome and builds an affinity object for each biome. AllBiomeConfig<T> is a
 * serializable set of per-biome settings with lookup by biome and a fixed enumeration order.
 * BiomeAffinityStage walks that enumeration. It gives each biome's config, a random sub-directory
 * for that biome and the shared terrain maps to a new BiomeAffinity. The results are returned
 * keyed by biome.
 */
using System;
using System.Collections.Generic;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Tilings;
using Riverheim.World.Biomes.Competitive;
using Riverheim.World.Height;
using Riverheim.World.Rivers;

namespace Riverheim.World.Biomes {
    [Serializable]
    public struct AllBiomeConfig<T> {
        public T ocean;
        public T meadows;
        public T marsh;
        public T forest;
        public T forestLowlands;
        public T swamp;
        public T mountain;
        public T plains;
        public T mistlands;
        public T mistglade;
        public T ashlands;
        public T lavaplain;
        public T deepNorth;

        /// <summary>
        /// Any biome value not listed here returns default(T) rather than throwing.
        /// </summary>
        public T Get(Biome biome) => biome switch {
            Biome.Ocean => ocean,
            Biome.Meadows => meadows,
            Biome.Marsh => marsh,
            Biome.Forest => forest,
            Biome.ForestLowlands => forestLowlands,
            Biome.Swamp => swamp,
            Biome.Mountain => mountain,
            Biome.Plains => plains,
            Biome.Mistlands => mistlands,
            Biome.Mistglade => mistglade,
            Biome.Ashlands => ashlands,
            Biome.Lavaplain => lavaplain,
            Biome.DeepNorth => deepNorth,
            _ => default
        };

        /// <summary>
        /// Yields each field exactly once, in an order that differs from the field declarations
        /// (forest before marsh, plains before mountain); BiomeAffinityStage builds affinities in
        /// this order.
        /// </summary>
        public IEnumerable<(Biome, T)> All() {
            yield return (Biome.Ocean, ocean);
            yield return (Biome.Meadows, meadows);
            yield return (Biome.Forest, forest);
            yield return (Biome.ForestLowlands, forestLowlands);
            yield return (Biome.Marsh, marsh);
            yield return (Biome.Swamp, swamp);

            yield return (Biome.Plains, plains);
            yield return (Biome.Mountain, mountain);

            yield return (Biome.Mistlands, mistlands);
            yield return (Biome.Mistglade, mistglade);
            yield return (Biome.Ashlands, ashlands);
            yield return (Biome.Lavaplain, lavaplain);
            yield return (Biome.DeepNorth, deepNorth);
        }
    }

    [Producer(OUTPUT)]
    [Fork("Region")]
    public class BiomeAffinityStage : IGeneratorStage<Dictionary<Biome, BiomeAffinity>> {
        public const string OUTPUT = "Biomes/Affinities";

        [Config]
        public CommonConfig commonConfig;

        [LaneConfig]
        public AllBiomeConfig<BiomeAffinity.Config> config;

        [Random(OUTPUT)]
        public RandomDirectory random;
        
        [Resource("Flags/Extended")]
        public TileData<ExtendedTileFlags> flags;
        
        [Resource("Heights/SettledHeightMap")]
        public TileData<InertFloat> heights;
        
        [Resource("TravelDistance")]
        public TileData<InertFloat> travelDistance;
        
        [Resource("CoastalProximity")]
        public TileData<InertFloat> coastalProximity;
        
        [Resource("Heights/LakeProximity")]
        public TileData<InertFloat> lakeProximity;
        
        [Resource("Rivers/Proximity")]
        public TileData<InertFloat> riverProximity;
        
        [Resource("PrunedRivers")]
        public TileData<RiverTile> rivers;
        
        [Resource("Heights/Roughness")]
        public TileData<HeightUtility.Roughness> roughness;

        public Dictionary<Biome, BiomeAffinity> Compute() {
            var result = new Dictionary<Biome, BiomeAffinity>();

            // The random sub-directory is keyed by the biome's enum name as a string; every biome
            // receives the same terrain map instances.
            foreach (var (biome, affinityConfig) in config.All())
                result[biome] = new BiomeAffinity(random.Sub(biome.ToString()), commonConfig, affinityConfig, flags, heights, travelDistance,
                    coastalProximity, lakeProximity, riverProximity, rivers, roughness);
            // Keys come only from All(), so the dictionary holds one entry for every biome All()
            // yields and no other.
            return result;
        }
    }
}
