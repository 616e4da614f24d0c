/*
 * Init patches up to five game methods, each only if found. The floor-building and data-applying
 * iterators share one side state, buildState. Each outermost MoveNext step swaps that state in and
 * saves it back afterwards, so the coroutine's numbers continue from step to step while code
 * between steps keeps the live state. Surface decorators, placeable containers and room placement
 * instead reseed from the run seed, their position or room index, and a per-floor call count. Each
 * patch restores the caller's state in a finalizer.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace GungeonOnline
{
    // If each player's computer laid the floor out from its own copy of the game's random numbers, the two
    // would come out different. So while a game is running between two or more players, the random numbers
    // the game would normally have used are set aside, and put back the moment the floor's own job is done.
    //
    // Surface decorations, placeable containers and each room's object placement get their own seed from
    // the run seed and where they are, so an extra roll somewhere else doesn't move everything after it.
    public static class GenerationSeed
    {
        private static NetSession session;
        /// <summary>
        /// True while the outermost build step's MoveNext last returned true, that is, while the
        /// floor build has more steps.
        /// </summary>
        private static bool building;
        /// <summary>
        /// Random state where the last outer build or apply step stopped.
        /// </summary>
        private static UnityEngine.Random.State buildState;
        /// <summary>
        /// Nesting count of patched steps; only a step entered at depth 0 swaps state, so a nested
        /// step keeps using the numbers of the step around it.
        /// </summary>
        private static int stepDepth;
        private static Dungeon containerFloor;
        /// <summary>
        /// The floors these counters belong to; a new floor clears the matching dictionary.
        /// </summary>
        private static Dungeon placementsFloor;

        /// <summary>
        /// Calls per packed position and salt key, so repeated calls at one spot get different
        /// seeds.
        /// </summary>
        private static readonly Dictionary<long, int> containerCalls = new Dictionary<long, int>();
        private static readonly Dictionary<RoomHandler, int> placements = new Dictionary<RoomHandler, int>();

        private struct Saved
        {
            public UnityEngine.Random.State State;
            /// <summary>
            /// Whether this step was outermost and must save and restore.
            /// </summary>
            public bool Outer;
        }

        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;

            var buildType = AccessTools.Inner(typeof(Dungeon), "<Regenerate>c__Iterator1");
            var buildStep = buildType != null ? AccessTools.Method(buildType, "MoveNext") : null;
            // Finalizers run even when a step throws, and returning the exception lets it
            // propagate unchanged.
            if (buildStep != null)
                harmony.Patch(buildStep, prefix: new HarmonyMethod(typeof(GenerationSeed), "BeforeBuildStep"), finalizer: new HarmonyMethod(typeof(GenerationSeed), "AfterBuildStep"));
            else
                Plugin.Log.LogWarning("GenerationSeed: floor building not found; decorations may differ between games.");

            var applyType = AccessTools.Inner(typeof(DungeonData), "<Apply>c__Iterator0");
            var applyStep = applyType != null ? AccessTools.Method(applyType, "MoveNext") : null;
            if (applyStep != null)
                harmony.Patch(applyStep, prefix: new HarmonyMethod(typeof(GenerationSeed), "BeforeApplyStep"), finalizer: new HarmonyMethod(typeof(GenerationSeed), "AfterApplyStep"));

            var decorate = AccessTools.Method(typeof(SurfaceDecorator), "Decorate");
            // Decorate shares the container finalizer, which only restores the saved state.
            if (decorate != null)
                harmony.Patch(decorate, prefix: new HarmonyMethod(typeof(GenerationSeed), "BeforeSurface"), finalizer: new HarmonyMethod(typeof(GenerationSeed), "AfterContainer"));

            var containerAwake = AccessTools.Method(typeof(DungeonPlaceableContainer), "Awake");
            if (containerAwake != null)
                harmony.Patch(containerAwake, prefix: new HarmonyMethod(typeof(GenerationSeed), "BeforeContainer"), finalizer: new HarmonyMethod(typeof(GenerationSeed), "AfterContainer"));

            var place = AccessTools.Method(typeof(RoomHandler), "PlaceObjectsFromLayer");
            if (place != null)
                harmony.Patch(place, prefix: new HarmonyMethod(typeof(GenerationSeed), "BeforePlace"), finalizer: new HarmonyMethod(typeof(GenerationSeed), "AfterPlace"));
        }

        private static bool Online { get { return session != null && session.Status == NetSession.State.Connected; } }

        private static void BeforeBuildStep(out Saved __state)
        {
            __state = default(Saved);
            __state.State = UnityEngine.Random.state;
            __state.Outer = stepDepth == 0;
            stepDepth++;
            // On the very first step building is false, so it runs on the live state and
            // AfterBuildStep captures where it ends.
            if (__state.Outer && Online && building) UnityEngine.Random.state = buildState;
        }

        private static Exception AfterBuildStep(Saved __state, bool __result, Exception __exception)
        {
            stepDepth = Math.Max(0, stepDepth - 1);
            if (__state.Outer && Online)
            {
                // The build's final step or an exception ends building, so the next floor's first
                // step starts from the live state again.
                building = __exception != null ? false : __result;
                buildState = UnityEngine.Random.state;
                UnityEngine.Random.state = __state.State;
            }
            return __exception;
        }

        private static void BeforeApplyStep(out Saved __state)
        {
            __state = default(Saved);
            __state.State = UnityEngine.Random.state;
            __state.Outer = stepDepth == 0;
            stepDepth++;
            if (__state.Outer && Online && building) UnityEngine.Random.state = buildState;
        }

        private static Exception AfterApplyStep(Saved __state, Exception __exception)
        {
            stepDepth = Math.Max(0, stepDepth - 1);
            if (__state.Outer && Online)
            {
                // Apply never starts or ends building; it only continues buildState while a build
                // is in progress.
                if (building) buildState = UnityEngine.Random.state;
                UnityEngine.Random.state = __state.State;
            }
            return __exception;
        }

        private static void BeforeSurface(SurfaceDecorator __instance, out UnityEngine.Random.State __state)
        {
            __state = UnityEngine.Random.state;
            if (Online && GameManager.HasInstance && __instance != null)
                SeedAt(__instance.transform.position, 9973);
        }

        private static void BeforeContainer(DungeonPlaceableContainer __instance, out UnityEngine.Random.State __state)
        {
            __state = UnityEngine.Random.state;
            if (Online && GameManager.HasInstance && __instance != null)
                SeedAt(__instance.transform.position, 6007);
        }

        private static void SeedAt(Vector3 p, int salt)
        {
            var floor = GameManager.Instance.Dungeon;
            if (floor != containerFloor)
            {
                containerFloor = floor;
                containerCalls.Clear();
            }
            // Quarter-unit grid: x = 2.3 gives 9.2, rounded to 9.
            int x = Mathf.RoundToInt(p.x * 4f);
            int y = Mathf.RoundToInt(p.y * 4f);
            // x goes in the high 32 bits, y in the low 32 (cast so a negative y doesn't fill the
            // high bits), and the salt at bit 48. This keeps decorators (9973) and containers
            // (6007) at one spot counted apart.
            long key = ((long)x << 32) ^ (uint)y ^ ((long)salt << 48);
            // The table is emptied past 20000 keys, so counts restart from zero.
            if (containerCalls.Count > 20000) containerCalls.Clear();
            int calls;
            containerCalls.TryGetValue(key, out calls);
            containerCalls[key] = calls + 1;
            // E.g. run seed 1000, salt 6007, x 9, y -2, first call: 6007000 + 664704837 - 38699326
            // = 632012511.
            UnityEngine.Random.InitState(GameManager.Instance.CurrentRunSeed * salt + x * 73856093 + y * 19349663 + calls * 83492791);
        }

        private static Exception AfterContainer(UnityEngine.Random.State __state, Exception __exception)
        {
            // The caller's state is only put back while still connected.
            if (Online) UnityEngine.Random.state = __state;
            return __exception;
        }

        private static void BeforePlace(RoomHandler __instance, out UnityEngine.Random.State __state)
        {
            __state = UnityEngine.Random.state;
            if (!Online || !GameManager.HasInstance || GameManager.Instance.Dungeon == null) return;

            var floor = GameManager.Instance.Dungeon;
            if (floor != placementsFloor)
            {
                placementsFloor = floor;
                placements.Clear();
            }
            // Rooms not in the floor's room list keep the live random state.
            int index = floor.data != null ? floor.data.rooms.IndexOf(__instance) : -1;
            if (index < 0) return;
            int count;
            placements.TryGetValue(__instance, out count);
            placements[__instance] = count + 1;
            // E.g. run seed 1000, room index 3, first call: 7919000 + 314187 + 0 + 17 = 8233204; a
            // second call for that room adds 31.
            UnityEngine.Random.InitState(GameManager.Instance.CurrentRunSeed * 7919 + index * 104729 + count * 31 + 17);
        }

        private static Exception AfterPlace(UnityEngine.Random.State __state, Exception __exception)
        {
            if (Online) UnityEngine.Random.state = __state;
            return __exception;
        }
    }
}
