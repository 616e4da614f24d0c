using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GungeonOnline
{
    // Keeps both players on the same floor.
    //
    // When the host loads a floor (elevator, trapdoor, "enter the Gungeon"), the seed that builds
    // the floor layout and the level to load are sent to the joiner, who loads the exact same floor
    // before anything happens there. The run itself lives in the host's save file, so the seed is
    // all that's needed; nothing is copied.
    //
    // Why six methods and a lot of flags:
    //
    //   GameManager.LoadNextLevel()                  descend the shaft / return to a floor
    //   GameManager.LoadCustomLevel(name)            secret floors, brothers duel, test chambers
    //   Foyer.OnDepartedFoyer()                      leaving the Breach through the elevator
    //   GameManager.QuickRestart(options)            pause menu and death screen restarts
    //   GameManager.ReturnToFoyer()                  death screen, taking the back door giving up
    //   GameManager.LoadCharacterSelect()            ending a run from the pause menu
    //
    // Flags rather than editing the code, because these methods call one another: LoadNextLevel can
    // end up going through LoadCustomLevel, QuickRestart ends in LoadNextLevel, and so on. Hooking
    // every one of them would announce the same change several times over.
    public static class LevelSync
    {
        // Seconds to wait between sending a floor change and loading it.
        private const float LoadDelay = 0.5f;

        private static NetSession session;

        // Nesting guards: when LoadNextLevel runs, it often ends up calling LoadCustomLevel too
        // (into a secret floor, past a boss, to the Breach). Without these every automatic floor
        // change would announce two loads in a row.
        private static bool insideLoadNextLevel;
        private static bool departedFoyer;
        private static bool insideFoyerReturn;
        private static bool insideQuickRestart;

        private static bool pendingFoyerReturn;
        private static bool pendingEndRun;
        private static bool continuingSavedRun;

        private class LevelInfo
        {
            public int Seed;
            public int Index;
            public string Custom;
        }

        // The floor the host is currently on. Kept so a partner who joins mid-run immediately gets
        // dropped onto the host's floor rather than their own one seed onwards.
        private static LevelInfo hostLevel;

        // ---- Waiting for the host at the exit (let them drive the level layout) -------------
        // Whoever takes the exit first as a joiner tells the host and waits; the host's floor
        // load is then followed.
        public static bool WaitingToJoin;
        public static bool WaitingForHost;
        private static QuickRestartOptions pendingRestartOptions;
        private static bool restartingForHost;

        private static bool followLoad;
        private static bool waitingAtExit;
        private static bool waitingForRunStart;
        private static string waitingCustom;
        private static float waitingToastAt;
        private static bool bypassWait;

        private static readonly FieldInfo nextLevelIndexField = AccessTools.Field(typeof(GameManager), "nextLevelIndex");

        // ---- Quick Restart: ask the host first ---------------------------------------------
        // A unilateral Quick Restart rebuilds the floor seed while the host stays on the old one.
        // Instead the joiner asks, the host accepts, and both restart into one shared run.
        public static bool BookOpen()
        {
            try
            {
                AmmonomiconController book = AmmonomiconController.HasInstance ? AmmonomiconController.Instance : null;
                return book != null && (book.IsOpen || book.IsOpening);
            }
            catch (Exception) { return false; }
        }

        public static bool DeathPageUp()
        {
            if (!BookOpen()) return false;
            AmmonomiconDeathPageController page = UnityEngine.Object.FindObjectOfType<AmmonomiconDeathPageController>();
            return page != null && page.isActiveAndEnabled;
        }

        // Presses Quick Restart on the death page in this process, if its button is up. Used when
        // the host already asked: both sides restart and load into the same new run.
        public static bool PressQuickRestart()
        {
            AmmonomiconDeathPageController page = UnityEngine.Object.FindObjectOfType<AmmonomiconDeathPageController>();
            MethodInfo quick = AccessTools.Method(typeof(AmmonomiconDeathPageController), "DoQuickRestart");
            if (page == null || quick == null) return false;
            quick.Invoke(page, new object[2]);
            return true;
        }

        [HarmonyPatch(typeof(AmmonomiconDeathPageController), "DoQuickRestart")]
        [HarmonyPrefix]
        private static void BeforeDeathPageQuickRestart(AmmonomiconDeathPageController __instance)
        {
            ClearStaleDeathFlags(__instance);
        }

        [HarmonyPatch(typeof(AmmonomiconDeathPageController), "DoMainMenu")]
        [HarmonyPrefix]
        private static void BeforeDeathPageMainMenu(AmmonomiconDeathPageController __instance)
        {
            ClearStaleDeathFlags(__instance);
        }

        private static readonly FieldInfo doingSomethingField = AccessTools.Field(typeof(AmmonomiconDeathPageController), "m_doingSomething");
        private static readonly FieldInfo loadingLevelField = AccessTools.Field(typeof(GameManager), "m_loadingLevel");

        // Clears whatever this death got stuck on before any page action: the game's "level
        // loading" flag, and the page's own busy lock.
        private static readonly FieldInfo forceSeedUpdateField = AccessTools.Field(typeof(GameManager), "m_forceSeedUpdate");

        private static void ClearStaleDeathFlags(AmmonomiconDeathPageController page)
        {
            // Only runs while connected; single-player death pages are left to the game.
            if (session == null || session.Status != NetSession.State.Connected || !GameManager.HasInstance) return;
            if (GameManager.Instance.IsLoadingLevel && loadingLevelField != null)
            {
                Plugin.Log.LogInfo("Death screen: clearing a stale 'level loading' flag.");
                loadingLevelField.SetValue(GameManager.Instance, false);
            }
            if (page != null && doingSomethingField != null && (bool)doingSomethingField.GetValue(page))
            {
                Plugin.Log.LogInfo("Death screen: the page was stuck 'busy'; going ahead.");
                doingSomethingField.SetValue(page, false);
            }
        }

        private static float restartAskedUntil = -1f;
        private static string restartAskedBy = "";

        // The partner asked to restart the run. On the death screen this side restarts right
        // away; otherwise the player is asked to accept with a key.
        public static void OnRestartRequest()
        {
            if (!GameManager.HasInstance) return;
            GameManager game = GameManager.Instance;
            string peer = session.PeerName;
            if (game.IsFoyer || game.IsLoadingLevel) return; // no run ready to restart into
            if (OnDeathScreen)
            {
                // Both players are on the death screen: both restart into one shared run, which
                // is the whole point of asking.
                AmmonomiconDeathPageController page = UnityEngine.Object.FindObjectOfType<AmmonomiconDeathPageController>();
                MethodInfo quick = AccessTools.Method(typeof(AmmonomiconDeathPageController), "DoQuickRestart");
                if (page != null && quick != null)
                {
                    Plugin.Log.LogInfo(peer + " pressed Quick Restart: restarting (we're on the death screen too).");
                    quick.Invoke(page, new object[2]);
                    return;
                }
            }
            // The request stays acceptable for 20 seconds of real time, unaffected by pause or
            // time scale.
            restartAskedUntil = UnityEngine.Time.realtimeSinceStartup + 20f;
            restartAskedBy = peer;
            Plugin.Log.LogInfo(peer + " asks to restart the run.");
            Toast.Show(peer + " wants to restart the run - press " + Plugin.AcceptRestartKey.Value + " to Quick Restart.", 8f);
        }

        public static string WaitingText
        {
            get
            {
                string host = session != null && session.Players[0].Name.Length > 0
                    ? session.Players[0].Name : "the host";
                return "Asked " + host + " to restart the run...\n(Esc: go to the Breach instead)";
            }
        }

        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;
            harmony.PatchAll(typeof(LevelSync));
        }

        // True while this joiner is waiting at the exit for the host to move.
        public static bool WaitingAtExit { get { return waitingAtExit; } }

        // Holds a floor change started by this joiner until the host has loaded theirs.
        // Returns true when the caller should give up on its own load.
        private static bool HoldForHost(GameManager gm, string custom)
        {
            // A load this side started to follow the host, or to give up waiting, must go through
            // once; both flags are single-use and cleared here.
            if (followLoad || bypassWait)
            {
                followLoad = false;
                bypassWait = false;
                return false;
            }
            if (!IsConnectedJoiner()) return false;

            // AtExit is sent only on the first hold, so repeated exit attempts while already
            // waiting do not spam the host.
            if (!waitingAtExit)
            {
                // We got there first: tell the host, then wait for their floor.
                Plugin.Log.LogInfo("We took the exit before the host: waiting for the host to load first.");
                session.SendReliable(MsgType.AtExit, null);
            }
            waitingAtExit = true;
            waitingCustom = custom;
            waitingToastAt = 0f;
            // The fade, screen effects and elevator panels were all started before this hook ran;
            // clearing the loading flag lets the game go on instead of staying in the transition.
            if (loadingLevelField != null) loadingLevelField.SetValue(gm, false);
            return true;
        }

        public static void OnPartnerAtExit()
        {
            Toast.Show((session.PeerName ?? "Your partner") + " is waiting for you at the exit.", 6f);
        }

        // Forgets the floor this side last loaded.
        public static void ForgetFloor() { ourLevel = null; }

        private static LevelInfo ourLevel;

        // Level key and code, cached against the scene + dungeon pair they were computed for so
        // they rebuild whenever either changes.
        private static UnityEngine.Object cachedDungeon;
        private static bool cachedHadDungeon;
        private static int cachedSceneHash = int.MinValue;
        private static string cachedKey = "";
        private static string lastCodeKey;
        private static int lastCode;

        // A host floor change that arrived while this side was still loading.
        private static LevelInfo missedLoad;
        private static float missedLoadAt;
        public static bool HostInRun { get { return hostLevel != null; } }
        public static int HostRunSeed { get { return hostLevel != null ? hostLevel.Seed : 0; } }

        // Marks that the next floor load continues a saved run.
        [HarmonyPatch(typeof(GameManager), "DelayedLoadMidgameSave")]
        [HarmonyPrefix]
        private static void BeforeLoadSavedRun() { continuingSavedRun = true; }

        // A hash of the current level key, recomputed only when the key changes.
        public static int CurrentLevelCode()
        {
            string key = CurrentLevelKey();
            // Protocol.Hash runs only when the key string changes, not on every call.
            if (key != lastCodeKey) { lastCodeKey = key; lastCode = Protocol.Hash(key); }
            return lastCode;
        }

        // The active scene plus the loaded dungeon's root object, cached against the pair it
        // was computed for: these strings almost never change between calls.
        public static string CurrentLevelKey()
        {
            Scene scene = SceneManager.GetActiveScene();
            Dungeonator.Dungeon dungeon = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
            bool has = dungeon != null;
            int sceneHash = scene.GetHashCode();
            // Both the scene hash and the dungeon reference must match; a new dungeon in the same
            // scene rebuilds the key.
            if (sceneHash == cachedSceneHash && has == cachedHadDungeon && ReferenceEquals(dungeon, cachedDungeon)) return cachedKey;
            string key = scene.name;
            if (has) key += "|" + dungeon.gameObject.name;
            cachedSceneHash = sceneHash; cachedDungeon = dungeon; cachedHadDungeon = has; cachedKey = key;
            return key;
        }

        // Resets the run seed to 0.
        public static void ResetSeed()
        {
            if (GameManager.HasInstance) GameManager.Instance.InitializeForRunWithSeed(0);
        }

        private static bool IsConnected { get { return session != null && session.Status == NetSession.State.Connected; } }
        private static bool IsConnectedHost() { return IsConnected && session.Link.IsHost; }
        private static bool IsConnectedJoiner() { return IsConnected && !session.Link.IsHost; }
        private static bool PartnerInBreach
        {
            get
            {
                RemotePlayerState host = session.Players[0];
                return host.HasPlayer && host.Scene.StartsWith("tt_foyer");
            }
        }

        private static string HostName
        {
            get { return session.Players[0].Name.Length > 0 ? session.Players[0].Name : "the host"; }
        }

        public static bool OnDeathScreen
        {
            get
            {
                PlayerController p = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
                return p != null && p.healthHaver != null && p.healthHaver.IsDead && !p.IsGhost;
            }
        }

        // ---- New connection ---------------------------------------------------------------

        public static void OnConnected()
        {
            // Only a host mid-run resends its floor, marked as a run start so the new partner gets
            // progress and joins the run.
            if (IsConnectedHost() && hostLevel != null && GameManager.HasInstance && !GameManager.Instance.IsFoyer)
            {
                SendLevelLoad(hostLevel.Seed, hostLevel.Index, hostLevel.Custom, true, false);
            }
        }

        // ---- Descending the shaft / returning to a floor -----------------------------------

        [HarmonyPatch(typeof(GameManager), "LoadNextLevel")]
        [HarmonyPrefix]
        private static bool BeforeLoadNextLevel(GameManager __instance)
        {
            // Must be set before any early return below, since LoadCustomLevel's prefix reads it
            // to skip a second announcement; every path that returns false clears it by hand,
            // because the postfix will not run then.
            insideLoadNextLevel = true; // flips back at LoadNextLevel's own postfix
            // Read and cleared up front so a stale departure or saved-run mark cannot leak into a
            // later, unrelated floor change.
            bool startingRun = __instance.IsFoyer || departedFoyer || insideQuickRestart || continuingSavedRun;
            departedFoyer = false;
            bool loadingSavedRun = continuingSavedRun;
            continuingSavedRun = false;

            // Going back to the Breach: nothing to announce or wait for.
            if (insideFoyerReturn)
            {
                return true;
            }

            if (IsConnectedJoiner())
            {
                // A run started while no host floor is known waits for the host to start theirs;
                // any other floor change waits for the host at the exit.
                bool lostHost = startingRun && hostLevel == null && !restartingForHost && !insideQuickRestart;
                if (!startingRun || lostHost)
                {
                    if (HoldForHost(__instance, null))
                    {
                        // Recorded after HoldForHost so UpdateExitWait shows the "start the run"
                        // wording and skips missed loads until the host's run-start message
                        // arrives.
                        waitingForRunStart = lostHost;
                        insideLoadNextLevel = false;
                        return false;
                    }
                }
                followLoad = false;
                SaveSync.BeginBorrow();
                // When the host is in the Breach, the joiner starts on its own seed; the host's
                // floor is only adopted while the host is actually in a run.
                if (startingRun && hostLevel != null && !PartnerInBreach)
                {
                    Plugin.Log.LogInfo((loadingSavedRun
                        ? "Continuing our saved run" : "Starting a run")
                        + " while the host is in one: joining the host's floor (seed " + hostLevel.Seed + ").");
                    // Take the host's floor as well as the seed, so a run starting here lands on
                    // the same scene as the host's.
                    ourLevel = hostLevel;
                    InventorySync.OnJoinedHostRun(loadingSavedRun);
                    __instance.InitializeForRunWithSeed(hostLevel.Seed);
                    // A custom floor is reached through the injected level name; otherwise the
                    // next level index is forced to the host's.
                    if (hostLevel.Custom.Length > 0)
                        __instance.InjectedLevelName = hostLevel.Custom;
                    else
                        nextLevelIndexField.SetValue(__instance, hostLevel.Index);
                }
                // Record what this side is about to load.
                ourLevel = new LevelInfo { Seed = __instance.CurrentRunSeed, Index = (int)nextLevelIndexField.GetValue(__instance), Custom = __instance.InjectedLevelName ?? "" };
                return true;
            }

            if (!IsConnectedHost())
            {
                return true;
            }

            // A new run gets a fresh seed; the joiner is then told which floor to build with it.
            if (startingRun || __instance.CurrentRunSeed == 0)
            {
                // Range(1, 1000000000) never yields 0, so a seed of 0 keeps meaning "no run seed
                // yet" for the check above.
                __instance.InitializeForRunWithSeed(UnityEngine.Random.Range(1, 1000000000));
            }
            int index = (int)nextLevelIndexField.GetValue(__instance);
            string custom = __instance.InjectedLevelName ?? "";
            // startingRun also makes SendLevelLoad push save progress, so the joiner's run begins
            // from the host's progress.
            SendLevelLoad(__instance.CurrentRunSeed, index, custom, startingRun, true);
            return true;
        }

        [HarmonyPatch(typeof(GameManager), "LoadNextLevel")]
        [HarmonyPostfix]
        private static void AfterLoadNextLevel()
        {
            insideLoadNextLevel = false;
            DeathSync.ResetGameOver();
            WaitingToJoin = false;
        }

        // ---- Secret floors, the brothers' duel, test chambers ------------------------------

        [HarmonyPatch(typeof(GameManager), "LoadCustomLevel")]
        [HarmonyPrefix]
        private static bool BeforeLoadCustomLevel(GameManager __instance, string custom)
        {
            // The outer LoadNextLevel prefix already announced or held this change; handling it
            // again would send a second LevelLoad.
            if (insideLoadNextLevel)
            {
                return true;
            }
            bool startingRun = __instance.IsFoyer || departedFoyer || continuingSavedRun;

            if (IsConnectedJoiner() && !insideFoyerReturn)
            {
                // A custom level at the run start is follow-only: nothing asks the host to follow
                // back, so waiting for the host here would stall this load.
                if (!startingRun && HoldForHost(__instance, custom)) return false;
                followLoad = false;
                SaveSync.BeginBorrow();
            }
            departedFoyer = false;
            continuingSavedRun = false;

            if (!IsConnectedHost())
            {
                return true;
            }
            if (startingRun || __instance.CurrentRunSeed == 0)
            {
                __instance.InitializeForRunWithSeed(UnityEngine.Random.Range(1, 1000000000));
            }
            // Index -1 tells the joiner to load this by name through LoadCustomLevel rather than
            // by level index.
            SendLevelLoad(__instance.CurrentRunSeed, -1, custom, startingRun, true);
            return true;
        }

        // ---- Taking the Breach's elevator --------------------------------------------------

        [HarmonyPatch(typeof(Foyer), "OnDepartedFoyer")]
        [HarmonyPrefix]
        private static void BeforeDepartedFoyer() { departedFoyer = true; }

        // ---- Quick Restart and dying ---------------------------------------------------------

        // Returns false on a joiner until the host says the new run has begun. While the host is
        // in the Breach, a joiner's restart goes to the Breach instead.
        [HarmonyPatch(typeof(GameManager), "QuickRestart")]
        [HarmonyPrefix]
        private static bool BeforeQuickRestart(GameManager __instance, QuickRestartOptions options)
        {
            // restartingForHost marks the restart RestartOntoHostRun started to follow the host;
            // it must run, not loop back into another request.
            if (IsConnectedJoiner() && !restartingForHost)
            {
                if (PartnerInBreach)
                {
                    Plugin.Log.LogInfo("Quick Restart while the host is in the Breach: going to the Breach instead.");
                    __instance.LoadCharacterSelect(true, false);
                    return false;
                }
                if (!WaitingToJoin)
                {
                    Plugin.Log.LogInfo("Quick Restart: asking the host to restart, waiting for them.");
                    // The shared run is what "restart" asks for, not a personal do-over with the
                    // joiner's own seed.
                    WaitingForHost = true;
                    session.SendReliable(MsgType.RestartRequest, null);
                    // Kept so the later restart onto the host's run uses the same options the
                    // player chose.
                    pendingRestartOptions = options;
                    // The restart was stopped here, so the loading flag it set must not stay on.
                    if (loadingLevelField != null) loadingLevelField.SetValue(__instance, false);
                    return false;
                }
            }
            // A pending accept for a fresh run is used up by this restart.
            WaitingForHost = false;
            WaitingToJoin = false;
            // Read by the LoadNextLevel prefix that this restart ends in, so it counts as a run
            // start without waiting at the exit.
            insideQuickRestart = true;
            return true;
        }

        [HarmonyPatch(typeof(GameManager), "QuickRestart")]
        [HarmonyPostfix]
        private static void AfterQuickRestart()
        {
            insideQuickRestart = false;
            restartingForHost = false;
        }

        // Restarts this side into the host's new run; the restart's floor load then picks up the
        // host's floor.
        private static void RestartOntoHostRun()
        {
            GameManager gm = GameManager.Instance;
            WaitingForHost = false;
            WaitingToJoin = false;
            pendingFoyerReturn = false;
            pendingEndRun = false;
            // Cleared by AfterQuickRestart once the delayed restart has run.
            restartingForHost = true;

            Plugin.Log.LogInfo("Restarting onto the host's new run.");
            // Clears a loading flag a held restart may have left on, which would otherwise stop
            // the delayed restart.
            if (loadingLevelField != null) loadingLevelField.SetValue(gm, false);
            if (Pixelator.Instance != null) Pixelator.Instance.FadeToBlack(LoadDelay, false, 0f);
            gm.DelayedQuickRestart(LoadDelay, pendingRestartOptions);
        }

        // ---- Back to the Breach ------------------------------------------------------------

        [HarmonyPatch(typeof(GameManager), "ReturnToFoyer")]
        [HarmonyPrefix]
        private static void BeforeReturnToFoyer()
        {
            insideFoyerReturn = true;
            if (IsConnectedHost())
            {
                // Cleared so a partner connecting while the host is in the Breach is not sent a
                // stale floor.
                hostLevel = null;
                session.SendReliable(MsgType.ReturnToFoyer, null);
            }
        }

        [HarmonyPatch(typeof(GameManager), "ReturnToFoyer")]
        [HarmonyPostfix]
        private static void AfterReturnToFoyer() { insideFoyerReturn = false; }

        // ---- Ending a run from the pause menu ---------------------------------------------

        [HarmonyPatch(typeof(GameManager), "LoadCharacterSelect")]
        [HarmonyPrefix]
        private static void BeforeLoadCharacterSelect(GameManager __instance)
        {
            insideFoyerReturn = true;
            if (IsConnectedHost())
            {
                hostLevel = null;
                // Only announce it if this really ends a run: taken from the Breach, it must not
                // sweep the partner back to the character select screen along with it.
                if (!__instance.IsFoyer)
                {
                    Plugin.Log.LogInfo("Host ended the run; ending the partner's run too.");
                    session.SendReliable(MsgType.EndRun, null);
                }
            }
        }

        [HarmonyPatch(typeof(GameManager), "LoadCharacterSelect")]
        [HarmonyPostfix]
        private static void AfterLoadCharacterSelect() { insideFoyerReturn = false; }

        // ---- Applying the host's floor -----------------------------------------------------

        // Esc means "stop waiting for the host": the joiner goes to the Breach instead.
        public static void Update()
        {
            if (WaitingForHost && UnityEngine.Input.GetKeyDown(KeyCode.Escape) && GameManager.HasInstance)
            {
                Plugin.Log.LogInfo("Stopped waiting for the host to restart: going to the Breach.");
                WaitingForHost = false;
                if (loadingLevelField != null) loadingLevelField.SetValue(GameManager.Instance, false);
                GameManager.Instance.LoadCharacterSelect(true, false);
            }
            // The accept key only counts within the 20 seconds set by OnRestartRequest and only
            // while a run is loaded.
            if (restartAskedUntil > 0f && UnityEngine.Time.realtimeSinceStartup < restartAskedUntil
                && GameManager.HasInstance
                && UnityEngine.Input.GetKeyDown(Plugin.AcceptRestartKey.Value) && !GameManager.Instance.IsLoadingLevel
                && !GameManager.Instance.IsFoyer)
            {
                restartAskedUntil = -1f;
                Plugin.Log.LogInfo("Restarting the run for " + restartAskedBy + ".");
                GameManager.Instance.DelayedQuickRestart(0.25f, default(QuickRestartOptions));
            }
            UpdateExitWait();
            FollowToFoyerWhenReady();
        }

        private static void UpdateExitWait()
        {
            // A load missed mid-transition is followed here too, waiting at an exit or not.
            if (!waitingAtExit && (missedLoad == null || !IsConnectedJoiner())) return;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            // Reaching the Breach ends any exit wait; there is no floor left to follow.
            if (gm == null || gm.IsFoyer) { waitingAtExit = false; return; }
            if (!IsConnectedJoiner())
            {
                // The host left while we waited: nobody is coming. Take our own exit.
                Plugin.Log.LogInfo("No host to wait for anymore: taking our exit.");
                waitingAtExit = false;
                // bypassWait lets the delayed load below pass HoldForHost instead of waiting
                // again.
                bypassWait = true;
                if (!string.IsNullOrEmpty(waitingCustom)) gm.DelayedLoadCustomLevel(LoadDelay, waitingCustom);
                else gm.DelayedLoadNextLevel(LoadDelay);
                return;
            }
            if (missedLoad != null && !gm.IsLoadingLevel && !waitingForRunStart)
            {
                LevelInfo m = missedLoad;
                missedLoad = null;
                // A missed load for the floor this side already built is dropped, so a late
                // message cannot reload the same floor twice.
                bool already = ourLevel != null && ourLevel.Seed == m.Seed && ourLevel.Index == m.Index && ourLevel.Custom == m.Custom;
                // A missed load older than 30 seconds is dropped rather than followed.
                if (Time.realtimeSinceStartup - missedLoadAt < 30f && !already)
                {
                    Plugin.Log.LogInfo("The host already took the exit while we did: following them now.");
                    FollowLevel(gm, m.Seed, m.Index, m.Custom);
                    return;
                }
            }
            if (waitingAtExit && Time.realtimeSinceStartup >= waitingToastAt)
            {
                waitingToastAt = Time.realtimeSinceStartup + 5f;
                Toast.Show(waitingForRunStart
                    ? "Waiting for " + HostName + " to start the run..."
                    : "Waiting for " + HostName + " to take the exit...", 6f);
            }
        }

        private static void SendLevelLoad(int seed, int levelIndex, string customLevel, bool startingRun, bool follow)
        {
            if (startingRun)
            {
                if (follow) SaveSync.SendProgress(true); // joiners take the run's progress
            }
            LoopSync.SendState(false);
            hostLevel = new LevelInfo { Seed = seed, Index = levelIndex, Custom = customLevel };
            Plugin.Log.LogInfo("Host " + (follow ? "loading" : "is on") + " level (index " + levelIndex
                + ", custom '" + customLevel + "', seed " + seed + ")");
            session.SendReliable(MsgType.LevelLoad, w =>
            {
                w.Write(seed);
                w.Write(levelIndex);
                w.Write(customLevel);
                w.Write(startingRun);
                w.Write(follow);
            });
        }

        public static void OnLevelLoad(BinaryReader r)
        {
            int seed = r.ReadInt32();
            int levelIndex = r.ReadInt32();
            string customLevel = r.ReadString();
            bool startingRun = r.ReadBoolean();
            bool follow = r.ReadBoolean();

            // Remember the host's floor; only a load meant to be followed moves this side.
            hostLevel = new LevelInfo { Seed = seed, Index = levelIndex, Custom = customLevel };
            // hostLevel is stored even for non-follow loads so ReloadHostFloor and a later run
            // start can still use it.
            if (!follow || !GameManager.HasInstance) return;
            GameManager gm = GameManager.Instance;
            if (gm.PrimaryPlayer == null)
            {
                // No character yet: nothing to bring into the run until the player takes the elevator.
                Plugin.Log.LogWarning("Host started a level, but you haven't picked a character yet. Take the elevator to join them.");
                return;
            }
            // A new host run while this side is waiting at an exit is treated as a normal floor
            // follow below rather than a restart.
            if (startingRun && !gm.IsFoyer && !waitingAtExit)
            {
                if (WaitingForHost)
                {
                    RestartOntoHostRun();
                    return;
                }
                // A dead player is not pulled into the new run; WaitingToJoin lets their own Quick
                // Restart go through instead of asking again.
                if (OnDeathScreen)
                {
                    Plugin.Log.LogInfo("Host started a new run; press Quick Restart (or take the Breach elevator) to join it.");
                    WaitingToJoin = true;
                    return;
                }
                RestartOntoHostRun();
                return;
            }

            // On a death screen there is nothing to move.
            if (OnDeathScreen) return;
            // A floor change arriving mid-transition is remembered, so UpdateExitWait can follow
            // the host once the load is done.
            if (gm.IsLoadingLevel)
            {
                Plugin.Log.LogWarning("Host loaded a level while we were still loading; following it once we can.");
                // hostLevel was just set to this load, so it is what UpdateExitWait follows later.
                missedLoad = hostLevel;
                missedLoadAt = Time.realtimeSinceStartup;
                return;
            }

            FollowLevel(gm, seed, levelIndex, customLevel);
        }

        private static void FollowLevel(GameManager gm, int seed, int levelIndex, string customLevel)
        {
            missedLoad = null;
            pendingFoyerReturn = false;
            pendingEndRun = false;
            // Checked only when not waiting at the exit: a waiting joiner gave up its own load and
            // must load even a matching floor.
            if (!waitingAtExit && ourLevel != null && ourLevel.Seed == seed && ourLevel.Index == levelIndex && ourLevel.Custom == customLevel && !gm.IsFoyer)
            {
                Plugin.Log.LogInfo("Host loaded the floor we're already on; not loading it again.");
                return;
            }
            ourLevel = new LevelInfo { Seed = seed, Index = levelIndex, Custom = customLevel };
            Plugin.Log.LogInfo("Following host to level (index " + levelIndex + ", custom '" + customLevel + "', seed " + seed + ")");

            // Setting the seed first means the very next floor build is on the host's floor.
            gm.InitializeForRunWithSeed(seed);
            bool wasFoyer = gm.IsFoyer;
            if (Pixelator.Instance != null) Pixelator.Instance.FadeToBlack(LoadDelay, false, 0f);
            waitingAtExit = false;
            waitingForRunStart = false;
            // Lets the delayed load below pass HoldForHost once instead of being held again.
            followLoad = true;
            // Index below 0 with a name means the host loaded through LoadCustomLevel; a name with
            // an index is an injected floor loaded by index.
            if (customLevel.Length > 0 && levelIndex < 0)
            {
                gm.DelayedLoadCustomLevel(LoadDelay, customLevel);
            }
            else
            {
                if (customLevel.Length > 0) gm.InjectedLevelName = customLevel;
                gm.SetNextLevelIndex(levelIndex);
                gm.DelayedLoadNextLevel(LoadDelay);
            }
            // Coming out of the Breach bypasses the elevator, so tell the Breach it was left.
            if (wasFoyer && Foyer.Instance != null) Foyer.Instance.OnDepartedFoyer();
        }

        // Rebuilds the floor from the host's seed and level.
        public static bool ReloadHostFloor()
        {
            if (!IsConnectedJoiner() || hostLevel == null || !GameManager.HasInstance) return false;
            GameManager gm = GameManager.Instance;
            if (gm.IsLoadingLevel || gm.IsFoyer || gm.PrimaryPlayer == null || OnDeathScreen) return false;
            Plugin.Log.LogInfo("Reloading the host's floor (index " + hostLevel.Index + ", seed " + hostLevel.Seed + ").");
            ourLevel = hostLevel;
            // Force the game to apply the seed even if it matches the current one.
            if (forceSeedUpdateField != null) forceSeedUpdateField.SetValue(gm, true);
            gm.InitializeForRunWithSeed(hostLevel.Seed);
            if (Pixelator.Instance != null) Pixelator.Instance.FadeToBlack(LoadDelay, false, 0f);
            followLoad = true;
            if (hostLevel.Custom.Length > 0 && hostLevel.Index < 0)
            {
                gm.DelayedLoadCustomLevel(LoadDelay, hostLevel.Custom);
            }
            else
            {
                if (hostLevel.Custom.Length > 0) gm.InjectedLevelName = hostLevel.Custom;
                gm.SetNextLevelIndex(hostLevel.Index);
                gm.DelayedLoadNextLevel(LoadDelay);
            }
            return true;
        }

        public static void OnReturnToFoyer()
        {
            hostLevel = null;
            ourLevel = null;
            // On the death screen the player leaves through the page, so no return is queued.
            if (!GameManager.HasInstance || GameManager.Instance.IsFoyer || OnDeathScreen) return;
            Plugin.Log.LogInfo("Host returned to the Breach; following.");
            pendingFoyerReturn = true;
        }

        public static void OnEndRun()
        {
            hostLevel = null;
            ourLevel = null;
            if (!GameManager.HasInstance || GameManager.Instance.IsFoyer) return;
            // On our own death page, go the same way through the page's Main menu button.
            if (!WaitingForHost)
            {
                if (OnDeathScreen || DeathPageUp())
                {
                    AmmonomiconDeathPageController page = UnityEngine.Object.FindObjectOfType<AmmonomiconDeathPageController>();
                    MethodInfo main = AccessTools.Method(typeof(AmmonomiconDeathPageController), "DoMainMenu");
                    if (page != null && main != null)
                    {
                        Plugin.Log.LogInfo("Host went back to the Breach: going there too from our death screen.");
                        Toast.Show((session.Players[0].Name.Length > 0 ? session.Players[0].Name : "The host")
                            + " went back to the Breach.", 4f);
                        // DoMainMenu is invoked with two default arguments, the same shape used
                        // for DoQuickRestart.
                        main.Invoke(page, new object[2]);
                        return;
                    }
                }
            }
            WaitingForHost = false;
            Plugin.Log.LogInfo("Host ended the run; ending ours too.");
            pendingEndRun = true;
        }

        // ---- Returning to the Breach or ending the run waits until we're no longer loading,
        // ---- then fades to black and acts.
        private static void FollowToFoyerWhenReady()
        {
            if (!pendingFoyerReturn && !pendingEndRun) return;
            if (!GameManager.HasInstance) return;
            GameManager gm = GameManager.Instance;
            // Once in the Breach both pending actions are done; clearing them stops a later scene
            // from being ended again.
            if (gm.IsFoyer) { pendingFoyerReturn = false; pendingEndRun = false; return; }
            // Acting mid-load would start a second transition; the flags stay set until the load
            // finishes.
            if (gm.IsLoadingLevel) return;

            if (Pixelator.Instance != null) Pixelator.Instance.FadeToBlack(LoadDelay, false, 0f);
            if (pendingEndRun)
                gm.DelayedLoadCharacterSelect(LoadDelay, true, false);
            else
                gm.DelayedReturnToFoyer(LoadDelay);
            pendingFoyerReturn = false;
            pendingEndRun = false;
        }
    }
}
