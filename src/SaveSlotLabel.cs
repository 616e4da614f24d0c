/*
 * Draws, on the title screen, the mod's version at the lower left and a save-slot button at the
 * upper right that opens a slot list. Draw calls the GUI functions, so it must be called during
 * Unity's GUI pass. Init must be called first; without a session, the list never treats the game
 * as being in multiplayer. Draw finds and caches the title screen, builds the styles on first use,
 * and keeps the list's open state between frames. Picking a slot calls SwitchTo, which closes the
 * list and forgets the cached title.
 */
using UnityEngine;

namespace GungeonOnline
{
    // The mod's version and this machine's save slot, shown on the title screen.
    // The slot label opens a list of the game's save slots; picking one switches
    // to it and reloads the main menu, so the title is rebuilt on that slot's save.
    // Switching is refused while in multiplayer.
    public static class SaveSlotLabel
    {
        /// <summary>
        /// Set by Init. While it is null, the slot buttons stay enabled.
        /// </summary>
        static NetSession session;
        public static void Init(NetSession netSession) { session = netSession; }
        // Whether the slot list is open.
        public static bool IsListOpen { get { return listOpen; } }

        // The title screen, when it's up. Looked for at most once a second; the
        // label is only drawn while its New Game button is visible and the
        // multiplayer menu is closed.
        static MainMenuFoyerController title;
        /// <summary>
        /// The realtime after which the next scene search may run. FindObjectOfType scans the whole
        /// scene, so while no title is cached the search runs at most once a second.
        /// </summary>
        static float nextLookAt;
        /// <summary>
        /// Toggled by the slot button. It is cleared whenever the title isn't ready, the
        /// multiplayer menu is open, or a slot is picked.
        /// </summary>
        static bool listOpen;
        public static void Draw()
        {
            // The search runs only while nothing is cached. A destroyed Unity object compares
            // equal to null, so the search starts again once the menu is torn down.
            if (title == null && Time.realtimeSinceStartup >= nextLookAt)
            {
                nextLookAt = Time.realtimeSinceStartup + 1f;
                title = UnityEngine.Object.FindObjectOfType(typeof(MainMenuFoyerController)) as MainMenuFoyerController;
            }
            bool ready = title != null && title.NewGameButton != null
                && title.NewGameButton.IsVisible
                && title.NewGameButton.GUIManager != null && title.NewGameButton.GUIManager.enabled;
            // Closing the list here stops it from reappearing already open when the title comes
            // back.
            if (!ready || MultiplayerMenu.IsOpen) { listOpen = false; return; }
            // GUI.skin can only be read during the GUI pass, so the styles are built here on the
            // first drawn frame rather than in Init.
            MakeStyles();

            // The version, at the lower left, where it isn't covering anything.
            string version = Plugin.Name + " v" + Plugin.ModVersion;
            Vector2 vsz = small.CalcSize(new GUIContent(version));
            // The label sits 16 px from the left and bottom edges: on a 1080 px screen with text
            // 20 px tall, y = 1080 - 20 - 16 = 1044.
            Rect vr = new Rect(16f, Screen.height - vsz.y - 16f, vsz.x + 8f, vsz.y + 4f);
            // The shadow goes first, 2 px down and right, so the amber text is drawn over it.
            GUI.Label(new Rect(vr.x + 2f, vr.y + 2f, vr.width, vr.height), version, smallShadow);
            GUI.Label(vr, version, small);

            // The slot font size also sets the list's row height and minimum width.
            float fontSize = style.fontSize;

            // The current slot, at the upper right. It only reads whatever slot
            // the game has loaded.
            string slotText = "SAVE SLOT " + SaveManager.CurrentSaveSlot + (listOpen ? "  ▲" : "  ▼");
            Vector2 sz = style.CalcSize(new GUIContent(slotText));
            // Right-aligned, 24 px in from the screen's right edge.
            Rect r = new Rect(Screen.width - sz.x - 24f, 16f, sz.x + 8f, sz.y + 4f);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), slotText, shadow);
            // The button uses the label style, so it looks like text. It returns true on the frame
            // it is clicked.
            if (GUI.Button(r, slotText, style)) listOpen = !listOpen;
            if (!listOpen) return;

