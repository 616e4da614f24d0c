/*
 * Boots the multiplayer mod: Awake reads config and command-line flags, builds one NetSession and
 * passes it, along with one Harmony instance, to each sync part's Init. Each frame, Update runs
 * the session first and then every part's Update in a fixed order, timing most of them with
 * AllocProfiler, and ends by driving one puppet and pet per slot. OnGUI draws the overlays and
 * menus, and OnApplicationQuit ends any save borrow and leaves the session. Command-line flags add
 * a self-driving test path: host or join over loopback at the title, pick a character, start a
 * run, and, on the bot host, restart after death.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    /// <summary>
    /// BepInEx registers the plugin under Guid, Name and ModVersion, and BepInProcess limits
    /// loading to the named executable. Guid is also used as the Harmony instance ID in Awake.
    /// </summary>
    [BepInPlugin(Guid, Name, ModVersion)]
    [BepInProcess("EtG.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "gungeononline.multiplayer";
        public const string Name = "Gungeon Online";
        public const string ModVersion = "0.122.0";
        /// <summary>
        /// Assigned from the plugin's own Logger at the start of Awake, so static code can log
        /// without holding a plugin reference.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// The public static config entries are bound once in Awake and read by other parts as
        /// X.Value. They are null until Awake has run.
        /// </summary>
        public static ConfigEntry<string> PlayerName;
        public static ConfigEntry<int> LanPort;
        public static ConfigEntry<string> LanSearchAddress;
        public static ConfigEntry<string> LastLanAddress;
        public static ConfigEntry<bool> Pvp;
        public static ConfigEntry<bool> HalfMoney;
        public static ConfigEntry<bool> TeleportToFights;
        public static ConfigEntry<bool> ShowPartyList;
        public static ConfigEntry<bool> ScaleEnemyHealth;
        public static ConfigEntry<float> HealthPerExtraPlayer;
        public static ConfigEntry<KeyCode> TakeABreakKey;
        public static ConfigEntry<KeyCode> AcceptRestartKey;
        public static ConfigEntry<bool> ShowPartnerName;
        /// <summary>
        /// Bound in Awake and checked each frame in UpdateParts, where it toggles the debug window.
        /// </summary>
        private ConfigEntry<KeyCode> toggleWindowKey;

        private NetSession session;
        private DebugWindow window;
        /// <summary>
        /// Flips to true the first frame SteamManager reports it is initialized, so Steam setup and
        /// the command-line lobby join happen exactly once. It also gates the Steam presence
        /// update.
        /// </summary>
        private bool steamChecked;
        /// <summary>
        /// Real time when the bot host first saw the death page. A value of -1 means no death page
        /// is currently up.
        /// </summary>
        private float deathScreenSince = -1f;
        /// <summary>
        /// One puppet and one pet per protocol slot, indexed by slot number. The local slot's entry
        /// exists but is never shown. The entries are created in Awake, so they are null before
        /// then.
        /// </summary>
        public static readonly RemotePuppet[] Puppets = new RemotePuppet[Protocol.MaxPlayers];
        public static readonly PetPuppet[] Pets = new PetPuppet[Protocol.MaxPlayers];

        // Set from the command line: host or join on start, pick a character and head
        // into a run, so a build can be checked without an operator.
        private static bool testBot;
        /// <summary>
        /// testPicked and testPickedAt record that the test character was chosen and when.
        /// TestRunWhenReady waits 8 s after testPickedAt before leaving the Breach. testRunStarted
        /// stops it from acting again.
        /// </summary>
        private static bool testPicked;
        private static bool testRunStarted;
        private static float testPickedAt;
        /// <summary>
        /// Set by TestStartWhenReady when a test start fires. It enables the debug keys in
        /// TestControls and TestLoadout.Update.
        /// </summary>
        private static bool testMode;

        /// <summary>
        /// The table chosen with the K test key. The L report prefers it over the nearest
        /// flipped-or-not table.
        /// </summary>
        private static FlippableCover testTable;

        // Host, for a machine with no input (--gungeon-online-bot):
        // pretending it presses quick restart when it dies.
        private bool deathPageUp;

        /// <summary>
        /// Cached on first use in OnGUI, so FindObjectOfType is not called every repaint while it
        /// stays found.
        /// </summary>
        private GameCursorController gameCursor;

        private void Awake()
        {
            // Set before the other startup steps so the log at the end of Awake, and later calls,
            // have a logger.
            Log = Logger;
            SessionLog.Start();
            FreezeWatch.Start();
            // Every Config.Bind call creates the entry with its default and description if it is
            // missing, or loads the saved value. The section/key pair is what identifies the
            // setting in the config file.
            PlayerName = Config.Bind("General", "PlayerName", "", "Name other players see. Leave empty to use your Steam name.");
            toggleWindowKey = Config.Bind("General", "ToggleWindowKey", KeyCode.F8, "Key that shows/hides the multiplayer window.");
            LanPort = Config.Bind("LAN", "Port", 27460, "UDP port used for LAN games. Host and players must use the same port.");
            LanSearchAddress = Config.Bind("LAN", "SearchAddress", "255.255.255.255", "Where \"Find LAN games\" sends its probe: the broadcast address, or one machine's address.");
            LastLanAddress = Config.Bind("LAN", "LastAddress", "", "The last LAN address you joined (filled in automatically).");
            Pvp = Config.Bind("Rules", "PvP", false, "When you host: players' bullets can hurt each other. Joiners follow the host's setting.");
            ShowPartnerName = Config.Bind("Display", "ShowPartnerName", true, "Show your partner's name above their character. Only changes your own screen.");
            AcceptRestartKey = Config.Bind("General", "AcceptRestartKey", KeyCode.F7, "When you host and a player asks to Quick Restart while you're still playing: this key restarts the run.");
            TakeABreakKey = Config.Bind("General", "TakeABreakKey", KeyCode.F6, "Take a Break: the bot plays your character until you move again.");
            ScaleEnemyHealth = Config.Bind("Rules", "ScaleEnemyHealth", true, "When you host: enemies get more health the more players there are (stacks with Loop The Gungeon). Joiners follow the host's setting.");
            HealthPerExtraPlayer = Config.Bind("Rules", "HealthPerExtraPlayer", 0.5f, "When you host: extra enemy health for each player beyond the first (0.5 = +50%: x1.5 with 2 players, x2 with 3, x2.5 with 4).");
            ShowPartyList = Config.Bind("Display", "ShowPartyList", true, "Show the other players (character and health) on the right side of the screen.");
            TeleportToFights = Config.Bind("Rules", "TeleportToFights", true, "When you host: when a player walks into a fight (the room locks), everyone else is teleported there. Joiners follow the host's setting.");
            HalfMoney = Config.Bind("Rules", "HalfMoney", true, "When you host: a boss's money counts 1/players online. The purse is shared and a boss drops money in every player's game, so this keeps a run's income close to solo. Enemies' money always counts in full. Joiners follow the host's setting.");
            string[] args = System.Environment.GetCommandLineArgs();
            // The loop stops one short of the end because each of these flags takes the next
            // argument as its value. A flag given as the last argument is ignored. If a flag
            // repeats, the last occurrence wins.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--gungeon-online-name") commandLineName = args[i + 1].Trim();
                if (args[i] == "--gungeon-online-test") testStart = args[i + 1].Trim();
                if (args[i] == "--gungeon-online-test-run") testRunCharacter = args[i + 1].Trim();
            }
            // The bot flag takes no value, so the whole argument list is scanned, including the
            // last entry.
            for (int i = 0; i < args.Length; i++) if (args[i] == "--gungeon-online-bot") testBot = true;
            AllocProfiler.Init();
            // Slots are filled before the session and sync parts are created, so nothing indexing
            // Puppets or Pets by slot sees a null entry.
            for (int i = 0; i < Protocol.MaxPlayers; i++) { Puppets[i] = new RemotePuppet(); Pets[i] = new PetPuppet(); }
            session = new NetSession();
            window = new DebugWindow(session);
            // The same Harmony instance is shared by every Init that patches game code. Inits that
            // take only the session apply no patches through it here.
            var harmony = new Harmony(Guid);
            LevelSync.Init(session, harmony);
            BulletSync.Init(session, harmony);
            DeathSync.Init(session, harmony);
            EnemySync.Init(session, harmony);
            AttackSync.Init(session, harmony);
            CompanionSync.Init(session);
            GenerationSeed.Init(session, harmony);
            EffectSync.Init(session, harmony);
            ThrowSync.Init(session, harmony);
            BlankSync.Init(session, harmony);
            MenuButtons.Init(harmony);
            MenuGuard.Init(harmony);
            MultiplayerMenu.Init(session);
            PauseSync.Init(session);
            WorldSync.Init(session, harmony);
            PetSync.Init(session);
            TargetSync.Init(session, harmony);
            PlayerWarp.Init(session);
            SaveSync.Init(session, harmony);
            SaveSlotLabel.Init(session);
            LootSync.Init(session, harmony);
            LoopSync.Init(session, harmony);
            OrbitalSync.Init(session);
            FloorCheck.Init(session);
            ModSettingsSync.Init(session);
            ShopBan.Init(session, harmony);
            BeamSync.Init(session);
            ExpandSync.Init(session, harmony);
            Autopilot.Init(session, harmony);
            BreakButton.Init(session, harmony);
            StandIn.Init(session, harmony);
            DifficultySync.Init(session, harmony);
            TablePush.Init(session);
            BreachCultist.Init(session, harmony);
            InventorySync.Init(session);
            PartnerMapMarker.Init(session);
            // Reports the version and the window key that was actually bound, which may differ
            // from the F8 default.
            Log.LogInfo($"{Name} {ModVersion} loaded. Press {toggleWindowKey.Value} in game to open the multiplayer window.");
        }

        // Test mode: once connected at the title, both drive straight into the Breach with two
        // different characters.
        private void TestRunWhenReady()
        {
            // Runs only when --gungeon-online-test-run named a character, and stops once the run
            // has started. It also needs a connected session and a game manager.
            if (testRunCharacter.Length == 0 || testRunStarted) return;
            if (session.Status != NetSession.State.Connected || !GameManager.HasInstance) return;
            GameManager gm = GameManager.Instance;

            // Already in a run with a player and no load in progress, for example after being
            // carried along by the other side: treat the run as started and stop driving.
            if (!gm.IsFoyer && gm.PrimaryPlayer != null && !gm.IsLoadingLevel)
            {
                testRunStarted = true;
                return;
            }
            if (!gm.IsFoyer || gm.IsLoadingLevel || Foyer.Instance == null) return;

            if (!testPicked)
            {
                // Waits until character selection is active and no selection animation is playing.
                // Otherwise OnSelectedCharacter could be started on top of one.
                if (!gm.IsSelectingCharacter || Foyer.IsCurrentlyPlayingCharacterSelect) return;
                foreach (FoyerCharacterSelectFlag flag in UnityEngine.Object.FindObjectsOfType<FoyerCharacterSelectFlag>())
                {
                    // Matches by suffix of the prefab path, so the flag value only needs the end
                    // of the path. The first flag that matches is picked.
                    if (flag != null && flag.CharacterPrefabPath != null && flag.CharacterPrefabPath.EndsWith(testRunCharacter))
                    {
                        Log.LogInfo("Test run: picking " + flag.CharacterPrefabPath);
                        Foyer.Instance.StartCoroutine(Foyer.Instance.OnSelectedCharacter(0.25f, flag));
                        testPicked = true;
                        testPickedAt = Time.realtimeSinceStartup;
                        return;
                    }
                }
                // No flag matched this frame; the search repeats on the next Update.
                return;
            }

            // Wait for the character and every remote to be set up before going to the floor.
            if (gm.IsSelectingCharacter || gm.PrimaryPlayer == null || Time.realtimeSinceStartup - testPickedAt < 8f) return;
            // A guest leaves the Breach only after LevelSync reports the host is in a run. It then
            // departs and loads the next level half a second later.
            if (!session.Link.IsHost)
            {
                // Only while the host is in the run - there's nothing to follow before that.
                if (!LevelSync.HostInRun) return;
                testRunStarted = true;
                Log.LogInfo("Test run: guest joining the host's run.");
                Foyer.Instance.OnDepartedFoyer();
                gm.DelayedLoadNextLevel(0.5f);
                return;
            }
            // The host waits until every remote reports a player object, so no partner is left
            // without a body when the floor loads.
            foreach (RemotePlayerState s in session.Remotes) if (!s.HasPlayer) return;
            testRunStarted = true;
            Log.LogInfo("Test run: host starting the run.");
            // The host fades to black over 0.5 s, matching the 0.5 s load delay below. The guest
            // path skips the fade.
            if (Pixelator.Instance != null) Pixelator.Instance.FadeToBlack(0.5f, false, 0f);
            Foyer.Instance.OnDepartedFoyer();
            gm.DelayedLoadNextLevel(0.5f);
        }

        // Test mode controls: L reports your state, N takes the exit (after 2 s: a guest
        // doesn't change level until it learns the host did).
        private void TestControls()
        {
            // Only active after a test start set testMode, and only when a primary player exists.
            if (!testMode || !GameManager.HasInstance) return;
            PlayerController me = GameManager.Instance.PrimaryPlayer;
            if (me == null) return;
            // The L branch doesn't return, so another key pressed in the same frame still runs its
            // branch below.
            if (Input.GetKeyDown(KeyCode.L))
            {
                HealthHaver hh = me.healthHaver;
                Log.LogInfo("Test: " + me.characterIdentity + " health " + hh.GetCurrentHealth() + "/" + hh.GetMaxHealth() + ", armor " + hh.Armor + ", game type " + GameManager.Instance.CurrentGameType + ", vulnerable " + hh.IsVulnerable + ", rolling " + me.IsDodgeRolling + ", input " + me.CurrentInputState + ", reviving " + me.IsCurrentlyCoopReviving + ", ghost " + me.IsGhost + ", hitbox " + (me.specRigidbody != null && me.specRigidbody.HitboxPixelCollider != null && me.specRigidbody.HitboxPixelCollider.Enabled) + ", collides " + (me.specRigidbody != null && me.specRigidbody.CollideWithOthers));
                // The guns it carries.
                Log.LogInfo("Test: " + InventorySync.DescribeGuns(me));
                // Describes the table picked with K if there is one; otherwise the nearest table,
                // flipped or not.
                FlippableCover focused = testTable != null ? testTable : NearestTable(me, true);
                if (focused != null)
                {
                    Log.LogInfo("Test: table '" + focused.name + "' transform " + focused.transform.position +
                        ", body " + (focused.specRigidbody != null ? focused.specRigidbody.UnitCenter + " pushable " + focused.specRigidbody.CanBePushed +
                        " on " + focused.specRigidbody.gameObject.name : "none") + ", flipped " + focused.IsFlipped +
                        ", tracked " + WorldSync.Describe(focused));
                }
            }
            // Each branch from here returns after acting, so at most one of these actions runs per
            // frame. K is the last one tested.
            if (Input.GetKeyDown(KeyCode.N) && !GameManager.Instance.IsFoyer && !GameManager.Instance.IsLoadingLevel)
            {
                bool host = session.Link == null || session.Link.IsHost;
                Log.LogInfo("Test: taking the exit" + (host ? "." : " in 2 s."));
                GameManager.Instance.DelayedLoadNextLevel(host ? 0.5f : 2f);
                return;
            }
            if (Input.GetKeyDown(KeyCode.O))
            {
                Log.LogInfo("Test: freezing the game for 15 s.");
                float end = Time.realtimeSinceStartup + 15f;
                // A busy wait on real time, which blocks the main thread and stalls every frame
                // for 15 s.
                while (Time.realtimeSinceStartup < end) { }
                return;
            }
            if (Input.GetKeyDown(KeyCode.P) && !GameManager.Instance.IsFoyer)
            {
                // A pit tile in this room that leads to the Keep: both of us are
                // dropped through it and taken there together.
                Dungeonator.RoomHandler room = me.CurrentRoom;
                Dungeonator.DungeonData data = GameManager.Instance.Dungeon.data;
                Vector2 pit = Vector2.zero;
                float best = float.MaxValue;
                if (room != null)
                {
                    foreach (IntVector2 cell in room.Cells)
                    {
                        // Scans only this room's cells and keeps the pit cell whose center is
                        // closest to the player's center. best stays at float.MaxValue when the
                        // room has no pit, or when no room is found.
                        if (!data.CheckInBoundsAndValid(cell) || data[cell].type != Dungeonator.CellType.PIT) continue;
                        float d = Vector2.Distance(cell.ToCenterVector2(), me.CenterPosition);
                        if (d < best) { best = d; pit = cell.ToCenterVector2(); }
                    }
                }
                if (best < float.MaxValue)
                {
                    Log.LogInfo("Test: dropping us" + (StandIn.Active ? " and the stand-in" : "") + " into the pit at " + pit + ", as a hole that leads to the Keep.");
                    // The pitfall target is set before the warp, so falling into the pit loads
                    // that level instead of the usual next floor.
                    me.LevelToLoadOnPitfall = "tt_castle";
                    me.WarpToPoint(pit, false, false);
                    if (StandIn.Active && StandIn.Player != null)
                    {
                        StandIn.Player.LevelToLoadOnPitfall = "tt_castle";
                        StandIn.Player.WarpToPoint(pit + new Vector2(0.5f, 0f), false, false);
                    }
                }
                else Log.LogInfo("Test: no pit in this room.");
                return;
            }
            if (Input.GetKeyDown(KeyCode.G))
            {
                // Adds a fixed gun from the pickup database by ID. The cast yields null when the
                // ID isn't a gun, and then nothing is added.
                Gun g = PickupObjectDatabase.GetById(15) as Gun;
                if (g != null) { me.inventory.AddGunToInventory(g, true); Log.LogInfo("Test: got " + g.name + "."); }
                return;
            }
            if (Input.GetKeyDown(KeyCode.X) && !GameManager.Instance.IsFoyer && !me.IsGhost && !me.healthHaver.IsDead)
            {
                Log.LogInfo("Test: dying.");
                // Armor is cleared first so the 10000 damage, sent as Unstoppable, goes to health
                // and kills in one hit.
                me.healthHaver.Armor = 0f;
                me.healthHaver.ApplyDamage(10000f, Vector2.zero, "Test", CoreDamageTypes.None, DamageCategory.Unstoppable, true, null, true);
                return;
            }
            if (Input.GetKeyDown(KeyCode.I) && !GameManager.Instance.IsFoyer && !me.IsGhost)
            {
                TestLoadout.Give(me, session.LocalSlot);
                return;
            }
            if (Input.GetKeyDown(KeyCode.R))
            {
                // Quick Restart, pressed from the game over screen. Only reaches
                // the game once someone is dead.
                if (LevelSync.DeathPageUp())
                {
                    Log.LogInfo("Test: pressing Quick Restart.");
                    LevelSync.PressQuickRestart();
                    return;
                }
            }
            if (Input.GetKeyDown(KeyCode.H) && !me.IsGhost)
            {
                // Raises maximum health by 5 from its current value. For example, 10 becomes 15.
                float max = me.healthHaver.GetMaxHealth() + 5f;
                me.healthHaver.SetHealthMaximum(max, 5f);
                Log.LogInfo("Test: max health now " + max + ".");
                return;
            }
            if (Input.GetKeyDown(KeyCode.J) && !GameManager.Instance.IsFoyer && !GameManager.Instance.IsLoadingLevel && session.Link != null && session.Link.IsHost)
            {
                // The looping mod is found by reflection, so this key needs no compile-time
                // reference to it. When the type or method is missing, only a log line is written.
                // The static method is invoked with the game manager and 0f.
                Type tube = HarmonyLib.AccessTools.TypeByName("LoopTheGungeon.Util.TimeTubeTransition");
                System.Reflection.MethodInfo loop = tube == null ? null : HarmonyLib.AccessTools.Method(tube, "StartLoopTimeTubeThenLoop");
                if (loop == null) { Log.LogInfo("Test: Loop The Gungeon isn't installed."); return; }
                Log.LogInfo("Test: starting a loop.");
                loop.Invoke(null, new object[] { GameManager.Instance, 0f });
                return;
            }
            if (Input.GetKeyDown(KeyCode.B) && !GameManager.Instance.IsFoyer && !GameManager.Instance.IsLoadingLevel)
            {
                Log.LogInfo("Test: going back to the Breach.");
                GameManager.Instance.LoadCharacterSelect(true, false);
                return;
            }
            if (Input.GetKeyDown(KeyCode.K))
            {
                FlippableCover table = NearestTable(me, false);
                if (table == null) { Log.LogInfo("Test: no unflipped table on this floor."); return; }
                testTable = table;
                // The player is warped 2 units below the bottom center of the nearest unflipped
                // table, and that table becomes testTable for later L reports.
                Vector2 spot = table.specRigidbody.UnitBottomCenter + new Vector2(0f, -2f);
                Log.LogInfo("Test: warping 2 tiles below table '" + table.name + "' at " + table.specRigidbody.UnitCenter + ".");
                me.WarpToPoint(spot, false, false);
            }
        }

        // The nearest table on this floor, flipped or not.
        private static FlippableCover NearestTable(PlayerController me, bool flippedToo)
        {
            FlippableCover best = null;
            float bestDist = float.MaxValue;
            // FindObjectsOfTypeAll also returns prefabs and assets outside any scene. The
            // scene-validity check keeps only objects that are placed in a loaded scene.
            foreach (FlippableCover cover in Resources.FindObjectsOfTypeAll<FlippableCover>())
            {
                if (cover == null || !cover.gameObject.scene.IsValid()) continue;
                if (cover.IsFlipped && !flippedToo) continue;
                // Broken tables and tables without a rigidbody are skipped, because distance is
                // measured from the body's UnitCenter.
                if (cover.IsBroken || cover.specRigidbody == null) continue;
                float d = Vector2.Distance(cover.specRigidbody.UnitCenter, me.CenterPosition);
                if (d < bestDist) { bestDist = d; best = cover; }
            }
            // Null when nothing qualifies. Callers log and stop in that case.
            return best;
        }

        private void TestStartWhenReady()
        {
            // Fires once: it waits until the title menu's New Game button is visible, then clears
            // testStart so later frames return here at once.
            if (testStart.Length == 0) return;
            if (!(UnityEngine.Object.FindObjectOfType<MainMenuFoyerController>() is MainMenuFoyerController menu) ||
                menu.NewGameButton == null || !menu.NewGameButton.IsVisible) return;
            string mode = testStart;
            testMode = true;
            testStart = "";
            Log.LogInfo("Test start: " + mode);
            bool ok = mode == "host"
                ? session.HostLan(LanPort.Value)
                : session.JoinLan(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, LanPort.Value));
            // Enters the Breach only if hosting or joining was started; a failed start leaves the
            // game at the title.
            if (ok) MultiplayerMenu.EnterBreachFromTitle();
        }

        private void Update()
        {
            FreezeWatch.FrameStart();
            // The finally block makes FreezeWatch see the end of every frame, even when a part
            // throws.
            try { UpdateParts(); }
            finally { FreezeWatch.FrameEnd(); }
        }

        private void UpdateParts()
        {
            if (Input.GetKeyDown(toggleWindowKey.Value)) window.Visible = !window.Visible;
            // F9 dumps each connected remote's puppet state, indexed by the remote's slot.
            if (Input.GetKeyDown(KeyCode.F9))
                foreach (RemotePlayerState r in session.Remotes) Puppets[r.Slot].DebugDump();

            if (!steamChecked && SteamManager.Initialized)
            {
                steamChecked = true;
                session.InitSteam();
                JoinLobbyFromCommandLine();
            }

            long m0 = AllocProfiler.Begin();
            // The session updates before every other part in the frame. Each Begin/End pair times
            // the call between them under the given label, and Report runs after all of them.
            session.Update();
            AllocProfiler.End("session.Update", m0);
            long m1 = AllocProfiler.Begin();
            TestStartWhenReady();
            AllocProfiler.End("TestStartWhenReady", m1);
            TestRunWhenReady();

            // For the bot host: when it has died, press the game's own Quick
            // Restart a little later (so the death screen is seen). Looked up
            // only a couple of times a second, and only on the host.
            if (!testBot || session.Link == null || !session.Link.IsHost)
                deathPageUp = false;
            else if (Time.frameCount % 30 == 0)
                deathPageUp = LevelSync.DeathPageUp();
            // The death page must stay up for more than 6 s of real time before Quick Restart is
            // pressed. If it goes away in between, deathScreenSince resets to -1 and the wait
            // starts over. Because of the 30-frame poll, this value can lag by up to 30 frames.
            if (deathPageUp)
            {
                if (deathScreenSince < 0f) deathScreenSince = Time.realtimeSinceStartup;
                else if (Time.realtimeSinceStartup - deathScreenSince > 6f)
                {
                    deathScreenSince = -1f;
                    Log.LogInfo("Test: game over - quick restarting.");
                    LevelSync.PressQuickRestart();
                }
            }
            else deathScreenSince = -1f;

            // A bot companion (test mode): explore on its own as soon as it's in a
            // run, so whoever it's supposed to follow has something to find.
            if (testBot && !Autopilot.Active && GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null && !GameManager.Instance.IsFoyer)
            {
                Autopilot.Explore = true;
                Autopilot.Start(true);
            }
            long m2 = AllocProfiler.Begin();
            Autopilot.Update();
            AllocProfiler.End("Autopilot.Update", m2);
            long m3 = AllocProfiler.Begin();
            StandIn.Update();
            AllocProfiler.End("StandIn.Update", m3);
            DifficultySync.Update();
            TestControls();

            // Only while a connection is open: keep the game running when its
            // window loses focus.
            bool online = session.Status == NetSession.State.Connected || session.Status == NetSession.State.Connecting;
            // This only turns background running on. Nothing here turns it off again after the
            // session closes.
            if (online && !Application.runInBackground) Application.runInBackground = true;
            long m4 = AllocProfiler.Begin();
            SaveSync.Update();
            AllocProfiler.End("SaveSync.Update", m4);
            long m5 = AllocProfiler.Begin();
            LootSync.Update();
            AllocProfiler.End("LootSync.Update", m5);
            long m6 = AllocProfiler.Begin();
            LoopSync.Update();
            AllocProfiler.End("LoopSync.Update", m6);
            long m7 = AllocProfiler.Begin();
            OrbitalSync.Update();
            AllocProfiler.End("OrbitalSync.Update", m7);
            long m8 = AllocProfiler.Begin();
            InventorySync.Update();
            AllocProfiler.End("InventorySync.Update", m8);
            long m9 = AllocProfiler.Begin();
            InventorySync.UpdateRejoin();
            AllocProfiler.End("InventorySync.UpdateRejoin", m9);
            long m10 = AllocProfiler.Begin();
            FloorCheck.Update();
            AllocProfiler.End("FloorCheck.Update", m10);
            long m11 = AllocProfiler.Begin();
            ModSettingsSync.Update();
            AllocProfiler.End("ModSettingsSync.Update", m11);
            long m12 = AllocProfiler.Begin();
            ShopBan.Update();
            AllocProfiler.End("ShopBan.Update", m12);
            long m13 = AllocProfiler.Begin();
            BulletSync.Update();
            AllocProfiler.End("BulletSync.Update", m13);
            long m14 = AllocProfiler.Begin();
            BeamSync.Update();
            AllocProfiler.End("BeamSync.Update", m14);
            ExpandSync.Update();
            long m15 = AllocProfiler.Begin();
            PartnerMapMarker.Update();
            AllocProfiler.End("PartnerMapMarker.Update", m15);
            long m16 = AllocProfiler.Begin();
            LevelSync.Update();
            AllocProfiler.End("LevelSync.Update", m16);
            long m17 = AllocProfiler.Begin();
            DeathSync.Update();
            AllocProfiler.End("DeathSync.Update", m17);
            long m18 = AllocProfiler.Begin();
            PauseSync.Update();
            AllocProfiler.End("PauseSync.Update", m18);
            long m19 = AllocProfiler.Begin();
            MultiplayerMenu.Update();
            AllocProfiler.End("MultiplayerMenu.Update", m19);
            long m20 = AllocProfiler.Begin();
            MenuButtons.Update();
            AllocProfiler.End("MenuButtons.Update", m20);
            if (steamChecked)
            {
                long ma = AllocProfiler.Begin();
                SteamFriendsList.UpdateOwnPresence(session);
                AllocProfiler.End("SteamFriendsList.UpdateOwnPresence", ma);
            }
            long m21 = AllocProfiler.Begin();
            TablePush.Update();
            AllocProfiler.End("TablePush.Update", m21);
            long m22 = AllocProfiler.Begin();
            WorldSync.Update();
            AllocProfiler.End("WorldSync.Update", m22);
            long m23 = AllocProfiler.Begin();
            EnemySync.Update();
            AllocProfiler.End("EnemySync.Update", m23);
            AttackSync.Update();
            CompanionSync.Update();
            NetStats.Update(session.Status == NetSession.State.Connected);
            // TestLoadout only updates in test mode, so outside tests its per-frame work is
            // skipped.
            if (testMode) TestLoadout.Update();
            long m24 = AllocProfiler.Begin();
            TargetSync.Update();
            AllocProfiler.End("TargetSync.Update", m24);
            long m25 = AllocProfiler.Begin();
            PlayerWarp.Update();
            AllocProfiler.End("PlayerWarp.Update", m25);

            long m26 = AllocProfiler.Begin();
            bool connected = session.Status == NetSession.State.Connected;
            // Every slot is updated every frame, even hidden ones, so a puppet can hide itself
            // when show is false.
            for (int slot = 0; slot < Protocol.MaxPlayers; slot++)
            {
                RemotePlayerState s = session.Players[slot];
                // During the loop time tube the puppet steps out of the body it
                // rides in (exactly what the real partner does), so it isn't
                // drawn until everyone is back.
                bool show = connected && s.Connected && slot != session.LocalSlot && !LoopSync.TubePlaying;
                Puppets[slot].Update(s, show);
                // A pet is shown only while its owner's puppet is showing, as judged by the
                // puppet's status text beginning with "shown".
                Pets[slot].Update(s, show && Puppets[slot].Status.StartsWith("shown"));
            }
            AllocProfiler.End("puppets.Update", m26);
            long m27 = AllocProfiler.Begin();
            PetSync.Update();
            AllocProfiler.End("PetSync.Update", m27);

            // Called once per frame after every timed section, so one frame's Begin/End pairs are
            // reported together.
            AllocProfiler.Report();
        }

        private void OnGUI()
        {
            // A lower GUI.depth draws on top in Unity's IMGUI, so these overlays cover other IMGUI
            // drawn at a higher depth.
            GUI.depth = -1000;
            long sg = AllocProfiler.Begin();
            SaveSlotLabel.Draw();
            Toast.Draw();
            if (ShowPartyList.Value) PartyList.Draw(session);
            window.Draw();
            MultiplayerMenu.Draw();
            // While a menu, the debug window or the save-slot list is open, the game's cursor is
            // drawn only during Repaint events, and only once per frame.
            if ((MultiplayerMenu.IsOpen || window.Visible || SaveSlotLabel.IsListOpen) && Event.current.type == EventType.Repaint)
            {
                if (gameCursor == null) gameCursor = UnityEngine.Object.FindObjectOfType<GameCursorController>();
                if (gameCursor != null) gameCursor.DrawCursor();
            }
            AllocProfiler.End("OnGUI", sg);
        }

        private void OnApplicationQuit()
        {
            // The save borrow is ended before leaving the session.
            SaveSync.EndBorrow("game closing");
            session.Leave();
            session.Discovery.Stop();
        }

        // Read from the command line, e.g.
        //   --gungeon-online-name <name>   use this name without opening the window
        private static string testStart = "";
        private static string testRunCharacter = "";
        private static string commandLineName = "";

        // Join the Steam lobby given on the command line (+connect_lobby <id>).
        private void JoinLobbyFromCommandLine()
        {
            // Called once, when Steam first reports it is initialized. Each +connect_lobby
            // argument followed by a numeric ID starts a join; a non-numeric ID is skipped.
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "+connect_lobby" && ulong.TryParse(args[i + 1], out ulong lobby))
                {
                    Log.LogInfo("Joining lobby from command line: " + lobby);
                    session.JoinSteamLobby(new Steamworks.CSteamID(lobby));
                }
            }
        }

        public static string DisplayName()
        {
            // Priority order: the command-line name, then the trimmed config name, then the Steam
            // persona name, then "Player". A custom name longer than 24 characters is cut to its
            // first 24; for example, a 30-character name keeps only its first 24 characters. The
            // Steam name is not cut.
            string custom = commandLineName.Length > 0 ? commandLineName : PlayerName.Value.Trim();
            if (custom.Length > 0) return custom.Length > 24 ? custom.Substring(0, 24) : custom;
            if (SteamManager.Initialized) return Steamworks.SteamFriends.GetPersonaName();
            return "Player";
        }
    }
}
