/*
 * Joins the per-region height maps into one map over the main tiling. It hands each region's
 * tiling and mapping to RegionStage.JoinRegionData along with the heights.
 */
using Riverheim.Pipeline;
using Riverheim.Util.Tilings;

namespace Riverheim.World.Height;

[Producer(OUTPUT)]
public class HeightJoinStage : IGeneratorStage<TileData<InertFloat>>
{
	public const string OUTPUT = "Heights/JoinedHeights";

	[Resource("MainTiling")] public Tiling tiling;
	[Resource("Regions/Tiling")] public Tiling[] regionTilings;
	[Resource("Regions/Mapping")] public SubtilingMapping[] regionMappings;
	/// <summary>
	/// The input is the post-processed biome height map, not the DifferentialHeightStage output
	/// directly.
	/// </summary>
	[Resource("Biomes/PostprocessedHeightMap")] public TileData<InertFloat>[] heights;

	public TileData<InertFloat> Compute() =>
		RegionStage.JoinRegionData(tiling, regionTilings, regionMappings, heights);
}
