/*
 * Adapts a WorldRenderer to the game's heightmap queries. It converts coordinates to Rfloat2, maps
 * the renderer's biomes onto Heightmap.Biome, and turns point data into a height plus a color
 * mask. GetHeight keeps the last rendered point per thread, so repeated queries at the same
 * coordinates skip RenderPoint.
 */
using System;
using System.Threading;
using Riverheim.Rendering;
using Riverheim.World.Biomes;
using UnityEngine;

namespace Riverheim.Plugin.Rendering {
    public class ValheimWorldRenderer {
        private const double FOREST_FACTOR_MULTIPLIER = 2.15;

        private readonly WorldRenderer renderer;
        private readonly float heightOffset;
        
        /// <summary>
        /// Holds the last point and its render data for each thread; ThreadLocal gives concurrent
        /// callers their own entry without locking.
        /// </summary>
        private readonly ThreadLocal<(Rfloat2 point, IWorldGen.PointData data)> cache;

        public ValheimWorldRenderer(WorldRenderer renderer, float heightOffset) {
            this.renderer = renderer;
            this.heightOffset = heightOffset;
            cache = new ThreadLocal<(Rfloat2, IWorldGen.PointData)>();
        }
        
        private static Heightmap.Biome ToValheim(Biome biome) {
            // Several biomes collapse into one game biome, such as Marsh into Meadows, and any
            // biome not listed maps to None.
            return biome switch {
                Biome.Meadows or Biome.Marsh => Heightmap.Biome.Meadows,
                Biome.Swamp => Heightmap.Biome.Swamp,
                Biome.Mountain => Heightmap.Biome.Mountain,
                Biome.Forest or Biome.ForestLowlands => Heightmap.Biome.BlackForest,
                Biome.Plains => Heightmap.Biome.Plains,
                Biome.Ashlands or Biome.Lavaplain => Heightmap.Biome.AshLands,
                Biome.DeepNorth => Heightmap.Biome.DeepNorth,
                Biome.Ocean => Heightmap.Biome.Ocean,
                Biome.Mistlands or Biome.Mistglade => Heightmap.Biome.Mistlands,
                _ => Heightmap.Biome.None
            };
        }

        public float GetHeight(float wx, float wy, out Color mask) {
            var point = new Rfloat2(wx, wy);
            
            if (!cache.IsValueCreated || cache.Value.point != point) {
                cache.Value = (point, renderer.RenderPoint(point));
            }

            var (_, p) = cache.Value;
            
            // The channels carry dirt, snow, pave, and the larger of lava and fertility, in that
            // order.
            mask = new Color((float)p.dirt, (float)p.snow, (float)p.pave, (float)Math.Max(p.lava, p.fertility));
            return heightOffset + (float)p.height;
        }

        public Heightmap.Biome GetBiome(float wx, float wy) {
            return ToValheim(renderer.GetBiome(new Rfloat2(wx, wy)));
        }

        public float GetForestFactor(float wx, float wy) {
            // Inverts forestation and scales it, so forestation 0 gives 2.15 and forestation 1
            // gives 0.
            return (float)(FOREST_FACTOR_MULTIPLIER * (1 - renderer.GetForestation(new Rfloat2(wx, wy))));
        }
    }
}
