// The host program: stands in for the game's executable with BepInEx in it. Boots the stand-in
// game at its title screen, adds the plug-in (and those in BepInEx/plugins) to BepInEx's manager object, runs frames at about
// 60 a second and reads commands from standard input (see README.md).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

public static class Program
{
    private static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
    private static readonly object output = new object();

    public static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Console.OutputEncoding = new UTF8Encoding(false);
        ManualLogSource unity = BepInEx.Logging.Logger.CreateLogSource("Unity");
        Engine.OnException = e => unity.LogError(e.ToString());

        World.Boot();
        // Other plug-ins lie in the game folder's BepInEx/plugins, as BepInEx finds them.
        var plugins = new List<Type> { typeof(GungeonOnline.Plugin) };
        if (System.IO.Directory.Exists(BepInEx.Paths.PluginPath))
            foreach (string dll in System.IO.Directory.GetFiles(BepInEx.Paths.PluginPath, "*.dll"))
                plugins.AddRange(System.Reflection.Assembly.LoadFrom(dll).GetTypes());
        Chainloader.Start(plugins);

        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) commands.Enqueue(line.Trim());
        }) { IsBackground = true };
        reader.Start();

        // About 60 frames a second, paced closely so that work done every other frame (such as
        // sending 30 states a second) really happens every other frame.
        const float frame = 0.017f;
        var clock = Stopwatch.StartNew();
        double next = 0, lastFrame = -frame;
        double waitUntil = 0;
        while (!Engine.QuitRequested)
        {
            while (clock.Elapsed.TotalSeconds >= waitUntil && commands.TryDequeue(out string command))
            {
                double wait = Run(command);
                if (wait > 0) waitUntil = clock.Elapsed.TotalSeconds + wait;
                if (Engine.QuitRequested) break;
            }
            if (Engine.QuitRequested) break;
            // A frame's time is the real time since the last one, as in Unity (at most a tenth of a second).
            double started = clock.Elapsed.TotalSeconds;
            Engine.RunFrame((float)Math.Min(0.1, Math.Max(0.001, started - lastFrame)));
            lastFrame = started;
            next += frame;
            double sleep = next - clock.Elapsed.TotalSeconds;
            if (sleep > 0.0015) Thread.Sleep(TimeSpan.FromSeconds(sleep - 0.0015));
            while (clock.Elapsed.TotalSeconds < next) Thread.Yield();
            if (sleep < -1) next = clock.Elapsed.TotalSeconds;
        }
        int n = Engine.Quit();
        Print("Host: quit (OnApplicationQuit run on " + n + " behaviours) after " + Time.frameCount + " frames in " + clock.Elapsed.TotalSeconds.ToString("F1") + " s.");
        return 0;
    }

    private static void Print(string text) { lock (output) { Console.Out.WriteLine(text); Console.Out.Flush(); } }

    private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    /// <summary>Runs one command; returns the seconds to wait before the next one.</summary>
    private static double Run(string command)
    {
        if (command.Length == 0) return 0;
        string[] parts = command.Split(new[] { ' ' }, 2);
        string rest = parts.Length > 1 ? parts[1].Trim() : "";
        try
        {
            switch (parts[0].ToLowerInvariant())
            {
                case "key": Input.Queue(Key(rest), 0); break;
                case "down": Input.Queue(Key(rest), 1); break;
                case "up": Input.Queue(Key(rest), 2); break;
                case "aim":
                    string[] xy = rest.Split(' ');
                    PlayerController.MouseAim = new Vector2(float.Parse(xy[0]), float.Parse(xy[1]));
                    break;
                case "click": GUI.QueueClick(rest); break;
                case "type":
                    string[] nt = rest.Split(new[] { ' ' }, 2);
                    GUI.QueueText(int.Parse(nt[0]), nt.Length > 1 ? nt[1] : "");
                    break;
                case "screen": Print("--- screen ---\n" + string.Join("\n", GUI.Shown) + "\n--- end screen ---"); break;
                case "look": Print("--- look ---\n" + Look.Describe() + "--- end look ---"); break;
                case "wait": return double.Parse(rest);
                case "quit": Engine.QuitRequested = true; break;
                default: Print("Host: unknown command '" + command + "'"); break;
            }
        }
        catch (Exception e) { Print("Host: bad command '" + command + "': " + e.Message); }
        return 0;
    }
}
