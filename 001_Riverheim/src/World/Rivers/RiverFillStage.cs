/*
 * Grows river networks inland from the coastal river origins as trees of GraphNodes. Each landed
 * tile records its downstream outlet, its upstream inlets and an accumulated loss. Origins are
 * seeded with a random starting loss and grouped by landmass. Each landmass then runs its own
 * randomized heap. Each tile popped from the heap asks RiverFillGuide for inlets among unclaimed
 * suitable neighbours. Each chosen inlet gets a node and is pushed back into the heap. The
 * finished graph becomes RiverFillTile data, which is null wherever no river reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Primitives;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using Riverheim.World.Landmass;

namespace Riverheim.World.Rivers
{
    [Producer(OUTPUT)]
    [Fork("Region")]
    public class RiverFillStage : IGeneratorStage<TileData<RiverFillTile>>
    {
        [Random(OUTPUT)] public RandomDirectory random;
        [LaneConfig] public Config config;
        
        public const string OUTPUT = "Rivers/FloodFill";
        
        [Resource("Regions/Tiling")]      public Tiling tiling;
        [Resource("Flags/Base")]          public TileData<TileFlags> flags;
        [Resource("LandmassIds")]         public TileData<int> landmassIds;
        [Resource("Landmasses/Artifacts")] public TileData<LandmassArtifacts> artifacts;
        [Resource("Precipitation")]       public TileData<InertFloat> precipitationMap;
        [Resource("Rivers/Origins")]      public List<RiverOrigin> riverOrigins;

        [Serializable]
        public struct Config
        {
            public double temperature;
            public double maxOriginRandomLoss;
            public RiverFillGuide.Config guide;
        }

        /// <summary>
        /// outlet is the downstream neighbour, which is the seaward ocean tile for an origin. loss
        /// accumulates from the origin along the path.
        /// </summary>
        private class GraphNode
        {
            public readonly Tile outlet;
            public readonly TileList inlets;
            public readonly InertFloat loss;

            public GraphNode(Tile outlet, double loss)
            {
                this.outlet = outlet;
                this.loss = loss;
                inlets = new TileList(outlet.Tiling);
            }

            public RiverFillTile ToRiverFillTile()
            {
                return new(outlet, Couple<Tile>.MakeCouple(inlets.ToArray()), loss);
            }
        }
        
        /// <summary>
        /// This is the heap key for a tile. Subtracting precipitation lowers the key of wetter
        /// tiles relative to drier ones with the same path loss.
        /// </summary>
        private double Loss(TileData<GraphNode> graph, Tile tile) =>
            graph[tile].loss - precipitationMap[tile];

        public TileData<RiverFillTile> Compute()
        {
            var graph = tiling.CreateData<GraphNode>();
            
            var guide = new RiverFillGuide(
                random.Indexer("Guide"), config.guide);
            // Seeding writes every origin's node into graph before any landmass is processed.
            // Later landmasses therefore see those tiles as already claimed.
            var origins = InitializeOrigins(graph);
            
            foreach (var landmassId in origins.Keys)
            {
                ProcessLandmass(graph, guide, origins[landmassId]);
            }
            
            // Tiles that never received a node stay null and map to a null RiverFillTile.
            return graph.Transform((GraphNode node) => node?.ToRiverFillTile());
        }

        /// <summary>
        /// Each origin's starting loss is drawn from a random value keyed by its tile id and scaled
        /// by maxOriginRandomLoss. The draw is therefore stable per origin.
        /// </summary>
        private Dictionary<int, TileList> InitializeOrigins(
            MutableTileData<GraphNode> graph)
        {
            var randomLossIndexer = random.Indexer("OriginRandomLoss");
            var origins = new Dictionary<int, TileList>();
            foreach (var riverOrigin in riverOrigins)
            {
                var landmassId = tiling.GetTile(riverOrigin.tileId)
                    .Data(landmassIds);
                if (!origins.ContainsKey(landmassId))
                    origins[landmassId] = new TileList(tiling);
                
                var tile = tiling.GetTile(riverOrigin.tileId);
                var randomLoss = randomLossIndexer
                    .Single(riverOrigin.tileId)
                    .Range(config.maxOriginRandomLoss);
                tile.Data(graph) =
                    new GraphNode(tiling.GetTile(riverOrigin.seawardTileId), randomLoss);
                origins[landmassId].Add(tile);
            }

            return origins;
        }

        private void ProcessLandmass(
            MutableTileData<GraphNode> graph,
            RiverFillGuide guide,
            TileList origins)
        {
            // A fresh heap is built per landmass. Only that landmass's origins seed it, though the
            // growth itself goes to whatever neighbours SelectInlets accepts.
            var heap = new RandomTileHeap(tiling,
                random.Indexer("TileSelection"),
                config.temperature);

            foreach (var tile in origins)
                heap.AddOrUpdate(tile, Loss(graph, tile));
            
            while (heap.Count > 0)
            {
                var tile = heap.Pop();
                var candidates = SelectInlets(graph, guide, tile);

                foreach (var candidate in candidates)
                {
                    graph[tile].inlets.Add(candidate.tile);
                    // A child's loss is its outlet's accumulated loss plus the continuation loss
                    // of that inlet. Losses therefore grow monotonically away from the coast
                    // whenever continuation losses are non-negative.
                    graph[candidate.tile] =
                        new GraphNode(tile, graph[tile].loss + candidate.loss);
                    heap.AddOrUpdate(candidate.tile, Loss(graph, candidate.tile));
                }
            }
        }

        private Couple<RiverFillGuide.Continuation> SelectInlets(
            TileData<GraphNode> graph,
            RiverFillGuide guide,
            Tile tile)
        {
            var candidates = new List<Tile>();

            foreach (var neighbor in tile.GetNeighbors())
            {
                // The downstream tile is skipped so that flow cannot turn back into its outlet.
                if (neighbor == tile.Data(graph).outlet)  continue;
                if (!RiverUtility.IsSuitableLand(
                        flags[neighbor], artifacts[neighbor])) continue;
                // Claimed tiles are rejected, so each tile gets exactly one outlet and the graph
                // stays a forest.
                if (neighbor.Data(graph) != null) continue;

                candidates.Add(neighbor);
            }
            
            return guide.SelectConfiguration(tile, candidates, graph[tile].outlet);
        }
    }
}
