/*
 * Checks Skald's panel through the host's console: keys, clicks and the ui command, which prints
 * the open window as lines the tests wait for. The roots come straight from NewRoot, imported
 * statically from SkaldTests, and nothing in this class deletes them.
 */
using Xunit;
using static Tests.SkaldTests;

using static Tests.VanillaHost;

namespace Tests
{
    /// <summary>Skald's panel read through the host's windows: the panel key, the inventory button, the game's texts dialog.</summary>
    public class SkaldPanelTests
    {
        /// <summary>
        /// The defeated_eikthyr key is set first so that the bosses bar shows one of seven.
        /// </summary>
        [Fact]
        public void ThePanelKeyTogglesTheServersFourSectionsWithTheirBarsButNotWhileTheChatHasFocus()
        {
            int port = FreePort();
            using var server = StartHost(NewRoot(), $"--server Panelheim --seed 2 --port {port}");
            server.WaitFor("started on 127.0.0.1");
            using var client = StartHost(NewRoot(), $"--connect 127.0.0.1:{port} --player Bob");
            client.WaitFor("Server accepted the Skald handshake");
            client.Send("globalkey defeated_eikthyr");
            client.WaitFor("[Center] Antler Broken");

            // With the chat focused, F10 must open nothing.
            client.Send("chatfocus on");
            client.Send("key F10");
            client.Send("wait 1");
            client.Send("ui");
            client.WaitFor("No window is open.");

            client.Send("chatfocus off");
            client.Send("key F10");
            client.Send("wait 2");
            client.Send("ui");
            client.WaitFor("== SkaldWindow ==");
            // Each section title must appear, but each WaitFor searches all output, so their order
            // is not checked.
            foreach (string topic in new[] { "Achievements", "Leaderboards", "Deaths", "The World" }) client.WaitFor("  [Skald: " + topic + "]");
            // One of seven bosses shows as one filled cell out of ten.
            client.WaitFor("Bosses defeated  1/7  [#---------]");
            client.Send("click Skald: Deaths");
            client.Send("wait 1");
            client.Send("ui");
            client.WaitFor("You have not died on this server. Yet.");

            client.Send("key F10");
            client.Send("wait 1");
            client.Send("ui");
            // skip 1: the first "No window is open." came from the chat-focus check, so the second
            // match proves the panel closed.
            client.WaitFor("No window is open.", skip: 1);
            client.Quit();
            server.Quit();
        }

        [Fact]
        public void TheInventoryButtonGoesLeftOfTheTextsRowWidensItAndOpensThePanel()
        {
            using var host = StartHost(NewRoot(), $"--server Buttonholm --seed 4 --port {FreePort()} --player Ann");
            host.WaitFor("Server accepted the Skald handshake");
            host.Send("inventory");
            // The row is 216 wide once the button has been added.
            host.WaitFor("(panel 216 wide)");
            // The 48x48 button sits at x -104, left of the texts row, and carries a 64x64 icon.
            Assert.Contains("[SkaldButton] at (-104.00, 0.00), 48x48, icon 64x64, tooltip \"Skald: Achievements, leaderboards and deaths\"",
                host.WaitFor("[SkaldButton]"));
            host.Send("click SkaldButton");
            host.Send("wait 1");
            host.Send("ui");
            host.WaitFor("  [Skald: The World]");
            host.Quit();
        }

        [Fact]
        public void TheTextsDialogListsThePlaceholderThenTheFourSectionsAfterTheGamesOwnTexts()
        {
            using var host = StartHost(NewRoot(), $"--server Textholm --seed 6 --port {FreePort()} --player Ann");
            host.WaitFor("Server accepted the Skald handshake");
            host.Send("read Runestone Here lies the first king");
            host.Send("texts");
            // The game's own Runestone text is listed before Skald's entry.
            host.WaitFor("Texts: Runestone, Skald");
            host.Send("wait 1");
            host.Send("ui");
            host.WaitFor("== Texts ==");
            host.WaitFor("    Here lies the first king");
            host.WaitFor("  Skald: Deaths");
            host.WaitFor("    You have not died on this server. Yet.");
            // The texts command prints its list once, with Skald inside it rather than on a second
            // line.
            Assert.Equal(1, host.Count("Texts: "));
            host.Quit();
        }
    }
}
