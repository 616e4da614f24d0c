using System.Collections.Generic;
using System.IO;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline;

/// <summary>
/// Keeps the enemies of a shared floor in step between players.
///
/// Each enemy gets a number from its room's index and its spawn order in that room,
/// which both sides build the same way. Damage and deaths are relayed on the reliable
/// channel; the player who runs a room sends position, health, target and velocity
/// snapshots of its enemies on the unreliable channel, and the other sides steer their
/// copies toward them.
/// </summary>
public static class EnemySync
{
    // 15 Hz snapshots.
    const float StateInterval = 1f / 15f;
    // Damage large enough to kill any enemy.
    const float KillHealth = 1_000_000;

    /// <summary>Velocity added per unit of position error while steering a body.</summary>
    const float FollowGain = 5f;      // per second
    /// <summary>A position error this big is not steered: the body is moved.</summary>
    const float SnapDistance = 4f;    // game units
    /// <summary>Below this a body that isn't steered is left where it is.</summary>
    const float SettleDistance = 0.25f;

    /// <summary>
    /// Share of the position error closed per second when a body can't be steered.
    /// </summary>
    const float PullSpeed = 6f;

    static NetSession? session;
    static Dungeon? currentDungeon;
    static float nextStateAt;

    // Set while damage that somebody else reported is applied, so the ApplyDamage
    // hooks know not to report it again.
    static bool applyingRemote;
    // Set while a room is unsealed on another player's account.
    static bool applyingRemoteRoom;
    // Set while a bullet from another player, or from us, is hitting.
    public static bool RemoteBulletHitting;
    public static bool LocalBulletHitting;

    public static void Init(NetSession netSession, Harmony harmony)
    {
        session = netSession;
        // PatchAll applies every Harmony-attributed method in this class, so each hook is live
        // once Init has run.
        harmony.PatchAll(typeof(EnemySync));
    }

    static bool Connected => session != null && session.Status == NetSession.State.Connected;

    // ── enemy registry ────────────────────────────────────────────────────────

    // Both sides walk the same room list in the same order, and each room registers
    // the same enemies in the same order — so room×counter numbers the same enemies.
    // Deaths are therefore stored as the number itself, which works even if the
    // peer's report arrives before this side has built the enemy.
    static readonly Dictionary<AIActor, int> idOf = new Dictionary<AIActor, int>();
    static readonly Dictionary<int, AIActor> byId = new Dictionary<int, AIActor>();

    static readonly Dictionary<RoomHandler, int> roomCounters = new Dictionary<RoomHandler, int>();
    static readonly HashSet<int> deadIds = new HashSet<int>();
    static readonly List<AIActor> killQueue = new List<AIActor>();
    static readonly Dictionary<AIActor, float> queuedAt = new Dictionary<AIActor, float>();

    // Whether this player runs each room's enemies — cached for one frame.
    static readonly Dictionary<RoomHandler, bool> leads = new Dictionary<RoomHandler, bool>();
    static int leadFrame = -1;

    static void CheckFloor()
    {
        Dungeon? floor = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
        if (floor == currentDungeon) return;

        currentDungeon = floor;
        // A new floor rebuilds every room list, so all numbers, deaths, corrections and
        // cleared-room records from the old floor are dropped together.
        idOf.Clear(); byId.Clear(); roomCounters.Clear(); deadIds.Clear();
        killQueue.Clear(); queuedAt.Clear(); corrections.Clear(); driven.Clear();
        clearedSent.Clear();
        clearedByOthers.Clear();
    }

