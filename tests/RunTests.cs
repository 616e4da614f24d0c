/*
 * Checks that host and guests agree on the run. It covers character picks, the first floor built
 * from the host's seed, the reload when a guest's floor differs, following the host to new floors,
 * late joiners, rejoining with saved items, shared pause, teleports, pits and test keys. Most
 * checks compare the same kind of dumped screen lines, such as enemies, breakables, rooms, scenes
 * and players, from both processes. Others wait for log lines in order on each side. The floor
 * fingerprint line is the common proof that a guest's floor matches.
 */
using System.Linq;
using Xunit;

namespace GungeonOnline.Tests
{
    public class RunStartTests
    {
        [Fact]
        public void BothPickInTheBreachAndBuildTheSameFirstFloorFromTheHostsSeed()
        {
            using var run = new RunPair(27711);
            run.Host.WaitFor("Test run: picking PlayerPilot");
            run.Guest.WaitFor("Test run: picking PlayerConvict");
            run.Host.WaitFor("Test run: host starting the run.");
            // Keeps only the part from "seed " on. The guest must follow to the same index and
            // custom name with exactly this seed text.
            string seed = run.Host.Lines.First(l => l.Contains("Host loading level (index 1, custom '', seed "));
            seed = seed.Substring(seed.IndexOf("seed "));
            run.Guest.WaitFor("Following host to level (index 1, custom '', " + seed);
            run.Guest.WaitFor("Starting a run while the host is in one: joining the host's floor");
            string print = run.Host.Line("Floor fingerprint:");
            // Only the text after the label is compared, so prefixes that differ between the two
            // logs don't matter.
            Assert.Contains(print.Substring(print.IndexOf("Floor fingerprint:")), run.Guest.Output);
            // Rooms, enemies and the contents placed, decorated and picked from containers with the
            // game's random numbers all come out the same on both sides.
            Assert.Equal(RunPair.Look(run.Host, "enemy:").Select(l => l.Split(" targets ")[0]), RunPair.Look(run.Guest, "enemy:").Select(l => l.Split(" targets ")[0]));
            Assert.Equal(RunPair.Look(run.Host, "breakable:"), RunPair.Look(run.Guest, "breakable:"));
            Assert.Equal(RunPair.Look(run.Host, "room:"), RunPair.Look(run.Guest, "room:"));
            // Each sees the other drawn as their character, with a marker on the map.
            run.Guest.WaitFor("Showing partner as PlayerPilot");
            run.Host.WaitFor("Showing partner as PlayerConvict");
            run.Guest.WaitFor("Partner map marker: their character's icon.");
            Assert.DoesNotContain("Exception", run.Guest.Output);
        }

        [Fact]
        public void TalkingToTheCultistPicksHimOnline()
        {
            using var run = new RunPair(27721, waitForFloor: false);
            run.Host.WaitFor("Online: the Cultist (PlayerCoopCultist) can be picked as a character.");
            run.Host.WaitFor("Test run: picking PlayerPilot");
            run.Host.Send("wait 1");
            run.Host.Send("key E");
            run.Host.WaitFor("Online: talking to the Cultist picks him as our character.");
            // 40 s, because the guest only sees the new character once the host has picked it and
            // sent it.
            run.Guest.WaitFor("Showing partner as PlayerCoopCultist", 40);
            // The Cultist is picked as an online character, without starting the game's own local
            // co-op.
            Assert.DoesNotContain("local co-op", run.Host.Output);
        }

        [Fact]
        public void AGuestWhoseFloorComesOutDifferentReloadsTheHostsFloor()
        {
            using var host = new HostRun(27781, null, "--gungeon-online-test", "host", "--gungeon-online-name", "Ana", "--gungeon-online-test-run", "Pilot");
            host.WaitFor("Hosting LAN game");
            // The guest's own save runs in turbo mode, which its floors are built with.
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gungeon-online-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(folder, "BepInEx", "config"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg"), "[LAN]\nPort = 27781\n");
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(folder, "Saves", "SlotData"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "Saves", "SlotData", "StatsSlot1.save"), "{\"isTurboMode\":true}");
            using var guest = new HostRun(27781, folder, "--gungeon-online-test", "join", "--gungeon-online-name", "Ben", "--gungeon-online-test-run", "Convict");
            guest.WaitFor("Floor does NOT match the host's", 60);
            guest.WaitFor("Reloading the host's floor (index 1, seed ");
            // The guest retries twice, and the next wait proves it gives up with a message instead
            // of looping.
            guest.WaitFor("[on screen] This floor didn't match the host's. Reloading it (try 1 of 2)...");
            guest.WaitFor("[on screen] This floor still doesn't match the host's.", 60);
        }
    }

