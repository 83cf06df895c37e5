/*
 * Runs a listen or dedicated server and its clients as separate host processes, sends them console
 * commands such as chat, die, kill, boss and raid, and checks the announcement and chat lines they
 * print. Each test gets its roots from Root, so the partial class's Dispose deletes them after the
 * test. WaitFor polls a process's collected output, and its skip argument picks a later match of
 * the same text. Announced relies on that to read the second or third announcement. Deaths,
 * grudges and returns are also checked through the world's .skald.tsv state file, either read
 * after a quit or seeded before a start.
 */
using System;
using System.IO;
using Xunit;

using static Tests.VanillaHost;

namespace Tests
{
    /// <summary>Skald's gameplay jobs through the host's commands: chat commands, deaths, grudges, bosses, raids, returns.</summary>
    public partial class SkaldTests
    {
        /// <summary>The text of the server's announcement after <paramref name="skip"/> earlier ones.</summary>
        static string Announced(HostRun server, int skip)
        {
            // Counts from the very start of the output, so skip 0 is the first announcement the
            // server ever printed and skip 1 the second; it gives up after 30 seconds.
            string line = server.WaitFor("] Announce: ", 30, skip);
            // Keeps only the text after the marker, so the same text can be matched against the
            // "[chat] Skald: " lines that carry it.
            return line.Substring(line.IndexOf("Announce: ") + "Announce: ".Length);
        }

        /// <summary>
        /// Bob joins Ann's listen server as a plain client, so his !recap is the refused one while
        /// Ann's own is accepted.
        /// </summary>
        [Fact]
        public void ChatCommandsAnswerWhoAsksAndANonAdminsRecapIsRefusedWithTheDiagnosis()
        {
            int port = FreePort();
            using var host = StartHost(Root(), $"--server Talkheim --seed 5 --port {port} --player Ann");
            host.WaitFor("Server accepted the Skald handshake");
            using var client = StartHost(Root(), $"--connect 127.0.0.1:{port} --player Bob");
            client.WaitFor("Server accepted the Skald handshake");

            // The server answers one command a second from each player.
            foreach (string command in new[] { "!skald help", "!skald", "!skald Nobody", "!deaths Nobody", "!top", "!world", "!world", "!recap" })
                client.Send("chat " + command + "\nwait 1.5");
            // The replies are awaited in the order the commands were sent, but each WaitFor
            // searches all output, so the order itself is not checked.
            client.WaitFor("[chat] Skald: !recap - post this week's recap so far to Discord (admins)");
            // Bob has not died and no boss key is set, so his summary shows 0 deaths and 0 of 7
            // bosses.
            Assert.Contains("0 deaths · server bosses 0/7", client.WaitFor("[chat] Skald: Bob - "));
            client.WaitFor("[chat] Skald: Next up: ");
            client.WaitFor("[chat] Skald: No one called 'Nobody' has been seen here.");
            // skip 1: both !skald Nobody and !deaths Nobody give this same reply, so the second
            // match is awaited.
            client.WaitFor("[chat] Skald: No one called 'Nobody' has been seen here.", skip: 1);
            client.WaitFor("[chat] Skald: Most deaths: Bob 0");
            // The first !world reply says counting has started; a later reply lists the world
            // objects.
            client.WaitFor("[chat] Skald: Counting the world now. Ask again in a moment.");
            client.WaitFor("[chat] Skald: World objects: ");
            // Bob's refusal carries the diagnosis: the connection ID the server sees and the state
            // of the admin list it reads, while the host's log names the ID it checked.
            client.WaitFor("[chat] Skald: Only server admins can use !recap.");
            client.WaitFor("[chat] Skald: The server sees your connection as: 127.0.0.1");
            client.WaitFor("[chat] Skald: The adminlist.txt the server reads has no IDs in it.");
            host.WaitFor("Refused !recap for Bob: connection ID '127.0.0.1' is not in ");

            // The listen server's own player is its admin.
            host.Send("chat !recap");
            host.WaitFor("[chat] Skald: No Discord webhook is set, so here is the recap so far:");
            // The refusal sent to Bob must not appear in the host's own output.
            Assert.Equal(0, host.Count("Only server admins"));
            client.Quit();
            host.Quit();
        }

