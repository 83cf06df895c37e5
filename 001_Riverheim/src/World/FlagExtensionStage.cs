/*
 * Derives per-tile flags for one Region lane in which lakes count as water. A tile is land only if
 * the base flags call it land and it is not in the lake set. It is a coast if any neighbour
 * differs from it in that land test, and a lake coast if the tile or one such differing neighbour
 * is a lake.
 */
using Riverheim.Pipeline;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using Riverheim.World.Height;

namespace Riverheim.World {
// TileFlags with the lakes: water is ocean or lake, and coasts run along both.
public readonly struct ExtendedTileFlags {
	public bool IsLand { get; }
	public bool IsWater => !IsLand;
	public bool IsOcean { get; }
	public bool IsCoast { get; }
	public bool IsLakeCoast { get; }

	public ExtendedTileFlags(bool isLand, bool isOcean, bool isCoast, bool isLakeCoast) {
		IsLand = isLand;
		IsOcean = isOcean;
		IsCoast = isCoast;
		IsLakeCoast = isLakeCoast;
	}
}

[Producer(OUTPUT)]
[Fork("Region")]
public class FlagExtensionStage : IGeneratorStage<TileData<ExtendedTileFlags>> {
	public const string OUTPUT = "Flags/Extended";

	[Resource("Regions/Tiling")]
	public Tiling tiling = null!;
	[Resource(TileFlagStage.OUTPUT)]
	public TileData<TileFlags> flags = null!;
	[Resource(LakeStage.OUTPUT)]
	public TileSet lakes = null!;

	public TileData<ExtendedTileFlags> Compute() {
		return tiling.CreateData(tile => {
			bool isCoast = false;
			bool isLakeCoast = false;
			foreach (Tile neighbor in tile.GetNeighbors()) {
				// Only land/water borders count; neighbours on the same side are skipped.
				if (IsLandTile(tile) == IsLandTile(neighbor)) continue;

				isCoast = true;
				// Checking both sides marks the land tile and the lake tile of a lake shore alike.
				isLakeCoast |= lakes.Contains(tile) || lakes.Contains(neighbor);
			}

			// IsOcean comes straight from the base flags, so a lake tile is water but not ocean.
			return new ExtendedTileFlags(IsLandTile(tile), tile.Data(flags).IsOcean, isCoast, isLakeCoast);
		});
	}

	private bool IsLandTile(Tile tile) {
		return tile.Data(flags).IsLand && !lakes.Contains(tile);
	}
}

}