    public class FloorChangeTests
    {
        [Fact]
        public void TheGuestFollowsTheExitAPitToANamedFloorAndTheWayBack()
        {
            using var run = new RunPair(27731);
            run.Guest.Send("key N");
            // A guest taking the exit first must wait for the host to load the next floor.
            run.Guest.WaitFor("We took the exit before the host: waiting for the host to load first.");
            run.Host.Send("key N");
            run.Guest.WaitFor("Following host to level (index 2");
            // The floor match is searched from the line where the guest began following, so the
            // first floor's match doesn't count. Its index is kept for the next floor.
            int second = run.Guest.WaitFor("Floor matches the host's", 30, run.Guest.WaitFor("Following host to level (index 2"));
            Assert.Equal("scene: tt_sewer", RunPair.Look(run.Guest, "scene:").Single());

            run.Host.Send("key P");
            run.Host.WaitFor("Test: dropping us into the pit at");
            run.Guest.WaitFor("custom 'tt_castle'");
            // Searches from after the previous floor's match, so this is the castle floor's own
            // match.
            run.Guest.WaitFor("Floor matches the host's", 30, second + 1);
            Assert.Equal("scene: tt_castle", RunPair.Look(run.Host, "scene:").Single());
            Assert.Equal("scene: tt_castle", RunPair.Look(run.Guest, "scene:").Single());

            // B takes the host back to the Breach, which ends the guest's run too.
            run.Host.Send("key B");
            run.Guest.WaitFor("Host ended the run; ending ours too.");
            run.Guest.Send("wait 1");
            Assert.StartsWith("scene: tt_foyer", RunPair.Look(run.Guest, "scene:").Single());
        }

        [Fact]
        public void APlayerWhoJoinsMidRunLandsOnTheHostsFloor()
        {
            using var run = new RunPair(27741);
            run.Host.Send("key N");
            run.Guest.WaitFor("Following host to level (index 2");
            // Joins only after the host has moved to the second floor, so the new player must land
            // on the sewer floor, not the first.
            using var late = new HostRun(27741, null, "--gungeon-online-test", "join", "--gungeon-online-name", "Cy", "--gungeon-online-test-run", "Guide");
            late.WaitFor("Connected to Ana over LAN as player 3!");
            late.WaitFor("Starting a run while the host is in one: joining the host's floor", 40);
            late.WaitFor("Floor matches the host's", 30);
            Assert.Equal("scene: tt_sewer", RunPair.Look(late, "scene:").Single());
        }
    }

    public class TogetherTests
    {
        [Fact]
        public void AGuestBackInTheBreachIsHiddenThenRejoinsWithTheirItems()
        {
            using var run = new RunPair(27781);
            run.Guest.Send("key G");
            run.Guest.WaitFor("Test: got ");
            // The host backs up a guest's items every 2 s.
            run.Guest.Send("wait 2.5");
            run.Guest.Send("key B");
            run.Guest.WaitFor("Back in the Breach during the host's run: we'll rejoin as PlayerConvict.");
            // Presses F9 until the host's puppet dump shows the guest hidden as being on another
            // floor.
            run.Host.PressUntil("F9", "=== Puppet debug (hidden: partner is on another floor (", 10);
            run.Guest.WaitFor("The host remembered our items: got 1 back.", 40);
            // The returned gun is added beside the starting sidearm.
            Assert.Contains("guns [Sidearm(Clone), Beam Gun(Clone)]", RunPair.Look(run.Guest, "player:").Single());
        }


        [Fact]
        public void PausingFreezesThePartnerAndThePauseMenuGetsItsButtons()
        {
            using var run = new RunPair(27751);
            run.Host.Send("key Escape");
            run.Guest.WaitFor("Ana paused the game.");
            run.Host.Send("wait 0.5");
            var menu = run.Host.Screen();
            Assert.Contains("df button: TAKE A BREAK", menu);
            Assert.Contains("df button: MULTIPLAYER", menu);
            // The guest's world stands still: its player doesn't move while held.
            string before = RunPair.Look(run.Guest, "player:").Single();
            run.Guest.Send("down D");
            run.Guest.Send("wait 0.5");
            run.Guest.Send("up D");
            Assert.Equal(before, RunPair.Look(run.Guest, "player:").Single());
            run.Host.Send("key Escape");
            run.Guest.WaitFor("Ana unpaused the game.");
        }

