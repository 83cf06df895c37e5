/*
 * Runs the portrait plug-in end to end as separate processes: a receiver that stores uploaded
 * portraits under m_dir, a dedicated server, and clients whose config file sets the upload URL and
 * key, the appearance debounce and the one allowed endpoint. Tests drive a client by sending
 * console commands and waiting for its log lines, then compare the PNG the client says it saved
 * with the file the receiver wrote. Only the first StartClient call in a test starts the receiver
 * and server, waiting for each to log that it is ready. Every process goes into m_procs, so
 * Dispose stops them before the folder is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

using static Tests.VanillaHost;

namespace Tests
{
    /// <summary>The portrait plug-in's jobs, run as the README starts them: a receiver, a server, a client joining it.</summary>
    public class PortraitJobTests : IDisposable
    {
        const string Key = "test-key";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, ports and
        /// processes.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "portrait-jobs-" + Guid.NewGuid().ToString("N"));
        readonly List<HostRun> m_procs = new List<HostRun>();
        /// <summary>
        /// These stay zero until the first StartClient, which reads a zero server port as meaning
        /// the receiver and server are not yet running.
        /// </summary>
        int m_serverPort, m_receiverPort;

        public void Dispose()
        {
            foreach (HostRun p in m_procs) p.Dispose();
            try { Directory.Delete(m_dir, true); } catch (IOException) { }
        }

        HostRun Start(string dll, string args)
        {
            var p = new HostRun(Path.Combine(VanillaHost.Folder, dll), args);
            m_procs.Add(p);
            return p;
        }

        /// <summary>The receiver and a dedicated server; then a client "Test Viking" per call, its portrait config pointing at both.</summary>
        HostRun StartClient(string key = Key, int debounce = 1, int allowedPort = 0)
        {
            if (m_serverPort == 0)
            {
                m_receiverPort = FreePort();
                m_serverPort = FreePort();
                // The receiver always takes the constant Key, while a client's config may carry
                // another; that is how the wrong-key test gets its 403.
                Start("Receiver.dll", $"--portrait-port {m_receiverPort} --portrait-key {Key} --dir {m_dir}/received").WaitFor("Listening on");
                Start("Host.dll", $"--root {m_dir}/server --server Jobs --seed 1 --port {m_serverPort}").WaitFor("Server 'Jobs' started");
            }
            // m_procs.Count keeps client roots apart: by the first call the receiver and server
            // are already in the list, giving client-2, and the next call gives client-3.
            string root = Path.Combine(m_dir, "client-" + m_procs.Count);
            // An allowedPort of 0 means the server's real port; any other port leaves the endpoint
            // the client connects to off its allowed list.
            WriteConfig(root, key, debounce, allowedPort == 0 ? m_serverPort : allowedPort);
            // Every client plays "Test Viking", so every accepted upload lands in the one file
            // that Received reads.
            return Start("Host.dll", $"--root {root} --connect 127.0.0.1:{m_serverPort} --player \"Test Viking\"");
        }

        void WriteConfig(string root, string key, int debounce, int allowedPort)
        {
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", "miriza.valheim.portraitcapture.cfg"),
                $"[Upload]\nUrl = http://127.0.0.1:{m_receiverPort}/valheim-portrait/upload\nKey = {key}\n" +
                $"[Auto]\nAppearanceDebounceSeconds = {debounce}\n[MIRIZA Server]\nAllowedEndpoints = 127.0.0.1:{allowedPort}\n");
        }


        byte[] Received() => File.ReadAllBytes(Path.Combine(m_dir, "received", "portraits", "Test Viking.png"));

        /// <summary>The PNG that a "PORTRAIT LOCAL PASS [...]: PATH (WxH, N bytes)" line names.</summary>
        static byte[] Saved(string line) => File.ReadAllBytes(line.Split("]: ")[1].Split(" (")[0]);

        [Fact]
        public void ClientJoiningAnAllowedServerUploadsItsFirstPortraitAndOneAllowingAnotherPortDoesNot()
        {
            HostRun client = StartClient();
            // This client allows only m_serverPort + 1, so its gate must report allowed=false for
            // the server it joins.
            HostRun other = StartClient(allowedPort: m_serverPort + 1);
            client.WaitFor("MIRIZA session gate: connected=127.0.0.1:" + m_serverPort + " | allowed=true");
            client.WaitFor("PORTRAIT HTTPS UPLOAD PASS [AUTO INITIAL]: 200 OK | character=Test Viking | response=ok");
            // Saved takes the text between "]: " and " (": for "...[AUTO INITIAL]: /tmp/a.png
            // (512x512, 900 bytes)" it reads /tmp/a.png. The upload line was awaited first, so the
            // receiver has written its file before Received reads it.
            Assert.Equal(Saved(client.WaitFor("PORTRAIT LOCAL PASS [AUTO INITIAL]")), Received());
            other.WaitFor("MIRIZA session gate: connected=127.0.0.1:" + m_serverPort + " | allowed=false");
        }

        [Fact]
        public void EquippingAHelmetUploadsANewPortraitAfterTheDebounce()
        {
            HostRun client = StartClient();
            client.WaitFor("AUTO INITIAL PORTRAIT PASS.");
            client.Send("equip helmet");
            client.WaitFor("Visual appearance changed. Automatic portrait debounce restarted: 1 s.");
            client.WaitFor("PORTRAIT HTTPS UPLOAD PASS [AUTO APPEARANCE]: 200 OK");
            byte[] appearance = Saved(client.WaitFor("PORTRAIT LOCAL PASS [AUTO APPEARANCE]"));
            Assert.Equal(appearance, Received());
            // The initial portrait, logged before the helmet went on, must differ from the one
            // taken with the helmet.
            Assert.NotEqual(Saved(client.WaitFor("PORTRAIT LOCAL PASS [AUTO INITIAL]")), appearance);
        }

        [Fact]
        public void AppearanceRevertedBeforeTheDebounceCancelsTheUpload()
        {
            // A 3 s debounce leaves time to take the helmet off before the pending upload fires.
            HostRun client = StartClient(debounce: 3);
            client.WaitFor("AUTO INITIAL PORTRAIT PASS.");
            client.Send("equip helmet");
            client.WaitFor("Visual appearance changed.");
            client.Send("unequip helmet");
            client.WaitFor("Appearance returned to the last uploaded fingerprint; automatic upload cancelled.");
        }

        [Fact]
        public void F8OnAJoinedClientSavesAndUploads()
        {
            HostRun client = StartClient();
            // F8 is sent only after the endpoint is verified, so the manual upload may go out.
            client.WaitFor("MIRIZA endpoint verified.");
            client.Send("key F8");
            client.WaitFor("PORTRAIT HTTPS UPLOAD PASS [F8 MANUAL]: 200 OK");
            Assert.Equal(Saved(client.WaitFor("PORTRAIT LOCAL PASS [F8 MANUAL]")), Received());
        }

        [Fact]
        public void UploadWithAWrongOrEmptyKeyKeepsTheLocalPng()
        {
            HostRun wrong = StartClient(key: "wrong-key");
            HostRun empty = StartClient(key: "");
            wrong.WaitFor("Portrait upload failed [AUTO INITIAL] for Test Viking: The remote server returned an error: (403) Forbidden. | response=bad key. Local PNG kept.");
            Assert.NotEmpty(Saved(wrong.WaitFor("PORTRAIT LOCAL PASS [AUTO INITIAL]")));
            empty.WaitFor("Portrait upload skipped: Upload/Key is empty. Local PNG kept.");
            Assert.NotEmpty(Saved(empty.WaitFor("PORTRAIT LOCAL PASS [AUTO INITIAL]")));
            // Neither key got a portrait accepted, so the receiver never created the shared file.
            Assert.False(File.Exists(Path.Combine(m_dir, "received", "portraits", "Test Viking.png")));
        }

        [Fact]
        public void ListenServersOwnPlayerKeepsTheGateClosedAndF8SavesLocally()
        {
            // A listen server runs the player inside the server process, so this test picks the
            // port and writes the config itself instead of calling StartClient; even with its own
            // port allowed, the gate stays closed.
            m_serverPort = FreePort();
            WriteConfig(Path.Combine(m_dir, "listen"), Key, 1, m_serverPort);
            HostRun host = Start("Host.dll", $"--root {m_dir}/listen --server Jobs --seed 1 --port {m_serverPort} --player \"Test Viking\"");
            host.WaitFor("MIRIZA session gate: connected=local/server | allowed=false");
            host.Send("key F8");
            Assert.NotEmpty(Saved(host.WaitFor("PORTRAIT LOCAL PASS [F8 MANUAL]")));
            host.WaitFor("Portrait upload skipped [F8 MANUAL]: current session is not an allowed MIRIZA Valheim endpoint. Local PNG kept.");
            // No line containing AUTO INITIAL may appear while the gate is closed.
            Assert.Equal(0, host.Count("AUTO INITIAL"));
        }

        [Fact]
        public void F8WithoutAPlayerFindsNoPreview()
        {
            // Without --server, --connect or --player there is no player, so F8 finds no preview
            // to capture.
            HostRun host = Start("Host.dll", $"--root {m_dir}/alone");
            host.Send("key F8");
            host.WaitFor("AzuEPI preview RenderTexture was not found.");
        }
    }
}
