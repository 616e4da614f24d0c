// Stand-in for the Gunfiguration plug-in: each mod's settings menu (a Gunfig), its options kept
// as text and saved to BepInEx/config/Gunfig/<mod>.cfg, read back when the menu is made.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;

namespace Gunfiguration
{
    [BepInPlugin("stub.gunfiguration", "Gunfiguration", "1.0.0")]
    public class GunfigPlugin : BaseUnityPlugin { }

    public class Gunfig
    {
        private static readonly List<Gunfig> _ActiveConfigs = new List<Gunfig>();
        private readonly Dictionary<string, string> _options = new Dictionary<string, string>();
        private Gunfig _parentGunfig;
        private string _cleanModName;

        private static string FileOf(string mod) => Path.Combine(Paths.ConfigPath, "Gunfig", mod + ".cfg");

        /// <summary>The mod's menu, with the values saved last time.</summary>
        public static Gunfig GetOrCreate(string modName)
        {
            Gunfig g = _ActiveConfigs.FirstOrDefault(c => c._cleanModName == modName);
            if (g != null) return g;
            g = new Gunfig { _cleanModName = modName };
            if (File.Exists(FileOf(modName)))
                foreach (string line in File.ReadAllLines(FileOf(modName)))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) g._options[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            _ActiveConfigs.Add(g);
            return g;
        }

        /// <summary>An option with its value when nothing is saved for it.</summary>
        public void AddOption(string key, string defaultValue) { if (!_options.ContainsKey(key)) _options[key] = defaultValue; }

        public string Value(string key) => _options.TryGetValue(key, out string v) ? v : null;

        public void Set(string key, string value) { _options[key] = value; }

        public static void SaveActiveConfigsToDisk()
        {
            foreach (Gunfig g in _ActiveConfigs)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FileOf(g._cleanModName)));
                File.WriteAllLines(FileOf(g._cleanModName), g._options.Select(kv => kv.Key + " = " + kv.Value));
            }
        }
    }
}

namespace GGV
{
    /// <summary>Stand-in for Gungeon Go Vroom: only its settings menu, which the host's game shares.</summary>
    [BepInPlugin("stub.ggv", "Gungeon Go Vroom", "1.0.0")]
    public class ConfigMenu : BaseUnityPlugin
    {
        internal static Gunfiguration.Gunfig _Gunfig;

        private void Awake()
        {
            _Gunfig = Gunfiguration.Gunfig.GetOrCreate("Gungeon Go Vroom");
            _Gunfig.AddOption("Faster Doors", "Off");
            _Gunfig.AddOption("Faster Elevators", "Off");
        }
    }
}
