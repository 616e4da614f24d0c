using System;
using System.Collections.Generic;
using UnityEngine;

namespace GungeonOnline
{
    // Where do the per-tick garbage allocations come from? Start with `--gungeon-online-allocprof` and the plugin
    // measures managed heap growth (System.GC.GetTotalMemory, cheap) around named sections. Every thirty seconds it
    // logs where the growth went.
    public static class AllocProfiler
    {
        public static bool Enabled;
        static readonly Dictionary<string, long> totals = new Dictionary<string, long>();
        static long startTotal = -1;
        static float nextReportAt;

        public static void Init()
        {
            foreach (var a in Environment.GetCommandLineArgs())
                if (a == "--gungeon-online-allocprof") Enabled = true;
            if (Enabled) Plugin.Log.LogInfo("Allocation profiler on.");
        }

        public static long Begin() { return Enabled ? GC.GetTotalMemory(false) : 0; }

        public static void End(string name, long before)
        {
            // The frame watcher (FreezeWatch) wants the same section names; this is the single place all of these
            // sections already go through.
            FreezeWatch.Done(name);
            if (!Enabled) return;
            var grew = GC.GetTotalMemory(false) - before;
            // Only growth is counted; a garbage collection during the section makes the difference
            // zero or negative, and that sample is dropped.
            if (grew <= 0) return;
            long t; totals.TryGetValue(name, out t);
            totals[name] = t + grew;
        }

        public static void Report()
        {
            if (!Enabled) return;
            var now = GC.GetTotalMemory(false);
            // The first call only sets a baseline and a report time 30 s ahead, so the first log
            // covers a full period.
            if (startTotal < 0) { startTotal = now; nextReportAt = Time.realtimeSinceStartup + 30f; return; }
            if (Time.realtimeSinceStartup < nextReportAt) return;
            nextReportAt = Time.realtimeSinceStartup + 30f;
            var all = new List<KeyValuePair<string, long>>(totals);
            all.Sort((a, b) => b.Value.CompareTo(a.Value));
            // Example: a heap of 52428800 bytes logs as 50 MB; growth since the last report is
            // given in KB.
            var msg = "Alloc report (last 30 s): heap " + (now / (1024 * 1024)) + " MB (+" + ((now - startTotal) / 1024) + " KB);";
            // Only the 12 sections that grew most are listed, largest first.
            for (var i = 0; i < all.Count && i < 12; i++) msg += " " + all[i].Key + "=" + (all[i].Value / 1024) + "KB";
            Plugin.Log.LogInfo(msg);
            totals.Clear();
            startTotal = now;
        }
    }

    // Enemies' attacks, made simultaneous across the pair. When an attack starts on an enemy this side leads, we send
    // the attack's index within its controller, the target, the position, and a random seed that UnityEngine.Random was
    // seeded with, so the attack's own internal rolls match. The receiver runs the same attack with the same target and
    // seed. A puppet never starts attacks of its own.
    public static class AttackSync
    {
        static NetSession session;
        static int depth;      // nesting of patched attack Update()s
        static bool replaying; // inside a copied attack's Update(): the IsReady guard lets it through
        static bool seeded;    // this Update() seeded UnityEngine.Random, and the seed has to be sent
        static int seed;
        static int lastFrame;
        public static int Started, Replayed, Missed;

        public static void Init(NetSession netSession, HarmonyLib.Harmony harmony)
        {
            session = netSession;
            var begin = new HarmonyLib.HarmonyMethod(typeof(AttackSync), "BeforeAttackUpdate");
            var end = new HarmonyLib.HarmonyMethod(typeof(AttackSync), "AfterAttackUpdate");
            var guard = new HarmonyLib.HarmonyMethod(typeof(AttackSync), "BeforeIsReady");
            var all = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                      System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly;
            Type[] types;
            // If some types fail to load, the ones that did load still come back in e.Types, with
            // nulls for the failures.
            try { types = typeof(AttackBehaviorBase).Assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types; }
            var patchedUpdates = 0;
            var patchedGuards = 0;
            foreach (var t in types)
            {
                if (t == null || !typeof(AttackBehaviorBase).IsAssignableFrom(t)) continue;
                // Group types are left unpatched so one attack is counted once, through its leaf
                // class, not twice.
                if (typeof(IAttackBehaviorGroup).IsAssignableFrom(t)) continue; // groups call their members' Update(), which are themselves attack classes and get patched
                var update = t.GetMethod("Update", all, null, Type.EmptyTypes, null);
                if (update != null && !update.IsAbstract)
                    try { harmony.Patch(update, prefix: begin, postfix: end); patchedUpdates++; }
                    catch (Exception e) { Plugin.Log.LogWarning("AttackSync: couldn't patch " + t.Name + ".Update: " + e.Message); }
                var ready = t.GetMethod("IsReady", all, null, Type.EmptyTypes, null);
                if (ready != null && !ready.IsAbstract)
                    try { harmony.Patch(ready, prefix: guard); patchedGuards++; }
                    catch (Exception e) { Plugin.Log.LogWarning("AttackSync: couldn't patch " + t.Name + ".IsReady: " + e.Message); }
            }
            Plugin.Log.LogInfo("AttackSync: watching " + patchedUpdates + " kinds of enemy attack.");
        }

