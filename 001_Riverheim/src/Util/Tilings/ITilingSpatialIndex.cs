namespace Riverheim.Util.Tilings {
    /// <summary>
    /// Maps a position to the id of the tile that holds it, or Tiling.TILE_ID_INVALID.
    /// </summary>
    public interface ITilingSpatialIndex {
        int GetTileId(Rfloat2 pos);
    }
}
