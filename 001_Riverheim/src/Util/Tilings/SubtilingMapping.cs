using System.Collections.Generic;

namespace Riverheim.Util.Tilings {
    /// <summary>
    /// Translates tiles between a tiling and a subtiling cut from it. childToParent is indexed by
    /// child id, and parentToChild holds only the parent ids that passed the subtiling's predicate.
    /// Parent ids belong to the tiling the subtiling was cut from, which need not be the root
    /// tiling.
    /// </summary>
    public class SubtilingMapping {
        private readonly Tiling parent;
        private readonly Tiling child;
        private readonly int[] childToParent;
        private readonly Dictionary<int, int> parentToChild;

        public SubtilingMapping(Tiling parent, Tiling child, int[] childToParent, Dictionary<int, int> parentToChild) {
            this.parent = parent;
            this.child = child;
            this.childToParent = childToParent;
            this.parentToChild = parentToChild;
        }

        /// <summary>
        /// Indexes the array directly by the child tile's id, so the tile must belong to child.
        /// </summary>
        public Tile GetParentTile(Tile childTile) => parent.GetTile(childToParent[childTile.Id]);

        /// May return `null` if no corresponding child tile exists.
        public Tile? GetChildTile(Tile parentTile)
            => parentToChild.TryGetValue(parentTile.Id, out var childId)
                ? child.GetTile(childId)
                : (Tile?)null;
    }
}
