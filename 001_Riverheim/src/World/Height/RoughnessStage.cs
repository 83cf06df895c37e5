/*
 * Computes roughness for every tile from the settled heightmap, so it reflects erosion, mountain
 * culling, polar trenches and the sunk rim rather than the shaped heights.
 */
using Riverheim.Pipeline;
using Riverheim.Util.Tilings;

namespace Riverheim.World.Height;

[Producer(OUTPUT)]
[Fork(Pipelines.REGION)]
public class RoughnessStage: IGeneratorStage<TileData<HeightUtility.Roughness>> {
  public const string OUTPUT = "Heights/Roughness";

  [Resource(Tiling.RESOURCE)]
  public Tiling tiling;

  [Resource(HeightSettlementStage.OUTPUT)]
  public TileData<InertFloat> heights;

  public TileData<HeightUtility.Roughness> Compute () {
    return tiling.CreateData(tile => HeightUtility.ComputeRoughness(tile, heights));
  }
}
