/*
 * Holds the shared fixture of the partial SkaldTests class, plus tests of the handshake, stat and
 * biome achievements, world keys and the achievements file. Each test gets its loader roots from
 * Root, which calls NewRoot to write a config with no startup grace and a 3-second report
 * interval. xUnit makes a new instance for each test and calls Dispose after it, which deletes
 * those roots. A server's state is checked in worlds_local/<server>.skald.tsv under its root once
 * Quit has returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

using static Tests.VanillaHost;

namespace Tests
{
    /// <summary>Skald in a server and its clients, each a host process over 127.0.0.1, started as the README says.</summary>
    public partial class SkaldTests : IDisposable
    {
        /// <summary>
        /// Roots handed out by Root during this test, for Dispose to delete.
        /// </summary>
        readonly List<string> m_roots = new List<string>();

        /// <summary>A new root of this test's, removed when the test ends.</summary>
        string Root()
        {
            string root = NewRoot();
            m_roots.Add(root);
            return root;
        }

        public void Dispose()
        {
            // An IOException, such as one from a file a host still holds, leaves that folder
            // behind instead of failing the test.
            foreach (string root in m_roots)
                try { Directory.Delete(root, true); } catch (IOException) { }
        }

        /// <summary>A loader root whose Skald config announces at once and reports every 3 seconds (the server takes one every 2).</summary>
        internal static string NewRoot()
        {
            // A GUID in the name keeps the roots of tests that run at once apart.
            string root = Path.Combine(Path.GetTempPath(), "skald-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", "skald.cfg"),
                "[1. General]\nStartupGraceSeconds = 0\n[5. Client]\nReportIntervalSeconds = 3\n");
            return root;
        }


        [Fact]
        public void AClientHandshakesEarnsAStatAchievementAndIsFirstToReachABiome()
        {
            int port = FreePort();
            // The server's root is kept so its state file can be read at the end.
            string serverRoot = Root();
            using var server = StartHost(serverRoot, $"--server Skaldheim --seed 7 --port {port}");
            server.WaitFor("started on 127.0.0.1");
            using var client = StartHost(Root(), $"--connect 127.0.0.1:{port} --player Bob");

            client.WaitFor("Server accepted the Skald handshake");
            server.WaitFor("Skald handshake with Bob (mod 0.4.0).");

            // The first report sets the baseline; progress counts from there.
            client.Send("stat EnemyKills 1");
            // The first report of 1 kill is the baseline, so the later 101 counts as 100 kills,
            // which earns Blooded.
            server.WaitFor("Baselined Bob");
            client.Send("stat EnemyKills 101");
            client.WaitFor("[Center] Bob earned \"Blooded\"");
            client.WaitFor("[chat] Skald: Bob earned \"Blooded\" - 100 creatures slain.");

            // Walk until the player stands in a biome that has an achievement.
            var counted = new[] { "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" };
            // x runs -9000, -8400 and so on for up to 30 steps; y is x*7 % 9000, so x -9000 gives
            // 0 and x -8400 gives -58800 % 9000 = -4800.
            for (int i = 0, x = -9000; ; i++, x += 600)
            {
                Assert.True(i < 30, "no biome with an achievement found");
                client.Send($"goto {x} {x * 7 % 9000}");
                // skip i: the i-th "At (" line is this step's reply, and its last word is the
                // biome.
                if (counted.Contains(client.WaitFor("At (", 10, i).Split(' ').Last())) break;
            }
            client.WaitFor("Bob is the first on the server to set foot in the");

            client.Quit();
            server.Quit();
            string state = File.ReadAllText(Path.Combine(serverRoot, "worlds_local", "Skaldheim.skald.tsv"));
            Assert.Contains("\tunlock\tkills_100\t", state);
            Assert.Contains("world\tfirstbiome\t", state);
        }

        [Fact]
        public void AWorldKeyUnlocksForTheWorldAndARestartKeepsIt()
        {
            string root = Root();
            using (var host = StartHost(root, $"--server Keyholm --seed 3 --port {FreePort()} --player Ann"))
            {
                host.WaitFor("Server accepted the Skald handshake");
                host.Send("globalkey defeated_eikthyr");
                host.WaitFor("[Center] Antler Broken");
                host.Send("chat !skald");
                host.WaitFor("[chat] Skald: Ann - ");
                // Ann's summary counts the world's boss key: 1 of 7.
                Assert.Contains("server bosses 1/7", host.WaitFor("[chat] Skald: Ann - "));
                host.Quit();
            }
            using var again = StartHost(root, $"--server Keyholm --seed 3 --port {FreePort()} --player Ann");
            // After the restart the key comes back from the state file.
            again.WaitFor("Loaded Skald state: 1 player(s), 1 world key(s)");
            again.WaitFor("Server accepted the Skald handshake");
            again.Send("chat !skald");
            Assert.Contains("server bosses 1/7", again.WaitFor("[chat] Skald: Ann - "));
            // The key was already known, so the banner is not shown again.
            Assert.Equal(0, again.Count("Antler Broken"));
            again.Quit();
        }

        [Fact]
        public void TheCatalogueFileIsWrittenReadWithAnAddedEntryAndLeftAloneWhenBroken()
        {
            string root = Root();
            string file = Path.Combine(root, "config", "Skald", "achievements.json");
            using (var first = StartHost(root, $"--server Cat --seed 1 --port {FreePort()}"))
            {
                first.WaitFor("Wrote the default achievements to");
                first.Quit();
            }
            string text = File.ReadAllText(file);
            Assert.StartsWith("// Skald achievements.", text);
            // Puts a hand-written entry and a // comment at the head of the list, so the file must
            // be read with comments allowed for the entry to load.
            File.WriteAllText(file, text.Replace("\"achievements\": [", "\"achievements\": [\n    // added by hand\n" +
                "    { \"id\": \"hand_key\", \"title\": \"By Hand\", \"description\": \"Set by hand.\", \"type\": \"key\", \"key\": \"hand_made\" },"));
            using (var second = StartHost(root, $"--server Cat --seed 1 --port {FreePort()}"))
            {
                second.WaitFor("Loaded 40 achievements from");
                second.Send("globalkey hand_made");
                second.WaitFor("Banner: By Hand | Set by hand.");
                second.Quit();
            }
            // An unterminated JSON text, so loading fails.
            const string broken = "{ \"achievements\": [ { \"id\": \"x\" ";
            File.WriteAllText(file, broken);
            using (var third = StartHost(root, $"--server Cat --seed 1 --port {FreePort()}"))
            {
                third.WaitFor("using the built-in catalog for this session. The file has not been changed.");
                third.Quit();
            }
            // The broken text is still in the file after the host quits.
            Assert.Equal(broken, File.ReadAllText(file));
        }
    }
}
