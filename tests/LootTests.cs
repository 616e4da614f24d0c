/*
 * Drives the host program through HostRun and RunPair, one player or two on a LAN port, by sending
 * keys, clicks, aims and waits to standard input and checking its printed lines and `look` output.
 * The tests cover a dropped gun seen by both players, a shop ban for the shooter only, the save
 * slot switch being off in multiplayer, a purchase sold out on both screens, and a boss reward
 * shared with a partner who was hit. WalkTo and WalkToNearest move a player by holding movement
 * keys for a time worked out from the distance left, looking again after each hold.
 */
using System.Linq;
using Xunit;

namespace GungeonOnline.Tests
{
    public class LootTests
    {
        [Fact]
        public void ADroppedGunLiesOnBothScreensUntilOneTakesItAndOnlyTheShooterIsBannedFromTheShop()
        {
            using var run = new RunPair(28311);
            run.Host.Send("key G");
            run.Host.WaitFor("Test: got Beam Gun.");
            run.Host.Send("key V");
            run.Host.WaitFor("Dropped gun 15: partner gets a copy to grab.");
            // Exactly one Beam Gun pickup must show on the guest's screen before the guest tries
            // to take it.
            RunPair.LookUntil(run.Guest, "pickup: Beam Gun", l => l.Count == 1, 10);
            // E is pressed again after each look that doesn't show the gun in hand, because a
            // single press can be missed.
            RunPair.LookUntil(run.Guest, "player:", l => { bool got = l.Single().Contains("gun Beam Gun(Clone)"); if (!got) { run.Guest.Send("key E"); run.Guest.Send("wait 0.4"); } return got; }, 15);
            run.Host.WaitFor("Partner picked up a dropped gun: removing our copy.");
            // Once the guest has taken the gun, the host's copy must be gone, so the host sees
            // zero such pickups.
            RunPair.LookUntil(run.Host, "pickup: Beam Gun", l => l.Count == 0, 10);

            // Shooting beside the shop angers its keeper: the shooter is banned, the shop stays open.
            run.Host.Send("aim 9 2");
            run.Host.Send("down Mouse0");
            run.Host.WaitFor("We angered the shopkeeper (Hostile): banned from this shop (the partner can still buy).");
            run.Host.Send("up Mouse0");
            run.Guest.Send("wait 1");
            Assert.DoesNotContain("angered the shopkeeper", run.Guest.Output);
        }

        [Fact]
        public void TheSaveSlotSwitchReloadsTheTitleAndIsOffWhileInMultiplayer()
        {
            using var host = new HostRun(28321, null, "--gungeon-online-name", "Ana");
            host.WaitFor("loaded.");
            host.Send("wait 0.3");
            var title = host.Screen();
            Assert.Contains("label: Gungeon Online v" + Plugin.ModVersion, title);
            // The first click opens the slot list and the second picks a slot from it; the menu
            // then reloads under the new slot.
            host.Send("click SAVE SLOT SLOT_0");
            host.Send("wait 0.3");
            host.Send("click Slot SLOT_2");
            host.WaitFor("Switching to save slot SLOT_2 (reloading the main menu).");
            host.Send("wait 1");
            Assert.Contains("button: SAVE SLOT SLOT_2  ▼", host.Screen());

            // F8 opens the multiplayer window to host and closes it again, so the title menu can
            // be clicked while in multiplayer.
            host.Send("key F8");
            host.Send("click Host on LAN");
            host.WaitFor("Hosting LAN game");
            host.Send("key F8");
            host.Send("wait 0.5");
            host.Send("click SAVE SLOT SLOT_2");
            host.Send("wait 0.3");
            Assert.Contains("label: Leave multiplayer first", host.Screen());
        }

        /// <summary>Walks the player to a point with the movement keys, checking where it got to.</summary>
        /// <summary>Walks onto the nearest thing whose `look` line starts with the prefix (its middle under our middle).</summary>
        internal static void WalkToNearest(HostRun run, string prefix)
        {
            // Picks the closest match by the sum of x and y distances. Aiming 0.5 down and left
            // lines up the middles, so a thing at (10, 4) is walked to at (9.5, 3.5).
            var me = FightTests.At(RunPair.Look(run, "player:").First());
            var at = RunPair.Look(run, prefix).Select(FightTests.At).OrderBy(c => System.Math.Abs(c.x - me.x) + System.Math.Abs(c.y - me.y)).First();
            WalkTo(run, at.x - 0.5f, at.y - 0.5f);
        }

