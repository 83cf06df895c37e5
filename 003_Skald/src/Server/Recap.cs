using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Skald.Server
{
    // Builds the short text you can paste into a friends group chat. It lists what happened since the last
    // recap rather than only the current week, and the scheduled time passing is judged against when the
    // recap was last posted, not against the clock time alone.
    internal static class Recap
    {
        // Keeps a margin below the chat's message length limit.
        private const int DiscordLimit = 3900;

        // The most recent occurrence of the scheduled local day/time that is not after `nowLocal`.
        // DayOfWeek: 0 = Sunday. Pure, for tests.
        public static DateTime LastScheduled(DateTime nowLocal, DayOfWeek day, int hour)
        {
            int daysBack = ((int)nowLocal.DayOfWeek - (int)day + 7) % 7;
            DateTime cand = nowLocal.Date.AddDays(-daysBack).AddHours(hour);
            if (cand > nowLocal) cand = cand.AddDays(-7);
            return cand;
        }

        // Due when the last recap was posted before that scheduled moment. A time-of-day-only check
        // fires a second post later the same day if the admin changes the hour.
        public static bool IsDue(long lastRecapUnix, DateTime nowLocal, DayOfWeek day, int hour)
        {
            if (lastRecapUnix <= 0) return false;
            DateTime sched = LastScheduled(nowLocal, day, hour);
            return lastRecapUnix < new DateTimeOffset(sched).ToUnixTimeSeconds();
        }

        // First run: start the clock now rather than recapping everything since the plugin was installed.
        public static bool Initialize(WorldRecord world, IEnumerable<PlayerRecord> players, long nowUnix)
        {
            if (world.LastRecap > 0) return false;
            MarkPosted(world, players, nowUnix);
            return true;
        }

        public static void MarkPosted(WorldRecord world, IEnumerable<PlayerRecord> players, long nowUnix)
        {
            world.LastRecap = nowUnix;
            foreach (PlayerRecord p in players) p.RecapPlaytime = p.PlaytimeSeconds;
        }

        // `sinceUnix` is the start of the period covered. `preview` marks the heading as covering a period
        // that is not over yet.
        public static string Build(WorldRecord world, ICollection<PlayerRecord> players, HealthSummary health,
            long sinceUnix, long nowUnix, double dayLength, int zdoThreshold, int memoryWarnMb, bool preview)
        {
            Dictionary<string, Achievement> titles = AchievementCatalog.All.ToDictionary(a => a.Id);

            var sb = new StringBuilder();
            DateTimeOffset since = DateTimeOffset.FromUnixTimeSeconds(sinceUnix).ToLocalTime();
            DateTimeOffset to = DateTimeOffset.FromUnixTimeSeconds(nowUnix).ToLocalTime();
            sb.Append("**").Append(since.ToString("d MMM", CultureInfo.InvariantCulture))
              .Append(" – ").Append(to.ToString("d MMM", CultureInfo.InvariantCulture)).Append("**");
            if (preview) sb.Append(" (so far)");
            sb.AppendLine().AppendLine();

            List<DeathEvent> deaths = world.Deaths.Where(d => d.Time >= sinceUnix).ToList();
            var deathsBy = deaths.GroupBy(d => d.PlayerId).ToDictionary(g => g.Key, g => g.Count());

            // Hours played since the last recap, most first; skip anyone who barely played, didn't die
            // and unlocked nothing.
            var playerLines = new List<KeyValuePair<double, string>>();
            foreach (PlayerRecord p in players)
            {
                double hours = Math.Max(0d, p.PlaytimeSeconds - p.RecapPlaytime) / 3600d;
                deathsBy.TryGetValue(p.PlayerId, out int d);
                var unlocks = p.UnlockTimes
                    .Where(kv => kv.Value >= sinceUnix && titles.ContainsKey(kv.Key))
                    .OrderBy(kv => kv.Value).Select(kv => titles[kv.Key].Title).ToList();

                if (hours < 0.05 && d == 0 && unlocks.Count == 0) continue;
                var line = new StringBuilder();
                line.Append("• **").Append(p.Name).Append("** — ").Append(hours.ToString("0.0", CultureInfo.InvariantCulture))
                    .Append(" h played · ").Append(d == 0 ? "no deaths" : Phrases.Plural(d, "death"));
                if (unlocks.Count > 0)
                    line.Append(" · ").Append(Phrases.Plural(unlocks.Count, "achievement")).Append(": ").Append(string.Join(", ", unlocks));
                playerLines.Add(new KeyValuePair<double, string>(hours, line.ToString()));
            }

            sb.AppendLine("**Players**");
            if (playerLines.Count == 0) sb.AppendLine("Nobody played this week.");
            foreach (KeyValuePair<double, string> line in playerLines.OrderByDescending(l => l.Key)) sb.AppendLine(line.Value);
            sb.AppendLine();

            var bosses = world.UnlockTimes
                .Where(kv => kv.Value >= sinceUnix && titles.ContainsKey(kv.Key))
                .OrderBy(kv => kv.Value).Select(kv => titles[kv.Key].Description.Replace(" has fallen.", "")).ToList();
            if (bosses.Count > 0) sb.Append("**Bosses down:** ").AppendLine(string.Join(", ", bosses));

            if (deaths.Count > 0)
            {
                sb.Append("**Deaths:** ").Append(deaths.Count).Append(" in total.");
                var top = deaths.GroupBy(d => string.IsNullOrEmpty(d.KillerName) ? DeathCauses.Name(d.HitType) : d.KillerName)
                                .OrderByDescending(g => g.Count()).First();
                sb.Append(" Deadliest: ").Append(top.Key).Append(" (").Append(top.Count()).AppendLine(").");
            }
            else sb.AppendLine("**Deaths:** none. Nobody died all week.");

            PlayerRecord best = players.OrderByDescending(p => p.StreakWorldSeconds).FirstOrDefault();
            if (best != null)
            {
                int days = Streaks.Days(best.StreakWorldSeconds, dayLength);
                if (days >= 1)
                    sb.Append("**Longest current streak:** ").Append(best.Name)
                      .Append(", ").Append(Phrases.Plural(days, "day")).AppendLine(" without dying.");
            }
            sb.AppendLine();

            sb.AppendLine("**Server health**");
            if (health != null)
            {
                sb.Append("• Peak memory: ").Append(N(health.PeakMb)).Append(" MB (warning at ").Append(N(memoryWarnMb)).AppendLine(" MB)");
                if (health.WorstFrameMs > 0f)
                    sb.Append("• Worst 10-second frame average: ").Append(health.WorstFrameMs.ToString("0", CultureInfo.InvariantCulture)).AppendLine(" ms");
                if (health.SlowestSaveSeconds > 0d)
                    sb.Append("• Slowest world save: ").Append(health.SlowestSaveSeconds.ToString("0.0", CultureInfo.InvariantCulture)).AppendLine(" s");
                sb.Append("• World objects: ").Append(N(health.ZdosNow));
                if (health.HaveZdoHistory)
                {
                    int change = health.ZdosNow - health.ZdosAtStart;
                    sb.Append(" (").Append(change >= 0 ? "+" : "−").Append(N(Math.Abs(change))).Append(" this week)");
                }
                sb.AppendLine();
                sb.Append("• World growth: ").Append(Forecast.Growth(health.ZdoForecast)).AppendLine(".");
                if (zdoThreshold > 0)
                    sb.Append("• Object alert line (").Append(N(zdoThreshold)).Append(") in ").Append(Forecast.Describe(health.ZdoForecast)).AppendLine(".");
            }
            else sb.AppendLine("• No health data yet.");

            string text = sb.ToString().TrimEnd();
            if (text.Length <= DiscordLimit) return text;
            return text.Substring(0, DiscordLimit) + "…";
        }

        private static string N(long v) { return v.ToString("N0", CultureInfo.InvariantCulture); }
    }

    internal static class DeathCauses
    {
        public static string Name(int hitType)
        {
            if (hitType < 0 || hitType >= Names.Length) return "unknown causes";
            return Names[hitType];
        }

        // HitData.HitType in order, worded the way a player would say it.
        private static readonly string[] Names =
        {
            "unknown causes",
            "creatures",
            "other players",
            "falling",
            "drowning",
            "fire",
            "cold",
            "poison",
            "water",
            "smoke",
            "the edge of the world",
            "impact",
            "carts",
            "falling trees",
            "their own hand",
            "collapsing buildings",
            "turrets",
            "boats",
            "stalactites",
            "catapults",
            "cinder rain",
            "the burning sea",
            "lava",
            "the incinerator",
            "drawbridges",
        };
    }
}
