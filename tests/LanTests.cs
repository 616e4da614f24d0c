/*
 * Checks the LAN layer with real game processes started by HostRun: hosting, discovery, joining by
 * address, the handshake, pings and host rules, leaving and timeouts, reconnecting after a host
 * restart, and session bookkeeping. Each process is given a LAN port and a display name, and the
 * test scripts it through commands and reads its log or its dumped screen. Some tests act as a
 * peer themselves over a raw UdpClient, writing the packet layout by hand with LanLink's magic
 * bytes and packet kinds. That way they can play an older version without starting a second game.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace GungeonOnline.Tests
{
    public class LanTests
    {
        [Fact]
        public void HostsFromTheFlagTheTitleMenuAndTheWindowAndRefusesATakenPort()
        {
            // Starts hosting straight from the command-line flag, which also enters the Breach
            // from the title screen.
            using var flag = new HostRun(27611, null, "--gungeon-online-test", "host", "--gungeon-online-name", "Ana");
            flag.WaitFor("Hosting LAN game on port 27611");
            flag.WaitFor("Started multiplayer from the title screen: entering the Breach.");

            using var menu = new HostRun(27612, null, "--gungeon-online-name", "Ben");
            menu.WaitFor("loaded.");
            menu.Send("wait 0.5");
            menu.Send("click MULTIPLAYER");
            menu.Send("wait 0.3");
            menu.Send("click Host on LAN");
            menu.WaitFor("Hosting LAN game on port 27612");
            menu.WaitFor("entering the Breach.");

            // Reuses the first host's port on purpose. Hosting from the F8 window must fail, show
            // a label and log no exception.
            using var window = new HostRun(27611, null, "--gungeon-online-name", "Cy");
            window.WaitFor("loaded.");
            window.Send("key F8");
            window.Send("wait 0.3");
            window.Send("click Host on LAN (port 27611)");
            window.WaitFor("Could not host on LAN port 27611");
            window.Send("wait 0.3");
            Assert.Contains("label: Couldn't host. Is the port already in use? See the log.", window.Screen());
            Assert.DoesNotContain("Exception", window.Output);
        }

        [Fact]
        public void FindsHostsMarksAnotherVersionAndJoinsOnClick()
        {
            using var seeker = new HostRun(27621, null, "--gungeon-online-name", "Ben");
            seeker.WaitFor("loaded.");
            // A bare socket on the seeker's LAN port stands in for a host from another version. It
            // is disposed before the real host below binds the same port.
            using (var old = new UdpClient(new IPEndPoint(IPAddress.Loopback, 27621)))
            {
                seeker.Send("key F8");
                seeker.Send("click Find LAN games");
                var from = new IPEndPoint(IPAddress.Any, 0);
                // Receive throws after 10 s with no probe, so a missing probe fails the test
                // instead of hanging it.
                old.Client.ReceiveTimeout = 10000;
                byte[] probe = old.Receive(ref from);
                // The probe starts with the two magic values, so the packet kind sits at the third
                // byte.
                Assert.Equal((byte)LanLink.PacketKind.Discover, probe[2]);
                var reply = new MemoryStream();
                var w = new BinaryWriter(reply);
                w.Write(LanLink.Magic0); w.Write(LanLink.Magic1); w.Write((byte)LanLink.PacketKind.DiscoverReply);
                // Protocol 45 differs from this build's 46, seen in the handshake test, so the
                // list must mark the entry as a different version. The string is written
                // length-prefixed by BinaryWriter.
                w.Write(45); w.Write("Old"); w.Write(27621);
                old.Send(reply.ToArray(), (int)reply.Length, from);
                // Gives the seeker time to take in the reply before its screen is read.
                Thread.Sleep(300);
                Assert.Contains("button: Old  (127.0.0.1:27621)  [different version]", seeker.Screen());
            }

            using var host = new HostRun(27621, null, "--gungeon-online-test", "host", "--gungeon-online-name", "Ana");
            host.WaitFor("Hosting LAN game");
            // A second search, now that a real host answers on the same port, must list it without
            // the version mark, and clicking it joins.
            seeker.Send("click Find LAN games");
            seeker.Send("wait 0.5");
            Assert.Contains("button: Ana  (127.0.0.1:27621)", seeker.Screen());
            seeker.Send("click Ana  (127.0.0.1:27621)");
            seeker.WaitFor("Connected to Ana over LAN as player 2!");
        }

        [Fact]
        public void JoinsByTypedAddressSavesItAndRejectsABadOne()
        {
            using var host = new HostRun(27631, null, "--gungeon-online-test", "host", "--gungeon-online-name", "Ana");
            host.WaitFor("Hosting LAN game");
            using var guest = new HostRun(27639, null, "--gungeon-online-name", "Ben");
            guest.WaitFor("loaded.");
            guest.Send("key F8");
            // Types into field 2 (the address box). A text that isn't an address must leave an
            // error label and start no connection.
            guest.Send("type 2 not-an-address");
            guest.Send("wait 0.2");
            guest.Send("click Join");
            guest.Send("wait 0.3");
            Assert.Contains("label: That isn't an IP address (like 192.168.1.20).", guest.Screen());
            guest.Send("type 2 127.0.0.1:27631");
            guest.Send("wait 0.2");
            guest.Send("click Join");
            guest.WaitFor("Connected to Ana over LAN as player 2!");
            // A good address is saved to the config after a successful join.
            Assert.Contains("LastAddress = 127.0.0.1:27631", File.ReadAllText(Path.Combine(guest.Folder, "BepInEx", "config", Plugin.Guid + ".cfg")));

            using var third = new HostRun(27631, null, "--gungeon-online-name", "Cy");
            third.WaitFor("loaded.");
            third.Send("click MULTIPLAYER");
            // An address with no port joins on the default port, which here is the joining game's
            // configured 27631. The joiner becomes the third player.
            third.Send("type 2 127.0.0.1");
            third.Send("wait 0.2");
            third.Send("click Join");
            third.WaitFor("Connected to Ana over LAN as player 3!");
        }

        [Fact]
        public void HandshakeWelcomesTwoGuestsAndRefusesAnotherProtocol()
        {
            using var host = new HostRun(27641, null, "--gungeon-online-test", "host", "--gungeon-online-name", "Ana");
            host.WaitFor("Hosting LAN game");
            using var ben = new HostRun(27641, null, "--gungeon-online-test", "join", "--gungeon-online-name", "Ben");
            ben.WaitFor("Connected to Ana over LAN as player 2!");
            host.WaitFor("[on screen] Ben joined the game.");
            ben.WaitFor("Host rules: PvP off, split money on, teleport to fights on");
            using var cy = new HostRun(27641, null, "--gungeon-online-test", "join", "--gungeon-online-name", "Cy");
            cy.WaitFor("Connected to Ana over LAN as player 3!");
            host.WaitFor("[on screen] Cy joined the game.");

            // Binds any free loopback port to act as a client of the old protocol.
            using var old = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // LocalSlot is NoSlot only while the hello is built, matching the NoSlot in its body,
            // and is set back to 0 straight after.
            Protocol.LocalSlot = Protocol.NoSlot;
            byte[] hello = Protocol.Build(MsgType.Hello, w => { w.Write(45); w.Write("Old"); w.Write(Protocol.NoSlot); w.Write(false); });
            Protocol.LocalSlot = 0;
            // Sent as a single reliable packet straight to the host's port, with no connection set
            // up first.
            byte[] packet = LanLink.Wrap(LanLink.PacketKind.Reliable, 0, hello, 7);
            old.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 27641));
            host.WaitFor("Old runs protocol 45, we run 46.");
            // A hello with the wrong protocol is logged and refused, and never becomes a join.
            Assert.DoesNotContain("Old joined", host.Output);
        }

        [Fact]
        public void ConnectedPlayersSeePingsEachOtherAndTheHostsRules()
        {
            using var host = new HostRun(27651, null, "--gungeon-online-test", "host", "--gungeon-online-name", "Ana");
            host.WaitFor("Hosting LAN game");
            using var ben = new HostRun(27651, null, "--gungeon-online-test", "join", "--gungeon-online-name", "Ben");
            ben.WaitFor("Connected to Ana");
            using var cy = new HostRun(27651, null, "--gungeon-online-test", "join", "--gungeon-online-name", "Cy");
            cy.WaitFor("Connected to Ana");
            cy.Send("key F8");
            // Two seconds let pings be measured and the other guest's state reach this window.
            cy.Send("wait 2");
            var screen = cy.Screen();
            // Needs the host's line to end in a ping in ms.
            Assert.Contains(screen, l => l.StartsWith("label: -- Player 1: Ana  (") && l.EndsWith(" ms)"));
            // Ben's own state reaches Cy only through the host.
            Assert.Contains("label: -- Player 2: Ben", screen);
            // The third player also sees where the others are: still in menus, in the foyer.
            Assert.Contains(screen, l => l.StartsWith("label: In menus (tt_foyer"));

            host.Send("key F8");
            host.Send("wait 0.2");
            // Flipping PvP in the host's window must reach both guests, and a guest's window shows
            // it as the host's choice.
            host.Send("click PvP: bullets hurt each other");
            ben.WaitFor("Host rules: PvP on");
            cy.WaitFor("Host rules: PvP on");
            cy.Send("wait 0.3");
            Assert.Contains("label: PvP: ON (host's choice)", cy.Screen());
        }

        [Fact]
        public void LeavingIsToldAndASilentHostTimesOut()
        {
            // Dee sits at the title screen until the end.
            using var dee = new HostRun(27669, null, "--gungeon-online-name", "Dee");
            using var host = new HostRun(27661, null, "--gungeon-online-test", "host", "--gungeon-online-name", "Ana");
            host.WaitFor("Hosting LAN game");
            using var ben = new HostRun(27661, null, "--gungeon-online-test", "join", "--gungeon-online-name", "Ben");
            ben.WaitFor("Connected to Ana");
            ben.Send("key F8");
            ben.Send("wait 0.2");
            ben.Send("click Leave");
            host.WaitFor("[on screen] Ben left the game.");

            using var cy = new HostRun(27661, null, "--gungeon-online-test", "join", "--gungeon-online-name", "Cy");
            cy.WaitFor("Connected to Ana");
            // Stopping the host process keeps its socket open but silent, so the guest can only
            // notice by timeout. The finally resumes it either way, so it can be shut down when
            // disposed.
            host.Signal("STOP");
            // 40 s leaves room over the 20 s timeout.
            try { cy.WaitFor("Disconnected: timed out", 40); }
            finally { host.Signal("CONT"); }

            // However long Dee waited before joining, a host that never answers is given up on
            // after the usual 20 s.
            dee.Send("key F8");
            dee.Send("type 2 127.0.0.1:27669");
            dee.Send("wait 0.2");
            dee.Send("click Join");
            dee.WaitFor("Joining LAN game at 127.0.0.1:27669");
            // 28 s is the 20 s limit plus margin. Dee has waited since the start of the test, so
            // this fails if the clock counts from launch rather than from the join.
            dee.WaitFor("Disconnected: timed out", 28);
        }

        [Fact]
        public void ARestartedHostAsksAGuestStillPlayingToSayHelloAgain()
        {
            using var run = new RunPair(27671);
            string folder = run.Host.Folder;
            // The host dies without a goodbye, so the guest still believes it is connected.
            run.Host.Kill();
            // The guest plays on: its changed health goes out as a reliable backup of its items.
            run.Guest.Send("key H");
            // The new host uses the old host's folder, so it keeps the same settings, including
            // its name.
            using var again = new HostRun(27671, folder, "--gungeon-online-test", "host", "--gungeon-online-name", "Ana");
            again.WaitFor("Player 2 is talking to us without having said hello: asking them to reconnect.");
            again.WaitFor("[on screen] Ben joined the game.");
            // Searches from after the reconnected floor match, so the connect message from the
            // first session doesn't count.
            run.Guest.WaitFor("Connected to Ana over LAN as player 2!", 30, run.Guest.WaitFor("Floor matches the host's"));
        }

        [Fact]
        public void BookkeepingSessionLogTrafficStatsFreezeWatchAllocationsAndToasts()
        {
            // waitForFloor false, because the checks here only need the join and the timed
            // reports.
            using var run = new RunPair(27681, hostExtra: new[] { "--gungeon-online-allocprof" }, waitForFloor: false);
            run.Host.WaitFor("Allocation profiler on.");
            run.Host.WaitFor("[on screen] Ben joined the game.");
            Assert.Contains("label: Ben joined the game.", run.Host.Screen());
            run.Host.WaitFor("Alloc report (last 30 s): heap ", 60);
            // Waits up to 90 s for the once-a-minute traffic summary line.
            string stats = run.Host.Line("Network last minute: out ", 90);
            // Player state goes out about 30 times a second.
            int at = stats.IndexOf("PlayerState out ");
            Assert.True(at >= 0, stats);
            // Takes the text after the first slash of the PlayerState entry and reads the number
            // before "msg". For example, "PlayerState out 1800/30msg" gives 30.
            string rate = stats.Substring(at).Split('/')[1];
            int perSecond = int.Parse(rate.Substring(0, rate.IndexOf("msg")));
            Assert.InRange(perSecond, 25, 35);

            run.Host.Send("key O");
            run.Host.WaitFor("Test: freezing the game for 15 s.");
            // Exactly one session log must exist in the logs folder.
            string log = System.IO.Directory.GetFiles(System.IO.Path.Combine(run.Host.Folder, "BepInEx", "GungeonOnline-logs"), "session-*.log").Single();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            string text = "";
            // Polls the log every 0.5 s, for up to 30 s, until the resume line shows. The freeze
            // lasts 15 s and the watch warns at 10 s.
            while (clock.Elapsed.TotalSeconds < 30 && !text.Contains("The game is running again"))
            {
                System.Threading.Thread.Sleep(500);
                // The game still holds the log open for writing, so it must be opened with
                // ReadWrite sharing or the open fails.
                using var f = new System.IO.FileStream(log, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                text = new System.IO.StreamReader(f).ReadToEnd();
            }
            Assert.Contains("[FreezeWatch] THE GAME HAS NOT DRAWN A FRAME FOR 10 s.", text);
            Assert.Contains("[FreezeWatch] The game is running again", text);
            Assert.Contains("Hosting LAN game on port 27681", text);
            // The 15 s freeze stays under the 20 s timeout, so the guest must not have dropped.
            Assert.DoesNotContain("timed out", run.Guest.Output);
        }

        [Fact]
        public void TheMenuWorksFromTheKeyboardAndStoppingHostingTellsTheGuest()
        {
            using var host = new HostRun(27691, null, "--gungeon-online-name", "Ana");
            host.WaitFor("loaded.");
            host.Send("click MULTIPLAYER");
            host.Send("wait 0.5");
            // Moves the keyboard focus down at most 20 times until the Host on LAN button shows
            // the focus marks.
            for (int i = 0; i < 20 && !host.Screen().Contains("button: > Host on LAN <"); i++) { host.Send("key DownArrow"); host.Send("wait 0.1"); }
            Assert.Contains("button: > Host on LAN <", host.Screen());
            host.Send("key Return");
            host.WaitFor("Hosting LAN game on port 27691");
            host.WaitFor("Started multiplayer from the title screen: entering the Breach.");
            using var guest = new HostRun(27691, null, "--gungeon-online-test", "join", "--gungeon-online-name", "Ben");
            guest.WaitFor("Connected to Ana over LAN as player 2!");
            host.Send("key F8");
            host.Send("wait 0.3");
            host.Send("click Leave");
            // Leaving as host must tell the guest by name, not leave it to time out.
            guest.WaitFor("Disconnected: Ana left");
        }
    }
}
