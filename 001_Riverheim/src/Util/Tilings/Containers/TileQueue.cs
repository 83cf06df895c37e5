/*
 * A first-in first-out queue of tiles that stores only ids and resolves them through the tiling
 * given at construction.
 */
using System;
using System.Collections.Generic;

namespace Riverheim.Util.Tilings.Containers {
    public class TileQueue {
        private readonly Tiling tiling;
        private readonly Queue<int> impl;

        public TileQueue(Tiling tiling) {
            this.tiling = tiling;
            impl = new();
        }

        public static TileQueue Of(params Tile[] tiles) {
            // At least one tile is needed because the tiling is taken from the first one.
            if (tiles.Length == 0) throw new ArgumentException("no tiles provided");
            var queue = new TileQueue(tiles[0].Tiling);
            foreach (var t in tiles) queue.Enqueue(t);
            return queue;
        }

        public int Count => impl.Count;

        public void Enqueue(Tile tile) => impl.Enqueue(tile.Id);

        public Tile Dequeue() => tiling.GetTile(impl.Dequeue());
    }
}