        static bool Connected { get { return session != null && session.Status == NetSession.State.Connected; } }
        static readonly System.Reflection.FieldInfo actorField = HarmonyLib.AccessTools.Field(typeof(BehaviorBase), "m_aiActor");
        static readonly System.Reflection.FieldInfo activeField = HarmonyLib.AccessTools.Field(typeof(BehaviorSpeculator), "m_activeContinuousBehavior");
        static readonly System.Reflection.FieldInfo classActiveField = HarmonyLib.AccessTools.Field(typeof(BehaviorSpeculator), "m_classSpecificContinuousBehavior");
        static readonly System.Reflection.MethodInfo endContinuous = HarmonyLib.AccessTools.Method(typeof(BehaviorSpeculator), "EndContinuousBehavior");
        static readonly System.Reflection.MethodInfo endClassContinuous = HarmonyLib.AccessTools.Method(typeof(BehaviorSpeculator), "EndClassSpecificContinuousBehavior");
        static AIActor ActorOf(BehaviorBase b) { return actorField == null ? null : actorField.GetValue(b) as AIActor; }

        // An enemy's candidate attack controllers, in index order, with groups flattened.
        static readonly Dictionary<AIActor, List<AttackBehaviorBase>> attacksOf = new Dictionary<AIActor, List<AttackBehaviorBase>>();
        static List<AttackBehaviorBase> AttacksOf(AIActor a)
        {
            List<AttackBehaviorBase> l;
            if (attacksOf.TryGetValue(a, out l)) return l;
            l = new List<AttackBehaviorBase>();
            var speculator = a.behaviorSpeculator;
            if (speculator != null && speculator.AttackBehaviors != null)
                foreach (var b in speculator.AttackBehaviors) Collect(b, l);
            attacksOf[a] = l;
            return l;
        }

        // Walk groups depth-first; leaves are listed.
        static void Collect(AttackBehaviorBase b, List<AttackBehaviorBase> list)
        {
            if (b == null) return;
            var group = b as IAttackBehaviorGroup;
            if (group == null)
            {
                list.Add(b);
                return;
            }
            // Members are listed in group order, depth-first, so nested groups keep a stable index
            // for each leaf.
            for (var i = 0; i < group.Count; i++) Collect(group.GetAttackBehavior(i), list);
        }

        static bool BeforeAttackUpdate(BehaviorBase __instance, ref BehaviorResult __result, out bool __state)
        {
            __state = false;
            // Harmony prefixes run on every patched Update() in this frame, so depth restarts at
            // zero on a new frame; a depth left over from a frame whose postfix never ran cannot
            // block the next one.
            if (Time.frameCount != lastFrame) { lastFrame = Time.frameCount; depth = 0; }
            depth++;
            // __state tells the postfix that this prefix counted into depth, so the postfix only
            // undoes its own increment.
            __state = true;
            // Only the outermost attack Update() of a frame seeds and sends; nested calls, replays
            // and offline play run unchanged.
            if (depth > 1 || replaying || !Connected) return true;
            var a = ActorOf(__instance);
            // The attack has to be one of the flattened controllers, because its position in that
            // list is what crosses the wire as the index.
            if (a == null || !EnemySync.TryGetId(a, out _) || AttacksOf(a).IndexOf(__instance as AttackBehaviorBase) < 0) return true;
            // Skipping the original with Continue makes the speculator treat the attack as not
            // started this tick.
            if (!EnemySync.LeadsEnemy(a)) { __result = BehaviorResult.Continue; return false; } // a puppet never starts its own attacks; the lead's start arrives as a message
            // Seed here, before the attack runs, so its own rolls line up with the lead's.
            seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            UnityEngine.Random.InitState(seed);
            seeded = true;
            return true;
        }
        static void AfterAttackUpdate(BehaviorBase __instance, BehaviorResult __result, bool __state)
        {
            if (!__state) return;
            depth--;
            // Only the outermost call that seeded sends, and seeded is cleared before the result
            // check so a Continue result never leaves a stale seed for the next attack.
            if (depth > 0 || replaying || !seeded) return;
            seeded = false;
            // Continue means the attack did not start, so there is nothing for the other side to
            // copy.
            if (__result == BehaviorResult.Continue) return;
            var a = ActorOf(__instance);
            int id;
            if (a == null || !EnemySync.TryGetId(a, out id)) return;
            var index = AttacksOf(a).IndexOf(__instance as AttackBehaviorBase);
            if (index < 0) return;
            Started++;
            Send(a, id, index, (byte)__result, seed);
        }
        static bool BeforeIsReady(ref bool __result)
        {
            // During a replay, IsReady reports true so the copied attack runs even if its own
            // cooldown or range checks would refuse it.
            if (!replaying) return true;
            __result = true;
            return false;
        }

