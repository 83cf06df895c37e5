/*
 * Returns tiles in a randomized order weighted by loss. Each tile is stored in a max heap under a
 * priority from Distribution.Gumbel, computed from a value the indexer gives for the tile's id,
 * the negated loss and the temperature. Pop returns the tile with the highest priority.
 */
using Riverheim.Util.Random;
using Riverheim.Util.Random.Primitives;

namespace Riverheim.Util.Tilings.Containers {
    public class RandomTileHeap {
        private readonly TileHeap heap;
        private readonly RandomIndexer indexer;
        private readonly double temperature;

        public RandomTileHeap(Tiling tiling, RandomIndexer indexer, double temperature = 1) {
            heap = new(tiling, HeapType.Max);
            this.indexer = indexer;
            this.temperature = temperature;
        }

        public int Count => heap.Count;

        public void AddOrUpdate(Tile tile, double loss) => heap.AddOrUpdate(
            tile,
            Distribution.Gumbel(indexer.Single(tile.Id), -loss, temperature)
        );

        public Tile Pop() => heap.Pop();
    }
}
