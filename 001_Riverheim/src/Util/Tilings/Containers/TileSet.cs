/*
 * Holds a set of tile ids that are resolved through one tiling when enumerated. Of and All build
 * sets from given tiles or from every tile of a tiling. Duplicates are ignored, and Add and Remove
 * return whether the set changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Riverheim.Util.Tilings.Containers {
    public class TileSet {
        private readonly Tiling tiling;
        private readonly HashSet<int> impl;

        public TileSet(Tiling tiling) {
            this.tiling = tiling;
            impl = new();
        }

        public static TileSet Of(params Tile[] tiles) {
            if (tiles.Length == 0) throw new ArgumentException("no tiles provided");
            var set = new TileSet(tiles[0].Tiling);
            foreach (var t in tiles) set.Add(t);
            return set;
        }

        public static TileSet All(Tiling tiling) {
            var set = new TileSet(tiling);
            foreach (var t in tiling.Tiles) set.Add(t);
            return set;
        }

        public int Count => impl.Count;

        public bool Contains(Tile tile) => impl.Contains(tile.Id);

        public bool Add(Tile tile) => impl.Add(tile.Id);

        public bool Remove(Tile tile) => impl.Remove(tile.Id);

        /// <summary>
        /// Only ids are merged, so both sets must belong to the same tiling.
        /// </summary>
        public void UnionWith(TileSet other) => impl.UnionWith(other.impl);

        public IEnumerable<Tile> ConsistentOrdering() {
            // Performance critical - must be boxing free
            var arr = impl.ToArray();
            Array.Sort(arr);
            return arr.Select(tiling.GetTile);
        }

        public IEnumerable<Tile> Unordered() => impl.Select(tiling.GetTile);
    }
}