            // The game's own four slots, and no more.
            bool inMultiplayer = session != null && session.Link != null;
            // Rows are 1.8 times the font size, and the list is at least nine font-widths wide. At
            // fontSize 27, a row is 48.6 px and the width is at least 243 px.
            float rowHeight = fontSize * 1.8f;
            float width = Mathf.Max(r.width, fontSize * 9f);
            // Four rows, plus one for the notice in multiplayer, plus 6 px of padding above and
            // below: 4 × 48.6 + 12 = 206.4 px.
            Rect box = new Rect(Screen.width - width - 24f, r.yMax + 6f, width,
                rowHeight * (inMultiplayer ? Slots.Length + 1 : Slots.Length) + 12f);
            GUI.Box(box, GUIContent.none);
            GUI.Box(box, GUIContent.none);  // twice: it sits over the title's art
            float y = box.y + 6f;
            if (inMultiplayer)
            {
                GUI.Label(new Rect(box.x + 8f, y, width - 16f, rowHeight), "Leave multiplayer first", item);
                y += rowHeight;
            }
            // Disabling the GUI greys the slot buttons out so they can't be clicked. GUI.enabled
            // is restored after the loop so that later GUI code isn't left disabled.
            GUI.enabled = !inMultiplayer;
            foreach (SaveManager.SaveSlot slot in Slots)
            {
                // The current slot uses the highlighted style, and clicking it does nothing
                // because of the !current check.
                bool current = slot == SaveManager.CurrentSaveSlot;
                string line = "Slot " + slot + (current ? "  (current)" : "");
                if (GUI.Button(new Rect(box.x + 6f, y, width - 12f, rowHeight - 4f), line, current ? itemCurrent : item) && !current)
                    SwitchTo(slot);
                y += rowHeight;
            }
            GUI.enabled = true;
        }

        /// <summary>
        /// Sets the game's target slot, then asks the game to reload the main menu. Clearing the
        /// cached title makes Draw search for the rebuilt one.
        /// </summary>
        static void SwitchTo(SaveManager.SaveSlot slot)
        {
            listOpen = false;
            Plugin.Log.LogInfo("Switching to save slot " + slot + " (reloading the main menu).");
            SaveManager.TargetSaveSlot = slot;
            title = null;   // the title is about to be rebuilt: look for the new one
            GameManager.Instance.LoadMainMenu();
        }

        // The game's own four.
        static readonly SaveManager.SaveSlot[] Slots = new SaveManager.SaveSlot[]
        {
            SaveManager.SaveSlot.SLOT_0, SaveManager.SaveSlot.SLOT_1, SaveManager.SaveSlot.SLOT_2,
            SaveManager.SaveSlot.SLOT_3
        };

        /// <summary>
        /// Built together by MakeStyles. A null style means none of them exist yet.
        /// </summary>
        static GUIStyle style, shadow, item, itemCurrent, small, smallShadow;

        // Amber text with a dark drop shadow, sized to the screen.
        static void MakeStyles()
        {
            // The main style serves as the guard for all six, since MakeStyles always sets them in
            // one pass.
            if (style != null) return;
            style = new GUIStyle(GUI.skin.label);
            // Scales with the screen but never goes below 18: 1080 / 40 = 27, while 600 / 40 = 15
            // gives 18.
            style.fontSize = Mathf.Max(18, Screen.height / 40);
            style.fontStyle = FontStyle.Bold;
            style.alignment = TextAnchor.UpperRight;
            style.normal.textColor = new Color(0.95f, 0.78f, 0.35f);
            style.hover.textColor = Color.white;

            // A copy of the main style, so the size, weight and alignment match; only the colour
            // differs.
            shadow = new GUIStyle(style);
            shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);

            small = new GUIStyle(GUI.skin.label);
            // 1080 / 60 = 18. At 720 px the value would be 12, so the floor of 14 applies.
            small.fontSize = Mathf.Max(14, Screen.height / 60);
            small.normal.textColor = new Color(0.95f, 0.78f, 0.35f, 0.9f);
            smallShadow = new GUIStyle(small);
            smallShadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);

            item = new GUIStyle(GUI.skin.button);
            // List rows are 22 px at 1080 px (1080 / 48), with a floor of 16.
            item.fontSize = Mathf.Max(16, Screen.height / 48);
            item.alignment = TextAnchor.MiddleLeft;
            item.padding = new RectOffset(12, 12, 4, 4);
            itemCurrent = new GUIStyle(item);
            itemCurrent.normal.textColor = new Color(0.95f, 0.78f, 0.35f);
            // Hover keeps the amber colour, so the current row doesn't brighten like the other
            // rows.
            itemCurrent.hover.textColor = itemCurrent.normal.textColor;
        }
    }
}
