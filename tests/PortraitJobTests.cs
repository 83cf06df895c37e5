using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>The portrait plug-in's jobs, run as the README starts them: a receiver, a server, a client joining it.</summary>
    public class PortraitJobTests : IDisposable
    {
        const string Key = "test-key";
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "portrait-jobs-" + Guid.NewGuid().ToString("N"));
        readonly List<Proc> m_procs = new List<Proc>();
        int m_serverPort;

        public void Dispose() { foreach (Proc p in m_procs) p.Dispose(); }

        Proc Start(string dll, string args)
        {
            var p = new Proc(Path.Combine(AppContext.BaseDirectory, dll), args);
            m_procs.Add(p);
            return p;
        }

        /// <summary>The receiver, a server, and a client "Test Viking" whose portrait config points at both.</summary>
        Proc StartClient(string key = Key, int debounce = 1)
        {
            int receiverPort = FreePort();
            m_serverPort = FreePort();
            Start("Receiver.dll", $"--portrait-port {receiverPort} --portrait-key {Key} --dir {m_dir}/received").WaitFor("Listening on");
            Start("Host.dll", $"--root {m_dir}/server --server Jobs --seed 1 --port {m_serverPort}");
            WriteConfig(Path.Combine(m_dir, "client"), $"http://127.0.0.1:{receiverPort}/valheim-portrait/upload", key, debounce, m_serverPort);
            return Start("Host.dll", $"--root {m_dir}/client --connect 127.0.0.1:{m_serverPort} --player \"Test Viking\"");
        }

        static void WriteConfig(string root, string url, string key, int debounce, int serverPort)
        {
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", "miriza.valheim.portraitcapture.cfg"),
                $"[Upload]\nUrl = {url}\nKey = {key}\n[Auto]\nAppearanceDebounceSeconds = {debounce}\n[MIRIZA Server]\nAllowedEndpoints = 127.0.0.1:{serverPort}\n");
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        byte[] Received() => File.ReadAllBytes(Path.Combine(m_dir, "received", "portraits", "Test Viking.png"));

        static byte[] Saved(string line) => File.ReadAllBytes(line.Substring(line.IndexOf(": ", line.IndexOf("PORTRAIT LOCAL PASS")) + 2).Split(" (")[0]);

        [Fact]
        public void F8WithoutAPlayerFindsNoPreview()
        {
            Proc host = Start("Host.dll", $"--root {m_dir}/alone");
            host.Send("key F8");
            host.WaitFor("AzuEPI preview RenderTexture was not found.");
        }
    }

    /// <summary>A host or receiver process: lines to its input, its output collected.</summary>
    sealed class Proc : IDisposable
    {
        readonly Process m_process;
        readonly List<string> m_lines = new List<string>();

        public Proc(string dll, string args)
        {
            var info = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + args)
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

        public bool Has(string text) { lock (m_lines) return m_lines.Any(l => l.Contains(text)); }

        /// <summary>The first output line holding the text, waiting up to 20 s for it.</summary>
        public string WaitFor(string text)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 20)
            {
                lock (m_lines)
                {
                    string hit = m_lines.FirstOrDefault(l => l.Contains(text));
                    if (hit != null) return hit;
                }
                Thread.Sleep(20);
            }
            lock (m_lines) throw new Xunit.Sdk.XunitException("no line with \"" + text + "\" in:\n" + string.Join("\n", m_lines));
        }

        public void Dispose()
        {
            try { m_process.Kill(true); m_process.WaitForExit(2000); } catch (InvalidOperationException) { }
            m_process.Dispose();
        }
    }
}
