/*
 * Holds the per-stage world settings and assembles the finished world. WorldStateCompiler takes
 * the main tiling, mesh, joined heights and splats as they are. It merges the per-region biome,
 * forestation and river outputs into whole-world data through RegionStage.JoinRegionData. The
 * result is packed into a WorldState whose fields are set once in its constructor.
 */
using System;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Geometry;
using Riverheim.Util.Random;
using Riverheim.Util.Tilings;
using Riverheim.World.Biomes;
using Riverheim.World.Height;
using Riverheim.World.Landmass;
using Riverheim.World.Rivers;
using Riverheim.World.Splats;
using Riverheim.World.Tilings;

namespace Riverheim.World
{
    [System.Serializable]
    [CompositeConfig]
    public record WorldConfig
    {
        public WorldVerticesCalculator.Config tiling;
        public PolarBeltConfig polar;
        /// <summary>
        /// Travel and forestation settings are wrapped in RegionalConfig, unlike the other
        /// sections.
        /// </summary>
        public RegionalConfig<TravelDistanceStage.Config> travel;
        public LandmassConfig landmass;
        public RiverConfig rivers;
        public HeightConfig height;
        public BiomeConfig biomes;
        public SplatConfig splats;
        public RegionalConfig<ForestationStage.Config> forestation;
    }

    public class WorldState
    {
        /// <summary>
        /// The fields are readonly references, so the data is stored as passed in, without copying.
        /// </summary>
        public readonly Tiling tiling;
        public readonly TriangleMesh interpolationMesh;
        public readonly TileData<InertFloat> heights;
        public readonly TileData<Biome> biomes;
        public readonly TileData<InertFloat> forestation;
        public readonly River[] rivers;
        public readonly Splat[] splats;

        public WorldState(
            Tiling tiling,
            TriangleMesh interpolationMesh,
            TileData<InertFloat> heights,
            TileData<Biome> biomes,
            TileData<InertFloat> forestation,
            River[] rivers,
            Splat[] splats
        )
        {
            this.tiling = tiling;
            this.interpolationMesh = interpolationMesh;
            this.heights = heights;
            this.biomes = biomes;
            this.forestation = forestation;
            this.rivers = rivers;
            this.splats = splats;
        }
    }

    [Producer(OUTPUT)]
    public class WorldStateCompiler : IGeneratorStage<WorldState>
    {
        public const string OUTPUT = "WorldState";

        [Resource(MainTilingStage.TILING)]
        public Tiling tiling;
        [Resource(MainTilingStage.MESH)]
        public TriangleMesh interpolationMesh;
        /// <summary>
        /// Each region tiling pairs with the mapping that places its tiles in the main tiling; the
        /// joins below need both.
        /// </summary>
        [Resource(RegionTilingStage.TILING)]
        public Tiling[] regionTilings;
        [Resource(RegionTilingStage.MAPPING)]
        public SubtilingMapping[] regionMappings;
        [Resource("Heights/JoinedHeights")]
        public TileData<InertFloat> heights;
        [Resource("Biomes")]
        public TileData<Biome>[] biomes;
        [Resource("Rivers/Splines")]
        public River[][] rivers;
        [Resource("Splats")]
        public Splat[] splats;
        [Resource("Forestation")]
        public TileData<InertFloat>[] forestation;

        public WorldState Compute()
        {
            // Biomes and forestation are mapped from region tilings back onto the main tiling.
            // Rivers use the overload that takes no tilings, because they are a list of splines
            // rather than per-tile data.
            return new WorldState(
                tiling: tiling,
                interpolationMesh: interpolationMesh,
                heights: heights,
                biomes: RegionStage.JoinRegionData(tiling, regionTilings, regionMappings, biomes),
                forestation: RegionStage.JoinRegionData(tiling, regionTilings, regionMappings, forestation),
                rivers: RegionStage.JoinRegionData(rivers),
                splats: splats
            );
        }
    }
}
