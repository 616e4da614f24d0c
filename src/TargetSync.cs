using System.Collections.Generic;
using HarmonyLib;
using Dungeonator;
using UnityEngine;

namespace GungeonOnline
{
    // Lets enemies aggro on partners: each partner in our scene gets a target
    // body at their position, every enemy in our room is aimed at the nearest
    // player through OverrideTarget, re-picked a few times a second, and enemies
    // whose pick is gone are handed back to the game's own rules. Line-of-sight
    // checks against those bodies are answered by a wall test, and sky rockets
    // without a target pick the nearest player.
    public static class TargetSync
    {
        /// <summary>
        /// A rival must be nearer than 0.8 times the current distance; at 10 units the current
        /// target holds until another player is closer than 8.
        /// </summary>
        private const float SwitchBias = 0.8f;
        /// <summary>
        /// Seconds between full re-picks; in between, only the existing picks are reapplied.
        /// </summary>
        private const float Interval = 0.25f;
        /// <summary>
        /// Sentinel meaning our own player; slots 0 to 3 mean partner target bodies.
        /// </summary>
        private const int Me = -1;
        private const int Bot = -2;
        /// <summary>
        /// Seconds a forced pick overrides the nearest-player choice, measured on the real-time
        /// clock.
        /// </summary>
        private const float ForceFor = 1f;

        private static NetSession session;
        private static float nextPickAt;

        private static readonly GameObject[] targetGos = new GameObject[Protocol.MaxPlayers];
        private static readonly SpeculativeRigidbody[] targets = new SpeculativeRigidbody[Protocol.MaxPlayers];
        private static readonly bool[] active = new bool[Protocol.MaxPlayers];
        private static readonly Vector2[] centers = new Vector2[Protocol.MaxPlayers];
        /// <summary>
        /// Each enemy's current pick, as a slot or the Me or Bot sentinel.
        /// </summary>
        private static readonly Dictionary<AIActor, int> chasing = new Dictionary<AIActor, int>();
        /// <summary>
        /// Each forced enemy's slot and the real time it was forced.
        /// </summary>
        private static readonly Dictionary<AIActor, KeyValuePair<int, float>> forced = new Dictionary<AIActor, KeyValuePair<int, float>>();
        private static readonly List<AIActor> enemies = new List<AIActor>();
        /// <summary>
        /// Filled by the game's room query through ref; its contents are copied into enemies each
        /// sweep.
        /// </summary>
        private static List<AIActor> enemiesOut = new List<AIActor>();

