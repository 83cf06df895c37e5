using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

using static Tests.VanillaHost;

namespace Tests
{
    /// <summary>A server and its clients as separate host processes over 127.0.0.1.</summary>
    public class NetTests : IDisposable
    {
        readonly List<string> m_roots = new List<string>();

        public void Dispose()
        {
            foreach (string root in m_roots)
                try { Directory.Delete(root, true); } catch (IOException) { }
        }

        /// <summary>A host process started with these options; its output lines are kept.</summary>
        sealed class HostRun : IDisposable
        {
            readonly Process m_process;
            readonly List<string> m_lines = new List<string>();

            public HostRun(string root, string args)
            {
                var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(VanillaHost.Folder, "Host.dll")}\" --root \"{root}\" {args}")
                {
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                };
                m_process = Process.Start(info);
                m_process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_lines) m_lines.Add(e.Data); };
                m_process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (m_lines) m_lines.Add(e.Data); };
                m_process.BeginOutputReadLine();
                m_process.BeginErrorReadLine();
            }

            public void Send(string line) => m_process.StandardInput.WriteLine(line);

            public string WaitFor(string text, int seconds = 300)
            {
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < seconds)
                {
                    lock (m_lines) { string found = m_lines.Find(l => l.Contains(text)); if (found != null) return found; }
                    Thread.Sleep(50);
                }
                lock (m_lines) throw new Xunit.Sdk.XunitException($"no line with '{text}' in:\n" + string.Join("\n", m_lines));
            }

            public bool WaitForExit() => m_process.WaitForExit(30000);

            public void Dispose()
            {
                if (!m_process.HasExited) m_process.Kill(true);
                m_process.Dispose();
            }
        }

        string NewRoot(string allowedEndpoints = null)
        {
            string root = Path.Combine(Path.GetTempPath(), "net-" + Guid.NewGuid().ToString("N"));
            m_roots.Add(root);
            Directory.CreateDirectory(Path.Combine(root, "config"));
            if (allowedEndpoints != null)
                File.WriteAllText(Path.Combine(root, "config", "miriza.valheim.portraitcapture.cfg"), "[MIRIZA Server]\nAllowedEndpoints = " + allowedEndpoints + "\n");
            return root;
        }


        [Fact]
        public void ClientsJoinAndLeaveAndThePortraitGateChecksTheServerEndpoint()
        {
            int port = FreePort();
            using var server = new HostRun(NewRoot(), $"--server NetTest --seed 4242 --port {port}");
            server.WaitFor($"started on 127.0.0.1:{port}");
            using var alice = new HostRun(NewRoot($"127.0.0.1:{port}"), $"--connect 127.0.0.1:{port} --player Alice");
            using var bob = new HostRun(NewRoot($"127.0.0.1:{port + 1}"), $"--connect 127.0.0.1:{port} --player Bob");

            alice.WaitFor("Peer joined: server NetTest");
            alice.WaitFor($"MIRIZA session gate: connected=127.0.0.1:{port} | allowed=true");
            bob.WaitFor($"MIRIZA session gate: connected=127.0.0.1:{port} | allowed=false");
            server.WaitFor("Peer joined: Alice");
            server.WaitFor("Peer joined: Bob");

            alice.Send("quit");
            server.WaitFor("Peer left: Alice");
            Assert.True(alice.WaitForExit());
            bob.Send("quit");
            server.WaitFor("Peer left: Bob");
            server.Send("quit");
            Assert.True(server.WaitForExit());
        }

        [Fact]
        public void AServerSavesItsWorldAndLoadsItOnTheNextStart()
        {
            string root = NewRoot();
            using (var first = new HostRun(root, $"--server Keep --seed 111 --port {FreePort()}"))
            {
                first.WaitFor("world 'Keep' (seed 111)");
                first.Send("save");
                first.WaitFor("World saved");
                first.Send("quit");
                Assert.True(first.WaitForExit());
            }
            using var second = new HostRun(root, $"--server Keep --seed 222 --port {FreePort()}");
            second.WaitFor("world 'Keep' (seed 111)");
            second.Send("quit");
            Assert.True(second.WaitForExit());
        }
    }
}
