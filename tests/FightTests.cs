using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace GungeonOnline.Tests
{
    public class FightTests
    {
        /// <summary>The x, y and name of a `look` line such as "enemy: BulletKin(Clone) at (20.0, 5.8) health 22.5".</summary>
        internal static (float x, float y) At(string line)
        {
            int open = line.IndexOf(" at (") + 5, close = line.IndexOf(')', open);
            string[] xy = line.Substring(open, close - open).Split(',');
            return (float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
        }

        internal static float Health(string line) => float.Parse(line.Substring(line.IndexOf(" health ") + 8).Split(' ')[0], CultureInfo.InvariantCulture);

        /// <summary>Walks the host into the first fighting room and returns the enemy nearest to it.</summary>
        internal static (float x, float y) IntoTheFirstFight(RunPair run)
        {
            run.Host.Send("down D");
            run.Host.Send("wait 2");
            run.Host.Send("up D");
            run.Host.WaitFor("Fight started in");
            var me = At(RunPair.Look(run.Host, "player:").Single());
            return RunPair.Look(run.Host, "enemy:").Select(At).OrderBy(e => Math.Abs(e.x - me.x) + Math.Abs(e.y - me.y)).First();
        }

        /// <summary>Keeps aiming at the nearest enemy while the trigger is held, stepping down and up out of the
        /// enemies' aim unless told to stand, until the room the fight is in opens again.</summary>
        internal static void ShootItOut(HostRun host, int seconds = 60, bool sidestep = true)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int step = 0; clock.Elapsed.TotalSeconds < seconds; step++)
            {
                if (sidestep) host.Send("up " + (step % 2 == 0 ? "W" : "S"));
                if (!RunPair.Look(host, "room:").Any(r => r.EndsWith(" sealed"))) return;
                if (sidestep) host.Send("down " + (step % 2 == 0 ? "S" : "W"));
                var me = At(RunPair.Look(host, "player:").First());
                // The last enemy may be gone a moment before the room opens.
                foreach (var near in RunPair.Look(host, "enemy:").Select(At).OrderBy(e => Math.Abs(e.x - me.x) + Math.Abs(e.y - me.y)).Take(1))
                    host.Send(string.Format(CultureInfo.InvariantCulture, "aim {0} {1}", near.x + 0.5f, near.y + 0.5f));
                Thread.Sleep(150);
            }
            throw new Xunit.Sdk.XunitException("The room never opened again.\n" + host.Output);
        }

        /// <summary>Walks the host right through the floor, shooting out each fight, until the boss's fight starts
        /// (or, told to stay out, until the last room before the boss's is cleared).</summary>
        internal static void FightToTheBoss(HostRun host, bool inside = true)
        {
            int fights = RunPair.Look(host, "room:").Count(r => r.Contains("_NORMAL_"));
            for (int rooms = 0; rooms < 8; rooms++)
            {
                if (!inside && rooms == fights) return;
                int from = host.Count;
                host.Send("down D");
                int fight = host.WaitFor("Fight started in", 20, from);
                host.Send("up D");
                if (host.Lines[fight].Contains("(boss)")) return;
                host.Send("down Mouse0");
                ShootItOut(host);
                host.Send("up Mouse0");
            }
        }

        /// <summary>The purse in a `look` player line.</summary>
        internal static int Money(string line) => int.Parse(line.Substring(line.IndexOf(" money ") + 7).Split(' ')[0]);

        /// <summary>Takes the test loadout and switches guns until the helix gun (its bullets set fire) is in hand.</summary>
        internal static void HoldTheHelixGun(HostRun host)
        {
            host.Send("key I");
            RunPair.LookUntil(host, "player:", l => { bool held = l.Single().Contains("gun Helix Gun(Clone)"); if (!held) { host.Send("key Tab"); host.Send("wait 0.2"); } return held; }, 10);
        }

        [Fact]
        public void ShotsFlyOnBothScreensAndKillsAndClearedRoomsReachTheGuest()
        {
            using var run = new RunPair(27811);
            var target = IntoTheFirstFight(run);
            // The host's bullets are drawn on the guest's screen as well: first a few across the
            // room (the longest flight there, so the guest's look catches one in the air).
            var me = At(RunPair.Look(run.Host, "player:").Single());
            run.Host.Send(string.Format(CultureInfo.InvariantCulture, "aim {0} {1}", me.x + 30, me.y));
            run.Host.Send("down Mouse0");
            RunPair.LookUntil(run.Guest, "bullet: BasicBullet", l => l.Count > 0, 10);
            ShootItOut(run.Host);
            RunPair.LookUntil(run.Host, "room: tt_castle_NORMAL_1", l => l.Contains("room: tt_castle_NORMAL_1 open"), 10);
            run.Host.Send("up Mouse0");
            RunPair.LookUntil(run.Guest, "room: tt_castle_NORMAL_1", l => l.Contains("room: tt_castle_NORMAL_1 open"), 10);
            // Every enemy of that room died on the guest's screen too.
            var left = RunPair.Look(run.Guest, "enemy:").Select(At).Where(e => Math.Abs(e.x - target.x) < 6).ToList();
            Assert.Empty(left);
            // The enemies' money goes into the one shared purse, the same on both screens.
            string purse = RunPair.LookUntil(run.Host, "player:", l => !l.Single().Contains(" money 0 "), 10).Single();
            purse = purse.Substring(purse.IndexOf(" money "));
            RunPair.LookUntil(run.Guest, "player:", l => l.Single().Contains(purse), 10);
        }

        [Fact]
        public void ACompanionsShotsAreDrawnOnTheOtherScreen()
        {
            using var run = new RunPair(27891, hostCharacter: "Guide");
            IntoTheFirstFight(run);
            // The host holds its fire: the shots copied to the guest's screen are the Guide's dog's.
            run.Guest.WaitFor("Copied bullets in the last minute: ", 15);
        }

        [Fact]
        public void BlanksThrowsBeamsAndOrbitalsAreDrawnOnTheOtherScreen()
        {
            using var run = new RunPair(27821);
            run.Host.Send("key Q");
            RunPair.LookUntil(run.Guest, "blank:", l => l.Count == 1, 10);

            // The first chest holds a decoy; using it throws one on both screens.
            LootTests.WalkToNearest(run.Host, "chest:");
            RunPair.LookUntil(run.Host, "player:", l => { bool got = l.Single().Contains("items [Decoy"); if (!got) { run.Host.Send("key E"); run.Host.Send("wait 0.3"); } return got; }, 10);
            run.Host.Send("key F");
            run.Host.WaitFor("Threw Decoy(Clone); copying it to the partner.");
            RunPair.LookUntil(run.Guest, "thrown: Decoy Object", l => l.Count == 1, 10);

            // Gun 15 is a beam gun: its beam shows while it fires and goes when it stops.
            run.Host.Send("key G");
            run.Host.WaitFor("Test: got Beam Gun.");
            run.Host.Send("aim 6 30");
            run.Host.Send("down Mouse0");
            RunPair.LookUntil(run.Guest, "beam:", l => l.Count == 1, 10);
            run.Host.Send("up Mouse0");
            RunPair.LookUntil(run.Guest, "beam:", l => l.Count == 0, 10);

            // The test loadout: guns and an item whose follower trails the partner too.
            run.Host.Send("key I");
            run.Host.WaitFor("Test loadout for player 1: Orbiter (random), Helix Gun (random), Junk Buddy (random).");
            run.Guest.WaitFor("Drawing 1 orbital(s) of player 1: trailing.");
            // The orbiter's bullets circle the host, and their copies circle the host's body on the guest's screen.
            RunPair.LookUntil(run.Host, "player:", l => { bool held = l.Single().Contains("gun Orbiter(Clone)"); if (!held) { run.Host.Send("key Tab"); run.Host.Send("wait 0.2"); } return held; }, 10);
            var host = At(RunPair.Look(run.Host, "player:").Single());
            run.Host.Send("key Mouse0");
            Assert.Contains("circling 1 (no body to circle 0), spiral 0)", run.Guest.Line("Copied bullets in the last minute: "));
            var copy = At(RunPair.LookUntil(run.Guest, "bullet: OrbitBullet", l => l.Count > 0, 5).Single());
            Assert.InRange(Math.Sqrt((copy.x - host.x) * (copy.x - host.x) + (copy.y - host.y) * (copy.y - host.y)), 1, 3);
        }

        [Fact]
        public void APartnersBulletHurtsOnlyWithPvPAndTheHitAndTheBurnShowOnTheirBody()
        {
            using var run = new RunPair(27841);
            HoldTheHelixGun(run.Host);
            // Both stand on the entrance's spot, so the copy of the host's shot starts inside the guest.
            run.Host.Send("key Mouse0");
            // Its copy weaves as the helix bullet does.
            Assert.EndsWith("spiral 1)", run.Guest.Line("Copied bullets in the last minute: "));
            run.Guest.Send("wait 1");
            Assert.Contains(" health 6 ", RunPair.Look(run.Guest, "player:").Single());
            run.HostToggles("PvP: bullets hurt each other", "Host rules: PvP on");
            run.Host.Send("key Mouse0");
            RunPair.LookUntil(run.Guest, "player:", l => Health(l.Single()) < 6, 10);
            // The hit's tint and the helix bullet's fire are drawn on the guest's body on the host's screen.
            RunPair.LookUntil(run.Host, "", l => l.Any(x => x.StartsWith("tinted: GungeonOnline Partner at ")) && l.Count(x => x == "flame: on GungeonOnline Partner") == 3, 10);
        }

        [Fact]
        public void AnEnemysAttackIsReplayedOnTheGuestsCopyAndAReloadIsHeard()
        {
            using var run = new RunPair(27851);
            // A reload after a shot is heard from the partner on the guest's screen.
            run.Host.Send("aim 6 30");
            run.Host.Send("key Mouse0");
            run.Host.Send("wait 0.5");
            run.Host.Send("key T");
            RunPair.LookUntil(run.Guest, "sound:", l => l.Contains("sound: Play_WPN_gun_reload_01"), 5);
            // The host leads the room's enemies; the guest's copies never start an attack of their
            // own, so their bullets on the guest's screen are the host's attacks replayed.
            IntoTheFirstFight(run);
            RunPair.LookUntil(run.Guest, "bullet: EnemyBullet", l => l.Count > 0, 15);
        }

        [Fact]
        public void EnemiesOnTheHostsScreenAimAtTheGuestsBodyWhenOnlyTheGuestIsInTheRoom()
        {
            using var run = new RunPair(27861);
            // No fight pull: the host stays in the entrance while the guest walks into a fight.
            run.HostToggles("Teleport everyone into fights", "teleport to fights off");
            run.Guest.Send("down D");
            run.Guest.Send("wait 2");
            run.Guest.Send("up D");
            RunPair.LookUntil(run.Guest, "room:", l => l.Any(r => r.EndsWith(" sealed")), 10);
            RunPair.LookUntil(run.Host, "enemy:", l => l.Any(e => e.Contains(" targets GungeonOnline Partner Target 2")), 15);
        }

        [Fact]
        public void APartnersDodgeRollIsDrawnOnTheOtherScreen()
        {
            using var run = new RunPair(27871);
            // The roll is the fifth clip of the character's library: sprites 16 to 19. The guest's F9
            // dump names the sprite the partner's body shows.
            var rolling = new System.Text.RegularExpressions.Regex(@"Partner: obj 'GungeonOnline Partner' .* id 1[6-9] coll");
            run.Host.Send("down A");
            RunPair.LookUntil(run.Guest, "scene:", l => { if (run.Guest.Lines.Any(x => rolling.IsMatch(x))) return true; run.Host.Send("key Space"); run.Guest.Send("wait 0.1"); run.Guest.Send("key F9"); return false; }, 15);
            run.Host.Send("up A");
        }

        [Fact]
        public void TougherEnemiesAndAnEffectFromOnePlayersBulletReachEveryScreen()
        {
            using var run = new RunPair(27831);
            // Two players: enemies have 1 + 0.5 of their health (15) on both screens.
            Assert.All(RunPair.Look(run.Host, "enemy: BulletKin"), l => Assert.Contains(" health 22.5", l));
            Assert.All(RunPair.Look(run.Guest, "enemy: BulletKin"), l => Assert.Contains(" health 22.5", l));
            HoldTheHelixGun(run.Host);
            var target = IntoTheFirstFight(run);
            run.Host.Send("down Mouse0");
            // Keeps aiming at the nearest enemy until one burns on the guest's screen, stepping down
            // and up: the helix's weave passes by an enemy that stands still a step or two away.
            int step = 0;
            RunPair.LookUntil(run.Guest, "enemy:", l =>
            {
                if (l.Any(e => e.Contains(" effects fire"))) return true;
                run.Host.Send("up " + (step % 2 == 0 ? "W" : "S"));
                run.Host.Send("down " + (step++ % 2 == 0 ? "S" : "W"));
                var me = At(RunPair.Look(run.Host, "player:").First());
                var near = RunPair.Look(run.Host, "enemy:").Select(At).OrderBy(e => Math.Abs(e.x - me.x) + Math.Abs(e.y - me.y)).First();
                run.Host.Send(string.Format(CultureInfo.InvariantCulture, "aim {0} {1}", near.x + 0.5f, near.y + 0.5f));
                return false;
            }, 30);
            run.Host.Send("up Mouse0");
        }

        [Fact]
        public void APartnersChangedBulletsLookTheSameAndFollowTheirTurnsOnTheOtherScreen()
        {
            using var run = new RunPair(27881);
            // The guest's test loadout: homing bullets, irradiated lead (a tint and a picture of its
            // own), bouncy bullets and, at random, ghost bullets (piercing).
            run.Guest.Send("key I");
            run.Guest.WaitFor("Test loadout for player 2: Homing Bullets, Irradiated Lead, Bouncy Bullets, Ghost Bullets (random)");
            var enemy = IntoTheFirstFight(run);
            var me = At(RunPair.LookUntil(run.Guest, "player:", l => { var at = At(l.Single()); return Math.Abs(at.x - enemy.x) + Math.Abs(at.y - enemy.y) < 12; }, 10).Single());
            // The guest shoots along an axis 45 to 90 degrees off the enemy: its bullet turns toward
            // the enemy, and the copy on the host's screen turns with it only through the course
            // notices (a copy doesn't home, and bounces off a wall straight back along the axis).
            double toEnemy = Math.Atan2(enemy.y - me.y, enemy.x - me.x) * 180 / Math.PI;
            double axis = Math.Round(toEnemy / 90) * 90;
            axis += toEnemy >= axis ? 90 : -90;
            bool vertical = Math.Abs(Math.Sin(axis * Math.PI / 180)) > 0.5;
            run.Guest.Send(string.Format(CultureInfo.InvariantCulture, "aim {0} {1}", me.x + 20 * Math.Cos(axis * Math.PI / 180), me.y + 20 * Math.Sin(axis * Math.PI / 180)));
            // The copies show the tint, the picture, the bounces and the piercing too.
            RunPair.LookUntil(run.Host, "", l =>
            {
                var copies = l.Where(x => x.StartsWith("bullet: BasicBullet")).ToList();
                if (copies.Any(x => { var at = At(x); return Math.Abs(vertical ? at.x - me.x : at.y - me.y) > 1.5; })
                    && copies.Any(x => x.Contains(" picture 40 bounces ") && x.Contains(" pierces ")) && l.Any(x => x.StartsWith("tinted: BasicBullet Sprite at "))) return true;
                run.Guest.Send("key Mouse0");
                return false;
            }, 20);
            Assert.Contains("(tint 1, picture 1, colour 0, trails 0, bounces 1, piercing 1,", run.Host.Line("Copied bullets in the last minute: "));
        }
    }
}
