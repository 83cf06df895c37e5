using System;

namespace Skald.Server
{
    // Whoever kills a player the threshold number of times claims them as a nemesis, with a line when
    // the grudge is declared, when it escalates, and when the player takes vengeance.
    internal static class Nemesis
    {
        // Distinct killers tracked per player, so a hostile world cannot grow the file without bound.
        public const int MaxKillerKinds = 200;

        // Past the threshold, the count has to be one of these for it to be worth a line. Keeps
        // the feature from harassing a server that had one very bad week with the same enemy.
        private static readonly int[] Escalations = { 5, 10, 25, 50, 100 };

        private static readonly string[] Declared =
        {
            "{killer} has claimed {player} {count} times now. {player} has a nemesis.",
            "{count} deaths to {killer}. This is no longer bad luck. {killer} is {player}'s nemesis now.",
            "{killer} has sent {player} to the ground {count} times and has started keeping count.",
            "A grudge is born: {killer} has killed {player} {count} times."
        };

        private static readonly string[] Escalated =
        {
            "{killer} has now killed {player} {count} times. The grudge deepens.",
            "{player} has died to {killer} {count} times. {killer} barely has to try anymore.",
            "{count} times. {killer} owns {player} at this point.",
            "{killer} has killed {player} {count} times. Someone should start a tally on the longhouse wall."
        };

        private static readonly string[] Avenged =
        {
            "{player} has taken vengeance on {killer}. The grudge is settled, for now.",
            "Vengeance: {player} has cut down {killer} at last.",
            "{killer} is dead by {player}'s hand. The debt is paid.",
            "{player} finally put {killer} in the dirt. It took long enough."
        };

        public static string PlayerKey(string playerName)
        {
            return "player:" + playerName;
        }

        public static string OnDeath(PlayerRecord victim, string key, string display, int threshold)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            if (!victim.KillerDeaths.ContainsKey(key) && victim.KillerDeaths.Count >= MaxKillerKinds)
            {
                return null;
            }

            victim.KillerDeaths.TryGetValue(key, out int lifetime);
            victim.KillerDeaths[key] = lifetime + 1;
            if (!string.IsNullOrEmpty(display))
            {
                victim.KillerNames[key] = display;
            }

            victim.NemesisCount.TryGetValue(key, out int since);
            since++;
            victim.NemesisCount[key] = since;

            string name = NameFor(victim, key, display);

            if (!victim.Nemeses.Contains(key))
            {
                if (since < threshold)
                {
                    return null;
                }
                victim.Nemeses.Add(key);
                return Phrases.Fill(Phrases.Pick("nemesis", Declared), victim.Name, name, since, 0);
            }

            return Array.IndexOf(Escalations, since) < 0
                ? null
                : Phrases.Fill(Phrases.Pick("nemesis+", Escalated), victim.Name, name, since, 0);
        }

        public static string OnKill(PlayerRecord killer, string key, string display)
        {
            if (string.IsNullOrEmpty(key) || !killer.Nemeses.Remove(key))
            {
                return null;
            }
            killer.NemesisCount[key] = 0;
            string name = NameFor(killer, key, display);
            return Phrases.Fill(Phrases.Pick("avenged", Avenged), killer.Name, name, 0, 0);
        }

        private static string NameFor(PlayerRecord rec, string key, string display)
        {
            if (!string.IsNullOrEmpty(display))
            {
                return display;
            }
            return rec.KillerNames.TryGetValue(key, out string stored) ? stored : key;
        }
    }
}
