/*
 * Reshapes the settled height map biome by biome, then smooths high plains, to give each region's
 * post-processed heights. Compute builds a new tile map by passing every tile's base height
 * through GetAdjustedHeight, which picks a rule by biome. SmoothPlains then rewrites plains tiles
 * in place. Meadows, forest lowlands and plains share ParabolicShaping around a configured
 * reference height. Marsh and swamp are blended toward a base height, ashlands go through
 * Smoothing.Min against a ceiling, and every other biome keeps its height.
 */
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Debug;
using Riverheim.Util.Mathematics;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World.Biomes
{
    [Producer(OUTPUT)]
    [Fork("Region")]
    public class BiomeHeightPostprocessor : IGeneratorStage<TileData<InertFloat>>
    {
        public const string OUTPUT = "Biomes/PostprocessedHeightMap";

        [Config]
        public CommonConfig commonConfig;
        [LaneConfig]
        public BiomePostprocessingConfig config;

        [Resource("Regions/Tiling")]
        public Tiling tiling;
        [Resource("Heights/SettledHeightMap")]
        public TileData<InertFloat> baseHeights;
        [Resource(BiomeReplacementStage.OUTPUT)]
        public TileData<Biome> biomes;
        [Resource("Forestation")]
        public TileData<InertFloat> forestation;

        /// <summary>
        /// Shaping runs before smoothing, so the plains threshold in IsSmoothablePlainsTile is
        /// tested against heights that are already shaped.
        /// </summary>
        public TileData<InertFloat> Compute() {
            MutableTileData<InertFloat> result = tiling.CreateData(tile =>
                (InertFloat) GetAdjustedHeight(tile.Data(biomes), tile, tile.Data(baseHeights))
            );
            SmoothPlains(result);
            return result;
        }

        private double GetAdjustedHeight(Biome biome, Tile tile, double height) {
            switch (biome) {
                case Biome.Meadows:
                    double referenceHeightMeadows = config.meadowsShapingOffset;
                    // Meadows above the forestation threshold use the forest intensity instead of
                    // the plain one; a value exactly at the threshold uses the plain one.
                    double intensityMeadows = this.forestation[tile] > config.meadowsForestThreshold ? config.meadowsForestShapingIntensity : config.meadowsShapingIntensity;
                    // Shaping works on the height relative to the reference and then adds the
                    // reference back, so heights at or below the reference come out unchanged.
                    return ParabolicShaping(height - referenceHeightMeadows, intensityMeadows) + referenceHeightMeadows;
                case Biome.ForestLowlands:
                    double referenceHeightForestLowlands = config.forestLowlandsShapingOffset;
                    return ParabolicShaping(height - referenceHeightForestLowlands, config.forestLowlandsShapingIntensity) + referenceHeightForestLowlands;
                case Biome.Plains:
                    double referenceHeightPlains = config.plainsShapingOffset;
                    return ParabolicShaping(height - referenceHeightPlains, config.plainsShapingIntensity) + referenceHeightPlains;
                case Biome.Marsh:
                    return Rmath.Lerp(
                        Rmath.InverseLerp(height, config.marshUnderwaterLerpingRangeMin, config.marshUnderwaterLerpingRangeMax),
                        height, config.marshBaseHeight);
                case Biome.Swamp:
                    return Rmath.Lerp(
                        Rmath.InverseLerp(height, config.swampUnderwaterLerpingRangeMin, config.swampUnderwaterLerpingRangeMax),
                        height, config.swampBaseHeight);
                case Biome.Ashlands: {
                    double ceilingHeight = config.ashlandsHeightCeiling;
                    return Smoothing.Min(height, ceilingHeight, config.ashlandsHeightSmoothing);
                }
                case Biome.Lavaplain:
                    return height;
                default:
                    return height;
            }
        }

        /// <summary>
        /// Lowers a positive relative height h by intensity * h * (1 - h / mountainHeight), with
        /// the fraction clamped to 0..1, so heights at or above mountainHeight are untouched. For
        /// example, with mountainHeight 100, intensity 0.5 and h 20, the fraction is 0.2 and h
        /// becomes 20 - 0.5 * 20 * 0.8 = 12.
        /// </summary>
        private double ParabolicShaping(double height, double intensity) {
            double heightFraction = Rmath.Clamp01(height / commonConfig.mountainHeight);
            if (height > 0) {
                height -= intensity * height * (1 - heightFraction);
            }
            return height;
        }

        private bool IsSmoothablePlainsTile(Tile tile, TileData<InertFloat> heights) {
            if (tile.Data(biomes) != Biome.Plains) return false;
            if (tile.Data(heights) <= config.plainSmoothingHeightThreshold) return false;
            return true;
        }

        private void SmoothPlains(MutableTileData<InertFloat> heights) {
            // Smoothing reads from this copy, so each tile sees its neighbours' unsmoothed heights
            // and the result does not depend on tile order.
            MutableTileData<InertFloat> originalHeights = heights.Copy();
            foreach (Tile tile in tiling.Tiles)
                if (IsSmoothablePlainsTile(tile, originalHeights))
                    tile.Data(heights) = TilingUtility.Smooth(tile, originalHeights,
                        config.plainSmoothingRange, 3, (t) => IsSmoothablePlainsTile(t, originalHeights));
        }
    }
}
