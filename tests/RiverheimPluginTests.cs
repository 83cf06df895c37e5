/*
 * Starts hosts as separate processes, each with its own root under m_dir, either from the test
 * folder that holds Riverheim.dll or from VanillaHost.Folder without it. The tests read the preset
 * a server logs when it generates a world, ask the host's console for height, biome, forest and
 * terrain at fixed points, compare a joining client's answers with the server's, check that a
 * version mismatch keeps hosts with and without Riverheim apart, and load a hand-built world file
 * whose preset version the server must refuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

using static Tests.VanillaHost;

namespace Tests
{
    /// <summary>Riverheim's jobs from the host's start: servers and clients as separate processes, with and without Riverheim.dll.</summary>
    public class RiverheimPluginTests : IDisposable
    {
        /// <summary>
        /// World generation can run for minutes, so its completion line gets up to 400 seconds.
        /// </summary>
        const int GenerationSeconds = 400;
        /// <summary>
        /// Each entry is "x y"; Terrain answers the four queries per point in order, so the biome
        /// answer for "-12000 0", the second point, sits at index 1 × 4 + 1 = 5.
        /// </summary>
        static readonly string[] Points = { "0 0", "-12000 0", "1000 2000", "-4000 -2000", "0 2000", "-2000 0", "8000 -4000", "2000 -8000" };

        readonly string m_dir = Path.Combine(Path.GetTempPath(), "riverheim-" + Guid.NewGuid().ToString("N"));
        readonly List<HostRun> m_runs = new List<HostRun>();

        public void Dispose()
        {
            foreach (HostRun run in m_runs) run.Dispose();
            try { Directory.Delete(m_dir, true); } catch (IOException) { }
        }

        /// <summary>A host started as the README says, from the folder with Riverheim.dll beside it, or from one without.</summary>
        HostRun Start(string root, string args, bool riverheim = true)
        {
            string folder = riverheim ? AppContext.BaseDirectory : VanillaHost.Folder;
            var run = new HostRun(Path.Combine(folder, "Host.dll"), $"--root \"{Path.Combine(m_dir, root)}\" {args}");
            m_runs.Add(run);
            return run;
        }

        static readonly string[] Queries = { "height", "biome", "forest", "terrain" };

        /// <summary>The host's answers to each query at each point, one answer a line.</summary>
        static string[] Terrain(HostRun host)
        {
            // All 32 queries are sent before any answer is read, and the answers come back ordered
            // point by point, query by query.
            foreach (string p in Points) foreach (string q in Queries) host.Send($"{q} {p}");
            return Points.SelectMany(p => Queries.Select(q => host.WaitFor($"{q} {p}: "))).ToArray();
        }


        [Fact]
        public void AServerGeneratesARiverheimWorldThatItsSaveKeepsAndAJoiningClientShares()
        {
            HostRun experimental = Start("experimental", $"--server RHEXPTest --seed 777 --port {FreePort()}");
            experimental.WaitFor("Generating world 'RHEXPTest'/777 with preset: 'builtin.experimental' v.0...");
            // The experimental server is stopped as soon as its preset line shows, before the main
            // server starts.
            experimental.Dispose();

            int port = FreePort();
            HostRun server = Start("server", $"--server RiverTest --seed 12345 --port {port}");
            server.WaitFor("Generating world 'RiverTest'/12345 with preset: 'builtin.amur' v.2...");
            server.WaitFor("[1 / ");
            server.WaitFor("World generation completed in ", GenerationSeconds);
            string[] terrain = Terrain(server);
            Assert.EndsWith("Ocean", terrain[5]);
            // Lines with i % 4 == 1 are biome answers; the eight points must give at least four
            // different biomes, with all answers as the failure message.
            Assert.True(terrain.Where((_, i) => i % 4 == 1).Select(l => l.Split(": ")[1]).Distinct().Count() >= 4, string.Join("\n", terrain));
            // Each "; "-separated entry of a terrain answer must have as its second word the
            // height answered for the same point.
            for (int i = 0; i < terrain.Length; i += 4)
                foreach (string answer in terrain[i + 3].Split(": ")[1].Split("; "))
                    Assert.Equal(terrain[i].Split(": ")[1], answer.Split(' ')[1]);
            Assert.True(terrain.Where((_, i) => i % 4 == 3).Select(l => l.Split(" mask ")[1]).Distinct().Count() >= 3, string.Join("\n", terrain));
            // The invariant culture makes the decimal point parse the same under any machine
            // locale.
            Assert.Contains(terrain, l => l.StartsWith("height") && float.Parse(l.Split(": ")[1], System.Globalization.CultureInfo.InvariantCulture) > 40f);
            string config = File.ReadAllText(Path.Combine(m_dir, "server", "config", "dev.weldetia.riverheim.stable.cfg"));
            Assert.Contains("Parallel generation = true", config);
            Assert.Contains("Pipeline caching = false", config);

            HostRun client = Start("client", $"--connect 127.0.0.1:{port} --player Alice");
            client.WaitFor("Joining world 'RiverTest' with preset 'builtin.amur' v.2");
            client.WaitFor("World generation completed in ", GenerationSeconds);
            // After joining with the server's preset the client generates the world itself, and
            // must answer all 32 queries exactly as the server did.
            Assert.Equal(terrain, Terrain(client));

            HostRun vanilla = Start("vanilla", $"--connect 127.0.0.1:{port} --player Bob", riverheim: false);
            // Bob's host lacks Riverheim, so the server refuses it with a version error and logs
            // the mismatch.
            vanilla.WaitFor("Got connection error msg ErrorVersion");
            server.WaitFor("Riverheim plugin version mismatch! Local version: 1.2.0, remote: ");

            server.Send("save");
            server.WaitFor("World saved");
            server.Send("quit");
            Assert.True(server.WaitForExit());
            // The restart passes no --seed, so the seed 12345 and the preset in the log must come
            // from the saved world.
            HostRun restarted = Start("server", $"--server RiverTest --port {port}");
            restarted.WaitFor("Generating world 'RiverTest'/12345 with preset: 'builtin.amur' v.2...");
        }

        [Fact]
        public void ARiverheimClientIsRefusedByAServerWithoutRiverheim()
        {
            int port = FreePort();
            HostRun server = Start("vanilla", $"--server Plain --seed 5 --port {port}", riverheim: false);
            server.WaitFor("started on");
            HostRun client = Start("client", $"--connect 127.0.0.1:{port} --player Alice");
            client.WaitFor("Riverheim plugin version mismatch! Local version: 1.2.0, remote: ");
            client.WaitFor("Connection closed before joining");
            // The mismatch must stop the client before it ever joins.
            Assert.DoesNotContain(client.Lines, l => l.Contains("Peer joined"));
        }

        [Fact]
        public void AWorldFileWithAnUnknownPresetVersionLoadsAsBadVersionAndStopsTheServer()
        {
            var pkg = new ZPackage();
            pkg.Write(-1);
            pkg.Write("dev.weldetia.riverheim.stable");
            pkg.Write(World.c_worldVersion);
            pkg.WriteNumItems(2);
            pkg.Write("preset");
            pkg.Write("builtin.amur");
            pkg.Write("preset.version");
            // Preset version 3 is not one the server supports; the amur preset generated in the
            // other test is version 2.
            pkg.Write(3);
            pkg.Write("Future");
            pkg.Write(99);
            pkg.Write(World.c_worldGenVersion);
            string worlds = Path.Combine(m_dir, "server", "worlds_local");
            Directory.CreateDirectory(worlds);
            // The file is named after the world passed to --server below, so the server loads it
            // and meets the unknown version.
            File.WriteAllBytes(Path.Combine(worlds, "Future.fwl"), pkg.GetArray());

            HostRun server = Start("server", $"--server Future --port {FreePort()}");
            server.WaitFor("Unsupported preset version '3' for preset 'builtin.amur'");
            server.WaitFor("Failed to load world with name \"Future\", data error BadVersion.");
            Assert.True(server.WaitForExit());
            // A world that fails to load ends the server process with exit code 1.
            Assert.Equal(1, server.ExitCode);
        }
    }
}
