/*
 * Renders the plain-text pages of the info panel, with colour tags, from stored player and world
 * data. Build puts four sections in a fixed order, and each section's body comes from one of the
 * page methods. Achievements and Deaths read the given player record along with shared
 * SkaldStore.World data. Leaderboards ranks every named player in SkaldStore.Players, and World
 * reads the census, watchdog, health log and config. Bar and Gauge both draw through Cells, and
 * the class keeps no state beyond its constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Skald.Server;

/// <summary>
/// Pure text rendering for Valheim's info panel. Kept separate from the
/// RPC plumbing so every branch is unit-testable and so the format can be
/// changed without touching anything that sends things.
/// </summary>
internal static class Panel
{
    /// <summary>
    /// Width of every bar and gauge, in cells; Deaths also uses it as the length of the
    /// recent-deaths list.
    /// </summary>
    private const int BarCells = 10;

    private const string Head = "<color=orange>";
    /// <summary>
    /// Closes any colour tag, so spans opened with Dim and Good are ended with it as well.
    /// </summary>
    private const string HeadEnd = "</color>";
    private const string Dim = "<color=#9A9A9A>";
    private const string Good = "<color=#8FCB81>";

    /// <summary>
    /// Builds the sections, in order.
    /// </summary>
    public static List<PanelSection> Build(PlayerRecord rec, double dayLength) => new()
    {
        new PanelSection { Topic = "Skald: Achievements", Body = Achievements(rec) },
        new PanelSection { Topic = "Skald: Leaderboards", Body = Leaderboards(dayLength) },
        new PanelSection { Topic = "Skald: Deaths", Body = Deaths(rec) },
        new PanelSection { Topic = "Skald: The World", Body = World() },
    };

    /// Your two achievement sets: world bosses (shared progress, the server
    /// census) and personal ones (what you have actually done), earned and
    /// what is left.
    public static string Achievements(PlayerRecord rec)
    {
        StringBuilder b = new();
        List<Achievement> personal = AchievementCatalog.All.Where(a => a.Scope == AchievementScope.Player).ToList();
        List<Achievement> world = AchievementCatalog.All.Where(a => a.Scope == AchievementScope.World).ToList();

        // A null record returns before any of its fields are read, so the server-boss section is
        // not shown either.
        if (rec == null)
        {
            b.AppendLine("Skald has not seen your character yet.");
            b.AppendLine("Give it a moment after spawning, then reopen this.");
            return b.ToString();
        }

        // Only player-scope achievements are counted here; world ones are tallied separately from
        // SkaldStore.World below.
        int earned = personal.Count(a => rec.Unlocked.Contains(a.Id));
        b.AppendLine(Head + rec.Name + " - " + earned + " of " + personal.Count + " earned" + HeadEnd);
        // The guard keeps an empty catalogue from dividing by zero, which would otherwise yield
        // NaN; it draws an empty bar instead.
        b.AppendLine("  " + Bar(personal.Count > 0 ? (double)earned / personal.Count : 0)
                    + " Achievements earned  " + Dim + earned + "/" + personal.Count + HeadEnd);
        b.AppendLine();

        // The ones you are closest to are the ones worth aiming at. Hidden
        // ones keep their surprise; they show only when already earned.
        var near = personal
            .Where(a => !rec.Unlocked.Contains(a.Id) && a.Current != null && a.Target > 0 && !a.Hidden)
            .Select(a => new { a, ratio = Math.Min(1, a.Current(rec) / a.Target) })
            .Where(x => x.ratio > 0)
            .OrderByDescending(x => x.ratio)
            .Take(8)
            .ToList();
        // The query above skips hidden, earned and untracked entries, caps each ratio at 1, drops
        // zero progress and keeps the eight highest ratios.
        if (near.Count > 0)
        {
            b.AppendLine(Head + "In progress" + HeadEnd);
            foreach (var x in near)
            {
                // A Current of 30 against a Target of 50 gives a ratio of 0.6, which draws six
                // filled cells followed by "30/50" and the unit.
                b.AppendLine("  " + Bar(x.ratio) + " " + x.a.Title + "  " + Dim +
                             Amount(x.a, x.a.Current(rec)) + "/" + Amount(x.a, x.a.Target) +
                             (x.a.Unit.Length > 0 ? " " + x.a.Unit : "") + HeadEnd);
            }
            b.AppendLine();
        }

        // Hidden achievements appear here once earned, because the hidden filter applies only to
        // the unearned lists.
        List<Achievement> got = personal.Where(a => rec.Unlocked.Contains(a.Id)).ToList();
        if (got.Count > 0)
        {
            b.AppendLine(Head + "Earned" + HeadEnd);
            foreach (Achievement a in got)
            {
                b.AppendLine("  " + Good + a.Title + HeadEnd + " - " + a.Description);
            }
            b.AppendLine();
        }

        List<Achievement> not = personal.Where(a => !rec.Unlocked.Contains(a.Id) && !a.Hidden).ToList();
        // Unearned hidden achievements are counted but never named.
        int hidden = personal.Count(a => !rec.Unlocked.Contains(a.Id) && a.Hidden);
        if (not.Count > 0)
        {
            b.AppendLine(Head + "Not yet" + HeadEnd);
            foreach (Achievement a in not) b.AppendLine("  " + Dim + a.Title + " - " + a.Description + HeadEnd);
        }
        if (hidden > 0)
        {
            b.AppendLine(Dim + "  ...and " + hidden + " hidden, which you will find out about the hard way." + HeadEnd);
        }

        b.AppendLine();
        // This progress is shared, so every player sees the same boss list, shown by Description
        // rather than Title.
        int worldEarned = world.Count(a => SkaldStore.World.Unlocked.Contains(a.Id));
        b.AppendLine(Head + "Server bosses: " + worldEarned + " of " + world.Count + HeadEnd);
        b.AppendLine("  " + Bar(world.Count > 0 ? (double)worldEarned / world.Count : 0)
                    + " Bosses defeated  " + Dim + worldEarned + "/" + world.Count + HeadEnd);
        foreach (Achievement a in world)
        {
            bool done = SkaldStore.World.Unlocked.Contains(a.Id);
            b.AppendLine("  " + (done ? Good + a.Description + HeadEnd : Dim + a.Description + HeadEnd));
        }
        return b.ToString();
    }

    public static string Leaderboards(double dayLength)
    {
        StringBuilder b = new();
        // Players without a name are left out because each board prints names.
        List<PlayerRecord> known = SkaldStore.Players.Values.Where(p => !string.IsNullOrEmpty(p.Name)).ToList();
        if (known.Count == 0)
        {
            b.AppendLine("Nobody has been tracked yet.");
            return b.ToString();
        }

        // Each Board call shows the top five; OrderByDescending is stable, so ties keep the
        // store's enumeration order.
        Board(b, "Achievements", known.OrderByDescending(p => p.Unlocked.Count), p => p.Unlocked.Count.ToString());
        Board(b, "Time played", known.OrderByDescending(p => p.PlaytimeSeconds),
            p => (p.PlaytimeSeconds / 3600).ToString("0.0", CultureInfo.InvariantCulture) + " h");
        Board(b, "Deaths", known.OrderByDescending(p => p.DeathCount), p => p.DeathCount.ToString());
        // Streaks are kept in world seconds and turned into days using the passed day length.
        Board(b, "Longest streak", known.OrderByDescending(p => p.BestStreakWorldSeconds),
            p => Phrases.Plural(Streaks.Days(p.BestStreakWorldSeconds, dayLength), "day"));
        Board(b, "Current streak", known.OrderByDescending(p => p.StreakWorldSeconds),
            p => Phrases.Plural(Streaks.Days(p.StreakWorldSeconds, dayLength), "day"));
        return b.ToString();
    }

    public static string Deaths(PlayerRecord rec)
    {
        StringBuilder b = new();
        // A missing record and zero deaths share one message, and the server-wide recent list
        // below is still added.
        if (rec == null || rec.DeathCount == 0)
        {
            b.AppendLine("You have not died on this server. Yet.");
        }
        else
        {
            b.AppendLine(Head + rec.Name + " has died " + Phrases.Plural(rec.DeathCount, "time") + HeadEnd);
            b.AppendLine();
            b.AppendLine(Head + "How" + HeadEnd);
            // At most the eight most frequent causes are listed, most frequent first.
            foreach (KeyValuePair<int, int> c in rec.DeathsByCause.OrderByDescending(k => k.Value).Take(8))
            {
                b.AppendLine("  " + DeathCauses.Name(c.Key) + " " + Dim + c.Value + HeadEnd);
            }
            b.AppendLine();
            if (rec.KillerDeaths.Count > 0)
            {
                b.AppendLine(Head + "Who" + HeadEnd);
                foreach (KeyValuePair<string, int> k in rec.KillerDeaths.OrderByDescending(kv => kv.Value).Take(8))
                {
                    string name;
                    // With no stored name, a "player:" prefix, which is seven characters, is
                    // stripped, so "player:1234" shows as "1234"; other keys are shown unchanged.
                    if (!rec.KillerNames.TryGetValue(k.Key, out name) || string.IsNullOrEmpty(name))
                        name = k.Key.StartsWith("player:") ? k.Key.Substring(7) : k.Key;
                    bool nemesis = rec.Nemeses.Contains(k.Key);
                    b.AppendLine("  " + name + " " + Dim + k.Value + HeadEnd + (nemesis ? "  <color=#D1495B>nemesis" + HeadEnd : ""));
                }
                b.AppendLine();
            }
        }

        // Holds the ten newest deaths on the server, newest first.
        List<DeathEvent> recent = SkaldStore.World.Deaths.OrderByDescending(d => d.Time).Take(BarCells).ToList();
        if (recent.Count > 0)
        {
            b.AppendLine(Head + "Recent deaths on the server" + HeadEnd);
            foreach (DeathEvent d in recent)
            {
                PlayerRecord victim;
                // Deaths of players not in the store are attributed to "Someone".
                string who = SkaldStore.Players.TryGetValue(d.PlayerId, out victim) ? victim.Name : "Someone";
                // A recorded killer name wins; otherwise the hit type is translated into a cause
                // name.
                string by = string.IsNullOrEmpty(d.KillerName) ? DeathCauses.Name(d.HitType) : d.KillerName;
                b.AppendLine("  " + who + " - " + by + " " + Dim + Ago(d.Time) + HeadEnd);
            }
        }
        return b.ToString();
    }

    /// <summary>
    /// The world page: what it costs, and when you will need to do
    /// something about it.
    /// </summary>
    public static string World()
    {
        StringBuilder b = new();
        // The census report lines come first, followed by the server's own figures.
        foreach (string line in WorldCensus.Report(WorldCensus.Latest, null, null))
            b.AppendLine(line);

        // The cost of the world, and how fast it is growing.
        b.AppendLine();
        b.AppendLine(Head + "Server" + HeadEnd);
        // The memory line appears only after the watchdog has a positive reading, and it is
        // measured against the critical threshold, so a full gauge means that threshold is
        // reached; 3,000 of 6,000 MB draws five '='.
        if (Watchdog.LastProcessMb > 0)
        {
            long memMax = SkaldConfig.MemoryCriticalMb.Value;
            b.AppendLine("  " + Gauge((double)Watchdog.LastProcessMb / memMax) + " Memory  " +
                Dim + Watchdog.LastProcessMb.ToString("N0", CultureInfo.InvariantCulture) + "/" +
                memMax.ToString("N0", CultureInfo.InvariantCulture) + " MB" + HeadEnd);
        }
        if (Watchdog.LastZdos > 0)
            b.AppendLine("  World objects: " + Watchdog.LastZdos.ToString("N0", CultureInfo.InvariantCulture));
        if (HealthLog.Ready)
        {
            // Covers the last 604800 seconds (seven days) of health history, ending now.
            HealthSummary sum = HealthLog.Summarize(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 604800,
                SkaldConfig.ObjectAlertCount.Value, Watchdog.LastZdos, Watchdog.LastProcessMb);
            b.AppendLine("  Growing by: " + Forecast.Growth(sum.ZdoForecast));
            // The time until the alert line is reached is shown only when an object alert count
            // above zero is configured.
            if (SkaldConfig.ObjectAlertCount.Value > 0)
                b.AppendLine("  Your alert line (" + SkaldConfig.ObjectAlertCount.Value.ToString("N0", CultureInfo.InvariantCulture) + ") reached in: " + Forecast.Describe(sum.ZdoForecast));
        }
        return b.ToString();
    }

    private static void Board(StringBuilder sb, string title, IEnumerable<PlayerRecord> ordered, Func<PlayerRecord, string> value)
    {
        sb.AppendLine(Head + title + HeadEnd);
        int rank = 1;
        // Ranks start at 1, and at most five players are printed per board.
        foreach (PlayerRecord p in ordered.Take(5))
        {
            sb.AppendLine("  " + rank + ". " + p.Name + "  " + Dim + value(p) + HeadEnd);
            rank++;
        }
        sb.AppendLine();
    }

    /// <summary>Ten cells: early on this is mostly says how far along, late on it says how close.</summary>
    public static string Bar(double ratio) => Cells(ratio, '#');

    /// <summary>
    /// The same shape, but a gauge and not a score: a '#' would mean "good"
    /// at 90% full. '=' reads as "how much is used", 100% being the point to
    /// act.
    /// </summary>
    public static string Gauge(double ratio) => Cells(ratio, '=');

    private static string Cells(double ratio, char mark)
    {
        // The ratio is clamped to 0..1, scaled to ten cells and rounded, so 0.66 becomes 6.6 and
        // then seven marks plus three dashes.
        int cells = (int)Math.Round(Math.Max(0, Math.Min(1, ratio)) * BarCells);
        return "[" + new string(mark, cells) + new string('-', BarCells - cells) + "]";
    }

    private static string Amount(Achievement a, double raw)
    {
        // Scaled amounts keep one optional decimal, so 12500 with a scale of 1000 shows "12.5";
        // unscaled amounts are floored to whole numbers.
        double shown = raw / a.DisplayScale;
        return a.DisplayScale > 1 ? shown.ToString("0.#", CultureInfo.InvariantCulture) : Math.Floor(shown).ToString("0", CultureInfo.InvariantCulture);
    }

    public static string Ago(long unix)
    {
        // Elapsed seconds are bucketed with integer division, so 7199 s reads "1 h ago";
        // timestamps in the future give a negative value and read "just now".
        long s = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - unix;
        if (s < 90) return "just now";
        if (s < 3600) return (s / 60) + " min ago";
        if (s < 86400) return (s / 3600) + " h ago";
        return (s / 86400) + " d ago";
    }
}