    [HarmonyPatch(typeof(RoomHandler), nameof(RoomHandler.RegisterEnemy))]
    [HarmonyPostfix]
    static void AfterRegisterEnemy(RoomHandler __instance, AIActor enemy)
    {
        if (enemy == null || !GameManager.HasInstance || GameManager.Instance.Dungeon == null) return;
        CheckFloor();
        // An enemy registered twice keeps its first number and does not use up another counter
        // value. Otherwise every later enemy in the room would be numbered one higher than on the
        // other side.
        if (idOf.ContainsKey(enemy)) return;

        int room = GameManager.Instance.Dungeon.data.rooms.IndexOf(__instance);
        if (room < 0) return;

        // A room not yet in the dictionary reads as counter 0, so its first enemy gets room*1000 +
        // 0.
        roomCounters.TryGetValue(__instance, out int counter);
        roomCounters[__instance] = counter + 1;

        // For example, the eighth enemy registered in room 3 (counter 7) gets 3007. The number
        // depends only on room index and registration order, so it matches on every side that
        // builds the room the same way.
        int id = (room * 1000) + counter;
        idOf[enemy] = id;
        byId[id] = enemy;

        // A death was reported for this number before the enemy existed here —
        // queue it to be taken down.
        if (deadIds.Contains(id))
        {
            killQueue.Add(enemy);
            queuedAt[enemy] = Time.realtimeSinceStartup;
        }
    }

    public static bool TryGetId(AIActor a, out int id)
    {
        id = 0;
        return a != null && idOf.TryGetValue(a, out id);
    }

    public static AIActor? ById(int id) => byId.TryGetValue(id, out AIActor? value) ? value : null;

    /// <summary>
    /// Whether this player runs the enemy's room: true when not connected or the enemy
    /// has no room, otherwise when this player is in charge of the room and no living
    /// lower-slot player stands in it.
    /// </summary>
    public static bool LeadsEnemy(AIActor? a)
    {
        if (!Connected || a == null) return true;

        RoomHandler? room = a.ParentRoom;
        // The cache is emptied on the first call of each frame, before the null-room check, so
        // stale answers never survive past one frame.
        if (Time.frameCount != leadFrame) { leadFrame = Time.frameCount; leads.Clear(); }
        if (room == null) return true;
        if (!leads.TryGetValue(room, out bool leading))
        {
            // This uses the same rule as the snapshot sender in Update, so whoever sends states is
            // also the one treated as leading.
            leading = InCharge(room) && !LowerPlayerInRoom(room);
            leads[room] = leading;
        }
        return leading;
    }

    /// <summary>
    /// Moves <paramref name="a"/> so its rigidbody center is at <paramref name="center"/>.
    /// </summary>
    public static void PlaceAt(AIActor a, Vector2 center)
    {
        if (a == null || a.specRigidbody == null) return;

        Vector2 delta = center - a.specRigidbody.UnitCenter;
        if (delta.sqrMagnitude < 0.01f) return;

        a.transform.position += new Vector3(delta.x, delta.y, 0f);
        a.specRigidbody.Reinitialize();
        // Any pull against the old position is now wrong; the next snapshot re-establishes it.
        corrections.Remove(a);
        Release(a);
    }

    static AIActor? Find(int id, string guid)
    {
        if (!byId.TryGetValue(id, out AIActor? a) || a == null || a.healthHaver == null || a.healthHaver.IsDead)
            return null;
        // If the kinds differ, the two sides built this room differently and acting
        // on the number's enemy would be arbitrary.
        return a.EnemyGuid == guid ? a : null;
    }

    [HarmonyPatch(typeof(HealthHaver), nameof(HealthHaver.ApplyDamage))]
    [HarmonyPrefix]
    static bool BeforeApplyDamage(HealthHaver __instance, out float __state)
    {
        __state = -1f;
        if (__instance.aiActor != null && Connected && !applyingRemote)
        {
            // Another player's bullet: its damage arrives as a message instead.
            if (RemoteBulletHitting) return false;
            // A ghost deals no damage to enemies.
            if (LocalIsGhost) return false;
        }

        // __state stays -1 for a target that was already dead, and the postfix then reports
        // nothing. A hit on a corpse can't send a second death.
        if (!__instance.IsDead)
            __state = __instance.GetCurrentHealth();
        return true;
    }

    static bool LocalIsGhost
    {
        get
        {
            PlayerController? me = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            return me != null && (me.IsGhost || me.healthHaver.IsDead);
        }
    }