        /// <summary>
        /// Makes at most 10 moves, one key hold each, and returns once both axes are within 0.3. If
        /// the point isn't reached after 10 moves, it returns without failing.
        /// </summary>
        internal static void WalkTo(HostRun run, float x, float y)
        {
            for (int i = 0; i < 10; i++)
            {
                var me = FightTests.At(RunPair.Look(run, "player:").First());
                float dx = x - me.x, dy = y - me.y;
                if (System.Math.Abs(dx) < 0.3f && System.Math.Abs(dy) < 0.3f) return;
                // Along the corridors first, at their height when out of it, then up or down inside the room.
                bool across = System.Math.Abs(dx) >= 3f && System.Math.Abs(me.y - 6.5f) > 1f;
                if (across) dy = 6.5f - me.y;
                // Each hold lasts the distance divided by 7, so a dx of 3.5 holds D for 0.5
                // seconds. The invariant culture keeps a dot as the decimal point in the command.
                if (!across && System.Math.Abs(dx) >= 0.3f) { string k = dx > 0 ? "D" : "A"; run.Send("down " + k); run.Send(string.Format(System.Globalization.CultureInfo.InvariantCulture, "wait {0}", System.Math.Abs(dx) / 7f)); run.Send("up " + k); }
                else if (System.Math.Abs(dy) >= 0.3f) { string k = dy > 0 ? "W" : "S"; run.Send("down " + k); run.Send(string.Format(System.Globalization.CultureInfo.InvariantCulture, "wait {0}", System.Math.Abs(dy) / 7f)); run.Send("up " + k); }
                // The pause lets the player stop moving before the next look reads its position.
                run.Send("wait 0.3");
            }
        }

        [Fact]
        public void EnemyMoneyBuysFromTheShopAndTheItemIsSoldOutOnEveryScreen()
        {
            using var run = new RunPair(28331);
            FightTests.IntoTheFirstFight(run);
            run.Host.Send("down Mouse0");
            FightTests.ShootItOut(run.Host);
            run.Host.Send("up Mouse0");
            string rich = RunPair.LookUntil(run.Host, "player:", l => !l.Single().Contains(" money 0 "), 10).Single();
            // The 7 skips the text " money ", and the number runs up to the next space.
            int money = int.Parse(rich.Substring(rich.IndexOf(" money ") + 7).Split(' ')[0]);
            Assert.True(money >= 10, rich);
            string item = RunPair.Look(run.Host, "shop item: Shotgun").Single();
            var at = FightTests.At(item);
            WalkTo(run.Host, at.x - 1f, at.y - 1f);
            RunPair.LookUntil(run.Host, "shop item: Shotgun", l => { bool sold = l.Single().EndsWith(" sold out"); if (!sold) { run.Host.Send("key E"); run.Host.Send("wait 0.3"); } return sold; }, 15);
            // The Shotgun costs 10 here. The spaces on both sides stop 15 from matching 150.
            string left = " money " + (money - 10) + " ";
            RunPair.LookUntil(run.Host, "player:", l => l.Single().Contains("Shotgun(Clone)") && l.Single().Contains(left), 10);
            RunPair.LookUntil(run.Guest, "shop item: Shotgun", l => l.Single().EndsWith(" sold out"), 10);
            RunPair.LookUntil(run.Guest, "player:", l => l.Single().Contains(left), 10);
        }

        [Fact]
        public void ABossBeatenWithoutAHitGivesThePartnerWhoWasHitTheMasterRoundToo()
        {
            using var run = new RunPair(28341);
            FightTests.FightToTheBoss(run.Host, inside: false);
            // The guest was pulled to the host in the last fight. Both walk in side by side, the host a
            // step ahead, so neither is pulled onto the other: the host on the boss's side of the corridor,
            // where the boss shoots it, the guest on the other, out of that line. The host shoots (through
            // anything in the way), is hit, and shoots the boss down.
            var boss = FightTests.At(RunPair.Look(run.Host, "enemy: Gatling Boss").Single());
            var me = FightTests.At(RunPair.Look(run.Host, "player:").First());
            // A boss above the corridor's middle height of 6.5 puts the host on the upper side at
            // 7.9 and the guest on the lower side at 5.1.
            bool high = boss.y > 6.5f;
            WalkTo(run.Host, me.x, high ? 7.9f : 5.1f);
            WalkTo(run.Guest, me.x, high ? 5.1f : 7.9f);
            // Counting the lines first means the wait only matches a line printed after the walk
            // starts.
            int from = run.Guest.Count;
            run.Host.Send("down D");
            run.Guest.Send("wait 0.1");
            run.Guest.Send("down D");
            run.Guest.WaitFor("(boss): calling the others here.", 10, from);
            run.Guest.Send("up D");
            run.Host.Send("up D");
            // The health before shooting is kept so the next loop can tell when the host has been
            // hit.
            string line = RunPair.Look(run.Host, "player:").First();
            run.Host.Send(string.Format(System.Globalization.CultureInfo.InvariantCulture, "aim {0} {1}", boss.x + 0.5f, boss.y + 0.5f));
            run.Host.Send("down Mouse0");
            RunPair.LookUntil(run.Host, "player:", l => FightTests.Health(l.Single()) < FightTests.Health(line), 15);
            FightTests.ShootItOut(run.Host, sidestep: false);
            run.Host.WaitFor("Ben beat the boss without getting hit: we get the Master Round too.", 10);
            RunPair.LookUntil(run.Host, "player:", l => l.Single().Contains("items [Master Round"), 10);
        }
    }
}
