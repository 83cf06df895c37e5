using System;
using System.IO;

namespace Skald.Server
{
    /// <summary>
    /// Works out how much memory the server is using inside its container.
    ///
    /// When a cgroup memory limit is set, the container's own accounting is used, with the
    /// inactive file cache subtracted, since that cache is reclaimable and not what gets the
    /// process killed. Without a container limit, the process's working set is used.
    /// </summary>
    internal static class MemoryProbe
    {
        const string V2Usage = "/sys/fs/cgroup/memory.current";
        const string V2Limit = "/sys/fs/cgroup/memory.max";
        const string V2Stat = "/sys/fs/cgroup/memory.stat";

        const string V1Usage = "/sys/fs/cgroup/memory/memory.usage_in_bytes";
        const string V1Limit = "/sys/fs/cgroup/memory/memory.limit_in_bytes";
        const string V1Stat = "/sys/fs/cgroup/memory/memory.stat";

        // Anything this high is cgroup v1's "no limit" - not a cap.
        const long NoLimit = 1125899906842624; // 1 PB

        static bool _reported;

        public static string Source { get; private set; }

        /// <summary>
        /// The memory figure to use, in MB, and the container's limit (0 if there isn't one).
        /// Falls back to the process's own view when not in a container.
        /// </summary>
        public static long ReadMb(System.Diagnostics.Process process, out long limitMb)
        {
            limitMb = 0;

            if (TryContainer(V2Usage, V2Limit, V2Stat, "inactive_file", out long usedMb, out limitMb))
                return Report("container (cgroup v2)", usedMb);

            if (TryContainer(V1Usage, V1Limit, V1Stat, "total_inactive_file", out usedMb, out limitMb))
                return Report("container (cgroup v1)", usedMb);

            limitMb = 0;
            if (process == null) return 0;

            try
            {
                process.Refresh();
                long bytes = process.WorkingSet64;
                return bytes > 0 ? Report("process resident memory", bytes / (1024 * 1024)) : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        static long Report(string source, long mb)
        {
            Source = source;
            if (!_reported)
            {
                _reported = true;
                SkaldPlugin.Log.LogInfo("Reading server memory from the " + source + ".");
            }
            return mb;
        }

        static bool TryContainer(string usagePath, string limitPath, string statPath, string cacheKey,
                                 out long usedMb, out long limitMb)
        {
            usedMb = 0;
            limitMb = 0;

            try
            {
                if (!File.Exists(usagePath) || !File.Exists(limitPath)) return false;

                long limit = ParseLimit(File.ReadAllText(limitPath));
                if (limit <= 0) return false; // unlimited: read the process figure instead

                if (!long.TryParse(File.ReadAllText(usagePath).Trim(), out long usage) || usage <= 0)
                    return false;

                long cache = File.Exists(statPath) ? StatValue(File.ReadAllText(statPath), cacheKey) : 0;

                usedMb = InUse(usage, cache) / (1024 * 1024);
                limitMb = limit / (1024 * 1024);
                return usedMb > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>0 means "no limit" regardless of how it is written.</summary>
        public static long ParseLimit(string text)
        {
            string t = (text ?? "").Trim();
            if (t.Length == 0 || t == "max") return 0;
            if (!long.TryParse(t, out long value)) return 0;
            return value >= NoLimit ? 0 : value;
        }

        /// <summary>Reads one named counter out of cgroup memory.stat's "name value" lines.</summary>
        public static long StatValue(string stat, string key)
        {
            foreach (string line in (stat ?? "").Split('\n'))
            {
                string[] p = line.Trim().Split(' ');
                if (p.Length != 2 || p[0] != key) continue;
                return long.TryParse(p[1], out long v) ? v : 0;
            }
            return 0;
        }

        /// <summary>
        /// Memory actually in use, with reclaimable page cache removed. Counting it would trip
        /// the critical alert on a healthy server just for having read lots of files.
        /// </summary>
        public static long InUse(long usage, long inactiveFileCache)
        {
            if (inactiveFileCache <= 0 || inactiveFileCache >= usage) return usage;
            return usage - inactiveFileCache;
        }
    }
}
