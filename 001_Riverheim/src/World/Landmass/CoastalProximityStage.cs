/*
 * Computes each tile's distance to the coast as a distance transform seeded on coast tiles, which
 * start at half the tiling spacing rather than at zero.
 */
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Tilings;

namespace Riverheim.World.Landmass
{
    [Producer(OUTPUT), Fork("Region")]
    public class CoastalProximityStage : IGeneratorStage<TileData<InertFloat>>
    {
        public const string OUTPUT = "CoastalProximity";

        [Resource("Regions/Tiling")] public Tiling tiling;
        [Resource("Flags/Base")] public TileData<TileFlags> flags;

        public TileData<InertFloat> Compute()
        {
            return TilingUtility.DistanceTransform(tiling,
                tile => tile.Data(flags).IsCoast ? 0.5 * tiling.Spacing : (double?) null);
        }
    }
}
