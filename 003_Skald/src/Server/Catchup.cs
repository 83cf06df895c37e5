/*
 * Builds the short "while you were away" section for a returning player from whatever happened at
 * or after the given Unix time. It collects up to four kinds of detail: world unlocks, other
 * players' personal achievements, recent world deaths with their most common cause, and the
 * player's own surviving streak. A heading with the absence length from Away is put in front of
 * them. If no detail applies, the result is an empty list rather than a heading on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Skald.Server
{
    /// <summary>
    /// What the world told the Skald while its friend was away. Long absences are capped
    /// so the list of named achievements stays short.
    /// </summary>
    internal static class Catchup
    {
        /// <summary>
        /// Caps how many achievements are named; the overflow is reported only as a count, such as
        /// "and 3 more".
        /// </summary>
        private const int MaxNamedAchievements = 4;

        /// <param name="since">Unix seconds the player was last here.</param>
        /// <returns>Speakable lines, already prefixed as their own little section.</returns>
        public static List<string> Build(PlayerRecord rec, WorldRecord world,
            ICollection<PlayerRecord> players, long since, long now, double dayLength)
        {
            var lines = new List<string>();
            var detail = new List<string>();
            // Indexes the catalog by id so unlock-time keys can be resolved; ids missing from the
            // catalog are skipped throughout.
            var titles = new Dictionary<string, Achievement>();
            foreach (var a in AchievementCatalog.All)
                titles[a.Id] = a;

            // Takes world unlocks at or after since, oldest first, and strips " has fallen." from
            // each description so several can be joined into one comma-separated sentence.
            var bosses = world.UnlockTimes
                .Where(kv => kv.Value >= since && titles.ContainsKey(kv.Key))
                .OrderBy(kv => kv.Value)
                .Select(kv => titles[kv.Key].Description.Replace(" has fallen.", "")).ToList();
            if (bosses.Count > 0)
                detail.Add((bosses.Count == 1 ? "Boss down: " : "Bosses down: ") + string.Join(", ", bosses) + ".");

            var earned = new List<string>();
            foreach (var other in players)
            {
                // The returning player's own unlocks are left out; only other players' are listed.
                if (other.PlayerId == rec.PlayerId)
                    continue;
                foreach (var kv in other.UnlockTimes.OrderBy(k => k.Value))
                {
                    if (kv.Value < since || !titles.ContainsKey(kv.Key))
                        continue;
                    // Only player-scope achievements count here; world-scope ones were already
                    // covered by the boss line.
                    if (titles[kv.Key].Scope != AchievementScope.Player)
                        continue;
                    earned.Add(other.Name + " earned " + titles[kv.Key].Title);
                }
            }
            if (earned.Count > 0)
            {
                // Entries are ordered by unlock time within each player, with players in
                // collection order. Seven entries give the first four joined by commas plus " and
                // 3 more".
                var named = earned.Take(MaxNamedAchievements).ToList();
                var rest = string.Join(", ", named);
                if (earned.Count > named.Count)
                    rest += " and " + (earned.Count - named.Count) + " more";
                detail.Add(rest + ".");
            }

            var deaths = world.Deaths.Where(d => d.Time >= since).ToList();
            if (deaths.Count > 0)
            {
                // Deaths are grouped by killer name, or by the named hit type when no killer is
                // recorded. The largest group is named only when it holds more than one death.
                var top = deaths
                    .GroupBy(d => string.IsNullOrEmpty(d.KillerName) ? DeathCauses.Name(d.HitType) : d.KillerName)
                    .OrderByDescending(g => g.Count()).First();
                detail.Add(Phrases.Plural(deaths.Count, "death") + " while you were gone" +
                    (top.Count() > 1 ? " (" + top.Key + " took " + top.Count() + ")" : "") + ".");
            }

            var streakDays = Streaks.Days(rec.StreakWorldSeconds, dayLength);
            // Streak length is measured in in-game days using dayLength; less than one full day is
            // not mentioned.
            if (streakDays >= 1)
                detail.Add("Your " + Phrases.Plural(streakDays, "day") + " without dying still stands.");

            // Bare "you missed nothing" is worthless; say nothing at all instead.
            if (detail.Count == 0)
                return lines;

            lines.Add("While you were away (" + Away(now - since) + "):");
            lines.AddRange(detail);
            return lines;
        }

        /// <summary>
        /// Under an hour, floors to whole minutes with a minimum of 1. Under a day, rounds to the
        /// nearest hour, otherwise to the nearest day. Math.Round rounds halves to even, so 9000 s
        /// gives 2 hours.
        /// </summary>
        public static string Away(long seconds)
        {
            if (seconds < 3600)
                return Phrases.Plural((int)Math.Max(1, seconds / 60), "minute");
            if (seconds < 86400)
                return Phrases.Plural((int)Math.Round(seconds / 3600.0), "hour");
            return Phrases.Plural((int)Math.Round(seconds / 86400.0), "day");
        }
    }
}
