/*
 * Preset handler that reuses the builtin.amur configuration at a version fixed when it is
 * constructed, then switches on the new lava rendering.
 */
namespace Riverheim.Configuration.Extensions
{
	public class ExperimentalPresetHandler : IPresetHandler
	{
		private readonly int rootPresetVersion;

		public ExperimentalPresetHandler( int rootPresetVersion )
		{
			this.rootPresetVersion = rootPresetVersion;
		}
		
		public string ParentPreset()
		{
			return "builtin.amur";
		}

		/// <summary>
		/// The requested version is ignored; every version maps to the root version.
		/// </summary>
		public int ParentPresetVersion( int version )
		{
			return this.rootPresetVersion;
		}

		public int MaxSupportedVersion()
		{
			return 0;
		}

		public WorldGenerationConfig GetConfig( int version, WorldGenerationConfig parentConfig )
		{
			var result = parentConfig;
			result.rendering.renderer.biomes.lavaplain.useNewLava = true;
			return result;
		}
	}
}
