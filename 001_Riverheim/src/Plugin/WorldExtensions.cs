/*
 * Attaches per-world state the World class lacks: the generation settings and whether custom
 * worldgen applies. Entries are created on first access with custom worldgen on and settings
 * chosen from the world name, and they go away with the World object.
 */
using System.Runtime.CompilerServices;
using Riverheim.Configuration;

namespace Riverheim.Plugin;
using World = global::World;

public static class WorldExtensions
{
    /// <summary>
    /// A name starting with RHEXP selects the experimental preset at its current version; any other
    /// world gets the default settings.
    /// </summary>
    private static WorldSettings GetDefaultSettings(World world)
    {
        if (world.m_name.StartsWith("RHEXP"))
        {
            return new WorldSettings(ConfigManager.PRESET_EXPERIMENTAL, ConfigManager.GetCurrentVersion(ConfigManager.PRESET_EXPERIMENTAL));
        }

        return ConfigManager.DefaultWorldSettings();
    }

    private class ExtensionData
    {
        public WorldSettings settings = null!;
        public bool customWorldgen = true;
    }

    private static readonly ConditionalWeakTable<World, ExtensionData> Storage = [];

    private static ExtensionData GetData(this World world)
    {
        return Storage.GetValue(world, wld => new ExtensionData
        {
            settings = GetDefaultSettings(wld)
        });
    }

    public static WorldSettings GetSettings(this World world)
    {
        return world.GetData().settings;
    }

    public static void SetSettings(this World world, WorldSettings settings)
    {
        world.GetData().settings = settings;
    }

    public static bool IsCustomWorldgen(this World world)
    {
        return world.GetData().customWorldgen;
    }

    public static void SetCustomWorldgen(this World world, bool customWorldgen)
    {
        world.GetData().customWorldgen = customWorldgen;
    }
}
