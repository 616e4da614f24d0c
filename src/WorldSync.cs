using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    /// <summary>
    /// The stuff you interact with that isn't an enemy or a pickup: breakable pots and crates, and
    /// flippable cover. If you smash a pot, the other player watches it break. If you flip a table,
    /// there's a table over there, and you can both push it around from then on. (The other player's
    /// bullets breaking things for them is handled separately, in <see cref="BulletSync"/>.)
    /// </summary>
    public static class WorldSync
    {
        /// <summary>Two things can only be "the same table" if they were within this many tiles of each other.</summary>
        const float MatchDistance = 0.75f;
        /// <summary>How often moved tables and barrels are reported, at most.</summary>
        const float TableInterval = 0.15f;
        /// <summary>A table or barrel has "really moved" once it has travelled this far from where we last reported it.</summary>
        const float TableMoved = 0.02f;
        /// <summary>How long a table must have been still before its resting position is sent reliably.</summary>
        const float SettleTime = 0.4f;
        /// <summary>Idle tables are re-sent from where they stand every so often, so a missed packet gets
        /// corrected without either of us needing to touch them.</summary>
        const float ResyncInterval = 3f;
        /// <summary>The position kind that marks a kickable object (barrel).</summary>
        const byte KickKind = 4;
        /// <summary>Recent breaks, so the same break isn't applied twice.</summary>
        readonly static List<RecentBreak> recentBreaks = new List<RecentBreak>();

        enum Kind : byte
        {
            Minor = 1,
            Major = 2,
            Table = 3,
        }

        struct RecentBreak
        {
            public string Name;
            public Vector2 Pos;
            public float At;
        }

        class TableInfo
        {
            public Vector2 Home;            // where it was when we first saw it — the identity thereafter
            public Vector2 LastKnown;        // where it is/was; <see cref="TableMoved">a table move</see> is measured from here
            public Vector2? Target;          // the position the other player reported, to glide towards
            public bool RemotelyKicked;      // ours is moving too, because we've just replayed a kick from the other player
            public Vector2? Final;           // its settled position, to snap to once the smoothing has caught up
            /// <summary>Realtime when we last moved it (-1 = never).</summary>
            public float MovedAt = -1f;
            public bool SettleSent = true;
            public float RemotePushAt = -1f;  // realtime another player was demonstrably pushing it along
        }
        readonly static Dictionary<FlippableCover, TableInfo> tables = new Dictionary<FlippableCover, TableInfo>();
        readonly static Dictionary<KickableObject, TableInfo> barrels = new Dictionary<KickableObject, TableInfo>();
        static readonly MethodInfo kickMethod = AccessTools.Method(typeof(KickableObject), "Kick");
        static NetSession session;
        /// <summary>True while this peer is replaying something the OTHER peer did, so it isn't sent straight back.</summary>
        static bool applyingRemote;
        static float nextResync;
        /// <summary>The floor the tables above belong to. They carry over between floors otherwise, and an
        /// entry left over from a table that no longer exists would match nothing.</summary>
        static Dungeon tablesFloor;
        /// <summary>When the tables and barrels are next turned up by scanning. Room changes do it anyway,
        /// this is just a gentle safety net in case a table is ever spawned without a room transition.</summary>
        static float nextTableScan;
        static float nextTableSend;
        /// <summary>The room the last scan ran in, to scan once per room rather than every frame.</summary>
        static RoomHandler lastScanRoom;
        /// <summary>When we last complained that a table's position didn't match any table we know, to stop a
        /// log spammed by the same mismatch every 150 ms.</summary>
        static float nextMissingLog;

        // ---------------------------------------------------------------- breakables

        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;
            harmony.PatchAll(typeof(WorldSync));
        }

        static bool Connected { get { return session != null && session.Status == NetSession.State.Connected; } }

        static string BaseName(GameObject go) { return go.name.Replace("(Clone)", "").Trim(); }

        [HarmonyPatch(typeof(MinorBreakable), "Break", new Type[] { typeof(Vector2) })]
        [HarmonyPrefix]
        static void BeforeMinorBreak(MinorBreakable __instance, out bool __state) { __state = __instance.IsBroken; }
        [HarmonyPatch(typeof(MinorBreakable), "Break", new Type[] { typeof(Vector2) })]
        [HarmonyPostfix]
        static void AfterMinorBreak(MinorBreakable __instance, Vector2 direction, bool __state)
        {
            if (!__state && __instance.IsBroken) SendBreak(Kind.Minor, __instance.gameObject, __instance.transform.position, direction);
        }

        // Some callers call Break() with no direction at all.
        [HarmonyPatch(typeof(MinorBreakable), "Break", new Type[] { })]
        [HarmonyPrefix]
        static void BeforeMinorBreakNoDir(MinorBreakable __instance, out bool __state) { __state = __instance.IsBroken; }
        [HarmonyPatch(typeof(MinorBreakable), "Break", new Type[] { })]
        [HarmonyPostfix]
        static void AfterMinorBreakNoDir(MinorBreakable __instance, bool __state)
        {
            if (!__state && __instance.IsBroken) SendBreak(Kind.Minor, __instance.gameObject, __instance.transform.position, Vector2.zero);
        }

        // Major breakables (crates, barrels, bookshelves…). Tables break through here too; those are
        // announced from DestroyCover instead, by their home position.
        [HarmonyPatch(typeof(MajorBreakable), "Break")]
        [HarmonyPrefix]
        static void BeforeMajorBreak(MajorBreakable __instance, out bool __state) { __state = __instance.IsDestroyed; }
        [HarmonyPatch(typeof(MajorBreakable), "Break")]
        [HarmonyPostfix]
        static void AfterMajorBreak(MajorBreakable __instance, Vector2 sourceDirection, bool __state)
        {
            // Tables are also MajorBreakables, but they are announced from DestroyCover by their
            // home position, so they are skipped here.
            if (!__state && __instance.IsDestroyed && __instance.GetComponent<FlippableCover>() == null)
                SendBreak(Kind.Major, __instance.gameObject, __instance.transform.position, sourceDirection);
        }

        [HarmonyPatch(typeof(FlippableCover), "DestroyCover", new Type[] { typeof(bool), typeof(IntVector2?) })]
        [HarmonyPostfix]
        static void AfterDestroyCover(FlippableCover __instance)
        {
            TableInfo info;
            // Only tables we track can be announced, because the message identifies them by home
            // position.
            if (tables.TryGetValue(__instance, out info))
                SendBreak(Kind.Table, __instance.gameObject, info.Home, Vector2.zero);
        }

        static void RememberBreak(string name, Vector2 pos)
        {
            float now = Time.realtimeSinceStartup;
            // Entries older than 10 s are dropped first. If 300 still remain, the oldest is
            // dropped so the list stays at 301 at most.
            recentBreaks.RemoveAll(b => now - b.At > 10f);
            if (recentBreaks.Count > 300) recentBreaks.RemoveAt(0);
            recentBreaks.Add(new RecentBreak { Name = name, Pos = pos, At = now });
        }

        static bool BrokeHereLately(string name, Vector2 pos)
        {
            float now = Time.realtimeSinceStartup;
            foreach (RecentBreak b in recentBreaks)
                if (now - b.At < 10f && b.Name == name && Vector2.Distance(b.Pos, pos) < MatchDistance) return true;
            return false;
        }

        static void SendBreak(Kind kind, GameObject go, Vector2 pos, Vector2 direction)
        {
            if (!Connected) return;
            string name = BaseName(go);
            // The break is remembered even while replaying a remote one. That way a Break
            // triggered by our own replay, or by the game on its own, is not applied a second
            // time.
            RememberBreak(name, pos);
            // Don't bother our friend telling us what we told it.
            if (applyingRemote || BulletSync.RemoteBulletColliding || EnemySync.RemoteBulletHitting) return;
            string level = LevelSync.CurrentLevelKey();
            session.SendReliable(MsgType.Break, w =>
            {
                w.Write(level); w.Write((byte)kind); w.Write(name);
                w.Write(pos.x); w.Write(pos.y); w.Write(direction.x); w.Write(direction.y);
            });
        }

        public static void OnBreak(BinaryReader r)
        {
            string level = r.ReadString();
            Kind kind = (Kind)r.ReadByte();
            string name = r.ReadString();
            Vector2 pos = new Vector2(r.ReadSingle(), r.ReadSingle());
            Vector2 direction = new Vector2(r.ReadSingle(), r.ReadSingle());
            if (level != LevelSync.CurrentLevelKey()) return;

            applyingRemote = true;
            try
            {
                // Already broken here a moment ago, so don't break it again.
                if (kind != Kind.Table && BrokeHereLately(name, pos)) return;

                if (kind == Kind.Minor)
                {
                    MinorBreakable b = Nearest<MinorBreakable>(name, pos, c => !c.IsBroken);
                    if (b != null) b.Break(direction);
                    else ExplainMiss<MinorBreakable>(kind, name, pos);
                }
                else if (kind == Kind.Major)
                {
                    MajorBreakable b = Nearest<MajorBreakable>(name, pos, c => !c.IsDestroyed);
                    if (b != null) b.Break(direction);
                    else ExplainMiss<MajorBreakable>(kind, name, pos);
                }
                else
                {
                    FlippableCover t = TableAtHome(name, pos);
                    if (t != null && !t.IsBroken) t.DestroyCover();
                }
            }
            finally { applyingRemote = false; }
        }

        /// <summary>Says, in the log, why a break message wasn't applied, naming the nearest live object
        /// of this type, if any.</summary>
        static void ExplainMiss<T>(Kind kind, string name, Vector2 pos) where T : Component
        {
            T nearest = null;
            float nearestDist = float.MaxValue;
            foreach (T c in UnityEngine.Object.FindObjectsOfType(typeof(T)))
            {
                if (c == null) continue;
                float d = Vector2.Distance(c.transform.position, pos);
                if (d < nearestDist) { nearest = c; nearestDist = d; }
            }
            Plugin.Log.LogWarning("Partner broke " + kind + " '" + name + "' at " + pos +
                  " but we have no unbroken match. Closest " + typeof(T).Name + ": " + (nearest != null
                      ? "'" + BaseName(nearest.gameObject) + "' " + nearestDist.ToString("F2") + " away" : "none"));
        }

        static T Nearest<T>(string name, Vector2 pos, Predicate<T> ok) where T : Component
        {
            T best = null;
            // Starting from MatchDistance means nothing 0.75 tiles away or further is ever
            // returned. A miss gives null.
            float bestDist = MatchDistance;
            foreach (T c in UnityEngine.Object.FindObjectsOfType(typeof(T)))
            {
                if (c == null || !ok(c) || BaseName(c.gameObject) != name) continue;
                float d = Vector2.Distance(c.transform.position, pos);
                if (d < bestDist) { best = c; bestDist = d; }
            }
            return best;
        }

        // ---------------------------------------------------------------- tables

        // A flip is announced with the table's home position as its identity, and replayed on the
        // other peer's matching table in the same direction.
        [HarmonyPatch(typeof(FlippableCover), "Flip", new Type[] { typeof(DungeonData.Direction) })]
        [HarmonyPostfix]
        static void AfterFlip(FlippableCover __instance, DungeonData.Direction flipDirection)
        {
            if (applyingRemote || !Connected) return;
            // Flipping can happen before any scan has seen the table, so it is tracked here first
            // and tables[__instance] always exists below.
            bool wasTracked = tables.ContainsKey(__instance);
            TrackTable(__instance);
            TableInfo info = tables[__instance];
            Plugin.Log.LogInfo("Flipped table '" + BaseName(__instance.gameObject) + "' (home " + info.Home +
                  ", tracked before: " + wasTracked + ", pushable now: " + (__instance.specRigidbody != null && __instance.specRigidbody.CanBePushed) + ").");

            string level = LevelSync.CurrentLevelKey();
            string name = BaseName(__instance.gameObject);
            Vector2 home = info.Home;
            session.SendReliable(MsgType.TableFlip, w =>
            {
                w.Write(level); w.Write(name); w.Write(home.x); w.Write(home.y); w.Write((int)flipDirection);
            });
        }

        public static void OnTableFlip(BinaryReader r)
        {
            string level = r.ReadString();
            string name = r.ReadString();
            Vector2 home = new Vector2(r.ReadSingle(), r.ReadSingle());
            DungeonData.Direction direction = (DungeonData.Direction)r.ReadInt32();
            if (level != LevelSync.CurrentLevelKey()) return;

            FlippableCover t = TableAtHome(name, home);
            // Already flipped or broken tables are left alone, so a repeated flip message does
            // nothing.
            if (t == null || t.IsFlipped || t.IsBroken) return;
            applyingRemote = true;
            try { t.Flip(direction); }
            finally { applyingRemote = false; }
        }

        // A kick is mirrored by replaying the same Kick call on the other peer's barrel, with the
        // partner's body as the kicker, rather than forcing its final position outright.
        [HarmonyPatch(typeof(KickableObject), "Kick")]
        [HarmonyPostfix]
        static void AfterKick(KickableObject __instance, SpeculativeRigidbody kickerRigidbody)
        {
            // Kicks with no kicker body are not sent, since the replay needs a kicker.
            if (applyingRemote || !Connected || kickerRigidbody == null) return;
            TrackBarrel(__instance);
            barrels[__instance].RemotelyKicked = false;  // a fresh local kick, now
            Vector2 home = barrels[__instance].Home;
            Vector2 kicker = kickerRigidbody.UnitCenter;
            string level = LevelSync.CurrentLevelKey();
            string name = BaseName(__instance.gameObject);
            session.SendReliable(MsgType.Kick, w =>
            {
                w.Write(level); w.Write(name);
                w.Write(home.x); w.Write(home.y);   // which barrel, by where it stood (its identity)
                w.Write(kicker.x); w.Write(kicker.y);
            });
        }

        public static void OnKick(BinaryReader r)
        {
            string level = r.ReadString();
            string name = r.ReadString();
            Vector2 home = new Vector2(r.ReadSingle(), r.ReadSingle());
            // These two floats must still be read to consume the message. The replay uses our copy
            // of the partner's body as the kicker instead.
            r.ReadSingle(); r.ReadSingle();   // the sender's own kicker position — ignored below
            if (level != LevelSync.CurrentLevelKey()) return;
            KickableObject barrel = BarrelAtHome(name, home);
            SpeculativeRigidbody kicker = TargetSync.PartnerBody;
            if (barrel == null || kicker == null) return;
            applyingRemote = true;
            // Set before the Kick call so CollectMoved ignores the barrel's replayed motion. Only
            // a local kick in AfterKick clears it again.
            barrels[barrel].RemotelyKicked = true;   // its own motion over the next few frames is a copy of ours
            try
            {
                try { kickMethod.Invoke(barrel, new object[] { kicker }); }
                catch (Exception e) { Plugin.Log.LogWarning("Couldn't replay partner's kick: " + e.Message); }
            }
            finally { applyingRemote = false; }
        }

        static void TrackBarrel(KickableObject k)
        {
            if (k == null || barrels.ContainsKey(k)) return;
            TableInfo t = new TableInfo();
            t.Home = k.transform.position;
            t.LastKnown = t.Home;
            barrels[k] = t;
        }

        static KickableObject BarrelAtHome(string name, Vector2 home)
        {
            KickableObject best = null;
            float bestDist = MatchDistance;
            foreach (KeyValuePair<KickableObject, TableInfo> kv in barrels)
            {
                if (kv.Key == null || BaseName(kv.Key.gameObject) != name) continue;
                float d = Vector2.Distance(kv.Value.Home, home);
                if (d < bestDist) { best = kv.Key; bestDist = d; }
            }
            return best;
        }

        /// <summary>Reports tables and barrels that have settled, plus a periodic resend of every idle
        /// table from where it stands, so the other peer snaps to it whether or not an earlier packet
        /// arrived.</summary>
        static void SendSettledAndResync(float now)
        {
            List<Component> send = new List<Component>();
            List<TableInfo> infos = new List<TableInfo>();
            bool resync = now >= nextResync;
            if (resync) nextResync = now + ResyncInterval;

            foreach (KeyValuePair<FlippableCover, TableInfo> kv in tables)
            {
                TableInfo t = kv.Value;
                if (kv.Key == null || kv.Key.IsBroken) continue;
                // Tables still gliding towards a reported spot are skipped, and so are tables we
                // have never moved ourselves (MovedAt is -1). This keeps each peer from echoing
                // the other's positions back as its own.
                if (t.Target.HasValue || t.MovedAt < 0f) continue;
                // SettleSent is set false only by CollectMoved, so each local move produces one
                // reliable settle message, sent SettleTime (0.4 s) after the last motion was seen.
                bool justSettled = !t.SettleSent && now - t.MovedAt > SettleTime;
                if (!justSettled && !resync) continue;
                if (justSettled) t.SettleSent = true;
                send.Add(kv.Key); infos.Add(t);
                // At most 40 tables go into one message. The rest wait for a later settle or
                // resync pass.
                if (send.Count >= 40) break;
            }
            if (send.Count == 0) return;

            string level = LevelSync.CurrentLevelKey();
            session.SendReliable(MsgType.TablePositions, w =>
            {
                w.Write(level);
                w.Write((ushort)send.Count);
                for (int i = 0; i < send.Count; i++)
                {
                    // Always the table kind. Barrels are never resent here, so only their
                    // unreliable moving updates carry their position.
                    w.Write((byte)Kind.Table);
                    w.Write(BaseName(send[i].gameObject));
                    w.Write(infos[i].Home.x); w.Write(infos[i].Home.y);
                    Vector2 p = Pos(send[i]);
                    w.Write(p.x); w.Write(p.y);
                }
            });
        }

        static void Glide<T>(Dictionary<T, TableInfo> items) where T : BraveBehaviour
        {
            foreach (KeyValuePair<T, TableInfo> kv in items)
            {
                T t = kv.Key;
                TableInfo info = kv.Value;
                if (t == null || !info.Target.HasValue) continue;
                Vector2 gap = info.Target.Value - Pos(t);
                // 0.0001 is the square of 0.01 tiles. Once the object is that close it counts as
                // arrived, and clearing Target lets CollectMoved and SendSettledAndResync consider
                // it again.
                if (gap.sqrMagnitude < 0.0001f) { info.Target = null; continue; }
                // Close a share of the gap each frame, or all of it once the step would be tiny.
                Vector2 step = gap * Mathf.Min(1f, Time.deltaTime * 10f);
                // A step under 0.01 tiles long would leave the glide creeping towards the target
                // for many frames. Taking the whole gap instead lets the check above clear Target
                // on the next frame.
                if (step.sqrMagnitude < 0.0001f) step = gap;
                MoveBy(t, step);
                info.LastKnown = Pos(t);
            }
        }

        /// <summary>Whether someone else is demonstrably pushing this table along: another player's feet
        /// are nearer to it than our own primary player.</summary>
        static bool PushedByOther(Component table)
        {
            PlayerController primary = GameManager.Instance.PrimaryPlayer;
            BraveBehaviour body = table as BraveBehaviour;
            // A table's centre comes from its rigidbody when it has one, and from its transform
            // otherwise. With no primary player, any other player's feet count as nearer.
            Vector2 centre = body != null && body.specRigidbody != null ? body.specRigidbody.UnitCenter : (Vector2)table.transform.position;
            float dist = primary != null ? Vector2.Distance(primary.specRigidbody != null ? primary.specRigidbody.UnitBottomCenter : (Vector2)primary.transform.position, centre) : float.MaxValue;
            for (int i = 0; i < Protocol.MaxPlayers; i++)
            {
                Vector2 feet;
                if (TablePush.TryGetFeet(i, out feet) && Vector2.Distance(feet, centre) < dist) return true;
            }
            return false;
        }

        /// <summary>Once nobody else is pushing a table any more, glide it to the last position we were
        /// told while they were.</summary>
        static void ApplyFinals()
        {
            float now = Time.realtimeSinceStartup;
            foreach (KeyValuePair<FlippableCover, TableInfo> kv in tables)
            {
                TableInfo info = kv.Value;
                if (!info.Final.HasValue || kv.Key == null) continue;
                // While another player pushed this table within the last SettleTime, hold the
                // final position back. Gliding now would fight their push.
                if (info.RemotePushAt >= 0f && now - info.RemotePushAt < SettleTime) continue;
                // The table only glides when it is more than 0.02 tiles from the final spot. Final
                // is cleared either way, so it is applied once.
                if ((Pos(kv.Key) - info.Final.Value).sqrMagnitude > TableMoved * TableMoved) info.Target = info.Final;
                info.Final = null;
            }
        }

        /// <summary>Gathers the tables and barrels we have moved ourselves since they were last reported.
        /// A table being pushed by another player is only noted, not reported.</summary>
        static void CollectMoved<T>(Dictionary<T, TableInfo> items, byte kind, List<Component> moved, List<TableInfo> infos, List<byte> kinds) where T : Component
        {
            foreach (KeyValuePair<T, TableInfo> kv in items)
            {
                TableInfo info = kv.Value;
                // Objects gliding to a remote position or replaying a remote kick are moving
                // because of the other peer. Reporting them would send that motion straight back.
                if (kv.Key == null || info.Target.HasValue || info.RemotelyKicked) continue;
                // Drifts no longer than TableMoved are not reported.
                if ((Pos(kv.Key) - info.LastKnown).sqrMagnitude <= TableMoved * TableMoved) continue;
                // MovedAt and RemotePushAt both start at -1, so the first move ever always counts
                // as "first in a while". After that, the log line appears only when the object has
                // been still for over a second.
                bool firstInAWhile = Time.realtimeSinceStartup - Mathf.Max(info.MovedAt, info.RemotePushAt) > 1f;
                // Only tables are checked for pushing by another player. If someone else is closer
                // to the table than we are, the motion is theirs: we update LastKnown so it isn't
                // reported, and we note the time.
                if (kind == (byte)Kind.Table && PushedByOther(kv.Key))
                {
                    if (firstInAWhile)
                        Plugin.Log.LogInfo("Table '" + BaseName(kv.Key.gameObject) + "' (home " + info.Home + ") is being pushed here by another player.");
                    info.LastKnown = Pos(kv.Key);
                    info.RemotePushAt = Time.realtimeSinceStartup;
                }
                else
                {
                    if (firstInAWhile)
                        Plugin.Log.LogInfo((kind != (byte)Kind.Table ? "Barrel '" : "Table '") + BaseName(kv.Key.gameObject) + "' (home " + info.Home + ") moved by us; reporting its position.");
                    info.LastKnown = Pos(kv.Key);
                    info.MovedAt = Time.realtimeSinceStartup;
                    info.SettleSent = false;
                    moved.Add(kv.Key);
                    infos.Add(info);
                    kinds.Add(kind);
                }
            }
        }

        /// <summary>What actually gets moved: a table's own rigidbody when it has one, otherwise the
        /// object itself.</summary>
        static Transform Mover(Component c)
        {
            FlippableCover cover = c as FlippableCover;
            if (cover != null && cover.specRigidbody != null) return cover.specRigidbody.transform;
            return c.transform;
        }

        /// <summary>Where an object stands, for telling "it moved" from "it's still where it was".</summary>
        static Vector2 Pos(Component c)
        {
            return Mover(c).position;
        }

        /// <summary>Moves a table by a small amount, keeping everything that reads where it ended up —
        /// sprite, shadow, and (for tables that have one of their own) its collider — up to date. Without
        /// the collider bit, a table would glide along beautifully while still blocking the player and
        /// bullets where it was standing until the glide finished.</summary>
        static void MoveBy(Component c, Vector2 step)
        {
            Transform mover = Mover(c);
            mover.position += new Vector3(step.x, step.y, 0f);
            BraveBehaviour body = c as BraveBehaviour;
            // Reinitialize keeps the collider in line with the moved transform.
            if (body != null && body.specRigidbody != null) body.specRigidbody.Reinitialize();
            // Keep the sprite's and shadow's depth sorting in line with the new position.
            FlippableCover flipped = c as FlippableCover;
            if (flipped != null)
            {
                if (flipped.sprite != null) flipped.sprite.UpdateZDepth();
                // The shadow is put back under the sprite so the two don't drift apart while
                // gliding.
                if (flipped.shadowSprite != null && flipped.sprite != null) { flipped.shadowSprite.transform.localPosition = flipped.sprite.transform.localPosition; flipped.shadowSprite.UpdateZDepth(); }
            }
        }

        /// <summary>What a tracked table is doing, for the log.</summary>
        public static string Describe(FlippableCover t)
        {
            TableInfo info;
            if (!tables.TryGetValue(t, out info)) return "no (" + tables.Count + " tables known)";
            return "home " + info.Home + ", last " + info.LastKnown + ", moved at " + info.MovedAt +
                   ", remote push at " + info.RemotePushAt;
        }

        static void TrackTable(FlippableCover t)
        {
            // A table moved before we first saw it is tracked from wherever it ended up.
            if (t == null || tables.ContainsKey(t)) return;
            TableInfo info = new TableInfo();
            info.Home = t.transform.position;
            info.LastKnown = Pos(t);
            tables[t] = info;
        }

        static FlippableCover TableAtHome(string name, Vector2 home)
        {
            FlippableCover best = null;
            float bestDist = MatchDistance;
            foreach (KeyValuePair<FlippableCover, TableInfo> kv in tables)
            {
                if (kv.Key == null || BaseName(kv.Key.gameObject) != name) continue;
                float d = Vector2.Distance(kv.Value.Home, home);
                if (d < bestDist) { best = kv.Key; bestDist = d; }
            }
            return best;
        }

        /// <summary>Turns up any tables and barrels we don't yet know about, starting afresh on a new floor.
        /// Done per room change (and now and then), not every frame.</summary>
        static void ScanTables()
        {
            Dungeon floor = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
            // Tables and barrels from an earlier floor are dropped, so a leftover entry can't
            // match a new floor's object at a similar position.
            if (floor != tablesFloor)
            {
                tables.Clear();
                barrels.Clear();
                tablesFloor = floor;
            }
            foreach (FlippableCover table in UnityEngine.Object.FindObjectsOfType(typeof(FlippableCover)))
                TrackTable(table);
            foreach (KickableObject barrel in UnityEngine.Object.FindObjectsOfType(typeof(KickableObject)))
                TrackBarrel(barrel);
        }

        public static void Update()
        {
            if (!Connected || !GameManager.HasInstance || GameManager.Instance.IsLoadingLevel) return;
            float now = Time.realtimeSinceStartup;
            GameManager gm = GameManager.Instance;
            PlayerController primary = gm.PrimaryPlayer;
            RoomHandler room = primary != null ? primary.CurrentRoom : null;
            if (room != lastScanRoom || gm.Dungeon != tablesFloor || now >= nextTableScan)
            {
                lastScanRoom = room;
                // A room change or new floor rescans at once. Otherwise a rescan happens every 15
                // s as a fallback.
                nextTableScan = now + 15f;
                ScanTables();
            }
            // Finals are turned into targets before gliding, so a released push starts gliding on
            // the same frame.
            ApplyFinals();
            Glide(tables);
            Glide(barrels);

            if (now < nextTableSend) return;
            nextTableSend = now + TableInterval;

            List<Component> moved = new List<Component>();
            List<TableInfo> infos = new List<TableInfo>();
            List<byte> kinds = new List<byte>();   // Kind.Table = flippable cover (table), KickKind = kickable object (barrel)
            CollectMoved(tables, (byte)Kind.Table, moved, infos, kinds);
            CollectMoved(barrels, KickKind, moved, infos, kinds);
            // The reliable settle/resync send runs on the same 0.15 s tick as moving updates, even
            // when nothing moved.
            SendSettledAndResync(now);
            if (moved.Count == 0) return;

            string level = LevelSync.CurrentLevelKey();
            session.SendUnreliable(MsgType.TablePositions, w =>
            {
                w.Write(level);
                w.Write((ushort)moved.Count);
                for (int i = 0; i < moved.Count; i++)
                {
                    w.Write(kinds[i]);
                    w.Write(BaseName(moved[i].gameObject));
                    w.Write(infos[i].Home.x); w.Write(infos[i].Home.y);
                    Vector2 p = Pos(moved[i]);
                    w.Write(p.x); w.Write(p.y);
                }
            });
        }

        public static void OnTablePositions(BinaryReader r)
        {
            string level = r.ReadString();
            int count = r.ReadUInt16();
            // Each entry is kind byte, name, home x/y and position x/y, in the same order the
            // senders write them.
            bool here = level == LevelSync.CurrentLevelKey();
            for (int i = 0; i < count; i++)
            {
                byte kind = r.ReadByte();
                string name = r.ReadString();
                Vector2 home = new Vector2(r.ReadSingle(), r.ReadSingle());
                Vector2 at = new Vector2(r.ReadSingle(), r.ReadSingle());
                // Every entry is still read even when the level differs, so the reader stays
                // aligned with the stream. Entries for another level are just ignored.
                if (!here) continue;
                if (kind == KickKind)
                {
                    KickableObject barrel = BarrelAtHome(name, home);
                    // A barrel with no match is ignored silently. Only missing tables are logged,
                    // and at most once every 2 seconds.
                    if (barrel != null) barrels[barrel].Target = at;
                    continue;
                }
                FlippableCover t = TableAtHome(name, home);
                if (t == null || t.IsBroken)
                {
                    if (t == null && Time.realtimeSinceStartup >= nextMissingLog)
                    {
                        nextMissingLog = Time.realtimeSinceStartup + 2f;
                        Plugin.Log.LogWarning("Got a position for table '" + name + "' (home " + home + ") but we have no such table (" + tables.Count + " known).");
                    }
                    continue;
                }
                TableInfo info = tables[t];
                // If we moved this table ourselves within the last 0.4 s, our own position wins,
                // and incoming positions are dropped until it settles.
                if (info.MovedAt >= 0f && Time.realtimeSinceStartup - info.MovedAt < SettleTime) continue;
                // While another player is pushing it here, keep the latest position for when they stop;
                // otherwise glide to it if it's noticeably off.
                if (info.RemotePushAt >= 0f && Time.realtimeSinceStartup - info.RemotePushAt < 2f) info.Final = at;
                else if ((Pos(t) - at).sqrMagnitude > TableMoved * TableMoved) info.Target = at;
            }
        }

    }
}
