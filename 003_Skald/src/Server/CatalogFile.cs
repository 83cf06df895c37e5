/*
 * Decides which achievement catalogue a session uses. When achievements.json is missing, Load
 * writes the defaults to it and compiles the defaults. Otherwise it parses the file into
 * AchievementDef records, compiles those into Achievement objects whose tests are closures over
 * player or world data, and logs every collected error. ParseFile and Compile share one error
 * list, so a bad entry is reported and skipped while the rest still load. If any exception occurs,
 * or nothing compiles, Load falls back to the built-in defaults for that session and leaves the
 * file alone. Serialize writes the same field names that ParseFile reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Skald.Util;

namespace Skald.Server
{
    /// <summary>
    /// The achievement catalogue, written to <c>BepInEx/config/Skald/achievements.json</c> the first time the server
    /// runs and owned by the operator from then on.
    ///
    /// Deleting the file restores the defaults; editing it takes effect on the next server start. An admin can add an
    /// entry without a rebuild because the predicate is already generic: an entry names a stat that exists and a
    /// number, and Skald has everything else.
    /// </summary>
    static class CatalogFile
    {
        /// <summary>
        /// Serialize places these lines before the JSON, so the file starts with // lines.
        /// ParseFile receives the full text, these lines included.
        /// </summary>
        const string Header = "// Skald achievements. Edit freely; the server reads this at startup.\n"
                            + "//\n"
                            + "// Every entry needs: id, title, description, type.\n"
                            + "//   \"type\": \"stat\"     - stat (a PlayerStatType name), target, unit, optional scale\n"
                            + "//                        scale divides the numbers shown, e.g. 1000 for metres -> km\n"
                            + "//   \"type\": \"playtime\" - hours on this server\n"
                            + "//   \"type\": \"biome\"    - biome: Meadows, BlackForest, Swamp, Mountain, Plains,\n"
                            + "//                        Mistlands, AshLands, DeepNorth, Ocean\n"
                            + "//   \"type\": \"key\"      - key: a world flag, e.g. defeated_bonemass (server-wide)\n"
                            + "//\n"
                            + "// Optional on any entry: \"hidden\": true, to keep it off the list until earned.\n"
                            + "//\n"
                            + "// Stat achievements count progress made on THIS server, from the moment Skald\n"
                            + "// first saw the character. Delete this file to get the defaults back.\n";

        /// <summary>
        /// The path is rebuilt from BepInEx's config folder on every call; nothing is cached.
        /// </summary>
        public static string PathFor() => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "Skald"), "achievements.json");

        public static List<Achievement> Load()
        {
            var path = PathFor();
            var errors = new List<string>();
            try
            {
                // The file is written before compiling. If writing throws, the catch below still
                // returns the compiled defaults.
                if (!File.Exists(path))
                {
                    WriteDefaults(path);
                    SkaldPlugin.Log.LogInfo("Wrote the default achievements to " + path + ". Edit it to add your own.");
                    return Compile(AchievementCatalog.Defaults(), errors);
                }
                // A syntax error or a root of the wrong shape throws instead of adding to errors.
                // The catch below then discards the whole file for this session.
                var defs = ParseFile(File.ReadAllText(path), errors);
                var compiled = Compile(defs, errors);
                // Parse and compile errors are logged together, each prefixed with the file name
                // so an operator knows where to look.
                foreach (var e in errors) SkaldPlugin.Log.LogError("achievements.json: " + e);
                // A file that compiles to nothing is handled like an unreadable one, for example
                // when every entry has an unknown type.
                if (compiled.Count == 0)
                {
                    SkaldPlugin.Log.LogError("achievements.json produced no usable achievements; using the built-in catalog for this session. The file has not been changed.");
                    return Compile(AchievementCatalog.Defaults(), new List<string>());
                }
                SkaldPlugin.Log.LogInfo("Loaded " + compiled.Count + " achievements from " + path
                    + (errors.Count > 0 ? " (" + errors.Count + " skipped, see above)" : ""));
                return compiled;
            }
            catch (Exception e)
            {
                // Covers read, parse and any other failure. The file is only ever written when it
                // did not exist, so an operator's edits are never overwritten.
                SkaldPlugin.Log.LogError("Could not read " + path + " (" + e.Message + "); "
                    + "using the built-in catalog for this session. The file has not been changed.");
                return Compile(AchievementCatalog.Defaults(), new List<string>());
            }
        }

        /// <summary>
        /// The root may be a bare array or an object holding an "achievements" array. Missing
        /// description and unit become "", scale becomes 1 and hidden becomes false.
        /// </summary>
        public static List<AchievementDef> ParseFile(string text, List<string> errors)
        {
            var root = Json.Parse(text);
            JsonValue list;
            if (root.Type == JsonValue.Kind.Array) list = root;
            else if (root.Has("achievements")) list = root.Get("achievements");
            else throw new JsonException("Expected an object with an \"achievements\" array.");
            if (list.Type != JsonValue.Kind.Array) throw new JsonException("\"achievements\" must be an array.");

            var defs = new List<AchievementDef>();
            for (int i = 0; i < list.Array.Count; i++)
            {
                var v = list.Array[i];
                // Reports a 1-based position so the number matches how an operator counts entries
                // in the file. The loop then moves on to the next entry.
                if (v.Type != JsonValue.Kind.Object) { errors.Add("entry " + (i + 1) + " is not an object."); continue; }
                // The type is lower-cased here, so "Stat" and "STAT" reach the lower-case cases in
                // Compile's switch.
                defs.Add(new AchievementDef
                {
                    Id = v.GetString("id"),
                    Title = v.GetString("title"),
                    Description = v.GetString("description", ""),
                    Type = (v.GetString("type") ?? "").ToLowerInvariant(),
                    Stat = v.GetString("stat"),
                    Target = v.GetNumber("target"),
                    Unit = v.GetString("unit", ""),
                    Scale = v.GetNumber("scale", 1),
                    Hours = v.GetNumber("hours"),
                    Biome = v.GetString("biome"),
                    Key = v.GetString("key"),
                    Hidden = v.GetBool("hidden", false)
                });
            }
            return defs;
        }

        /// <summary>
        /// The first entry with a given id wins, a missing title falls back to the id, and every
        /// entry starts as Player scope unless its type changes that. Each rejection adds a message
        /// and continues, so one bad entry never stops the rest.
        /// </summary>
        public static List<Achievement> Compile(List<AchievementDef> defs, List<string> errors)
        {
            var list = new List<Achievement>();
            var seen = new HashSet<string>();
            foreach (var d in defs)
            {
                if (string.IsNullOrEmpty(d.Id)) { errors.Add("an entry has no id; skipped."); continue; }
                // HashSet.Add returns false for an id already seen. The comparison is the default
                // case-sensitive one, so "Kills" and "kills" are both kept.
                if (!seen.Add(d.Id)) { errors.Add("'" + d.Id + "' appears more than once; the later one is skipped."); continue; }

                var a = new Achievement
                {
                    Id = d.Id,
                    Title = string.IsNullOrEmpty(d.Title) ? d.Id : d.Title,
                    Description = d.Description ?? "",
                    Hidden = d.Hidden,
                    Scope = AchievementScope.Player
                };

                // The switch is case-sensitive. ParseFile lower-cases the type, and the default
                // definitions are already lower case.
                switch (d.Type)
                {
                    case "stat":
                    {
                        PlayerStatType stat;
                        // Enum.TryParse also accepts a numeric string such as "999" that names no
                        // member. IsDefined rejects that case.
                        if (string.IsNullOrEmpty(d.Stat) || !Enum.TryParse(d.Stat, true, out stat) || !Enum.IsDefined(typeof(PlayerStatType), stat))
                        { errors.Add("'" + d.Id + "' has an unknown stat '" + d.Stat + "'; skipped."); continue; }
                        // A target of zero or less is rejected here.
                        if (d.Target <= 0) { errors.Add("'" + d.Id + "' needs a target above zero; skipped."); continue; }
                        var target = d.Target;
                        // The comparison is >=, so exactly reaching the target unlocks. For
                        // example, 100 kills against target 100 passes.
                        a.PlayerTest = rec => rec.Progress(stat) >= target;
                        a.Current = rec => rec.Progress(stat);
                        a.Target = target;
                        a.Unit = d.Unit ?? "";
                        // A scale of zero or less from the file falls back to 1, so the displayed
                        // value is never divided by zero or flipped in sign.
                        a.DisplayScale = d.Scale > 0 ? d.Scale : 1;
                        break;
                    }
                    case "playtime":
                    {
                        if (d.Hours <= 0) { errors.Add("'" + d.Id + "' needs hours above zero; skipped."); continue; }
                        // Converted once at load: 100 hours becomes 360000 seconds. A DisplayScale
                        // of 3600 with unit "h" shows the value back in hours.
                        var seconds = d.Hours * 3600;
                        a.PlayerTest = rec => rec.PlaytimeSeconds >= seconds;
                        a.Current = rec => rec.PlaytimeSeconds;
                        a.Target = seconds;
                        a.Unit = "h";
                        a.DisplayScale = 3600;
                        break;
                    }
                    case "biome":
                    {
                        Heightmap.Biome biome;
                        // Parsing is case-insensitive, so "ashlands" matches AshLands. None is
                        // refused because it names no place to reach.
                        if (string.IsNullOrEmpty(d.Biome) || !Enum.TryParse(d.Biome, true, out biome) || biome == Heightmap.Biome.None)
                        { errors.Add("'" + d.Id + "' has an unknown biome '" + d.Biome + "'; skipped."); continue; }
                        // Stored as an int because the player record's Biomes set holds int ids.
                        var biomeId = (int)biome;
                        a.PlayerTest = rec => rec.Biomes.Contains(biomeId);
                        a.BiomeId = biomeId;
                        // Announcer.PlayerUnlock uses this name in the first-to-reach banner.
                        a.BiomeName = Pretty(biome);
                        break;
                    }
                    case "key":
                    {
                        if (string.IsNullOrEmpty(d.Key)) { errors.Add("'" + d.Id + "' needs a key; skipped."); continue; }
                        var key = d.Key;
                        // Key entries are judged against the world's GlobalKeys rather than any
                        // player record, and WorldCount counts them.
                        a.Scope = AchievementScope.World;
                        a.WorldTest = world => world.GlobalKeys.Contains(key);
                        break;
                    }
                    default:
                        // This also catches entries with no "type" field, because ParseFile turns
                        // a missing type into an empty string.
                        errors.Add("'" + d.Id + "' has unknown type '" + d.Type + "'; expected stat, playtime, biome or key. Skipped.");
                        continue;
                }
                // Reached only by a break. Every rejection above uses continue and skips this add.
                list.Add(a);
            }
            return list;
        }

        /// <summary>
        /// Only these four names are spaced or renamed; any other biome uses its enum name
        /// unchanged, so Swamp stays "Swamp".
        /// </summary>
        static string Pretty(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.BlackForest: return "Black Forest";
                case Heightmap.Biome.AshLands: return "Ashlands";
                case Heightmap.Biome.DeepNorth: return "Deep North";
                case Heightmap.Biome.Mountain: return "Mountains";
                default: return biome.ToString();
            }
        }

        public static void WriteDefaults(string path)
        {
            var dir = Path.GetDirectoryName(path);
            // Creates the Skald folder under the config folder on the first run.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Overwrites whatever is at the path. Load calls this only when the file does not
            // exist.
            File.WriteAllText(path, Serialize(AchievementCatalog.Defaults()));
        }

        /// <summary>
        /// Writes only the fields each type uses. Unit is left out when empty, scale when it is 1
        /// and hidden when false, and ParseFile's defaults restore them. So walk_100k gets "scale":
        /// 1000, while kills_100 has no scale field.
        /// </summary>
        public static string Serialize(List<AchievementDef> defs)
        {
            var arr = JsonValue.NewArray();
            foreach (var d in defs)
            {
                var o = JsonValue.NewObject();
                o.Set("id", JsonValue.Of(d.Id));
                o.Set("title", JsonValue.Of(d.Title));
                o.Set("description", JsonValue.Of(d.Description ?? ""));
                o.Set("type", JsonValue.Of(d.Type));
                // An unrecognised type gets only the common fields.
                switch (d.Type)
                {
                    case "stat":
                        o.Set("stat", JsonValue.Of(d.Stat));
                        o.Set("target", JsonValue.Of(d.Target));
                        if (!string.IsNullOrEmpty(d.Unit)) o.Set("unit", JsonValue.Of(d.Unit));
                        if (d.Scale != 1) o.Set("scale", JsonValue.Of(d.Scale));
                        break;
                    case "playtime":
                        o.Set("hours", JsonValue.Of(d.Hours));
                        break;
                    case "biome":
                        o.Set("biome", JsonValue.Of(d.Biome));
                        break;
                    case "key":
                        o.Set("key", JsonValue.Of(d.Key));
                        break;
                }
                if (d.Hidden) o.Set("hidden", JsonValue.Of(true));
                arr.Add(o);
            }
            var root = JsonValue.NewObject();
            root.Set("achievements", arr);
            var sb = new StringBuilder();
            sb.Append(Header);
            sb.Append(Json.Write(root, 0));
            // Ends the file with a newline after the JSON.
            sb.Append('\n');
            return sb.ToString();
        }
    }
}
