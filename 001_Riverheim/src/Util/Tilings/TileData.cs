/*
 * Per-tile data stored in an array indexed by tile id, in a read-only form and a mutable form.
 * Converting a MutableTileData to a TileData wraps the same array without copying, so later writes
 * through the mutable one stay visible in the read-only view. Copy and Transform always build a
 * new array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Riverheim.Util.Tilings {
    /// Associates each tile with a piece of data of a given type.
    /// Any number of data fields may be associated with one tiling.
    public class TileData<T> {
        private readonly T[] storage;

        internal TileData(T[] storage) {
            this.storage = storage;
        }

        public T this[Tile tile] => storage[tile.Id];

        /// <summary>
        /// Indexes by a raw id rather than a tile, so the id must be in range for the tiling.
        /// </summary>
        public T GetByVertexId(int id) => storage[id];

        public MutableTileData<T> Copy()
            => new MutableTileData<T>(storage);

        public MutableTileData<V> Transform<V>(Func<T, V> transform)
            => new MutableTileData<V>(storage.Select(transform));
    }

    /// Associates each tile with a piece of data of a given type.
    /// Any number of data fields may be associated with one tiling.
    public class MutableTileData<T> {
        private readonly T[] storage;

        internal MutableTileData(IEnumerable<T> data) {
            // ToArray gives this instance its own array, which is what keeps a Copy independent of
            // its source.
            this.storage = data.ToArray();
        }

        internal MutableTileData(Tiling tiling) {
            // Every slot starts at default(T).
            this.storage = new T[tiling.Count];
        }

        internal MutableTileData(Tiling tiling, Func<Tile, T> init) : this(tiling) {
            foreach (var tile in tiling.Tiles)
                this.storage[tile.Id] = init(tile);
        }
        internal MutableTileData(Tiling tiling, T init) : this(tiling) {
            foreach (var tile in tiling.Tiles)
                this.storage[tile.Id] = init;
        }

        public static implicit operator TileData<T>(MutableTileData<T> mutableTileData)
            => new TileData<T>(mutableTileData.storage);

        public ref T this[Tile tile] => ref storage[tile.Id];

        public MutableTileData<T> Copy()
            => new MutableTileData<T>(storage);

        public MutableTileData<V> Transform<V>(Func<T, V> transform)
            => new MutableTileData<V>(storage.Select(transform));
    }
}
