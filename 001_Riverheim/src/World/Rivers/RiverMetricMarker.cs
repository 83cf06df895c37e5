/*
 * Derives per-tile basin metrics from the flood-fill river trees. Every tile starts with catchment
 * equal to precipitation times area and no basin. Each river origin's tree is then walked upstream
 * from the origin, and its tiles are processed in reverse order. This lets each tile sum its
 * inlets' catchment and Strahler numbers, then derive width from discharge. Finally, unassigned
 * land on landmasses that have rivers is flooded outward from neighbouring basin tiles. Each such
 * tile inherits the nearest basin's id and a flow direction toward the tile that reached it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World.Rivers
{
    [Producer(OUTPUT)]
    [Fork("Region")]
    public class RiverMetricMarker : IGeneratorStage<TileData<RiverBasinTile>>
    {
        public const string OUTPUT = "RiverTileMetrics";
        
        [Resource("Regions/Tiling")] public Tiling tiling;
        [Resource("LandmassIds")] public TileData<int> landmassIds;
        [Resource("Rivers/Origins")] public List<RiverOrigin> riverOrigins;
        [Resource("Rivers/FloodFill")] public TileData<RiverFillTile> riverFill;
        [Resource("Precipitation")]     public TileData<InertFloat> precipitation;

        [LaneConfig]
        public RiverWidthConfig config;

        public TileData<RiverBasinTile> Compute()
        {
            var metrics = tiling.CreateData<RiverBasinTile>();
            foreach (var tile in tiling.Tiles)
            {
                tile.Data(metrics) = new()
                {
                    basinId = RiverBasinTileUtility.NO_BASIN_ID,
                    catchment = precipitation[tile] * tile.Area
                };
            }

            var basinLandmasses = new HashSet<int>();

            foreach (var riverOrigin in riverOrigins)
            {
                // A basin is identified by the tile id of its origin.
                var basinId = riverOrigin.tileId;
                var tile = tiling.GetTile(riverOrigin.tileId);

                basinLandmasses.Add(landmassIds[tile]);
                
                MarkWeights(metrics, tile, basinId);
            }
            
            MarkOrphanTiles(metrics, basinLandmasses);
            
            return metrics;
        }

        private void MarkWeights(
            TileData<RiverBasinTile> metrics,
            Tile origin, int basinId)
        {
            var sortedTiles = new TileList(tiling);
            
            // The breadth-first walk along inlets lists every tile after its outlet. The reversed
            // order below therefore finishes all inlets before the tile that drains them.
            var queue = TileQueue.Of(origin);
            while (queue.Count > 0)
            {
                var tile = queue.Dequeue();
                sortedTiles.Add(tile);
                foreach (var inletTile in riverFill[tile].inlets)
                    queue.Enqueue(inletTile);
            }

            foreach (var tile in sortedTiles.Reversed())
            {
                var upstreamNumbers = new List<int>();
                var tileCatchment = metrics[tile].catchment;
                
                foreach (var inletTile in riverFill[tile].inlets)
                {
                    upstreamNumbers.Add(
                        inletTile.Data(metrics).strahlerNumber);
                    // Each inlet's catchment is already its whole upstream total, so this
                    // accumulates the full basin above the tile.
                    tileCatchment += inletTile.Data(metrics).catchment;
                }

                metrics[tile].basinId = basinId;
                metrics[tile].strahlerNumber =
                    ComputeStrahlerNumber(upstreamNumbers);
                metrics[tile].catchment = tileCatchment;
                metrics[tile].width = RiverWidth(RiverBasinTileUtility.Discharge(metrics[tile]));
                // For the origin tile, the outlet is the seaward ocean tile.
                metrics[tile].flowDirection =
                    TilingUtility.DirectionTo(tile, riverFill[tile].outlet);
            }
        }

        /// <summary>
        /// This is a multi-source breadth-first search. The seeds are basin tiles bordering
        /// unassigned land on landmasses that contain an origin. A seed may be enqueued more than
        /// once. The basinId check stops repeat claims.
        /// </summary>
        private void MarkOrphanTiles(
            TileData<RiverBasinTile> metrics,
            HashSet<int> basinLandmasses)
        {
            var queue = new TileQueue(tiling);
            foreach (var tile in tiling.Tiles)
            {
                // A landmass id of -1 marks tiles that are skipped entirely.
                if (landmassIds[tile] == -1) continue;
                if (!basinLandmasses.Contains(landmassIds[tile])) continue;
                if (metrics[tile].basinId != RiverBasinTileUtility.NO_BASIN_ID) continue;
                
                foreach (var neighbor in tile.GetNeighbors())
                {
                    if (metrics[neighbor].basinId == RiverBasinTileUtility.NO_BASIN_ID) continue;
                    queue.Enqueue(neighbor);
                }
            }

            while (queue.Count > 0)
            {
                var tile = queue.Dequeue();
                foreach (var neighbor in tile.GetNeighbors())
                {
                    if (landmassIds[neighbor] == -1) continue;
                    if (metrics[neighbor].basinId != RiverBasinTileUtility.NO_BASIN_ID) continue;

                    metrics[neighbor].basinId = metrics[tile].basinId;
                    metrics[neighbor].flowDirection =
                        TilingUtility.DirectionTo(neighbor, tile);
                    queue.Enqueue(neighbor);
                }
            }
        }

        /// <summary>
        /// Example: [2, 2, 1] sorts to [2, 2, 1] and gives 3, while [3, 1] gives 3. A tile with no
        /// inlets is order 1, and a single inlet passes its number through.
        /// </summary>
        private static int ComputeStrahlerNumber(List<int> upstreamNumbers)
        {
            if (upstreamNumbers.Count == 0)
            {
                return 1;
            }
            
            if (upstreamNumbers.Count == 1)
            {
                return upstreamNumbers[0];
            }

            upstreamNumbers.Sort();
            upstreamNumbers.Reverse();

            if (upstreamNumbers[0] == upstreamNumbers[1])
            {
                return upstreamNumbers[0] + 1;
            }
            
            return upstreamNumbers[0];
        }

        /// <summary>
        /// Width follows a power law of discharge with an offset, clamped so it never goes
        /// negative.
        /// </summary>
        private double RiverWidth(double discharge)
        {
            return Rmath.Max(0, config.scale * Rmath.Pow(discharge, config.power) + config.offset);
        }
    }
}
