using System;
using System.Collections.Generic;
using System.Reflection;
using Dungeonator;
using HarmonyLib;
using InControl;
using UnityEngine;

namespace GungeonOnline
{
    // A bot in the player's place: it walks to friends, fights, dodges and picks things up.
    // It fills the same input actions a player's hands would (see FillActions), so the game's
    // own movement, aim assist and shooting treat it exactly like a player.
    public class Brain
    {
        const float GraceAfterStart = 1f;
        const float RepathInterval = 0.5f;
        const float DodgeCooldown = 1.2f;
        const float RealBonus = 10000f;
        const float HostBonus = 5000f;
        const float GhostPenalty = 50000f;
        const int MaxGap = 2;

        static NetSession session;
        public static void SetSession(NetSession netSession) { session = netSession; }

        // The player index this bot plays for (0 primary, 1 secondary) and how it shows in the log.
        public readonly int PlayerIndex;
        public readonly string Label;
        public Brain(int playerIndex, string label) { PlayerIndex = playerIndex; Label = label; }

        public PlayerController Player
        {
            get
            {
                if (!GameManager.HasInstance) return null;
                return PlayerIndex == 0 ? GameManager.Instance.PrimaryPlayer : GameManager.Instance.SecondaryPlayer;
            }
        }

        bool active;
        bool forced;                // switched on to stay on, even if someone moves a stick
        float graceUntil;           // the player's own moves don't count until then
        Vector2 move;
        bool shoot, dodge, reload, interact;
        public bool Active { get { return active; } }

        // Pathing
        readonly List<Vector2> waypoints = new List<Vector2>();
        /// <summary>
        /// These collections are static, so every Brain shares them. explored and lootGivenUp reset
        /// when the floor changes.
        /// </summary>
        static readonly List<AIActor> enemies = new List<AIActor>();
        static readonly HashSet<RoomHandler> explored = new HashSet<RoomHandler>();
        static readonly HashSet<UnityEngine.Component> lootGivenUp = new HashSet<UnityEngine.Component>();
        static readonly Dictionary<string, FieldInfo> flagFields = new Dictionary<string, FieldInfo>();

        // Exploring
        public bool Explore;
        RoomHandler exploreRoom;        // whatever room we're heading for, until we're in it
        RoomHandler progressRoom;       // the room we've been trying since getting nearer it
        Dungeon exploredFloor;          // the floor the explored rooms belong to
        float bestDistance;             // nearest we've been to it
        float progressAt;               // when that was
        float nextStatusAt;
        Component blocker;              // a breakable we last bumped into, if anything
        float blockedAt;
        float nextBlockerLogAt;
        Vector2 smoothMove;
        float strafeSign = 1f;
        float nextRepath;
        IntVector2 pathGoal = new IntVector2(-1, -1);
        float nextStrafeFlip;
        float nextPathLog;
        int inputTicks;
        static readonly float[] turns = { 0f, 20f, -20f, 40f, -40f, 65f, -65f, 90f, -90f };

        // Dodge
        float nextDodge;

        // When we last retried the rooms we gave up on
        float lastRetryAt;

        // Heading for the exit once the boss is dealt with
        Vector2 exitAt;
        float nextExitScan;
        ElevatorDepartureController exit;
        bool bossDone;

        // Looting: once the room is clear, open chests and take drops as the bot passes them
        Component lootTarget;
        float lootChosenAt;
        float nextLootScan;
        float nextInteract;
        int lootPresses;
        float nextGunPick;

        // Gun tour
        int tourIndex;

        // Rolling over a gap
        Vector2 pitRollDir;
        float pitRollUntil;

        int gapRolls;
        float noGapsUntil;      // stop routing over holes for a while, after too many failed rolls
        float lastGapRollAt = -100f;

        // Being stuck against a lip or a wall
        Vector2 lastPos;
        float stuckSince = -1f;
        Vector2 sidestepDir;
        float sidestepUntil;
        float sidestepSign = 1f;
        static readonly List<SpeculativeRigidbody> ignoreScratch = new List<SpeculativeRigidbody>();
        float nextBumpLog;
        int sidesteps;                  // sidesteps in a row; a stuck streak ends with going back

        public void Start(bool keepOn)
        {
            if (!active && PlayerIndex == 0)
            {
                Plugin.Log.LogInfo("Take a Break: the bot plays for us" + (keepOn ? " (test copy: stays on)." : "; moving takes control back."));
                if (!keepOn) Toast.Show("Taking a break: the bot plays for you. Move to take control back.", 5f);
            }
            active = true;
            // Once switched on to stay on, it stays on until Stop, even if a later Start asks
            // otherwise.
            forced |= keepOn;
            // Input during the first second doesn't count as the player taking control back.
            graceUntil = Time.realtimeSinceStartup + GraceAfterStart;
            waypoints.Clear();
            pathGoal = new IntVector2(-1, -1);
        }

        public void Stop(string why)
        {
            if (!active) return;
            active = false;
            forced = false;
            move = Vector2.zero;
            shoot = dodge = reload = false;
            PlayerController me = Player;
            // Clearing the forced aim hands aim back to the player.
            if (me != null) me.forceAimPoint = null;
            if (PlayerIndex == 0)
            {
                Plugin.Log.LogInfo("Take a Break off (" + why + ").");
                Toast.Show("You're back in control.", 3f);
            }
        }

        public void Toggle()
        {
            if (active)
            {
                Stop("switched off");
                return;
            }
            Start(false);
        }

        public void Update()
        {
            float now = Time.realtimeSinceStartup;
            if (!active) return;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController me = Player;
            if (gm == null || me == null || gm.IsLoadingLevel || gm.IsPaused || (PlayerIndex == 0 && MultiplayerMenu.IsOpen) ||
                me.specRigidbody == null || me.healthHaver == null || me.CurrentRoom == null)
            {
                // Nothing to play right now; hold still and give the player a moment afterwards.
                graceUntil = now + 0.75f;
                move = Vector2.zero;
                shoot = dodge = reload = false;
                return;
            }
            // Only the primary player's own input can take control back.
            if (PlayerIndex == 0 && !forced && now > graceUntil && PlayerTouchedControls())
            {
                Stop("the player moved");
                return;
            }
            try
            {
                Think(me);
            }
            catch (Exception e)
            {
                // The bot stays on after an error; it just stands still this frame.
                Plugin.Log.LogWarning("Autopilot error: " + e.Message);
                move = Vector2.zero;
                shoot = false;
            }
        }

