using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace GungeonOnline
{
    public static class LoopSync
    {
        static NetSession session;

        static FieldInfo loopField;
        static MethodInfo triggerLoop;
        static bool suppressLoopLoad;
        static bool loggedSettings;

        static readonly string[] SettingGetters =
        {
            "GetHpPerLoop", "GetAtkSpeedPerLoop", "GetMoveSpeedPerLoop",
            "GetProjSpeedPerLoop", "GetShopPricingPerLoop",
            "GetSpecialPricingPerLoop", "GetExtraEnemiesPerLoop",
        };
        static readonly Dictionary<string, MethodInfo> getters = new Dictionary<string, MethodInfo>();
        static readonly Dictionary<string, object> hostSettings = new Dictionary<string, object>();
        static int knownHostLoops = -1;
        // The host's full Gunfig options, "menu<SOH>option"; menus are
        // nested gunfigs, so those are worked out by walking up to the root.
        static readonly Dictionary<string, string> hostOptions = new Dictionary<string, string>();
        static readonly Dictionary<object, string> menuNameOf = new Dictionary<object, string>();
        static object loopGunfig;
        static FieldInfo gunfigField, optionsField, parentField, nameField, activeField;

        // SpawnCountScaler's weighted candidate pick draws from UnityEngine.Random
        // behind the game's back.  While an extra-spawn is being performed the
        // random stream is therefore re-derived from values both sides have.
        static Dungeon spawnFloor;
        static Dictionary<RoomHandler, int> spawnCalls = new Dictionary<RoomHandler, int>();
        static int spawnSeedBase;
        static int spawnPick;
        static bool seeding;

        static float nextCheckAt;
        static int lastSentLoop = -1;
        static string lastSentSettings = "";
        static Harmony harmonyInstance;
        static bool setUp;

        static int loopTarget = -1;                       // the loop the host is on/in
        static int loopCountedFor = -1;
        static float tubeStartedAt = -100f;
        static MethodInfo startTube;
        static bool playingHostTube;
        static Dungeon tubeFloor;

        public static bool Present { get { return loopField != null; } }

        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;
            harmonyInstance = harmony;
        }

        static void SetUp()
        {
            setUp = true;
            Harmony harmony = harmonyInstance;
            bool loopTheGungeonLoaded = false;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.GetType("LoopTheGungeon.Plugin", false) != null)
                {
                    loopTheGungeonLoaded = true;
                    break;
                }
            }
            // Nothing is patched unless the loop mod's plugin type is loaded.
            if (!loopTheGungeonLoaded) return;

            Type plugin = AccessTools.TypeByName("LoopTheGungeon.Plugin");
            Type mgr = AccessTools.TypeByName("LoopTheGungeon.Core.LoopManager");
            Type cfg = AccessTools.TypeByName("LoopTheGungeon.GunfigManager");
            if (plugin == null || mgr == null) return;

            loopField = AccessTools.Field(plugin, "GlobalLoopOffset");
            triggerLoop = AccessTools.Method(mgr, "TriggerLoop");
            MethodInfo performLoop = AccessTools.Method(mgr, "PerformLoopLoad");
            if (loopField == null || triggerLoop == null || performLoop == null)
            {
                Plugin.Log.LogWarning("Loop The Gungeon found, but not the parts we sync " +
                                      "(different version?). Loops won't be synced.");
                // Clearing loopField makes Present false, which switches off every sync path.
                loopField = null;
                return;
            }

            try
            {
                harmony.Patch(performLoop, new HarmonyMethod(typeof(LoopSync), "BeforePerformLoopLoad"));
                harmony.Patch(triggerLoop, new HarmonyMethod(typeof(LoopSync), "BeforeTriggerLoop"));

                // The tube is how every other player sees a loop begin.
                Type tube = AccessTools.TypeByName("LoopTheGungeon.Util.TimeTubeTransition");
                startTube = tube != null ? AccessTools.Method(tube, "StartLoopTimeTubeThenLoop") : null;
                if (startTube != null)
                    harmony.Patch(startTube, new HarmonyMethod(typeof(LoopSync), "BeforeStartTube"));

                // The difficulty getters: during a connected join they return
                // the host's number, so every game buys and spawns the same way.
                // The host's own game is untouched.
                if (cfg != null)
                {
                    HarmonyMethod substitute = new HarmonyMethod(typeof(LoopSync), "HostSetting");
                    foreach (string name in SettingGetters)
                    {
                        MethodInfo getter = AccessTools.Method(cfg, name);
                        if (getter == null) continue;
                        getters[name] = getter;
                        harmony.Patch(getter, substitute);
                    }
                    // Every other option too, read through Gunfig.Value on the
                    // right menu, after walking up to its root.
                    gunfigField = AccessTools.Field(cfg, "gunfig");
                }
                Type gunfigType = AccessTools.TypeByName("Gunfiguration.Gunfig");
                if (gunfigType != null && gunfigField != null)
                {
                    optionsField = AccessTools.Field(gunfigType, "_options");
                    parentField = AccessTools.Field(gunfigType, "_parentGunfig");
                    nameField = AccessTools.Field(gunfigType, "_cleanModName");
                    activeField = AccessTools.Field(gunfigType, "_ActiveConfigs");
                    MethodInfo value = AccessTools.Method(gunfigType, "Value", new Type[] { typeof(string) });
                    if (optionsField != null && parentField != null && nameField != null &&
                        activeField != null && value != null)
                    {
                        harmony.Patch(value, new HarmonyMethod(typeof(LoopSync), "HostOption"));
                    }
                    else
                    {
                        // Without every field and Value, option syncing stays off. CollectOptions
                        // then returns nothing.
                        optionsField = null;
                    }
                }

                // SpawnCountScaler's extra enemies draw from UnityEngine.Random.
                // Every pick is therefore re-derived from values the two machines
                // share (seed, floor position, call count, loop number) before
                // such a spawn, and the stream restored after it.
                Type spawnScaler = AccessTools.TypeByName("LoopTheGungeon.Util.SpawnCountScaler");
                MethodInfo extraSpawn = spawnScaler != null
                    ? AccessTools.Method(spawnScaler, "SpawnEnemiesWithVariety") : null;
                MethodInfo pick = spawnScaler != null
                    ? AccessTools.Method(spawnScaler, "PickWeightedCandidate") : null;
                if (extraSpawn != null && pick != null)
                {
                    harmony.Patch(extraSpawn,
                        new HarmonyMethod(typeof(LoopSync), "BeforeExtraSpawn"),
                        new HarmonyMethod(typeof(LoopSync), "AfterExtraSpawn"));
                    harmony.Patch(pick,
                        new HarmonyMethod(typeof(LoopSync), "BeforePick"),
                        new HarmonyMethod(typeof(LoopSync), "AfterPick"));
                }

                Plugin.Log.LogInfo("Loop The Gungeon found: loops, " + getters.Count +
                                   " difficulty settings" +
                                   (optionsField != null ? ", its options" : "") +
                                   (extraSpawn != null && pick != null ? " and extra enemies" : "") +
                                   " follow the host.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Loop The Gungeon support failed to start: " + e.Message);
                loopField = null;
            }
        }

        static bool ConnectedJoiner
        {
            get
            {
                return session != null && session.Link != null && !session.Link.IsHost
                       && session.Status == NetSession.State.Connected;
            }
        }

        static int Loops
        {
            get { return (int)loopField.GetValue(null); }
            set { loopField.SetValue(null, value); }
        }

        // True while a loop's time tube still plays on our screen (the host's
        // trigger, or our own when we are the one looping).
        public static bool TubePlaying
        {
            get
            {
                return GameManager.HasInstance
                       && Time.realtimeSinceStartup - tubeStartedAt < 25f
                       && GameManager.Instance.Dungeon == tubeFloor;
            }
        }

        // called from the StartLoopTimeTubeThenLoop patch itself (below)
        static void TubeStarted()
        {
            tubeStartedAt = Time.realtimeSinceStartup;
            tubeFloor = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
        }

        // we start a loop of our own: guests play the tube too
        static void BeforeStartTube()
        {
            TubeStarted();
            // When the guest replays the host's tube, playingHostTube is set, so the replay is not
            // sent back out. Only a connected host announces a loop.
            if (playingHostTube || session == null || session.Link == null || !session.Link.IsHost
                || session.Status != NetSession.State.Connected || loopField == null) return;
            // The tube plays before the loop counter rises, so the announced loop is the next one.
            int target = Loops + 1;
            Plugin.Log.LogInfo("Loop " + target + " starting: guests play the time tube too.");
            session.SendReliable(MsgType.LoopStart, w => w.Write(target));
        }

        public static void OnLoopStart(BinaryReader r)
        {
            int target = r.ReadInt32();
            if (!Present || startTube == null || !GameManager.HasInstance) return;
            GameManager mgr = GameManager.Instance;
            // If we are already at or past the target, the message is ignored. This also covers a
            // LoopState that arrived first.
            if (mgr.IsFoyer || mgr.PrimaryPlayer == null || Loops >= target) return;

            loopTarget = target;
            // The floor after the tube must come from the host's new seed, not from a remembered
            // one.
            LevelSync.ForgetFloor();
            Plugin.Log.LogInfo("Host's loop " + target + " is starting: playing the time tube.");
            playingHostTube = true;
            try { startTube.Invoke(null, new object[] { mgr, 0f }); }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't play the loop's time tube: " + e.Message); }
            finally { playingHostTube = false; }
        }

        static bool BeforeTriggerLoop()
        {
            if (!ConnectedJoiner || loopTarget < 0) return true;
            // A later TriggerLoop for the same target is swallowed, so one host loop adds exactly
            // one to our count.
            if (loopCountedFor == loopTarget) return false;   // once per loop
            loopCountedFor = loopTarget;
            return true;
        }

        // A connected host seeds the new loop's run from its current seed and
        // loop number, so every game builds the same floors.
        static bool BeforePerformLoopLoad()
        {
            // A false return from a Harmony prefix skips the original. Here the loop is counted by
            // TriggerLoop, but its floor load is left out because the host's level drives it.
            if (suppressLoopLoad) return false;   // the original only counts the loop
            // A guest never loads a loop of its own: the host's loop drives it.
            if (ConnectedJoiner) return false;
            if (session != null && session.Link != null && session.Link.IsHost
                && session.Status == NetSession.State.Connected
                && GameManager.HasInstance)
            {
                GameManager mgr = GameManager.Instance;
                // The multiply and the XOR wrap silently, because C# integer arithmetic is
                // unchecked unless asked otherwise. The cast to uint keeps the modulo below from
                // ever seeing a negative value. Host and guests get the same bits from the same
                // run seed and loop number.
                uint h = (uint)((mgr.CurrentRunSeed * -1640531535) ^ (Loops * 40503 + 7));
                // The result always lies between 1 and 999999999 and is never 0. For example, h =
                // 1000000000 gives 1000000000 % 999999999 + 1 = 2.
                int seed = (int)(h % 999999999u) + 1;
                Plugin.Log.LogInfo("Loop " + Loops + ": new run seed " + seed +
                                   " (was " + mgr.CurrentRunSeed + ") so every game builds the same floors.");
                mgr.InitializeForRunWithSeed(seed);
            }
            return true;
        }

        // joiner: pin the host's value of every synced difficulty setting, so
        // every spawn and price this game computes is the one the host has.
        static bool HostSetting(MethodBase __originalMethod, ref object __result)
        {
            object value;
            if (!ConnectedJoiner || !hostSettings.TryGetValue(__originalMethod.Name, out value))
                return true;
            __result = value;
            return false;
        }

        // every other option: the value the host has, for a menu we know and an
        // option the host gave a value for.
        static bool HostOption(object __instance, string __0, ref string __result)
        {
            string option = __0;
            // An empty table means nothing has come from the host yet, so every option answers
            // with our own value.
            if (!ConnectedJoiner || hostOptions.Count == 0 || option == null) return true;
            string menu = MenuName(__instance);
            string value;
            // Keys join the menu and the option with \x01, the same form CollectOptions builds on
            // the host.
            if (menu == null || !hostOptions.TryGetValue(menu + "\x01" + option, out value))
                return true;
            __result = value;
            return false;
        }

        // Which menu a Gunfig instance answers to, walked up to its root.
        static string MenuName(object gunfig)
        {
            if (gunfig == null) return null;
            string name;
            if (menuNameOf.TryGetValue(gunfig, out name)) return name;

            // The root gunfig may not exist yet at startup, so it is fetched again until found.
            if (loopGunfig == null && gunfigField != null)
                loopGunfig = gunfigField.GetValue(null);

            name = null;
            object current = gunfig;
            // The walk is capped at 8 steps, so a parent chain that never reaches the root cannot
            // loop forever.
            for (int i = 0; current != null && i < 8; i++)   // menus never nest deeply
            {
                if (ReferenceEquals(current, loopGunfig))
                {
                    // The name is read from the starting gunfig, not from the root it led to.
                    name = (string)nameField.GetValue(gunfig);
                    break;
                }
                current = parentField.GetValue(current);
            }
            // cache only once the root gunfig exists, or a menu would stay
            // unnamed forever
            if (loopGunfig != null) menuNameOf[gunfig] = name;
            return name;
        }

        // The host's option values for every menu it has built.
        static Dictionary<string, string> CollectOptions()
        {
            Dictionary<string, string> all = new Dictionary<string, string>();
            if (optionsField == null) return all;
            IList menus = activeField.GetValue(null) as IList;
            if (menus == null) return all;
            foreach (object gunfig in menus)
            {
                string name = MenuName(gunfig);
                if (name == null) continue;
                Dictionary<string, string> options =
                    optionsField.GetValue(gunfig) as Dictionary<string, string>;
                if (options == null) continue;
                foreach (KeyValuePair<string, string> kv in options)
                    all[name + "\x01" + kv.Key] = kv.Value ?? "";
            }
            return all;
        }

        // While a spawn is being computed the stream is re-derived from values
        // both sides share: the room's position in the floor, the number of
        // times the room has been filled so far, and the loop counter.
        static void BeforeExtraSpawn(RoomHandler __0)
        {
            // Seeding is cleared first, so an early return here never leaves a previous spawn's
            // seeding active for picks outside a spawn.
            seeding = false;
            if (session == null || session.Status != NetSession.State.Connected
                || __0 == null || !GameManager.HasInstance) return;
            GameManager mgr = GameManager.Instance;
            if (mgr.Dungeon == null) return;

            // Call counts are kept per floor. On a new floor the counts start again, so room
            // indexes from the previous floor do not carry over.
            if (spawnFloor != mgr.Dungeon)
            {
                spawnFloor = mgr.Dungeon;
                spawnCalls.Clear();
            }
            int called;
            // A room not yet seen reads as 0, so its first fill uses called = 0.
            spawnCalls.TryGetValue(__0, out called);
            spawnCalls[__0] = called + 1;

            int position = mgr.Dungeon.data.rooms.IndexOf(__0);
            // Every term is a value both machines share, so both sides reach the same base. For
            // example, seed 1000, room index 2, first fill (called 0) and loop 1 give 31000 +
            // 15838 + 0 + 1299709 = 1346547. A room missing from the list has index -1, which
            // still gives the same base on both sides.
            spawnSeedBase = mgr.CurrentRunSeed * 31 + position * 7919 + called * 104729
                            + (Present ? Loops : 0) * 1299709;
            spawnPick = 0;
            seeding = true;
        }

        static void AfterExtraSpawn() { seeding = false; }

        static void BeforePick(out Random.State __state)
        {
            // The game's own stream is saved before the seed is forced. AfterPick puts it back when
            // seeding, so the game's later random draws are not shifted by the pick.
            __state = Random.state;
            if (!seeding) return;
            // Each pick inside one spawn gets its own seed. With the base above, pick 0 uses
            // 1346547 and pick 1 uses 1346547 + 15485863 = 16832410. The order of picks must
            // therefore match on both sides.
            Random.InitState(spawnSeedBase + spawnPick * 15485863);
            spawnPick++;
        }

        static void AfterPick(Random.State __state)
        {
            if (seeding) Random.state = __state;
        }

        public static void Update()
        {
            if (!setUp) SetUp();

            if (ConnectedJoiner)
            {
                if (Present && knownHostLoops >= 0 && Loops != knownHostLoops &&
                    GameManager.HasInstance && !GameManager.Instance.IsLoadingLevel)
                {
                    Plugin.Log.LogInfo("Loop count " + Loops + " differs from the host's " +
                                       knownHostLoops + "; using the host's.");
                    // Our loop count is not changed while a level is loading.
                    Loops = knownHostLoops;
                }
                return;   // the host drives: its settings and loop count come in
            }
            // a session ended: the next host's values apply from its settings,
            // not the last one's
            if (session == null || session.Link == null)
            {
                knownHostLoops = -1;
                hostSettings.Clear();
                hostOptions.Clear();
            }

            if (!Present || session == null || session.Link == null || !session.Link.IsHost
                || session.Status != NetSession.State.Connected)
            {
                // This reset makes the first check after becoming a connected host send the state.
                lastSentLoop = -1;
                return;
            }

            // Outside a loop change, the host checks at most once per second. A changed loop count
            // is sent at once.
            if (Time.realtimeSinceStartup < nextCheckAt && Loops == lastSentLoop) return;
            nextCheckAt = Time.realtimeSinceStartup + 1.0f;

            SendState(false);
        }

        // host: the loop count and every synced difficulty setting
        public static void SendState(bool force)
        {
            if (!Present || session == null || session.Link == null || !session.Link.IsHost) return;
            int loops = Loops;

            List<string> names = new List<string>();
            List<float> values = new List<float>();
            StringBuilder signature = new StringBuilder();
            foreach (KeyValuePair<string, MethodInfo> kv in getters)
            {
                float v;
                try { v = Convert.ToSingle(kv.Value.Invoke(null, null)); }
                catch { continue; }   // the mod failed a getter this frame: leave that one
                names.Add(kv.Key);
                values.Add(v);
                signature.Append(kv.Key).Append('=').Append(v).Append(';');
            }

            // Every option of every Gunfig menu.
            Dictionary<string, string> options = CollectOptions();
            {
                // The signature covers settings and options together, so a change in either one
                // triggers a send.
                StringBuilder all = new StringBuilder(signature.ToString(), 1024);
                foreach (KeyValuePair<string, string> kv in options)
                    all.Append(kv.Key).Append('=').Append(kv.Value).Append(';');
                signature = all;
            }

            // Only a change in the loop or in any value is sent, unless force is set.
            if (!force && loops == lastSentLoop && signature.ToString() == lastSentSettings) return;
            lastSentLoop = loops;
            lastSentSettings = signature.ToString();

            session.SendReliable(MsgType.LoopState, w =>
            {
                w.Write(loops);
                w.Write(names.Count);
                for (int i = 0; i < names.Count; i++)
                {
                    w.Write(names[i]);
                    w.Write(values[i]);
                }
                w.Write(options.Count);
                foreach (KeyValuePair<string, string> kv in options)
                {
                    w.Write(kv.Key);
                    w.Write(kv.Value);
                }
            });
        }

        public static void OnLoopState(BinaryReader r)
        {
            if (!setUp) SetUp();
            int loops = r.ReadInt32();
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string name = r.ReadString();
                float v = r.ReadSingle();
                MethodInfo getter;
                if (getters.TryGetValue(name, out getter))
                    hostSettings[name] = getter.ReturnType == typeof(int)
                        ? (object)Mathf.RoundToInt(v)
                        : (object)v;
            }
            int optionCount = r.ReadInt32();
            // The table is cleared before it is refilled, so an option the host no longer sends
            // stops overriding ours.
            hostOptions.Clear();
            for (int i = 0; i < optionCount; i++)
            {
                string key = r.ReadString();
                hostOptions[key] = r.ReadString();
            }
            knownHostLoops = loops;

            // The check and log run once per game, and only after settings have arrived.
            if (count > 0 && !loggedSettings)
            {
                loggedSettings = true;
                int matched = 0;
                foreach (KeyValuePair<string, object> kv in hostSettings)
                {
                    try
                    {
                        float own = Convert.ToSingle(getters[kv.Key].Invoke(null, null));
                        if (own == Convert.ToSingle(kv.Value)) matched++;
                    }
                    catch { }
                }
                // prove the getters are really answered from the host's numbers,
                // not merely that we happen to have the same configuration
                bool redirected = false;
                if (getters.ContainsKey("GetHpPerLoop") && hostSettings.ContainsKey("GetHpPerLoop"))
                {
                    object saved = hostSettings["GetHpPerLoop"];
                    // This is a sentinel no real setting holds. The getter can only return it if
                    // the patch answered from hostSettings. The saved value is restored straight
                    // after.
                    hostSettings["GetHpPerLoop"] = 123.25f;
                    try { redirected = Convert.ToSingle(getters["GetHpPerLoop"].Invoke(null, null)) == 123.25f; }
                    catch { }
                    hostSettings["GetHpPerLoop"] = saved;
                }
                // the option overrides, checked the same way on the main gunfig
                bool optionRedirected = false;
                object mainGunfig = gunfigField != null && optionsField != null ? gunfigField.GetValue(null) : null;
                string mainMenu = mainGunfig != null ? MenuName(mainGunfig) : null;
                if (mainMenu != null)
                {
                    // The keys are copied first because the loop writes to hostOptions while
                    // iterating. Only the first key of the main menu is tested.
                    foreach (string key in new List<string>(hostOptions.Keys))
                    {
                        if (!key.StartsWith(mainMenu + "\x01")) continue;
                        string saved = hostOptions[key];
                        hostOptions[key] = "__gungeon_online_test__";
                        try
                        {
                            MethodInfo value = mainGunfig.GetType()
                                .GetMethod("Value", new Type[] { typeof(string) });
                            optionRedirected = (string)value.Invoke(mainGunfig,
                                new object[] { key.Substring(mainMenu.Length + 1) })
                                == "__gungeon_online_test__";
                        }
                        catch { }
                        hostOptions[key] = saved;
                        break;
                    }
                }
                Plugin.Log.LogInfo("Options redirect check " + (optionRedirected ? "OK" : "FAILED") + ".");
                Plugin.Log.LogInfo("Using the host's Loop The Gungeon settings (" + hostOptions.Count +
                                   " options): " + matched + "/" + hostSettings.Count +
                                   " answer with the host's values (redirect check " +
                                   (redirected ? "OK" : "FAILED") + "). Host is on loop " + loops + ".");
            }

            if (!Present)
            {
                if (loops > 0)
                    Plugin.Log.LogWarning("The host is on loop " + loops +
                                          " of Loop The Gungeon, which isn't installed here.");
                return;
            }
            int mine = Loops;
            if (loops == mine) return;
            GameManager mgr = GameManager.HasInstance ? GameManager.Instance : null;
            bool inGame = mgr != null && mgr.PrimaryPlayer != null && !mgr.IsFoyer && mgr.Dungeon != null;
            // The loop is replayed only when the host is exactly one loop ahead and we are on a
            // floor. Any other gap just takes the host's count below.
            if (loops == mine + 1 && inGame)
            {
                Plugin.Log.LogInfo("Host started loop " + loops + ": looping too.");
                loopTarget = loops;
                // count the loop without loading it a second time
                suppressLoopLoad = true;
                try { triggerLoop.Invoke(null, new object[] { 0f }); }
                catch (Exception e) { Plugin.Log.LogError("Loop start failed: " + e); }
                finally { suppressLoopLoad = false; }
            }
            // This is set after the replayed trigger, so the count ends at the host's value even
            // if the trigger changed it.
            Loops = loops;
            // the floor this loop generates needs the host's (new) seed first
            LevelSync.ForgetFloor();
            Plugin.Log.LogInfo("Loop count set to the host's: " + loops);
        }
    }
}
