/*
 * Drives a host and a guest game through deaths, ghosts, revives and restarts by sending input
 * commands and waiting for lines in each side's log. The RunPair starts both games joined in a
 * run, and each test then plays one scenario across the two processes. The test passes only if the
 * expected message shows on the right side in the right order. WaitFor returns the index of the
 * matching line, and a later wait can start its search from that index so that an earlier copy of
 * the same message can't satisfy it.
 */
using System.Linq;
using Xunit;

namespace GungeonOnline.Tests
{
    public class DeathTests
    {
        /// <summary>Both players die; on the death page the guest's Quick Restart asks the host.</summary>
        private static void GuestAsksToRestartAfterAWipe(RunPair run)
        {
            run.Guest.Send("key X");
            run.Guest.WaitFor("We died;");
            run.Host.Send("key X");
            run.Guest.WaitFor("The host says every player is down: game over.");
            // Gives the death page a second to appear, so the R press reaches its Quick Restart
            // and not the game.
            run.Guest.Send("wait 1");
            run.Guest.Send("key R");
            run.Guest.WaitFor("Quick Restart: asking the host to restart, waiting for them.");
            run.Host.WaitFor("Ben asks to restart the run.");
        }

        [Fact]
        public void AGhostComesBackFromAChestAndATeamWipeRestartsTogether()
        {
            using var run = new RunPair(27911);
            // A gun the guest dropped isn't taken by the rat while the guest is down.
            run.Guest.Send("key G");
            run.Guest.WaitFor("Test: got Beam Gun.");
            run.Guest.Send("key V");
            RunPair.LookUntil(run.Guest, "pickup: Beam Gun", l => l.Count == 1, 10);
            run.Guest.Send("key X");
            run.Guest.WaitFor("We died; another player is alive, so we become a ghost until they open a chest.");
            run.Host.WaitFor("Ben died and is a ghost. Open a chest to bring them back.");
            // Remembers where the ghost stands so the walk below can be measured from that spot.
            var dead = FightTests.At(RunPair.LookUntil(run.Guest, "player:", l => l.Single().Contains(" ghost "), 10).Single());
            // The camera follows the ghost: our own player stays the best active one.
            run.Guest.Send("down D");
            run.Guest.Send("wait 0.5");
            run.Guest.Send("up D");
            // Passes once the guest's player is more than one unit right of where it died and the
            // camera line matches that player's position exactly.
            RunPair.LookUntil(run.Guest, "", l => { var me = FightTests.At(l.Single(x => x.StartsWith("player:"))); return me.x > dead.x + 1 && FightTests.At(l.Single(x => x.StartsWith("camera:"))) == me; }, 10);
            // Still a single Beam Gun pickup after the walk, so nothing took the dropped gun while
            // its owner was a ghost.
            Assert.Single(RunPair.Look(run.Guest, "pickup: Beam Gun"));
            // Opening the chest while the partner is a ghost brings them back (the chest itself gives nothing).
            // Standing on it, so no shop item beside the start is nearer.
            LootTests.WalkToNearest(run.Host, "chest:");
            // Presses E every 0.3 s until the guest's log shows the revive, for up to 15 s. One
            // press may come before the chest can be used.
            RunPair.LookUntil(run.Host, "chest:", l => { bool back = run.Guest.Output.Contains("Ana opened a chest: coming back to life."); if (!back) { run.Host.Send("key E"); run.Host.Send("wait 0.3"); } return back; }, 15);
            run.Guest.WaitFor("Revive finished: control restored.");
            RunPair.LookUntil(run.Guest, "player:", l => !l.Single().Contains(" ghost "), 10);

            run.Guest.Send("key X");
            // The search for the second death starts at the revive line's index, so the first "We
            // died;" can't satisfy it.
            run.Guest.WaitFor("We died;", 10, run.Guest.WaitFor("Revive finished"));
            run.Host.Send("key X");
            run.Host.WaitFor("Every player is down: game over for all.");
            run.Guest.WaitFor("The host says every player is down: game over.");
            run.Host.Send("wait 1");
            Assert.Contains("df button: QUICK RESTART", run.Host.Screen());
            run.Host.Send("key R");
            run.Host.WaitFor("Test: pressing Quick Restart.");
            run.Guest.WaitFor("Restarting onto the host's new run.");
            // Takes the index of the restart line so that the floor match found next belongs to
            // the new run, not the first floor.
            int restarted = run.Guest.WaitFor("Restarting onto the host's new run.");
            run.Guest.WaitFor("Floor matches the host's", 30, restarted);
            // Health 6 shows the guest came back into a fresh run rather than keeping its state
            // from the wipe.
            RunPair.LookUntil(run.Guest, "player:", l => l.Single().Contains(" health 6 "), 10);
        }

