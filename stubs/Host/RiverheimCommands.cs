// The host's world queries: what the game's world generator answers at a point of the world (the ground's
// height, its biome, how thick the forest grows, the terrain's heights with their masks), as the game asks it
// when it builds the terrain there.
using System.Globalization;
using UnityEngine;

namespace Host
{
    public static partial class Commands
    {
        static partial void AddRiverheim()
        {
            Add("height", "height X Z", a => Query("height", a, (g, x, z) => Number(g.GetHeight(x, z))));
            Add("biome", "biome X Z", a => Query("biome", a, (g, x, z) => g.GetBiome(x, z).ToString()));
            Add("forest", "forest X Z", a => Query("forest", a, (g, x, z) => Number(WorldGenerator.GetForestFactor(new Vector3(x, 0f, z)))));
            Add("terrain", "terrain X Z", a => Query("terrain", a, (g, x, z) =>
            {
                float height = g.GetHeight(x, z, out Color mask);
                Heightmap.Biome biome = g.GetBiome(x, z);
                float biomeHeight = g.GetBiomeHeight(biome, x, z, out Color biomeMask);
                float ashlandsHeight = g.GetAshlandsHeight(x, z, out Color ashlandsMask);
                return $"height {Number(height)} mask {mask}; {biome} {Number(biomeHeight)} mask {biomeMask}; AshLands {Number(ashlandsHeight)} mask {ashlandsMask}";
            }));
        }

        static string Number(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);

        static void Query(string name, string[] a, System.Func<WorldGenerator, float, float, string> answer)
        {
            float x = float.Parse(a[0], CultureInfo.InvariantCulture), z = float.Parse(a[1], CultureInfo.InvariantCulture);
            if (WorldGenerator.instance == null) { System.Console.WriteLine("No world."); return; }
            System.Console.WriteLine($"{name} {a[0]} {a[1]}: {answer(WorldGenerator.instance, x, z)}");
        }
    }
}
