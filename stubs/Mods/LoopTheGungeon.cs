// Stand-in for the Loop The Gungeon plug-in: a loop counter, the time tube that starts a loop,
// the loop's load back to the first floor, its difficulty settings (a Gunfig menu) and the extra
// enemies it adds to a room once looped.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using LoopTheGungeon.Core;
using LoopTheGungeon.Util;
using UnityEngine;

namespace LoopTheGungeon
{
    [BepInPlugin("stub.loopthegungeon", "Loop The Gungeon", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static int GlobalLoopOffset;
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            GunfigManager.Build();
            new Harmony("stub.loopthegungeon").PatchAll(typeof(SpawnCountScaler));
        }
    }

    public static class GunfigManager
    {
        public static Gunfiguration.Gunfig gunfig;

        internal static void Build()
        {
            gunfig = Gunfiguration.Gunfig.GetOrCreate("Loop The Gungeon");
            foreach (string name in new[] { "Health Per Loop", "Attack Speed Per Loop", "Move Speed Per Loop", "Bullet Speed Per Loop", "Shop Prices Per Loop", "Special Prices Per Loop" })
                gunfig.AddOption(name, "0.1");
            gunfig.AddOption("Extra Enemies Per Loop", "1");
        }

        private static float Number(string name) => float.Parse(gunfig.Value(name), CultureInfo.InvariantCulture);
        public static float GetHpPerLoop() => Number("Health Per Loop");
        public static float GetAtkSpeedPerLoop() => Number("Attack Speed Per Loop");
        public static float GetMoveSpeedPerLoop() => Number("Move Speed Per Loop");
        public static float GetProjSpeedPerLoop() => Number("Bullet Speed Per Loop");
        public static float GetShopPricingPerLoop() => Number("Shop Prices Per Loop");
        public static float GetSpecialPricingPerLoop() => Number("Special Prices Per Loop");
        public static int GetExtraEnemiesPerLoop() => (int)Number("Extra Enemies Per Loop");
    }
}

namespace LoopTheGungeon.Core
{
    public static class LoopManager
    {
        /// <summary>Counts the loop and, after the delay, loads it.</summary>
        public static void TriggerLoop(float delay)
        {
            Plugin.GlobalLoopOffset++;
            Plugin.Log.LogInfo("Loop " + Plugin.GlobalLoopOffset + " begins.");
            GameManager.Instance.StartCoroutine(After(delay));
        }

        private static IEnumerator After(float delay)
        {
            yield return new WaitForSeconds(delay);
            PerformLoopLoad();
        }

        /// <summary>Back to the first floor, keeping what the players carry.</summary>
        public static void PerformLoopLoad()
        {
            GameManager.Instance.SetNextLevelIndex(1);
            GameManager.Instance.DelayedLoadNextLevel(0.5f);
        }
    }
}

namespace LoopTheGungeon.Util
{
    public static class TimeTubeTransition
    {
        /// <summary>Plays the time tube for a second, then starts the loop.</summary>
        public static void StartLoopTimeTubeThenLoop(GameManager gm, float delay)
        {
            Plugin.Log.LogInfo("Time tube playing.");
            gm.StartCoroutine(Tube(delay));
        }

        private static IEnumerator Tube(float delay)
        {
            yield return new WaitForSeconds(1f);
            LoopManager.TriggerLoop(delay);
        }
    }

    /// <summary>Once looped, a room with enemies gets more when first entered, at spots picked by weight.</summary>
    public static class SpawnCountScaler
    {
        private static readonly HashSet<RoomHandler> filled = new HashSet<RoomHandler>();

        [HarmonyPatch(typeof(RoomHandler), "OnEntered")]
        [HarmonyPostfix]
        private static void AfterEntered(RoomHandler __instance)
        {
            int extra = GunfigManager.GetExtraEnemiesPerLoop() * Plugin.GlobalLoopOffset;
            if (extra <= 0 || !__instance.IsSealed || !filled.Add(__instance)) return;
            SpawnEnemiesWithVariety(__instance, extra);
        }

        public static void SpawnEnemiesWithVariety(RoomHandler room, int count)
        {
            List<AIActor> present = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear);
            if (present == null || present.Count == 0) return;
            var spots = room.Cells.Where(c => GameManager.Instance.Dungeon.data[c].type == CellType.FLOOR).ToList();
            var placed = new List<string>();
            for (int i = 0; i < count; i++)
            {
                IntVector2 spot = PickWeightedCandidate(spots, room.GetCenterCell());
                AIActor kind = EnemyDatabase.GetOrLoadByGuid(present[i % present.Count].EnemyGuid);
                var go = (GameObject)Object.Instantiate(kind.gameObject, new Vector3(spot.x + 0.5f, spot.y + 0.5f, 0f), Quaternion.identity);
                room.RegisterEnemy(go.GetComponent<AIActor>());
                placed.Add(spot.ToString());
            }
            Plugin.Log.LogInfo(count + " extra enemies in " + room.GetRoomName() + " at " + string.Join(", ", placed));
        }

        /// <summary>A floor cell, the farther from the centre the likelier.</summary>
        public static IntVector2 PickWeightedCandidate(List<IntVector2> cells, IntVector2 centre)
        {
            float total = cells.Sum(c => 1f + Vector2.Distance(c.ToVector2(), centre.ToVector2()));
            float roll = Random.value * total;
            foreach (IntVector2 c in cells)
            {
                roll -= 1f + Vector2.Distance(c.ToVector2(), centre.ToVector2());
                if (roll <= 0f) return c;
            }
            return cells[cells.Count - 1];
        }
    }
}
