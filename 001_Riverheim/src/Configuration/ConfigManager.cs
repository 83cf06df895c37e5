/*
 * Keeps a static table of preset handlers beside the built-in default preset, which lives outside
 * the table. A config is built by taking the master config and applying the default preset's
 * version layers. For a handler preset, that result goes to the handler with the version the
 * handler maps to. Validation checks the preset and its version limit, then features and
 * parameters, and stops at the first failure. Registration goes to the first caller for each
 * preset id and accepts only handlers whose parent is the default preset.
 */
using System;
using System.Collections.Generic;
using Riverheim.Util;
using Riverheim.Configuration.Extensions;

namespace Riverheim.Configuration
{
    /// <summary>
    /// Manages world generation preset configurations. Provides default world generation settings, as well as a means of loading preset configurations and the methods for converting a preset into a WorldGenerationConfig object.
    /// </summary>
	public static class ConfigManager
	{
		public const string PRESET_DEFAULT = "builtin.amur";
		public const string PRESET_DEFAULT_NAME = "Default";
		public const string PRESET_EXPERIMENTAL = "builtin.experimental";

		/// <summary>
		/// Highest version of the default preset. ValidatePreset accepts versions up to it, and
		/// GetDefaultConfig layers changes for versions 1 and 2.
		/// </summary>
		public const int PRESET_DEFAULT_VERSION = 2;


		private static readonly Dictionary<string, IPresetHandler> PresetHandlers = new Dictionary<string, IPresetHandler>();

		static ConfigManager()
		{
			// Runs on the class's first use, so the experimental preset is in the table unless it
			// is unregistered.
			RegisterPresetHandler(PRESET_EXPERIMENTAL, new ExperimentalPresetHandler(2));
		}


		public readonly struct PresetInfo
		{
			public string Id { get; }
			public string DisplayName { get; }
			public bool Hidden { get; }

			public PresetInfo(string id, string displayName, bool hidden = false)
			{
				Id = id;
				DisplayName = displayName;
				Hidden = hidden;
			}
		}



		/// <summary>
		/// Latest default preset with no features or parameters, so it passes Validate.
		/// </summary>
		public static WorldSettings DefaultWorldSettings()
		{
			return new WorldSettings(PRESET_DEFAULT, PRESET_DEFAULT_VERSION, Array.Empty<WorldSettings.Feature>(), Array.Empty<WorldSettings.Parameter>());
		}

		public static IEnumerable<PresetInfo> GetAvailablePresets()
		{
			// The default comes first, then handlers in dictionary order. Hidden presets are still
			// returned, with their flag, for the caller to filter.
			yield return new PresetInfo(PRESET_DEFAULT, PRESET_DEFAULT_NAME);
			foreach (var (id, handler) in PresetHandlers)
				yield return new PresetInfo(id, handler.DisplayName(), handler.Hidden());
		}


		public static bool RegisterPresetHandler(string presetName, IPresetHandler presetHandler)
		{
			// When the id is taken, returns false and keeps the existing handler; the parent check
			// runs only for new ids.
			if (PresetHandlers.ContainsKey(presetName))
				return false;
			
			if (presetHandler.ParentPreset() != PRESET_DEFAULT)
				throw new NotImplementedException("Inheriting non-master presets not supported at this time");
			
			PresetHandlers[presetName] = presetHandler;
			return true;
		}

