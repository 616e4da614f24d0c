using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    /// <summary>
    /// Puts our projectiles on the partners' screens and theirs on ours. Each shot is sent once
    /// with its prefab, position, angle and stats; bullets whose course changes are corrected
    /// every <see cref="CourseSendInterval"/> seconds. Remote bullets play the shooter's gun
    /// sound and muzzle effects and are flagged while they collide or deal damage.
    /// </summary>
    public static class BulletSync
    {
        // ----- sending -----

        private static NetSession session;
        /// <summary>
        /// Set on every SpawnProjectile call, remote ones included. AfterShootSingleProjectile uses
        /// this prefab only when the gun's LastProjectile is the object in lastSpawned.
        /// </summary>
        private static GameObject lastPrefab;
        private static GameObject lastSpawned;
        /// <summary>
        /// True only during OnShot's own SpawnProjectile call, so the spawn, owner and tint hooks
        /// skip the bullet being built from a partner's message.
        /// </summary>
        private static bool spawningRemote;
        /// <summary>
        /// Stays null until the first FindPrefab call, which builds the index; the null check is
        /// how both FindPrefab overloads know the index is missing.
        /// </summary>
        private static Dictionary<string, GameObject> prefabsByName;
        /// <summary>
        /// Keyed by Protocol.Hash of the prefab name, the same value a Shot message carries; filled
        /// by the gun index and by the fallback scan in FindPrefab.
        /// </summary>
        private static readonly Dictionary<int, GameObject> prefabsByCode
            = new Dictionary<int, GameObject>();
        /// <summary>
        /// Names and codes that a full scan could not find, so each is scanned and logged only
        /// once.
        /// </summary>
        private static readonly HashSet<string> missingPrefabs = new HashSet<string>();
        private static readonly HashSet<int> missingCodes = new HashSet<int>();
        /// <summary>
        /// Pre-incremented in SendShot, so the first id sent is 1.
        /// </summary>
        private static int nextNetId;
        private static float nextCourseSendAt;
        /// <summary>
        /// True only between the prefix and postfix of Projectile.OnRigidbodyCollision, and only
        /// when the colliding bullet is a remote one.
        /// </summary>
        public static bool RemoteBulletColliding;
        private static GameObject soundEmitter;
        /// <summary>
        /// Partner shot effects closer than 0.06 seconds to the previous ones are dropped.
        /// </summary>
        private static float lastShotSoundAt;
        /// <summary>
        /// Lets PlayGunVfx log only its first failure.
        /// </summary>
        private static bool vfxWarned;

        /// <summary>The prefab each of our spawned projectiles came from.</summary>
        private static readonly Dictionary<GameObject, GameObject> prefabOf
            = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Bullets already sent, so a bullet caught by both the gun hook and the owner hook goes
        /// out once; SendPending prunes dead entries once it holds more than 600.
        /// </summary>
        private static readonly HashSet<Projectile> sent = new HashSet<Projectile>();
        /// <summary>
        /// Bullets that got a player owner since the last Update; SendPending sends them and then
        /// empties the list.
        /// </summary>
        private static readonly List<Projectile> pending = new List<Projectile>();
        /// <summary>
        /// Copies spawned from partner messages. Pooled objects can come back as our own shots, so
        /// AfterSpawnProjectile takes them out of this set again.
        /// </summary>
        private static readonly HashSet<Projectile> remoteProjectiles = new HashSet<Projectile>();
        /// <summary>
        /// Our sent bullets mapped to their net id, starting angle and last reported motion kind.
        /// </summary>
        private static readonly Dictionary<Projectile, Tracked> ours = new Dictionary<Projectile, Tracked>();
        /// <summary>
        /// Partner bullets keyed by TheirKey(netId), because two senders can use the same net id.
        /// </summary>
        private static readonly Dictionary<int, Projectile> theirs = new Dictionary<int, Projectile>();

        /// <summary>
        /// Stores the session the hooks and handlers send through and applies every
        /// Harmony-attributed method in this class.
        /// </summary>
        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;
            harmony.PatchAll(typeof(BulletSync));
        }

        /// <summary>
        /// Postfix on the four-argument SpawnProjectile overload; __0 is the prefab and __result
        /// the spawned object.
        /// </summary>
        [HarmonyPatch(typeof(SpawnManager), "SpawnProjectile", new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(bool) })]
        [HarmonyPostfix]
        static void AfterSpawnProjectile(GameObject __0, GameObject __result)
        {
            lastPrefab = __0;
            lastSpawned = __result;
            if (!spawningRemote && __0 != null && __result != null)
            {
                // Past 600 entries the whole map is dropped, not pruned; a live bullet whose entry
                // is lost is then skipped by SendPending, which needs its prefab.
                if (prefabOf.Count > 600) prefabOf.Clear();
                prefabOf[__result] = __0;
            }

            // A pooled object reused for one of our own shots is no longer remote, nor sent yet.
            if (!spawningRemote && __result != null)
            {
                // Clearing sent lets a reused object be sent again as a new shot. Resetting look
                // and motion removes what a partner's message applied while it was remote.
                Projectile p = __result.GetComponent<Projectile>();
                if (p != null) sent.Remove(p);
                if (p != null && remoteProjectiles.Remove(p))
                {
                    BulletLook.Reset(p);
                    BulletMotion.Reset(p);
                }
            }
        }

        /// <summary>
        /// Catches bullets that get a local player or companion owner by any route. Queuing them
        /// defers sending to Update, by which time a bullet already sent from the gun hook is in
        /// sent and gets skipped.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "set_Owner"), HarmonyPostfix]
        static void AfterSetOwner(Projectile __instance, GameActor value)
        {
            if (spawningRemote || value == null || session == null
                || session.Status != NetSession.State.Connected)
                return;
            if (remoteProjectiles.Contains(__instance) || pending.Contains(__instance)) return;
            // Once 200 bullets are queued in one frame, further ones are not queued and so not
            // sent.
            if (pending.Count > 200) return;

            // NoSlot means no local player or companion owns the bullet.
            if (ShotSlot(value) == Protocol.NoSlot) return; // not a player's bullet
            if (__instance.GetComponent<BeamController>() != null) return; // beams are not sent
            pending.Add(__instance);
        }

        /// <returns>The slot the bullet is sent under, or NoSlot if no local player owns it.</returns>
        static int ShotSlot(GameActor owner)
        {
            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            PlayerController standIn = StandIn.Active ? StandIn.Player : null;
            AIActor aiOwner = owner as AIActor;
            PlayerController pc = aiOwner != null ? aiOwner.CompanionOwner : owner as PlayerController; // a companion counts
            if (pc != null && pc == primary) return session.LocalSlot;
            if (pc != null && pc == standIn) return StandIn.Slot;
            return Protocol.NoSlot;
        }

        /// <summary>
        /// Private fields that OnShot clears on remote copies, so the copy has no owner or shooter
        /// on this machine.
        /// </summary>
        private static readonly FieldInfo ownerField
            = AccessTools.Field(typeof(Projectile), "m_owner");
        private static readonly FieldInfo shooterField
            = AccessTools.Field(typeof(Projectile), "m_shooter");

        /// <summary>One shared object that partner sounds are played from, moved to the given spot.</summary>
        static GameObject Emitter(Vector2 pos)
        {
            // Created on first use and reused for every partner sound; each call moves it, so a
            // later sound relocates the emitter.
            if (soundEmitter == null) soundEmitter = new GameObject("GungeonOnline Partner Sounds");
            soundEmitter.transform.position = new Vector3(pos.x, pos.y, 0);
            return soundEmitter;
        }

        // ----- course notices -----

        private class Tracked
        {
            /// <summary>
            /// Net id sent in the Shot message; courses and motion notices refer to the bullet by
            /// it.
            /// </summary>
            public int Id;
            /// <summary>
            /// Angle at send time. It is never updated, so a bullet that has turned is re-sent
            /// every interval while it lives.
            /// </summary>
            public float StartAngle;
            /// <summary>
            /// Last motion kind sent; a differing BulletMotion.KindOf result queues a motion
            /// notice.
            /// </summary>
            public byte Motion;
            public Tracked(int id, float angle) { Id = id; StartAngle = angle; }
        }

        /// <summary>Send course corrections this often.</summary>
        private const float CourseSendInterval = 0.1f;
        /// <summary>
        /// Caps how many courses go in one message; the rest wait for a later interval, and the
        /// count also fits the byte written as the entry count.
        /// </summary>
        private const int MaxCoursesPerSend = 24;

        /// <summary>Sends the player bullets collected since the last frame.</summary>
        static void SendPending()
        {
            // Each queued bullet is checked again, because by now it may be dead, already sent,
            // remote, or missing from prefabOf.
            if (pending.Count == 0) return;
            for (int i = 0; i < pending.Count; i++)
            {
                Projectile p = pending[i];
                GameObject prefab;
                if (p == null || !p.isActiveAndEnabled || sent.Contains(p)
                    || remoteProjectiles.Contains(p) || !prefabOf.TryGetValue(p.gameObject, out prefab)
                    || prefab == null)
                    continue;
                int slot = ShotSlot(p.Owner);
                if (slot != Protocol.NoSlot) SendShot(p, prefab, -1, slot != session.LocalSlot ? slot : -1);
            }
            pending.Clear();
            // Above 600 entries, bullets that are destroyed or disabled are removed from sent.
            if (sent.Count > 600) sent.RemoveWhere(
                x => x == null || !x.isActiveAndEnabled);
        }

        /// <summary>Records tint changes of our own bullets so they can be sent along.</summary>
        [HarmonyPatch(typeof(Projectile), "ChangeTintColorShader")]
        [HarmonyPrefix]
        static void BeforeTint(Projectile __instance, Color __1)
        {
            if (spawningRemote || remoteProjectiles.Contains(__instance)) return;
            // __1 is the tint colour argument; tints of remote copies are not recorded.
            BulletLook.Tinted(__instance, __1);
        }

        /// <summary> Per-sender ids collide; key by (sender, id). </summary>
        static int TheirKey(int netId) { return netId * Protocol.MaxPlayers + Mathf.Clamp(session.From, 0, Protocol.MaxPlayers - 1); }

        public static void Update()
        {
            // Leaving the connected state forgets tracked and queued bullets so that nothing stale
            // is sent after reconnecting.
            if (session == null || session.Status != NetSession.State.Connected)
            {
                ours.Clear();
                theirs.Clear();
                pending.Clear();
                return;
            }
            // New shots and looks are sent every frame; only course and motion messages wait for
            // the interval below.
            SendPending();
            BulletLook.Report();

            // Uses real time, so the interval also runs while game time is slowed or paused.
            if (Time.realtimeSinceStartup < nextCourseSendAt) return;
            nextCourseSendAt = Time.realtimeSinceStartup + CourseSendInterval;

            // Forget their bullets that died.
            if (theirs.Count > 0)
            {
                List<int> gone = null;
                foreach (KeyValuePair<int, Projectile> kv in theirs)
                    if (kv.Value == null || !kv.Value.isActiveAndEnabled
                        || !remoteProjectiles.Contains(kv.Value))
                    {
                        if (gone == null) gone = new List<int>();
                        gone.Add(kv.Key);
                    }
                if (gone != null) foreach (int id in gone) theirs.Remove(id);
            }

            if (ours.Count == 0) return;

            List<int> ids = new List<int>();
            List<Vector2> positions = new List<Vector2>();
            List<float> angles = new List<float>();
            List<float> speeds = new List<float>();
            List<Projectile> dead = null;
            foreach (KeyValuePair<Projectile, Tracked> kv in ours)
            {
                Projectile p = kv.Key;
                if (p == null || !p.isActiveAndEnabled)
                {
                    if (dead == null) dead = new List<Projectile>();
                    dead.Add(p);
                    continue;
                }
                // Kind changes are queued before the orbit check, so orbiting bullets still report
                // them.
                byte kind = BulletMotion.KindOf(p);
                if (kind != kv.Value.Motion)
                {
                    kv.Value.Motion = kind;
                    motionChanged.Add(kv.Key);
                }
                // An orbiting bullet gets no course corrections; only its kind changes are sent.
                if (kind == BulletMotion.Orbit) continue;
                // Example: StartAngle 90 and direction angle 93 is skipped; a direction angle of
                // 100 differs by 10 degrees and is sent.
                float angle = Mathf.Atan2(p.Direction.y, p.Direction.x) * Mathf.Rad2Deg;
                if (Mathf.Abs(Mathf.DeltaAngle(angle, kv.Value.StartAngle)) < 6f) continue;
                if (ids.Count >= MaxCoursesPerSend)
                    continue;
                ids.Add(kv.Value.Id);
                positions.Add(p.transform.position);
                angles.Add(angle);
                speeds.Add(p.Speed);
            }
            // Removal waits until the loop ends because ours is being enumerated.
            if (dead != null) foreach (Projectile p in dead) ours.Remove(p);

            // Motion notices go out even when no course qualifies.
            SendMotionChanges();

            if (ids.Count == 0) return;
            int level = LevelSync.CurrentLevelCode();
            // Layout: level, count byte, then id, x, y, angle and speed per bullet, read back in
            // the same order by OnCourses.
            session.SendUnreliable(MsgType.Courses, w =>
            {
                w.Write(level);
                w.Write((byte)ids.Count);
                for (int i = 0; i < ids.Count; i++)
                {
                    w.Write(ids[i]);
                    w.Write(positions[i].x);
                    w.Write(positions[i].y);
                    w.Write(angles[i]);
                    w.Write(speeds[i]);
                }
            });
        }

        /// <summary>Our bullets whose motion kind changed since the last send.</summary>
        private static readonly List<Projectile> motionChanged = new List<Projectile>();

        private static void SendMotionChanges()
        {
            if (motionChanged.Count == 0) return;
            // The lambda writes from this copy, so clearing motionChanged right away does not
            // change what is written.
            List<Projectile> changed = new List<Projectile>(motionChanged);
            motionChanged.Clear();
            int level = LevelSync.CurrentLevelCode();
            session.SendReliable(MsgType.Motion, w =>
            {
                w.Write(level);
                // At most 255 entries are written; any beyond that are dropped, not carried over.
                w.Write((byte)Mathf.Min(changed.Count, 255));
                for (int i = 0; i < changed.Count && i < 255; i++)
                {
                    Tracked t; int id;
                    // Writes -1 for a bullet that is no longer in ours.
                    id = ours.TryGetValue(changed[i], out t) ? t.Id : -1;
                    w.Write(id);
                    BulletMotion.Write(w, changed[i]);
                }
            });
        }

        /// <summary>
        /// Entries are read even when the level differs or the bullet is unknown; ReadAndApply is
        /// still called with a null bullet, so the loop keeps reading each entry in turn.
        /// </summary>
        public static void OnMotion(BinaryReader r)
        {
            int level = r.ReadInt32();
            int n = r.ReadByte();
            bool ok = GameManager.HasInstance && level == LevelSync.CurrentLevelCode();
            for (int i = 0; i < n; i++)
            {
                int id = r.ReadInt32();
                theirs.TryGetValue(TheirKey(id), out Projectile p);
                if (!ok || p == null || !p.isActiveAndEnabled) p = null;
                BulletMotion.ReadAndApply(r, p, session.From);
            }
        }

        /// <summary>
        /// All of an entry's fields are read before it is judged, so a rejected entry still leaves
        /// the reader at the next one.
        /// </summary>
        public static void OnCourses(BinaryReader r)
        {
            int level = r.ReadInt32();
            int n = r.ReadByte();
            bool ok = GameManager.HasInstance && level == LevelSync.CurrentLevelCode();
            for (int i = 0; i < n; i++)
            {
                int id = r.ReadInt32();
                Vector2 pos = new Vector2(r.ReadSingle(), r.ReadSingle());
                float angle = r.ReadSingle();
                float speed = r.ReadSingle();
                Projectile p = null;
                bool accepted = ok &&
                    theirs.TryGetValue(TheirKey(id), out p) && p != null && p.isActiveAndEnabled;
                if (!accepted)
                    continue;

                Vector3 t = p.transform.position;
                p.transform.position = new Vector3(pos.x, pos.y, t.z);
                // Reinitialize follows the teleport, so the physics body starts from the new
                // position.
                if (p.specRigidbody != null) p.specRigidbody.Reinitialize();
                float rad = angle * Mathf.Deg2Rad;
                // Speed is set before SendInDirection so the new direction uses the sender's
                // speed.
                p.baseData.speed = speed;
                p.SendInDirection(new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)), true, false);
            }
        }

        public static bool IsRemote(Projectile p) { return p != null && remoteProjectiles.Contains(p); }

        // ----- collisions and damage -----

        [HarmonyPatch(typeof(Projectile), "OnRigidbodyCollision")]
        [HarmonyPrefix]
        static void BeforeRigidbodyCollision(Projectile __instance)
        {
            // Set in the prefix and cleared in the postfix, so the flag only holds while the
            // original collision method runs.
            RemoteBulletColliding = remoteProjectiles.Contains(__instance);
        }

        [HarmonyPatch(typeof(Projectile), "OnRigidbodyCollision")]
        [HarmonyPostfix]
        static void AfterRigidbodyCollision()
        {
            RemoteBulletColliding = false;
        }

        [HarmonyPatch(typeof(Projectile), "HandleDamage")]
        [HarmonyPrefix]
        static void BeforeHandleDamage(Projectile __instance)
        {
            // Exactly one of the two flags is true while HandleDamage runs, and the postfix clears
            // both.
            bool remote = remoteProjectiles.Contains(__instance);
            EnemySync.RemoteBulletHitting = remote;
            EnemySync.LocalBulletHitting = !remote;
        }

        [HarmonyPatch(typeof(Projectile), "HandleDamage")]
        [HarmonyPostfix]
        static void AfterHandleDamage()
        {
            EnemySync.RemoteBulletHitting = false;
            EnemySync.LocalBulletHitting = false;
        }

        // ----- shots -----

        [HarmonyPatch(typeof(Gun), "ShootSingleProjectile")]
        [HarmonyPostfix]
        static void AfterShootSingleProjectile(Gun __instance)
        {
            if (spawningRemote || session == null || session.Status != NetSession.State.Connected)
                return;
            if (!GameManager.HasInstance || __instance.CurrentOwner == null) return;
            bool standIn = StandIn.Active && __instance.CurrentOwner == StandIn.Player;
            if (__instance.CurrentOwner != GameManager.Instance.PrimaryPlayer && !standIn) return;
            Projectile p = __instance.LastProjectile;
            // The prefab is only known for the most recent spawn, so a LastProjectile that is not
            // that object is not sent here.
            if (p == null || lastPrefab == null || p.gameObject != lastSpawned) return;
            // Sends the gun id so receivers can play its sound and effects; -1 keeps our own slot.
            SendShot(p, lastPrefab, __instance.PickupObjectId, standIn ? StandIn.Slot : -1);
        }

        /// <summary>
        /// Values are copied into locals before the lambda is built, and the bullet is put in sent
        /// and ours, so courses and motion changes can refer to its id.
        /// </summary>
        static void SendShot(Projectile p, GameObject prefab, int gunId, int asSlot)
        {
            sent.Add(p);
            string prefabName = prefab.name;
            Vector2 pos = p.transform.position;
            float angle = p.transform.eulerAngles.z;
            float speed = p.baseData.speed;
            float damage = p.baseData.damage;
            float range = p.baseData.range;
            float scale = p.AdditionalScaleMultiplier;
            int netId = ++nextNetId;
            BulletLook look = BulletLook.Read(p, prefab);
            Tracked tracked = new Tracked(netId, angle);
            tracked.Motion = BulletMotion.KindOf(p);
            ours[p] = tracked;
            int level = LevelSync.CurrentLevelCode();
            if (asSlot >= 0) Protocol.SendAs = asSlot;
            try
            {
                session.SendUnreliable(MsgType.Shot, w =>
                {
                    w.Write(level);
                    w.Write(Protocol.Hash(prefabName));
                    Protocol.WriteQ(w, pos);
                    // The angle is wrapped into 0 to 360 and stored in tenths in a short: 725.3
                    // becomes 5.3 and then 53, which OnShot divides back to 5.3.
                    w.Write((short)Mathf.RoundToInt(Mathf.Repeat(angle, 360f) * 10f));
                    w.Write(speed);
                    w.Write(damage);
                    w.Write(range);
                    w.Write(scale);
                    w.Write(gunId);
                    w.Write(netId);
                    // The look and motion data close the message; OnShot reads them in this order.
                    look.Write(w);
                    BulletMotion.Write(w, p);
                });
            }
            finally
            {
                Protocol.SendAs = -1;
            }
        }

        /// <summary>
        /// Failures are caught so a broken effect can't stop the shot; only the first is logged.
        /// </summary>
        static void PlayGunVfx(VFXPool vfx, Vector2 pos, float angle)
        {
            if (vfx == null) return;
            try
            {
                vfx.SpawnAtPosition(new Vector3(pos.x, pos.y, 0f), angle, null, null, null, null, false, null, null, false);
            }
            catch (Exception e)
            {
                if (!vfxWarned)
                {
                    vfxWarned = true;
                    Plugin.Log.LogWarning("Couldn't play another player's gun effect: " + e.Message);
                }
            }
        }

        static void PlayShotEffects(int gunId, Vector2 pos, float angle)
        {
            // The throttle is checked before the gun id, but the stamp only moves when a valid id
            // gets past both checks.
            if (Time.realtimeSinceStartup - lastShotSoundAt < 0.06f) return;
            if (gunId < 0) return;
            lastShotSoundAt = Time.realtimeSinceStartup;
            Gun gun = PickupObjectDatabase.GetById(gunId) as Gun;
            if (gun == null) return;
            try
            {
                GameObject emitter = Emitter(pos);
                if (!string.IsNullOrEmpty(gun.gunSwitchGroup))
                    AkSoundEngine.SetSwitch("WPN_Guns", gun.gunSwitchGroup, emitter);
                // Falls back to the generic shot event when the gun has no override.
                AkSoundEngine.PostEvent(string.IsNullOrEmpty(gun.OverrideNormalFireAudioEvent)
                    ? "Play_WPN_gun_shot_01" : gun.OverrideNormalFireAudioEvent, emitter);
                PlayGunVfx(gun.muzzleFlashEffects, pos, angle);
                if (gun.shellCasing != null)
                {
                    // The casing is spawned at the shot position and triggered if it has a
                    // ShellCasing.
                    GameObject casing = SpawnManager.SpawnDebris(gun.shellCasing, new Vector3(pos.x, pos.y, pos.y), Quaternion.identity);
                    ShellCasing shell = casing != null ? casing.GetComponent<ShellCasing>() : null;
                    if (shell != null) shell.Trigger();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Partner gun sound: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Gun), "Reload")]
        [HarmonyPostfix]
        static void AfterReload(Gun __instance, bool __result)
        {
            if (!__result || session == null || session.Status != NetSession.State.Connected
                || !GameManager.HasInstance || __instance.CurrentOwner == null
                || __instance.CurrentOwner != GameManager.Instance.PrimaryPlayer)
                return;
            int gunId = __instance.PickupObjectId;
            Vector2 pos = __instance.transform.position;
            int level = LevelSync.CurrentLevelCode();
            session.SendUnreliable(MsgType.Reload, w =>
            {
                w.Write(level);
                w.Write(gunId);
                w.Write(pos.x);
                w.Write(pos.y);
            });
        }

        /// <summary>
        /// Fields are read before the level check. The reload sound plays even when the gun id is
        /// unknown, just without the gun's switch group.
        /// </summary>
        public static void OnReload(BinaryReader r)
        {
            int level = r.ReadInt32();
            int gunId = r.ReadInt32();
            Vector2 pos = new Vector2(r.ReadSingle(), r.ReadSingle());
            if (!GameManager.HasInstance || level != LevelSync.CurrentLevelCode()) return;
            Gun gun = PickupObjectDatabase.GetById(gunId) as Gun;
            GameObject emitter = Emitter(pos);
            if (gun != null && !string.IsNullOrEmpty(gun.gunSwitchGroup))
                AkSoundEngine.SetSwitch("WPN_Guns", gun.gunSwitchGroup, emitter);
            AkSoundEngine.PostEvent("Play_WPN_gun_reload_01", emitter);
            if (gun != null) PlayGunVfx(gun.reloadEffects, pos, 0f);
        }

        /// <summary>
        /// The fields through the look are read before any check; the motion data is read only
        /// after the copy exists.
        /// </summary>
        public static void OnShot(BinaryReader r)
        {
            int level = r.ReadInt32();
            int code = r.ReadInt32();
            Vector2 pos = Protocol.ReadQ(r);
            float angle = r.ReadInt16() / 10f;
            float speed = r.ReadSingle();
            float damage = r.ReadSingle();
            float range = r.ReadSingle();
            float scale = r.ReadSingle();
            int gunId = r.ReadInt32();
            int netId = r.ReadInt32();
            BulletLook look = BulletLook.ReadFrom(r);
            if (!GameManager.HasInstance || GameManager.Instance.PrimaryPlayer == null
                || level != LevelSync.CurrentLevelCode())
                return;

            // Shot effects play before the prefab lookup, so a partner's shot is still heard when
            // its bullet type is not loaded here.
            PlayShotEffects(gunId, pos, angle);
            GameObject prefab = FindPrefab(code);
            if (prefab == null) return;

            // The flag is cleared in finally so a failed spawn can't leave our own hooks ignoring
            // later bullets.
            spawningRemote = true;
            GameObject spawned;
            try
            {
                spawned = SpawnManager.SpawnProjectile(prefab, pos, Quaternion.Euler(0f, 0f, angle), true);
            }
            finally
            {
                spawningRemote = false;
            }
            Projectile p = spawned != null ? spawned.GetComponent<Projectile>() : null;
            if (p == null) return;

            // Registered as remote and by sender key before the owner is stripped.
            remoteProjectiles.Add(p);
            theirs[TheirKey(netId)] = p;
            ownerField.SetValue(p, null);
            shooterField.SetValue(p, null);
            // The copy hits players only with PvP on, and always hits enemies.
            p.collidesWithPlayer = session.PvpEnabled;
            p.collidesWithEnemies = true;
            p.baseData.speed = speed;
            p.baseData.damage = damage;
            p.baseData.range = range;
            // Scaling is relative: current 1 and sent 1.5 calls RuntimeUpdateScale(1.5); current 2
            // and sent 1 calls it with 0.5. A current value at or below 0.01 is treated as 1.
            float current = p.AdditionalScaleMultiplier > 0.01f ? p.AdditionalScaleMultiplier : 1f;
            if (Mathf.Abs(scale - current) > 0.01f) p.RuntimeUpdateScale(scale / current);
            look.Apply(p);
            BulletMotion.ReadAndApply(r, p, session.From);
            float rad = angle * Mathf.Deg2Rad;
            try
            {
                // If launching fails, the copy stops being remote and is killed in the air.
                p.SendInDirection(new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)), true, true);
            }
            catch (Exception)
            {
                remoteProjectiles.Remove(p);
                p.DieInAir(true, false, false, false);
            }
        }

        // ----- prefab lookup -----

        public static GameObject FindPrefab(int code)
        {
            // Tries the gun index, then the record of codes already missed, then scans every
            // loaded Projectile that belongs to no scene, comparing the hash of its name; a hit or
            // a miss is cached.
            if (prefabsByName == null) BuildPrefabIndex();
            GameObject found;
            if (prefabsByCode.TryGetValue(code, out found) && found != null) return found;
            if (missingCodes.Contains(code)) return null;
            foreach (Projectile p in Resources.FindObjectsOfTypeAll<Projectile>())
            {
                if (p != null && !p.gameObject.scene.IsValid() && Protocol.Hash(p.name) == code)
                {
                    prefabsByCode[code] = p.gameObject;
                    return p.gameObject;
                }
            }
            missingCodes.Add(code);
            Plugin.Log.LogWarning("Another player fired a bullet type that isn't loaded here (code " + code + "); not shown.");
            return null;
        }

        /// <summary>
        /// Same lookup by plain name, with its own miss record and log message.
        /// </summary>
        public static GameObject FindPrefab(string name)
        {
            if (prefabsByName == null) BuildPrefabIndex();
            GameObject found;
            if (prefabsByName.TryGetValue(name, out found) && found != null) return found;
            if (missingPrefabs.Contains(name)) return null;
            foreach (Projectile p in Resources.FindObjectsOfTypeAll<Projectile>())
            {
                if (p != null && p.name == name && !p.gameObject.scene.IsValid())
                {
                    prefabsByName[name] = p.gameObject;
                    return p.gameObject;
                }
            }
            missingPrefabs.Add(name);
            Plugin.Log.LogWarning("Partner fired projectile '" + name + "', which isn't loaded here; not shown.");
            return null;
        }

        /// <summary>
        /// Walks every gun in the pickup database and indexes the projectiles of its single module,
        /// its volleys and its critical replacement.
        /// </summary>
        static void BuildPrefabIndex()
        {
            prefabsByName = new Dictionary<string, GameObject>();
            int guns = 0;
            foreach (PickupObject item in PickupObjectDatabase.Instance.Objects)
            {
                Gun gun = item as Gun;
                if (gun == null) continue;
                guns++;
                AddModule(gun.singleModule);
                AddVolley(gun.RawSourceVolley);
                AddVolley(gun.alternateVolley);
                AddVolley(gun.rawOptionalReloadVolley);
                AddProjectile(gun.CriticalReplacementProjectile);
            }
            Plugin.Log.LogInfo("Indexed " + prefabsByName.Count + " projectile types from " + guns + " guns.");
        }

        static void AddVolley(ProjectileVolleyData volley)
        {
            if (volley == null || volley.projectiles == null) return;
            foreach (ProjectileModule module in volley.projectiles) AddModule(module);
        }

        static void AddModule(ProjectileModule module)
        {
            if (module == null) return;
            if (module.projectiles != null)
                foreach (Projectile p in module.projectiles) AddProjectile(p);
            // Charge modules hold their projectiles in ChargeProjectile entries, so those are
            // indexed as well.
            if (module.chargeProjectiles != null)
                foreach (ProjectileModule.ChargeProjectile charge in module.chargeProjectiles)
                    if (charge != null) AddProjectile(charge.Projectile);
        }

        static void AddProjectile(Projectile p)
        {
            // When two guns list a prefab with the same name, the first one indexed is kept and
            // the later one is skipped.
            if (p == null || prefabsByName.ContainsKey(p.gameObject.name)) return;
            prefabsByName[p.gameObject.name] = p.gameObject;
            prefabsByCode[Protocol.Hash(p.gameObject.name)] = p.gameObject;
        }
    }
}