        bool PlayerTouchedControls()
        {
            if (Input.anyKeyDown) return true;
            InputDevice device = InputManager.ActiveDevice;
            // Stick or d-pad movement under 0.4 is treated as drift, not the player.
            return device != null && (device.AnyButtonWasPressed || device.LeftStick.Vector.magnitude > 0.4f || device.DPad.Vector.magnitude > 0.4f);
        }

        // Work out what the bot wants each frame; the input side below says how to ask for it.
        void Think(PlayerController me)
        {
            move = Vector2.zero;
            shoot = dodge = reload = false;
            float now = Time.realtimeSinceStartup;
            Vector2 pos = me.CenterPosition;

            PickGun(me, now);

            // Ghosts neither fight nor dodge.
            AIActor enemy = me.IsGhost ? null : ClosestEnemy(me, pos);
            Vector2 away = Vector2.zero; float hitIn = float.MaxValue;
            bool bullet = !me.IsGhost && IncomingBullet(pos, out away, out hitIn);

            if (enemy != null)
            {
                Vector2 at = enemy.CenterPosition;
                // Lead the target by 0.15 s of its velocity.
                Vector2 lead = enemy.specRigidbody != null ? enemy.specRigidbody.Velocity * 0.15f : Vector2.zero;
                me.forceAimPoint = at + lead;
                // Fire only with no wall in between.
                shoot = !WallBetween(pos, at);

                Gun gun = me.CurrentGun;
                // Reload only once the clip is empty and spare ammo remains.
                if (gun != null && !gun.IsReloading && gun.ClipShotsRemaining == 0 && gun.ammo > 0) reload = true;
                // Time spent fighting doesn't count against getting nearer the room we explore.
                progressAt = now;
            }

            if (bullet)
            {
                // Step out of the bullet's path and roll if it's close.
                move = away;
                // Roll only when the hit comes within 0.3 s, and at most once per 1.2 s.
                if (hitIn < 0.3f && now >= nextDodge && !me.IsDodgeRolling)
                {
                    dodge = true;
                    nextDodge = now + DodgeCooldown;
                }
            }
            else if (enemy != null)
            {
                Vector2 to = enemy.CenterPosition - pos;
                float dist = to.magnitude;
                Vector2 dir = dist > 0.01f ? to / dist : Vector2.right;
                if (now >= nextStrafeFlip)
                {
                    strafeSign = -strafeSign;
                    nextStrafeFlip = now + UnityEngine.Random.Range(1.2f, 2.5f);
                }
                Vector2 side = new Vector2(-dir.y, dir.x) * strafeSign;
                // Closer than 3.5 units, back away while strafing. Beyond 8 units, or with a wall
                // in between, close in along a path. In between, strafe.
                if (dist < 3.5f) move = (-dir + side * 0.5f).normalized;            // too close: back off while strafing
                else if (dist > 8f || WallBetween(pos, enemy.CenterPosition)) move = PathToward(me, enemy.CenterPosition);
                else move = side;                                                    // keep moving while we can still hit
            }
            else if (!me.IsGhost && EveryoneIsABot() && LootStep(me, now))
            {
                // Stepping on to pick this up; handled in LootStep
            }
            else
            {
                Vector2 mate = Vector2.zero;
                bool explore = Explore && !me.IsGhost && !SomeoneElseLeads(me);
                bool follow = !explore && ClosestTeammate(pos, out mate);
                if (follow)
                {
                    // Stop within 3 units of the teammate.
                    if (Vector2.Distance(pos, mate) > 3f) move = PathToward(me, mate);
                }
                else if (explore && ExitPoint(out exitAt))
                {
                    // The boss is done: head for the lift.
                    move = PathToward(me, exitAt);
                }
                else if (explore)
                {
                    // Nothing around to come find, so walk the dungeon. Pick the next unvisited
                    // room adjacent to one we have seen.
                    RoomHandler room = NextRoomToExplore(me);
                    if (room != null)
                    {
                        IntVector2 c = room.GetCenterCell();
                        Vector2 at = new Vector2(c.x + 0.5f, c.y + 0.5f);
                        float left = Vector2.Distance(pos, at);
                        // The 6-second clock restarts only on a new room or on getting at least 1
                        // unit nearer than the best so far. Going from 12 to 11.5 units away
                        // doesn't count.
                        if (room != progressRoom || left < bestDistance - 1f)
                        {
                            progressRoom = room;
                            bestDistance = left;
                            progressAt = now;
                        }
                        else if (now - progressAt > 6f)
                        {
                            Plugin.Log.LogInfo("Bot: can't get to " + room.GetRoomName() + "; trying another room.");
                            // Count it as explored so another room gets picked
                            explored.Add(room);
                            exploreRoom = null;
                            progressRoom = null;
                        }
                        move = PathToward(me, at);
                    }
                    else
                    {
                        // Keep heading for the boss
                        RoomHandler boss = BossRoom();
                        if (boss != null && me.CurrentRoom != boss)
                        {
                            IntVector2 c = boss.GetCenterCell();
                            move = PathToward(me, new Vector2(c.x + 0.5f, c.y + 0.5f));
                        }
                        // Every so often, try the rooms we gave up on again.
                        if (now - lastRetryAt > 30f)
                        {
                            lastRetryAt = now;
                            // Visited rooms stay in the set, and Seen counts them as seen anyway.
                            explored.RemoveWhere(r => r != null && !r.hasEverBeenVisited);
                        }
                    }
                }
                // When walking with nothing to shoot, aim 4 units along the move.
                if (move.sqrMagnitude > 0.01f) me.forceAimPoint = pos + move * 4f;
            }

            // No target to shoot, and something in the way: shoot that instead.
            if (enemy == null && !me.IsGhost && blocker != null && now - blockedAt < 0.6f)
            {
                BraveBehaviour bb = blocker as BraveBehaviour;
                Vector2 at = bb != null && bb.specRigidbody != null ? bb.specRigidbody.UnitCenter : (Vector2)blocker.transform.position;
                me.forceAimPoint = at;
                shoot = true;
                if (now >= nextBlockerLogAt)
                {
                    nextBlockerLogAt = now + 5f;
                    Plugin.Log.LogInfo("Bot" + (PlayerIndex == 0 ? "" : " (" + Label + ")") + ": " + blocker.name + " is in the way; shooting it.");
                }
            }

            // The direction we'd be heading anyway; the rest of this keeps us from heading
            // off a lip or getting stuck against something.
            Vector2 wanted = move;
            Vector2 feet = Feet(me);
            Vector2 roll;

            // Keep the roll's direction for the whole roll. KeepSafe would otherwise turn the bot
            // away from the pit it is rolling over.
            if (me.IsDodgeRolling && now < pitRollUntil)
            {
                move = pitRollDir;
            }
            else if (!bullet && PitJump(me, feet, now, out roll))
            {
                move = roll;
                dodge = true;
                nextDodge = now + DodgeCooldown;
                pitRollDir = roll;
                pitRollUntil = now + 1.2f;
                Plugin.Log.LogInfo("Bot" + (PlayerIndex == 0 ? "" : " (" + Label + ")") + ": rolling over a gap.");
            }
            else
            {
                // KeepSafe runs first so Unstick judges progress on a pit-safe heading. Any
                // sidestep Unstick picks also goes through KeepSafe.
                move = KeepSafe(me, feet, move);
                move = Unstick(feet, move, now);
            }

            // Ease into a new heading rather than snapping to it.
            if (move.sqrMagnitude > 0.01f && smoothMove.sqrMagnitude > 0.01f && Vector2.Dot(move, smoothMove) > 0f)
                move = Vector2.Lerp(smoothMove, move, Mathf.Clamp01(BraveTime.DeltaTime * 14f)).normalized;
            // This stores the final move, including zero, so after a stop the next heading starts
            // fresh.
            smoothMove = move;

            if (forced && now >= nextStatusAt)
            {
                nextStatusAt = now + 3f;
                Plugin.Log.LogInfo("Bot" + (PlayerIndex == 0 ? "" : " (" + Label + ")") + ": at " + pos.ToString("F1") + " want " + wanted.ToString("F2") + " move " + move.ToString("F2") +
                    (enemy != null ? ", fighting " + enemy.name : "") + (bullet ? ", dodging" : "") +
                    ", path " + waypoints.Count + (exploreRoom != null ? ", exploring " + exploreRoom.GetRoomName() : "") + ", inputs seen " + inputTicks);
            }

        }

