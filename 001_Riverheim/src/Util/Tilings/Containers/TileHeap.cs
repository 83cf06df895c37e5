/*
 * Stores tiles in an IntHeap by id and turns ids back into tiles through the tiling passed at
 * construction, so every tile given to one heap must belong to that tiling. HeapType selects min
 * or max order. InitMin and InitMax create a heap already holding one tile and take the tiling
 * from that tile.
 */
namespace Riverheim.Util.Tilings.Containers {
    public class TileHeap {
        private readonly Tiling tiling;
        private readonly IntHeap impl;

        public TileHeap(Tiling tiling, HeapType type) {
            this.tiling = tiling;
            impl = new(type);
        }

        public static TileHeap InitMin(Tile init, double weight) {
            var heap = new TileHeap(init.Tiling, HeapType.Min);
            heap.AddOrUpdate(init, weight);
            return heap;
        }

        public static TileHeap InitMax(Tile init, double weight) {
            var heap = new TileHeap(init.Tiling, HeapType.Max);
            heap.AddOrUpdate(init, weight);
            return heap;
        }

        public int Count => impl.Count;

        public bool Contains(Tile tile) => impl.Contains(tile.Id);
        public bool Contains(Tile tile, out double weight) => impl.Contains(tile.Id, out weight);

        public bool AddOrUpdate(Tile tile, double weight) => impl.AddOrUpdate(tile.Id, weight);

        public bool Remove(Tile tile) => impl.Remove(tile.Id);

        public Tile Peek() => tiling.GetTile(impl.Peek());
        public Tile Peek(out double weight) => tiling.GetTile(impl.Peek(out weight));

        public Tile Pop() => tiling.GetTile(impl.Pop());
        public Tile Pop(out double weight) => tiling.GetTile(impl.Pop(out weight));
    }
}
