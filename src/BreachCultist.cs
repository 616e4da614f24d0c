using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace GungeonOnline
{
    // Online, the hub's co-op character card (the Cultist) becomes a card like any other:
    // it is switched on without the local co-op machinery, gets an overhead panel, and
    // talking to him picks him as our own character.
    public static class BreachCultist
    {
        static readonly MethodInfo toggleSelf = AccessTools.Method(typeof(FoyerCharacterSelectFlag), "ToggleSelf");
        static readonly FieldInfo activeField = AccessTools.Field(typeof(FoyerCharacterSelectFlag), "m_active");
        static readonly HashSet<CharacterSelectIdleDoer> standIns = new HashSet<CharacterSelectIdleDoer>();
        static readonly FieldInfo extantCardField = AccessTools.Field(typeof(FoyerCharacterSelectFlag), "m_extantOverheadUIElement");

        static NetSession session;
        static FoyerCharacterSelectFlag cultistFlag;   // the card that borrowed another card's overhead panel
        static bool addingStandIn;

        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;
            harmony.PatchAll(typeof(BreachCultist));
        }

        /// <summary>
        /// Counts as online whenever a link exists, whatever its status.
        /// </summary>
        static bool Online { get { return session != null && session.Link != null; } }

        // The co-op card is switched on by us and skips its own update.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(FoyerCharacterSelectFlag), "Update")]
        static bool BeforeFlagUpdate(FoyerCharacterSelectFlag __instance)
        {
            // For the co-op card online, its own Update never runs. It is switched on once through
            // ToggleSelf(true) if m_active is false.
            if (!Online || !__instance.IsCoopCharacter) return true;
            if (!(bool)activeField.GetValue(__instance)) toggleSelf.Invoke(__instance, new object[] { true });   // ours, no coop machinery
            return false;
        }

        // Before the hub wires up its character cards, turn the co-op card into a plain one.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Foyer), "SetUpCharacterCallbacks")]
        static void BeforeCharacterSetup()
        {
            if (!Online) return;
            foreach (FoyerCharacterSelectFlag flag in Object.FindObjectsOfType<FoyerCharacterSelectFlag>())
            {
                if (flag == null || !flag.IsCoopCharacter) continue;
                // Once this is cleared, BeforeFlagUpdate no longer matches this card and its own
                // Update runs again.
                flag.IsCoopCharacter = false;
                if (string.IsNullOrEmpty(flag.CharacterPrefabPath))
                    flag.CharacterPrefabPath = CharacterSelectController.GetCharacterPathFromIdentity(PlayableCharacters.CoopCultist);   // the Cultist's own prefab
                if (!(bool)activeField.GetValue(flag)) toggleSelf.Invoke(flag, new object[] { true });   // ours, no coop machinery
                // A disabled idle doer, kept from running, so the card counts as having one.
                if (flag.GetComponent<CharacterSelectIdleDoer>() == null)
                {
                    // Unity runs OnEnable inside AddComponent, before the new component is in
                    // standIns. This flag is what blocks that first OnEnable.
                    addingStandIn = true;
                    // The component is recorded before it is disabled, so BeforeIdleUpdate also
                    // blocks its Update from then on.
                    try { var idle = flag.gameObject.AddComponent<CharacterSelectIdleDoer>(); standIns.Add(idle); idle.enabled = false; }
                    finally { addingStandIn = false; }
                }
                // An overhead panel: the Cultist's own if there is one, else another card's.
                if (flag.OverheadElement == null)
                {
                    // FindObjectsOfTypeAll also returns inactive objects, so a panel that isn't
                    // live in the scene can still be found.
                    foreach (var p in Resources.FindObjectsOfTypeAll<FoyerInfoPanelController>())
                        if (p != null && p.name == "CHR_CultistPanel") { flag.OverheadElement = p.gameObject; break; }
                }
                if (flag.OverheadElement == null)
                {
                    foreach (FoyerCharacterSelectFlag other in Object.FindObjectsOfType<FoyerCharacterSelectFlag>())
                        if (other != null && other != flag && other.OverheadElement != null) { flag.OverheadElement = other.OverheadElement; cultistFlag = flag; break; }
                }
                Plugin.Log.LogInfo("Online: the Cultist (" + flag.CharacterPrefabPath + ") can be picked as a character. overhead "
                    + (flag.OverheadElement != null) + ", sprite " + (flag.sprite != null)
                    + ", talkDoer " + (flag.talkDoer != null) + ", object " + flag.name);
            }
        }

        [HarmonyPatch(typeof(CharacterSelectIdleDoer), "OnEnable")]
        [HarmonyPrefix]
        static bool BeforeIdleEnable(CharacterSelectIdleDoer __instance) { return !addingStandIn && !standIns.Contains(__instance); }

        [HarmonyPatch(typeof(CharacterSelectIdleDoer), "Update")]
        [HarmonyPrefix]
        static bool BeforeIdleUpdate(CharacterSelectIdleDoer __instance) { return !standIns.Contains(__instance); }

        // A borrowed panel shows the other character's text: name it the Cultist and hide
        // the rest.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(FoyerCharacterSelectFlag), "CreateOverheadElement")]
        static void AfterCreateCard(FoyerCharacterSelectFlag __instance)
        {
            if (__instance != cultistFlag || cultistFlag == null) return;
            dfControl card = extantCardField.GetValue(__instance) as dfControl;
            if (card == null) return;
            bool named = false;
            // Inactive children are included. The first label in hierarchy order gets the name and
            // every other label is hidden.
            foreach (dfLabel label in card.GetComponentsInChildren<dfLabel>(true))
            {
                if (!named) { label.Text = "The Cultist"; named = true; }
                else label.IsVisible = false;
            }
            foreach (dfSprite s in card.GetComponentsInChildren<dfSprite>(true))
                s.IsVisible = false;
        }

        // Talking to the Cultist is picking him: run the character change from his FSM's
        // state, as if the base game's flow had picked him.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TalkDoerLite), "Interact")]
        static bool BeforeTalkToCultist(TalkDoerLite __instance)
        {
            // Matched by object name, and only in the foyer. Everything else takes the normal
            // interaction.
            if (!Online || __instance == null || !__instance.name.Contains("FoyerCharacter_Cultist")
                || !GameManager.HasInstance || !GameManager.Instance.IsFoyer) return true;
            FoyerCharacterSelectFlag flag = __instance.GetComponent<FoyerCharacterSelectFlag>();
            string prefab = flag != null && !string.IsNullOrEmpty(flag.CharacterPrefabPath)
                ? flag.CharacterPrefabPath : CharacterSelectController.GetCharacterPathFromIdentity(PlayableCharacters.CoopCultist);

            // Already him: nothing to pick.
            PlayerController cur = GameManager.Instance.PrimaryPlayer;
            // Returning false swallows the interaction, so no conversation opens.
            if (cur != null && cur.characterIdentity == PlayableCharacters.CoopCultist) return false;

            PlayMakerFSM fsm = __instance.GetComponent<PlayMakerFSM>();
            // The active state is used, falling back to the FSM's first state when none is active.
            FsmState state = fsm != null && fsm.Fsm != null ? fsm.Fsm.ActiveState ?? (fsm.Fsm.States.Length > 0 ? fsm.Fsm.States[0] : null) : null;
            if (state == null) return true;     // can't run our pick - let the real flow happen
            Plugin.Log.LogInfo("Online: talking to the Cultist picks him as our character.");
            // The pick action is built outside the FSM, bound to that state, and entered directly.
            ChangeToNewCharacter pick = new ChangeToNewCharacter();
            pick.PlayerPrefabPath = prefab;
            pick.Init(state);
            pick.OnEnter();
            return false;
        }

        // The conversation's end can start the base game's coop machinery; online we pick
        // the character instead.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ChangeCoopMode), "OnEnter")]
        static bool BeforeChangeCoopMode(ChangeCoopMode __instance)
        {
            if (!Online) return true;
            // Online, a co-op validity test always sends IfCoopValidEvent.
            if (__instance.IsTestCoopValid)
            {
                __instance.Fsm.Event(__instance.IfCoopValidEvent);
                __instance.Finish();
                return false;
            }
            if (__instance.TargetCoopMode && !string.IsNullOrEmpty(__instance.PlayerPrefabPath))
            {
                Plugin.Log.LogInfo("Online: picking the Cultist as our character instead of starting local co-op.");
                ChangeToNewCharacter pick = new ChangeToNewCharacter();
                pick.PlayerPrefabPath = __instance.PlayerPrefabPath;
                pick.Init(__instance.State);
                pick.OnEnter();
                return false;
            }
            // Any other co-op change does nothing online. Finish lets the FSM move on.
            __instance.Finish();
            return false;
        }
    }
}
