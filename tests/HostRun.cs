using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace GungeonOnline.Tests
{
    /// <summary>One host program, run in a game folder of its own, driven through standard input.</summary>
    public sealed class HostRun : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();
        public string Folder { get; }

        public HostRun(params string[] args) : this(0, null, args) { }

        /// <summary>Runs in the given game folder (a new one when null); a port sets LAN/Port, with LAN search kept on this machine.</summary>
        public HostRun(int port, string folder, params string[] args) : this(null, port, folder, args) { }

        /// <summary>With environment variables of its own (such as the Steam stand-in's user).</summary>
        public HostRun(Dictionary<string, string> env, int port, string folder, params string[] args)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "gungeon-online-" + Guid.NewGuid().ToString("N"));
            string config = Path.Combine(Folder, "BepInEx", "config");
            Directory.CreateDirectory(config);
            if (port > 0 && folder == null)
                File.WriteAllText(Path.Combine(config, Plugin.Guid + ".cfg"), "[LAN]\nPort = " + port + "\nSearchAddress = 127.0.0.1\n");
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            foreach (string a in args) info.ArgumentList.Add(a);
            if (env != null) foreach (var e in env) info.Environment[e.Key] = e.Value;
            process = new Process { StartInfo = info };
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add("stderr: " + e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public List<string> Lines { get { lock (lines) return lines.ToList(); } }
        public string Output => string.Join("\n", Lines);

        public void Send(string command) { process.StandardInput.WriteLine(command); process.StandardInput.Flush(); }

        /// <summary>Waits until a line contains the text; returns its index, or fails with the output so far.</summary>
        public int WaitFor(string text, int seconds = 30, int from = 0)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                lock (lines)
                {
                    for (int i = from; i < lines.Count; i++) if (lines[i].Contains(text)) return i;
                    from = Math.Max(from, lines.Count);
                }
                if (process.HasExited && clock.Elapsed.TotalSeconds > 1) break;
                Thread.Sleep(50);
            }
            throw new Xunit.Sdk.XunitException("Never saw '" + text + "'. Output:\n" + Output);
        }

        /// <summary>Presses the key until a line contains the text, for a press that can fall on a frame that doesn't count it; fails after the time.</summary>
        public void PressUntil(string key, string text, int seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!Output.Contains(text))
            {
                if (clock.Elapsed.TotalSeconds > seconds) throw new Xunit.Sdk.XunitException("Pressing " + key + " never brought '" + text + "'. Output:\n" + Output);
                Send("key " + key);
                Thread.Sleep(250);
            }
        }

        /// <summary>The lines between two indexes (both excluded).</summary>
        public List<string> Between(int start, int end) { lock (lines) return lines.GetRange(start + 1, end - start - 1); }

        public int Count { get { lock (lines) return lines.Count; } }

        /// <summary>The first line that contains the text, once it is there.</summary>
        public string Line(string text, int seconds = 30) { int i = WaitFor(text, seconds); lock (lines) return lines[i]; }

        /// <summary>Prints the GUI with `screen` and returns its lines.</summary>
        public List<string> Screen()
        {
            int from = Count;
            Send("screen");
            int start = WaitFor("--- screen ---", 10, from);
            int end = WaitFor("--- end screen ---", 10, start);
            return Between(start, end);
        }

        public bool Exited(int seconds) => process.WaitForExit(seconds * 1000);

        /// <summary>Stops the process dead, with no goodbye; the folder stays for a restart.</summary>
        public void Kill() { keepFolder = true; try { process.Kill(true); process.WaitForExit(5000); } catch (Exception) { } }

        /// <summary>Freezes or thaws the whole process (SIGSTOP / SIGCONT).</summary>
        public void Signal(string name) => Process.Start("kill", "-" + name + " " + process.Id).WaitForExit();

        private bool keepFolder;

        public void Dispose()
        {
            try { if (!process.HasExited) process.Kill(true); } catch (Exception) { }
            process.Dispose();
            if (!keepFolder) try { Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }
}