        string CellKind(DungeonData data, IntVector2 c)
        {
            if (data == null || !data.CheckInBoundsAndValid(c)) return "invalid";
            var cell = data[c];
            return cell != null ? (cell.type + (cell.isOccupied ? " occupied" : "")) : "null";
        }

        /// <summary>
        /// GetActiveEnemies fills this list by ref; its contents are copied into enemies before
        /// use.
        /// </summary>
        List<AIActor> enemiesOut = new List<AIActor>();

        AIActor ClosestEnemy(PlayerController me, Vector2 pos)
        {
            enemies.Clear();
            var room = me.CurrentRoom;
            if (room != null)
            {
                room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All, ref enemiesOut);
                if (enemiesOut != null) enemies.AddRange(enemiesOut);
            }
            AIActor best = null;
            float bestScore = float.MaxValue;
            foreach (AIActor enemy in enemies)
            {
                if (enemy == null || enemy.healthHaver == null || enemy.healthHaver.IsDead || !enemy.IsNormalEnemy) continue;
                if (enemy.CompanionOwner != null || enemy.IsGone || !enemy.gameObject.activeInHierarchy) continue;
                float score = Vector2.Distance(pos, enemy.CenterPosition);
                // A clear shot is preferred over a nearer enemy behind a wall, unless that enemy
                // is more than 20 units closer.
                if (WallBetween(pos, enemy.CenterPosition)) score += 20f; // prefer a clear shot
                if (score < bestScore) { best = enemy; bestScore = score; }
            }
            return best;
        }

        // The nearest enemy bullet that will pass close by us, and which way to step out of it.
        bool IncomingBullet(Vector2 pos, out Vector2 stepDir, out float timeToHit)
        {
            stepDir = Vector2.zero;
            timeToHit = float.MaxValue;
            bool found = false;
            foreach (Projectile p in StaticReferenceManager.AllProjectiles)
            {
                if (p == null || !p.isActiveAndEnabled || !p.collidesWithPlayer || p.Owner is PlayerController) continue;
                Vector2 at = p.specRigidbody != null ? p.specRigidbody.UnitCenter : (Vector2)p.transform.position;
                Vector2 toUs = pos - at;
                // Only bullets within 5 units are considered.
                if (toUs.magnitude > 5f) continue;
                Vector2 velocity = p.LastVelocity;
                float speed = velocity.magnitude;
                if (speed < 0.5f) continue;
                Vector2 heading = velocity / speed;
                float ahead = Vector2.Dot(toUs, heading);
                if (ahead <= 0f) continue;                                       // going away from us
                // Heading is a unit vector, so this cross product is the sideways distance of the
                // bullet's line from us. For example, toUs (3, 1) with heading (1, 0) gives ahead
                // 3 and miss 1, which is inside 1.1, and the hit comes in 3 / speed seconds.
                float miss = Mathf.Abs(toUs.x * heading.y - toUs.y * heading.x);
                if (miss > 1.1f) continue;                                       // passes wide
                float t = ahead / speed;
                if (t >= timeToHit) continue;
                timeToHit = t;
                Vector2 side = new Vector2(-heading.y, heading.x);
                // Step toward the side of the bullet's line we already stand on, so the dodge
                // never crosses in front of it.
                if (Vector2.Dot(toUs, side) < 0f) side = -side;
                stepDir = side;
                found = true;
            }
            return found;
        }

