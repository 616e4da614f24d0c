/*
 * Starts one game with the plugin and checks its first-run state. It must load with no error or
 * warning before the loaded line, write default settings to its config file, and show its
 * multiplayer window with the name field and the LAN buttons. It must also shut down cleanly on
 * quit.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GungeonOnline.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsWithAllPatchesShowsItsWindowAndQuits()
        {
            // No port is given, so the config must hold the default of 27460.
            using var host = new HostRun("--gungeon-online-name", "Ana");
            int loaded = host.WaitFor("loaded. Press F8 in game to open the multiplayer window.");
            // Only the lines before the loaded line are checked, so later log output can't fail
            // this.
            Assert.DoesNotContain(host.Lines.Take(loaded), l => l.Contains("Exception") || l.Contains("[Error") || l.Contains("[Warning"));

            string cfg = File.ReadAllText(Path.Combine(host.Folder, "BepInEx", "config", Plugin.Guid + ".cfg"));
            Assert.Contains("Port = 27460", cfg);
            Assert.Contains("ToggleWindowKey = F8", cfg);

            host.Send("key F8");
            host.Send("wait 0.3");
            var screen = host.Screen();
            Assert.Contains("window: " + Plugin.Name + " " + Plugin.ModVersion, screen);
            Assert.Contains("field 1: Ana", screen);
            Assert.Contains(screen, l => l.StartsWith("toggle: ") && l.Contains("Take a Break"));
            Assert.Contains("button: Host on LAN (port 27460)", screen);
            Assert.Contains("button: Join", screen);
            Assert.Contains("button: Find LAN games", screen);

            host.Send("quit");
            host.WaitFor("Host: quit (OnApplicationQuit run on 1 behaviours)");
            // Gives the process up to 10 s to exit after quitting.
            Assert.True(host.Exited(10));
        }
    }
}
