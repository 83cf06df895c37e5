/*
 * Picks coastal tiles where rivers reach the sea, and pairs each with the tile in its seaward
 * direction. Suitable coast tiles enter a min-heap keyed by a per-tile random value, so they are
 * popped in a random order that is reproducible per tile id. The target count is density times the
 * number of suitable coast tiles. Popped tiles are rejected if they have too few suitable land
 * neighbours or if their summed ocean directions are too short. Rejected tiles still leave the
 * heap, so the loop can run out of coast and logs an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Debug;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Primitives;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using Riverheim.World.Landmass;

namespace Riverheim.World.Rivers
{
    // A coastal tile where a river reaches the sea, and the ocean tile it flows into.
    public struct RiverOrigin
    {
        public int tileId;
        public int seawardTileId;
    }

    [Producer(OUTPUT)]
    [Fork("Region")]
    public class RiverOriginFinder : IGeneratorStage<List<RiverOrigin>>
    {
        [Serializable]
        public record Config
        {
            public double density;
            public double minCoastality;
            public int minLandNeighbors;
        }
        
        [Random(OUTPUT)] public RandomDirectory random;
        
        [LaneConfig]
        public Config config;
        
        [Resource("Regions/Tiling")]
        public Tiling tiling;
        
        [Resource("Flags/Base")]
        public TileData<TileFlags> flags;
        
        [Resource("Landmasses/Artifacts")]
        public TileData<LandmassArtifacts> artifacts;
        
        public const string OUTPUT = "Rivers/Origins";

        public List<RiverOrigin> Compute()
        {
            var origins = new List<RiverOrigin>();
            
            // A density of zero returns no origins without drawing any random values.
            if (config.density == 0.0) return origins;
            var coastalTileIndexer = random.Indexer("CoastalTileOrdering");
            
            var heap = new TileHeap(tiling, HeapType.Min);
            
            foreach (var tile in tiling.Tiles)
                if (RiverUtility.IsSuitableCoast(flags[tile], artifacts[tile]))
                    heap.AddOrUpdate(tile, coastalTileIndexer.Single(tile.Id).Value);
            
            // Rounds density times the number of suitable coast tiles. For example, 0.1 × 47 = 4.7
            // gives 5 rivers.
            var riverCount = Rmath.RoundToInt(config.density * heap.Count);
            
            while (origins.Count < riverCount)
            {
                if (heap.Count == 0)
                {
                    Logger.LogError(
                        $"Not enough coast to place {riverCount} river origins, " +
                        $"stopped abruptly at {origins.Count}!");
                    break;
                }

                var tile = heap.Pop();
                
                int mapLandNeighbors = tile.GetNeighbors().Count(
                    neighbor => RiverUtility.IsSuitableLand(
                        flags[neighbor], artifacts[neighbor]));
                if (mapLandNeighbors < config.minLandNeighbors) continue;

                // Unit vectors to the ocean neighbours are summed. Two of them 60° apart give a
                // length of about 1.73, while opposite ones cancel toward 0. The length therefore
                // measures how clearly the tile faces one stretch of sea.
                var seawardVectorSum = Rfloat2.Zero;
                foreach (var neighbor in tile.GetNeighbors())
                {
                    if (!neighbor.Data(flags).IsOcean) continue;
                    seawardVectorSum += (neighbor.Center - tile.Center).Normalized;
                }

                if (seawardVectorSum.Length < config.minCoastality) continue;

                // The seaward tile is whichever neighbour GetNeighbor returns for the summed
                // direction.
                origins.Add(new RiverOrigin
                {
                    tileId = tile.Id,
                    seawardTileId = TilingUtility.GetNeighbor(
                        tile, new Direction(seawardVectorSum)).Id
                });
            }

            return origins;
        }
    }
}