    [HarmonyPatch(typeof(HealthHaver), nameof(HealthHaver.ApplyDamage))]
    [HarmonyPostfix]
    static void AfterApplyDamage(HealthHaver __instance, DamageCategory __4, float __state)
    {
        if (applyingRemote || !Connected) return;
        if (__instance.aiActor == null || __state < 0) return;
        if (!idOf.TryGetValue(__instance.aiActor, out int id)) return;

        // Health before minus health after. For example, 30 before and 22 after gives 8 dealt. An
        // absorbed hit gives 0 and sends nothing.
        float dealt = __state - __instance.GetCurrentHealth();
        int level = LevelSync.CurrentLevelCode();
        string guid = __instance.aiActor.EnemyGuid;

        if (__instance.IsDead)
        {
            deadIds.Add(id);
            // A collision-category death is reported only if our own bullet was hitting or we run
            // the enemy's room. Every other category of death is always reported.
            if (__4 != DamageCategory.Collision || LocalBulletHitting || LeadsEnemy(__instance.aiActor))
                session!.SendReliable(MsgType.EnemyDied, w => { w.Write(level); w.Write(id); w.Write(guid); });
        }
        else if (dealt > 0 && LocalBulletHitting)
        {
            session!.SendReliable(MsgType.EnemyDamage, w => { w.Write(level); w.Write(id); w.Write(guid); w.Write(dealt); });
        }
    }

    public static void OnEnemyDamage(BinaryReader r)
    {
        int level = r.ReadInt32();
        int id    = r.ReadInt32();
        string guid = r.ReadString();
        float dmg = r.ReadSingle();
        if (level != LevelSync.CurrentLevelCode()) return;
        CheckFloor();

        AIActor? target = Find(id, guid);
        if (target != null) ApplyRemoteDamage(target, dmg);
    }

    public static void OnEnemyDied(BinaryReader r)
    {
        int level = r.ReadInt32();
        int id    = r.ReadInt32();
        string guid = r.ReadString();
        if (level != LevelSync.CurrentLevelCode()) return;
        CheckFloor();

        deadIds.Add(id);
        AIActor? target = Find(id, guid);
        if (target != null) KillFromPartner(target);
    }

    // ── applying partner kills ────────────────────────────────────────────────

    // While damage from another player is applied, the boss health sanity check is
    // skipped and reports success.
    [HarmonyPatch(typeof(HealthHaver), "BossHealthSanityCheck")]
    [HarmonyPrefix]
    static bool BeforeBossHealthSanityCheck(ref bool __result)
    {
        if (!applyingRemote) return true;

        __result = true;
        return false;
    }

    // Enemies killed on another player's report drop no loot here; bosses keep theirs.
    static readonly HashSet<AIActor> remotelyKilled = new HashSet<AIActor>();

    [HarmonyPatch(typeof(AIActor), "HandleLootPinata")]
    [HarmonyPrefix]
    static bool BeforeLootDrop(AIActor __instance)
    {
        // Remove both checks and consumes the marker, so each remote kill suppresses at most one
        // loot drop.
        if (!remotelyKilled.Remove(__instance)) return true;
        return __instance.healthHaver != null && __instance.healthHaver.IsBoss;
    }

    static void KillFromPartner(AIActor a)
    {
        // This caps the marker set at 500 entries. Markers for enemies whose loot drop never ran
        // would otherwise pile up for the whole session.
        if (remotelyKilled.Count > 500) remotelyKilled.Clear();
        remotelyKilled.Add(a);

        ApplyRemoteDamage(a, KillHealth);

        // The kill didn't go through: don't leave the marker behind.
        if (a == null || a.healthHaver == null || !a.healthHaver.IsDead)
            remotelyKilled.Remove(a);
    }

    /// <summary>
    /// Applies damage the other player dealt, without reporting it back.
    /// </summary>
    static void ApplyRemoteDamage(AIActor a, float amount)
    {
        // The finally clears the flag even if ApplyDamage throws. Otherwise every later local hit
        // would stop being reported.
        applyingRemote = true;
        try
        {
            a.healthHaver.ApplyDamage(amount, Vector2.zero, "Partner",
                CoreDamageTypes.None, DamageCategory.Normal, true, null, true);
        }
        finally { applyingRemote = false; }
    }

