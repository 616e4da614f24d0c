using System.Collections.Generic;
using HarmonyLib;
using InControl;
using UnityEngine;

namespace GungeonOnline
{
    // Plays the game by giving YOUR seat its input: a brain decides where to go and what to
    // shoot, and the usual control code does the moving.
    public static class Autopilot
    {
        /// <summary>
        /// Reads our own brain only; other seats' brains can be active while this reports false.
        /// </summary>
        public static bool Active { get { return Self.Active; } }

        // Explore mode, kept on our own brain.
        public static bool Explore { get { return Self.Explore; } set { Self.Explore = value; } }

        // Gun tour switch. Off by default.
        public static bool GunTour;

        public static void Init(NetSession netSession, Harmony harmony)
        {
            Brain.SetSession(netSession);
            harmony.PatchAll(typeof(Autopilot));   // the ActionSet hook below
        }

        public static void Start(bool keepOn)  { Self.Start(keepOn); }
        public static void Stop(string why)    { Self.Stop(why); }
        public static void Toggle()            { Self.Toggle(); }

        // Other seats get brains too, and all of them fill their inputs in the same
        // pre-update beat.
        public static void Add(Brain b)    { if (!brains.Contains(b)) brains.Add(b); }
        /// <summary>
        /// Our own brain is never removed, so the list always holds it and Take a Break always has
        /// a brain to start.
        /// </summary>
        public static void Remove(Brain b) { if (b != Self) brains.Remove(b); }

        public static void Update()
        {
            // "Take a Break" - only when no run is going.
            if (Plugin.TakeABreakKey != null && Input.GetKeyDown(Plugin.TakeABreakKey.Value) && !Self.Active) { Self.Start(false); return; }

            // Returns above on the Take a Break press, so no brain updates on that frame.
            for (int i = 0; i < brains.Count; i++) brains[i].Update();
        }

        // InControl samples the keyboard and pad into a PlayerActionSet, and PlayerController
        // reads that. A brain that fills the set takes over its update.
        [HarmonyPatch(typeof(PlayerActionSet), "Update", new System.Type[] { typeof(ulong), typeof(float) })]
        [HarmonyPrefix]
        static bool BeforeActionsUpdate(PlayerActionSet __instance, ulong updateTick, float deltaTime)
        {
            // Returning false skips InControl's own sampling for this set. The first brain that
            // claims the set wins and later brains are not asked about it. Self is first in the
            // list.
            for (int i = 0; i < brains.Count; i++) if (brains[i].FillActions(__instance, updateTick, deltaTime)) return false;
            return true;
        }

        public static readonly Brain Self = new Brain(0, "us");
        static readonly List<Brain> brains = new List<Brain> { Self };
    }
}
