// The host's world queries: what the game's world generator answers at a point of the world (the ground's
// height, its biome, how thick the forest grows), as the game asks it when it builds the terrain there.
using System.Globalization;
using UnityEngine;

namespace Host
{
    public static partial class Commands
    {
        static partial void AddRiverheim()
        {
            Add("height", "height X Z", a => Query("height", a, (g, x, z) => g.GetHeight(x, z).ToString("0.###", CultureInfo.InvariantCulture)));
            Add("biome", "biome X Z", a => Query("biome", a, (g, x, z) => g.GetBiome(x, z).ToString()));
            Add("forest", "forest X Z", a => Query("forest", a, (g, x, z) => WorldGenerator.GetForestFactor(new Vector3(x, 0f, z)).ToString("0.###", CultureInfo.InvariantCulture)));
        }

        static void Query(string name, string[] a, System.Func<WorldGenerator, float, float, string> answer)
        {
            float x = float.Parse(a[0], CultureInfo.InvariantCulture), z = float.Parse(a[1], CultureInfo.InvariantCulture);
            if (WorldGenerator.instance == null) { System.Console.WriteLine("No world."); return; }
            System.Console.WriteLine($"{name} {a[0]} {a[1]}: {answer(WorldGenerator.instance, x, z)}");
        }
    }
}
