using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Skald.Server
{
    /// <summary>
    /// A history of the server's vital signs, kept in a file beside the world file.
    ///
    /// Three kinds of line are written:
    ///   h <unix> <objects> <memMb> <frameMs> <peers>    one sample per write interval (15 min)
    ///   c <unix> <category> <count>                      each census snapshot
    ///   s <unix> <seconds>                               every save
    ///
    /// Lines older than 35 days are dropped on load, and the file is compacted once enough
    /// of them have aged out.
    /// </summary>
    internal static class HealthLog
    {
        public const double WriteIntervalSeconds = 900; // 15 min
        const int KeepDays = 35;

        static string _path;
        static readonly List<HealthSample> Samples = new List<HealthSample>();
        static readonly List<KeyValuePair<long, double>> Saves = new List<KeyValuePair<long, double>>();
        static readonly List<CensusLine> Census = new List<CensusLine>();
        static double _sinceWrite;

        static long _peakMb;
        static float _worstFrame;

        public static bool Ready => _path != null;

        public static void TryInit()
        {
            if (_path != null || !SkaldStore.Loaded) return;
            _path = SkaldStore.SiblingPath(".skald-health.tsv");
            if (_path == null) return;

            Samples.Clear();
            Saves.Clear();
            Census.Clear();
            _sinceWrite = 0;
            try
            {
                if (File.Exists(_path)) Load(File.ReadAllLines(_path));
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Could not read health log (" + e.Message + "); starting a new one.");
            }
        }

        /// <summary>
        /// Forgets the bound file and everything read from it, so the next TryInit binds to
        /// whichever world the store holds then.
        /// </summary>
        public static void Reset()
        {
            _path = null;
            Samples.Clear();
            Saves.Clear();
            Census.Clear();
        }

        /// <summary>
        /// Appends a census snapshot: one line for the total, then one per category.
        /// </summary>
        public static void RecordCensus(CensusSnapshot snapshot)
        {
            TryInit();
            if (_path == null || snapshot == null) return;

            var sb = new StringBuilder();
            Add(snapshot.Time, "_total", snapshot.Total, sb);
            foreach (var kv in snapshot.Categories) Add(snapshot.Time, kv.Key, kv.Value, sb);

            try
            {
                File.AppendAllText(_path, sb.ToString());
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Could not append the census to the health log: " + e.Message);
            }
        }

        static void Add(long time, string category, int count, StringBuilder sb)
        {
            Census.Add(new CensusLine { Time = time, Category = category, Count = count });
            sb.Append("c\t").Append(time).Append('\t').Append(category.Replace('\t', ' '))
              .Append('\t').Append(count).Append(Environment.NewLine);
        }

        /// <summary>The census nearest at/after a point in time - what an area was like a while ago.</summary>
        public static Dictionary<string, int> CensusAt(long since)
        {
            long target = long.MaxValue;
            foreach (var line in Census)
                if (line.Time >= since && line.Time < target) target = line.Time;
            if (target == long.MaxValue) return null;

            var result = new Dictionary<string, int>();
            foreach (var line in Census) if (line.Time == target) result[line.Category] = line.Count;
            return result;
        }

        /// <summary>
        /// Called every sync tick. Memory and frame time are folded to the worst since the last
        /// write, so a spike lasting one tick still shows up in the log.
        /// </summary>
        public static void Record(double elapsedSeconds, int zdos, long processMb, float frameMs, int peers)
        {
            if (processMb > _peakMb) _peakMb = processMb;
            if (frameMs > _worstFrame) _worstFrame = frameMs;

            _sinceWrite += elapsedSeconds;
            if (_sinceWrite < WriteIntervalSeconds) return;

            TryInit();
            if (_path == null) return;

            var s = new HealthSample { Time = Now(), Zdos = zdos, ProcessMb = _peakMb, FrameMs = _worstFrame, Peers = peers };
            Samples.Add(s);
            Append("h\t" + s.Time + "\t" + zdos + "\t" + _peakMb + "\t"
                        + _worstFrame.ToString("0.0", CultureInfo.InvariantCulture) + "\t" + peers);

            _sinceWrite = 0;
            _peakMb = 0;
            _worstFrame = 0;
        }

        public static void RecordSave(double seconds)
        {
            TryInit();
            if (_path == null) return;
            long t = Now();
            Saves.Add(new KeyValuePair<long, double>(t, seconds));
            Append("s\t" + t + "\t" + seconds.ToString("0.00", CultureInfo.InvariantCulture));
        }

        public static HealthSummary Summarize(long sinceUnix, int zdoThreshold, int zdosNow, long currentMb)
        {
            var r = new HealthSummary { ZdosNow = zdosNow, PeakMb = currentMb };

            foreach (var s in Samples)
            {
                if (s.Time < sinceUnix) continue;
                if (s.ProcessMb > r.PeakMb) r.PeakMb = s.ProcessMb;
                if (s.FrameMs > r.WorstFrameMs) r.WorstFrameMs = s.FrameMs;
                if (!r.HaveZdoHistory) { r.ZdosAtStart = s.Zdos; r.HaveZdoHistory = true; }
            }

            foreach (var s in Saves)
                if (s.Key >= sinceUnix && s.Value > r.SlowestSaveSeconds) r.SlowestSaveSeconds = s.Value;

            // A fortnight of recent points - enough to catch a build-up in progress.
            long since = Now() - 14L * 86400;
            var points = new List<KeyValuePair<long, double>>();
            foreach (var s in Samples) if (s.Time >= since) points.Add(new KeyValuePair<long, double>(s.Time, s.Zdos));
            if (zdosNow > 0) points.Add(new KeyValuePair<long, double>(Now(), zdosNow));
            r.ZdoForecast = Forecast.Linear(points, zdoThreshold);

            return r;
        }

        // --- disk ---

        static void Load(string[] lines)
        {
            long cutoff = Now() - KeepDays * 86400L;
            int stale = 0;
            foreach (var line in lines)
            {
                var parts = line.Split('\t');
                if (parts.Length < 3) continue;
                long t;
                if (!long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out t)) continue;
                if (t < cutoff) { stale++; continue; }

                if (parts[0] == "h" && parts.Length >= 6)
                {
                    int zdos, peers; long mb; float frame;
                    int.TryParse(parts[2], out zdos);
                    long.TryParse(parts[3], out mb);
                    float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out frame);
                    int.TryParse(parts[5], out peers);
                    Samples.Add(new HealthSample { Time = t, Zdos = zdos, ProcessMb = mb, FrameMs = frame, Peers = peers });
                }
                else if (parts[0] == "c" && parts.Length >= 4)
                {
                    int count;
                    int.TryParse(parts[3], out count);
                    Census.Add(new CensusLine { Time = t, Category = parts[2], Count = count });
                }
                else if (parts[0] == "s")
                {
                    double secs;
                    double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out secs);
                    Saves.Add(new KeyValuePair<long, double>(t, secs));
                }
            }

            // Compact when a fair bit has aged out - keeps the file small without doing it
            // every startup.
            if (stale > 200) Rewrite();
        }

        static void Rewrite()
        {
            var sb = new StringBuilder();
            foreach (var s in Samples)
                sb.AppendLine("h\t" + s.Time + "\t" + s.Zdos + "\t" + s.ProcessMb + "\t"
                              + s.FrameMs.ToString("0.0", CultureInfo.InvariantCulture) + "\t" + s.Peers);
            foreach (var c in Census)
                sb.AppendLine("c\t" + c.Time + "\t" + c.Category.Replace('\t', ' ') + "\t" + c.Count);
            foreach (var s in Saves)
                sb.AppendLine("s\t" + s.Key + "\t" + s.Value.ToString("0.00", CultureInfo.InvariantCulture));

            try
            {
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Could not compact health log: " + e.Message);
            }
        }

        static void Append(string line)
        {
            try
            {
                // Appended line by line rather than held open: a crash keeps what was written.
                File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogWarning("Could not append to health log: " + e.Message);
            }
        }

        static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
    }
}