        /// <summary>
        /// Ann drowns before Bob joins, and Bob dies to a Troll; both deaths are in the state file
        /// after the host quits and are read back by a new host on the same root.
        /// </summary>
        [Fact]
        public void ADeathIsToldToEveryoneCountedByCauseAndKeptOverARestart()
        {
            int port = FreePort();
            string root = Root();
            using (var host = StartHost(root, $"--server Deathholm --seed 5 --port {port} --player Ann"))
            {
                // Right after its own handshake: the listen server's player sees its line once.
                host.WaitFor("Server accepted the Skald handshake");
                host.Send("die Drowning");
                // skip 0: Ann's death is the first announcement.
                string own = Announced(host, 0);
                Assert.Contains("Ann", own);
                // Bob gets a root of his own; only root, the server's, holds the world state.
                using var client = StartHost(Root(), $"--connect 127.0.0.1:{port} --player Bob");
                client.WaitFor("Server accepted the Skald handshake");
                client.Send("die EnemyHit Troll");
                // skip 1: the announcement after Ann's is Bob's.
                string line = Announced(host, 1);
                Assert.Contains("Bob", line);
                client.WaitFor("[chat] Skald: " + line);
                host.WaitFor("[chat] Skald: " + line);
                // Ann's line shows once in the host's chat, so Bob's joining and death do not
                // repeat it.
                Assert.Equal(1, host.Count("[chat] Skald: " + own));
                client.Quit();
                host.Quit();
            }
            string state = File.ReadAllText(Path.Combine(root, "worlds_local", "Deathholm.skald.tsv"));
            // The Troll death is stored with 1 and then Troll twice, after two numeric fields; the
            // drowning is stored with 4 and two empty fields.
            Assert.Matches(@"\ndeath\t\d+\t\d+\t1\tTroll\tTroll\n", state);
            Assert.Matches(@"\ndeath\t\d+\t\d+\t4\t\t\n", state);

            // A new port but the same root; !deaths bo is answered for Bob, so a lower-case prefix
            // of the name is accepted.
            using var again = StartHost(root, $"--server Deathholm --seed 5 --port {FreePort()} --player Ann");
            again.WaitFor("Server accepted the Skald handshake");
            again.Send("chat !deaths bo");
            again.WaitFor("[chat] Skald: Bob has died 1 time.");
            again.WaitFor("[chat] Skald: Causes: creatures 1");
            again.WaitFor("[chat] Skald: Killers: Troll 1");
            again.Quit();
        }

        [Fact]
        public void TwoDeathsToOneKillerMakeANemesisThatKillingItAvenges()
        {
            string root = Root();
            // Appends a section to the skald.cfg that NewRoot wrote, lowering the threshold so
            // that two deaths to one killer make a grudge.
            File.AppendAllText(Path.Combine(root, "config", "skald.cfg"), "[2. Achievements]\nNemesisThreshold = 2\n");
            using var host = StartHost(root, $"--server Grudgeby --seed 5 --port {FreePort()} --player Ann");
            host.WaitFor("Server accepted the Skald handshake");

            // The server takes one death in 10 seconds from each player.
            host.Send("die EnemyHit Greydwarf\nwait 10.5\ndie EnemyHit Greydwarf");
            // skip 2: after the two death announcements, the third is the grudge, which names the
            // killer and the count 2.
            string grudge = Announced(host, 2);
            Assert.Contains("Greydwarf", grudge);
            Assert.Contains("2", grudge);
            host.WaitFor("[chat] Skald: " + grudge);
            host.Send("chat !deaths");
            host.WaitFor("[chat] Skald: Nemesis: Greydwarf (2 since the last reckoning)");

            // The wait gives the server time to handle the kill before !deaths asks again.
            host.Send("kill Greydwarf\nwait 1.5\nchat !deaths");
            // skip 3: the announcement after the grudge is the avenging, naming Ann and the
            // killer.
            string avenged = Announced(host, 3);
            Assert.Contains("Ann", avenged);
            Assert.Contains("Greydwarf", avenged);
            host.WaitFor("[chat] Skald: No active grudges.");
            host.Quit();
        }

