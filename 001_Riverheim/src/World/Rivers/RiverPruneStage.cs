/*
 * Builds the pruned river tile data. For each origin, MakePrunedRiver walks upstream breadth-first
 * over flood-fill inlets and keeps tiles that pass the Strahler and width thresholds and whose
 * inlets are not too narrow next to their widest sibling. Each kept tile is linked into its
 * outlet's inlet list. When the origin itself survives, it is flagged as a mouth and MarkRiverIds
 * numbers the river chains depth-first. Tiles never written stay null, which the RiverTile helpers
 * read as no river.
 */
using System;
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World.Rivers
{
    /// <summary>
    /// Removes rivers that do not meet a threshold, or that are overly brittle.
    ///
    /// Fill depression causes braided rivers to form. Braided rivers are problematic
    /// because the abundance of water causes erosion to take the most direct route
    /// to the ocean by removing all obstacles in its way.
    ///
    /// In addition to curbing a graphical inconsistency,
    /// pruning algorithm also increases performance by reducing the number of entities that need
    /// to handled.
    /// </summary>
    [Producer(OUTPUT)]
    [Fork("Region")]
    public class RiverPruneStage : IGeneratorStage<TileData<RiverTile>>
    {
        public const string OUTPUT = "PrunedRivers";

        [LaneConfig] public Config config;

        [Resource("Regions/Tiling")] public Tiling tiling;
        [Resource("Rivers/Origins")] public System.Collections.Generic.List<RiverOrigin> origins;
        [Resource("Rivers/FloodFill")] public TileData<RiverFillTile> riverFill;
        [Resource("RiverTileMetrics")] public TileData<RiverBasinTile> basins;

        public TileData<RiverTile> Compute()
        {
            var result = this.tiling.CreateData<RiverTile>();

            // Returns the freshly created data without adding any river.
            if (this.config.pruneAll)
            {
                return result;
            }

            // Shared across all origins, so river IDs are distinct and count up from 0.
            int maxRiverId = 0;

            foreach (var origin in this.origins)
            {
                var start = this.tiling.GetTile(origin.tileId);
                if (this.MakePrunedRiver(result, start))
                {
                    start.Data(result).isRiverMouth = true;
                    this.MarkRiverIds(result, start, ref maxRiverId);
                }
            }

            return result;
        }

        [Serializable]
        public record Config
        {
            public bool pruneAll;
            public int minStrahler;
            public double minWidth;
            public double maxWidthDiff;
        }

        private bool MakePrunedRiver(MutableTileData<RiverTile> result, Tile start)
        {
            var frontier = TileQueue.Of(start);

            while (frontier.Count > 0)
            {
                var current = frontier.Dequeue();
                // A skipped tile is never written, so none of its upstream inlets is enqueued
                // through it either.
                if (current.Data(this.basins).strahlerNumber < this.config.minStrahler)
                {
                    continue;
                }

                if (current.Data(this.basins).width < this.config.minWidth)
                {
                    continue;
                }

                var outletId = current.Data(this.riverFill).outlet.Id;

                current.Data(result) = new RiverTile()
                {
                    outletId = outletId,
                    inletIds = new System.Collections.Generic.List<int>()
                };
                // The null-conditional covers an outlet that is not a kept river tile, such as the
                // start tile's outlet, which is not walked; in that case no link is made.
                this.tiling.GetTile(outletId).Data(result)?.inletIds.Add(current.Id);

                var inlets = current.Data(this.riverFill).inlets;

                if (inlets.Count == 0)
                {
                    continue;
                }

                // The maximum is taken over all flood-fill inlets, including any that are later
                // rejected.
                var maxWidth = current.Data(this.riverFill).inlets
                    .Max(inlet => (double)inlet.Data(this.basins).width);

                foreach (var inlet in inlets)
                {
                    // An inlet is kept when maxWidthDiff is 0 or less, or when the widest inlet is
                    // at most maxWidthDiff times its width. With maxWidthDiff 4 and widest 10, an
                    // inlet of width 3 passes (12) but one of width 2 fails (8).
                    if (!(this.config.maxWidthDiff <= 0 ||
                          maxWidth <= this.config.maxWidthDiff *
                          inlet.Data(this.basins).width))
                    {
                        continue;
                    }

                    frontier.Enqueue(inlet);
                }
            }

            // False when the start tile itself failed a threshold, because it was then never
            // written.
            return start.Data(result).IsRiver();
        }

        /// <summary>
        /// Recursion depth equals the longest chain of tiles. Every termination takes a new ID, and
        /// every other tile inherits the ID of its inlet with the largest catchment, so each ID
        /// marks one chain.
        /// </summary>
        private void MarkRiverIds(TileData<RiverTile> result, Tile tile, ref int maxRiverId)
        {
            if (tile.Data(result).IsRiverTermination())
            {
                tile.Data(result).riverId = maxRiverId++;
                return;
            }

            var maxCatchment = double.MinValue;
            var maxTileId = -1;

            foreach (var id in tile.Data(result).inletIds)
            {
                var inlet = this.tiling.GetTile(id);
                MarkRiverIds(result, inlet, ref maxRiverId);

                // The strict comparison means that, on a catchment tie, the first inlet in list
                // order keeps the ID.
                if (!(inlet.Data(this.basins).catchment > maxCatchment))
                {
                    continue;
                }
                
                maxCatchment = inlet.Data(this.basins).catchment;
                maxTileId = id;
            }

            tile.Data(result).riverId = this.tiling.GetTile(maxTileId).Data(result).riverId;
        }
    }
}