    // ── the other world's enemies ─────────────────────────────────────────────

    /// <summary>
    /// A 32-bit FNV-1a hash of the enemy's GUID, sent with each snapshot so a state
    /// for a different kind of enemy is ignored.
    /// </summary>
    public static int KindOf(AIActor a) => Protocol.Hash(a != null ? a.EnemyGuid : null);

    // ── steering a body onto the enemy's physics ─────────────────────────────

    class Correction
    {
        public Vector2 Target, Velocity;
        public float ReceivedAt;
    }

    /// <summary>
    /// Enemies whose movement we override (PreventMovement was switched on).
    /// </summary>
    static readonly HashSet<AIActor> driven = new HashSet<AIActor>();

    static readonly Dictionary<AIActor, Correction> corrections = new Dictionary<AIActor, Correction>();

    /// <summary>When our room was first seen sealed with no enemies left, or -1.</summary>
    static float sealedEmptySince = -1f;

    public static void Update()
    {
        if (!Connected || !GameManager.HasInstance) return;
        CheckFloor();

        float now = Time.realtimeSinceStartup;

        // Kills that arrived before the enemy was built: carried out once its room
        // seals, or after 1.5 s.
        for (int i = killQueue.Count - 1; i >= 0; i--)
        {
            AIActor a = killQueue[i];
            if (a == null || a.healthHaver == null || a.healthHaver.IsDead)
            {
                killQueue.RemoveAt(i);
                continue;
            }
            // An enemy with no recorded time reads 0, so it counts as long overdue and is killed
            // on this pass.
            queuedAt.TryGetValue(a, out float queued);
            bool roomClosed = a.ParentRoom != null && a.ParentRoom.IsSealed;
            if (roomClosed || now - queued > 1.5f)
            {
                killQueue.RemoveAt(i);
                KillFromPartner(a);
            }
        }

        ApplyCorrections();
        UnsealIfStuck(now);
        KeepClearedRoomOpen(now);
        SendClearedRoomsToArrivals();

        // Everything above runs every frame; only the snapshot send is throttled, to once per
        // StateInterval (about 66 ms).
        if (now < nextStateAt) return;
        nextStateAt = now + StateInterval;

        var ids = new List<int>();
        var actors = new List<AIActor>();
        foreach (var e in byId)
        {
            AIActor a = e.Value;
            if (a == null || a.healthHaver == null || a.healthHaver.IsDead) continue;
            if (!a.gameObject.activeInHierarchy) continue;
            if (!InCharge(a.ParentRoom) || LowerPlayerInRoom(a.ParentRoom)) continue;
            ids.Add(e.Key);
            actors.Add(a);
        }

        if (ids.Count == 0) return;

        int level = LevelSync.CurrentLevelCode();
        session!.SendUnreliable(MsgType.EnemyStates, w =>
        {
            w.Write(level);
            // The count is written as a ushort, and the reader reads it the same way, so one
            // message describes at most 65535 enemies.
            w.Write((ushort)ids.Count);
            for (int i = 0; i < ids.Count; i++)
            {
                // The body's center, not the sprite root.
                Vector2 p = actors[i].specRigidbody != null ? actors[i].specRigidbody.UnitCenter : (Vector2)actors[i].transform.position;
                w.Write(ids[i]);
                w.Write(p.x); w.Write(p.y);
                w.Write(actors[i].healthHaver.GetCurrentHealth());
                // The slot of the player this enemy is targeting.
                w.Write((byte)TargetSync.SlotOfTarget(actors[i]));
                Vector2 velocity = actors[i].specRigidbody != null ? actors[i].specRigidbody.Velocity : Vector2.zero;
                w.Write(velocity.x);
                w.Write(velocity.y);
                w.Write(KindOf(actors[i]));
            }
        });
    }

