/*
 * Serializes WorldSettings into a ZPackage and back as a count followed by name/value pairs.
 * WorldSettingSerialization converts between the settings object and its flat list. Its
 * GetSettingType lookup on each name decides how the value is written and read, so both sides
 * depend on the same name-to-type mapping and on reading pairs in the order they were written.
 */
using System;
using Riverheim.Configuration;
using UnityEngine;

namespace Riverheim.Plugin {
    internal static class ZPackageExtensions {
        public static void Write(this ZPackage package, WorldSettings settingsObject) {
            var saveData = WorldSettingSerialization.Serialize(settingsObject);
            package.WriteNumItems(saveData.Length);
            foreach (var setting in saveData) {
                package.Write(setting.name);
                // The value's wire type comes from the name, not from the stored object. Each cast
                // unboxes, so the boxed value must be exactly that type.
                switch (WorldSettingSerialization.GetSettingType(setting.name)) {
                    case WorldSettings.SettingType.String:
                        package.Write((string)setting.value);
                        break;
                    case WorldSettings.SettingType.Int:
                        package.Write((int)setting.value);
                        break;
                    case WorldSettings.SettingType.Bool:
                        package.Write((bool)setting.value);
                        break;
                    case WorldSettings.SettingType.Float:
                        package.Write((float)setting.value);
                        break;
                    case WorldSettings.SettingType.Double:
                        package.Write((double)setting.value);
                        break;
                    // A setting type outside the five handled kinds throws, leaving the package
                    // partly written.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public static WorldSettings ReadWorldSettings(this ZPackage package) {
            var itemCount = package.ReadNumItems();
            var settings = new WorldSettingSerialization.Setting[itemCount];
            for (var j = 0; j < itemCount; j++) {
                var name = package.ReadString();
                var settingType = WorldSettingSerialization.GetSettingType(name);
                // A name of unknown type throws here, since the size of its value, and so
                // everything after it in the stream, cannot be read.
                object value = settingType switch {
                    WorldSettings.SettingType.String => package.ReadString(),
                    WorldSettings.SettingType.Int => package.ReadInt(),
                    WorldSettings.SettingType.Bool => package.ReadBool(),
                    WorldSettings.SettingType.Float => package.ReadSingle(),
                    WorldSettings.SettingType.Double => package.ReadDouble(),
                    _ => throw new ArgumentOutOfRangeException()
                };
                settings[j] = new WorldSettingSerialization.Setting {
                    name = name,
                    value = value
                };
            }

            return WorldSettingSerialization.Deserialize(settings);
        }
    }
}
