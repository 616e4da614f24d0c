using System;
using System.Collections.Generic;
using System.Linq;

namespace GungeonOnline.Tests
{
    /// <summary>A host and a guest on one port, each picking a character with the test-run flag, until both stand on the first floor.</summary>
    public sealed class RunPair : IDisposable
    {
        public readonly HostRun Host, Guest;

        public RunPair(int port, string hostCharacter = "Pilot", string guestCharacter = "Convict", string[] hostExtra = null, bool waitForFloor = true, string[] guestExtra = null)
        {
            Host = new HostRun(port, null, new[] { "--gungeon-online-test", "host", "--gungeon-online-name", "Ana", "--gungeon-online-test-run", hostCharacter }.Concat(hostExtra ?? new string[0]).ToArray());
            Host.WaitFor("Hosting LAN game");
            Guest = new HostRun(port, null, new[] { "--gungeon-online-test", "join", "--gungeon-online-name", "Ben", "--gungeon-online-test-run", guestCharacter }.Concat(guestExtra ?? new string[0]).ToArray());
            if (!waitForFloor) return;
            Guest.WaitFor("Floor matches the host's", 60);
        }

        /// <summary>The lines of a `look` that start with the prefix.</summary>
        public static List<string> Look(HostRun run, string prefix)
        {
            int from = run.Count;
            run.Send("look");
            int start = run.WaitFor("--- look ---", 10, from);
            int end = run.WaitFor("--- end look ---", 10, start);
            return run.Between(start, end).Where(l => l.StartsWith(prefix)).ToList();
        }

        /// <summary>Looks again until the lines that start with the prefix satisfy the test; fails after the time.</summary>
        public static List<string> LookUntil(HostRun run, string prefix, Func<List<string>, bool> test, int seconds = 30)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            List<string> lines;
            do
            {
                lines = Look(run, prefix);
                if (test(lines)) return lines;
                System.Threading.Thread.Sleep(200);
            } while (clock.Elapsed.TotalSeconds < seconds);
            throw new Xunit.Sdk.XunitException("Never saw the looked-for '" + prefix + "' lines. Last:\n" + string.Join("\n", lines) + "\nOutput:\n" + run.Output);
        }

        /// <summary>The host clicks one of its rules in the multiplayer window; the guest hears the new rules.</summary>
        public void HostToggles(string rule, string guestHears)
        {
            Host.Send("key F8");
            Host.Send("wait 0.3");
            Host.Send("click " + rule);
            Host.Send("wait 0.3");
            Host.Send("key F8");
            Guest.WaitFor(guestHears);
        }

        public void Dispose() { Guest.Dispose(); Host.Dispose(); }
    }
}
