using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace GungeonOnline.Tests
{
    public class WorldTests
    {
        /// <summary>K takes the player 2 tiles below the nearest table; a step up brings it within reach.</summary>
        static void StepUpToTheNearestTable(HostRun player)
        {
            player.Send("key K");
            player.WaitFor("Test: warping 2 tiles below table 'Table' at ");
            player.Send("down W");
            player.Send("wait 0.2");
            player.Send("up W");
        }

        /// <summary>Interacts until the host's table is flipped; the flipped table's `look` line.</summary>
        static string FlipIt(HostRun host)
        {
            RunPair.LookUntil(host, "table:", l => { bool done = l.Any(t => t.EndsWith(" flipped")); if (!done) { host.Send("key E"); host.Send("wait 0.3"); } return done; }, 10);
            return RunPair.Look(host, "table:").First(t => t.EndsWith(" flipped"));
        }

        [Fact]
        public void PotsBreakAndTablesFlipOnEveryScreen()
        {
            using var run = new RunPair(28011);
            // A pot of the first room, shot by the host, breaks on the guest's screen too.
            var me = FightTests.At(RunPair.Look(run.Host, "player:").Single());
            string pot = RunPair.Look(run.Host, "breakable: Pot").OrderBy(l => Math.Abs(FightTests.At(l).x - me.x)).First();
            var at = FightTests.At(pot);
            Assert.Contains(pot, RunPair.Look(run.Guest, "breakable: Pot"));
            run.Host.Send(string.Format(CultureInfo.InvariantCulture, "aim {0} {1}", at.x + 0.5f, at.y + 0.5f));
            run.Host.Send("down Mouse0");
            RunPair.LookUntil(run.Host, "breakable: Pot", l => !l.Contains(pot), 10);
            run.Host.Send("up Mouse0");
            RunPair.LookUntil(run.Guest, "breakable: Pot", l => !l.Contains(pot), 10);

            // K takes the host below the nearest table; walking up to it and interacting flips it there and here.
            StepUpToTheNearestTable(run.Host);
            string flipped = FlipIt(run.Host);
            RunPair.LookUntil(run.Guest, "table:", l => l.Contains(flipped), 10);
            run.Host.Send("key L");
            run.Host.WaitFor("flipped True, tracked home");

            // Walking on into it shoves it: the guest's copy is pushed there by the host's body and
            // ends where the host reports it.
            run.Host.Send("down W");
            run.Host.Send("wait 0.3");
            run.Host.Send("up W");
            run.Host.WaitFor("moved by us; reporting its position.");
            run.Guest.WaitFor("Player 1's body touched table 'Table'");
            run.Host.Send("wait 1.5");
            string pushed = RunPair.Look(run.Host, "table:").First(t => t.EndsWith(" flipped"));
            Assert.NotEqual(flipped, pushed);
            RunPair.LookUntil(run.Guest, "table:", l => l.Contains(pushed), 10);
        }

        [Fact]
        public void ATableShotToPiecesOnOneScreenIsDestroyedOnTheOther()
        {
            using var run = new RunPair(28041);
            // With PvP on, the guest standing where the host shoots from stops the copies of the
            // host's bullets: its table can only be destroyed by the host's word.
            run.HostToggles("PvP: bullets hurt each other", "Host rules: PvP on");
            foreach (HostRun player in new[] { run.Host, run.Guest }) StepUpToTheNearestTable(player);
            var at = FightTests.At(FlipIt(run.Host));
            RunPair.LookUntil(run.Guest, "table:", l => l.Any(t => t.EndsWith(" flipped")), 10);
            run.Host.Send(string.Format(CultureInfo.InvariantCulture, "aim {0} {1}", at.x, at.y + 0.5f));
            run.Host.Send("down Mouse0");
            // A destroyed table is cleared away.
            RunPair.LookUntil(run.Host, "table:", l => !l.Any(t => t.EndsWith(" flipped")), 15);
            run.Host.Send("up Mouse0");
            RunPair.LookUntil(run.Guest, "table:", l => !l.Any(t => t.EndsWith(" flipped")), 10);
        }

        [Fact]
        public void ABarrelKickedOnOneScreenRollsOnTheOther()
        {
            using var run = new RunPair(28031);
            run.Host.Send("key K");
            run.Host.WaitFor("Test: warping 2 tiles below table");
            run.Host.Send("wait 0.3");
            var me = FightTests.At(RunPair.Look(run.Host, "player:").Single());
            string barrel = RunPair.Look(run.Host, "kickable:").OrderBy(l => Math.Abs(FightTests.At(l).x - me.x) + Math.Abs(FightTests.At(l).y - me.y)).First();
            var at = FightTests.At(barrel);
            LootTests.WalkTo(run.Host, at.x - 1f, at.y);
            RunPair.LookUntil(run.Host, "kickable:", l => { bool kicked = !l.Contains(barrel); if (!kicked) { run.Host.Send("key E"); run.Host.Send("wait 0.3"); } return kicked; }, 10);
            RunPair.LookUntil(run.Guest, "kickable:", l => !l.Contains(barrel), 10);
        }

        [Fact]
        public void ThePartnersDogIsDrawnAndCanBePetOnBothScreens()
        {
            using var run = new RunPair(28021, hostCharacter: "Guide");
            run.Guest.WaitFor("Showing partner's pet Dog");
            Assert.Single(RunPair.Look(run.Host, "companion: Dog"));
            RunPair.LookUntil(run.Guest, "player:", l => { run.Guest.Send("key E"); run.Guest.Send("wait 0.5"); return run.Guest.Output.Contains("Petting Ana's dog."); }, 15);
            run.Host.WaitFor("Ben is petting our dog.");

            // Player 3, another Guide, gets a second dog with the test loadout: both of their dogs
            // are drawn on the host's screen, the second among the other companions.
            using var third = new HostRun(28021, null, "--gungeon-online-test", "join", "--gungeon-online-name", "Cy", "--gungeon-online-test-run", "Guide");
            third.WaitFor("Floor matches the host's", 60);
            third.Send("key I");
            third.WaitFor("Dog Whistle (random)");
            RunPair.LookUntil(run.Host, "", l => run.Host.Lines.Count(x => x.Contains("Showing partner's pet Dog")) == 2, 15);
        }
    }
}
