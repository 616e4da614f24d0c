/*
 * Holds two Harmony-patched statics that need Init with the session and Harmony instance before
 * their patches take effect. DifficultySync picks an enemy health multiplier: the host computes it
 * from party size and config, joiners use the value received through SetFromHost. A postfix on
 * AIActor.Start then raises each eligible enemy's maximum health once, tracked in a set that
 * Update prunes. EffectSync catches status effects that a local bullet applies to a synced enemy,
 * throttles repeats and sends them reliably. A receiver checks the level and enemy kind, then
 * matches the effect against a reflection-built index of effects found on projectiles and pickups.
 * It applies the effect under a flag that stops the prefix from sending it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    /// <summary>
    /// Makes enemies tougher the more players are in the run. The host decides the factor;
    /// joiners use the one the host sends.
    /// </summary>
    public static class DifficultySync
    {
        private static NetSession session;
        /// <summary>
        /// Starts at 1, so a joiner scales nothing until the host's value arrives.
        /// </summary>
        private static float joinerFactor = 1f;
        /// <summary>
        /// Marks health components already scaled, so a second Start call on the same enemy does
        /// not multiply its health again.
        /// </summary>
        private static readonly HashSet<HealthHaver> scaled = new HashSet<HealthHaver>();

        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;
            harmony.PatchAll(typeof(DifficultySync));
        }

        /// <summary>
        /// Returns 1 with no link. Otherwise it counts us plus each remote, and one more when
        /// StandIn is active and its slot's player is not connected: two remotes give 3, or 4 with
        /// the extra.
        /// </summary>
        public static int PartySize()
        {
            if (session == null || session.Link == null)
                return 1;
            int players = 1 + session.Remotes.Count;
            int standIn = StandIn.Active && !session.Players[StandIn.Slot].Connected ? 1 : 0;
            return players + standIn;
        }

        /// <summary>
        /// Returns 1 with no link, or when not connected unless StandIn is active. A joiner returns
        /// the host's value. A host returns 1 when scaling is off, else 1 + perPlayer × (PartySize
        /// − 1), with a negative perPlayer clamped to 0: 0.25 with 3 players gives 1.5.
        /// </summary>
        public static float Factor
        {
            get
            {
                if (session == null || session.Link == null ||
                    (session.Status != NetSession.State.Connected && !StandIn.Active))
                    return 1f;
                if (!session.Link.IsHost)
                    return joinerFactor;
                if (!Plugin.ScaleEnemyHealth.Value)
                    return 1f;
                return 1f + Math.Max(0f, Plugin.HealthPerExtraPlayer.Value) * (PartySize() - 1);
            }
        }

        public static void SetFromHost(float factor)
        {
            // Logs only when the new value differs by more than 0.001, so repeated identical rule
            // messages stay quiet.
            if (Math.Abs(factor - joinerFactor) > 0.001f)
                Plugin.Log.LogInfo("Host's enemy health multiplier: x" + factor.ToString("0.##"));
            joinerFactor = factor;
        }

        /// <summary>
        /// Priority.Last makes this postfix run after other patches on Start, so it sees the max
        /// health they leave.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(AIActor), "Start")]
        [HarmonyPriority(Priority.Last)]
        private static void AfterEnemyStart(AIActor __instance)
        {
            float factor = Factor;
            // Factors up to 1.001 count as no change. Companions and actors that aren't normal
            // enemies are left alone.
            if (factor <= 1.001f || __instance == null || __instance.CompanionOwner != null || !__instance.IsNormalEnemy)
                return;

            HealthHaver health = __instance.healthHaver;
            // HashSet.Add returns false for a component already in the set, which is what blocks
            // double scaling.
            if (health == null || health.IsDead || !scaled.Add(health))
                return;

            // A zero or negative maximum is skipped, since multiplying it would change nothing
            // useful.
            float max = health.GetMaxHealth();
            if (max <= 0f)
                return;

            health.SetHealthMaximum(max * factor, null, true);
            if (health.IsBoss)
                Plugin.Log.LogInfo("Boss " + __instance.name + ": health x" + factor.ToString("0.##") +
                                   " for " + PartySize() + " players.");
        }

        public static void Update()
        {
            // Pruning only starts once the set passes 500 entries, and then removes those that
            // compare equal to null.
            if (scaled.Count > 500)
                scaled.RemoveWhere(h => h == null);
        }
    }

    /// <summary>
    /// Copies status effects that our bullets put on enemies onto the same enemies on the other players' games.
    /// </summary>
    public static class EffectSync
    {
        private static NetSession session;
        /// <summary>
        /// Set while a received effect is being applied, so BeforeApplyEffect does not send that
        /// effect back out.
        /// </summary>
        private static bool applyingRemote;
        /// <summary>
        /// Counters for sent, applied and unmatched effects, only incremented here.
        /// </summary>
        public static int Sent;
        public static int Applied;
        public static int NotFound;

        /// <summary>
        /// Three lookup tiers, from most to least specific: type|name|duration, type|name, and type
        /// alone. Each keeps the first effect found for its key.
        /// </summary>
        private static Dictionary<string, GameActorEffect> exact;
        private static Dictionary<string, GameActorEffect> byName;
        private static Dictionary<string, GameActorEffect> byType;
        /// <summary>
        /// Last send time per enemy-and-effect key, used for the 0.5-second throttle; cleared
        /// outright past 500 entries.
        /// </summary>
        private static readonly Dictionary<string, float> lastSent = new Dictionary<string, float>();
        /// <summary>
        /// Each unknown type/name pair is logged once.
        /// </summary>
        private static readonly HashSet<string> missing = new HashSet<string>();
        /// <summary>
        /// Starts far in the past so the first Find that misses can rebuild the index at once.
        /// </summary>
        private static float lastIndexAt = -1000f;
        /// <summary>
        /// Per-type cache of the reflected effect fields, so each component type is scanned for
        /// fields once.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> effectFields = new Dictionary<Type, FieldInfo[]>();

        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;
            harmony.PatchAll(typeof(EffectSync));
        }

        private static bool Connected
        {
            get { return session != null && session.Status == NetSession.State.Connected; }
        }

        [HarmonyPatch(typeof(GameActor), "ApplyEffect")]
        [HarmonyPrefix]
        private static void BeforeApplyEffect(GameActor __instance, GameActorEffect __0, float __1)
        {
            // Only effects applied while EnemySync reports a local bullet hit are sent, and never
            // while a received effect is being applied.
            if (applyingRemote || !Connected || !EnemySync.LocalBulletHitting || __0 == null)
                return;

            AIActor enemy = __instance as AIActor;
            int id;
            if (enemy == null || enemy.CompanionOwner != null || !EnemySync.TryGetId(enemy, out id))
                return;

            string type = __0.GetType().Name;
            string name = __0.effectIdentifier ?? "";
            // Key for id 12, an effect type named T and identifier "x" is "12|T|x"; a null
            // identifier becomes "".
            string key = id + "|" + type + "|" + name;
            float now = Time.realtimeSinceStartup;
            float last;
            // The same effect on the same enemy within half a second of the last send is dropped.
            if (lastSent.TryGetValue(key, out last) && now - last < 0.5f)
                return;
            if (lastSent.Count > 500)
                lastSent.Clear();
            lastSent[key] = now;

            int level = LevelSync.CurrentLevelCode();
            int kind = EnemySync.KindOf(enemy);
            float duration = __0.duration;
            float amount = __1;
            Sent++;
            // The write order (level, id, kind, type, name, duration, amount) must match the read
            // order in OnEnemyEffect.
            session.SendReliable(MsgType.EnemyEffect, w =>
            {
                w.Write(level);
                w.Write(id);
                w.Write(kind);
                w.Write(type);
                w.Write(name);
                w.Write(duration);
                w.Write(amount);
            });
        }

        public static void OnEnemyEffect(BinaryReader r)
        {
            int level = r.ReadInt32();
            int id = r.ReadInt32();
            int kind = r.ReadInt32();
            string type = r.ReadString();
            string name = r.ReadString();
            float duration = r.ReadSingle();
            float amount = r.ReadSingle();

            // Messages from another level are ignored.
            if (!GameManager.HasInstance || level != LevelSync.CurrentLevelCode())
                return;

            AIActor enemy = EnemySync.ById(id);
            // The kind check drops the message when the id now maps to a different sort of enemy
            // here.
            if (enemy == null || enemy.healthHaver == null || enemy.healthHaver.IsDead || EnemySync.KindOf(enemy) != kind)
                return;

            GameActorEffect effect = Find(type, name, duration);
            if (effect == null)
            {
                NotFound++;
                if (missing.Add(type + "/" + name))
                    Plugin.Log.LogWarning("Another player's " + type + " '" + name + "' isn't known here; not copied onto " + enemy.name + ".");
                return;
            }

            // The finally block clears the flag even if ApplyEffect throws, or later local hits
            // would stop being sent.
            applyingRemote = true;
            try
            {
                enemy.ApplyEffect(effect, amount, null);
                Applied++;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't copy " + type + " onto " + enemy.name + ": " + e.Message);
            }
            finally
            {
                applyingRemote = false;
            }
        }

        /// <summary>
        /// Tries an exact type|name|duration match (duration rounded to 3 decimals, so 3.5 gives
        /// "3.5"), then type|name. If both miss and the index is over 10 seconds old, it rebuilds
        /// and retries. Failing that it returns any indexed effect of the same type, or null.
        /// </summary>
        private static GameActorEffect Find(string type, string name, float duration)
        {
            if (exact == null)
                Index();

            GameActorEffect effect;
            if (exact.TryGetValue(type + "|" + name + "|" + duration.ToString("0.###"), out effect))
                return effect;
            if (byName.TryGetValue(type + "|" + name, out effect))
                return effect;

            if (Time.realtimeSinceStartup - lastIndexAt > 10f)
            {
                Index();
                if (exact.TryGetValue(type + "|" + name + "|" + duration.ToString("0.###"), out effect) ||
                    byName.TryGetValue(type + "|" + name, out effect))
                    return effect;
            }

            return byType.TryGetValue(type, out effect) ? effect : null;
        }

        private static void Index()
        {
            // Rebuilding replaces all three dictionaries, so entries for effects no longer found
            // are dropped.
            lastIndexAt = Time.realtimeSinceStartup;
            exact = new Dictionary<string, GameActorEffect>();
            byName = new Dictionary<string, GameActorEffect>();
            byType = new Dictionary<string, GameActorEffect>();

            int found = 0;
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not just
            // projectiles in the scene.
            foreach (Projectile projectile in Resources.FindObjectsOfTypeAll<Projectile>())
                found += Scan(projectile);

            if (PickupObjectDatabase.Instance != null)
            {
                foreach (PickupObject pickup in PickupObjectDatabase.Instance.Objects)
                {
                    if (pickup == null)
                        continue;
                    // The true argument includes inactive children, so effects on disabled parts
                    // of a pickup are found too.
                    foreach (MonoBehaviour behaviour in pickup.GetComponentsInChildren<MonoBehaviour>(true))
                        found += Scan(behaviour);
                }
            }

            Plugin.Log.LogInfo("Indexed " + exact.Count + " status effects (" + found + " found on bullets and items).");
        }

        /// <summary>
        /// Reads the object's instance fields, public or not, that hold a GameActorEffect or a
        /// generic IList whose first type argument is one. It returns how many non-null effects it
        /// passed to Add. A field that throws on read is skipped.
        /// </summary>
        private static int Scan(object o)
        {
            if (o == null)
                return 0;

            Type type = o.GetType();
            FieldInfo[] fields;
            if (!effectFields.TryGetValue(type, out fields))
            {
                List<FieldInfo> list = new List<FieldInfo>();
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (typeof(GameActorEffect).IsAssignableFrom(field.FieldType) ||
                        (typeof(IList).IsAssignableFrom(field.FieldType) && field.FieldType.IsGenericType &&
                         typeof(GameActorEffect).IsAssignableFrom(field.FieldType.GetGenericArguments()[0])))
                        list.Add(field);
                }
                fields = list.ToArray();
                effectFields[type] = fields;
            }

            int count = 0;
            foreach (FieldInfo field in fields)
            {
                object value;
                try
                {
                    value = field.GetValue(o);
                }
                catch (Exception)
                {
                    continue;
                }

                IList list = value as IList;
                if (list != null)
                {
                    foreach (object item in list)
                        count += Add(item as GameActorEffect);
                }
                else
                {
                    count += Add(value as GameActorEffect);
                }
            }
            return count;
        }

        /// <summary>
        /// The first effect seen for a key wins. Any non-null effect counts 1 even if its keys were
        /// already taken, so the logged "found" total counts occurrences rather than distinct
        /// effects.
        /// </summary>
        private static int Add(GameActorEffect e)
        {
            if (e == null)
                return 0;

            string type = e.GetType().Name;
            string name = e.effectIdentifier ?? "";
            string key = type + "|" + name + "|" + e.duration.ToString("0.###");
            if (!exact.ContainsKey(key))
                exact[key] = e;
            if (!byName.ContainsKey(type + "|" + name))
                byName[type + "|" + name] = e;
            if (!byType.ContainsKey(type))
                byType[type] = e;
            return 1;
        }
    }
}