    public static void OnEnemyStates(BinaryReader r)
    {
        int level = r.ReadInt32();
        int count = r.ReadUInt16();
        if (level != LevelSync.CurrentLevelCode()) return;
        CheckFloor();

        float now = Time.realtimeSinceStartup;
        for (int i = 0; i < count; i++)
        {
            int id = r.ReadInt32();
            Vector2 pos = new Vector2(r.ReadSingle(), r.ReadSingle());
            float health = r.ReadSingle();
            int targetSlot = r.ReadByte();
            Vector2 velocity = new Vector2(r.ReadSingle(), r.ReadSingle());
            int kind = r.ReadInt32();

            if (!byId.TryGetValue(id, out AIActor? a) || a == null || a.healthHaver == null || a.healthHaver.IsDead) continue;
            if (KindOf(a) != kind) continue;
            // A room we run ourselves only follows a sender of a lower slot.
            if (InCharge(a.ParentRoom) && session!.LocalSlot < session.From) continue;

            // Health is only ever lowered from a snapshot, never raised. Damage this side applied
            // but the sender hasn't seen yet is therefore not undone.
            if (health < a.healthHaver.GetCurrentHealth())
                a.healthHaver.ForceSetCurrentHealth(health);
            TargetSync.Force(a, targetSlot);

            if (!corrections.TryGetValue(a, out Correction? c))
            {
                c = new Correction();
                corrections[a] = c;
            }
            c.Target = pos;
            c.Velocity = velocity;
            c.ReceivedAt = now;
        }
    }

    /// <summary>
    /// Steers each enemy with a recent snapshot toward where the snapshot puts it now:
    /// far off, the body is moved; otherwise its velocity is overridden, or, while it
    /// runs a continuous attack or has no behavior speculator, it is pulled in steps.
    /// </summary>
    static void ApplyCorrections()
    {
        if (corrections.Count == 0) return;

        float now = Time.realtimeSinceStartup;
        List<AIActor>? stale = null;
        foreach (var e in corrections)
        {
            AIActor a = e.Key;
            // A correction with no snapshot for 0.5 s is dropped and its enemy handed back to its
            // own AI. This happens, for example, when the sender left the room.
            if (a == null || a.healthHaver == null || a.healthHaver.IsDead || a.specRigidbody == null || now - e.Value.ReceivedAt > 0.5f)
            {
                (stale ??= new List<AIActor>()).Add(a);
                continue;
            }

            Correction c = e.Value;
            // Extrapolated at most 0.2 s past the snapshot.
            Vector2 target = c.Target + c.Velocity * Mathf.Min(now - c.ReceivedAt, 0.2f);
            Vector2 error = target - a.specRigidbody.UnitCenter;
            float distance = error.magnitude;

            if (distance > SnapDistance)
            {
                a.transform.position += new Vector3(error.x, error.y, 0f);
                a.specRigidbody.Reinitialize();
                continue;
            }

            BehaviorSpeculator speculator = a.behaviorSpeculator;
            bool attacking = speculator != null && speculator.ActiveContinuousAttackBehavior != null;
            if (speculator != null && !attacking)
            {
                // HashSet.Add is true only the first time, so PreventMovement is switched on once
                // per enemy until Release.
                if (driven.Add(a)) speculator.PreventMovement = true;

                Vector2 steer = c.Velocity + error * FollowGain;
                // The speed cap leaves room to catch up. For example, snapshot speed 3 and
                // MovementSpeed 4 give max(3,4)*1.5+2 = 8 units/s.
                float maxSpeed = Mathf.Max(c.Velocity.magnitude, a.MovementSpeed) * 1.5f + 2f;
                if (steer.magnitude > maxSpeed) steer = steer.normalized * maxSpeed;

                a.BehaviorOverridesVelocity = true;
                // Within 0.05 units of a stationary target the velocity is zeroed, so the enemy
                // rests instead of jittering around the point.
                a.BehaviorVelocity = distance < 0.05f && c.Velocity.sqrMagnitude < 0.01f ? Vector2.zero : steer;
            }
            else
            {
                // During a continuous attack the AI keeps its movement; only the position is
                // nudged.
                Release(a);
                if (distance < SettleDistance) continue;

                // Pull example: at 60 fps, 1/60*6 = 0.1, so a tenth of the error closes per frame.
                // Min(1, ...) keeps a long frame from overshooting.
                Vector2 step = error * Mathf.Min(1f, Time.deltaTime * PullSpeed);
                a.transform.position += new Vector3(step.x, step.y, 0f);
                a.specRigidbody.Reinitialize();
            }
        }

        if (stale != null)
            foreach (AIActor a in stale)
            {
                corrections.Remove(a);
                Release(a);
            }
    }

