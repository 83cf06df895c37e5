/*
 * Sends coarse and fine height rendering to one renderer per biome, picked by the biome's integer
 * value. The constructor builds one shared coarse noise source. It then makes a renderer for each
 * biome from its config and a named random sub-stream, so each biome's randomness stays
 * independent. RenderResult and ClutterRenderer.Params support scaling and addition, so results
 * from neighbouring biomes can be blended as weighted sums. A single isEnabled flag turns all
 * output off and returns zeros.
 */
using System;
using Riverheim.Rendering.Biomes;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.World.Biomes;

namespace Riverheim.Rendering
{
    public class BiomeRenderer
    {
        private readonly Config config;
        private readonly ISingleBiomeRenderer[] biomes;

        public BiomeRenderer(RandomDirectory random, Config config,
            Func<Rfloat2, double> forestationMap)
        {
            this.config = config;

            // This one noise instance is shared by every renderer that receives coarseNoise, so
            // they all see the same coarse field.
            var coarseNoise = new CommonBiomeRenderer.QuadNoise(random.Sub("CoarseNoise"),
                config.coarse);

            // The array is sized by the number of Biome values and indexed by (int)biome, which
            // relies on those values running from 0 with no gaps. A biome left unassigned stays
            // null and throws when it is rendered.
            biomes = new ISingleBiomeRenderer[Enum.GetValues(typeof(Biome)).Length];
            // Biome.None gets a default config and no random sub-stream of its own.
            biomes[(int)Biome.None] = new CommonBiomeRenderer(new(), coarseNoise);
            biomes[(int)Biome.Ocean] = new CommonBiomeRenderer(config.ocean, coarseNoise);
            biomes[(int)Biome.Meadows] = new MeadowsRenderer(random.Sub("Meadows"), config.meadows, forestationMap, coarseNoise);
            biomes[(int)Biome.Marsh] = new CommonBiomeRenderer(config.marsh, coarseNoise);
            biomes[(int)Biome.Forest] = new CommonBiomeRenderer(config.forest, coarseNoise);
            biomes[(int)Biome.ForestLowlands] = new CommonBiomeRenderer(config.forestLowlands, coarseNoise);
            biomes[(int)Biome.Swamp] = new SwampRenderer(random.Sub("Swamp"), config.swamp);
            biomes[(int)Biome.Mountain] = new CommonBiomeRenderer(config.mountain, coarseNoise);
            biomes[(int)Biome.Plains] = new CommonBiomeRenderer(config.plains, coarseNoise);
            biomes[(int)Biome.Mistlands] = new MistlandsRenderer(random.Sub("Mistlands"), config.mistlands);
            biomes[(int)Biome.Mistglade] = new MistgladeRenderer(random.Sub("Mistglade"), config.mistglade);
            biomes[(int)Biome.Ashlands] = new AshlandsRenderer(random.Sub("Ashlands"), config.ashlands);
            biomes[(int)Biome.Lavaplain] = new LavaplainRenderer(random.Sub("Lavaplain"), config.lavaplain);
            biomes[(int)Biome.DeepNorth] = new DeepNorthRenderer(random.Sub("DeepNorth"), config.deepNorth, coarseNoise);
        }

        /// <summary>
        /// Every field combines linearly, so a blend such as 0.25*a + 0.75*b mixes each field
        /// separately. With fineDelta values of 2 and 6 that blend gives 5.
        /// </summary>
        public struct RenderResult
        {
            public double fineDelta;
            public ClutterRenderer.Params clutter;

            public double lava;
            public double snow;
            public double fertility;
            public double terracing;

            public static RenderResult operator *(RenderResult r, double m) => m * r;
            public static RenderResult operator *(double m, RenderResult r) => new()
            {
                fineDelta = m * r.fineDelta,
                clutter = m * r.clutter,
                lava = m * r.lava,
                snow = m * r.snow,
                fertility = m * r.fertility,
                terracing = m * r.terracing,
            };
            public static RenderResult operator +(RenderResult lhs, RenderResult rhs) => new()
            {
                fineDelta = lhs.fineDelta + rhs.fineDelta,
                clutter = lhs.clutter + rhs.clutter,
                lava = lhs.lava + rhs.lava,
                snow = lhs.snow + rhs.snow,
                fertility = lhs.fertility + rhs.fertility,
                terracing = lhs.terracing + rhs.terracing,
            };
        }

        [Serializable]
        public struct Config
        {
            public bool isEnabled;
            public CommonBiomeRenderer.QuadNoise.Config coarse;
            public CommonBiomeRenderer.Config ocean;
            public MeadowsRenderer.Config meadows;
            public CommonBiomeRenderer.Config marsh;
            public CommonBiomeRenderer.Config forest;
            public CommonBiomeRenderer.Config forestLowlands;
            public SwampRenderer.Config swamp;
            public CommonBiomeRenderer.Config mountain;
            public CommonBiomeRenderer.Config plains;
            public MistlandsRenderer.Config mistlands;
            public MistgladeRenderer.Config mistglade;
            public AshlandsRenderer.Config ashlands;
            public LavaplainRenderer.Config lavaplain;
            public DeepNorthRenderer.Config deepNorth;
        }

        /// <summary>
        /// When disabled the result is 0 and meta is not written. Otherwise the selected renderer
        /// may update meta, and the caller later passes meta to RenderFine.
        /// </summary>
        public double RenderCoarse(Biome biome, Rfloat2 pos, double height, double saturation,
            ref double meta)
        {
            return config.isEnabled ? biomes[(int)biome].RenderCoarse(pos, height, saturation, ref meta) : 0;
        }

        public RenderResult RenderFine(Biome biome, Rfloat2 pos, double slope, double meta)
        {
            // When disabled every field of the result is zero, the default value of the struct.
            return config.isEnabled ? biomes[(int)biome].RenderFine(pos, slope, meta) : default;
        }
    }
}
