/*
 * Computes, for each tile, a distance to the nearest river tile. River tiles seed the transform at
 * 0, and the other tiles start unset.
 */
using Riverheim.Pipeline;
using Riverheim.Util.Tilings;

namespace Riverheim.World.Rivers
{
    /// <summary>
    /// Applies a distance transform to rivers using RiverTiles.
    /// </summary>
    [Producer(OUTPUT)]
    [Fork("Region")]
    public class RiverProximityStage : IGeneratorStage<TileData<InertFloat>>
    {
        public const string OUTPUT = "Rivers/Proximity";

        [Resource("Regions/Tiling")] public Tiling tiling;
        [Resource(RiverPruneStage.OUTPUT)] public TileData<RiverTile> rivers;

        public TileData<InertFloat> Compute()
        {
            return TilingUtility.DistanceTransform(
                this.tiling,
                tile => rivers[tile].IsRiver() ? 0 : (double?)null,
                _ => true,
                (t1, t2) => Rfloat2.Distance(t1.Center, t2.Center)
            );
        }
    }
}
