/*
 * Paints landmass ids on the main tiling and on every LOD tiling, from the coarsest LOD to the
 * main tiling at index 0. The painter is told how much area a layer inherited before it paints
 * that layer. One id counter is shared by all layers. On every layer, the tile at the origin is
 * forced to get an id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Tilings;

namespace Riverheim.World.Landmass
{
    /// <summary>
    /// Paints landmass ids on every tiling LOD, from the coarsest layer down to the main tiling.
    /// Each layer first inherits the ids of the next coarser layer through a warp, then gets painted.
    /// </summary>
    [Producer(OUTPUT), Fork("Region")]
    public class LandmassPainter : IGeneratorStage<TileData<int>[]>
    {
        public const string OUTPUT = "LandmassLayers";

        private const int NO_LANDMASS_ID = -1;
        /// <summary>
        /// Next id to hand out. It is passed by ref to the painter and also advanced by
        /// TryCorrectCenter, so ids stay unique across layers.
        /// </summary>
        private int currentId;

        [Lane] public Region region;
        [Random(nameof(LandmassPainter))] public RandomDirectory random;

        [LaneConfig] public LandmassPainterConfig config;

        [Resource("MainTiling")] public Tiling mainTiling;
        [Resource("TilingLods")] public Tiling[] tilingLods;
        [Resource("Regions/Tiling")] public Tiling regionTiling;
        [Resource("Regions")] public TileData<Region>[] regions;
        [Resource("LandmassRestrictions")] public LandmassRestrictions restrictions;

        public TileData<int>[] Compute()
        {
            var layers = CreateLayers();
            var painter = CreateLayerPainter();
            // Index 0 is the main tiling and higher indices are LODs, so the coarsest layer is
            // painted first and has nothing to inherit.
            for (var i = layers.Count - 1; i >= 0; i--)
            {
                var layer = layers[i];
                var tiling = layer.tiling;
                var landmassIds = layer.landmassIds;

                // Area of tiles that received a real id from the coarser layer; it stays 0 for the
                // coarsest layer.
                var inheritedArea = 0.0;
                if (i < layers.Count - 1)
                {
                    InheritLayer(layer, layers[i + 1], ref inheritedArea);
                }

                painter.PaintLayer(layer, ref currentId, inheritedArea);

                // The origin tile, when the tiling has one, must not be left without a landmass.
                if (tiling.GetTile(Rfloat2.Zero) is {} center && landmassIds[center] == NO_LANDMASS_ID)
                {
                    TryCorrectCenter(center, landmassIds);
                }
            }

            return layers.Select(layer => (TileData<int>) layer.landmassIds).ToArray();
        }

        private List<LayerPainter.Layer> CreateLayers()
        {
            var layers = new List<LayerPainter.Layer>
            {
                CreateLayer(0, mainTiling)
            };

            // LOD i of tilingLods becomes layer i + 1, after the main tiling at 0.
            layers.AddRange(tilingLods.Select((tiling, lod) => CreateLayer(lod + 1, tiling)));
            return layers;
        }

        private LayerPainter.Layer CreateLayer(int lod, Tiling tiling)
        {
            // Each layer gets its own random sub-directory, keyed by its LOD.
            return new LayerPainter.Layer(lod, tiling, random.Sub($"Layer/{lod}"));
        }

        private LayerPainter CreateLayerPainter()
        {
            return new LayerPainter(region, random.Sub(nameof(LayerPainter)),
                config.layerPainter, restrictions, regionTiling.TotalArea,
                config.temperature);
        }

        private void TryCorrectCenter(Tile center, MutableTileData<int> landmassIds)
        {
            // Takes a neighbour's id; when several neighbours are labelled, the last one in
            // neighbour order wins.
            foreach (var neighbor in center.GetNeighbors())
            {
                if (landmassIds[neighbor] != NO_LANDMASS_ID)
                {
                    landmassIds[center] = landmassIds[neighbor];
                }
            }

            if (landmassIds[center] == NO_LANDMASS_ID)
            {
                // With no labelled neighbour, the center gets a fresh id of its own.
                landmassIds[center] = currentId++;
            }
        }

        private void InheritLayer(LayerPainter.Layer to, LayerPainter.Layer from, ref double inheritedArea)
        {
            // The warp is built from the finer layer's spacing and the layerWarp config.
            var warp =
                random.WarpNoise("LayerWarp", to.tiling.Spacing, config.layerWarp);
            foreach (var center in to.tiling.Tiles)
            {
                // Tiles of other regions, or tiles restricted at this LOD, are left as they are.
                if (regions[to.lod][center] != region || restrictions.IsTileRestricted(center, to.lod))
                    continue;

                // Only copies when the warped position lands on a coarse tile of the same region;
                // otherwise the fine tile is left unchanged.
                if (from.tiling.GetTile(center.Center + warp.Sample(center.Center)) is {} tile &&
                    regions[from.lod][tile] == region)
                {
                    to.landmassIds[center] = from.landmassIds[tile];
                    if (to.landmassIds[center] != NO_LANDMASS_ID)
                        inheritedArea += center.Area;
                }
            }
        }
    }
}