        [Fact]
        public void TeleportToPartnerTheFightPullAndItsRefusalInALockedFight()
        {
            using var run = new RunPair(27761);
            run.Guest.Send("key F8");
            run.Guest.Send("wait 0.3");
            Assert.Contains("label: Ana", run.Guest.Screen());
            // A short walk left puts the host somewhere else before the guest teleports.
            run.Host.Send("down A");
            run.Host.Send("wait 0.4");
            run.Host.Send("up A");
            run.Guest.Send("wait 1");
            run.Guest.Send("click Teleport to partner");
            run.Guest.WaitFor("Teleporting to Ana.");

            // Walking right for 2.5 s leads the host into a fight, which pulls the guest in. Three
            // more seconds start a second fight, which the guest must refuse while it is locked in
            // the first.
            run.Host.Send("down D");
            run.Host.Send("wait 2.5");
            run.Host.Send("up D");
            run.Guest.WaitFor("Ana started a fight; joining them.", 20);
            run.Host.Send("down D");
            run.Host.Send("wait 3");
            run.Host.Send("up D");
            try { run.Guest.WaitFor("Couldn't join the fight: you're in a locked fight.", 20); }
            catch (Xunit.Sdk.XunitException) { throw new Xunit.Sdk.XunitException("HOST:\n" + run.Host.Output); }
        }

        [Fact]
        public void AGuestWhoFallsIntoAPitClimbsOutBesideTheHostAndTheMenuTeleportsToo()
        {
            using var run = new RunPair(27801);
            // The game brings a fallen player back to the other player; with none here, to the online partner.
            var pit = RunPair.Look(run.Guest, "pit:").Select(FightTests.At).OrderBy(p => p.x).First();
            LootTests.WalkTo(run.Guest, pit.x, pit.y);
            run.Guest.WaitFor("Teleporting to Ana.", 10);
            var host = FightTests.At(RunPair.Look(run.Host, "player:").Single());
            // Passes once the guest stands within one unit of the host on both axes.
            RunPair.LookUntil(run.Guest, "player:", l => System.Math.Abs(FightTests.At(l.Single()).x - host.x) < 1f && System.Math.Abs(FightTests.At(l.Single()).y - host.y) < 1f, 10);
            // The MULTIPLAYER menu's button teleports too.
            int fell = run.Guest.WaitFor("Teleporting to Ana.");
            run.Guest.Send("key Escape");
            run.Guest.Send("wait 0.5");
            run.Guest.Send("click MULTIPLAYER");
            run.Guest.Send("wait 0.5");
            run.Guest.Send("click Teleport to partner");
            run.Guest.WaitFor("Teleporting to Ana.", 10, fell + 1);
        }

        [Fact]
        public void TestKeysReportAndRaiseHealthAndDumpThePuppets()
        {
            using var run = new RunPair(27771);
            run.Host.Send("key L");
            // L reports health, and H raises max health.
            run.Host.WaitFor("Test: Pilot health 6/6");
            run.Host.Send("key H");
            run.Host.WaitFor("Test: max health now 11.");
            run.Host.Send("key F9");
            run.Host.WaitFor("=== Puppet debug (shown");
            run.Host.Send("key J");
            // J needs another mod that isn't loaded, so it must report that instead of failing.
            run.Host.WaitFor("Test: Loop The Gungeon isn't installed.");
        }

        [Fact]
        public void ThePartnersNameShowsAboveTheirHeadAndInThePartyList()
        {
            using var run = new RunPair(27791);
            run.Guest.Send("wait 0.5");
            // The name plate and the party list each draw the name twice (shadow, then text).
            Assert.Equal(4, run.Guest.Screen().Count(l => l == "label: Ana"));
            run.Guest.Send("key F8");
            run.Guest.Send("wait 0.3");
            run.Guest.Send("click Show other players' names");
            run.Guest.Send("wait 0.3");
            run.Guest.Send("key F8");
            run.Guest.Send("wait 0.3");
            // With names off and the window closed again, only the party list's two lines are
            // left.
            Assert.Equal(2, run.Guest.Screen().Count(l => l == "label: Ana"));
            Assert.Contains("ShowPartnerName = false", System.IO.File.ReadAllText(System.IO.Path.Combine(run.Guest.Folder, "BepInEx", "config", Plugin.Guid + ".cfg")));
        }
    }
}
