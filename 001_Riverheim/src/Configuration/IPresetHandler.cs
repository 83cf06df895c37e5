namespace Riverheim.Configuration
{
	/// <summary>
	/// A preset derived from the default one: ConfigManager builds the parent's config at
	/// ParentPresetVersion and lets GetConfig change it.
	/// </summary>
	public interface IPresetHandler
	{
		bool Hidden();
		string DisplayName();
		string ParentPreset();
		int ParentPresetVersion(int version);
		int MaxSupportedVersion();
		WorldGenerationConfig GetConfig(int version, WorldGenerationConfig parentConfig);
	}
}
