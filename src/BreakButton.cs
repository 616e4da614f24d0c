using HarmonyLib;

namespace GungeonOnline
{
    // The pause menu's exit-co-op button: with the link up it reads "TAKE A BREAK" and starts
    // the autopilot's break; with the link down it goes back to the base game's own label and
    // rules.
    public static class BreakButton
    {
        const string ExitCoopKey = "#EXIT_COOP";
        const string Label = "TAKE A BREAK";

        static NetSession session;
        static bool relabeled;

        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;
            harmony.PatchAll(typeof(BreakButton));
        }

        static bool Online { get { return session != null && session.Status == NetSession.State.Connected; } }

        static void Apply(PauseMenuController menu)
        {
            dfButton b = menu != null ? menu.ExitToMainMenuButton : null;
            if (b == null) return;
            // The button is treated as ours only while its text is exactly the localization key
            // (before relabelling) or our label (after). Any other text is left alone. A menu
            // made after a scene load starts with the key again, whatever the last one showed.
            bool ours = b.Text == Label || b.Text == ExitCoopKey;
            if (!ours) return;                                   // not a button we own, right now
            relabeled = b.Text == Label;

            if (Online && !relabeled)
            {
                relabeled = true;
                // Localization is turned off before the text is set, so the literal label shows
                // instead of being looked up as a key.
                b.IsLocalized = false;
                b.Text = Label;
                b.Enable();
                b.IsVisible = true;
            }
            else if (!Online && relabeled)
            {
                relabeled = false;
                b.Text = ExitCoopKey;
                b.IsLocalized = true;                            // the localization owns it from here
                if (GameManager.Instance.CurrentGameType == GameManager.GameType.SINGLE_PLAYER)
                    b.Disable();                                 // its own rule for that game type
            }
        }

        [HarmonyPatch(typeof(PauseMenuController), "Start")]
        [HarmonyPostfix]
        static void AfterStart(PauseMenuController __instance) { Apply(__instance); }

        [HarmonyPatch(typeof(PauseMenuController), "ToggleExitCoopButtonOnCoopChange")]
        [HarmonyPostfix]
        static void AfterCoopChange(PauseMenuController __instance)
        {
            // The base method may have just disabled the button. It is re-enabled while
            // relabelled, then Apply runs.
            if (relabeled && Online && __instance.ExitToMainMenuButton != null)
                __instance.ExitToMainMenuButton.Enable();
            Apply(__instance);
        }

        [HarmonyPatch(typeof(PauseMenuController), "OnVisibilityChanged")]
        [HarmonyPostfix]
        static void AfterVisibilityChanged(PauseMenuController __instance)
        {
            Apply(__instance);
            // Apply runs first, so a label applied just now is enabled too.
            if (relabeled && Online && __instance.ExitToMainMenuButton != null)
                __instance.ExitToMainMenuButton.Enable();
        }

        // Clicking "TAKE A BREAK": unpause first, then start the break. Only when WE flipped
        // the label - everything else goes through the base game's own exit flow.
        [HarmonyPatch(typeof(PauseMenuController), "DoExitToMainMenu")]
        [HarmonyPrefix]
        static bool BeforeExitClicked(PauseMenuController __instance)
        {
            // The click is taken over only while the button shows our label and the link is up.
            // Otherwise the base exit flow runs.
            if (!relabeled || !Online || __instance.ExitToMainMenuButton == null || __instance.ExitToMainMenuButton.Text != Label) return true;
            Plugin.Log.LogInfo("Pause menu: Take a Break.");
            // The game is unpaused first, so the autopilot starts in a running game.
            if (GameManager.HasInstance && GameManager.Instance.IsPaused) GameManager.Instance.Unpause();
            Autopilot.Start(false);
            return false;
        }
    }
}
