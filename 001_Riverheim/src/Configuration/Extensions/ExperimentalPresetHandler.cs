/*
 * Defines a hidden preset shown as Experimental that builds on builtin.amur and changes one
 * rendering flag. It takes the parent's configuration and switches the lava plain biome to the new
 * lava look.
 */
using Riverheim.Configuration;

namespace Riverheim.Configuration.Extensions
{
    public class ExperimentalPresetHandler : IPresetHandler
    {
        private readonly int rootPresetVersion;

        public ExperimentalPresetHandler(int rootPresetVersion)
        {
            this.rootPresetVersion = rootPresetVersion;
        }

        public bool Hidden()
        {
            return true;
        }

        public string DisplayName()
        {
            return "Experimental";
        }

        public string ParentPreset()
        {
            return ConfigManager.PRESET_DEFAULT;
        }

        /// <summary>
        /// The requested version is ignored, and every version maps to the parent version given to
        /// the constructor.
        /// </summary>
        public int ParentPresetVersion(int version)
        {
            return rootPresetVersion;
        }

        public int MaxSupportedVersion()
        {
            return 0;
        }

        public WorldGenerationConfig GetConfig(int version, WorldGenerationConfig parentConfig)
        {
            parentConfig.rendering.renderer.biomes.lavaplain.useNewLava = true;
            return parentConfig;
        }
    }
}
