using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Skald.Util;
using Xunit;

using static Tests.VanillaHost;

namespace Tests
{
    /// <summary>Skald in a server and its clients, each a host process over 127.0.0.1, started as the README says.</summary>
    public partial class SkaldTests : IDisposable
    {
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
            foreach (string root in m_roots)
                try { Directory.Delete(root, true); } catch (IOException) { }
        }

        /// <summary>A host process with Skald; its output lines are kept.</summary>
        internal sealed class Run : IDisposable
        {
            readonly Process m_process;
            readonly List<string> m_lines = new List<string>();

            public Run(string root, string args, string trustedCertificate = null)
            {
                var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(VanillaHost.Folder, "Host.dll")}\" --root \"{root}\" {args}")
                { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                if (trustedCertificate != null) info.Environment["SSL_CERT_FILE"] = trustedCertificate;
                m_process = Process.Start(info);
                m_process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_lines) m_lines.Add(e.Data); };
                m_process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (m_lines) m_lines.Add(e.Data); };
                m_process.BeginOutputReadLine();
                m_process.BeginErrorReadLine();
            }

            public void Send(string line) => m_process.StandardInput.WriteLine(line);

            public int Count(string text) { lock (m_lines) return m_lines.Count(l => l.Contains(text)); }

            /// <summary>The line holding this text, after <paramref name="skip"/> earlier ones.</summary>
            public string WaitFor(string text, int seconds = 60, int skip = 0)
            {
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < seconds)
                {
                    lock (m_lines) { string found = m_lines.Where(l => l.Contains(text)).Skip(skip).FirstOrDefault(); if (found != null) return found; }
                    Thread.Sleep(50);
                }
                lock (m_lines) throw new Xunit.Sdk.XunitException($"no line with '{text}' in:\n" + string.Join("\n", m_lines));
            }

            public void Quit()
            {
                Send("quit");
                Assert.True(m_process.WaitForExit(60000));
            }

            public void Dispose()
            {
                if (!m_process.HasExited) m_process.Kill(true);
                m_process.Dispose();
            }
        }

        /// <summary>A loader root whose Skald config announces at once and reports every 3 seconds (the server takes one every 2).</summary>
        internal static string NewRoot()
        {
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
            string serverRoot = Root();
            using var server = new Run(serverRoot, $"--server Skaldheim --seed 7 --port {port}");
            server.WaitFor("started on 127.0.0.1");
            using var client = new Run(Root(), $"--connect 127.0.0.1:{port} --player Bob");

            client.WaitFor("Server accepted the Skald handshake");
            server.WaitFor("Skald handshake with Bob (mod 0.4.0).");

            // The first report sets the baseline; progress counts from there.
            client.Send("stat EnemyKills 1");
            server.WaitFor("Baselined Bob");
            client.Send("stat EnemyKills 101");
            client.WaitFor("[Center] Bob earned \"Blooded\"");
            client.WaitFor("[chat] Skald: Bob earned \"Blooded\" - 100 creatures slain.");

            // Walk until the player stands in a biome that has an achievement.
            var counted = new[] { "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" };
            for (int i = 0, x = -9000; ; i++, x += 600)
            {
                Assert.True(i < 30, "no biome with an achievement found");
                client.Send($"goto {x} {x * 7 % 9000}");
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
            using (var host = new Run(root, $"--server Keyholm --seed 3 --port {FreePort()} --player Ann"))
            {
                host.WaitFor("Server accepted the Skald handshake");
                host.Send("globalkey defeated_eikthyr");
                host.WaitFor("[Center] Antler Broken");
                host.Send("chat !skald");
                host.WaitFor("[chat] Skald: Ann - ");
                Assert.Contains("server bosses 1/7", host.WaitFor("[chat] Skald: Ann - "));
                host.Quit();
            }
            using var again = new Run(root, $"--server Keyholm --seed 3 --port {FreePort()} --player Ann");
            again.WaitFor("Loaded Skald state: 1 player(s), 1 world key(s)");
            again.WaitFor("Server accepted the Skald handshake");
            again.Send("chat !skald");
            Assert.Contains("server bosses 1/7", again.WaitFor("[chat] Skald: Ann - "));
            Assert.Equal(0, again.Count("Antler Broken"));
            again.Quit();
        }

        [Fact]
        public void TheCatalogueFileIsWrittenReadWithAnAddedEntryAndLeftAloneWhenBroken()
        {
            string root = Root();
            string file = Path.Combine(root, "config", "Skald", "achievements.json");
            using (var first = new Run(root, $"--server Cat --seed 1 --port {FreePort()}"))
            {
                first.WaitFor("Wrote the default achievements to");
                first.Quit();
            }
            string text = File.ReadAllText(file);
            Assert.StartsWith("// Skald achievements.", text);
            File.WriteAllText(file, text.Replace("\"achievements\": [", "\"achievements\": [\n    // added by hand\n" +
                "    { \"id\": \"hand_key\", \"title\": \"By Hand\", \"description\": \"Set by hand.\", \"type\": \"key\", \"key\": \"hand_made\" },"));
            using (var second = new Run(root, $"--server Cat --seed 1 --port {FreePort()}"))
            {
                second.WaitFor("Loaded 40 achievements from");
                second.Send("globalkey hand_made");
                second.WaitFor("Banner: By Hand | Set by hand.");
                second.Quit();
            }
            const string broken = "{ \"achievements\": [ { \"id\": \"x\" ";
            File.WriteAllText(file, broken);
            using (var third = new Run(root, $"--server Cat --seed 1 --port {FreePort()}"))
            {
                third.WaitFor("using the built-in catalog for this session. The file has not been changed.");
                third.Quit();
            }
            Assert.Equal(broken, File.ReadAllText(file));
        }

        [Fact]
        public void JsonReadsCommentsWritesWhatItReadAndReportsWhereTextIsBroken()
        {
            JsonValue v = Json.Parse("// a header\n{ \"a\": [1, 2.5, -3e2], // after a value\n \"s\": \"q\\\"\\u00e9\\n\", \"t\": true, \"n\": null }");
            Assert.Equal(JsonValue.Kind.Array, v.Get("a").Type);
            Assert.Equal(new[] { 1, 2.5, -300 }, v.Get("a").Array.Select(x => x.Number));
            Assert.Equal("q\"é\n", v.GetString("s"));
            Assert.True(v.GetBool("t", false));
            Assert.Null(v.GetString("n"));
            Assert.Equal("none", v.GetString("missing", "none"));
            Assert.Equal(7, v.GetNumber("missing", 7));

            var o = JsonValue.NewObject();
            o.Set("color", JsonValue.Of(5930394));
            o.Set("title", JsonValue.Of("🟢 up \"now\""));
            o.Set("scale", JsonValue.Of(0.25));
            string written = Json.Write(o, 0);
            Assert.Contains("\"color\": 5930394,", written);
            Assert.True(written.IndexOf("color") < written.IndexOf("title") && written.IndexOf("title") < written.IndexOf("scale"));
            Assert.Equal("🟢 up \"now\"", Json.Parse(written).GetString("title"));
            Assert.Equal(0.25, Json.Parse(written).GetNumber("scale"));

            Assert.Contains("line 2", Assert.Throws<JsonException>(() => Json.Parse("{\n \"a\": 1 \"b\": 2 }")).Message);
            Assert.Throws<JsonException>(() => Json.Parse("{ \"a\": \"open"));
            Assert.Throws<JsonException>(() => Json.Parse("[1, 2] 3"));
            Assert.Throws<JsonException>(() => Json.Parse(""));
        }
    }
}
