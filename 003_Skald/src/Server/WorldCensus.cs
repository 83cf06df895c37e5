using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Skald.Server
{
    /// <summary>What one census found. Kept, because what the count is changing by is the real story.</summary>
    internal sealed class CensusSnapshot
    {
        public long Time;
        public int Total;
        public readonly Dictionary<string, int> Categories = new Dictionary<string, int>();

        /// <summary>every prefab, so the report can name things Skald has never heard of</summary>
        public readonly Dictionary<string, int> Prefabs = new Dictionary<string, int>();

        /// <summary>where in the world the objects actually are, worst first</summary>
        public readonly List<Hotspot> Hotspots = new List<Hotspot>();
    }

    /// <summary>One busy part of the world.</summary>
    internal sealed class Hotspot
    {
        public float X;
        public float Z;
        public int Count;

        public string Category;
        public int CategoryCount;

        /// <summary>who built the pieces there, if it is someone's base</summary>
        public string Builder;

        /// <summary>where it is, in the world's own terms</summary>
        public string Where()
        {
            string coords = "(x " + Mathf.RoundToInt(X) + ", z " + Mathf.RoundToInt(Z) + ")";
            return (Builder != null ? Builder + "'s build, " : "") + Direction(X, Z) + " " + coords;
        }

        /// <summary>where it is, and what is in it, ready to print on its own line</summary>
        public string Describe()
            => Where() + ": " + WorldCensus.N(Count) + " objects, mostly " + Category + " (" + WorldCensus.N(CategoryCount) + ")";

        /// <summary>distance from the world origin and a compass point</summary>
        public static string Direction(float x, float z)
        {
            double distance = Math.Sqrt(x * x + z * z);
            if (distance < 150.0) return "at the world centre";

            string[] points = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };

            // atan2(x, z) is the bearing clockwise from north
            double bearing = (Math.Atan2(x, z) * 180.0 / Math.PI + 360.0) % 360.0;
            string point = points[(int)Math.Round(bearing / 45.0) % 8];

            // a few hundred metres of precision is all this is good for, and metres are noise
            string dist = distance >= 1000.0
                ? (distance / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " km"
                : (Math.Round(distance / 50.0) * 50.0).ToString("0", CultureInfo.InvariantCulture) + " m";

            return dist + " " + point + " of the world centre";
        }
    }

    /// <summary>
    /// Counts what is in the world.
    ///
    /// The object count is not the problem, the same way a heart rate is not. It tells you when
    /// to stop assuming and start counting what is in the world, which is what this answers.
    ///
    /// <para>Counting needs the whole list, but in small steps spread over several frames rather
    /// than one long loop that would visibly stop the world.</para>
    /// </summary>
    internal static class WorldCensus
    {
        /// <summary>How many ZDOs to classify per frame while a census is running.</summary>
        private const int ChunkSize = 4000;

        /// <summary>How many prefabs to name in the report.</summary>
        private const int TopPrefabs = 6;

        /// <summary>
        /// How big a square of the world to count objects in.
        ///
        /// Small enough that an isolated hot spot stands out rather than being averaged across a
        /// quarter of the map, large enough that one base is one answer rather than ten.
        /// </summary>
        private const float CellSize = 64f;

        /// <summary>How many hot spots to report, worst first.</summary>
        private const int MaxHotspots = 3;

        /// <summary>
        /// A cell with fewer objects than this is not worth naming, because everywhere has a
        /// little of everything and a list of them says nothing.
        /// </summary>
        private const int HotspotMinimum = 1500;

        /// <summary>What one pass over the objects collects: cell -> category counts.</summary>
        private static Dictionary<long, Cell> _cells;

        private static readonly Dictionary<int, string> CategoryByHash = new Dictionary<int, string>();
        private static readonly Dictionary<int, string> NameByHash = new Dictionary<int, string>();

        private static AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> _objectsById;

        // in-flight scan state
        private static ZDO[] _scan;
        private static int _index;
        private static Dictionary<int, int> _counts;
        private static float _timer;

        public static CensusSnapshot Latest { get; private set; }
        public static bool Running => _scan != null;

        // ---------------------------------------------------------- lifecycle

        public static void Reset()
        {
            _scan = null;
            _counts = null;
            _cells = null;
            _index = 0;
            _timer = 60f; // first census shortly after enabling
            Latest = null;
            CategoryByHash.Clear();
            NameByHash.Clear();
        }

        /// <summary>Called every frame. Does nothing except tick a timer well over 99% of the time.</summary>
        public static void Tick(float dt)
        {
            if (!SkaldConfig.WorldCensus.Value) return;

            if (_scan != null)
            {
                Step();
                return;
            }

            _timer -= dt;
            if (_timer > 0f) return;

            _timer = Math.Max(0.25f, SkaldConfig.CensusIntervalHours.Value) * 3600f;
            Begin();
        }

        /// <summary>
        /// Starts one now, because an alert has fired and waiting for the timer would mean the
        /// message arrives hours after it was needed.
        /// </summary>
        public static void RequestNow()
        {
            if (_scan != null) return;
            Begin();
        }

        private static void Begin()
        {
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null) return;

            try
            {
                // Take a copy of the game's object dictionary, so the census can walk it over
                // several frames while the game keeps changing the original.
                _objectsById ??= AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

                Dictionary<ZDOID, ZDO> objects = _objectsById(zdoMan);
                if (objects == null) return;

                _scan = new ZDO[objects.Count];
                objects.Values.CopyTo(_scan, 0);
                _index = 0;
                _counts = new Dictionary<int, int>();
                _cells = new Dictionary<long, Cell>();
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning($"Could not start the world census: {e.Message}");
                _scan = null;
            }
        }

        /// <summary>
        /// Classifies one chunk of the copied list. An object that can no longer be read is
        /// simply skipped.
        /// </summary>
        private static void Step()
        {
            int end = Math.Min(_index + ChunkSize, _scan.Length);

            for (; _index < end; _index++)
            {
                ZDO zdo = _scan[_index];
                if (zdo == null) continue;

                int hash;
                try { hash = zdo.GetPrefab(); }
                catch (Exception) { continue; }

                _counts.TryGetValue(hash, out int n);
                _counts[hash] = n + 1;

                try { Place(zdo, hash); }
                catch (Exception) { }
            }

            if (_index < _scan.Length) return;

            Finish();
        }

        // ---------------------------------------------------------- hot spots

        /// <summary>One key for a cell on the 64 metre grid, from its grid coordinates.</summary>
        private static long CellKey(int x, int z) => ((long)x << 32) ^ (uint)z;

        private static void Place(ZDO zdo, int hash)
        {
            Vector3 p = zdo.GetPosition();

            int cx = Mathf.FloorToInt(p.x / CellSize);
            int cz = Mathf.FloorToInt(p.z / CellSize);
            long key = CellKey(cx, cz);

            if (!_cells.TryGetValue(key, out Cell cell))
            {
                cell = new Cell { X = cx, Z = cz };
                _cells[key] = cell;
            }

            cell.Count++;
            cell.SumX += p.x;
            cell.SumZ += p.z;

            string category = CategoryFor(hash);
            cell.Categories.TryGetValue(category, out int n);
            cell.Categories[category] = n + 1;

            // Who built this is worked out from who placed it. Only for the pieces and the
            // containers, because anything else is the game's and not anyone's.
            if (category != "building pieces" && category != "containers") return;

            long creator = zdo.GetLong(ZDOVars.s_creator, 0);
            if (creator == 0) return;

            cell.Creators.TryGetValue(creator, out int by);
            cell.Creators[creator] = by + 1;
        }

        /// <summary>
        /// The busiest cell together with the cells around it, then the next-busiest with no overlap.
        ///
        /// Three is enough to say what is going on without turning the alert into a league table
        /// nobody reads, and a cluster is only worth reporting if it reaches the minimum count.
        /// </summary>
        private static List<Hotspot> FindHotspots(Dictionary<long, Cell> cells)
        {
            var found = new List<Hotspot>();
            if (cells == null || cells.Count == 0) return found;

            var remaining = new Dictionary<long, Cell>(cells);

            while (found.Count < MaxHotspots && remaining.Count > 0)
            {
                // busiest cell, judged together with the cells around it, so a build that crosses
                // a cell boundary is one spot and not two cells that each reach the minimum.
                Cell seed = null;
                int seedScore = -1;

                foreach (Cell c in remaining.Values)
                {
                    int score = 0;
                    for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        if (remaining.TryGetValue(CellKey(c.X + dx, c.Z + dz), out Cell n)) score += n.Count;

                    if (score > seedScore) { seedScore = score; seed = c; }
                }

                var cluster = new List<Cell>();
                for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    long key = CellKey(seed.X + dx, seed.Z + dz);
                    if (remaining.TryGetValue(key, out Cell c)) { cluster.Add(c); remaining.Remove(key); }
                }

                int total = cluster.Sum(c => c.Count);

                // below this everything is the same density and calling "hot spots" would be wrong
                if (total < HotspotMinimum) break;

                var categories = new Dictionary<string, int>();
                var creators = new Dictionary<long, int>();
                double sumX = 0, sumZ = 0;

                foreach (Cell c in cluster)
                {
                    sumX += c.SumX; sumZ += c.SumZ;
                    Merge(categories, c.Categories);
                    Merge(creators, c.Creators);
                }

                var dominant = categories.OrderByDescending(k => k.Value).First();

                found.Add(new Hotspot
                {
                    X = (float)(sumX / total),
                    Z = (float)(sumZ / total),
                    Count = total,
                    Category = dominant.Key,
                    CategoryCount = dominant.Value,
                    Builder = BuilderName(creators)
                });
            }

            return found;
        }

        private static void Merge<T>(Dictionary<T, int> into, Dictionary<T, int> from)
        {
            foreach (var kv in from)
            {
                into.TryGetValue(kv.Key, out int n);
                into[kv.Key] = n + kv.Value;
            }
        }

        /// <summary>The name of whoever placed most of these pieces, if anyone is known.</summary>
        private static string BuilderName(Dictionary<long, int> creators)
        {
            if (creators.Count == 0) return null;

            var best = creators.OrderByDescending(k => k.Value).First();
            if (!SkaldStore.Loaded || !SkaldStore.Players.TryGetValue(best.Key, out PlayerRecord player)) return null;

            // A player without a known name is left out rather than guessed at.
            return string.IsNullOrEmpty(player.Name) ? null : player.Name;
        }

        private static void Finish()
        {
            var snapshot = new CensusSnapshot { Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };

            foreach (var kv in _counts)
            {
                snapshot.Total += kv.Value;

                string category = CategoryFor(kv.Key);
                snapshot.Categories.TryGetValue(category, out int n);
                snapshot.Categories[category] = n + kv.Value;

                string name = NameFor(kv.Key);
                snapshot.Prefabs.TryGetValue(name, out int p);
                snapshot.Prefabs[name] = p + kv.Value;
            }

            // after the pass rather than during it, because it needs every cell's totals
            try { snapshot.Hotspots.AddRange(FindHotspots(_cells)); }
            catch (Exception e) { SkaldPlugin.Log.LogWarning($"Could not work out the world's busiest areas: {e.Message}"); }

            Latest = snapshot;
            _scan = null;
            _counts = null;
            _cells = null;

            HealthLog.RecordCensus(snapshot);

            SkaldPlugin.Log.LogInfo($"World census: {snapshot.Total} objects across {snapshot.Categories.Count} categories.");
        }

        // ---------------------------------------------------------- reporting

        /// <summary>
        /// A short phrase for an alert message: the categories that make up the count, biggest first.
        /// </summary>
        public static string Summary(int top)
        {
            CensusSnapshot snapshot = Latest;
            if (snapshot == null || snapshot.Categories.Count == 0) return null;

            var parts = snapshot.Categories.OrderByDescending(k => k.Value)
                .Take(top)
                .Select(k => $"{k.Key} ({N(k.Value)})")
                .ToList();

            if (parts.Count == 1) return parts[0];
            return string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1];
        }

        /// <summary>
        /// The `!world` report, with the change since the previous census beside each number,
        /// because the change is what turns a count into an answer.
        /// </summary>
        public static List<string> Report(CensusSnapshot now, Dictionary<string, int> before, string beforeLabel)
        {
            var lines = new List<string>();
            if (now == null)
            {
                lines.Add("No world census yet. One runs shortly after the server starts.");
                return lines;
            }

            lines.Add($"World objects: {N(now.Total)}");

            foreach (var kv in now.Categories.OrderByDescending(k => k.Value))
            {
                string line = $"  {kv.Key} {N(kv.Value)}";

                if (before != null && before.TryGetValue(kv.Key, out int was))
                {
                    int delta = kv.Value - was;
                    if (delta != 0) line += $" ({(delta > 0 ? "+" : "-")}{N(Math.Abs(delta))} {beforeLabel})";
                }

                lines.Add(line);
            }

            // the actual prefab names, so the report shows its working
            var top = now.Prefabs.OrderByDescending(k => k.Value).Take(TopPrefabs)
                .Select(k => $"{k.Key} {N(k.Value)}").ToList();
            if (top.Count > 0) lines.Add("Most common: " + string.Join(" · ", top));

            // where, because a count only says that something changed, not where it is
            if (now.Hotspots.Count > 0)
            {
                lines.Add("");
                lines.Add("Busiest areas:");
                for (int i = 0; i < now.Hotspots.Count; i++)
                    lines.Add($"  {i + 1}. {now.Hotspots[i].Describe()}");
            }

            return lines;
        }

        // ---------------------------------------------------------- classification

        /// <summary>
        /// What kind of thing this prefab is, resolved once and remembered.
        /// </summary>
        private static string CategoryFor(int hash)
        {
            if (CategoryByHash.TryGetValue(hash, out string cached)) return cached;

            string category = Classify(Prefab(hash));
            CategoryByHash[hash] = category;
            return category;
        }

        /// <summary>Prefab hash -> prefab name, resolved once and remembered.</summary>
        private static string NameFor(int hash)
        {
            if (NameByHash.TryGetValue(hash, out string cached)) return cached;

            GameObject go = Prefab(hash);
            string name = go != null ? go.name : "unknown";
            NameByHash[hash] = name;
            return name;
        }

        private static GameObject Prefab(int hash)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            try { return scene.GetPrefab(hash); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Goes from the specific to the general, so a prefab with several components is filed
        /// under the first one that matches.
        /// </summary>
        private static string Classify(GameObject go)
        {
            if (go == null) return "unrecognised";

            if (go.GetComponent<Player>() != null) return "players";
            if (go.GetComponent<TombStone>() != null) return "gravestones";
            if (go.GetComponent<ItemDrop>() != null) return "dropped items";
            if (go.GetComponent<Container>() != null) return "containers";
            if (go.GetComponent<Piece>() != null) return "building pieces";
            if (go.GetComponent<Character>() != null) return "creatures";
            if (go.GetComponent<Pickable>() != null) return "pickables";
            if (go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null) return "trees";
            if (go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null) return "rocks and ore";
            if (go.GetComponent<Destructible>() != null) return "destructibles";

            return "other";
        }

        internal static string N(long v) => v.ToString("N0", CultureInfo.InvariantCulture);

        private sealed class Cell
        {
            public int X;
            public int Z;
            public int Count;
            public double SumX;
            public double SumZ;

            public readonly Dictionary<string, int> Categories = new Dictionary<string, int>();
            public readonly Dictionary<long, int> Creators = new Dictionary<long, int>();
        }
    }
}
