/*
 * Converts WorldSettings to and from a flat array of named values. Serialize writes only the
 * preset name and its version. Deserialize collects entries by name, rebuilds WorldSettings from
 * those two values and requires ConfigManager.Validate to accept the result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Valheim.SettingsGui;

namespace Riverheim.Configuration
{
	public static class WorldSettingSerialization
	{
		public class Error : Exception
		{
			public Error( string msg ) : base( msg ) { }
		}

		public struct Setting
		{
			public string name;
			public object value;
		}

		private const string SETTING_PRESET = "preset";
		private const string SETTING_PRESET_VERSION = "preset.version";

		/// <summary>
		/// Only the two preset keys are known; any other name throws Error instead of falling back
		/// to a default type.
		/// </summary>
		public static WorldSettings.SettingType GetSettingType( string settingName )
		{
			return settingName switch
			{
				SETTING_PRESET => WorldSettings.SettingType.String,
				SETTING_PRESET_VERSION => WorldSettings.SettingType.Int,
				_ => throw new WorldSettingSerialization.Error( $"setting {settingName} is unknown to the runtime" )
			};
		}

		public static WorldSettings Deserialize( WorldSettingSerialization.Setting[] settings )
		{
			var dict = new Dictionary<string, object>();

			foreach ( var setting in settings )
			{
				// The indexer overwrites, so when a name repeats the last entry wins.
				dict[setting.name] = setting.value;
			}

			// Get preset name
			if ( !dict.TryGetValue( SETTING_PRESET, out var preset ) )
				throw new WorldSettingSerialization.Error( "Missing preset" );
			// A value that is not a string makes this cast throw InvalidCastException rather than
			// Error.
			var presetName = (string) preset;

			// Get preset version
			if ( !dict.TryGetValue( SETTING_PRESET_VERSION, out var presetVersion ) )
				throw new WorldSettingSerialization.Error( "Missing preset version" );

			// The version must be a boxed int; a boxed long, for example, fails this unboxing
			// cast.
			var result = new WorldSettings( presetName, (int) presetVersion );

			// Its message becomes the Error text when validation fails.
			if ( !ConfigManager.Validate( result, out var msg ) )
				throw new WorldSettingSerialization.Error( msg );

			return result;
		}

		public static WorldSettingSerialization.Setting[] Serialize( WorldSettings settings )
		{
			var settingValues = new List<WorldSettingSerialization.Setting>()
			{
				new WorldSettingSerialization.Setting() { name = SETTING_PRESET, value = settings.Preset },
				new WorldSettingSerialization.Setting() { name = SETTING_PRESET_VERSION, value = settings.PresetVersion }
			};

			// The first feature or parameter found throws, so only settings whose two arrays are
			// both empty serialize.
			foreach ( var feature in settings.Features )
				throw new NotImplementedException( "custom features are not supported yet" );

			foreach ( var parameter in settings.Parameters )
				throw new NotImplementedException( "custom parameters are not supported yet" );

			return settingValues.ToArray();
		}
	}
}
