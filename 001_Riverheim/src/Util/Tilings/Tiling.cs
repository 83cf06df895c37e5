/*
 * A fixed set of tiles, each with a center, an area, an adjacency list and a hop count to the
 * outer boundary, plus a spatial index that maps positions to tiles. Tiles are plain indices into
 * the info array, handed out as Tile handles, and data fields are arrays of the same length.
 * CreateSubTiling keeps the tiles that pass a predicate, renumbers them densely, and rebuilds
 * their adjacency and boundary distances. A subtiling shares the spatial index, whose ids come
 * from the root tiling, so a mapping array translates them into this tiling's ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Riverheim.Util.Tilings {

    public class Tiling {
        public const int TILE_ID_INVALID = -1;
        public const string RESOURCE = "Regions/Tiling";

        private readonly TileInfo[] tileInfos;
        private readonly ITilingSpatialIndex spatialIndex;
        /// <summary>
        /// Null for a root tiling. Otherwise it is indexed by root tile id and holds this tiling's
        /// id, or -1 for a tile that was left out.
        /// </summary>
        private readonly int[] subTilingMapping;

        public Tiling(double spacing, IEnumerable<TileInfo> tileInfos, ITilingSpatialIndex spatialIndex, int[] subTilingMapping = null) {
            Spacing = spacing;
            this.tileInfos = tileInfos.ToArray();
            this.spatialIndex = spatialIndex;
            this.subTilingMapping = subTilingMapping;
            // Computed once, since the tile infos never change after construction.
            this.TotalArea = ComputeTotalArea();
        }

        public int Count => tileInfos.Length;
        public double TotalArea { get; }

        /// Characteristic spacing of the dual tiling.
        public double Spacing { get; }

        public Tile GetTile(int id) => new Tile(id, this);

        public Tile? GetTile(Rfloat2 pos) {
            var tileId = spatialIndex.GetTileId(pos);
            if (tileId == TILE_ID_INVALID)
                return null;

            if (!IsSubTiling) {
                // Rejects an id from the index that lies beyond this tiling's tiles.
                if (tileId >= Count) return null;
                return new Tile(tileId, this);
            }

            // The spatial index is shared with the root tiling, so its ids have to be translated.
            var mappedTileId = subTilingMapping[tileId];
            if (mappedTileId == TILE_ID_INVALID) return null;
            return new Tile(mappedTileId, this);
        }

        public IEnumerable<Tile> Tiles {
            get {
                for (var i = 0; i < Count; i++) {
                    yield return new Tile(i, this);
                }
            }
        }

        public Rfloat2 GetCenter(int tileId) => tileInfos[tileId].center;

        public double GetArea(int tileId) => tileInfos[tileId].area;
        
        public int GetHopsToBounds(int tileId) => tileInfos[tileId].hopsToBounds;

        public IEnumerable<Tile> GetNeighbors(int tileId) {
            foreach (var adjacentId in tileInfos[tileId].adjacency)
                yield return new Tile(adjacentId, this);
        }

        /// <summary>
        /// Yields the tiles one to hops steps away, nearest layers first, and never the start tile.
        /// The loop runs hops + 1 times: the first pass handles the start tile, and each later pass
        /// yields the previous layer while collecting the next. hops 1 yields the direct
        /// neighbours, and hops 0 yields nothing.
        /// </summary>
        public IEnumerable<Tile> GetNeighbors(int tileId, int hops, Predicate<Tile> predicate = null) {
            // Marks the start tile as visited so that paths leading back to it do not yield it.
            var visited = new HashSet<int> { tileId };
            var curr = new List<int>();
            var next = new List<int> { tileId };

            /// Breadth-first visitation. Visit the starting tile and its neighbors within the given hop distance bound.
            while (hops-- >= 0 && next.Count > 0) {
                /// Swap `curr` and `next`.
                (next, curr) = (curr, next);
                // After the swap, next holds the old curr list, which is cleared so it can be
                // reused.
                next.Clear();

                /// Visit
                foreach (var currIndex in curr) {
                    if (currIndex != tileId)
                        yield return new Tile(currIndex, this);
                    
                    var adjacency = tileInfos[currIndex].adjacency;
                    for (int i = 0; i < adjacency.Length; i++) {
                        // Tiles the predicate rejects are not marked visited and the search does
                        // not go on through them, so the predicate also blocks paths. The start
                        // tile itself is never tested.
                        var neighborId = adjacency[i];
                        
                        /// Filter tiles that satisfy the test.
                        if (predicate != null && !predicate(new Tile(neighborId, this)))
                            continue;
                        
                        /// If a tile hasn't yet been visited, add it to the next search list.
                        if (visited.Add(neighborId))
                            next.Add(neighborId);
                    }
                }
            }
        }

        private double ComputeTotalArea() {
            double sum = 0;
            foreach (var i in this.tileInfos) sum += i.area;
            return sum;
        }

        /// Create a new data bank for data associated with individual tiles.
        /// Has no default value.
        public MutableTileData<T> CreateData<T>() => new MutableTileData<T>(this);

        /// Create a new data bank for data associated with individual tiles.
        /// Default value is just copied over for tile data.
        public MutableTileData<T> CreateData<T>(T init) => new MutableTileData<T>(this, init);

        /// Create a new data bank for data associated with individual tiles.
        /// Default value is computed for each tile.
        public MutableTileData<T> CreateData<T>(Func<Tile, T> init) => new MutableTileData<T>(this, init);

        /// Check if this tiling is a subtiling of another tiling.
        private bool IsSubTiling => !(subTilingMapping is null);

        /// Create a sub-tiling, a subset of tiles whose dual forms a Voronoi cell according
        /// to the given predicate.
        public Tiling CreateSubTiling(Predicate<Tile> predicate, out SubtilingMapping mapping) {
            /// Compute the tile indices of the new subtile adjacency list.
            var assignments = new List<int>();
            var reverseAssignments = new Dictionary<int, int>();
            // Kept tiles are numbered in ascending order of their old id.
            foreach (var tile in Tiles) {
                if (predicate(tile)) {
                    reverseAssignments[tile.Id] = assignments.Count;
                    assignments.Add(tile.Id);
                }
            }
            
            /// Compute the tile mapping from the original or the currently sub-tiled tiling
            /// to the proposed subtiling.
            var subTilingMapping = new int[this.IsSubTiling ? this.subTilingMapping.Length : Count];
            // Builds on any existing mapping, so the new array still maps root ids. For example, a
            // root of five tiles cut down to ids 1 and 3 maps to [-1, 0, -1, 1, -1], and cutting
            // that down to its tile 1 (root tile 3) maps to [-1, -1, -1, 0, -1].
            for (int i = 0; i < subTilingMapping.Length; i++) {
                var sourceTileId = IsSubTiling ? this.subTilingMapping[i] : i;
                subTilingMapping[i] = reverseAssignments.GetValueOrDefault(sourceTileId, TILE_ID_INVALID);
            }

            /// Allocate a BFS queue and an array that holds hops to bounds from each newly created tile
            var queue = new Queue<int>();
            var newTileInfos = new TileInfo[assignments.Count];

            /// Assign
            for (int i = 0; i < assignments.Count; i++) {
                var assignment = assignments[i];
                var newAdjacencyList = new List<int>();

                /// Set this to true if the tile turns out be at the subtiling boundary
                var isOnSubtilingBoundary = tileInfos[assignment].hopsToBounds == 0;
                // A tile is on the new boundary if it was on the old boundary or if any of its
                // neighbours is dropped.
                foreach (var neighborIndex in tileInfos[assignment].adjacency) {
                    /// Exclude tiles outside the subtiling.
                    if (reverseAssignments.TryGetValue(neighborIndex, out var newNeighborIndex))
                        newAdjacencyList.Add(newNeighborIndex);
                    else
                        isOnSubtilingBoundary = true;
                }

                /// Copy over data to a new tile info.
                newTileInfos[i].center = tileInfos[assignment].center;
                newTileInfos[i].area = tileInfos[assignment].area;
                newTileInfos[i].adjacency = newAdjacencyList.ToArray();
                // Interior tiles start at int.MaxValue so the first distance found replaces it; a
                // tile that no boundary tile can reach keeps that value.
                newTileInfos[i].hopsToBounds = isOnSubtilingBoundary ? 0 : int.MaxValue;

                /// Add this tile to the BFS queue.
                if (isOnSubtilingBoundary)
                    queue.Enqueue(i);
            }
            
            /// Conduct BFS from the boundary tiles to compute the hops to bounds.
            while (queue.Count > 0) {
                var currTileId = queue.Dequeue();
                // A dequeued tile always holds a finite distance, because only tiles whose
                // distance was just set are queued, so adding one cannot overflow.
                var nextHopsToBounds = newTileInfos[currTileId].hopsToBounds + 1;

                foreach (var neighborId in newTileInfos[currTileId].adjacency) {
                    // Breadth-first order from all boundary tiles at once gives each tile its
                    // fewest hops to any boundary tile.
                    if (newTileInfos[neighborId].hopsToBounds > nextHopsToBounds) {
                        newTileInfos[neighborId].hopsToBounds = nextHopsToBounds;
                        queue.Enqueue(neighborId);
                    }
                }
            }

            /// Build a tiling and store the subtiling mapping.
            var subTiling = new Tiling(this.Spacing, newTileInfos, this.spatialIndex, subTilingMapping);
            // childToParent holds ids in this tiling, so the mapping relates this tiling, not the
            // root, to the subtiling.
            mapping = new SubtilingMapping(this, subTiling, assignments.ToArray(), reverseAssignments);
            return subTiling;
        }

        /// <summary>
        /// Adjacency lists hold tile ids in the same tiling, and hopsToBounds is 0 for tiles on the
        /// boundary.
        /// </summary>
        public struct TileInfo {
            public InertFloat2 center;
            public InertFloat area;
            public int[] adjacency;
            public int hopsToBounds;
        }
    }
}