        // The slot an enemy is chasing, or NoSlot for none.
        public static int SlotOfTarget(AIActor enemy)
        {
            // TargetRigidbody is whatever the enemy aims at, ours or the game's choice.
            SpeculativeRigidbody body = enemy != null ? enemy.TargetRigidbody : null;
            if (body == null || session == null)
            {
                return Protocol.NoSlot;
            }
            PlayerController me = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (me != null && body == me.specRigidbody)
            {
                return session.LocalSlot;
            }
            // The revival stand-in counts as its slot.
            PlayerController standIn = StandIn.Active ? StandIn.Player : null;
            if (standIn != null && body == standIn.specRigidbody)
            {
                return StandIn.Slot;
            }
            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i] == body)
                {
                    return i;
                }
            }
            return Protocol.NoSlot;
        }

        // Aims an enemy at one slot for a moment, overriding nearest-player
        // aggro, e.g. after that player hit it.
        public static void Force(AIActor enemy, int slot)
        {
            // Slots outside 0 to 3 are dropped; the timestamp is stored even when the slot cannot
            // be resolved yet.
            if (enemy == null || slot < 0 || slot >= Protocol.MaxPlayers)
            {
                return;
            }
            forced[enemy] = new KeyValuePair<int, float>(slot, Time.realtimeSinceStartup);
            // Applied at once instead of waiting for the next sweep, when the slot resolves to a
            // live target.
            if (Resolve(slot, out int want))
            {
                chasing[enemy] = want;
                ReapplyOverrides();
            }
        }

        // Who the sweep chases this slot as: Bot the revival stand-in,
        // Me ours, else the slot's body while it is active.
        private static bool Resolve(int slot, out int want)
        {
            want = Me;
            if (session == null)
            {
                return false;
            }
            // Our own slot always resolves to Me, even if our player is dead.
            if (slot == session.LocalSlot)
            {
                return true;
            }
            if (StandIn.Active && slot == StandIn.Slot && StandIn.Player != null)
            {
                want = Bot;
                return true;
            }
            want = slot;
            // A partner slot resolves only while its body was placed in this frame's Update.
            return active[slot];
        }

        // The live target body at a slot, or null while it is off.
        public static SpeculativeRigidbody BodyOf(int slot)
        {
            if (slot < 0 || slot >= targets.Length)
            {
                return null;
            }
            SpeculativeRigidbody body = targets[slot];
            if (body == null || targetGos[slot] == null || !targetGos[slot].activeInHierarchy
                || !body.enabled)
            {
                return null;
            }
            return body;
        }

        // The target body of the session's partner slot.
        public static SpeculativeRigidbody PartnerBody
        {
            // With no session this passes Me, -1, which BodyOf rejects as out of range and returns
            // null.
            get { return BodyOf(session != null ? session.From : Me); }
        }

        private static bool IsOurBody(SpeculativeRigidbody body)
        {
            if (body == null)
            {
                return false;
            }
            if (StandIn.Active && StandIn.Player != null && body == StandIn.Player.specRigidbody)
            {
                return true;
            }
            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i] == body)
                {
                    return true;
                }
            }
            return false;
        }

        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;
            // Applies the SkyRocket and line-of-sight patches declared in this class.
            harmony.PatchAll(typeof(TargetSync));
        }

        // Called every frame: places the partners' bodies, picks a nearest player
        // for every enemy in the room when the throttled interval has passed, and
        // re-applies the current picks in between.
        public static void Update()
        {
            PlayerController me = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool loading = GameManager.HasInstance && GameManager.Instance.IsLoadingLevel;
            bool running = PhysicsEngine.HasInstance && GameManager.HasInstance && !loading;
            bool live = running && session != null
                && session.Status == NetSession.State.Connected && me != null;
            string scene = live ? LevelSync.CurrentLevelKey() : "";

            bool any = false;
            for (int i = 0; i < targets.Length; i++)
            {
                RemotePlayerState remote = session != null ? session.Players[i] : null;
                // PlaceBody runs last, only for wanted slots, so a body is moved and enabled only
                // when it will be used.
                active[i] = live && i != session.LocalSlot
                    && remote.Connected && remote.HasPlayer && !remote.IsDead
                    && remote.Scene == scene && PlaceBody(i, remote);
                if (!active[i] && targetGos[i] != null && targetGos[i].activeSelf)
                {
                    targetGos[i].SetActive(false);
                }
                any |= active[i];
            }

            if (!any)
            {
                // With no partner present the game's own targeting takes over fully.
                ReleaseAll();
                return;
            }

            if (Time.realtimeSinceStartup < nextPickAt)
            {
                ReapplyOverrides();
                return;
            }
            nextPickAt = Time.realtimeSinceStartup + Interval;

            // A ghost or dead local player is never chosen by distance, but a forced pick may
            // still resolve to Me.
            bool meValid = !me.IsGhost && me.healthHaver != null && !me.healthHaver.IsDead;
            Vector2 mePos = me.CenterPosition;

            // An enemy switches to another player only when that one is clearly
            // nearer (within SwitchBias of the current distance), so an enemy
            // between two players doesn't flicker. A forced pick (a player just
            // hit the enemy) holds for ForceFor seconds.
            ListRoomEnemies(me);
            foreach (AIActor enemy in enemies)
            {
                // Companions and enemies that cannot target players keep the game's own targeting.
                if (enemy == null || enemy.healthHaver == null || enemy.healthHaver.IsDead
                    || !enemy.CanTargetPlayers || enemy.CompanionOwner != null)
                {
                    continue;
                }
                if (forced.TryGetValue(enemy, out KeyValuePair<int, float> hit)
                    && Time.realtimeSinceStartup - hit.Value < ForceFor
                    && Resolve(hit.Key, out int forcedWant))
                {
                    chasing[enemy] = forcedWant;
                    continue;
                }
                Vector2 ePos = enemy.CenterPosition;
                int held = chasing.TryGetValue(enemy, out int previous)
                    ? previous
                    : Me;
                if (held == Bot || (held != Me && !active[held]))
                {
                    held = Me;
                }
                float heldDist = held == Me
                    ? (meValid ? Vector2.Distance(ePos, mePos) : float.MaxValue)
                    : Vector2.Distance(ePos, centers[held]);
                int best = held;
                float bestDist = heldDist;
                if (meValid && held != Me)
                {
                    float meDist = Vector2.Distance(ePos, mePos);
                    if (meDist < bestDist * SwitchBias)
                    {
                        best = Me;
                        bestDist = meDist;
                    }
                }
                for (int i = 0; i < targets.Length; i++)
                {
                    if (active[i] && i != held)
                    {
                        float dist = Vector2.Distance(ePos, centers[i]);
                        // Because MaxValue times 0.8 is still huge, the second test ensures the
                        // first valid candidate is taken when nothing valid was held. Only the held
                        // target gets the bias; other candidates just have to be nearer.
                        if (dist < (best == held ? bestDist * SwitchBias : bestDist)
                            || (bestDist == float.MaxValue && dist < bestDist))
                        {
                            best = i;
                            bestDist = dist;
                        }
                    }
                }
                // Picks are stored for every swept enemy even when unchanged, so ReapplyOverrides
                // sees them all.
                chasing[enemy] = best;
            }
            ReapplyOverrides();
        }

        // Moves a slot's target body to the partner's centre and enables it;
        // on failure the body is torn down and rebuilt next frame.
        private static bool PlaceBody(int slot, RemotePlayerState remote)
        {
            Vector2 feet = remote.Motion.HasData ? remote.Motion.Sample() : remote.FeetPosition;
            // Applies the reported centre-to-feet offset to the smoothed feet, keeping the target
            // centred on the partner's body.
            Vector2 center = feet + (remote.Position - remote.FeetPosition);
            centers[slot] = center;
            if (!EnsureTarget(slot))
            {
                return false;
            }
            GameObject go = targetGos[slot];
            if (!go.activeSelf)
            {
                go.SetActive(true);
            }
            go.transform.position = new Vector3(center.x, center.y, go.transform.position.z);
            try
            {
                if (!targets[slot].enabled)
                {
                    targets[slot].enabled = true;
                }
                // Reinitialized every frame so the physics engine and enemy aim follow the moved
                // transform.
                targets[slot].Reinitialize();
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Target body for " + remote.Name + " failed to set up ("
                    + e.GetType().Name + "); retrying.");
                // Releases every enemy before destroying the body, so no OverrideTarget points at
                // a destroyed rigidbody.
                ReleaseAll();
                Object.Destroy(go);
                targetGos[slot] = null;
                targets[slot] = null;
                return false;
            }
        }

        // Forget enemies that are gone and point every other one at its picked
        // body, releasing it when the pick no longer has one.
        private static void ReapplyOverrides()
        {
            // Collected separately because chasing cannot be modified while it is enumerated.
            List<AIActor> gone = null;
            foreach (KeyValuePair<AIActor, int> pick in chasing)
            {
                AIActor enemy = pick.Key;
                if (enemy == null || enemy.healthHaver == null || enemy.healthHaver.IsDead)
                {
                    (gone ?? (gone = new List<AIActor>())).Add(enemy);
                    continue;
                }
                SpeculativeRigidbody want = pick.Value == Bot
                    ? (StandIn.Player != null ? StandIn.Player.specRigidbody : null)
                    : pick.Value != Me && active[pick.Value] ? targets[pick.Value] : null;
                if (want != null)
                {
                    if (enemy.OverrideTarget != want)
                    {
                        enemy.OverrideTarget = want;
                    }
                }
                // ours from an earlier chase with its slot gone: hand the enemy
                // back to whoever the game's own rules pick
                else if (IsOurBody(enemy.OverrideTarget))
                {
                    enemy.OverrideTarget = null;
                }
            }
            if (gone != null)
            {
                foreach (AIActor enemy in gone)
                {
                    // Gone enemies are dropped from both maps, so a forced entry never outlives
                    // its enemy.
                    chasing.Remove(enemy);
                    forced.Remove(enemy);
                }
            }
        }

        // No partner body is active: hand every enemy back to the game's own
        // rules and forget the picks.
        private static void ReleaseAll()
        {
            foreach (KeyValuePair<AIActor, int> pick in chasing)
            {
                // Only overrides pointing at our bodies are cleared; other overrides are kept.
                if (pick.Key != null && IsOurBody(pick.Key.OverrideTarget))
                {
                    pick.Key.OverrideTarget = null;
                }
            }
            chasing.Clear();
            forced.Clear();
        }

        private static void ListRoomEnemies(PlayerController me)
        {
            enemies.Clear();
            if (me.CurrentRoom != null)
            {
                // Only enemies that count toward clearing the room are listed.
                me.CurrentRoom.GetActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear, ref enemiesOut);
            }
            // The game may null the ref list, hence the check before copying; with no room it
            // still holds the last room's enemies.
            if (me.CurrentRoom != null && enemiesOut != null)
            {
                enemies.AddRange(enemiesOut);
            }
        }

        // A sky rocket without a target locks onto the nearest living player,
        // partners included; with nobody left it is destroyed.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SkyRocket), "Update")]
        private static bool BeforeSkyRocket(SkyRocket __instance)
        {
            // Rockets that already have a target run unchanged.
            if (__instance.Target != null)
            {
                return true;
            }
            Vector2 rocket = __instance.transform.position;
            SpeculativeRigidbody chosen = null;
            float bestDist = float.MaxValue;
            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (primary != null && !primary.IsGhost && !primary.healthHaver.IsDead && primary.specRigidbody != null)
            {
                chosen = primary.specRigidbody;
                bestDist = Vector2.Distance(rocket, primary.CenterPosition);
            }
            for (int i = 0; i < targets.Length; i++)
            {
                SpeculativeRigidbody body = BodyOf(i);
                // BodyOf and active together require the body to exist, be enabled and be placed
                // this frame.
                if (body == null || !active[i])
                {
                    continue;
                }
                float dist = Vector2.Distance(rocket, centers[i]);
                if (dist < bestDist)
                {
                    chosen = body;
                    bestDist = dist;
                }
            }
            if (chosen != null)
            {
                __instance.Target = chosen;
                return true;
            }
            // Returning false skips the original Update for the destroyed rocket.
            Object.Destroy(__instance.gameObject);
            return false;
        }

        // Line of sight to one of our target bodies is answered by the wall test.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(AIActor), "HasLineOfSightToRigidbody")]
        private static void AfterHasLineOfSightToRigidbody(AIActor __instance, SpeculativeRigidbody __0, ref bool __result)
        {
            if (__instance.specRigidbody != null && IsOurBody(__0))
            {
                // The result is replaced, not combined, so only wall cells and out-of-bounds cells
                // block sight to our bodies.
                __result = !WallBetween(__instance.specRigidbody.UnitCenter, __0.UnitCenter);
            }
        }

        [HarmonyPatch(typeof(AIActor), "HasLineOfSightToTargetFromPosition")]
        [HarmonyPostfix]
        private static void AfterHasLineOfSightFromPosition(AIActor __instance, Vector2 __0, ref bool __result)
        {
            // Checks the enemy's current target, not a passed body, since this overload takes only
            // a position.
            SpeculativeRigidbody target = __instance.TargetRigidbody;
            if (IsOurBody(target))
            {
                __result = !WallBetween(__0, target.UnitCenter);
            }
        }

        // Samples four points a unit between two positions; any out-of-bounds
        // or wall cell blocks the line.
        private static bool WallBetween(Vector2 from, Vector2 to)
        {
            Dungeon dungeon = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
            if (dungeon == null || dungeon.data == null)
            {
                return false;
            }
            float distance = Vector2.Distance(from, to);
            // Four samples per unit, endpoints excluded: a 2-unit gap gives 8 steps and tests 7
            // interior points; under 0.5 units nothing is tested.
            for (int steps = Mathf.Max(1, Mathf.CeilToInt(distance * 4f)), s = 1; s < steps; s++)
            {
                Vector2 point = Vector2.Lerp(from, to, (float)s / steps);
                // Flooring maps a world point to its dungeon cell index.
                int x = Mathf.FloorToInt(point.x);
                int y = Mathf.FloorToInt(point.y);
                if (!dungeon.data.CheckInBoundsAndValid(x, y) || dungeon.data.isWall(x, y))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool EnsureTarget(int slot)
        {
            // Both must exist; if either is gone a fresh pair is built.
            if (targets[slot] != null && targetGos[slot] != null)
            {
                return true;
            }

            GameObject go = new GameObject("GungeonOnline Partner Target " + (slot + 1));
            SpeculativeRigidbody rb = go.AddComponent<SpeculativeRigidbody>();
            targetGos[slot] = go;
            targets[slot] = rb;

            // A body that collides with nothing; enemies only aim at it. It
            // starts disabled and PlaceBody enables it once positioned.
            rb.CollideWithOthers = false;
            rb.CollideWithTileMap = false;
            rb.CanBePushed = false;
            rb.PixelColliders = new List<PixelCollider>();
            PixelCollider pc = new PixelCollider();
            pc.ColliderGenerationMode = PixelCollider.PixelColliderGeneration.Manual;
            // CollideWithOthers is off, so the layer and box only give the body size and centre
            // for aiming.
            pc.CollisionLayer = CollisionLayer.LowObstacle;
            // A 12 by 16 pixel box centred on the object's position, which PlaceBody sets to the
            // partner's centre.
            pc.ManualOffsetX = -6;
            pc.ManualOffsetY = -8;
            pc.ManualWidth = 12;
            pc.ManualHeight = 16;
            rb.PixelColliders.Add(pc);
            rb.enabled = false;
            Plugin.Log.LogInfo("Created player " + (slot + 1) + "'s target body for enemies.");
            return true;
        }
    }
}
