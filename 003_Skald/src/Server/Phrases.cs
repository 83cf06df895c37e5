using System;
using System.Collections.Generic;

namespace Skald.Server
{
    // Picks a line per event. Each category works from a shuffled bag, so the same two phrases do not
    // ping-pong and nothing repeats until the list has been used up. The bag reshuffles when it runs
    // dry or when the list changes length and the remaining indexes stop meaning the same thing.
    internal static class Phrases
    {
        private static readonly Random Rng = new Random();
        private static readonly Dictionary<string, int> Last = new Dictionary<string, int>();
        private static readonly Dictionary<string, List<int>> Bags = new Dictionary<string, List<int>>();
        private static readonly Dictionary<string, int> BagSizes = new Dictionary<string, int>();

        public static string Pick(string category, IList<string> lines)
        {
            if (lines == null || lines.Count == 0)
            {
                return "";
            }
            if (lines.Count == 1)
            {
                return lines[0];
            }

            if (!Bags.TryGetValue(category, out List<int> bag) || bag.Count == 0 || !BagSizes.TryGetValue(category, out int size) || size != lines.Count)
            {
                bag = Shuffled(lines.Count);
                BagSizes[category] = lines.Count;
                if (Last.TryGetValue(category, out int previous) && bag[bag.Count - 1] == previous)
                {
                    // So the next line out is not the one that just played again.
                    bag[bag.Count - 1] = bag[0];
                    bag[0] = previous;
                }
                Bags[category] = bag;
            }

            int index = bag[bag.Count - 1];
            bag.RemoveAt(bag.Count - 1);
            Last[category] = index;
            return lines[index];
        }

        private static List<int> Shuffled(int count)
        {
            List<int> bag = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                bag.Add(i);
            }
            for (int i = count - 1; i > 0; i--)
            {
                int j = Rng.Next(i + 1);
                int t = bag[i];
                bag[i] = bag[j];
                bag[j] = t;
            }
            return bag;
        }

        public static string Fill(string template, string player, string killer = null, int count = 0, int days = 0)
        {
            return template
                .Replace("{player}", player ?? "Someone")
                .Replace("{killer}", string.IsNullOrEmpty(killer) ? "something unseen" : killer)
                .Replace("{count}", count.ToString())
                .Replace("{dayspan}", Plural(days, "day"));
        }

        // "1 day" / "12 days"
        public static string Plural(int n, string word)
        {
            return n + " " + (n == 1 ? word : word + "s");
        }
    }
}