        static void Send(AIActor a, int id, int index, byte result, int diceSeed)
        {
            var level = LevelSync.CurrentLevelCode();
            var pos = a.specRigidbody != null ? a.specRigidbody.UnitCenter : (Vector2)a.transform.position;
            var target = (byte)TargetSync.SlotOfTarget(a);
            // Field order here must match the reads in OnAttackStart exactly: level, id, guid,
            // index, target, x, y, seed.
            session.SendReliable(MsgType.AttackStart, w =>
            {
                w.Write(level);
                w.Write(id);
                w.Write(a.EnemyGuid ?? "");
                w.Write((ushort)index);
                w.Write(target);
                w.Write(pos.x);
                w.Write(pos.y);
                w.Write(diceSeed);
            });
        }

        public static void OnAttackStart(System.IO.BinaryReader r)
        {
            var level = r.ReadInt32();
            var id = r.ReadInt32();
            var guid = r.ReadString();
            var index = r.ReadUInt16();
            var target = r.ReadByte();
            var pos = new Vector2(r.ReadSingle(), r.ReadSingle());
            var diceSeed = r.ReadInt32();
            if (level != LevelSync.CurrentLevelCode()) return;
            var a = EnemySync.ById(id);
            // The guid check keeps an id that was reused for another enemy kind from running the
            // wrong attack.
            if (a == null || a.EnemyGuid != guid || a.healthHaver == null || a.healthHaver.IsDead) return;
            if (EnemySync.LeadsEnemy(a)) return; // I am that enemy's lead here; ignore the other side's attack
            var speculator = a.behaviorSpeculator;
            var all = AttacksOf(a);
            // An index past the end means the two sides built different controller lists for this
            // enemy.
            if (speculator == null || index >= all.Count)
            {
                Missed++; // different controller lists; the puppet stays as it is
                return;
            }
            var attack = all[index];
            EnemySync.PlaceAt(a, pos);
            TargetSync.Force(a, target);
            try
            {
                // End whatever it was doing, then run this one.
                if (activeField.GetValue(speculator) != null) endContinuous.Invoke(speculator, null);
                System.Collections.IDictionary classActiveDictionary = classActiveField.GetValue(speculator) as System.Collections.IDictionary;
                if (classActiveDictionary != null && classActiveDictionary.Contains(speculator.AttackBehaviors))
                    endClassContinuous.Invoke(speculator, new object[] { speculator.AttackBehaviors });
                // The current random state is saved and put back after the replay, so seeding for
                // the copy does not change later rolls elsewhere in the game.
                var roll = UnityEngine.Random.state;
                UnityEngine.Random.InitState(diceSeed);
                replaying = true;
                BehaviorResult result;
                try { result = attack.Update(); }
                finally { replaying = false; UnityEngine.Random.state = roll; }
                // A continuous result is stored where the speculator keeps its running behaviour,
                // so the attack goes on updating after this call.
                if (result == BehaviorResult.RunContinuous)
                    activeField.SetValue(speculator, attack);
                else if (result == BehaviorResult.RunContinuousInClass && classActiveDictionary != null)
                    classActiveDictionary[speculator.AttackBehaviors] = attack;
                if (result == BehaviorResult.Continue)
                {
                    Missed++;
                    // Update() found nothing to do at this point. Not an error.
                }
                else Replayed++;
            }
            catch (Exception e)
            {
                Missed++;
                Plugin.Log.LogWarning("Couldn't copy " + a.name + "'s attack " + attack.GetType().Name + ": " + e.Message);
            }
        }

        // Destroyed enemies drop out of the cache.
        public static void Update()
        {
            // The cache is only swept once it holds more than 200 enemies; destroyed Unity objects
            // compare equal to null, which is how dead keys are found.
            if (attacksOf.Count > 200)
            {
                // Keys are gathered first because a dictionary cannot have entries removed while
                // it is being enumerated.
                var dead = new List<AIActor>();
                foreach (var key in attacksOf.Keys) if (key == null) dead.Add(key);
                foreach (var key in dead) attacksOf.Remove(key);
            }
        }
    }
}