        [Fact]
        public void ABossFallsAndARaidEndsWithTheirCasualties()
        {
            int port = FreePort();
            // A dedicated server with no player of its own, so Bob, its only client, is the player
            // nearest the raid.
            using var server = StartHost(Root(), $"--server Raidvik --seed 5 --port {port}");
            server.WaitFor("started on 127.0.0.1");
            using var client = StartHost(Root(), $"--connect 127.0.0.1:{port} --player Bob");
            client.WaitFor("Server accepted the Skald handshake");

            // The raid falls on the base of the player nearest to it, once the server knows where Bob stands.
            client.Send("goto 100 100");
            // "At (" is the client's reply to goto.
            client.WaitFor("At (");
            // Three seconds cover one report interval of 3 seconds, as NewRoot sets it, so the
            // server learns Bob's position before the raid starts.
            System.Threading.Thread.Sleep(3000);
            server.Send("raid army_eikthyr");
            Assert.Equal("Boar and neck are massing on Bob's base. Eikthyr sent them.", Announced(server, 0));
            client.WaitFor("[chat] Skald: Boar and neck are massing on Bob's base. Eikthyr sent them.");

            // Bob dies just before the 2-second Eikthyr fight ends, and that death is its one
            // casualty.
            client.Send("die Fall\nboss Eikthyr 2");
            client.WaitFor("[chat] Skald: Eikthyr fell after a 2-second fight. Casualties: 1 (Bob).");
            server.Send("raid end");
            // The same death also counts for the raid, which stays on until raid end.
            client.WaitFor("[chat] Skald: The raid on Bob's base is over. Casualties: 1 (Bob).");
            client.Quit();
            server.Quit();
        }

        [Fact]
        public void AReturningPlayerIsGreetedCaughtUpAndHisStreakGoesOn()
        {
            // Bob was last here 10 days ago, a second short of 5 days (of 1800 seconds) without dying; someone died since.
            string root = Root();
            // Masking with 0x7fffffff makes the hash a non-negative 31-bit ID, so the seeded rows
            // belong to the Bob who connects.
            long id = "Bob".GetStableHashCode() & 0x7fffffffL, now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Directory.CreateDirectory(Path.Combine(root, "worlds_local"));
            // Seeds the state: Bob was last seen 10 days ago with a streak of 8999 seconds, and
            // Carl (ID 7) died one day ago, inside Bob's absence.
            File.WriteAllText(Path.Combine(root, "worlds_local", "Homecoming.skald.tsv"),
                $"player\t{id}\tname\tBob\nplayer\t{id}\tlastseen\t{now - 10 * 86400}\nplayer\t{id}\tstreak\t8999\n" +
                $"player\t7\tname\tCarl\ndeath\t{now - 86400}\t7\t3\t\t\n");

            int port = FreePort();
            using var server = StartHost(root, $"--server Homecoming --seed 5 --port {port}");
            // 2 player(s): Bob and Carl, from the seeded rows.
            server.WaitFor("Loaded Skald state: 2 player(s)");
            using var client = StartHost(Root(), $"--connect 127.0.0.1:{port} --player Bob");
            // skip 0: the return is the first announcement and names Bob's 10-day absence.
            string back = Announced(server, 0);
            Assert.Contains("Bob", back);
            Assert.Contains("10 days", back);
            client.WaitFor("[chat] Skald: While you were away (10 days):");
            client.WaitFor("[chat] Skald: 1 death while you were gone.");
            // 8999 / 1800 is 4.99, so the streak shows as 4 whole days.
            client.WaitFor("[chat] Skald: Your 4 days without dying still stands.");

            // skip 1: once about one more second of play brings the streak to 9000, which is 5
            // days of 1800, the streak is announced.
            string streak = Announced(server, 1);
            Assert.Contains("Bob", streak);
            Assert.Contains("5 days", streak);
            client.Quit();
            server.Quit();
        }
    }
}
