using System;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    // Watches for a game-wide freeze: when the game stops drawing frames for a while, the watch notices and
    // writes it down, together with what the game looked like just before.
    //
    // The watch runs apart from the game's own loop, so it can tell the difference between the loop being
    // busy (frames still happening) and the game having stopped. The loop's start and end are marked too,
    // so a freeze inside one of the mod's own steps names it.
    public static class FreezeWatch
    {
        private const float FrozenAfter = 10f;
        /// <summary>
        /// Written by the game thread and read by the watcher thread, so they are volatile.
        /// </summary>
        private static volatile int frame;
        private static volatile string step = "starting";
        private static volatile string lastDone = "";
        private static volatile string scene = "";

        // The description of the game is refreshed twice a second.
        private static float nextSceneAt;
        private static Thread watcher;

        public static void Start()
        {
            watcher = new Thread(Watch);
            watcher.IsBackground = true;
            watcher.Name = "GungeonOnline FreezeWatch";
            watcher.Start();
        }

        public static void FrameStart()
        {
            // The watcher treats an unchanged count as a frame not drawn.
            frame++;
            step = "Gungeon Online's per-frame update";
            if (Time.realtimeSinceStartup >= nextSceneAt)
            {
                nextSceneAt = Time.realtimeSinceStartup + 0.5f;
                // Describing is done on the game thread because it reads Unity objects; the
                // watcher only reads the finished string.
                try { scene = Describe(); } catch (Exception e) { scene = "(couldn't describe: " + e.Message + ")"; }
            }
        }

        /// <summary>
        /// An empty step means the freeze happened outside the mod's per-frame update.
        /// </summary>
        public static void FrameEnd() { step = ""; }

        public static void Done(string part) { lastDone = part; }

        private static string Describe()
        {
            if (!GameManager.HasInstance) return "no game yet";
            var g = GameManager.Instance;
            string s = (g.IsFoyer ? "Breach" : "run") + (g.IsLoadingLevel ? ", loading" : "") + (g.IsPaused ? ", paused" : "") + ", " + g.CurrentGameType;
            foreach (var p in g.AllPlayers)
                if (p != null)
                    s += " | " + (p == StandIn.Player ? "bot " : "") + p.name.Replace("(Clone)", "") + " at " + p.CenterPosition + " room " + (p.CurrentRoom != null ? p.CurrentRoom.GetRoomName() : "none") + (p.IsFalling ? " FALLING" : "") + (p.IsGhost ? " ghost" : "") + (p.healthHaver != null && p.healthHaver.IsDead ? " dead" : "") + " input " + p.CurrentInputState;
            return s;
        }

        private static void Watch()
        {
            int last = -1;
            DateTime since = DateTime.Now;
            bool said = false;
            while (true)
            {
                // Checks once a second, so a freeze is reported between ten and about eleven
                // seconds in.
                Thread.Sleep(1000);
                var n = frame;
                if (n != last)
                {
                    // A freeze is only reported once until frames resume, when its length is
                    // written.
                    if (said) SessionLog.Write("[FreezeWatch] The game is running again (it was stuck for " + (int)(DateTime.Now - since).TotalSeconds + " s).");
                    last = n; since = DateTime.Now; said = false;
                    continue;
                }
                if (said) continue;
                if ((DateTime.Now - since).TotalSeconds < FrozenAfter) continue;
                // Nothing is reported until at least one check has recorded a frame count.
                if (last < 0) continue;
                said = true;
                var where = step.Length > 0 ? "inside " + step + " (after " + lastDone + ")" : "outside Gungeon Online's update (the game or another mod was busy; our patches may still be involved)";
                SessionLog.Write("[FreezeWatch] THE GAME HAS NOT DRAWN A FRAME FOR " + (int)FrozenAfter + " s. It froze " + where + ".");
                SessionLog.Write("[FreezeWatch] Just before: " + scene);
            }
        }
    }
}
