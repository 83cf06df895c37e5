using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

using static Tests.VanillaHost;

namespace Tests
{
    /// <summary>The portrait plug-in's jobs, run as the README starts them: a receiver, a server, a client joining it.</summary>
    public class PortraitJobTests : IDisposable
    {
        const string Key = "test-key";
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "portrait-jobs-" + Guid.NewGuid().ToString("N"));
        readonly List<Proc> m_procs = new List<Proc>();
        int m_serverPort, m_receiverPort;

        public void Dispose()
        {
            foreach (Proc p in m_procs) p.Dispose();
            try { Directory.Delete(m_dir, true); } catch (IOException) { }
        }

        Proc Start(string dll, string args)
        {
            var p = new Proc(Path.Combine(VanillaHost.Folder, dll), args);
            m_procs.Add(p);
            return p;
        }

        /// <summary>The receiver and a dedicated server; then a client "Test Viking" per call, its portrait config pointing at both.</summary>
        Proc StartClient(string key = Key, int debounce = 1)
        {
            if (m_serverPort == 0)
            {
                m_receiverPort = FreePort();
                m_serverPort = FreePort();
                Start("Receiver.dll", $"--portrait-port {m_receiverPort} --portrait-key {Key} --dir {m_dir}/received").WaitFor("Listening on");
                Start("Host.dll", $"--root {m_dir}/server --server Jobs --seed 1 --port {m_serverPort}").WaitFor("Server 'Jobs' started");
            }
            string root = Path.Combine(m_dir, "client-" + m_procs.Count);
            WriteConfig(root, key, debounce);
            return Start("Host.dll", $"--root {root} --connect 127.0.0.1:{m_serverPort} --player \"Test Viking\"");
        }

        void WriteConfig(string root, string key, int debounce)
        {
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", "miriza.valheim.portraitcapture.cfg"),
                $"[Upload]\nUrl = http://127.0.0.1:{m_receiverPort}/valheim-portrait/upload\nKey = {key}\n" +
                $"[Auto]\nAppearanceDebounceSeconds = {debounce}\n[MIRIZA Server]\nAllowedEndpoints = 127.0.0.1:{m_serverPort}\n");
        }


        byte[] Received() => File.ReadAllBytes(Path.Combine(m_dir, "received", "portraits", "Test Viking.png"));

        /// <summary>The PNG that a "PORTRAIT LOCAL PASS [...]: PATH (WxH, N bytes)" line names.</summary>
        static byte[] Saved(string line) => File.ReadAllBytes(line.Split("]: ")[1].Split(" (")[0]);

        [Fact]
        public void ClientJoiningAnAllowedServerUploadsItsFirstPortrait()
        {
            Proc client = StartClient();
            client.WaitFor("MIRIZA session gate: connected=127.0.0.1:" + m_serverPort + " | allowed=true");
            client.WaitFor("PORTRAIT HTTPS UPLOAD PASS [AUTO INITIAL]: 200 OK | character=Test Viking | response=ok");
            Assert.Equal(Saved(client.WaitFor("PORTRAIT LOCAL PASS [AUTO INITIAL]")), Received());
        }

        [Fact]
        public void EquippingAHelmetUploadsANewPortraitAfterTheDebounce()
        {
            Proc client = StartClient();
            client.WaitFor("AUTO INITIAL PORTRAIT PASS.");
            client.Send("equip helmet");
            client.WaitFor("Visual appearance changed. Automatic portrait debounce restarted: 1 s.");
            client.WaitFor("PORTRAIT HTTPS UPLOAD PASS [AUTO APPEARANCE]: 200 OK");
            byte[] appearance = Saved(client.WaitFor("PORTRAIT LOCAL PASS [AUTO APPEARANCE]"));
            Assert.Equal(appearance, Received());
            Assert.NotEqual(Saved(client.WaitFor("PORTRAIT LOCAL PASS [AUTO INITIAL]")), appearance);
        }

        [Fact]
        public void AppearanceRevertedBeforeTheDebounceCancelsTheUpload()
        {
            Proc client = StartClient(debounce: 3);
            client.WaitFor("AUTO INITIAL PORTRAIT PASS.");
            client.Send("equip helmet");
            client.WaitFor("Visual appearance changed.");
            client.Send("unequip helmet");
            client.WaitFor("Appearance returned to the last uploaded fingerprint; automatic upload cancelled.");
        }

        [Fact]
        public void F8OnAJoinedClientSavesAndUploads()
        {
            Proc client = StartClient();
            client.WaitFor("MIRIZA endpoint verified.");
            client.Send("key F8");
            client.WaitFor("PORTRAIT HTTPS UPLOAD PASS [F8 MANUAL]: 200 OK");
            Assert.Equal(Saved(client.WaitFor("PORTRAIT LOCAL PASS [F8 MANUAL]")), Received());
        }

        [Fact]
        public void UploadWithAWrongOrEmptyKeyKeepsTheLocalPng()
        {
            Proc wrong = StartClient(key: "wrong-key");
            Proc empty = StartClient(key: "");
            wrong.WaitFor("Portrait upload failed [AUTO INITIAL] for Test Viking: The remote server returned an error: (403) Forbidden. | response=bad key. Local PNG kept.");
            Assert.NotEmpty(Saved(wrong.WaitFor("PORTRAIT LOCAL PASS [AUTO INITIAL]")));
            empty.WaitFor("Portrait upload skipped: Upload/Key is empty. Local PNG kept.");
            Assert.NotEmpty(Saved(empty.WaitFor("PORTRAIT LOCAL PASS [AUTO INITIAL]")));
            Assert.False(File.Exists(Path.Combine(m_dir, "received", "portraits", "Test Viking.png")));
        }

        [Fact]
        public void ListenServersOwnPlayerKeepsTheGateClosedAndF8SavesLocally()
        {
            m_serverPort = FreePort();
            WriteConfig(Path.Combine(m_dir, "listen"), Key, 1);
            Proc host = Start("Host.dll", $"--root {m_dir}/listen --server Jobs --seed 1 --port {m_serverPort} --player \"Test Viking\"");
            host.WaitFor("MIRIZA session gate: connected=local/server | allowed=false");
            host.Send("key F8");
            Assert.NotEmpty(Saved(host.WaitFor("PORTRAIT LOCAL PASS [F8 MANUAL]")));
            host.WaitFor("Portrait upload skipped [F8 MANUAL]: current session is not an allowed MIRIZA Valheim endpoint. Local PNG kept.");
            Assert.False(host.Has("AUTO INITIAL"));
        }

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