        [Fact]
        public void AGuestsQuickRestartAsksTheHostAndMainMenuEndsTheRunForEveryone()
        {
            using var run = new RunPair(27921);
            GuestAsksToRestartAfterAWipe(run);
            run.Host.Send("wait 1");
            run.Host.Send("click MAIN MENU");
            run.Guest.WaitFor("Host ended the run; ending ours too.", 20);
            RunPair.LookUntil(run.Guest, "scene:", l => l.Single().StartsWith("scene: tt_foyer"), 20);
        }

        [Fact]
        public void TheHostAcceptsAGuestsRestartWithTheKey()
        {
            using var run = new RunPair(27941);
            GuestAsksToRestartAfterAWipe(run);
            run.Host.Send("key F7");
            run.Host.WaitFor("Restarting the run for Ben.");
            run.Guest.WaitFor("Restarting onto the host's new run.", 20);
        }

        [Fact]
        public void TheCultistsCookieBringsBackAGhost()
        {
            // The host plays the Cultist, whose cookie is the revive item used below.
            using var run = new RunPair(27951, hostCharacter: "CoopCultist");
            run.Guest.Send("key X");
            run.Host.WaitFor("Ben died and is a ghost.");
            // The cookie is usable once the partner's state shows the ghost here.
            run.Host.PressUntil("F", "Used Heal Cookie(Clone): bringing back Ben.", 10);
            run.Guest.WaitFor("Ana beat the boss or used a revive: coming back to life.");
            run.Guest.WaitFor("Revive finished: control restored.");
        }

        [Fact]
        public void TheBotHostRestartsByItselfFromTheDeathPage()
        {
            // The bot flag makes the host press Quick Restart itself once every player is down,
            // with no key sent by the test.
            using var run = new RunPair(27931, hostExtra: new[] { "--gungeon-online-bot" });
            run.Guest.Send("key X");
            run.Host.Send("key X");
            run.Host.WaitFor("Every player is down: game over for all.", 30);
            run.Host.WaitFor("Test: game over - quick restarting.", 20);
            run.Guest.WaitFor("Restarting onto the host's new run.", 20);
        }

        [Fact]
        public void BeatingTheBossBringsBackAGhostAndItsMoneyIsSplit()
        {
            using var run = new RunPair(27961);
            run.Guest.Send("key X");
            run.Host.WaitFor("Ben died and is a ghost.");
            FightTests.FightToTheBoss(run.Host);
            // The money before the fight, so the check below looks only at what the boss added.
            int before = FightTests.Money(RunPair.Look(run.Host, "player:").Single());
            run.Host.Send("down Mouse0");
            FightTests.ShootItOut(run.Host);
            run.Host.WaitFor("Boss beaten while our partner is a ghost: bringing them back.");
            run.Guest.WaitFor("Ana beat the boss or used a revive: coming back to life.");
            run.Guest.WaitFor("Revive finished: control restored.");
            // The boss's 20 count half on each of the two screens, in the one shared purse.
            RunPair.LookUntil(run.Host, "player:", l => FightTests.Money(l.Single()) == before + 20, 10);
        }
    }
}
