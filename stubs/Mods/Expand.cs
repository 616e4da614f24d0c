// Stand-in for the Expand the Gungeon plug-in: a jungle tree in each floor's exit room, whose
// start-up hangs fruit around it with Unity's random numbers.
using System.Collections;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace ExpandTheGungeon
{
    [BepInPlugin("stub.expandthegungeon", "Expand the Gungeon", "1.0.0")]
    public class ExpandTheGungeon : BaseUnityPlugin
    {
        private void Awake() { new Harmony("stub.expandthegungeon").PatchAll(typeof(ExpandTheGungeon)); }

        [HarmonyPatch(typeof(RoomHandler), "PlaceObjectsFromLayer")]
        [HarmonyPostfix]
        private static void AfterPlaceObjects(RoomHandler __instance)
        {
            if (__instance.area.PrototypeRoomCategory != PrototypeDungeonRoom.RoomCategory.EXIT) return;
            var tree = new GameObject("Jungle Tree");
            tree.transform.position = __instance.GetCenterCell().ToCenterVector2() + new Vector2(-3f, 1f);
            tree.AddComponent<ExpandComponents.ExpandJungleTreeController>();
        }
    }
}

namespace ExpandTheGungeon.ExpandComponents
{
    public class ExpandJungleTreeController : MonoBehaviour
    {
        private IEnumerator Start()
        {
            // The room settles for a frame, then the fruit grows.
            yield return null;
            for (int i = 0; i < 3; i++)
            {
                var fruit = new GameObject("Jungle Fruit");
                fruit.transform.position = transform.position + new Vector3(Random.Range(-2f, 2f), Random.Range(-1f, 1f), 0f);
                fruit.AddComponent<SpeculativeRigidbody>();
                fruit.AddComponent<MinorBreakable>();
            }
        }
    }
}
