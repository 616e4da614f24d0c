using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    // A Multiplayer button on the pause menu (below OPTIONS) and on the title
    // screen (below CONTROLS). Its controller navigation is linked in when it is
    // added, and kept in step with where the buttons are while it is shown.
    public static class MenuButtons
    {
        private const string Label = "MULTIPLAYER";
        private static readonly HashSet<dfButton> added = new HashSet<dfButton>();
        // Each added button's original "down" neighbour, kept as a fallback for
        // when no button is found below it by position.
        private static readonly Dictionary<dfButton, dfControl> originalDown =
            new Dictionary<dfButton, dfControl>();
        private static float nextRelinkAt;

        public static void Init(Harmony harmony)
        {
            harmony.PatchAll(typeof(MenuButtons));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PauseMenuController), "Start")]
        private static void AfterPauseMenuStart(PauseMenuController __instance)
        {
            AddBelow(__instance.OptionsButton, "pause menu");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MainMenuFoyerController), "InitializeMainMenu")]
        private static void AfterMainMenuInit(MainMenuFoyerController __instance)
        {
            dfButton button = AddBelow(__instance.ControlsButton, "title screen");
            // The new button takes the Xbox Live slot when that one is empty or hidden.
            if (button != null)
            {
                if (__instance.XboxLiveButton == null || !__instance.XboxLiveButton.IsVisible)
                {
                    __instance.XboxLiveButton = button;
                }
            }
        }

        // Add a copy of "anchor" (the vanilla button in the same menu) labelled
        // MULTIPLAYER. The copy takes the anchor's position; the anchor and the
        // buttons above it move up by one row to make room.
        private static dfButton AddBelow(dfButton anchor, string where)
        {
            if (anchor == null || anchor.Parent == null)
            {
                Plugin.Log.LogWarning("No anchor button for the Multiplayer button on the " + where + ".");
                return null;
            }

            // Only one Multiplayer button per parent: the title menu can be initialized again, and
            // a second copy would shift the rows up twice and relink the navigation a second time.
            foreach (dfButton previous in added)
            {
                if (previous != null && previous.Parent == anchor.Parent)
                {
                    return previous;
                }
            }

            // The copy keeps the anchor's size, font and style, so only the label, the state and
            // the position have to be set.
            GameObject go = Object.Instantiate(anchor.gameObject, anchor.transform.parent);
            go.name = "GungeonOnline Multiplayer Button";

            // Keep only the control itself and its navigation links; the game's
            // other components on the copy are removed.
            foreach (MonoBehaviour mono in go.GetComponents<MonoBehaviour>())
            {
                if (!(mono is dfControl) && !(mono is UIKeyControls))
                {
                    // A behaviour left on the copy could act on it as if it were the anchor, so
                    // everything except the control and its navigation goes.
                    Object.Destroy(mono);
                }
            }

            dfButton button = go.GetComponent<dfButton>();
            // Localization is off so the game does not replace the fixed label with a looked-up
            // string.
            button.IsLocalized = false;
            button.Text = Label;
            // The anchor may be hidden or disabled when it is copied, and the copy would inherit
            // that state.
            button.IsVisible = true;
            button.IsEnabled = true;

            Vector3 anchorPosition = anchor.RelativePosition;
            float spacing = RowSpacing(anchor);

            // The buttons at or above the anchor's row move up by one row.
            foreach (dfControl sibling in anchor.Parent.Controls)
            {
                // The 0.5 tolerance catches a sibling on the anchor's own row despite float drift.
                // The new button itself is skipped, because it was cloned at the anchor's y.
                if (sibling is dfButton && sibling != button && sibling.RelativePosition.y <= anchorPosition.y + 0.5f)
                {
                    sibling.RelativePosition = sibling.RelativePosition - new Vector3(0f, spacing, 0f);
                }
            }

            button.RelativePosition = anchorPosition;
            // One above the anchor, so the copy is drawn over the anchor where the two touch.
            button.ZOrder = anchor.ZOrder + 1;
            button.Click += OnClick;

            // Links are made only after the rows have moved, but they are made by reference, so
            // positions do not matter to them here.
            LinkNavigation(anchor, button);
            added.Add(button);
            Plugin.Log.LogInfo("Added the Multiplayer button to the " + where + ".");
            return button;
        }

        // UIKeyControls holds, per button and per direction, the control the
        // menu moves to when the stick is pushed that way. The new button is
        // inserted between the anchor and what was below it.
        private static void LinkNavigation(dfButton anchor, dfButton button)
        {
            UIKeyControls anchorKeys = anchor.GetComponent<UIKeyControls>();
            UIKeyControls keys = button.GetComponent<UIKeyControls>();
            if (keys == null)
            {
                // The copy has no links of its own yet, so it gets a set.
                keys = button.gameObject.AddComponent<UIKeyControls>();
            }

            // This is captured before the anchor's down link is pointed at the new button. After
            // that, the old neighbour could no longer be found.
            dfControl oldDown = anchorKeys != null ? anchorKeys.down : null;
            originalDown[button] = oldDown;

            // Insert the new button between the anchor and what came below it.
            keys.up = anchor;
            keys.down = oldDown;
            // Menus are a single column. Copied sideways links would point at the anchor's
            // neighbours, not at this button's.
            keys.left = null;
            keys.right = null;
            if (anchorKeys != null)
            {
                anchorKeys.down = button;
            }

            UIKeyControls belowKeys = oldDown != null ? oldDown.GetComponent<UIKeyControls>() : null;
            if (belowKeys != null)
            {
                belowKeys.up = button;
            }

            Plugin.Log.LogInfo("Multiplayer button navigation: up " + (anchor != null ? anchor.name : "-")
                + ", down " + (oldDown != null ? oldDown.name : "-"));
        }

        // Keep the links correct as the screen changes: every half second, each
        // added button that is shown is relinked by where the buttons are now.
        public static void Update()
        {
            // Positions are scanned at most twice a second, because each relink walks every
            // sibling of every added button.
            if (Time.realtimeSinceStartup < nextRelinkAt)
            {
                return;
            }
            // Real time is used so the timer also runs while the game is paused (timeScale 0).
            nextRelinkAt = Time.realtimeSinceStartup + 0.5f;

            foreach (dfButton button in added)
            {
                if (button != null && button.IsVisible && button.Parent != null && button.Parent.IsVisible)
                {
                    RelinkByPosition(button);
                }
            }
        }

        // Link a button to the nearest visible, enabled button above and below
        // it in its parent, by position. Only links touching this button change.
        private static void RelinkByPosition(dfButton button)
        {
            UIKeyControls keys = button.GetComponent<UIKeyControls>();
            if (keys == null)
            {
                return;
            }

            dfControl upNeighbour = null;
            dfControl downNeighbour = null;
            float y = button.RelativePosition.y;
            float bestUp = float.MaxValue;
            float bestDown = float.MaxValue;
            foreach (dfControl other in button.Parent.Controls)
            {
                // Hidden or disabled buttons are skipped, so the cursor never lands on a button
                // that can't be pressed.
                if (!(other is dfButton) || other == button || !other.IsVisible || !other.IsEnabled)
                {
                    continue;
                }
                // y grows downward, so "up" is a smaller y.
                float delta = other.RelativePosition.y - y;
                // Buttons within 0.5 of this one's y count as the same row and become neither
                // neighbour.
                if (delta < -0.5f && -delta < bestUp)
                {
                    bestUp = -delta;
                    upNeighbour = other;
                }
                else if (delta > 0.5f && delta < bestDown)
                {
                    bestDown = delta;
                    downNeighbour = other;
                }
            }

            // With nothing found below, fall back to the recorded original link
            // if it is shown; with nothing found above, keep the current link.
            if (downNeighbour == null && originalDown.TryGetValue(button, out dfControl recordedDown)
                && recordedDown != null && recordedDown.IsVisible)
            {
                downNeighbour = recordedDown;
            }
            if (upNeighbour == null)
            {
                // If nothing lies above, the current up link is kept rather than cleared, so the
                // cursor can still leave the button upward.
                upNeighbour = keys.up;
            }

            // If nothing changed, the return leaves the neighbours' links alone, so links the game
            // set on them are not overwritten every half second.
            if (keys.up == upNeighbour && keys.down == downNeighbour)
            {
                return;
            }
            keys.up = upNeighbour;
            keys.down = downNeighbour;

            // Keep the other end of each relinked link in step.
            UIKeyControls upKeys = upNeighbour != null ? upNeighbour.GetComponent<UIKeyControls>() : null;
            if (upKeys != null)
            {
                // Only the neighbour's link toward this button is rewritten. Its other links are
                // left as they were.
                upKeys.down = button;
            }
            UIKeyControls downKeys = downNeighbour != null ? downNeighbour.GetComponent<UIKeyControls>() : null;
            if (downKeys != null)
            {
                downKeys.up = button;
            }
        }

        // The distance between the rows of the menu, wherever they currently
        // are, so the new button fits the same gap as the others.
        private static float RowSpacing(dfButton anchor)
        {
            float best = float.MaxValue;
            foreach (dfControl sibling in anchor.Parent.Controls)
            {
                if (sibling is dfButton && sibling != anchor && sibling.IsVisible)
                {
                    float delta = Mathf.Abs(sibling.RelativePosition.y - anchor.RelativePosition.y);
                    // Gaps of 1 or less count as the same row, and the smallest remaining gap is
                    // the row pitch. For example, siblings at y 40 and 80 with the anchor at 120
                    // give a spacing of 40.
                    if (delta > 1f && delta < best)
                    {
                        best = delta;
                    }
                }
            }
            // With no other visible button to measure from, the anchor's own height is used as the
            // spacing.
            return best != float.MaxValue ? best : anchor.Height;
        }

        private static void OnClick(dfControl control, dfMouseEventArgs args)
        {
            MultiplayerMenu.Open();
        }
    }
}
