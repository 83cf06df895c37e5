/*
 * Turns the pruned river tiles and carved channels into a RiverPolylineIndex. AddRivers starts at
 * every river mouth, lays a prefix of vertices out toward open sea, then walks upstream
 * depth-first, so each river's vertices run from downstream to upstream. Every tile gets a new
 * vertex, and tributaries are split off where an inlet carries a different river ID. A single
 * correction pass then caps widths at sources and limits how fast width may grow going downstream.
 * Channels are added only after that pass, so their widths stay as given.
 */
using System.Collections.Generic;
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World.Rivers
{
    /// <summary>
    /// This stage creates a RiverPolylineIndex from RiverTiles and RiverBasinTiles.
    /// </summary>
    [Producer(OUTPUT)]
    [Fork("Region")]
    public class RiverPolylineIndexBuilder : IGeneratorStage<RiverPolylineIndex>
    {
        public const string OUTPUT = "Rivers/PolylineIndex";

        [LaneConfig] public Config config;
        [LaneConfig] public RiverMeanderer.Config meanderConfig;

        [Resource("Regions/Tiling")] public Tiling tiling;
        [Resource(RiverPruneStage.OUTPUT)] public TileData<RiverTile> rivers;
        [Resource("Flags/Base")] public TileData<TileFlags> flags;
        [Resource("RiverTileMetrics")] public TileData<RiverBasinTile> basins;
        [Resource("CoastalProximity")] public TileData<InertFloat> coastalProximity;
        [Resource("Rivers/Channels")] public Channel[] channels;
        [Resource("Biomes/PostprocessedHeightMap")]
        public TileData<InertFloat> heights;

        public RiverPolylineIndex Compute()
        {
            var index = new RiverPolylineIndex.Builder();
            this.AddRivers(index);
            // Vertices are listed mouth first, so the neighbour passed in as upstreamData really
            // is the next vertex upstream.
            index.CorrectVertexData((data, upstreamData, distance) =>
            {
                // The upstream-most vertex gets default neighbour data with width 0, as does any
                // vertex whose upstream width is 0. For example, with sourceMaxWidth 3 a width of
                // 5 becomes 3, and depth is recomputed from the new width.
                if (upstreamData.width == 0)
                {
                    data.width = Rmath.Min(data.width, this.config.sourceMaxWidth);
                    data.depth = Rmath.Remap(data.width, this.config.widthToDepth);
                    return data;
                }

                // A rate of 0 switches the growth limit off instead of forbidding growth.
                if (this.config.maxWidthChangePerMeter == 0)
                {
                    return data;
                }
                
                // Worked case: upstream width 2, distance 100 and rate 0.01 give a cap of 3, so a
                // width of 5 drops to 3. A width already below the cap is kept.
                data.width = Rmath.Min(
                    data.width,
                    upstreamData.width + distance * this.config.maxWidthChangePerMeter
                );
                data.depth = Rmath.Remap(data.width, this.config.widthToDepth);
                return data;
            });
            this.AddChannels(index);
            return index.Build();
        }

        private void AddRivers(RiverPolylineIndex.Builder index)
        {
            // The stack makes the walk depth-first. A river's tiles are still appended in upstream
            // order, because each tile has only one inlet carrying its own river ID.
            var frontier = new Stack<Tile>();

            foreach (var tile in this.tiling.Tiles)
            {
                if (rivers[tile].IsRiverMouth())
                {
                    frontier.Push(tile);
                    // Mouth tiles keep the river ID assigned by the prune stage and are marked
                    // principal.
                    var river = index.AddRiver(this.rivers[tile].riverId, true);
                    // The prefix starts at the mouth's outlet and, when a path to deep water is
                    // found, runs from the sea toward the coast. Its vertices use the mouth's
                    // widened width, full blending and no meander.
                    foreach (var prefixTile in this.GetRiverPrefix(GetOutlet(tile)))
                    {
                        river.AddVertex(
                            index.AddVertex(prefixTile.Center),
                            basins[tile].width * this.config.oceanWidthMult,
                            Rmath.Remap(basins[tile].width * this.config.oceanWidthMult, this.config.widthToDepth),
                            Rmath.Remap(this.heights[prefixTile], this.config.heightToSteepness),
                            1f,
                            0f
                        );
                    }
                }
            }

            while (frontier.Count > 0)
            {
                var tile = frontier.Pop();
                var riverId = this.rivers[tile].riverId;
                var river = index.GetRiver(riverId);
                // A new vertex is added for every tile, even when another tile shares the same
                // position.
                var vertexId = index.AddVertex(tile.Center);
                // Read before this tile's vertex is added, so it is the river's previous vertex.
                // For the first tile above a mouth, that is the last prefix vertex.
                var prevVertexId = river.GetLastVertexId();
                river.AddVertex(
                    vertexId,
                    basins[tile].width,
                    Rmath.Remap(basins[tile].width, this.config.widthToDepth),
                    Rmath.Remap(this.heights[tile], this.config.heightToSteepness),
                    this.rivers[tile].IsRiverTermination() ? 0 : 1,
                    this.meanderConfig.riverAmplitude
                );

                foreach (var inlet in GetInlets(tile))
                {
                    frontier.Push(inlet);
                    var tributaryId = this.rivers[inlet].riverId;
                    // The inlet carrying this river's ID continues it. Any other inlet starts a
                    // tributary, which is recorded at the previous vertex of this river.
                    if (tributaryId != riverId)
                    {
                        river.AddTributary(tributaryId, prevVertexId);
                        // The tributary begins with two vertices shared with its parent, the
                        // previous vertex and then this tile's vertex. Its own tiles are appended
                        // after them when the inlet is popped.
                        var tributary = index.AddRiver(tributaryId, false);
                        tributary.AddVertex(
                            prevVertexId,
                            basins[inlet].width,
                            Rmath.Remap(basins[inlet].width, this.config.widthToDepth),
                            Rmath.Remap(this.heights[inlet], this.config.heightToSteepness),
                            1f,
                            0f
                        );
                        // This tile has at least this inlet, so it is never a termination here and
                        // blending is 1.
                        tributary.AddVertex(
                            vertexId,
                            basins[inlet].width,
                            Rmath.Remap(basins[inlet].width, this.config.widthToDepth),
                            Rmath.Remap(this.heights[inlet], this.config.heightToSteepness),
                            this.rivers[tile].IsRiverTermination() ? 0 : 1,
                            this.meanderConfig.riverAmplitude
                        );
                    }
                }
            }
        }

        private void AddChannels(RiverPolylineIndex.Builder builder)
        {
            foreach (var channel in this.channels)
            {
                var path = channel.path;

                // Reversed so the extension runs from open sea toward the channel's first tile
                // before the two are joined.
                var extension = this.FindOceanExtension(path.First());
                if (extension != null)
                {
                    path = TilingUtility.JoinPaths(extension.Reversed(), path);
                }

                // The end is searched from the possibly extended path, and the extension is
                // appended as found, running toward the sea.
                extension = this.FindOceanExtension(path.Last());
                if (extension != null)
                {
                    path = TilingUtility.JoinPaths(path, extension);
                }                
                
                // Channels get fresh IDs above the highest river ID used so far and are treated as
                // principal.
                var river = builder.AddRiver(true);
                foreach (var pathTile in path)
                {
                    // Channel width is multiplied by oceanWidthMult on ocean tiles, and depth is
                    // remapped from that same widened width.
                    river.AddVertex(
                        builder.AddVertex(pathTile.Center),
                        channel.width * (flags[pathTile].IsOcean ? this.config.oceanWidthMult : 1),
                        Rmath.Remap(
                            channel.width * (flags[pathTile].IsOcean ? this.config.oceanWidthMult : 1),
                            this.config.widthToDepth
                        ),
                        Rmath.Remap(this.heights[pathTile], this.config.heightToSteepness),
                        1f,
                        this.meanderConfig.channelAmplitude
                    );
                }
            }
        }

        private TileList GetRiverPrefix(Tile origin)
        {
            // When no extension is found, the prefix is just the origin tile.
            return this.FindOceanExtension(origin)?.Reversed() ?? TileList.Of(origin);
        }

        private TileList FindOceanExtension(Tile origin)
        {
            // Searches from origin toward the deepSeaExtension value of the coastal proximity
            // field, passing an ocean-tile predicate. Callers treat null as meaning no extension
            // was found.
            return TilingUtility.FindPathToValue(
                origin,
                this.config.deepSeaExtension,
                this.coastalProximity,
                tile => tile.Data(this.flags).IsOcean
            );
        }

        private Tile GetOutlet(Tile tile)
        {
            // outletId and inletIds hold tile IDs of this tiling.
            return this.tiling.GetTile(tile.Data(this.rivers).outletId);
        }

        private IEnumerable<Tile> GetInlets(Tile tile)
        {
            return tile.Data(this.rivers).inletIds.Select(inletId => this.tiling.GetTile(inletId));
        }

        [System.Serializable]
        public struct Config
        {
            public double deepSeaExtension;
            public double oceanWidthMult;
            public double sourceMaxWidth;
            /// <summary>
            /// 0 disables the downstream width growth limit in Compute.
            /// </summary>
            public double maxWidthChangePerMeter;
            public Rmath.RemapConfig widthToDepth;
            public Rmath.RemapConfig heightToSteepness;
        }
    }
}
