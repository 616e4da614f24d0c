using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    // When a guest leaves in the middle of a run, the host keeps their
    // character in the game: it becomes the second player of a co-op run,
    // played by a bot with the gear remembered for that guest, and hands the
    // seat back as soon as they're back.
    public static class StandIn
    {
        /// <summary>
        /// -1 means no guest seat is being covered; Slot reports -1 whenever there is no body.
        /// </summary>
        private static int botSlot = -1;
        private static string botName = "";
        private static PlayerController bot;
        private static Brain brain;
        private static float nextStateAt;
        private static float nextRememberAt;
        private static float nextHudCheckAt;
        /// <summary>
        /// Gear is remembered only after it was applied, so an early Remember can't overwrite the
        /// guest's saved gear with the bare body's.
        /// </summary>
        private static bool geared;            // the remembered gear has been given to the body
        private static NetSession session;

        // Where each returning player's stand-in stood when it handed over.
        private static readonly Dictionary<string, Vector2> handedBack = new Dictionary<string, Vector2>();
        private static readonly FieldInfo heartsField = AccessTools.Field(typeof(GameUIHeartController), "extantHearts");
        private static readonly FieldInfo armorsField = AccessTools.Field(typeof(GameUIHeartController), "extantArmors");
        private static readonly FieldInfo blanksField = AccessTools.Field(typeof(GameUIBlankController), "extantBlanks");
        /// <summary>
        /// Keyed by HUD row component; cleared every quarter second in HideSecondHud.
        /// </summary>
        private static readonly Dictionary<Component, dfControl[]> hudParts = new Dictionary<Component, dfControl[]>();
        private static readonly FieldInfo cachedPitLevelField = AccessTools.Field(typeof(PlayerController), "m_cachedLevelToLoadOnPitfall");

        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;
            harmony.PatchAll(typeof(StandIn));
        }

        public static bool Active { get { return bot != null; } }
        /// <summary>
        /// Uses Unity's bool conversion, so a destroyed body also gives -1.
        /// </summary>
        public static int Slot { get { return bot ? botSlot : -1; } }
        public static string Name { get { return botName; } }

        // The stand-in's body.
        public static PlayerController Player { get { return bot; } }

        // A guest left: if we know which character they play in this run, a
        // bot plays it in the second seat until they're back.
        public static void OnGuestLeft(int slot, string name, RemotePlayerState last)
        {
            if (bot != null) return;                         // already standing in
            if (!GameManager.HasInstance) return;

            GameManager gm = GameManager.Instance;
            // Needs a running level with a free second seat, because the bot becomes
            // SecondaryPlayer.
            if (gm.IsFoyer || gm.IsLoadingLevel || gm.PrimaryPlayer == null || gm.SecondaryPlayer != null) return;
            // A zero seed is treated as no run, and the remembered character is looked up by seed.
            if (gm.CurrentRunSeed == 0) return;
            string prefab = InventorySync.RememberedCharacter(name, gm.CurrentRunSeed);
            if (prefab == null)
            {
                Plugin.Log.LogInfo(name + " left, but we don't know their gear in this run: no stand-in.");
                return;
            }
            GameObject characterPrefab = CustomCharacterSupport.FindPrefab(prefab);
            // Custom characters are tried first; the game's resources are the fallback.
            if (characterPrefab == null) characterPrefab = BraveResources.Load(prefab, ".prefab") as GameObject;
            if (characterPrefab == null || characterPrefab.GetComponent<PlayerController>() == null)
            {
                Plugin.Log.LogWarning("Stand-in: can't find the character " + prefab + " for " + name + ".");
                return;
            }

            // The body appears where the guest last stood if that was on this
            // level and they were alive, otherwise next to us.
            Vector3 standAt = gm.PrimaryPlayer.transform.position;
            // The stored position is reused only when it was on this level and the guest was alive
            // there; otherwise the body appears beside the host.
            if (last != null && last.HasPlayer && last.Scene == LevelSync.CurrentLevelKey() && !last.IsDead)
                standAt = last.FeetPosition + last.RootOffset;

            try { Spawn(characterPrefab, standAt, slot, name); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Stand-in for " + name + " failed: " + e);
                // Remove(false) undoes a half-built spawn without saving the incomplete body's
                // gear over the guest's.
                Remove(false);
            }
        }

        // ---------------------------------------------------------------- spawn
        private static void Spawn(GameObject prefab, Vector3 at, int slot, string name)
        {
            GameManager gm = GameManager.Instance;
            // The game type is switched before the body exists, so the second player is set up as
            // co-op.
            gm.CurrentGameType = GameManager.GameType.COOP_2_PLAYER;   // the run becomes a two-player game

            gm.PrimaryPlayer.ReinitializeMovementRestrictors();

            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            go.SetActive(true);
            bot = go.GetComponent<PlayerController>();
            // The name and index mark it as the second player, matching the seat it takes in
            // SecondaryPlayer.
            bot.ActorName = "Player ID 1";
            bot.PlayerIDX = 1;
            gm.SecondaryPlayer = bot;
            gm.RefreshAllPlayers();

            botSlot = slot;
            botName = name;
            // Cleared before the brain starts, so Update won't remember gear until FinishSpawn has
            // given it.
            geared = false;                                            // the gear follows once the body is up
            brain = new Brain(1, name);
            brain.Start(false);
            Autopilot.Add(brain);

            // HUD, camera, controllers and gear follow in the body's first frames.
            gm.StartCoroutine(FinishSpawn(bot, name));

            Plugin.Log.LogInfo(name + " left: their character keeps playing as a bot (stand-in in player " + (slot + 1) + "'s place).");
            Toast.Show(name + " left - a bot plays their character until they're back.", 5f);
            // Peers learn right away that the slot is now played by a bot.
            session.SendRosterNow();
        }

        private static IEnumerator FinishSpawn(PlayerController who, string name)
        {
            // Waiting one frame lets the new object's Awake run before the HUD, camera and physics
            // refer to it.
            yield return null;                                   // a frame for the activation and Awake
            if (who == null || who != bot) yield break;

            GameManager gm = GameManager.Instance;
            if (GameUIRoot.Instance != null) GameUIRoot.Instance.ConvertCoreUIToCoopMode();
            HideSecondHud();   // the bot's own HUD row stays hidden
            if (gm.MainCameraController != null) gm.MainCameraController.ClearPlayerCache();
            // Ghost-collision exceptions keep the new body from being pushed out of things it
            // spawned overlapping.
            if (PhysicsEngine.HasInstance) PhysicsEngine.Instance.RegisterOverlappingGhostCollisionExceptions(who.specRigidbody, default(int?), false);
            BraveInput.ReassignAllControllers(null);

            // A further 0.6 s of real time before the gear is applied; the body is checked again
            // afterwards.
            float until = Time.realtimeSinceStartup + 0.6f;
            while (Time.realtimeSinceStartup < until) yield return null;
            if (who == null || who != bot) yield break;

            int given = InventorySync.ApplyRemembered(name, who);
            geared = true;
            Plugin.Log.LogInfo("Stand-in for " + name + " got their gear back (" + given + " items).");
        }

        // -------------------------------------------------------------- handback
        // A player joined: if it's the guest we stand in for, their stand-in
        // hands over (its position is kept for them); if someone else took
        // that slot, the stand-in simply leaves.
        public static void OnHello(int slot, string name)
        {
            if (bot == null) return;
            if (name == botName)
            {
                Plugin.Log.LogInfo(name + " is back: their stand-in hands over.");
                // The position is stored first, because Remove destroys the body; TakeHandBack
                // hands it out once.
                handedBack[name] = bot.transform.position;
                // remember=true saves the bot's gear under the guest's name so it carries over to
                // them.
                Remove(true);
            }
            else if (slot == botSlot)
            {
                Plugin.Log.LogInfo(name + " took " + botName + "'s place: the stand-in leaves.");
                Remove(true);
            }
        }

        public static bool TakeHandBack(string name, out Vector2 at)
        {
            // Each stored position can be taken only once; later calls return false with at set to
            // zero.
            if (!handedBack.TryGetValue(name, out at)) return false;
            handedBack.Remove(name);
            return true;
        }

        // ---------------------------------------------------------------- remove
        // Takes the stand-in out of the game: gear (if asked), body, side-state
        // back to single player, session reshaped. Safe to call more than once.
        public static void Remove(bool remember)
        {
            // The fields are cleared before any teardown, so a re-entrant or repeated call finds
            // nothing left to remove.
            PlayerController who = bot;
            Brain oldBrain = brain;
            bot = null;
            brain = null;
            if (oldBrain != null) { oldBrain.Stop("stand-in removed"); Autopilot.Remove(oldBrain); }
            if (!GameManager.HasInstance) return;
            GameManager gm = GameManager.Instance;

            if (who != null)
            {
                // Gear is saved only from a living body that actually received it.
                if (remember && geared && !who.healthHaver.IsDead && !who.IsGhost) InventorySync.Remember(botName, who);
                // Input is overridden before Destroy, which only takes effect at the end of the
                // frame.
                who.SetInputOverride("stand-in removed");
                UnityEngine.Object.Destroy(who.gameObject);
            }
            // Back to single player only when the seat was the bot's or is empty.
            if (gm.SecondaryPlayer == who || gm.SecondaryPlayer == null)
            {
                gm.SecondaryPlayer = null;
                gm.RefreshAllPlayers();
                gm.CurrentGameType = GameManager.GameType.SINGLE_PLAYER;
                if (gm.PrimaryPlayer != null) gm.PrimaryPlayer.ReinitializeMovementRestrictors();
                HideSecondHud();
                if (gm.MainCameraController != null) gm.MainCameraController.ClearPlayerCache();
                BraveInput.ReassignAllControllers(null);
            }
            // (If someone else already holds the second seat, the game stays
            // two-player.)
            if (who != null && session != null) session.SendRosterNow();
        }

        // ---------------------------------------------------------------- visuals
        // ConvertCoreUIToCoopMode moves our first item box and its label to
        // co-op places; while the bot plays they keep where they were.
        private struct HudSpot
        {
            public bool Saved;
            public Vector3 ItemBox;
            public Vector3 ItemLabel;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(GameUIRoot), "ConvertCoreUIToCoopMode")]
        private static void BeforeCoopHud(GameUIRoot __instance, out HudSpot __state)
        {
            __state = default(HudSpot);
            if (bot == null || __instance.itemControllers == null || __instance.itemControllers.Count == 0 || __instance.itemNameLabels == null || __instance.itemNameLabels.Count == 0) return;
            __state.Saved = true;
            __state.ItemBox = __instance.itemControllers[0].transform.position;
            __state.ItemLabel = __instance.itemNameLabels[0].RelativePosition;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GameUIRoot), "ConvertCoreUIToCoopMode")]
        private static void AfterCoopHud(GameUIRoot __instance, HudSpot __state)
        {
            if (!__state.Saved) return;
            __instance.itemControllers[0].transform.position = __state.ItemBox;
            __instance.itemNameLabels[0].RelativePosition = __state.ItemLabel;
        }

        // The bot's health, blanks, guns and items are never drawn.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameUIRoot), "UpdatePlayerHealthUI")]
        private static bool BeforeHealthHud(PlayerController __0)
        {
            // Returning false skips the game's update, so the bot's health row is never drawn; the
            // same holds for the prefixes below.
            return bot == null || __0 != bot;
        }

        [HarmonyPatch(typeof(GameUIRoot), "UpdatePlayerBlankUI")]
        [HarmonyPrefix]
        private static bool BeforeBlankHud(PlayerController __0)
        {
            return bot == null || __0 != bot;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameUIRoot), "UpdateGunData")]
        private static bool BeforeGunHud(PlayerController __2)
        {
            // In UpdateGunData the player is the third argument, hence __2.
            return bot == null || __2 != bot;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameUIRoot), "UpdateItemData")]
        private static bool BeforeItemHud(PlayerController __0)
        {
            return bot == null || __0 != bot;
        }

        private static void ClearSecondRows(GameUIRoot ui)
        {
            if (ui.heartControllers != null)
                foreach (GameUIHeartController hearts in ui.heartControllers)
                {
                    if (hearts == null || !hearts.IsRightAligned) continue;
                    IList extantHearts = heartsField != null ? heartsField.GetValue(hearts) as IList : null;
                    // The count of 50 bounds the loop in case RemoveHeart doesn't shrink the list.
                    for (int i = 0; extantHearts != null && extantHearts.Count > 0 && i < 50; i++) hearts.RemoveHeart();
                    IList extantArmors = armorsField != null ? armorsField.GetValue(hearts) as IList : null;
                    for (int i = 0; extantArmors != null && extantArmors.Count > 0 && i < 50; i++) hearts.RemoveArmor();
                }
            if (ui.blankControllers != null)
                foreach (GameUIBlankController blanks in ui.blankControllers)
                {
                    if (blanks == null || !blanks.IsRightAligned) continue;
                    IList extantBlanks = blanksField != null ? blanksField.GetValue(blanks) as IList : null;
                    // UpdateBlanks(0) empties the row in one call.
                    if (extantBlanks != null && extantBlanks.Count > 0) blanks.UpdateBlanks(0);
                }
        }

        // ---------------------------------------------------------------- hud
        // While the bot plays, the second HUD row (hearts, blanks, ammo,
        // items and the labels) is emptied and hidden; each row's controls
        // are cached for a quarter second.
        private static void HideSecondHud()
        {
            GameUIRoot ui = GameUIRoot.Instance;
            if (ui == null) return;
            if (Time.realtimeSinceStartup >= nextHudCheckAt)
            {
                nextHudCheckAt = Time.realtimeSinceStartup + 0.25f;
                // Rebuilt rows are new components, so stale cached controls are dropped with the
                // cache.
                hudParts.Clear();     // rows may be rebuilt: the cache starts over
            }
            // The right-aligned rows lose their hearts, armor and blanks.
            if (bot != null)
                try { ClearSecondRows(ui); } catch (Exception) { }

            HideSecond(ui.heartControllers);
            HideSecond(ui.blankControllers);
            HideSecond(ui.ammoControllers);
            HideSecond(ui.itemControllers);
            HideSecond(ui.gunNameLabels);
            HideSecond(ui.itemNameLabels);
        }

        private static void HideSecond(IList list)
        {
            // Fewer than two rows means no second row to hide.
            if (list == null || list.Count < 2) return;
            // Row 0 is ours and stays visible; row 1 is the bot's.
            Component row = list[1] as Component;
            if (row == null) return;
            dfControl[] parts;
            if (!hudParts.TryGetValue(row, out parts))
            {
                // Inactive children are included, so controls that turn on later are already
                // hidden.
                parts = row.GetComponentsInChildren<dfControl>(true);   // inactive ones too
                hudParts[row] = parts;
            }
            foreach (dfControl c in parts)
                if (c != null)
                {
                    // Writes only when needed, to avoid setting the values every frame.
                    if (c.IsVisible) c.IsVisible = false;
                    if (c.Opacity > 0f) c.Opacity = 0f;
                }
        }

        // ---------------------------------------------------------------- pits
        // A pit that leads to another level must not load it for the bot.
        private static void ClearPitLevel(PlayerController who)
        {
            if (who == null) return;
            // Both the public value and the private cached copy are cleared, since either could
            // send the bot to another level.
            if (!string.IsNullOrEmpty(who.LevelToLoadOnPitfall)) who.LevelToLoadOnPitfall = string.Empty;
            if (cachedPitLevelField != null && !string.IsNullOrEmpty(cachedPitLevelField.GetValue(who) as string))
                cachedPitLevelField.SetValue(who, string.Empty);
        }

        [HarmonyPatch(typeof(PlayerController), "PitRespawn")]
        [HarmonyPrefix]
        private static void BeforePitRespawn(PlayerController __instance)
        {
            if (bot == null || __instance != bot) return;
            // Checked before ClearPitLevel wipes both values, only to decide whether to log.
            bool leadsAway = !string.IsNullOrEmpty(__instance.LevelToLoadOnPitfall)
                || (cachedPitLevelField != null && !string.IsNullOrEmpty(cachedPitLevelField.GetValue(__instance) as string));
            ClearPitLevel(__instance);
            if (leadsAway)
                Plugin.Log.LogInfo("Stand-in fell into a hole that leads to another level: it just climbs back out (only the host's fall loads).");
        }

        // ---------------------------------------------------------------- update
        // Only a host keeps a stand-in. Its gear is remembered every two
        // seconds and its state is sent 30 times a second in the guest's slot.
        public static void Update()
        {
            if (bot == null) return;
            // Cleared every frame too, in case a pit sets a level between respawns.
            ClearPitLevel(bot);
            if (session == null || session.Link == null || !session.Link.IsHost)
            {
                Remove(false);
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (geared && now >= nextRememberAt && !bot.healthHaver.IsDead && !bot.IsGhost)
            {
                // Every 2 s; a dead or ghost body is skipped so its state doesn't replace the
                // saved gear.
                nextRememberAt = now + 2f;
                InventorySync.Remember(botName, bot);
            }
            HideSecondHud();
            if (now >= nextStateAt)
            {
                // 1/30 s, about 33 ms, between sends in the guest's slot.
                nextStateAt = now + 1f / 30f;
                session.SendStateAs(botSlot, bot, true);
            }
        }

        // The camera follows us only.
        [HarmonyPatch(typeof(PlayerController), "get_IgnoredByCamera")]
        [HarmonyPostfix]
        private static void AfterIgnoredByCamera(PlayerController __instance, ref bool __result)
        {
            // The bot is always reported as ignored, so only the host frames the camera.
            if (bot != null && __instance == bot) __result = true;
        }

        // Doors count the bot as standing right at them.
        [HarmonyPatch(typeof(DungeonDoorController), "GetDistanceToPlayer")]
        [HarmonyPostfix]
        private static void AfterDoorDistance(SpeculativeRigidbody playerRigidbody, ref float __result)
        {
            // A distance of 0 lets doors treat the bot as next to them, wherever it is.
            if (bot != null && playerRigidbody == bot.specRigidbody) __result = 0f;
        }

        // The stand-in ends with the run.
        [HarmonyPrefix, HarmonyPatch(typeof(GameManager), "ClearActiveGameData")]
        private static void BeforeClearGameData()
        {
            if (bot != null) Remove(false);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(GameManager), "LoadCharacterSelect")]
        private static void BeforeLoadCharacterSelect()
        {
            if (bot != null) Remove(false);
        }
    }
}
