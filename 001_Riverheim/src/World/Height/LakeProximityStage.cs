/*
 * Gives land tiles their distance to the nearest lake coast, using a distance transform restricted
 * by the land predicate. Lake-coast tiles are seeded at half a tile spacing instead of zero.
 */
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Tilings;

namespace Riverheim.World.Height;

[Producer(OUTPUT)]
[Fork(Pipelines.REGION)]
public class LakeProximityStage: IGeneratorStage<TileData<InertFloat>> {
  public const string OUTPUT = "Heights/LakeProximity";

  [Resource(Tiling.RESOURCE)]
  public Tiling tiling;

  [Resource(FlagExtensionStage.OUTPUT)]
  public TileData<ExtendedTileFlags> flags;

  public TileData<InertFloat> Compute () {
    return TilingUtility.DistanceTransform(tiling,
        tile => tile.Data(flags).IsLakeCoast ? 0.5d * tiling.Spacing : (double?) null,
        tile => tile.Data(flags).IsLand
    );
  }
} // LakeProximityStage
