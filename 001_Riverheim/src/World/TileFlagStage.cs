/*
 * Derives per-tile flags for one region's tiling. Land means a landmass id other than -1, centre
 * means the tile containing the world origin, and coast means the land/ocean status differs from
 * that of any neighbour.
 */
using Riverheim.Pipeline;
using Riverheim.Util.Random;
using Riverheim.Util.Tilings;

namespace Riverheim.World {
public readonly struct TileFlags {
	public bool IsCenter { get; }
	public bool IsLand { get; }
	public bool IsOcean => !IsLand;
	public bool IsCoast { get; }

	public TileFlags(bool isLand, bool isCenter, bool isCoast) {
		IsLand = isLand;
		IsCenter = isCenter;
		IsCoast = isCoast;
	}
}

[Producer(OUTPUT)]
[Fork("Region")]
public class TileFlagStage : IGeneratorStage<TileData<TileFlags>> {
	public const string OUTPUT = "Flags/Base";

	[Resource("Regions/Tiling")]
	public Tiling tiling = null!;
	[Resource("LandmassIds")]
	public TileData<int> landmassIds = null!;

	public TileData<TileFlags> Compute() {
		return tiling.CreateData(tile => {
			bool isLand = IsLandTile(tile);
			int tileId = tile.Id;

			// This is null when the origin lies outside this tiling, and then no tile is flagged
			// as centre.
			int? centerTileId = tiling.GetTile(Rfloat2.Zero)?.Id;
			
			return new TileFlags(isLand, tileId == centerTileId, IsCoastalTile(tile));
		});
	}

	private bool IsLandTile(Tile tile) {
		return tile.Data(landmassIds) != -1;
	}

	private bool IsCoastalTile(Tile tile) {
		foreach (Tile neighbor in tile.GetNeighbors()) {
			// Both sides of a shoreline count, so ocean tiles next to land are coastal too.
			if (IsLandTile(tile) != IsLandTile(neighbor)) {
				return true;
			}
		}

		return false;
	}
}

}
