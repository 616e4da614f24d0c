/*
 * Runs the game as separate Steam users who find each other through one temporary shared folder,
 * each on its own loopback UDP port, and drives them through scripted key presses, clicks and
 * waits. Each test starts a user, waits for "loaded." and then reads log lines or the screen to
 * check the outcome. One test covers hosting and inviting, one covers the lobby menu and the
 * +connect_lobby argument, and one covers timeouts, leaving and a protocol mismatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace GungeonOnline.Tests
{
    /// <summary>Steam played by the stand-in: users meet through one shared folder and loopback UDP.</summary>
    public sealed class SteamTests : IDisposable
    {
        /// <summary>
        /// The random GUID gives every test instance its own folder, so lobbies from one test never
        /// show up in another.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "gungeon-steam-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The id and name travel together as "id:name" in one environment variable. All users of a
        /// test share the same folder value.
        /// </summary>
        private HostRun User(string id, string name, int port, params string[] args)
            => new HostRun(new Dictionary<string, string> { ["GUNGEON_STEAM_DIR"] = folder, ["GUNGEON_STEAM_USER"] = id + ":" + name }, port, null, args);

        /// <summary>
        /// Removes the whole folder tree. Failures such as files still in use are swallowed so
        /// cleanup never fails a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(folder, true); } catch (Exception) { } }

        [Fact]
        public void HostingOnSteamAnInviteBringsTheFriendInUnderTheirSteamName()
        {
            // Ben is started and fully loaded before Ana hosts, so he is already running when the
            // invite is sent.
            using var ben = User("1002", "Ben", 28212);
            ben.WaitFor("loaded.");
            using var ana = User("1001", "Ana", 28211);
            ana.WaitFor("loaded.");
            ana.Send("key F8");
            ana.Send("wait 0.3");
            ana.Send("click Host on Steam");
            ana.WaitFor("Hosting lobby ");
            ana.Send("wait 0.3");
            ana.Send("click Invite friend");
            ben.WaitFor("Joining lobby ");
            ben.WaitFor("Connected to Ana over Steam as player 2!");
            ana.WaitFor("Ben joined over Steam (player 2)!");
            ana.Send("wait 1");
            var screen = ana.Screen();
            Assert.Contains("label: Mode: Steam (host)", screen);
            Assert.Contains(screen, l => l.StartsWith("label: -- Player 2: Ben"));
        }

        [Fact]
        public void FriendsHostingShowInTheMenuAndConnectLobbyJoinsFromTheCommandLine()
        {
            using var ana = User("1001", "Ana", 28221);
            ana.WaitFor("loaded.");
            ana.Send("key F8");
            ana.Send("wait 0.3");
            ana.Send("click Host on Steam");
            string created = ana.Line("Lobby created: ");
            // "Lobby created: " is 15 characters long, so the id starts just past it. Trim drops
            // any trailing whitespace.
            string lobby = created.Substring(created.IndexOf("Lobby created: ") + 15).Trim();

            using var ben = User("1002", "Ben", 28222);
            ben.WaitFor("loaded.");
            ben.Send("click MULTIPLAYER");
            ben.Send("wait 0.5");
            // The menu label includes Plugin.ModVersion, so this check follows the mod's version
            // without being edited.
            Assert.Contains("label: Ana  -  hosting (Gungeon Online " + Plugin.ModVersion + ")", ben.Screen());
            ben.Send("click Join");
            ben.WaitFor("Connected to Ana over Steam as player 2!");

            // Cy skips the menu and passes the lobby id as arguments after +connect_lobby. As the
            // third joiner, Cy gets player 3.
            using var cy = User("1003", "Cy", 28223, "+connect_lobby", lobby);
            cy.WaitFor("Joining lobby from command line: " + lobby);
            cy.WaitFor("Connected to Ana over Steam as player 3!");
        }

        [Fact]
        public void ALeavingMemberIsDroppedAnotherProtocolIsRefusedAndATimedOutGuestReconnectsInTheLobby()
        {
            using var ana = User("1001", "Ana", 28231);
            ana.WaitFor("loaded.");
            ana.Send("key F8");
            ana.Send("click Host on Steam");
            string created = ana.Line("Lobby created: ");
            string lobby = created.Substring(created.IndexOf("Lobby created: ") + 15).Trim();
            using var ben = User("1002", "Ben", 28232, "+connect_lobby", lobby);
            ben.WaitFor("Connected to Ana over Steam as player 2!");

            // Silence: the guest times out, stays in the lobby and says hello again once the host is back.
            ana.Signal("STOP");
            // Ben gets up to 40 seconds to give up on the silent host. The finally block sends
            // CONT even if that wait throws, so Ana always resumes.
            try { ben.WaitFor("Staying in the lobby and trying to reconnect...", 40); }
            finally { ana.Signal("CONT"); }
            // The value from this wait is passed to the next one, so the reconnect is looked for
            // from that point on rather than matching the first connection.
            int again = ben.WaitFor("Staying in the lobby");
            ben.WaitFor("Connected to Ana over Steam as player 2!", 30, again);

            ben.Send("key F8");
            ben.Send("wait 0.3");
            ben.Send("click Leave");
            ana.WaitFor("Player 2 (Ben) disconnected: ");

            // A lobby of another protocol: the joiner leaves it.
            string old = Path.Combine(folder, "lobbies", "1152921504606846999.txt");
            // Writes a lobby straight into the shared folder in its key=value form with protocol
            // 45. Joining it must be refused because the running code reports protocol 46.
            File.WriteAllLines(old, new[] { "owner=1009", "max=4", "members=1009", "data.protocol=45" });
            using var cy = User("1003", "Cy", 28233, "+connect_lobby", "1152921504606846999");
            cy.WaitFor("Host runs a different Gungeon Online version (protocol 45, ours 46). Leaving.");
        }
    }
}
