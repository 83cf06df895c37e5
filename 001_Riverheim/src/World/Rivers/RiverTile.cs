using System.Collections.Generic;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World.Rivers
{
    public class RiverTile
    {
        public int riverId;
        public int outletId;
        public List<int> inletIds;
        public bool isRiverMouth;
    }

    public static class RiverTileUtility
    {
        /// <returns>
        /// Returns true if this river is not null. Null RiverTiles represent tiles
        /// without rivers.
        /// </returns>
        public static bool IsRiver(this RiverTile tile)
        {
            return tile != null;
        }

        /// <returns>
        /// Returns true if this river tile is a river mouth.
        /// </returns>
        public static bool IsRiverMouth(this RiverTile tile)
        {
            return tile != null && tile.isRiverMouth;
        }

        /// <returns>
        /// Returns true if this river tile has exactly two inlets, ie. it represents a fork.
        /// </returns>
        public static bool IsRiverFork(this RiverTile tile)
        {
            return tile?.inletIds?.Count == 2;
        }

        /// <returns>
        /// Returns true if this river tile has no inlets, ie. it represents a termination.
        /// </returns>
        public static bool IsRiverTermination(this RiverTile tile)
        {
            return tile?.inletIds?.Count == 0;
        }

        public static bool IsOutletOf(this RiverTile tile, Tile other)
        {
            return tile != null && tile.outletId == other.Id;
        }
    }
}
