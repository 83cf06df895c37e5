/*
 * Flags a tile as a basin when it is in the basin set, and as a fault when it is land with a land
 * neighbour in a different merged partition. A tile is an artifact if either flag holds.
 */
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World.Landmass
{
    public struct LandmassArtifacts
    {
        public bool isBasin;
        /// <summary>
        /// RiverUtility uses this flag to keep rivers off partition borders.
        /// </summary>
        public bool isFault;
        public bool IsArtifact => this.isBasin || this.isFault;
    }

    [Producer(OUTPUT), Fork("Region")]
    public class LandmassArtifactsCalculator : IGeneratorStage<TileData<LandmassArtifacts>>
    {
        public const string OUTPUT = "Landmasses/Artifacts";

        [Resource("Regions/Tiling")] public Tiling tiling;
        [Resource("Landmasses/Basins")] public TileSet basins;
        [Resource("Flags/Base")] public TileData<TileFlags> flags;
        [Resource("Landmasses/MergedPartitions")] public TileData<int> landmassPartitions;

        public TileData<LandmassArtifacts> Compute()
        {
            return tiling.CreateData(tile => new LandmassArtifacts
            {
                isBasin = basins.Contains(tile),
                isFault = tile.GetNeighbors().Any(neighbor =>
                {
                    var tilePartition = landmassPartitions[tile];
                    var neighborPartition = landmassPartitions[neighbor];
                    // Water tiles, and land tiles next to water only, are never faults, so
                    // coastlines do not count as partition borders.
                    if (flags[tile].IsLand)
                    {
                        if (flags[neighbor].IsLand)
                        {
                            return tilePartition != neighborPartition;
                        }
                    }

                    return false;
                })
            });
        }
    }
}
