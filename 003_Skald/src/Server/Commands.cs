/*
 * Answers players' chat commands on the server. OnCommand checks the config switch and a
 * per-sender throttle, then reads a protocol version and the command text from the package and
 * waits until the store has loaded. It then resolves the sender's record and admin flag, passes
 * everything to Handle, and sends each resulting line back privately. Handle splits the text into
 * a verb and an argument and dispatches to Summary, Deaths, Top, a world report or a recap
 * preview, falling back to Help. Errors while reading or handling are logged and never propagated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Skald.Server
{
    internal static class Commands
    {
        public static void OnCommand(long sender, ZPackage pkg)
        {
            if (!SkaldConfig.ChatCommands.Value)
                return;
            // The throttle is keyed by sender and the "command" bucket, so spam is dropped before
            // the package is read.
            if (!Throttle.Allow(sender, "command", Throttle.Command))
                return;

            string text;
            PlayerRecord self;
            bool admin;
            try
            {
                // A version mismatch drops the command silently; the text then goes through
                // SafeText.Clean with a limit of 120.
                if (pkg.ReadInt() != Net.Protocol.Version)
                    return;
                text = SafeText.Clean(pkg.ReadString(), 120);
            }
            catch (Exception e)
            {
                SkaldPlugin.Log.LogError("Bad Skald command: " + e.Message);
                return;
            }

            // Until the store has loaded, the player gets a wait message instead of an answer
            // built from empty data.
            if (!SkaldStore.Loaded)
            {
                Announcer.Private(sender, "Skald is still waking up. Try again in a moment.");
                return;
            }
            self = ServerHub.RecordForSender(sender);
            admin = ServerHub.IsAdminSender(sender);

            List<string> lines;
            try
            {
                lines = Handle(text, self, admin, ServerHub.DayLength(),
                    ServerHub.RecapPreview, ServerHub.WorldReport);
            }
            catch (Exception e)
            {
                // The full exception is logged, and the player sees one generic line instead.
                SkaldPlugin.Log.LogError("Skald command '" + text + "' failed: " + e);
                lines = new List<string> { "Something went wrong answering that. It has been logged." };
            }

            // Non-admins who try !recap get the refusal followed by the ServerHub.AdminDiagnosis
            // lines.
            if (!admin && text.TrimStart().StartsWith("!recap", StringComparison.OrdinalIgnoreCase))
                lines.AddRange(ServerHub.AdminDiagnosis(sender));
            foreach (var line in lines)
                Announcer.Private(sender, line);
        }

        public static List<string> Handle(string text, PlayerRecord self, bool isAdmin, double dayLength,
            Func<List<string>> recapPreview, Func<List<string>> worldReport = null)
        {
            // Splits at the first space into at most two parts and lowercases the verb after
            // removing leading "!". For example, "!Skald Ana Lee" gives verb "skald" and arg "Ana
            // Lee". Null or blank text gives verb "", which falls through to Help.
            var parts = (text ?? "").Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            var verb = parts.Length > 0 ? parts[0].TrimStart('!').ToLowerInvariant() : "";
            var arg = parts.Length > 1 ? parts[1].Trim() : "";

            // Checked before the switch so "skald help" is not looked up as a player named "help".
            if (verb == "skald" && string.Equals(arg, "help", StringComparison.OrdinalIgnoreCase))
                return Help();

            switch (verb)
            {
                case "skald":
                    // An empty argument targets the sender's own record, which can be null before
                    // they are tracked; NotFound then gives the own-character message.
                    var player = Target(self, arg);
                    return player == null ? NotFound(arg) : Summary(player, dayLength);
                case "deaths":
                    var victim = Target(self, arg);
                    return victim == null ? NotFound(arg) : Deaths(victim);
                case "top":
                    // Reads every stored player straight from SkaldStore, not from anything passed
                    // in.
                    return Top(SkaldStore.Players.Values, dayLength);
                case "world":
                    // worldReport is optional; without it the command answers with a fixed "not
                    // available" line.
                    return worldReport == null ? new List<string> { "The world census is not available." }
                                               : worldReport();
                case "recap":
                    return isAdmin ? recapPreview() : new List<string> { "Only server admins can use !recap." };
                default:
                    return Help();
            }
        }

        public static List<string> Help()
        {
            return new List<string>
            {
                "!skald [name] - achievements, playtime, streak and what's next",
                "!deaths [name] - how, and to what",
                "!top - leaderboards",
                "!world - what the world is made of, and what grew this week",
                "!recap - post this week's recap so far to Discord (admins)"
            };
        }

        public static List<string> Summary(PlayerRecord rec, double dayLength)
        {
            // Player-scope achievements make up the personal tally. The server total is the
            // remaining catalog entries, compared against the world's unlocked count.
            var playerTier = AchievementCatalog.All.Where(a => a.Scope == AchievementScope.Player).ToList();
            var done = playerTier.Count(a => rec.Unlocked.Contains(a.Id));
            var server = SkaldStore.World.Unlocked.Count;
            var serverTotal = AchievementCatalog.All.Count - playerTier.Count;

            var lines = new List<string>();
            lines.Add(rec.Name + " - " + done + "/" + playerTier.Count + " achievements · " +
                Hours(rec.PlaytimeSeconds) + " played · " + Phrases.Plural(rec.DeathCount, "death") +
                " · server bosses " + server + "/" + serverTotal);

            var streak = Streaks.Days(rec.StreakWorldSeconds, dayLength);
            var best = Streaks.Days(rec.BestStreakWorldSeconds, dayLength);
            var streakLine = "Streak: " + Phrases.Plural(streak, "day") + " (best " + best + ")";
            if (rec.Nemeses.Count > 0)
                streakLine += " · Nemesis: " + string.Join(", ",
                    rec.Nemeses.Select(k => KillerName(rec, k)));
            lines.Add(streakLine);

            // Picks up to three locked player-scope achievements that have a progress function and
            // a positive target, highest Current/Target ratio first. For example, 30/50 (0.6)
            // ranks above 10/100 (0.1).
            var next = playerTier
                .Where(a => !rec.Unlocked.Contains(a.Id) && a.Current != null && a.Target > 0)
                .Select(a => new { a, ratio = a.Current(rec) / a.Target })
                .OrderByDescending(x => x.ratio)
                .Take(3)
                .Select(x => x.a.Title + " " + Amount(x.a, x.a.Current(rec)) + "/" + Amount(x.a, x.a.Target) +
                    (x.a.Unit.Length > 0 ? " " + x.a.Unit : ""))
                .ToList();
            if (next.Count > 0)
                lines.Add("Next up: " + string.Join(" · ", next));

            return lines;
        }

        public static List<string> Deaths(PlayerRecord rec)
        {
            if (rec.DeathCount == 0)
                return new List<string> { rec.Name + " has not died on this server. Yet." };

            var lines = new List<string>();
            lines.Add(rec.Name + " has died " + Phrases.Plural(rec.DeathCount, "time") + ".");

            // Shows at most the four most frequent causes and killers, by count.
            var causes = rec.DeathsByCause.OrderByDescending(kv => kv.Value)
                .Take(4).Select(kv => DeathCauses.Name(kv.Key) + " " + kv.Value).ToList();
            if (causes.Count > 0)
                lines.Add("Causes: " + string.Join(" · ", causes));

            var killers = rec.KillerDeaths.OrderByDescending(kv => kv.Value)
                .Take(4).Select(kv => KillerName(rec, kv.Key) + " " + kv.Value).ToList();
            if (killers.Count > 0)
                lines.Add("Killers: " + string.Join(" · ", killers));

            lines.Add(rec.Nemeses.Count == 0 ? "No active grudges."
                : "Nemesis: " + string.Join(", ", rec.Nemeses.Select(k =>
                {
                    // A nemesis with no recorded count shows 0.
                    rec.NemesisCount.TryGetValue(k, out var count);
                    return KillerName(rec, k) + " (" + count + " since the last reckoning)";
                })));
            return lines;
        }

        public static List<string> Top(IEnumerable<PlayerRecord> all, double dayLength)
        {
            // Records without a name are excluded from every board.
            var players = all.Where(p => !string.IsNullOrEmpty(p.Name)).ToList();
            if (players.Count == 0)
                return new List<string> { "Nobody has been tracked yet." };

            var playerAchievements = AchievementCatalog.PlayerCount;
            return new List<string>
            {
                "Most achievements: " + Board(players, p => p.Unlocked.Count,
                    n => n + "/" + playerAchievements),
                "Most time played: " + Board(players, p => p.PlaytimeSeconds, Hours),
                "Most deaths: " + Board(players, p => p.DeathCount, n => n.ToString()),
                "Longest streak: " + Board(players, p => p.BestStreakWorldSeconds,
                    s => Phrases.Plural(Streaks.Days(s, dayLength), "day"))
            };
        }

        /// <summary>
        /// Ranks by the key descending and keeps the top three. OrderByDescending is stable, so
        /// ties keep input order.
        /// </summary>
        private static string Board<T>(List<PlayerRecord> players, Func<PlayerRecord, T> key, Func<T, string> show)
        {
            return string.Join(" · ", players.OrderByDescending(key).Take(3)
                .Select(p => p.Name + " " + show(key(p))));
        }

        private static PlayerRecord Target(PlayerRecord self, string arg)
        {
            return string.IsNullOrEmpty(arg) ? self : SkaldStore.FindByName(arg);
        }

        private static List<string> NotFound(string arg)
        {
            return new List<string> { string.IsNullOrEmpty(arg) ? "Skald has not seen your character yet. Give it a moment after spawning."
                                                                : "No one called '" + arg + "' has been seen here." };
        }

        /// <summary>
        /// Prefers the recorded display name. Otherwise it strips a "player:" prefix from the key,
        /// and failing that returns the key unchanged.
        /// </summary>
        private static string KillerName(PlayerRecord rec, string key)
        {
            if (rec.KillerNames.TryGetValue(key, out var n) && !string.IsNullOrEmpty(n))
                return n;
            return key.StartsWith("player:")
                ? key.Substring("player:".Length) : key;
        }

        private static string Hours(double seconds)
        {
            // Uses invariant culture with one decimal, so 5400 s always shows as "1.5 h".
            return (seconds / 3600.0).ToString("0.0", CultureInfo.InvariantCulture) + " h";
        }

        private static string Amount(Achievement a, double raw)
        {
            // A scale above 1 shows up to one decimal; otherwise the value is floored to a whole
            // number. For example, raw 2500 at scale 1000 gives "2.5", and raw 7.9 at scale 1
            // gives "7".
            var shown = raw / a.DisplayScale;
            return a.DisplayScale > 1.0 ? shown.ToString("0.#", CultureInfo.InvariantCulture)
                : Math.Floor(shown).ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