        RoomHandler NextRoomToExplore(PlayerController me)
        {
            // A new floor starts with nothing explored.
            if (GameManager.Instance.Dungeon != exploredFloor)
            {
                exploredFloor = GameManager.Instance.Dungeon;
                explored.Clear();
                lootGivenUp.Clear();
                exploreRoom = null;
            }
            if (me.CurrentRoom != null) explored.Add(me.CurrentRoom);
            // Keep the chosen room until it is visited or given up on, so the target doesn't flip
            // between rooms every frame.
            if (exploreRoom != null && !exploreRoom.hasEverBeenVisited && !explored.Contains(exploreRoom)) return exploreRoom;
            exploreRoom = null;
            Dungeon d = GameManager.Instance.Dungeon;
            if (d == null || d.data == null) return null;
            Vector2 pos = Feet(me);
            IntVector2 from = new IntVector2(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.y));
            RoomHandler best = null;
            float bestDist = float.MaxValue;
            foreach (RoomHandler room in d.data.rooms)
            {
                if (room == null || room.area == null || !Seen(room, me)) continue;
                foreach (RoomHandler next in room.connectedRooms)
                {
                    if (next == null || next.area == null || Seen(next, me)) continue;
                    if (next.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.SECRET) continue;
                    IntVector2 goal = next.GetCenterCell();
                    Pathfinding.Path checkPath = null;
                    // A found path scores its node count. With no path, the score is 1000 plus the
                    // straight distance, so any reachable room beats every unreachable one.
                    float walkable = Pathfinding.Pathfinder.HasInstance && Pathfinding.Pathfinder.Instance.GetPath(from, goal, ref checkPath, IntVector2.One, CellTypes.FLOOR, null, null, true)
                        && checkPath != null ? checkPath.Count : 1000f + Vector2.Distance(pos, new Vector2(goal.x, goal.y));
                    if (walkable < bestDist) { bestDist = walkable; best = next; }
                }
            }
            exploreRoom = best;
            return best;
        }

        // Whether someone else on this level leads the way, so this bot follows rather than explores.
        bool SomeoneElseLeads(PlayerController me)
        {
            // Live players always lead. Among players on break in the same scene, the lowest slot
            // leads, so only one bot per level explores and the rest follow.
            if (session == null || session.Status != NetSession.State.Connected) return false;

            // Our own slot: the first bot's is the session's, a second one's is the stand-in's.
            int ourSlot = PlayerIndex == 0 ? session.LocalSlot : StandIn.Slot;

            // A live primary player on this machine leads a second bot.
            if (PlayerIndex != 0)
            {
                var p = GameManager.Instance.PrimaryPlayer;
                if (p != null && !p.IsGhost && !p.healthHaver.IsDead) return true;
            }

            string myScene = LevelSync.CurrentLevelKey();
            foreach (RemotePlayerState r in session.Remotes)
                if (r.HasPlayer && !r.IsDead && r.Scene == myScene && r.Slot != ourSlot &&
                    (!r.OnBreak || r.Slot < ourSlot))
                    return true;
            return false;
        }

        static RoomHandler BossRoom()
        {
            Dungeon d = GameManager.Instance.Dungeon;
            if (d == null || d.data == null) return null;
            foreach (RoomHandler r in d.data.rooms)
                if (r != null && r.area != null && r.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS) return r;
            return null;
        }

        // Where the lift out is, once the boss room has been cleared.
        bool ExitPoint(out Vector2 at)
        {
            at = Vector2.zero;
            float now = Time.realtimeSinceStartup;
            if (now >= nextExitScan)
            {
                // Scan at most once a second; between scans, the cached boss state and exit are
                // reused.
                nextExitScan = now + 1f;
                bossDone = false;
                exit = null;
                Dungeon d = GameManager.Instance.Dungeon;
                if (d != null && d.data != null)
                {
                    foreach (RoomHandler r in d.data.rooms)
                    {
                        if (r == null || r.area == null || r.area.PrototypeRoomCategory != PrototypeDungeonRoom.RoomCategory.BOSS) continue;
                        // A boss room is done once it has been visited, is unsealed, and has no
                        // room-clear enemies left.
                        if (!r.hasEverBeenVisited || r.IsSealed || r.GetActiveEnemiesCount(RoomHandler.ActiveEnemyType.RoomClear) != 0) continue;
                        bossDone = true;
                    }
                    if (bossDone) exit = UnityEngine.Object.FindObjectOfType<ElevatorDepartureController>();
                }
            }
            // The cached exit may have been destroyed since the scan; Unity's null check covers
            // that.
            if (!bossDone || exit == null || exit.elevatorFloor == null) return false;
            var body = exit.elevatorFloor.GetComponent<SpeculativeRigidbody>();
            at = body != null ? body.UnitCenter : (Vector2)exit.elevatorFloor.transform.position;
            return true;
        }

        // Visited, given up on, or the room we're in.
        bool Seen(RoomHandler room, PlayerController me)
        {
            return room.hasEverBeenVisited || explored.Contains(room) || room == me.CurrentRoom;
        }

        // True when every other player in the run is on break, and for a second bot, when the
        // primary one is playing too.
        bool EveryoneIsABot()
        {
            if (!active || session == null || session.Status != NetSession.State.Connected) return false;
            foreach (RemotePlayerState r in session.Remotes)
                if (!r.OnBreak) return false;
            // A second bot counts as "everyone a bot" only while the primary player's bot is on
            // too.
            return PlayerIndex == 0 || Autopilot.Self.Active;
        }

        // Pick up something the room dropped, or open a chest once it's done with the enemies.
        // Only when everyone is a bot: someone playing gets to their own loot.
        Vector2 LootPoint(UnityEngine.Component c)
        {
            var bb = c as BraveBehaviour;
            // Loot is placed by its sprite's center when it has one.
            if (bb != null && bb.sprite != null) return bb.sprite.WorldCenter;
            return (Vector2)c.transform.position;
        }

        bool LootStep(PlayerController me, float now)
        {
            RoomHandler here = me.CurrentRoom;
            // A sealed room still has enemies in it, so no loot is collected there.
            if (here != null && here.IsSealed) return false;

            // Rescan once a second even while the target is still valid, so a nearer pickup can
            // take over. A new target restarts the give-up clock and the press count.
            if (lootTarget == null || !StillLoot(lootTarget, me) || now >= nextLootScan)
            {
                Component prev = lootTarget;
                nextLootScan = now + 1f;
                lootTarget = FindLoot(me);
                if (lootTarget != prev) { lootChosenAt = now; lootPresses = 0; }
            }
            if (lootTarget == null) return false;

            Vector2 at = LootPoint(lootTarget);
            Vector2 feet = Feet(me);
            // Give up on something that takes too long to reach or keeps failing.
            if (now - lootChosenAt > 15f || lootPresses >= 5)
            {
                Plugin.Log.LogInfo("Bot: giving up on " + lootTarget.name + ".");
                lootGivenUp.Add(lootTarget);
                lootTarget = null;
                return false;
            }
            if (Vector2.Distance(feet, at) > 1.3f)
            {
                move = PathToward(me, at);
                me.forceAimPoint = at;
                return true;
            }

            // Close enough: stand on it and press the interact key.
            me.forceAimPoint = at;
            // Chests are pressed from where the bot stands; other pickups are walked onto, to
            // within 0.3 units.
            if (!(lootTarget is Chest) && Vector2.Distance(feet, at) > 0.3f) move = (at - feet).normalized;
            if (now >= nextInteract)
            {
                nextInteract = now + 0.7f;
                interact = true;
                lootPresses++;
                if (lootPresses == 1 && !(lootTarget is CurrencyPickup)) Plugin.Log.LogInfo("Bot: opening/picking up " + lootTarget.name + ".");
            }
            return true;
        }

        bool StillLoot(UnityEngine.Component c, PlayerController me)
        {
            if (c == null || !c.gameObject.activeInHierarchy || lootGivenUp.Contains(c)) return false;
            var chest = c as Chest;
            // A locked chest counts only while we carry a key.
            if (chest != null) return !chest.IsOpen && !chest.IsBroken && !chest.pickedUp && (!chest.IsLocked || me.carriedConsumables.KeyBullets > 0);
            var pickup = c as PickupObject;
            if (pickup == null || pickup.IsBeingSold || pickup.GetComponentInParent<ShopItemController>() != null) return false;
            var gun = pickup as Gun;
            if (gun != null) return gun.CurrentOwner == null && !gun.HasBeenPickedUp && !gun.HasEverBeenAcquiredByPlayer && !LootSync.IsPlayerDrop(gun);
            var passive = pickup as PassiveItem;
            if (passive != null) return !passive.PickedUp && passive.Owner == null && !Flag(passive, "m_pickedUpThisRun");
            var active = pickup as PlayerItem;
            if (active != null) return !active.PickedUp && active.LastOwner == null && !Flag(active, "m_pickedUpThisRun");
            var health = pickup as HealthPickup;
            // A pickup that heals nothing is always taken. A healing one is taken only while below
            // max health.
            if (health != null) return !Flag(health, "m_pickedUp") && (health.healAmount <= 0f || (me.healthHaver.GetMaxHealth() > 0f && me.healthHaver.GetCurrentHealth() < me.healthHaver.GetMaxHealth()));
            var ammo = pickup as AmmoPickup;
            // Ammo is taken only while some finite-ammo gun is below its max.
            if (ammo != null) return !ammo.pickedUp && NeedsAmmo(me);
            if (pickup is KeyBulletPickup) return !Flag(pickup, "m_hasBeenPickedUp");
            var coin = pickup as CurrencyPickup;
            return coin != null && !coin.PreventPickup && !Flag(coin, "m_hasBeenPickedUp");
        }

        // The game's pickup flags are private; read them once each and keep them.
        static bool Flag(object o, string name)
        {
            string key = o.GetType().FullName + "." + name;
            FieldInfo f;
            // A missing field is cached as null too, so the lookup isn't repeated, and it reads as
            // false.
            if (!flagFields.TryGetValue(key, out f)) { f = AccessTools.Field(o.GetType(), name); flagFields[key] = f; }
            return f != null && (bool)f.GetValue(o);
        }

        static bool NeedsAmmo(PlayerController me)
        {
            if (me.inventory == null) return false;
            foreach (Gun g in me.inventory.AllGuns)
                if (g != null && !g.InfiniteAmmo && g.ammo < g.AdjustedMaxAmmo) return true;
            return false;
        }

        // Carry the best gun that still has ammo; on a gun tour, go through them all in turn
        // with full ammo.
        void PickGun(PlayerController me, float now)
        {
            if (now < nextGunPick || me.inventory == null || me.IsGhost) return;
            nextGunPick = now + 2f;
            Gun current = me.CurrentGun;
            // Never switch guns mid-reload. The 2-second wait still applies.
            if (current != null && current.IsReloading) return;

            var guns = me.inventory.AllGuns;
            if (Autopilot.GunTour && guns.Count > 1)
            {
                // Each tour gun is held for 15 seconds and refilled to its max when chosen. The
                // index wraps with the current gun count.
                nextGunPick = now + 15f;
                tourIndex = (tourIndex + 1) % guns.Count;
                Gun g = guns[tourIndex];
                if (g != null)
                {
                    g.ammo = g.AdjustedMaxAmmo;
                    Plugin.Log.LogInfo("Bot" + (PlayerIndex == 0 ? "" : " (" + Label + ")") + ": gun tour - " + g.EncounterNameOrDisplayName + ".");
                    me.ChangeToGunSlot(tourIndex, false);
                }
                return;
            }

            int best = -1;
            int bestScore = int.MinValue;
            for (int i = 0; i < guns.Count; i++)
            {
                Gun g = guns[i];
                if (g == null || (!g.InfiniteAmmo && g.ammo <= 0)) continue;
                int q = (int)g.quality;
                // Quality 1 to 5 scores 10 to 50, plus 1 for finite ammo, so finite ammo wins a
                // tie. For example, quality 3 finite scores 31 and quality 3 infinite scores 30.
                // Any other quality value scores 0 or 1, and the strict > keeps the earlier slot
                // on equal scores.
                int score = (q >= 1 && q <= 5 ? q * 10 : 0) + (g.InfiniteAmmo ? 0 : 1);
                if (score > bestScore) { best = i; bestScore = score; }
            }
            if (best < 0 || guns[best] == current) return;
            Plugin.Log.LogInfo("Bot" + (PlayerIndex == 0 ? "" : " (" + Label + ")") + ": switching to " + guns[best].DisplayName + ".");
            me.ChangeToGunSlot(best, false);
        }

        Component FindLoot(PlayerController me)
        {
            Vector2 feet = Feet(me);
            Component best = null;
            // Loot more than 40 units away is never picked.
            float bestDist = 40f;
            foreach (Chest c in UnityEngine.Object.FindObjectsOfType<Chest>()) Consider(c, me, feet, ref best, ref bestDist);
            foreach (PickupObject p in UnityEngine.Object.FindObjectsOfType<PickupObject>()) Consider(p, me, feet, ref best, ref bestDist);
            return best;
        }

        void Consider(UnityEngine.Component c, PlayerController me, Vector2 feet, ref Component best, ref float bestDist)
        {
            if (!StillLoot(c, me)) return;
            Vector2 at = LootPoint(c);
            Dungeon d = GameManager.Instance.Dungeon;
            RoomHandler room = d != null ? d.data.GetAbsoluteRoomFromPosition(new IntVector2(Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.y))) : null;
            // Only loot in rooms already seen and clear of room-clear enemies is considered.
            if (room == null || !Seen(room, me) || room.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear)) return;
            float dist = Vector2.Distance(feet, at);
            if (dist < bestDist) { best = c; bestDist = dist; }
        }

        bool ClosestTeammate(Vector2 pos, out Vector2 at)
        {
            at = Vector2.zero;
            float best = float.MaxValue;
            // A real player counts before a bot, the host before others, and a dead one last.
            if (PlayerIndex != 0 && GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null)
            {
                var h = GameManager.Instance.PrimaryPlayer;
                at = h.CenterPosition;
                // Scoring is distance, minus RealBonus for a real player, minus HostBonus, plus GhostPenalty
                // if dead. For example, a real player 30 away scores -9970, a bot in slot 0 at 5
                // away scores -4995, and the real player wins. The local primary always gets
                // HostBonus.
                best = Vector2.Distance(pos, at) - (!Autopilot.Self.Active ? RealBonus : 0f) - HostBonus + (h.IsGhost || h.healthHaver.IsDead ? GhostPenalty : 0f);
            }
            if (session != null && session.Status == NetSession.State.Connected)
            {
                string myScene = LevelSync.CurrentLevelKey();
                foreach (RemotePlayerState r in session.Remotes)
                {
                    if (!r.HasPlayer || r.Scene != myScene) continue;
                    // The lowest score wins, and it is compared against the local primary's score
                    // above.
                    float score = Vector2.Distance(pos, r.Position) - (!r.OnBreak ? RealBonus : 0f) - (r.Slot == 0 ? HostBonus : 0f) + (r.IsDead ? GhostPenalty : 0f);
                    if (score < best) { best = score; at = r.Position; }
                }
            }
            // False only when there is no candidate at all. A dead teammate still counts, just
            // last.
            return best < float.MaxValue;
        }

        Vector2 Feet(PlayerController me)
        {
            SpeculativeRigidbody body = me.specRigidbody;
            // Feet are the center of the primary pixel collider, and are used for pit and path
            // checks.
            if (body != null && body.PrimaryPixelCollider != null) return body.PrimaryPixelCollider.UnitCenter;
            return me.CenterPosition;
        }

        // Whether the cell under this point is a pit.
        static bool IsPit(Vector2 p)
        {
            Dungeon d = GameManager.Instance.Dungeon;
            if (d == null || d.data == null) return false;
            int x = Mathf.FloorToInt(p.x), y = Mathf.FloorToInt(p.y);
            return d.data.CheckInBoundsAndValid(x, y) && d.data.isPit(x, y);
        }

        // Every gap on the path must be roll-able: two tiles of gap at most, and the path
        // doesn't end in one.
        static bool GapsRollable(List<Vector2> path)
        {
            int run = 0;
            foreach (Vector2 cell in path)
            {
                // Counts consecutive pit cells. Three in a row fails, and so does a path whose
                // last cell is a pit.
                run = IsPit(cell) ? run + 1 : 0;
                if (run > MaxGap) return false;
            }
            return run == 0;
        }

        // The path runs over a pit a step or two off, with solid ground within a roll's
        // distance beyond it: roll across toward the landing.
        bool PitJump(PlayerController me, Vector2 feet, float now, out Vector2 dir)
        {
            dir = Vector2.zero;
            if (me.IsGhost || me.IsDodgeRolling || now < nextDodge || waypoints.Count == 0) return false;

            int lip = -1;
            // The gap must start within the next four waypoints and within 1.6 units of the feet.
            for (int i = 0; i < waypoints.Count && i < 4; i++) if (IsPit(waypoints[i])) { lip = i; break; }
            if (lip < 0 || Vector2.Distance(feet, waypoints[lip]) > 1.6f) return false;

            int land = -1;
            // Landing must come within two waypoints after the first pit waypoint.
            for (int i = lip + 1; i < waypoints.Count && i <= lip + 2; i++) if (!IsPit(waypoints[i])) { land = i; break; }
            if (land < 0) return false;

            // Aim one past the landing if that's solid too
            Vector2 aim = land + 1 < waypoints.Count && !IsPit(waypoints[land + 1]) ? waypoints[land + 1] : waypoints[land];
            float dist = Vector2.Distance(feet, aim);
            if (dist > 3.5f) return false;

            // Sample the line about eight times per unit. open adds up how much of it lies over
            // pits.
            Vector2 step = (aim - feet) / Mathf.Max(1, Mathf.CeilToInt(dist * 8f));
            float firstPit = -1f, open = 0f;
            for (Vector2 p = feet; Vector2.Distance(feet, p) <= dist; p += step)
            {
                if (!IsPit(p)) continue;
                if (firstPit < 0f) firstPit = Vector2.Distance(feet, p);
                open += step.magnitude;
            }
            // The gap has to start close by and be short enough to clear.
            if (firstPit < 0f || firstPit > 0.9f || open > 2.2f) return false;

            // Three rolls in a short time and we stop rolling for a while and walk round instead.
            gapRolls = now - lastGapRollAt < 8f ? gapRolls + 1 : 1;
            lastGapRollAt = now;
            if (gapRolls > 2)
            {
                noGapsUntil = now + 30f;
                // Clearing the path makes PathToward re-plan at once, now without pits.
                waypoints.Clear();
                Plugin.Log.LogInfo("Bot: this gap keeps failing; walking round for a while.");
                return false;
            }

            dir = (aim - feet).normalized;
            return true;
        }

        Vector2 PathToward(PlayerController me, Vector2 goal)
        {
            Vector2 pos = Feet(me);
            float now = Time.realtimeSinceStartup;
            IntVector2 goalCell = new IntVector2(Mathf.FloorToInt(goal.x), Mathf.FloorToInt(goal.y));

            // Re-plan every 0.5 s, whenever the goal moves to another cell, or once the path runs
            // out.
            if (now >= nextRepath || goalCell != pathGoal || waypoints.Count == 0)
            {
                nextRepath = now + RepathInterval;
                pathGoal = goalCell;
                waypoints.Clear();

                Pathfinding.Path path = null;
                IntVector2 start = new IntVector2(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.y));
                bool found = Pathfinding.Pathfinder.HasInstance &&
                    Pathfinding.Pathfinder.Instance.GetPath(start, goalCell, ref path, IntVector2.One, CellTypes.FLOOR, null, null, true);
                if (found && path != null && path.Positions != null)
                    foreach (IntVector2 cell in path.Positions) waypoints.Add(new Vector2(cell.x + 0.5f, cell.y + 0.5f));

                // Prefer floor, but allow pits: a route over a gap the roll can cross beats
                // no route at all.
                if (waypoints.Count == 0 && !me.IsGhost && now >= noGapsUntil && Pathfinding.Pathfinder.HasInstance &&
                    Pathfinding.Pathfinder.Instance.GetPath(start, goalCell, ref path, IntVector2.One, CellTypes.FLOOR | CellTypes.PIT, null, null, true)
                    && path != null && path.Positions != null)
                {
                    foreach (IntVector2 cell in path.Positions) waypoints.Add(new Vector2(cell.x + 0.5f, cell.y + 0.5f));
                    if (!GapsRollable(waypoints)) waypoints.Clear();
                }
                if (forced && waypoints.Count == 0 && now >= nextPathLog)
                {
                    nextPathLog = now + 3f;
                    DungeonData d0 = GameManager.Instance.Dungeon != null ? GameManager.Instance.Dungeon.data : null;
                    Plugin.Log.LogInfo("Bot path: " + start + " -> " + goalCell + " found " + found + ", start cell " + CellKind(d0, start) + ", goal cell " + CellKind(d0, goalCell) + ", pathfinder " + Pathfinding.Pathfinder.HasInstance);
                }
            }

            while (waypoints.Count > 0 && Vector2.Distance(pos, waypoints[0]) < 0.45f) waypoints.RemoveAt(0);

            // Look as far down the path as we can see a clear way to
            Vector2 aim = waypoints.Count > 0 ? waypoints[0] : goal;
            // Look ahead at most five waypoints. Stop at the first one without a clear line,
            // keeping the last clear one as the aim.
            for (int i = 1; i < waypoints.Count && i < 6; i++)
            {
                if (!ClearLine(pos, waypoints[i])) break;
                aim = waypoints[i];
            }

            Vector2 want = aim - pos;
            return want.sqrMagnitude > 0.01f ? want.normalized : Vector2.zero;
        }

        // Bodies the sync keeps for each slot; the bump cast passes through them.
        static SpeculativeRigidbody[] OnlineBodies()
        {
            var list = ignoreScratch;
            list.Clear();
            for (int slot = 0; slot < Protocol.MaxPlayers; slot++)
            {
                SpeculativeRigidbody body = TargetSync.BodyOf(slot);
                if (body != null) list.Add(body);
                body = TablePush.BodyOf(slot);
                if (body != null) list.Add(body);
            }
            return list.ToArray();
        }

        // If we've gone nowhere for DodgeCooldown while pushing against something, sidestep
        // perpendicular to the push for a moment, then keep going.
        Vector2 Unstick(Vector2 pos, Vector2 want, float now)
        {
            // A sidestep keeps its direction until its time is up, whatever is wanted meanwhile.
            if (now < sidestepUntil) return sidestepDir;

            bool moving = want.sqrMagnitude > 0.01f;
            // Standing still, moving more than 0.5 units, or starting fresh restarts the stuck
            // clock.
            if (!moving || stuckSince < 0f || Vector2.Distance(pos, lastPos) > 0.5f)
            {
                // Getting somewhere a while after the last sidestep ends the stuck streak.
                if (stuckSince >= 0f && Vector2.Distance(pos, lastPos) > 0.5f && now > sidestepUntil + 1f) sidesteps = 0;
                lastPos = pos;
                stuckSince = moving ? now : -1f;
                return want;
            }
            // The sidestep waits until there has been DodgeCooldown (1.2 s) without progress.
            if (now - stuckSince < DodgeCooldown) return want;

            lastPos = pos;
            stuckSince = -1f;
            // Sidesteps alternate left and right.
            sidestepSign = -sidestepSign;

            var me = Player;
            sidesteps++;

            // Too many sidesteps without getting anywhere: head back toward the middle of the
            // room and let the path take it somewhere else.
            if (sidesteps >= 3 && me != null && me.CurrentRoom != null)
            {
                IntVector2 c0 = me.CurrentRoom.GetCenterCell();
                Vector2 toCenter = new Vector2(c0.x + 0.5f, c0.y + 0.5f) - pos;
                sidestepDir = KeepSafe(me, pos, toCenter.sqrMagnitude > 0.01f ? toCenter.normalized : -want);
                sidestepUntil = now + 0.9f;
                sidesteps = 0;
                waypoints.Clear();
                return sidestepDir;
            }

            Vector2 side = new Vector2(-want.y, want.x) * sidestepSign;
            sidestepDir = KeepSafe(me, pos, side);
            // If that side is blocked or over a pit, try the other side.
            if (sidestepDir.sqrMagnitude < 0.01f) sidestepDir = KeepSafe(me, pos, -side);
            sidestepUntil = now + 0.2f;
            waypoints.Clear();   // re-plan once round it
            return sidestepDir;
        }

        // Turn the wanted direction a little at a time until a step that way is safe and clear.
        Vector2 KeepSafe(PlayerController me, Vector2 pos, Vector2 want)
        {
            if (want.sqrMagnitude < 0.01f) return Vector2.zero;
            Vector2 dir = want.normalized;
            Vector2 backup = Vector2.zero;

            // A wall dead ahead rules out the wide turns.
            bool headOnFull = false;
            // Try straight ahead first, then alternately left and right at widening angles up to
            // 90 degrees.
            foreach (float deg in turns)
            {
                // A tile wall straight ahead stops the search after the 40-degree turns.
                if (headOnFull && Mathf.Abs(deg) > 40f) break;
                Vector2 cand = Rotate(dir, deg);
                // Ghosts float over pits; everyone else keeps off them.
                if (!me.IsGhost && (!SafeStep(pos + cand * 0.8f) || !SafeStep(pos + cand * 0.4f))) continue; // no pits ahead
                // The first pit-safe turn is kept as a fallback when every turn bumps into
                // something.
                if (backup == Vector2.zero) backup = cand;
                bool wall;
                if (!Bumps(me, cand, out wall)) return cand;
                if (deg == 0f && wall) headOnFull = true;
            }

            return backup;
        }

        // Whether a step in this direction runs into anything solid, passing through the other
        // players' bodies, doors and projectiles.
        bool Bumps(PlayerController me, Vector2 dir, out bool wall)
        {
            wall = false;
            if (me.specRigidbody == null || !PhysicsEngine.HasInstance) return false;
            // Cast eight pixels ahead
            IntVector2 step = new IntVector2(Mathf.RoundToInt(dir.x * 8f), Mathf.RoundToInt(dir.y * 8f));
            if (step == IntVector2.Zero) return false;
            CollisionData data = null;
            bool hit = false;
            try
            {
                // The cast hands back a pooled result, freed below.
                hit = PhysicsEngine.Instance.RigidbodyCastWithIgnores(me.specRigidbody, step, ref data,
                    true, true, null, false, OnlineBodies());
                // Doors and projectiles don't count as being in the way.
                if (hit && data != null && data.OtherRigidbody != null && data.OtherRigidbody.GetComponentInParent<DungeonDoorController>() != null) hit = false;
                if (hit && data != null && data.OtherRigidbody != null && data.OtherRigidbody.GetComponent<Projectile>() != null) hit = false;
                if (hit && data != null && data.OtherRigidbody != null)
                {
                    // A table or breakable between us and the goal: shoot it rather than going round.
                    Component breakable = data.OtherRigidbody.GetComponentInParent<FlippableCover>();
                    if (breakable == null) breakable = data.OtherRigidbody.GetComponentInParent<MajorBreakable>();
                    if (breakable != null) { blocker = breakable; blockedAt = Time.realtimeSinceStartup; }
                }
                // A hit with no other rigidbody is the level's tiles, which counts as a wall.
                wall = hit && (data == null || data.OtherRigidbody == null);
                if (hit && forced && Time.realtimeSinceStartup >= nextBumpLog)
                {
                    nextBumpLog = Time.realtimeSinceStartup + 2f;
                    Plugin.Log.LogInfo("Bot bumps " + dir.ToString("F2") + ": " + (data == null ? "nothing?" : data.collisionType + " " + (data.OtherRigidbody != null ? data.OtherRigidbody.name + " (parent " + (data.OtherRigidbody.transform.parent != null ? data.OtherRigidbody.transform.parent.name : "-") + ")" : "tile")));
                }
            }
            finally
            {
                // The pooled result is freed even if the cast or the checks throw.
                if (data != null) CollisionData.Pool.Free(ref data);
            }
            return hit;
        }

        bool SafeStep(Vector2 p)
        {
            Dungeon d = GameManager.Instance.Dungeon;
            if (d == null || d.data == null) return true;
            int x = Mathf.FloorToInt(p.x), y = Mathf.FloorToInt(p.y);
            // Out-of-bounds cells count as unsafe, but with no dungeon loaded every step passes.
            if (!d.data.CheckInBoundsAndValid(x, y)) return false;
            return !d.data.isPit(x, y);
        }

        Vector2 Rotate(Vector2 v, float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        // Clear of walls and pits along both sides of the line: the bot isn't point-sized, so a
        // skipped waypoint has to be clear the width of one.
        bool ClearLine(Vector2 from, Vector2 to)
        {
            Vector2 d = to - from;
            if (d.sqrMagnitude < 0.0001f) return true;
            // Test two lines 0.4 units to each side of the center line.
            Vector2 side = new Vector2(-d.y, d.x).normalized * 0.4f;
            return !WallOrPitBetween(from + side, to + side)
                && !WallOrPitBetween(from - side, to - side);
        }

        bool WallOrPitBetween(Vector2 from, Vector2 to)
        {
            Dungeon d = GameManager.Instance.Dungeon;
            if (d == null || d.data == null) return false;
            float dist = Vector2.Distance(from, to);
            // Four samples per unit, including the end point but not the start.
            int steps = Mathf.Max(1, Mathf.CeilToInt(dist * 4f));
            for (int i = 1; i <= steps; i++)
            {
                Vector2 p = Vector2.Lerp(from, to, (float)i / steps);
                int x = Mathf.FloorToInt(p.x), y = Mathf.FloorToInt(p.y);
                if (!d.data.CheckInBoundsAndValid(x, y) || d.data.isWall(x, y) || d.data.isPit(x, y)) return true;
            }
            return false;
        }

        bool WallBetween(Vector2 from, Vector2 to)
        {
            Dungeon d = GameManager.Instance.Dungeon;
            if (d == null || d.data == null) return false;
            float dist = Vector2.Distance(from, to);
            int steps = Mathf.Max(1, Mathf.CeilToInt(dist * 3f));
            // Only the points strictly between the ends are tested, so for a distance under 1/3
            // unit nothing is checked.
            for (int i = 1; i < steps; i++)
            {
                Vector2 p = Vector2.Lerp(from, to, (float)i / steps);
                int x = Mathf.FloorToInt(p.x), y = Mathf.FloorToInt(p.y);
                if (!d.data.CheckInBoundsAndValid(x, y) || d.data.isWall(x, y)) return true;
            }
            return false;
        }

        // The action set's private lists and update methods, filled in by hand below.
        static readonly FieldInfo actionsField = AccessTools.Field(typeof(PlayerActionSet), "actions");
        static readonly FieldInfo oneAxisField = AccessTools.Field(typeof(PlayerActionSet), "oneAxisActions");
        static readonly FieldInfo twoAxisField = AccessTools.Field(typeof(PlayerActionSet), "twoAxisActions");
        static readonly MethodInfo oneAxisUpdate = AccessTools.Method(typeof(PlayerOneAxisAction), "Update");
        static readonly MethodInfo twoAxisUpdate = AccessTools.Method(typeof(PlayerTwoAxisAction), "Update");
        static readonly object[] tickArgs = new object[2];

        public bool FillActions(PlayerActionSet __instance, ulong updateTick, float deltaTime)
        {
            if (!active || !GameManager.HasInstance || GameManager.Instance.IsPaused || (PlayerIndex == 0 && MultiplayerMenu.IsOpen)) return false;

            // Only fill the action set this bot's player actually reads.
            if (!BraveInput.HasInstanceForPlayer(PlayerIndex) || !ReferenceEquals(BraveInput.GetInstanceForPlayer(PlayerIndex).ActiveActions, __instance)) return false;

            var actions = __instance as GungeonActions;
            if (actions == null || actionsField == null) return false;
            inputTicks++;

            // What the bot wants this tick: directions as 0-1 values, and this tick's single
            // presses. Dodge, reload and interact are one-shots, cleared once written.
            var want = new Dictionary<PlayerAction, float>();
            // The move vector is split into four half-axes. For example, move (-0.6, 0.8) writes
            // Left 0.6, Right 0, Down 0 and Up 0.8.
            want[actions.Left] = Mathf.Max(0f, -move.x);
            want[actions.Right] = Mathf.Max(0f, move.x);
            want[actions.Down] = Mathf.Max(0f, -move.y);
            want[actions.Up] = Mathf.Max(0f, move.y);
            want[actions.ShootAction] = shoot ? 1f : 0f;
            want[actions.DodgeRollAction] = dodge ? 1f : 0f;
            want[actions.ReloadAction] = reload ? 1f : 0f;
            want[actions.InteractAction] = interact ? 1f : 0f;
            // Dodge, reload and interact are cleared only here, so each counts as one press on the
            // next written tick. Think resets dodge and reload every frame, but interact stays set
            // until this runs.
            dodge = false;
            reload = false;
            interact = false;

            var acts = (List<PlayerAction>)actionsField.GetValue(__instance);
            for (int i = 0; i < acts.Count; i++)
            {
                float v;
                // TryGetValue leaves v at 0 for any action the bot doesn't drive, so every other
                // action in the set is committed as released this tick, whatever the real device
                // is doing.
                want.TryGetValue(acts[i], out v);
                acts[i].CommitWithValue(v, updateTick, deltaTime);
            }
            // Let the one- and two-axis actions update from what was committed.
            tickArgs[0] = updateTick; tickArgs[1] = deltaTime;
            var oneAxes = oneAxisField != null ? (List<PlayerOneAxisAction>)oneAxisField.GetValue(__instance) : null;
            if (oneAxes != null && oneAxisUpdate != null)
                foreach (PlayerOneAxisAction a in oneAxes) oneAxisUpdate.Invoke(a, tickArgs);
            var twoAxes = twoAxisField != null ? (List<PlayerTwoAxisAction>)twoAxisField.GetValue(__instance) : null;
            if (twoAxes != null && twoAxisUpdate != null)
                foreach (PlayerTwoAxisAction a in twoAxes) twoAxisUpdate.Invoke(a, tickArgs);
            return true;
        }
    }
}
