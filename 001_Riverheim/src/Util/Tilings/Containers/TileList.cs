/*
 * Keeps an ordered list of tile ids and resolves each id to a tile through the owning tiling
 * whenever one is read, so tiles from another tiling must not be added. Lists can be built empty,
 * copied or from given tiles, and the ordering operations act on the ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Riverheim.Util.Tilings.Containers {
    public class TileList : IEnumerable<Tile> {
        private readonly Tiling tiling;
        private readonly List<int> impl;

        public TileList(Tiling tiling) {
            this.tiling = tiling;
            impl = new();
        }

        public TileList(TileList other) {
            this.tiling = other.tiling;
            // Copies the id list so later changes to either list do not affect the other; the
            // tiling is shared.
            this.impl = new(other.impl);
        }

        public static TileList Of(params Tile[] tiles) {
            // At least one tile is needed because the tiling is taken from the first one.
            if (tiles.Length == 0) throw new ArgumentException("no tiles provided");
            var list = new TileList(tiles[0].Tiling);
            foreach (var t in tiles) list.Add(t);
            return list;
        }

        public int Count => impl.Count;

        public void Add(Tile tile) => impl.Add(tile.Id);

        /// <summary>
        /// Removes only the first matching id and does nothing if the id is absent.
        /// </summary>
        public void Remove(Tile tile) => impl.Remove(tile.Id);

        public Tile? Find(Predicate<Tile> predicate) {
            var index = impl.FindIndex(id => predicate(tiling.GetTile(id)));
            // Returns null when no tile matches.
            return index < 0 ? null : this[index];
        }

        public void Sort(Comparison<Tile> comparison) => impl.Sort((a, b) => comparison(tiling.GetTile(a), tiling.GetTile(b)));

        /// <summary>
        /// Reverses this list in place, whereas Reversed leaves this list unchanged and returns a
        /// reversed copy.
        /// </summary>
        public void Reverse() => impl.Reverse();

        public TileList Reversed() {
            var list = new TileList(this);
            list.impl.Reverse();
            return list;
        }

        public Tile this[int index] {
            get => tiling.GetTile(impl[index]);
            set => impl[index] = value.Id;
        }

        /// <summary>
        /// Ids are resolved to tiles one at a time as enumeration proceeds.
        /// </summary>
        public IEnumerator<Tile> GetEnumerator() => impl.Select(id => tiling.GetTile(id)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