    /// <summary>
    /// Gives an enemy's movement back to its own AI.
    /// </summary>
    static void Release(AIActor a)
    {
        // Only enemies we switched to driven are touched, so an enemy never taken over keeps
        // whatever movement flags it has.
        if (!driven.Remove(a) || a == null) return;

        a.BehaviorOverridesVelocity = false;
        a.BehaviorVelocity = Vector2.zero;
        if (a.behaviorSpeculator != null) a.behaviorSpeculator.PreventMovement = false;
    }

    static PlayerController? Me => GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;

    static bool InCharge(RoomHandler? room)
    {
        PlayerController? me = Me;
        if (me != null && !LocalIsGhost && room != null && me.CurrentRoom == room) return true;

        // A living stand-in player in the room puts us in charge of it too.
        PlayerController? standIn = StandIn.Active ? StandIn.Player : null;
        return room != null && standIn != null && !standIn.IsGhost &&
               standIn.healthHaver != null && !standIn.healthHaver.IsDead &&
               standIn.CurrentRoom == room;
    }

    /// <summary>
    /// A living lower-slot player on this level is standing in this room: their side
    /// runs the enemies here.
    /// </summary>
    static bool LowerPlayerInRoom(RoomHandler? room)
    {
        if (room == null || GameManager.Instance.Dungeon == null) return false;

        foreach (RemotePlayerState p in session!.Remotes)
        {
            // Only players with a lower slot, alive and in this scene count. The lowest-slot
            // player in a room is therefore the one who runs it.
            if (p.Slot >= session.LocalSlot || !p.HasPlayer || p.IsDead || p.Scene != LevelSync.CurrentLevelKey()) continue;

            Vector2 at = p.FeetPosition;
            RoomHandler? there = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(
                new IntVector2(Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.y)));
            if (there == room) return true;
        }
        return false;
    }

    /// <summary>Rooms whose clearing we reported, by index.</summary>
    static readonly HashSet<int> clearedSent = new HashSet<int>();
    static float nextClearedCheckAt;

    [HarmonyPatch(typeof(RoomHandler), nameof(RoomHandler.UnsealRoom))]
    [HarmonyPostfix]
    static void AfterUnsealRoom(RoomHandler __instance)
    {
        // A remotely caused unseal is not re-reported, which would otherwise make the rooms bounce
        // the message between players.
        if (applyingRemoteRoom || !Connected || LocalIsGhost || !GameManager.HasInstance || GameManager.Instance.Dungeon == null) return;
        // Enemies still in the room: it isn't cleared.
        if (__instance.HasActiveEnemies(RoomHandler.ActiveEnemyType.RegularEnemies)) return;

        CheckFloor();
        int room = GameManager.Instance.Dungeon.data.rooms.IndexOf(__instance);
        // clearedSent.Add fails for a room already reported, so each room's clearing is sent at
        // most once per floor.
        if (room < 0 || !InCharge(__instance) || LowerPlayerInRoom(__instance) || !clearedSent.Add(room)) return;

        int level = LevelSync.CurrentLevelCode();
        session!.SendReliable(MsgType.RoomCleared, w => { w.Write(level); w.Write(room); });
    }

    /// <summary>Rooms other players reported as cleared, by index.</summary>
    static readonly HashSet<int> clearedByOthers = new HashSet<int>();

    /// <summary>The floor a cleared-rooms list was last sent for, per player slot.</summary>
    static readonly Dungeon?[] clearedListSentFor = new Dungeon[Protocol.MaxPlayers];

    /// <summary>
    /// On the host: tells each player who arrives on our floor which rooms are already
    /// cleared — the ones we cleared and the ones others reported — once per arrival.
    /// </summary>
    static void SendClearedRoomsToArrivals()
    {
        if (!session!.Link.IsHost || GameManager.Instance.Dungeon == null) return;

        Dungeon floor = GameManager.Instance.Dungeon;
        int level = LevelSync.CurrentLevelCode();
        // The loop starts at 1, so slot 0 is never sent a list here.
        for (int i = 1; i < clearedListSentFor.Length; i++)
        {
            RemotePlayerState p = session.Players[i];
            // Forgetting the floor when a player leaves or changes scene means they get the list
            // again on returning.
            if (!p.Connected || !p.HasPlayer || p.Scene != LevelSync.CurrentLevelKey()) { clearedListSentFor[i] = null; continue; }
            if (clearedListSentFor[i] == floor) continue;

            clearedListSentFor[i] = floor;
            var tell = new List<int>(clearedSent);
            // The two sets can overlap, so rooms already listed are skipped to send each index
            // once.
            foreach (int r in clearedByOthers) if (!tell.Contains(r)) tell.Add(r);
            if (tell.Count == 0) continue;
            Plugin.Log.LogInfo(p.Name + " arrived on our floor: telling them the " + tell.Count + " rooms already cleared.");
            foreach (int room in tell)
                session.SendReliableTo(i, MsgType.RoomCleared, w => { w.Write(level); w.Write(room); });
        }
    }

    static void KeepClearedRoomOpen(float now)
    {
        if (clearedByOthers.Count == 0 || now < nextClearedCheckAt) return;
        // The check runs at most every 0.5 s.
        nextClearedCheckAt = now + 0.5f;

        PlayerController? me = Me;
        RoomHandler? room = me != null ? me.CurrentRoom : null;
        if (room == null || !room.IsSealed || GameManager.Instance.Dungeon == null) return;

        int index = GameManager.Instance.Dungeon.data.rooms.IndexOf(room);
        if (index < 0 || !clearedByOthers.Contains(index)) return;

        // Another player cleared this room: whatever lingers in our copy is removed and
        // the room goes back open.
        int emptied = 0;
        var active = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.RegularEnemies);
        if (active != null)
            foreach (AIActor a in new List<AIActor>(active))
            {
                if (a == null || a.healthHaver == null || a.healthHaver.IsDead) continue;
                KillFromPartner(a);
                emptied++;
            }
        Plugin.Log.LogInfo("Room " + room.GetRoomName() + " was cleared by another player but locked again here (" + emptied + " enemies left); opening it.");

        // This flag keeps AfterUnsealRoom from reporting the room as our own clear.
        applyingRemoteRoom = true;
        try { room.UnsealRoom(); }
        finally { applyingRemoteRoom = false; }
    }

    /// <summary>
    /// Unseals the room we stand in once it has been sealed with no enemies left for
    /// more than two seconds.
    /// </summary>
    static void UnsealIfStuck(float now)
    {
        PlayerController? me = Me;
        RoomHandler? room = me != null ? me.CurrentRoom : null;

        if (room == null || !room.IsSealed || room.HasActiveEnemies(RoomHandler.ActiveEnemyType.RegularEnemies))
        {
            sealedEmptySince = -1f;
            return;
        }
        // The first empty-and-sealed frame only starts the timer. The unseal needs the condition
        // to hold for more than 2 s without a break.
        if (sealedEmptySince < 0) { sealedEmptySince = now; return; }
        if (now - sealedEmptySince <= 2.0) return;

        Plugin.Log.LogInfo("Room is sealed with no enemies left (partner cleared it); unsealing.");
        room.UnsealRoom();
        sealedEmptySince = -1f;
    }

    /// <summary>
    /// A room the other player cleared: its enemies here are marked dead and killed,
    /// and the room is unsealed.
    /// </summary>
    public static void OnRoomCleared(BinaryReader r)
    {
        int level = r.ReadInt32();
        int room  = r.ReadInt32();
        if (level != LevelSync.CurrentLevelCode() || !GameManager.HasInstance || GameManager.Instance.Dungeon == null) return;

        var rooms = GameManager.Instance.Dungeon.data.rooms;
        // An index from the message outside this floor's room list is ignored.
        if (room < 0 || room >= rooms.Count) return;
        RoomHandler cleared = rooms[room];

        CheckFloor();
        clearedByOthers.Add(room);

        // Every known enemy of the room is marked dead by number. An enemy of the room that
        // registers later is then queued for killing on arrival.
        foreach (var e in idOf)
            if (e.Key != null && e.Key.ParentRoom == cleared) deadIds.Add(e.Value);

        var leftover = cleared.GetActiveEnemies(RoomHandler.ActiveEnemyType.RegularEnemies);
        int killed = 0;
        if (leftover != null)
            foreach (AIActor a in new List<AIActor>(leftover))
            {
                if (a == null || a.healthHaver == null || a.healthHaver.IsDead) continue;
                KillFromPartner(a);
                killed++;
            }
        if (killed > 0)
            Plugin.Log.LogInfo("Partner cleared room " + cleared.GetRoomName() + "; removed " + killed + " enemies left in our copy.");

        if (cleared.IsSealed)
        {
            // The flag keeps this unseal from being sent back as a clear of ours.
            applyingRemoteRoom = true;
            try { cleared.UnsealRoom(); }
            finally { applyingRemoteRoom = false; }
        }
    }

    /// <summary>
    /// When a fight starts in our room, calls the other players here: always for a boss
    /// fight or while the partner is a ghost, otherwise only with fight pulls enabled.
    /// </summary>
    [HarmonyPatch(typeof(RoomHandler), nameof(RoomHandler.SealRoom))]
    [HarmonyPostfix]
    static void AfterSealRoom(RoomHandler __instance)
    {
        PlayerController? me = Me;
        if (!Connected || me == null || LocalIsGhost || GameManager.Instance.Dungeon == null) return;

        Vector2 pos = me.CenterPosition;
        RoomHandler? myRoom = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(
            new IntVector2(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.y)));
        // Some other room's fight.
        if (me.CurrentRoom != __instance && myRoom != __instance) return;

        bool boss = __instance.area != null && __instance.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS;
        if (!DeathSync.PartnerIsGhost && !boss && !session!.FightPull) return;

        Plugin.Log.LogInfo("Fight started in " + __instance.GetRoomName() + (boss ? " (boss)" : "") + ": calling the others here.");
        int level = LevelSync.CurrentLevelCode();
        session!.SendReliable(MsgType.PullGhost, w => { w.Write(level); w.Write(pos.x); w.Write(pos.y); });
    }

    public static void OnPullGhost(BinaryReader r)
    {
        int level = r.ReadInt32();
        Vector2 at = new Vector2(r.ReadSingle(), r.ReadSingle());

        PlayerController? me = Me;
        if (me == null || level != LevelSync.CurrentLevelCode()) return;

        Plugin.Log.LogInfo(session!.PeerName + " started a fight" + (session.FightPull ? "" : " (teleport to fights is off)") + ".");

        // A ghost is always pulled; a living player only into a boss fight unless
        // fight teleport is on.
        if (!me.IsGhost)
        {
            RoomHandler? there = GameManager.Instance.Dungeon != null
                ? GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(
                    new IntVector2(Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.y)))
                : null;
            bool boss = there != null && there.area != null && there.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS;
            // A living player is pulled only to a boss room unless fight pull is on. A ghost skips
            // all of these checks.
            if (!boss && !session!.FightPull) return;

            string? busy = me.healthHaver.IsDead ? "we're dead"
                : there != null && me.CurrentRoom == there ? "we're already in that room"
                : me.CurrentRoom != null && me.CurrentRoom.IsSealed
                    && me.CurrentRoom.area != null && me.CurrentRoom.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS ? "we're in a boss fight"
                : null;
            if (busy != null)
            {
                Plugin.Log.LogInfo("Not joining that fight: " + busy + ".");
                return;
            }
            Toast.Show((boss ? "Boss fight! " : "Fight! ") + "Bringing you to " + session!.PeerName + ".", 3f);
        }

        PlayerWarp.ScheduleGhostPull();
    }
}
