using Riverheim.World.Biomes;

namespace Riverheim.Rendering
{
    /// <summary>
    /// A finished world that can be sampled at any position.
    /// </summary>
    public interface IWorldGen
    {
        /// <summary>
        /// What the world holds at one point: its biome, its height, and the weights of the
        /// ground textures.
        /// </summary>
        public struct PointData
        {
            public Biome biome;
            public double height;
            public double fertility;
            public double lava;
            public double snow;
            public double dirt;
            public double pave;
        }

        PointData RenderPoint(Rfloat2 pos);
        Biome GetBiome(Rfloat2 pos);
        double GetForestation(Rfloat2 pos);
    }
}
