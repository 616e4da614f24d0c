using System;
using System.IO;
using System.Linq;
using Xunit;

namespace GungeonOnline.Tests
{
    /// <summary>The outside plug-ins' stand-ins (stubs/Mods), present in a game folder or not.</summary>
    public class ModTests
    {
        /// <summary>A game folder on the port, with Mods.dll in BepInEx/plugins when asked, and a saved Gungeon Go Vroom menu.</summary>
        private static string GameFolder(int port, bool mods, string goVroom = null)
        {
            string folder = Path.Combine(Path.GetTempPath(), "gungeon-online-" + Guid.NewGuid().ToString("N"));
            string config = Path.Combine(folder, "BepInEx", "config");
            Directory.CreateDirectory(Path.Combine(config, "Gunfig"));
            File.WriteAllText(Path.Combine(config, Plugin.Guid + ".cfg"), "[LAN]\nPort = " + port + "\nSearchAddress = 127.0.0.1\n");
            if (goVroom != null) File.WriteAllText(Path.Combine(config, "Gunfig", "Gungeon Go Vroom.cfg"), goVroom);
            if (mods)
            {
                Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "plugins"));
                File.Copy(Path.Combine(AppContext.BaseDirectory, "Mods.dll"), Path.Combine(folder, "BepInEx", "plugins", "Mods.dll"));
            }
            return folder;
        }

        private static HostRun Start(int port, bool host, bool mods, string character, string goVroom = null)
        {
            var run = new HostRun(port, GameFolder(port, mods, goVroom), "--gungeon-online-test", host ? "host" : "join", "--gungeon-online-name", host ? "Ana" : "Ben", "--gungeon-online-test-run", character);
            if (host) run.WaitFor("Hosting LAN game");
            return run;
        }

        [Fact]
        public void WithThePlugInsOnBothSidesTheGuestFollowsTheHostsSettingsLoopsTreesAndCharacters()
        {
            using var host = Start(28211, true, true, "Pilot", "Faster Doors = On\n");
            using var guest = Start(28211, false, true, "Ranger");
            // The host's settings of both menus reach the guest; Gungeon Go Vroom's are saved there.
            guest.WaitFor("Gungeon Go Vroom: changed 1 settings to match the host's (saved).");
            Assert.Contains("(redirect check OK). Host is on loop 0.", guest.Line("Using the host's Loop The Gungeon settings"));
            Assert.Contains("Faster Doors = On", File.ReadAllText(Path.Combine(guest.Folder, "BepInEx", "config", "Gunfig", "Gungeon Go Vroom.cfg")));
            // The guest's custom character is drawn as itself.
            host.WaitFor("Showing partner as custom character Ranger");
            int first = guest.WaitFor("Floor matches the host's", 60);
            // The jungle tree's fruit hangs in the same places on both floors.
            var fruit = RunPair.LookUntil(host, "breakable: Jungle Fruit", l => l.Count == 3, 10);
            Assert.Equal(fruit, RunPair.LookUntil(guest, "breakable: Jungle Fruit", l => l.Count == 3, 10));

            // A loop: the guest plays the time tube too and builds the host's new floor.
            host.Send("key J");
            guest.WaitFor("Host's loop 1 is starting: playing the time tube.");
            guest.WaitFor("Floor matches the host's", 60, first + 1);
            // The first fight gets its extra enemies at the same spots on both screens.
            host.Send("down D");
            host.Send("wait 2");
            host.Send("up D");
            string extra = host.Line("extra enemies in ");
            guest.WaitFor(extra.Substring(extra.IndexOf("extra enemies in ")), 20);

            // Leaving mid-run, the guest's stand-in body is the custom character too.
            guest.Send("key F8");
            guest.Send("wait 0.2");
            guest.Send("click Leave");
            RunPair.LookUntil(host, "player:", l => l.Any(p => p.StartsWith("player: Ranger(Clone)")), 10);

            // With nobody connected, the second loop's two extra enemies get spots of their own.
            host.Send("key J");
            host.WaitFor("Loop 2 begins.");
            host.Send("down D");
            string spots = host.Line("2 extra enemies in ");
            host.Send("up D");
            spots = spots.Substring(spots.IndexOf(" at ") + 4);
            int split = spots.IndexOf("), (") + 1;
            Assert.NotEqual(spots.Substring(0, split), spots.Substring(split + 2));
        }

        [Fact]
        public void AGuestWithoutThePlugInsIsToldAndSeesTheBaseCharacter()
        {
            using var host = Start(28221, true, true, "Ranger");
            using var guest = Start(28221, false, false, "Convict");
            guest.WaitFor("[on screen] The host uses Gungeon Go Vroom. Install it (same settings) or floors may not match.");
            guest.WaitFor("Showing partner as PlayerPilot (their custom character Ranger isn't installed here)", 40);
            guest.WaitFor("Floor matches the host's", 60);
            host.Send("key J");
            guest.WaitFor("The host is on loop 1 of Loop The Gungeon, which isn't installed here.", 20);
        }
    }
}
