/*
 * Splits land into partitions by distance to the coast. Inland tiles at least as far from the
 * coast as every land neighbour become seeds. A max-heap flood then grows from the seeds over
 * land, always expanding from the queued tile farthest from the coast. Each seed's index in the
 * maxima list is its partition id, and tiles that are never reached keep -1.
 */
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World.Landmass
{
    /// <summary>
    /// Identifies the local maxima of the coastal proximity and grows a landmass partition
    /// from each of them by a watershed over the land tiles.
    /// </summary>
    [Producer(MAXIMA, OUTPUT), Fork("Region")]
    public class LandmassPartitioner : IGeneratorStage<(TileList, TileData<int>)>
    {
        private const int OCEAN = -1;
        public const string MAXIMA = "Landmasses/Distances/LocalMaxima";
        public const string OUTPUT = "Landmasses/Partitions";

        [Resource("Regions/Tiling")] public Tiling tiling;
        [Resource("Flags/Base")] public TileData<TileFlags> flags;
        [Resource(CoastalProximityStage.OUTPUT)] public TileData<InertFloat> coastalProximity;

        public (TileList, TileData<int>) Compute()
        {
            var localMaxima = GetLocalMaxima();
            var partitions = GetPartitionsByWatershed(localMaxima);
            return (localMaxima, partitions);
        }

        private TileData<int> GetPartitionsByWatershed(TileList localMaxima)
        {
            // OCEAN marks unclaimed tiles.
            var partitions = tiling.CreateData(OCEAN);
            var queue = new TileHeap(tiling, HeapType.Max);
            for (var i = 0; i < localMaxima.Count; i++)
            {
                var tile = localMaxima[i];
                partitions[tile] = i;
                queue.AddOrUpdate(tile, coastalProximity[tile]);
            }

            while (queue.Count > 0)
            {
                var tile = queue.Pop();
                foreach (var neighbor in tile.GetNeighbors())
                {
                    // A tile is claimed once, by whichever partition first pops a tile next to it;
                    // claimed or already queued tiles are skipped.
                    if (!neighbor.Data(flags).IsLand
                        || neighbor.Data(partitions) != OCEAN
                        || queue.Contains(neighbor)) continue;

                    partitions[neighbor] = partitions[tile];
                    queue.AddOrUpdate(neighbor, coastalProximity[neighbor]);
                }
            }

            return partitions;
        }

        private TileList GetLocalMaxima()
        {
            var localMaxima = new TileList(tiling);
            foreach (var tile in tiling.Tiles)
            {
                var flags = tile.Data(this.flags);
                if (!flags.IsLand || flags.IsCoast) continue;

                var distance = tile.Data(coastalProximity);
                // Ties do not disqualify a tile, so a plateau of equal distances yields several
                // adjacent maxima, each seeding its own partition.
                if (tile.GetNeighbors().Any(neighbor
                    => neighbor.Data(this.flags).IsLand && distance < neighbor.Data(coastalProximity))) continue;

                localMaxima.Add(tile);
            }

            return localMaxima;
        }
    }
}
