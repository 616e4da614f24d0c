// Stand-in for the Custom Characters plug-in: one custom character, "Ranger" (the Pilot's body with
// its own animation library), stored by name, with its own card in the Breach.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CustomCharacters
{
    public class CustomCharacterData
    {
        public string name;
        public string nameInternal;
    }

    /// <summary>Marks a player body as a custom character.</summary>
    public class CustomCharacter : MonoBehaviour
    {
        public CustomCharacterData data;
    }

    public class Pair<TFirst, TSecond>
    {
        public TFirst First;
        public TSecond Second;
    }

    [BepInPlugin("stub.customcharacters", "Custom Characters", "1.0.0")]
    public class CharacterBuilder : BaseUnityPlugin
    {
        public static Dictionary<string, Pair<CustomCharacterData, GameObject>> storedCharacters = new Dictionary<string, Pair<CustomCharacterData, GameObject>>();
        private const string Path = "CustomCharacters/Ranger";

        private void Awake()
        {
            var basePrefab = (GameObject)BraveResources.Load(CharacterSelectController.GetCharacterPathFromIdentity(PlayableCharacters.Pilot));
            var data = new CustomCharacterData { name = "Ranger", nameInternal = "Ranger" };
            // Made as a prefab: a body to copy, not one in the world.
            Engine.MakingPrefabs++;
            GameObject prefab;
            try
            {
                prefab = (GameObject)Object.Instantiate(basePrefab);
                prefab.name = "Ranger";
                prefab.AddComponent<CustomCharacter>().data = data;
                tk2dSpriteAnimator animator = prefab.GetComponentInChildren<tk2dSpriteAnimator>(true);
                var library = (GameObject)Object.Instantiate(animator.Library.gameObject);
                animator.Library = library.GetComponent<tk2dSpriteAnimation>();
                animator.Library.name = "RangerAnimation";
            }
            finally { Engine.MakingPrefabs--; }
            storedCharacters["Ranger"] = new Pair<CustomCharacterData, GameObject> { First = data, Second = prefab };
            new Harmony("stub.customcharacters").PatchAll(typeof(CharacterBuilder));
        }

        [HarmonyPatch(typeof(BraveResources), "Load")]
        [HarmonyPrefix]
        private static bool BeforeLoad(string path, ref Object __result)
        {
            if (path != Path) return true;
            __result = storedCharacters["Ranger"].Second;
            return false;
        }

        // The Breach gets a card for each custom character.
        [HarmonyPatch(typeof(Foyer), "SetUpCharacterCallbacks")]
        [HarmonyPrefix]
        private static void BeforeBreachSetUp()
        {
            var card = new GameObject("FoyerCharacter_Ranger");
            card.transform.position = new Vector3(23f, 12f, 0f);
            card.AddComponent<FoyerCharacterSelectFlag>().CharacterPrefabPath = Path;
        }
    }
}
