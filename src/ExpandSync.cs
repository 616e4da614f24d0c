using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    // Makes the Expand the Gungeon mod's jungle elevator room generate the same on every player's computer.
    //
    // While a game is running, every step of the jungle tree's start-up runs with Unity's random numbers set
    // from the run seed and where the tree stands, and the numbers from before are put back afterwards.
    public static class ExpandSync
    {
        static NetSession session;
        static Harmony harmony;
        static bool setUp;
        static int tries;

        public static void Init(NetSession netSession, Harmony h) { session = netSession; harmony = h; }

        // Called every frame; looks for the Expand mod once every sixty calls, and gives up after six hundred.
        public static void Update()
        {
            // After six hundred calls without finding the type the search stops for good; once
            // patched, setUp keeps it from patching twice.
            if (setUp || tries > 600) return;
            tries++;
            // Only calls 1, 61, 121 and so on do the reflection lookup, so the search costs one
            // type lookup per sixty frames.
            if (tries % 60 != 1) return;

            var treeType = AccessTools.TypeByName("ExpandTheGungeon.ExpandComponents.ExpandJungleTreeController");
            if (treeType == null) return;
            setUp = true;

            foreach (var nested in treeType.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
            {
                // Every nested type whose name starts with "<Start>" gets patched, so each step of
                // the tree's start-up runs seeded.
                if (!nested.Name.StartsWith("<Start>")) continue;
                var step = AccessTools.Method(nested, "MoveNext");
                if (step == null) continue;
                try
                {
                    harmony.Patch(step, prefix: new HarmonyMethod(typeof(ExpandSync), "BeforeStep"), postfix: new HarmonyMethod(typeof(ExpandSync), "AfterStep"));
                    Plugin.Log.LogInfo("Expand the Gungeon found: its jungle elevator room now matches between players.");
                }
                catch (Exception e) { Plugin.Log.LogWarning("Couldn't patch Expand the Gungeon's jungle tree: " + e.Message); }
            }
        }

        static bool Online { get { return session != null && session.Status == NetSession.State.Connected; } }

        static void BeforeStep(object __instance, out object __state)
        {
            __state = null;
            // With no run seed, or when offline, __state stays null and AfterStep leaves Unity's
            // random numbers alone.
            if (!Online || !GameManager.HasInstance || GameManager.Instance.CurrentRunSeed == 0) return;

            int seed = GameManager.Instance.CurrentRunSeed;
            var tree = Traverse.Create(__instance).Field("<>4__this").GetValue() as Component;
            // The tree's rounded position is mixed in so two trees on the same run get different
            // numbers; a seed of 5 with the tree at (3, 2) gives 5*31 + 3*7919 + 2 = 23914.
            if (tree != null) { var p = tree.transform.position; seed = seed * 31 + Mathf.RoundToInt(p.x) * 7919 + Mathf.RoundToInt(p.y); }
            __state = UnityEngine.Random.state;
            UnityEngine.Random.InitState(seed);
        }

        static void AfterStep(object __state)
        {
            // Puts back the numbers from before the step, so the game's own rolls carry on as if
            // the step had never drawn any.
            if (__state != null) UnityEngine.Random.state = (UnityEngine.Random.State)__state;
        }
    }
}
