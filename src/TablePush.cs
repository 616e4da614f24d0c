using System.Collections.Generic;
using UnityEngine;

namespace GungeonOnline
{
    // Gives each partner in our scene a body that can push the room's tables:
    // every frame it follows the partner's position, moving at the velocity it
    // needs to get there, so a table it overlaps is shoved. Only tables collide
    // with it; a partner in another scene or dead gets no body.
    public static class TablePush
    {
        /// <summary>
        /// Distance in world units beyond which the pusher teleports instead of being driven by
        /// velocity, e.g. after the partner warps or enters a room.
        /// </summary>
        private const float WarpDistance = 2f;

        private static NetSession session;

        // Throttles the touch log so a body hugging a table doesn't spam it.
        private static float nextTouchLog;

        /// <summary>
        /// Indexed by player slot, one per possible lobby member; the same slot indexes gos, bodies
        /// and placed.
        /// </summary>
        private static readonly GameObject[] gos = new GameObject[Protocol.MaxPlayers];
        private static readonly SpeculativeRigidbody[] bodies = new SpeculativeRigidbody[Protocol.MaxPlayers];
        /// <summary>
        /// False until a body has been snapped to its target once; a new or reactivated body is
        /// never driven by velocity from its old position.
        /// </summary>
        private static readonly bool[] placed = new bool[Protocol.MaxPlayers];

        public static void Init(NetSession netSession)
        {
            session = netSession;
        }

        /// <summary>
        /// Null for out-of-range slots and for bodies that exist but are switched off.
        /// </summary>
        public static SpeculativeRigidbody BodyOf(int slot)
        {
            if (slot < 0 || slot >= bodies.Length || gos[slot] == null || !gos[slot].activeSelf)
            {
                return null;
            }
            return bodies[slot];
        }

        // Where the partner's pusher body stands this frame; false while the
        // body is off or not yet placed.
        public static bool TryGetFeet(int slot, out Vector2 feet)
        {
            feet = Vector2.zero;
            if (slot < 0 || slot >= bodies.Length || !placed[slot]
                || gos[slot] == null || !gos[slot].activeSelf)
            {
                return false;
            }
            // The body stands at the root, RootOffset above the feet.
            feet = (Vector2)gos[slot].transform.position - session.Players[slot].RootOffset;
            return true;
        }

        public static void Update()
        {
            PlayerController me = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool running = me != null && me.specRigidbody != null
                && PhysicsEngine.HasInstance && !GameManager.Instance.IsLoadingLevel
                && session != null && session.Status == NetSession.State.Connected;
            // The empty scene can match no partner, because wanted also requires running.
            string scene = running ? LevelSync.CurrentLevelKey() : "";

            for (int i = 0; i < bodies.Length; i++)
            {
                RemotePlayerState remote = session != null ? session.Players[i] : null;
                // running is checked first, so session is non-null when LocalSlot and remote are
                // read; our own slot never gets a pusher.
                bool wanted = running && i != session.LocalSlot
                    && remote.Connected && remote.HasPlayer && !remote.IsDead
                    && remote.Scene == scene;
                if (!wanted)
                {
                    if (gos[i] != null && gos[i].activeSelf)
                    {
                        gos[i].SetActive(false);
                    }
                    // Disabling clears placed so the next activation teleports rather than
                    // sweeping across the room.
                    placed[i] = false;
                    continue;
                }
                Follow(i, remote, me);
            }
        }

        private static void Follow(int slot, RemotePlayerState r, PlayerController me)
        {
            if (!Ensure(slot, me))
            {
                return;
            }

            GameObject go = gos[slot];
            SpeculativeRigidbody body = bodies[slot];
            // Uses the smoothed motion sample when there is one, otherwise the last reported feet
            // position.
            Vector2 feet = r.Motion.HasData ? r.Motion.Sample() : r.FeetPosition;
            // RootOffset moves from feet to the rigidbody's root, matching the root-relative
            // collider offsets.
            Vector2 target = feet + r.RootOffset;

            if (!go.activeSelf)
            {
                go.SetActive(true);
                placed[slot] = false;
            }
            try
            {
                Vector2 current = go.transform.position;
                if (!placed[slot] || Vector2.Distance(current, target) > WarpDistance)
                {
                    go.transform.position = new Vector3(target.x, target.y, go.transform.position.z);
                    body.Velocity = Vector2.zero;
                    // Reinitialize lets the physics engine take the teleported position without
                    // sweeping the body through everything in between.
                    body.Reinitialize();
                    placed[slot] = true;
                    return;
                }
                // The partner's body keeps moving, so the body we push with must
                // share that velocity or every push bleeds off in a frame.
                float dt = Mathf.Max(BraveTime.DeltaTime, 0.001f);
                // Velocity covers the whole gap in one frame, e.g. 0.1 units at dt 0.02 gives 5
                // units per second.
                body.Velocity = (target - current) / dt;
            }
            catch (System.Exception e)
            {
                // Rebuild the body next frame instead of letting the exception
                // escape Update.
                Plugin.Log.LogWarning("Table push body for player " + (slot + 1) + " failed ("
                    + e.GetType().Name + "); rebuilding.");
                // Clearing the arrays makes Ensure build a fresh body on the next frame.
                Object.Destroy(go);
                gos[slot] = null;
                bodies[slot] = null;
                placed[slot] = false;
            }
        }