		public static bool UnregisterPresetHandler(string presetName, IPresetHandler presetHandler)
		{
			// Removal needs the same handler instance that was registered, so a different handler
			// under that id is left in place.
			if (PresetHandlers.TryGetValue(presetName, out var registeredHandler) && presetHandler == registeredHandler)
			{
				PresetHandlers.Remove(presetName);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Generate a full configuration object from WorldGenerationSettings. Default configuration values are filled where none are otherwise specified.
		/// </summary>
		/// <param name="settings">WorldGenerationSettings to base the configuration on.</param>
		/// <returns>WorldGenerationConfig object (A preset of world generation configuration variables).</returns>
		/// <exception cref="ArgumentOutOfRangeException">Thrown when an unknown preset is specified.</exception>
		public static WorldGenerationConfig GetConfig(WorldSettings settings)
		{
			// The default preset is built straight from its version, without any handler.
			if (settings.Preset == PRESET_DEFAULT)
				return GetDefaultConfig(settings.PresetVersion);
			
			// The handler gets its own version plus a default config at the parent version it
			// picks. For example, a ParentPresetVersion of 1 gives a base with only the version-1
			// changes.
			if (PresetHandlers.TryGetValue(settings.Preset, out var handler))
				return handler.GetConfig(settings.PresetVersion, GetDefaultConfig(handler.ParentPresetVersion(settings.PresetVersion)));
			
			throw new ArgumentOutOfRangeException();
		}

		/// <summary>
		/// Checks a WorldSettings object against a set of predefined allowed preset names and parameters in <c>Features</c> and <c>Parameters</c> variables.
		/// </summary>
		/// <param name="settings">WorldGenerationSettings to validate.</param>
		/// <param name="message">String containing an error message if validation fails. Empty if successful.</param>
		/// <returns>True if validation succeeded. Otherwise false.</returns>
		public static bool Validate(WorldSettings settings, out string message)
		{
			// Every failing check overwrites this, so it stays empty only on success.
			message = "";

			// Checks run in the order preset, features, parameters, and the first failure returns
			// with its message.
			if (!ValidatePreset(settings.Preset, settings.PresetVersion, ref message))
				return false;

			foreach (var feature in settings.Features)
				if (!ValidateFeature(feature, ref message))
					return false;

			foreach (var parameter in settings.Parameters)
				if (!ValidateParameter(parameter, ref message))
					return false;

			return true;
		}

		/// <summary>
		/// Throws for an unknown preset id. For a handler preset, the current version is the
		/// handler's highest supported one.
		/// </summary>
		public static int GetCurrentVersion(string preset)
		{
			if (preset == PRESET_DEFAULT)
				return PRESET_DEFAULT_VERSION;
			
			if (!PresetHandlers.TryGetValue(preset, out var handler))
				throw new ArgumentOutOfRangeException(nameof(preset));
			
			return handler.MaxSupportedVersion();
		}

		public static bool TryGetLatestSettings(string preset, out WorldSettings settings)
		{
			settings = null;
			// Checked before GetCurrentVersion so that an unknown id returns false with null
			// settings instead of throwing.
			if (preset != PRESET_DEFAULT && !PresetHandlers.ContainsKey(preset))
				return false;

			settings = new WorldSettings(preset, GetCurrentVersion(preset));
			return true;
		}



		/// <summary>
		/// Returns the master configuration - a world preset that has all properties defined explicitly.
		/// </summary>
		private static WorldGenerationConfig GetMasterConfig()
		{
			return new WorldGenerationConfig()
			{
				common = DefaultConfig.CommonConfig(),
				world = DefaultConfig.Config(),
				rendering = DefaultConfig.RenderingConfig()
			};
		}

		/// <summary>
		/// Generate a full configuration object for the given version of the default preset.
		/// </summary>
		/// <param name="version">Version of the default preset to base the configuration on.</param>
		/// <returns>WorldGenerationConfig object (A preset of world generation configuration variables).</returns>
		private static WorldGenerationConfig GetDefaultConfig(int version)
		{
			// Layers add up. Version 0 is the master config, 1 adds the river, incline and swamp
			// changes, and 2 also adds the forest split. Versions above 2 get the same result as
			// 2, and negative versions get the master config.
			var result = GetMasterConfig();

			if (version > 0)
			{
				result.world.rivers.meander.main.riverAmplitude = 1.35;
				result.world.height.incline.main.land.penalties.barrierMargin = 0.145;
				result.world.biomes.affinity.main.swamp.roughness.count = 3;
				result.world.biomes.affinity.main.swamp.roughness.p2 = new Rpoint2(1, -100);
				result.world.biomes.affinity.main.swamp.neighborHeight = new StaticArray<Rpoint2>(new[] { new Rpoint2(40, 0), new Rpoint2(60, -50) });
			}

			if (version > 1)
			{
				// Moves 2.5 of weight from forest to forestLowlands. forestLowlands is assigned
				// rather than added to, so its master value is replaced.
				double wgdiff = 2.5;
				result.world.biomes.competitivePlacement.main.biomes.forest.weight -= wgdiff;
				result.world.biomes.competitivePlacement.main.biomes.forestLowlands.weight = wgdiff;
			}

			return result;
		}



		/// <summary>
		/// Checks a preset name for an exact match against a predefined set of allowed preset names.
		/// </summary>
		/// <param name="preset">Preset name to validate.</param>
		/// <param name="message">String containing an error message if validation fails.</param>
		/// <returns>True if validation succeeded. Otherwise false.</returns>
		private static bool ValidatePreset(string preset, int presetVersion, ref string message)
		{
			if (preset == PRESET_DEFAULT)
			{
				// Only an upper bound is checked, so zero and negative versions pass.
				if (presetVersion > PRESET_DEFAULT_VERSION)
				{
					message = $"Unsupported preset version '{presetVersion}' for preset '{preset}'";
					return false;
				}
				return true;
			}

			if (PresetHandlers.TryGetValue(preset, out var handler))
			{
				if (presetVersion > handler.MaxSupportedVersion())
				{
					message = $"Unsupported preset version '{presetVersion}' for preset '{preset}'";
					return false;
				}
				else
					return true;
			}

			// Reached when the id is neither the default preset nor a registered one.
			message = $"Unknown preset '{preset}'";
			return false;
		}

		/// <summary>
		/// Checks a feature name for an exact match against a predefined set of allowed feature names. This method currently just returns false due to there being no valid feature to validate against.
		/// </summary>
		/// <param name="feature">Feature name to validate.</param>
		/// <param name="message">String containing an error message if validation fails.</param>
		/// <returns>True if validation succeeded. Otherwise false.</returns>
		private static bool ValidateFeature(WorldSettings.Feature feature, ref string message)
		{
			// Since this always fails, any non-empty Features list makes Validate return false.
			message = $"Unknown feature '{feature.Name}'";
			return false;
		}

		/// <summary>
		/// Checks a parameter name for an exact match against a predefined set of allowed parameter names. This method currently just returns false due to there being no valid parameter to validate against.
		/// </summary>
		/// <param name="parameter">Parameter name to validate.</param>
		/// <param name="message">String containing an error message if validation fails.</param>
		/// <returns>True if validation succeeded. Otherwise false.</returns>
		private static bool ValidateParameter(WorldSettings.Parameter parameter, ref string message)
		{
			// Likewise, any non-empty Parameters list fails Validate.
			message = $"Unknown parameter '{parameter.Name}'";
			return false;
		}
	}
}
