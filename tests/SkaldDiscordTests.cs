/*
 * Runs Skald hosts whose Discord webhook URL points at a local HTTPS receiver process, and checks
 * the posts by reading the receiver's request log, one line per request. DiscordReceiverTests
 * holds the shared parts: the temp folder, one port per test, starting and restarting the
 * receiver, a config writer and a polling search of the log. StartReceiver runs before StartHost,
 * since the host is given the certificate in the receiver's folder and posts to its port. The
 * record count it returns is the offset later searches start from, so requests from an earlier
 * receiver run are skipped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static Tests.SkaldTests;

using static Tests.VanillaHost;

namespace Tests
{
    /// <summary>
    /// Skald's Discord posts, live status, watchdog, census and weekly recap, from a host whose webhook is the
    /// receiver on 127.0.0.1 over HTTPS, trusted through SSL_CERT_FILE as the README starts them.
    /// </summary>
    public abstract class DiscordReceiverTests : IDisposable
    {
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "skald-discord-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The port is chosen once per test and kept across receiver restarts, so the webhook URL
        /// already written into a config stays valid.
        /// </summary>
        protected readonly int m_port = FreePort();
        HostRun m_receiver;

        protected string Received => Path.Combine(m_dir, "received");
        protected string Certificate => Path.Combine(Received, "discord-cert.pem");
        string Records => Path.Combine(Received, "discord-requests.log");

        public void Dispose()
        {
            m_receiver?.Dispose();
            try { Directory.Delete(m_dir, true); } catch (IOException) { }
        }

        /// <summary>A new receiver (it knows no message ids), with the certificate of the folder; returns how many requests it holds.</summary>
        protected int StartReceiver()
        {
            // The previous receiver is stopped first because the new one listens on the same port.
            m_receiver?.Dispose();
            m_receiver = new HostRun(Path.Combine(AppContext.BaseDirectory, "Receiver.dll"), $"--discord-port {m_port} --dir {Received}");
            m_receiver.WaitFor("Listening on https://127.0.0.1:" + m_port);
            return File.Exists(Records) ? File.ReadAllLines(Records).Length : 0;
        }

        protected string[] Requests(int from = 0) => File.Exists(Records) ? File.ReadAllLines(Records).Skip(from).ToArray() : new string[0];

        /// <summary>The first request since <paramref name="from"/> that matches, waiting up to the given seconds.</summary>
        protected string WaitForRequest(string pattern, int seconds, int from = 0)
        {
            var clock = Stopwatch.StartNew();
            // The log is reread whole every 200 ms; on timeout the message lists every request
            // since from.
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                string hit = Requests(from).FirstOrDefault(r => Regex.IsMatch(r, pattern));
                if (hit != null) return hit;
                Thread.Sleep(200);
            }
            throw new Xunit.Sdk.XunitException($"no request matching '{pattern}' in:\n" + string.Join("\n", Requests(from)));
        }

        protected int CountRequests(string text, int from = 0) => Requests(from).Count(r => r.Contains(text));

        protected string NewRoot(string config)
        {
            string root = Path.Combine(m_dir, "root-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "config"));
            // Text the caller passes is appended after the Discord section, so its lines before
            // any header, such as DeathsToDiscord = true, are Discord settings.
            File.WriteAllText(Path.Combine(root, "config", "skald.cfg"), "[1. General]\nStartupGraceSeconds = 0\n" +
                $"[3. Discord]\nDiscordWebhookUrl = https://127.0.0.1:{m_port}/api/webhooks/1/x\n" + config);
            return root;
        }
    }

    public class SkaldDiscordTests : DiscordReceiverTests
    {
        [Fact]
        public void PostsTheEventsKeepsTheStatusMessageAndPostsTheDueRecapOnceAcrossARestart()
        {
            int first = StartReceiver();
            // RecapDay is yesterday's weekday at hour 0, and with the last recap eight days back
            // the weekly recap is already due when the host starts.
            string root = NewRoot("DeathsToDiscord = true\nLiveStatus = true\nLiveStatusIntervalSeconds = 30\n" +
                $"RecapDay = {DateTime.Now.AddDays(-1).DayOfWeek}\nRecapHour = 0\n" +
                "[2. Achievements]\nNemesisThreshold = 2\n[4. Watchdog]\nSampleIntervalSeconds = 1\nObjectAlertCount = 1000\n[5. Client]\nReportIntervalSeconds = 3\n");
            // The last recap was eight days ago; the health log holds 201 lines past its 35 days and one recent sample.
            string worlds = Path.Combine(root, "worlds_local");
            Directory.CreateDirectory(worlds);
            // old is 40 days back, so lines stamped old to old + 200 seconds are all past the 35
            // days, while the sample an hour ago is within them.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), old = now - 40 * 86400L;
            File.WriteAllText(Path.Combine(worlds, "Bragi.skald.tsv"), $"world\tlastrecap\t{now - 8 * 86400L}\n");
            string health = Path.Combine(worlds, "Bragi.skald-health.tsv");
            File.WriteAllText(health, string.Concat(Enumerable.Range(0, 201).Select(i => $"h\t{old + i}\t100\t50\t20.0\t1\n")) +
                $"h\t{now - 3600}\t300\t80\t16.0\t1\n");

            using (var host = StartHost(root, $"--server Bragi --seed 7 --port {FreePort()} --player Alice", Certificate))
            {
                host.WaitFor("Server accepted the Skald handshake");
                host.Send("stat EnemyKills 1");
                host.WaitFor("Baselined Alice");
                // 1600 pieces exceed ObjectAlertCount = 1000, which raises the object-count
                // watchdog alert awaited below.
                host.Send("build wood_wall 1600");
                host.Send("stat EnemyKills 101");
                host.Send("globalkey defeated_eikthyr");
                host.Send("die EnemyHit Troll");
                host.Send("wait 11");
                host.Send("boss Eikthyr 1");
                host.Send("raid army_eikthyr");
                host.Send("wait 2");
                host.Send("raid end");
                host.Send("chat !recap");
                // This second death by a Troll reaches NemesisThreshold = 2.
                host.Send("die EnemyHit Troll");
                host.WaitFor("Watchdog: World object count high - The world holds");
                host.WaitFor("World census: ");
                host.Send("wait 2");
                host.Send("chat !world");
                host.WaitFor("[chat] Skald:   building pieces 1,600");
                host.WaitFor("[chat] Skald:   1. Alice's build, at the world centre");

                // The status is first posted with ?wait=true, which answers 200, and later edits
                // go to that message by id with PATCH.
                WaitForRequest(@"^POST /api/webhooks/1/x\?wait=true -> 200 .*Bragi is .*1 online:\*\* Alice", 40, first);
                WaitForRequest(@"^PATCH /api/webhooks/1/x/messages/\d+ -> 200 .*1 online:\*\* Alice", 50, first);
                WaitForRequest("\"title\":\"Weekly recap\"", 90, first);
                host.Quit();
            }
            // Regex.Escape makes the braces, brackets and quotes literal; in the logged JSON body
            // the quotes around Blooded appear escaped.
            foreach (string title in new[] { "Alice earned \\\"Blooded\\\"", "Antler Broken", "Boss down", "Grudge", "Raid", "Raid over", "Weekly recap (preview)" })
                WaitForRequest(Regex.Escape($"-> 204 {{\"embeds\":[{{\"title\":\"{title}\""), 30, first);
            // Two deaths were sent, so exactly two Death posts, and one each of the object alert
            // and the weekly recap.
            Assert.Equal(2, CountRequests("{\"title\":\"Death\"", first));
            Assert.Equal(1, CountRequests("\"title\":\"World object count high\"", first));
            Assert.Equal(1, CountRequests("\"title\":\"Weekly recap\"", first));

            string state = File.ReadAllText(Path.Combine(worlds, "Bragi.skald.tsv"));
            // The status message id is read from the world state file, where it follows
            // "world\tstatusmsg\t".
            string id = Regex.Match(state, @"world\tstatusmsg\t(\d+)\t").Groups[1].Value;
            WaitForRequest($@"^PATCH /api/webhooks/1/x/messages/{id} -> 200 .*Bragi is offline", 10, first);
            string[] log = File.ReadAllLines(health);
            // The line stamped old must be gone while the recent sample stays, and a census line
            // for 1600 pieces must have been written.
            Assert.DoesNotContain(log, l => l.StartsWith($"h\t{old}\t"));
            Assert.Contains($"h\t{now - 3600}\t300\t80\t16.0\t1", log);
            Assert.Contains(log, l => Regex.IsMatch(l, @"^c\t\d+\tbuilding pieces\t1600$"));

            // A restart: the receiver no longer knows the message, so the status is posted anew; the recap stays posted.
            int second = StartReceiver();
            // The second receiver's records start at second, so only this run's requests count
            // below.
            using (var again = StartHost(root, $"--server Bragi --seed 7 --port {FreePort()} --player Alice", Certificate))
            {
                again.WaitFor("Loaded Skald state");
                WaitForRequest($@"^PATCH /api/webhooks/1/x/messages/{id} -> 404 ", 40, second);
                WaitForRequest(@"^POST /api/webhooks/1/x\?wait=true -> 200 ", 10, second);
                // 45 seconds outlast the 30 s status interval, giving a reposted recap time to
                // appear; none may.
                Thread.Sleep(45000);
                again.Quit();
            }
            Assert.Equal(0, CountRequests("Weekly recap", second));
            string newId = Regex.Match(File.ReadAllText(Path.Combine(worlds, "Bragi.skald.tsv")), @"world\tstatusmsg\t(\d+)\t").Groups[1].Value;
            Assert.NotEqual(id, newId);
            WaitForRequest($@"^PATCH /api/webhooks/1/x/messages/{newId} -> 200 .*Bragi is offline", 10, second);
        }
    }

    public class SkaldWatchdogTests : DiscordReceiverTests
    {
        [Fact]
        public void TheObjectAlertFiresOnceRecoversAndStaysQuietWithinItsCooldownAndASlowSaveAlerts()
        {
            StartReceiver();
            int port = FreePort();
            // SaveWarnSeconds = 0 makes any save count as slow, for the alert checked at the end.
            using var server = StartHost(NewRoot("[4. Watchdog]\nSampleIntervalSeconds = 1\nObjectAlertCount = 1000\nSaveWarnSeconds = 0\n"),
                $"--server Mimir --seed 3 --port {port}", Certificate);
            server.WaitFor("started on 127.0.0.1");
            string clientRoot = NewRoot("");
            for (int visit = 0; visit < 2; visit++)
            {
                using var client = StartHost(clientRoot, $"--connect 127.0.0.1:{port} --player Bob");
                client.WaitFor("Server accepted the Skald handshake");
                // The loop after this rescans the server's latest sample line until it shows "|
                // zdo " with a four-digit count starting with 1, that is 1000 to 1999 objects, and
                // fails once 30 s pass.
                client.Send("build wood_wall 1000");
                // The server's samples count the client's pieces once they arrive.
                for (var clock = Stopwatch.StartNew(); !Regex.IsMatch(server.WaitFor("| zdo ", 30, server.Count("| zdo ") - 1), @"\| zdo 1\d{3} "); Thread.Sleep(200))
                    Assert.True(clock.Elapsed.TotalSeconds < 30, "the pieces never reached the server");
                server.WaitFor("| zdo ", 10, server.Count("| zdo ") + 2);
                client.Quit();
                // After the first visit the count must fall and the alert recover; the rise on the
                // second visit raises no second alert, so only one is logged.
                if (visit == 0) server.WaitFor("Watchdog recovered: zdo_count");
            }
            Assert.Equal(1, server.Count("Watchdog: World object count high"));
            WaitForRequest("\"title\":\"Recovered: World object count high\"", 20);
            Assert.Equal(1, CountRequests("\"title\":\"World object count high\""));

            server.Send("save");
            WaitForRequest("\"title\":\"World save is slow\"", 20);
            server.Quit();
        }

        [Fact]
        public void AFrameAlertThatWorsensIsSentAgainAsCritical()
        {
            StartReceiver();
            // SustainedSamples = 1 lets a single slow sample raise an alert.
            using var server = StartHost(NewRoot("[4. Watchdog]\nSampleIntervalSeconds = 1\nSustainedSamples = 1\n"),
                $"--server Mimir --seed 3 --port {FreePort()}", Certificate);
            server.WaitFor("started on 127.0.0.1");
            server.Send("lag 50");
            server.WaitFor("Watchdog: Server slowing down", 30);
            // Raising the lag from 50 to 150 must turn the slowing-down alert into a struggling
            // one, which is also posted.
            server.Send("lag 150");
            server.WaitFor("Watchdog: Server struggling", 30);
            WaitForRequest("\"title\":\"Server struggling\"", 20);
            server.Quit();
        }
    }
}
