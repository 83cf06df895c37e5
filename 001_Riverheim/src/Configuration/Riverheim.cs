/*
 * Turns WorldSettings into a compact binary record and back. Serialize collects the preset name
 * and version as named settings, and Write emits a one-byte count followed by each name and a
 * value whose encoding GetSettingType picks from that name. Deserialize applies the same layout in
 * reverse through Read, turns stream failures into Error and rejects leftover bytes. Build then
 * rebuilds the record and passes it through ConfigManager validation. Write and Read must stay in
 * step, and a name GetSettingType does not know stops both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Riverheim.Configuration;

namespace Riverheim.Configuration
{
    public static class WorldSettingSerialization
    {
        /// <summary>
        /// Serialize and Deserialize report bad data with this one exception type; stream and
        /// format failures during reading are wrapped into it.
        /// </summary>
        public class Error : Exception
        {
            public Error(string msg) : base(msg)
            {
            }
        }

        /// <summary>
        /// One name/value pair as it appears in the byte layout; value holds the boxed C# type that
        /// matches the name's SettingType.
        /// </summary>
        private struct Setting
        {
            public string name;
            public object value;
        }

        /// <summary>
        /// 0xFF &gt;&gt; 1 is 127, the largest count Write accepts for the single count byte.
        /// </summary>
        private const int MAX_SETTING_COUNT = 0xFF >> 1;

        private const string SETTING_PRESET = "preset";
        private const string SETTING_PRESET_VERSION = "preset.version";

        /// <summary>
        /// Write and Read share this lookup, so this table alone fixes each name's encoding. An
        /// unknown name throws Error on either side.
        /// </summary>
        private static WorldSettings.SettingType GetSettingType(string settingName)
        {
            if (settingName == SETTING_PRESET)
            {
                return WorldSettings.SettingType.String;
            }

            if (settingName == SETTING_PRESET_VERSION)
            {
                return WorldSettings.SettingType.Int;
            }

            throw new Error($"setting {settingName} is unknown to the runtime");
        }

        public static byte[] Serialize(WorldSettings settings)
        {
            using (var memoryStream = new MemoryStream())
            using (var writer = new BinaryWriter(memoryStream))
            {
                Write(writer, Collect(settings));
                // Flush pushes any buffered bytes into the MemoryStream before ToArray copies its
                // contents out.
                writer.Flush();
                return memoryStream.ToArray();
            }
        }

        public static WorldSettings Deserialize(byte[] data)
        {
            if (data == null)
                throw new Error("settings data is missing");

            using (var memoryStream = new MemoryStream(data, writable: false))
            using (var reader = new BinaryReader(memoryStream))
            {
                Setting[] settings;
                // EndOfStreamException derives from IOException, so its handler must come first or
                // truncated data would be reported as malformed. An Error thrown by GetSettingType
                // matches neither handler and passes through unchanged.
                try
                {
                    settings = Read(reader);
                }
                catch (EndOfStreamException)
                {
                    throw new Error("settings data is truncated");
                }
                catch (Exception e) when (
                    e is IOException ||
                    e is FormatException ||
                    e is ArgumentException)
                {
                    throw new Error($"settings data is malformed: {e.Message}");
                }

                // we want to know if the stream wasn't fully read from
                if (memoryStream.Position != memoryStream.Length)
                {
                    // For a valid 20-byte payload followed by 3 extra bytes, Position stops at 20
                    // and Length is 23, so the message reports 3 trailing bytes.
                    throw new Error($"settings data has {memoryStream.Length - memoryStream.Position} trailing " +
                                    $"bytes");
                }

                return Build(settings);
            }
        }

        private static void Write(BinaryWriter writer, List<Setting> settings)
        {
            if (settings.Count > MAX_SETTING_COUNT)
                throw new Error($"cannot serialize {settings.Count} settings, at most {MAX_SETTING_COUNT} are " +
                                $"supported");

            // Each setting then writes its name as a length-prefixed string, followed by the value
            // in its type's form; an Int, for example, takes four little-endian bytes.
            writer.Write((byte)settings.Count);
            foreach (var setting in settings)
            {
                writer.Write(setting.name);
                switch (GetSettingType(setting.name))
                {
                    case WorldSettings.SettingType.String:
                        writer.Write((string)setting.value);
                        break;
                    case WorldSettings.SettingType.Int:
                        writer.Write((int)setting.value);
                        break;
                    case WorldSettings.SettingType.Bool:
                        writer.Write((bool)setting.value);
                        break;
                    case WorldSettings.SettingType.Float:
                        writer.Write((float)setting.value);
                        break;
                    case WorldSettings.SettingType.Double:
                        writer.Write((double)setting.value);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        private static Setting[] Read(BinaryReader reader)
        {
            // The array size comes straight from the first byte. A count of 0 yields an empty
            // array, which Build then rejects for lacking a preset.
            var settings = new Setting[reader.ReadByte()];

            for (var i = 0; i < settings.Length; i++)
            {
                var name = reader.ReadString();
                // The name decides how many bytes the value takes, so parsing cannot skip an
                // unknown name and stops here.
                var type = GetSettingType(name);

                var value = type switch
                {
                    WorldSettings.SettingType.String => (object)reader.ReadString(),
                    WorldSettings.SettingType.Int => (object)reader.ReadInt32(),
                    WorldSettings.SettingType.Bool => (object)reader.ReadBoolean(),
                    WorldSettings.SettingType.Float => (object)reader.ReadSingle(),
                    WorldSettings.SettingType.Double => (object)reader.ReadDouble(),
                    _ => throw new ArgumentOutOfRangeException(),
                };

                settings[i] = new Setting {name = name, value = value};
            }

            return settings;
        }

        private static WorldSettings Build(Setting[] settings)
        {
            var dict = new Dictionary<string, object>();
            foreach (var s in settings)
            {
                // A repeated name keeps its last value instead of failing.
                dict[s.name] = s.value;
            }

            if (!dict.TryGetValue(SETTING_PRESET, out var presetRaw))
                throw new Error("Missing preset");
            // For data from Read this cast holds, because Read produced the value through the
            // String branch for this exact name.
            string preset = (string)presetRaw;

            if (!dict.TryGetValue(SETTING_PRESET_VERSION, out var presetVersionRaw))
                throw new Error("Missing preset version");
            int presetVersion = (int)presetVersionRaw;

            var worldSettings = new WorldSettings(preset, presetVersion);
            // Well-formed bytes are still rejected when ConfigManager.Validate refuses the rebuilt
            // settings, and its message becomes the Error text.
            if (!ConfigManager.Validate(worldSettings, out var err))
                throw new Error(err);
            return worldSettings;
        }

        private static List<Setting> Collect(WorldSettings settings)
        {
            // Preset and version always come first, in this order. Read does not depend on the
            // order, because Build looks both up by name.
            var result = new List<Setting>
            {
                new Setting {name = SETTING_PRESET, value = settings.Preset},
                new Setting {name = SETTING_PRESET_VERSION, value = settings.PresetVersion},
            };

            foreach (var feature in settings.Features)
            {
                throw new NotImplementedException("custom features are not supported yet");
            }

            foreach (var param in settings.Parameters)
            {
                throw new NotImplementedException("custom parameters are not supported yet");
            }

            return result;
        }
    }

    /// <summary>
    /// Settings specified when generating a new world.
    /// </summary>
    public record WorldSettings(string Preset, int PresetVersion, WorldSettings.Feature[] Features,
        WorldSettings.Parameter[] Parameters)
    {
        /// <summary>
        /// Build uses this form, which supplies empty feature and parameter arrays.
        /// </summary>
        public WorldSettings(string preset, int presetVersion) : this(preset, presetVersion, Array.Empty<Feature>(),
            Array.Empty<Parameter>())
        {
        }

        /// <summary>
        /// Known setting types
        /// Mapped from the respective C# types
        /// </summary>
        public enum SettingType
        {
            String,
            Int,
            Bool,
            Float,
            Double,
        }

        /// <param name="Name">Name of the feature</param>
        /// <param name="Version">Version of the feature</param>
        public record Feature(string Name, int Version);

        /// <summary>
        /// Describes a setting that you can modify.
        /// </summary>
        /// <param name="Name">Name of the parameter (referenced in the config)</param>
        /// <param name="Type">Type (what you're allowed to pass in as the value)</param>
        /// <param name="Value">parameter value</param>
        /// <remarks>
        /// Value should not be a generic object but rather a union of certain types, but I don't really want to write
        /// weird serialization backends for that, so we have this duplicated struct. It doesn't really matter, since
        /// the config is validated, so we'll make sure it's always valid. The effort makes sure that our created
        /// WorldSettings instances are always valid?
        /// </remarks>
        public record Parameter(string Name, WorldSettings.SettingType Type, object Value);
    }
}
