using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    // While the Multiplayer menu is open, and for a moment after it closes,
    // the game's own menu input for the first and second player, the title
    // screen's Update and GameManager.Unpause are skipped, so input meant for
    // the menu does not also reach the game's buttons underneath.
    public static class MenuGuard
    {
        private static float blockUntil;

        public static void Init(Harmony harmony)
        {
            harmony.PatchAll(typeof(MenuGuard));
        }

        private static bool Blocked
        {
            // Real time keeps the 0.3 s grace window running while the game is paused.
            get { return MultiplayerMenu.IsOpen || Time.realtimeSinceStartup < blockUntil; }
        }

        // Called when the Multiplayer menu closes: the key or button that closed
        // it must not also reach a vanilla button.
        public static void OnMenuClosed()
        {
            // The grace period outlasts the frame of the press that closed the menu, so that press
            // is not also read as a menu or unpause input.
            blockUntil = Time.realtimeSinceStartup + 0.3f;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InControlInputAdapter), "ProcessPrimaryPlayerInput")]
        private static bool BeforePrimaryMenuInput()
        {
            return !Blocked;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InControlInputAdapter), "ProcessSecondaryPlayerInput")]
        private static bool BeforeSecondaryMenuInput()
        {
            return !Blocked;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MainMenuFoyerController), "Update")]
        private static bool BeforeTitleUpdate()
        {
            return !Blocked;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameManager), "Unpause")]
        private static bool BeforeUnpause()
        {
            // Blocked as well, so the button that closes the menu does not also resume a paused
            // run.
            return !Blocked;
        }
    }
}
