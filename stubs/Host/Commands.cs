// The host's typed commands: each a thin call into the game stand-in that a plug-in's job needs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Host
{
    public static partial class Commands
    {
        static readonly Dictionary<string, (string usage, Action<string[]> run)> s_all = new Dictionary<string, (string, Action<string[]>)>(StringComparer.OrdinalIgnoreCase);

        static Commands()
        {
            Add("wait", "wait SECONDS", a => Program.Wait(float.Parse(a[0], CultureInfo.InvariantCulture)));
            Add("lag", "lag MS", a => Program.Lag(int.Parse(a[0], CultureInfo.InvariantCulture)));
            Add("quit", "quit", a => Program.RequestQuit());
            Add("help", "help", a => { foreach (var c in s_all.Values) System.Console.WriteLine("  " + c.usage); });
            AddNet();
            AddPortrait();
            AddRiverheim();
            AddSkald();
            AddPanel();
        }

        static partial void AddNet();
        static partial void AddPortrait();
        static partial void AddRiverheim();
        static partial void AddSkald();
        static partial void AddPanel();

        public static void Add(string name, string usage, Action<string[]> run) => s_all[name] = (usage, run);

        /// <summary>Runs one typed line; the first word names the command, the rest are its arguments.</summary>
        public static void Run(string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            System.Console.WriteLine("> " + line.Trim());
            if (!s_all.TryGetValue(words[0], out var cmd)) { System.Console.WriteLine("Unknown command: " + words[0] + " (try help)"); return; }
            try { cmd.run(words.Skip(1).ToArray()); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                System.Console.WriteLine("Usage: " + cmd.usage);
            }
        }
    }
}
