/*
 * A last-in first-out stack of tiles that stores only ids and resolves them through the tiling
 * given at construction.
 */
using System;
using System.Collections.Generic;

namespace Riverheim.Util.Tilings.Containers {
    public class TileStack {
        private readonly Tiling tiling;
        private readonly Stack<int> impl;

        public TileStack(Tiling tiling) {
            this.tiling = tiling;
            impl = new();
        }

        public static TileStack Of(params Tile[] tiles) {
            if (tiles.Length == 0) throw new ArgumentException("no tiles provided");
            var stack = new TileStack(tiles[0].Tiling);
            // Tiles are pushed in argument order, so the last one given is the first popped.
            foreach (var t in tiles) stack.Push(t);
            return stack;
        }

        public int Count => impl.Count;

        public void Push(Tile tile) => impl.Push(tile.Id);

        public Tile Pop() => tiling.GetTile(impl.Pop());

        public Tile Peek() => tiling.GetTile(impl.Peek());
    }
}