        // Only bodies with a FlippableCover parent -- the tables -- collide with
        // the pusher; everything else is skipped.
        private static void OnPreCollision(SpeculativeRigidbody mine, PixelCollider myCollider,
            SpeculativeRigidbody other, PixelCollider otherCollider)
        {
            // SkipCollision applies to this collision only, so walls, enemies and players pass
            // through the pusher.
            if (other == null || other.GetComponentInParent<FlippableCover>() == null)
            {
                PhysicsEngine.SkipCollision = true;
            }
        }

        private static bool Ensure(int slot, PlayerController me)
        {
            // Both the GameObject and the rigidbody must exist; if either was destroyed, a new
            // pair is built.
            if (bodies[slot] != null && gos[slot] != null)
            {
                return true;
            }

            // Copy our own body's obstacle collider box, so the pusher has a
            // player's footprint.
            PixelCollider obstacle = null;
            // The first HighObstacle collider is taken; if there is none, the fixed fallback box
            // is used.
            foreach (PixelCollider pixelCollider in me.specRigidbody.PixelColliders)
            {
                if (pixelCollider.CollisionLayer == CollisionLayer.HighObstacle)
                {
                    obstacle = pixelCollider;
                    break;
                }
            }

            GameObject go = new GameObject("GungeonOnline Table Pusher " + (slot + 1));
            // Created inactive; Follow activates it and clears placed so the first frame snaps
            // into place.
            go.SetActive(false);
            SpeculativeRigidbody rb = go.AddComponent<SpeculativeRigidbody>();
            rb.CollideWithOthers = true;
            rb.CollideWithTileMap = false;
            // It pushes, but is never pushed itself.
            rb.CanPush = true;
            rb.CanBePushed = false;
            rb.PixelColliders = new List<PixelCollider>();
            PixelCollider pc = new PixelCollider();
            pc.ColliderGenerationMode = PixelCollider.PixelColliderGeneration.Manual;
            pc.CollisionLayer = CollisionLayer.HighObstacle;
            // Only manual colliders are copied, because their offsets and sizes are explicit pixel
            // values.
            if (obstacle != null && obstacle.ColliderGenerationMode == PixelCollider.PixelColliderGeneration.Manual)
            {
                pc.ManualOffsetX = obstacle.ManualOffsetX;
                pc.ManualOffsetY = obstacle.ManualOffsetY;
                pc.ManualWidth = obstacle.ManualWidth;
                pc.ManualHeight = obstacle.ManualHeight;
            }
            else
            {
                // Roughly our own adventurer's footprint, root-relative.
                pc.ManualOffsetX = 3;
                pc.ManualOffsetY = 0;
                pc.ManualWidth = 10;
                pc.ManualHeight = 6;
            }
            rb.PixelColliders.Add(pc);
            rb.OnPreRigidbodyCollision += OnPreCollision;
            rb.OnRigidbodyCollision += data =>
            {
                SpeculativeRigidbody other = data?.OtherRigidbody;
                FlippableCover table = other != null
                    ? other.GetComponentInParent<FlippableCover>()
                    : null;
                if (table == null || Time.realtimeSinceStartup < nextTouchLog)
                {
                    return;
                }
                // Shared by all pushers, so at most one touch line per second across every slot.
                nextTouchLog = Time.realtimeSinceStartup + 1.0f;
                Plugin.Log.LogInfo("Player " + (slot + 1) + "'s body touched table '"
                    + table.name + "' (flipped " + table.IsFlipped + ", pushable "
                    + other.CanBePushed + ").");
            };

            gos[slot] = go;
            bodies[slot] = rb;
            placed[slot] = false;
            Plugin.Log.LogInfo("Created player " + (slot + 1) + "'s table pusher ("
                + pc.ManualWidth + "x" + pc.ManualHeight + " px).");
            return true;
        }
    }
}
