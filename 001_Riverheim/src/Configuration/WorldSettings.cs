/*
 * Record that pairs a preset name and version with optional features and typed parameters; the
 * two-argument constructor gives both arrays empty instances.
 */
using System;
using Valheim.SettingsGui;

namespace Riverheim.Configuration
{
	/// <summary>
	/// Record equality compares Features and Parameters by array reference, so two instances whose
	/// separate arrays hold equal contents are not equal.
	/// </summary>
	public record WorldSettings
	{
		public record Feature
		{
			public Feature( string name, int version )
			{
				this.Name = name;
				this.Version = version;
			}

			public string Name { get; }

			public int Version { get; }
		}

		public enum SettingType
		{
			String,
			Int,
			Bool,
			Float,
			Double,
		}

		public record Parameter
		{
			public Parameter( string name, WorldSettings.SettingType type, object value )
			{
				this.Name = name;
				this.Type = type;
				this.Value = value;
			}

			public string Name { get; }

			public WorldSettings.SettingType Type { get; }

			/// <summary>
			/// Value is an untyped object, and nothing here checks that it matches Type.
			/// </summary>
			public object Value { get; }
		}

		public WorldSettings( string preset, int presetVersion ) : this( preset, presetVersion, Array.Empty<WorldSettings.Feature>(), Array.Empty<WorldSettings.Parameter>() )
		{
		}

		public WorldSettings( string preset, int presetVersion, WorldSettings.Feature[] features, WorldSettings.Parameter[] parameters )
		{
			this.Preset = preset;
			this.PresetVersion = presetVersion;
			this.Features = features;
			this.Parameters = parameters;
		}

		public string Preset { get; }

		public int PresetVersion { get; }

		public WorldSettings.Feature[] Features { get; }

		public WorldSettings.Parameter[] Parameters { get; }
	}
}
