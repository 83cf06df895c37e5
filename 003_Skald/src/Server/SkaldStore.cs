/*
 * Holds all tracked state for players and the world in two static objects, and moves it to and
 * from one tab separated file per world. TryLoad has to wait until the game's network object and
 * world exist. It then clears memory, reads the file (or the .bak beside it) and hands each line
 * to a parser picked by the line's first field. Other code changes the records and calls
 * MarkDirty, though GetOrCreate marks itself. Save writes only when something is dirty or the save
 * is forced, and a read failure sets Failed, which blocks loading and saving until Unload clears
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Skald.Server
{
    /// <summary>
    /// Per player state, held in SkaldStore.Players under PlayerId. Each field is written by
    /// Serialize under its own tag and read back by ParsePlayer, so a new field needs both or it is
    /// lost on restart.
    /// </summary>
    internal sealed class PlayerRecord
    {
        public long PlayerId;
        public string Name = "";
        public double PlaytimeSeconds;
        public bool Baselined;
        /// <summary>
        /// Stat values at the first sighting, keyed by the int of PlayerStatType. Progress
        /// subtracts these from Totals.
        /// </summary>
        public readonly Dictionary<int, float> Baseline = new Dictionary<int, float>();
        public readonly Dictionary<int, float> Totals = new Dictionary<int, float>();
        public readonly HashSet<string> Unlocked = new HashSet<string>();
        /// <summary>
        /// A missing or zero time is left off the saved unlock line, so it reads back as no time at
        /// all.
        /// </summary>
        public readonly Dictionary<string, long> UnlockTimes = new Dictionary<string, long>();
        public readonly HashSet<int> Biomes = new HashSet<int>();
        /// <summary>
        /// Zero means never recorded. It is saved only when non-zero, and Returns.Check ignores any
        /// value of zero or less.
        /// </summary>
        public long LastSeen;
        public int DeathCount;
        public readonly Dictionary<int, int> DeathsByCause = new Dictionary<int, int>();
        /// <summary>
        /// Lifetime deaths per killer key. Nemesis.OnDeath stops adding new keys once
        /// MaxKillerKinds are present.
        /// </summary>
        public readonly Dictionary<string, int> KillerDeaths = new Dictionary<string, int>();
        /// <summary>
        /// Saved only as the sixth field of a killer line, so a name whose key has no KillerDeaths
        /// entry is not written.
        /// </summary>
        public readonly Dictionary<string, string> KillerNames = new Dictionary<string, string>();
        /// <summary>
        /// Deaths to each killer since the last vengeance. Nemesis.OnKill sets an entry back to 0.
        /// </summary>
        public readonly Dictionary<string, int> NemesisCount = new Dictionary<string, int>();
        public readonly HashSet<string> Nemeses = new HashSet<string>();
        /// <summary>
        /// World seconds alive so far. Streaks.Advance adds to it and Streaks.End resets it to 0.
        /// </summary>
        public double StreakWorldSeconds;
        public double BestStreakWorldSeconds;
        /// <summary>
        /// Highest streak milestone already announced, so Streaks.Advance only fires for a larger
        /// one.
        /// </summary>
        public int StreakMilestone;
        public double RecapPlaytime;

        // What this config leaves the player with. Lifetime totals when counting lifetime, otherwise
        // only what was added since the first sighting, so relogging mid harvest is not credited.
        public float Progress(PlayerStatType stat)
        {
            int key = (int)stat;
            if (!Totals.TryGetValue(key, out float total))
            {
                return 0f;
            }

            // The config value is read on every call, so changing it changes what is reported
            // without touching stored data.
            if (SkaldConfig.CountLifetimeStats.Value)
            {
                return total;
            }

            // In since-first-sighting mode, a player with no baseline yet has earned nothing
            // countable.
            if (!Baselined)
            {
                return 0f;
            }

            // A stat with no baseline entry counts from 0. For example, baseline 40 and total 55
            // give 15, while a total that fell below its baseline gives 0 rather than a negative
            // number.
            float baseline = Baseline.TryGetValue(key, out float b) ? b : 0f;
            float delta = total - baseline;
            return delta > 0f ? delta : 0f;
        }
    }

    /// <summary>
    /// One entry in the world's rolling death log, saved as a death line with fields in this order:
    /// time, player id, hit type, killer key, killer name.
    /// </summary>
    internal sealed class DeathEvent
    {
        public long Time;
        public long PlayerId;
        public int HitType;
        public string KillerKey = "";
        public string KillerName = "";
    }

    /// <summary>
    /// World wide state, kept as the single SkaldStore.World. Clear resets each field before every
    /// load.
    /// </summary>
    internal sealed class WorldRecord
    {
        public readonly HashSet<string> GlobalKeys = new HashSet<string>();
        public readonly HashSet<string> Unlocked = new HashSet<string>();
        public readonly Dictionary<string, long> UnlockTimes = new Dictionary<string, long>();
        /// <summary>
        /// Maps a biome number to a string. Each entry is saved as one firstbiome line.
        /// </summary>
        public readonly Dictionary<int, string> FirstBiome = new Dictionary<int, string>();
        public readonly List<DeathEvent> Deaths = new List<DeathEvent>();
        public long LastRecap;
        /// <summary>
        /// Saved together on one statusmsg line, and only when the message is non-empty, so a
        /// webhook without a message is not kept.
        /// </summary>
        public string StatusMessage = "";
        public string StatusWebhook = "";

        // Whether the one-time baseline of deaths already in the world has been taken.
        public bool Seeded;

        public const int MaxDeaths = 1000;

        /// <summary>
        /// Keeps only the newest MaxDeaths entries by dropping the oldest from the front. At 1001
        /// entries, RemoveRange(0, 1) removes the first one. Parsing also goes through here, so a
        /// longer log in the file is trimmed on load.
        /// </summary>
        public void AddDeath(DeathEvent death)
        {
            Deaths.Add(death);
            if (Deaths.Count > MaxDeaths)
            {
                Deaths.RemoveRange(0, Deaths.Count - MaxDeaths);
            }
        }
    }

    // State lives in one tab separated UTF-8 file per world, so it is readable in any text editor and
    // nothing needs a database or the Newtonsoft.Json assembly. Saves go to a temp file which replaces
    // the real one, with a backup beside it, so a crash mid write cannot leave a half-written save.
    internal static class SkaldStore
    {
        public static readonly Dictionary<long, PlayerRecord> Players = new Dictionary<long, PlayerRecord>();
        public static readonly WorldRecord World = new WorldRecord();

        public static bool Loaded { get; private set; }
        public static bool Failed { get; private set; }
        public static string FilePath => _path;

        private static string _path;
        /// <summary>
        /// Set by MarkDirty, by GetOrCreate and by a load recovered from the backup. Cleared by
        /// Clear and by a Save that completes.
        /// </summary>
        private static bool _dirty;

        public static void MarkDirty()
        {
            _dirty = true;
        }

        /// <summary>
        /// A null or empty name never overwrites a stored one, and a new record made with a null
        /// name gets "". ParsePlayer calls this with null to create records while loading.
        /// </summary>
        public static PlayerRecord GetOrCreate(long playerId, string name)
        {
            if (!Players.TryGetValue(playerId, out PlayerRecord rec))
            {
                rec = new PlayerRecord { PlayerId = playerId, Name = name ?? "" };
                Players[playerId] = rec;
                _dirty = true;
            }
            else if (!string.IsNullOrEmpty(name) && rec.Name != name)
            {
                rec.Name = name;
                _dirty = true;
            }
            return rec;
        }

        /// <summary>
        /// An exact case-insensitive match wins wherever it sits. Otherwise the first prefix match
        /// in enumeration order is returned. With "Bjorn" and "Bjornsson" stored, "bjorn" finds
        /// Bjorn and "bjorns" finds Bjornsson.
        /// </summary>
        public static PlayerRecord FindByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            PlayerRecord prefix = null;
            foreach (PlayerRecord rec in Players.Values)
            {
                if (string.Equals(rec.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return rec;
                }
                if (prefix == null && rec.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                {
                    prefix = rec;
                }
            }
            return prefix;
        }

        /// <summary>
        /// Returns NotReady until the world can be resolved, so callers can retry. Once Loaded or
        /// Failed is set, later calls return that state without touching disk until Unload.
        /// </summary>
        public static LoadResult TryLoad()
        {
            if (Loaded)
            {
                return LoadResult.Loaded;
            }
            if (Failed)
            {
                return LoadResult.Failed;
            }

            string path = ResolvePath();
            if (path == null)
            {
                return LoadResult.NotReady;
            }

            // Clears the previous world's data before the new path is set, so nothing carries over
            // between worlds.
            Clear();
            _path = path;

            string file = path;
            // The main file can be missing while the .bak exists, for example when the fallback in
            // Swap stopped between deleting the main file and moving the temp file.
            if (!File.Exists(file))
            {
                string bak = path + ".bak";
                if (!File.Exists(bak))
                {
                    // Nothing to read yet. No file is written until something marks the state
                    // dirty.
                    SkaldPlugin.Log.LogInfo("No Skald state for this world yet; starting fresh at " + path);
                    Loaded = true;
                    return LoadResult.Loaded;
                }
                SkaldPlugin.Log.LogWarning("Skald state file missing; recovering from " + bak);
                file = bak;
            }

            string[] lines;
            try
            {
                lines = File.ReadAllLines(file);
            }
            catch (Exception e)
            {
                // Failed also makes Save return early, so an unreadable file is left as it is on
                // disk.
                Failed = true;
                SkaldPlugin.Log.LogError("Could not read Skald state at " + file + " (" + e.Message + "). "
                    + "Tracking is OFF for this session so the file is not overwritten. Fix or restore it, then restart the server.");
                return LoadResult.Failed;
            }

            // Parse skips lines it cannot use instead of failing, so a partly damaged file still
            // loads what it can.
            Parse(lines);
            Loaded = true;
            // Parse left _dirty set through GetOrCreate. Here it is reset: a normal load starts
            // clean, while a load from the .bak stays dirty so the next Save rebuilds the main
            // file.
            _dirty = file != path;
            SkaldPlugin.Log.LogInfo("Loaded Skald state: " + Players.Count + " player(s), "
                + World.GlobalKeys.Count + " world key(s) from " + file);
            return LoadResult.Loaded;
        }

        public static void Unload()
        {
            Clear();
            Loaded = false;
            Failed = false;
            _path = null;
        }

        /// <summary>
        /// Does nothing before a load, after a failed read, or with no changes unless forced. The
        /// directory is created because the fallback folder under the config path may not exist
        /// yet.
        /// </summary>
        public static void Save(bool force = false)
        {
            if (!Loaded || Failed || string.IsNullOrEmpty(_path))
            {
                return;
            }
            if (!_dirty && !force)
            {
                return;
            }

            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                string tmp = _path + ".tmp";
                // The temp file is fully written before the real file is touched.
                File.WriteAllText(tmp, Serialize());
                Swap(tmp, _path);
                // Cleared only after the swap succeeds. If anything throws, the state stays dirty
                // and the next Save tries again.
                _dirty = false;
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogError("Could not write Skald state: " + e.Message);
            }
        }

        // Keeps a backup beside the save. File.Replace does both jobs where the OS allows it; over
        // SMB and some network shares it throws, so the fallback moves the file aside first.
        private static void Swap(string temp, string path)
        {
            string bak = path + ".bak";
            // The first save has nothing to back up, so the temp file is simply moved into place.
            if (!File.Exists(path))
            {
                File.Move(temp, path);
                return;
            }
            try
            {
                // Moves the current file to .bak and the temp file into its place in one call,
                // overwriting the old backup.
                File.Replace(temp, path, bak);
            }
            catch (Exception e) when (e is IOException || e is PlatformNotSupportedException)
            {
                // Until the final Move, only the .bak copy holds the data, which is the case
                // TryLoad recovers from.
                File.Copy(path, bak, true);
                File.Delete(path);
                File.Move(temp, path);
            }
        }

        /// <summary>
        /// Leaves Loaded, Failed and _path alone. TryLoad and Unload set those themselves.
        /// </summary>
        private static void Clear()
        {
            Players.Clear();
            World.GlobalKeys.Clear();
            World.Unlocked.Clear();
            World.UnlockTimes.Clear();
            World.FirstBiome.Clear();
            World.Deaths.Clear();
            World.LastRecap = 0;
            World.StatusMessage = "";
            World.StatusWebhook = "";
            World.Seeded = false;
            _dirty = false;
        }

        /// <summary>
        /// Skips blank lines, lines starting with '#', lines with fewer than two fields and unknown
        /// first fields. A later line for the same key overwrites an earlier one.
        /// </summary>
        private static void Parse(string[] lines)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r', '\n');
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                string[] f = line.Split('\t');
                if (f.Length < 2)
                {
                    continue;
                }

                switch (f[0])
                {
                    case "world":
                        ParseWorld(f);
                        break;
                    case "player":
                        ParsePlayer(f);
                        break;
                    case "death":
                        ParseDeath(f);
                        break;
                }
            }
        }

        /// <summary>
        /// Only the seeded tag needs just two fields. The other tags check their own length and
        /// skip short lines.
        /// </summary>
        private static void ParseWorld(string[] f)
        {
            switch (f[1])
            {
                case "seeded":
                    World.Seeded = true;
                    break;
                case "key":
                    if (f.Length >= 3)
                    {
                        World.GlobalKeys.Add(f[2]);
                    }
                    break;
                case "unlock":
                    if (f.Length >= 3)
                    {
                        World.Unlocked.Add(f[2]);
                        if (f.Length >= 4)
                        {
                            // The unlock time is optional, and ParseLong turns unreadable text
                            // into 0.
                            World.UnlockTimes[f[2]] = ParseLong(f[3]);
                        }
                    }
                    break;
                case "firstbiome":
                    if (f.Length >= 4 && int.TryParse(f[2], out int biome))
                    {
                        World.FirstBiome[biome] = f[3];
                    }
                    break;
                case "lastrecap":
                    if (f.Length >= 3)
                    {
                        World.LastRecap = ParseLong(f[2]);
                    }
                    break;
                case "statusmsg":
                    // Needs both fields. Serialize always writes both, and an empty webhook still
                    // splits into an empty fourth field.
                    if (f.Length >= 4)
                    {
                        World.StatusMessage = f[2];
                        World.StatusWebhook = f[3];
                    }
                    break;
            }
        }

        private static void ParsePlayer(string[] f)
        {
            // Layout is player, id, tag, value and extras. The id is parsed with the invariant
            // culture to match how Serialize writes it.
            if (f.Length < 4 || !long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
            {
                return;
            }
            PlayerRecord rec = GetOrCreate(id, null);
            switch (f[2])
            {
                case "name":
                    // Assigned directly, because GetOrCreate was called with null and so never
                    // sets the name.
                    rec.Name = f[3];
                    break;
                case "playtime":
                    rec.PlaytimeSeconds = ParseDouble(f[3]);
                    break;
                case "baselined":
                    rec.Baselined = f[3] == "1";
                    break;
                case "unlock":
                    rec.Unlocked.Add(f[3]);
                    if (f.Length >= 5)
                    {
                        rec.UnlockTimes[f[3]] = ParseLong(f[4]);
                    }
                    break;
                case "biome":
                    if (int.TryParse(f[3], out int biome))
                    {
                        rec.Biomes.Add(biome);
                    }
                    break;
                case "base":
                case "total":
                    if (f.Length >= 5 && int.TryParse(f[3], out int stat))
                    {
                        // Saved values are parsed as double and narrowed to float to match the
                        // dictionaries.
                        float v = (float)ParseDouble(f[4]);
                        if (f[2] == "base")
                        {
                            rec.Baseline[stat] = v;
                        }
                        else
                        {
                            rec.Totals[stat] = v;
                        }
                    }
                    break;
                case "lastseen":
                    rec.LastSeen = ParseLong(f[3]);
                    break;
                case "deaths":
                    // TryParse writes straight into the field, so unreadable text leaves
                    // DeathCount at 0.
                    int.TryParse(f[3], out rec.DeathCount);
                    break;
                case "cause":
                    if (f.Length >= 5 && int.TryParse(f[3], out int hit) && int.TryParse(f[4], out int n))
                    {
                        rec.DeathsByCause[hit] = n;
                    }
                    break;
                case "killer":
                    // Key in the fourth field, count in the fifth, and an optional name in the
                    // sixth. An empty name, which Serialize writes when none is known, is not
                    // stored.
                    if (f.Length >= 5 && int.TryParse(f[4], out int kills))
                    {
                        rec.KillerDeaths[f[3]] = kills;
                        if (f.Length >= 6 && f[5].Length > 0)
                        {
                            rec.KillerNames[f[3]] = f[5];
                        }
                    }
                    break;
                case "nemcount":
                    if (f.Length >= 5 && int.TryParse(f[4], out int count))
                    {
                        rec.NemesisCount[f[3]] = count;
                    }
                    break;
                case "nemesis":
                    rec.Nemeses.Add(f[3]);
                    break;
                case "streak":
                    rec.StreakWorldSeconds = ParseDouble(f[3]);
                    break;
                case "beststreak":
                    rec.BestStreakWorldSeconds = ParseDouble(f[3]);
                    break;
                case "streakmilestone":
                    int.TryParse(f[3], out rec.StreakMilestone);
                    break;
                case "recapplay":
                    rec.RecapPlaytime = ParseDouble(f[3]);
                    break;
            }
        }

        private static void ParseDeath(string[] f)
        {
            // Needs time, player and hit type. Key and name are optional, an unreadable hit type
            // becomes 0, and AddDeath applies the size cap.
            if (f.Length < 4)
            {
                return;
            }
            int.TryParse(f[3], out int hit);
            World.AddDeath(new DeathEvent
            {
                Time = ParseLong(f[1]),
                PlayerId = ParseLong(f[2]),
                HitType = hit,
                KillerKey = f.Length >= 5 ? f[4] : "",
                KillerName = f.Length >= 6 ? f[5] : ""
            });
        }

        private static string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            // Parse ignores lines starting with '#', including the timestamp line below.
            sb.AppendLine("# Skald state - tab separated, safe to read");
            sb.AppendLine("# written " + DateTime.UtcNow.ToString("u"));

            // Default values such as false, 0 and empty are left out. They read back as the same
            // defaults because Clear runs before Parse.
            if (World.Seeded)
            {
                sb.AppendLine("world\tseeded");
            }
            if (World.LastRecap != 0)
            {
                sb.AppendLine("world\tlastrecap\t" + World.LastRecap);
            }
            if (World.StatusMessage.Length > 0)
            {
                sb.AppendLine("world\tstatusmsg\t" + Clean(World.StatusMessage) + "\t" + Clean(World.StatusWebhook));
            }
            foreach (string key in World.GlobalKeys)
            {
                sb.AppendLine("world\tkey\t" + Clean(key));
            }
            foreach (string a in World.Unlocked)
            {
                sb.AppendLine("world\tunlock\t" + a + TimeField(World.UnlockTimes, a));
            }
            foreach (KeyValuePair<int, string> fb in World.FirstBiome)
            {
                sb.AppendLine("world\tfirstbiome\t" + fb.Key + "\t" + Clean(fb.Value));
            }

            foreach (PlayerRecord rec in Players.Values)
            {
                // Every line for this player starts with the same prefix that ParsePlayer expects:
                // tag, id, then field name.
                string p = "player\t" + rec.PlayerId.ToString(CultureInfo.InvariantCulture) + "\t";
                sb.AppendLine(p + "name\t" + Clean(rec.Name));
                sb.AppendLine(p + "playtime\t" + Fmt(rec.PlaytimeSeconds));
                sb.AppendLine(p + "baselined\t" + (rec.Baselined ? "1" : "0"));
                if (rec.LastSeen != 0)
                {
                    sb.AppendLine(p + "lastseen\t" + rec.LastSeen);
                }
                if (rec.DeathCount != 0)
                {
                    sb.AppendLine(p + "deaths\t" + rec.DeathCount);
                }
                if (rec.StreakWorldSeconds > 0)
                {
                    sb.AppendLine(p + "streak\t" + Fmt(rec.StreakWorldSeconds));
                }
                if (rec.BestStreakWorldSeconds > 0)
                {
                    sb.AppendLine(p + "beststreak\t" + Fmt(rec.BestStreakWorldSeconds));
                }
                if (rec.StreakMilestone != 0)
                {
                    sb.AppendLine(p + "streakmilestone\t" + rec.StreakMilestone);
                }
                if (rec.RecapPlaytime > 0)
                {
                    sb.AppendLine(p + "recapplay\t" + Fmt(rec.RecapPlaytime));
                }
                foreach (KeyValuePair<int, float> kv in rec.Baseline)
                {
                    sb.AppendLine(p + "base\t" + kv.Key + "\t" + Fmt(kv.Value));
                }
                foreach (KeyValuePair<int, float> kv in rec.Totals)
                {
                    sb.AppendLine(p + "total\t" + kv.Key + "\t" + Fmt(kv.Value));
                }
                foreach (string a in rec.Unlocked)
                {
                    sb.AppendLine(p + "unlock\t" + a + TimeField(rec.UnlockTimes, a));
                }
                foreach (int b in rec.Biomes)
                {
                    sb.AppendLine(p + "biome\t" + b);
                }
                foreach (KeyValuePair<int, int> kv in rec.DeathsByCause)
                {
                    sb.AppendLine(p + "cause\t" + kv.Key + "\t" + kv.Value);
                }
                foreach (KeyValuePair<string, int> kv in rec.KillerDeaths)
                {
                    rec.KillerNames.TryGetValue(kv.Key, out string name);
                    // A key with no stored name writes an empty sixth field, which ParsePlayer
                    // reads as no name.
                    sb.AppendLine(p + "killer\t" + Clean(kv.Key) + "\t" + kv.Value + "\t" + Clean(name));
                }
                foreach (KeyValuePair<string, int> kv in rec.NemesisCount)
                {
                    sb.AppendLine(p + "nemcount\t" + Clean(kv.Key) + "\t" + kv.Value);
                }
                foreach (string n in rec.Nemeses)
                {
                    sb.AppendLine(p + "nemesis\t" + Clean(n));
                }
            }

            foreach (DeathEvent d in World.Deaths)
            {
                // Field order must match ParseDeath: time, player id, hit type, key, name.
                sb.AppendLine("death\t" + d.Time + "\t" + d.PlayerId + "\t" + d.HitType + "\t" + Clean(d.KillerKey) + "\t" + Clean(d.KillerName));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gives either a tab and the time, or nothing. A zero time adds no field, so the unlock
        /// line has one field fewer and parses with no time.
        /// </summary>
        private static string TimeField(Dictionary<string, long> times, string id)
        {
            return times.TryGetValue(id, out long t) && t != 0 ? "\t" + t : "";
        }

        /// <summary>
        /// Turns tabs and line breaks into spaces so a value cannot split into extra fields or
        /// lines. For example "a\tb" becomes "a b", and null becomes "".
        /// </summary>
        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        // Next to the world's own database where it has one, otherwise in a folder under the
        // BepInEx config directory.
        private static string ResolvePath()
        {
            // A missing ZNet, a throwing GetWorld, or a world without a name all return null,
            // which TryLoad reports as NotReady.
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return null;
            }
            World world;
            try
            {
                world = net.GetWorld();
            }
            catch (Exception)
            {
                return null;
            }
            if (world == null || string.IsNullOrEmpty(world.m_name))
            {
                return null;
            }

            string dir = null;
            try
            {
                // Errors from GetDBPath are swallowed, and the code falls back to the config
                // folder.
                string db = world.GetDBPath();
                if (!string.IsNullOrEmpty(db))
                {
                    dir = Path.GetDirectoryName(db);
                }
            }
            catch (Exception)
            {
            }
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Paths.ConfigPath, "Skald");
            }

            // The file name is the world name with unsafe characters replaced, plus ".skald.tsv".
            return Path.Combine(dir, SafeName(world.m_name) + ".skald.tsv");
        }

        /// <summary>
        /// Swaps the ".skald.tsv" ending for the given suffix, so ".../Midgard.skald.tsv" with
        /// ".log" becomes ".../Midgard.log". Returns null before a path is set.
        /// </summary>
        public static string SiblingPath(string suffix)
        {
            if (string.IsNullOrEmpty(_path))
            {
                return null;
            }
            string basePath = _path.EndsWith(".skald.tsv", StringComparison.OrdinalIgnoreCase)
                ? _path.Substring(0, _path.Length - ".skald.tsv".Length)
                : _path;
            return basePath + suffix;
        }

        /// <summary>
        /// Replaces each character the OS forbids in file names with '_'. On Windows "My:World"
        /// becomes "My_World".
        /// </summary>
        private static string SafeName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unreadable text becomes 0 rather than stopping the load.
        /// </summary>
        private static long ParseLong(string s)
        {
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0;
        }

        private static double ParseDouble(string s)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
        }

        /// <summary>
        /// Uses up to four decimals, drops trailing zeros and always uses '.' as the separator. So
        /// 3.0 gives "3" and 1.23456 gives "1.2346", and a float such as 0.1f reads back as 0.1.
        /// </summary>
        private static string Fmt(double v)
        {
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
