using System.IO;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    // Blanks - the silence circle - carried as their own message, so both screens see each
    // one once.
    //
    // Sender's side: whenever this screen's own silencer goes off (ours or our stand-in's),
    // its arguments are shipped. Receiver's: a fresh silencer fires with the same arguments.
    //
    // Keyed to the level, like the door and enemy messages: a circle that lands before both
    // screens are on the same floor does nothing rather than doing it to the old room.
    public static class BlankSync
    {
        static NetSession session;
        /// <summary>
        /// Set while OnBlank fires a received circle. Without it the postfix would send that circle
        /// back, and one blank would bounce between screens endlessly.
        /// </summary>
        static bool triggeringRemote;   // the receiving end guard: don't ship what arrived

        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;
            harmony.PatchAll(typeof(BlankSync));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SilencerInstance), "TriggerSilencer")]
        static void AfterTriggerSilencer(Vector2 centerPoint, float expandSpeed, float maxRadius,
            GameObject silencerVFX, float distIntensity, float distRadius, float pushForce, float pushRadius,
            float knockbackForce, float knockbackRadius, float additionalTimeAtMaxRadius,
            PlayerController user, bool breaksWalls, bool skipBreakables)
        {
            if (triggeringRemote || session == null || session.Status != NetSession.State.Connected) return;
            if (user == null || !GameManager.HasInstance) return;

            bool ourSeat = StandIn.Active && user == StandIn.Player;
            if (user != GameManager.Instance.PrimaryPlayer && !ourSeat) return;   // nothing to do with the partner's circles

            // A stand-in's blank is sent as its own seat's.
            if (ourSeat) Protocol.SendAs = StandIn.Slot;
            try { SendBlank(centerPoint, expandSpeed, maxRadius, silencerVFX, distIntensity, distRadius,
                    pushForce, pushRadius, knockbackForce, knockbackRadius, additionalTimeAtMaxRadius,
                    breaksWalls, skipBreakables); }
            finally { Protocol.SendAs = -1; }
        }

        static void SendBlank(Vector2 centerPoint, float expandSpeed, float maxRadius, GameObject silencerVFX,
            float distIntensity, float distRadius, float pushForce, float pushRadius,
            float knockbackForce, float knockbackRadius, float additionalTimeAtMaxRadius,
            bool breaksWalls, bool skipBreakables)
        {
            // Only two flags travel, not the VFX object itself. The receiver loads the ghost or
            // the plain blank prefab, so any other VFX arrives as the plain one.
            bool ghostVfx = silencerVFX != null && silencerVFX.name.Contains("Ghost");
            bool anyVfx = silencerVFX != null;
            string level = LevelSync.CurrentLevelKey();
            session.SendReliable(MsgType.Blank, w =>
            {
                w.Write(level);
                w.Write(centerPoint.x); w.Write(centerPoint.y);
                w.Write(expandSpeed); w.Write(maxRadius);
                w.Write(anyVfx); w.Write(ghostVfx);
                w.Write(distIntensity); w.Write(distRadius);
                w.Write(pushForce); w.Write(pushRadius);
                w.Write(knockbackForce); w.Write(knockbackRadius);
                w.Write(additionalTimeAtMaxRadius);
                w.Write(breaksWalls); w.Write(skipBreakables);
            });
        }

        /// <summary>
        /// The read order must match SendBlank's writes field for field. Every field is read before
        /// the level check.
        /// </summary>
        public static void OnBlank(BinaryReader r)
        {
            string level = r.ReadString();
            Vector2 center = new Vector2(r.ReadSingle(), r.ReadSingle());
            float expand = r.ReadSingle(), maxRadius = r.ReadSingle();
            bool anyVfx = r.ReadBoolean(), ghostVfx = r.ReadBoolean();
            float distIntensity = r.ReadSingle(), distRadius = r.ReadSingle();
            float pushForce = r.ReadSingle(), pushRadius = r.ReadSingle();
            float knockbackForce = r.ReadSingle(), knockbackRadius = r.ReadSingle();
            float additionalTime = r.ReadSingle();
            bool breaksWalls = r.ReadBoolean(), skipBreakables = r.ReadBoolean();

            PlayerController me = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            // A circle from another level is dropped after being fully read.
            if (me == null || level != LevelSync.CurrentLevelKey()) return;

            GameObject vfx = anyVfx ? BraveResources.Load(ghostVfx ? "Global VFX/BlankVFX_Ghost" : "Global VFX/BlankVFX", ".prefab") as GameObject : null;
            AkSoundEngine.PostEvent(ghostVfx ? "Play_OBJ_silenceblank_small_01" : "Play_OBJ_silenceblank_use_01", me.gameObject);

            // A fresh silencer on its own little object.
            triggeringRemote = true;
            // Cleared in finally, so an exception here can't block all later outgoing blanks.
            try
            {
                // Each received blank gets a new GameObject. Our own player is passed as the user,
                // so it acts like our blank.
                SilencerInstance instance = new GameObject("silencer").AddComponent<SilencerInstance>();
                instance.TriggerSilencer(center, expand, maxRadius, vfx, distIntensity, distRadius,
                    pushForce, pushRadius, knockbackForce, knockbackRadius, additionalTime,
                    me, breaksWalls, skipBreakables);
            }
            finally { triggeringRemote = false; }
        }
    }
}
