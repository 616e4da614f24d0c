/*
 * Lets players pet each other's pet dogs across the network. Each PetPuppet shows one remote
 * player's pet: it clones the local player's sprite as a host, swaps in frames from the pet enemy
 * prefab's animation libraries, and moves it so its bottom centre sits on the feet its owner
 * reports. PetSync runs on the local player each frame. When out of combat near a shown pet
 * puppet, an Interact press starts the pet animation, hides gun and hands, and sends PetStart with
 * the owner's slot and side. Moving, dodging, combat, distance or the pet vanishing ends it with
 * PetStop, and the owner's client plays or ends "pet" on its own companion.
 */
using System.IO;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace GungeonOnline
{
    /// <summary>A copy of a pet that can be shown, hidden and moved per frame.</summary>
    public class PetPuppet
    {
        private tk2dBaseSprite sprite;
        private Material material;
        private Texture texture;
        private string builtGuid = "";
        /// <summary>
        /// False after each Build until a frame is applied, so a fresh clone still showing the
        /// player's own sprite does not count as shown.
        /// </summary>
        private bool shownFrame;

        public bool IsShown
        {
            get { return sprite != null && sprite.gameObject.activeInHierarchy && shownFrame; }
        }
        public Vector2 Center
        {
            get { return sprite != null ? sprite.WorldCenter : Vector2.zero; }
        }

        /// <summary>Shows the pet where its owner reports it, if it's out and they're shown.</summary>
        public void Update(RemotePlayerState remote, bool partnerShown)
        {
            // Smoothed position when there is one, else the last reported feet
            Vector2 feet = remote.PetMotion.HasData ? remote.PetMotion.Sample() : remote.PetFeet;
            // Hidden whenever the partner is not shown or reports no pet.
            Show(partnerShown && remote.HasPet, remote.PetGuid, remote.PetClip, remote.PetFrame,
                 remote.PetFlipX, feet);
        }

        public void Show(bool visible, string guid, string clip, int frame, bool flipX, Vector2 feet)
        {
            // The local player's sprite is needed as the clone source, so without one the pet is
            // hidden.
            if (!visible || string.IsNullOrEmpty(guid) || !GameManager.HasInstance ||
                GameManager.Instance.PrimaryPlayer == null)
            {
                Hide();
                return;
            }
            // A new guid rebuilds the clone. A failed build leaves sprite null, so the next call
            // tries again.
            if (sprite == null || guid != builtGuid)
            {
                if (!Build(guid)) return;
            }
            if (!sprite.gameObject.activeSelf) sprite.gameObject.SetActive(true);
            // The frame is set before measuring below, because the bottom centre depends on the
            // current sprite.
            ShowFrame(clip, frame);
            sprite.FlipX = flipX;
            RemotePuppet.ApplySheet(sprite, ref material, ref texture);

            // Moves the sprite so its bottom centre lands exactly on the reported feet.
            Vector2 offset = feet - sprite.WorldBottomCenter;
            sprite.transform.position += new Vector3(offset.x, offset.y, 0f);
            // Depth is recomputed after the move, at the new height.
            sprite.UpdateZDepth();
        }

        public void Hide()
        {
            if (sprite != null && sprite.gameObject.activeSelf) sprite.gameObject.SetActive(false);
        }

        /// <summary>
        /// The pet's animation libraries: every animator on the pet gets asked
        /// for the clip, not only the root's.
        /// </summary>
        private readonly System.Collections.Generic.List<tk2dSpriteAnimation> libraries =
            new System.Collections.Generic.List<tk2dSpriteAnimation>();
        /// <summary>
        /// Clip names already warned about; cleared on each rebuild.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> missingClips =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>Plays the frame for one of the pet's own animation clips.</summary>
        private void ShowFrame(string clipName, int frameIndex)
        {
            // Libraries are searched in the order they were collected, and the first one holding
            // the clip with frames wins.
            tk2dSpriteAnimationClip clip = null;
            foreach (tk2dSpriteAnimation lib in libraries)
            {
                clip = lib.GetClipByName(clipName);
                if (clip != null && clip.frames != null && clip.frames.Length > 0) break;
                clip = null;
            }
            if (clip == null)
            {
                // One quiet warning per missing clip, not a note per frame
                if (clipName.Length > 0 && missingClips.Add(clipName))
                    Plugin.Log.LogWarning("Partner pet animation '" + clipName + "' not found.");
                return;
            }
            // Out-of-range frames clamp: index 7 on a 5-frame clip shows frame 4, and a negative
            // index shows frame 0.
            tk2dSpriteAnimationFrame f = clip.frames[
                Mathf.Clamp(frameIndex, 0, clip.frames.Length - 1)];
            sprite.SetSprite(f.spriteCollection, f.spriteId);
            // The renderer is switched on once, when the first real frame appears.
            if (!shownFrame)
            {
                shownFrame = true;
                if (sprite.renderer != null) sprite.renderer.enabled = true;
            }
        }

        private bool Build(string guid)
        {
            // The old clone and its material are destroyed first, and the guid is recorded before
            // the lookup.
            Destroy();
            builtGuid = guid;
            missingClips.Clear();
            libraries.Clear();
            AIActor prefab = EnemyDatabase.GetOrLoadByGuid(guid);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Couldn't find partner's pet (enemy guid " + guid + ").");
                return false;
            }
            // Every animation source the pet has, not only its root's
            foreach (tk2dSpriteAnimator anim in prefab.GetComponentsInChildren<tk2dSpriteAnimator>(true))
                if (anim.Library != null && !libraries.Contains(anim.Library)) libraries.Add(anim.Library);

            // Without an animation library there is nothing to show, and without the local sprite
            // there is nothing to clone.
            PlayerController me = GameManager.Instance.PrimaryPlayer;
            if (libraries.Count == 0 || me == null || me.sprite == null) return false;
            // The local player's sprite, cloned, serves only as a host; ShowFrame replaces its art
            // with the pet's frames.
            sprite = RemotePuppet.CloneStrippedSprite(me.sprite, "GungeonOnline Partner Pet");
            if (sprite == null) return false;
            shownFrame = false;
            Plugin.Log.LogInfo("Showing partner's pet " + prefab.name);
            return true;
        }

        private void Destroy()
        {
            if (sprite != null) Object.Destroy(sprite.gameObject);
            sprite = null;
            if (material != null) Object.Destroy(material);
            material = null;
            texture = null;
        }
    }

    /// <summary>
    /// When you're out of combat and press Interact near another player's dog,
    /// you pet it together. Moving, dodging or a fight ends it.
    /// </summary>
    public static class PetSync
    {
        /// <summary>
        /// Starting needs 2.5 units while stopping waits until beyond 3, so small drift during
        /// petting does not end it.
        /// </summary>
        private const float StartRange = 2.5f;
        private const float StopRange = 3f;

        /// <summary>
        /// Private PlayerController members are looked up by name; the two toggles are invoked only
        /// if they were found.
        /// </summary>
        private static readonly FieldInfo queuedAnimationField =
            AccessTools.Field(typeof(PlayerController), "m_handlingQueuedAnimation");
        private static readonly MethodInfo toggleGuns = AccessTools.Method(
            typeof(PlayerController), "ToggleGunRenderers");
        private static readonly MethodInfo toggleHands = AccessTools.Method(
            typeof(PlayerController), "ToggleHandRenderers");
        private static readonly FieldInfo activeActionsField =
            AccessTools.Field(typeof(PlayerController), "m_activeActions");

        private static NetSession session;
        private static bool petting;
        private static float pettingSince;
        /// <summary>
        /// -1 whenever no petting is going on.
        /// </summary>
        private static int petOwner = -1;

        public static void Init(NetSession netSession)
        {
            session = netSession;
        }

        public static void Update()
        {
            PlayerController me = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            // Losing the session or the player ends any petting, restoring the visuals only when
            // there is a player to restore.
            if (me == null || session == null || session.Status != NetSession.State.Connected)
            {
                if (petting && me != null) StopPetting(me);
                petting = false;
                return;
            }

            if (petting)
            {
                PetPuppet pet = petOwner >= 0 ? Plugin.Pets[petOwner] : null;
                // Moving or dodging stops the petting (after a short grace period)
                bool moving = Time.realtimeSinceStartup - pettingSince > 0.25f &&
                              me.specRigidbody != null && me.specRigidbody.Velocity.sqrMagnitude > 0.01f;
                // Petting continues only while the pet is shown, within 3 units, and the player is
                // not dodging, moving past the 0.25 s grace, or in combat.
                bool still = pet != null && pet.IsShown &&
                             Vector2.Distance(me.CenterPosition, pet.Center) <= StopRange &&
                             !me.IsDodgeRolling && !moving && !me.IsInCombat;
                if (!still)
                {
                    StopPetting(me);
                    return;
                }
                // Keep the petting animation playing
                if (me.spriteAnimator != null && !me.spriteAnimator.IsPlaying("pet"))
                    me.spriteAnimator.Play("pet");
                return;
            }

            // Never starts while a ghost, in combat, mid-dodge or already in the game's own
            // petting.
            if (me.IsGhost || me.IsInCombat || me.IsDodgeRolling || me.IsPetting) return;

            int nearest = -1;
            // The best distance starts at the start range, so only pets within 2.5 qualify, and
            // the closest one wins.
            float best = StartRange;
            for (int slot = 0; slot < Plugin.Pets.Length; slot++)
            {
                if (slot == session.LocalSlot) continue;
                PetPuppet pet = Plugin.Pets[slot];
                if (!pet.IsShown) continue;
                float d = Vector2.Distance(me.CenterPosition, pet.Center);
                if (d <= best) { nearest = slot; best = d; }
            }
            // The Interact press is checked only once a pet is close enough.
            if (nearest < 0) return;
            // It takes an Interact press to start
            if (!InteractPressed(me)) return;
            petOwner = nearest;
            StartPetting(me);
        }

        private static bool InteractPressed(PlayerController me)
        {
            // Reads the player's private action set; a missing set counts as no press.
            GungeonActions actions = activeActionsField.GetValue(me) as GungeonActions;
            return actions != null && actions.InteractAction.WasPressed;
        }

        private static void StartPetting(PlayerController me)
        {
            petting = true;
            pettingSince = Time.realtimeSinceStartup;
            // Set to true before playing "pet" and back to false in StopPetting.
            queuedAnimationField.SetValue(me, true);
            me.spriteAnimator.Play("pet");
            SetGunAndHands(me, false);

            // True when the petter stands left of the pet; the owner's dog is then turned to 180
            // degrees, to face left.
            bool petterOnLeft = me.CenterPosition.x < Plugin.Pets[petOwner].Center.x;
            byte owner = (byte)petOwner;
            Plugin.Log.LogInfo("Petting " + session.Players[petOwner].Name + "'s dog.");
            // Sent as a byte and then a bool; OnPetStart reads them in that order.
            session.SendReliable(MsgType.PetStart, w =>
            {
                w.Write(owner);
                w.Write(petterOnLeft);
            });
        }

        private static void StopPetting(PlayerController me)
        {
            petting = false;
            // The visuals are restored even with no owner; the message is sent only when there is
            // one.
            queuedAnimationField.SetValue(me, false);
            SetGunAndHands(me, true);
            if (petOwner < 0) return;
            byte owner = (byte)petOwner;
            petOwner = -1;
            session.SendReliable(MsgType.PetStop, w => w.Write(owner));
        }

        private static void SetGunAndHands(PlayerController me, bool visible)
        {
            // Both calls pass "petting" as the reason key, so showing again uses the same key that
            // hid.
            if (toggleGuns != null) toggleGuns.Invoke(me, new object[] { visible, "petting" });
            if (toggleHands != null) toggleHands.Invoke(me, new object[] { visible, "petting" });
        }

        /// <summary>
        /// The pettable dog to use: always one of OURS, never another player's
        /// puppet. Null when we have none spawned right now.
        /// </summary>
        private static AIActor OurPettableDog()
        {
            // Returns the first companion that can be pet and has an AI animator.
            PlayerController me = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (me == null || me.companions == null) return null;
            foreach (AIActor c in me.companions)
            {
                CompanionController comp = c != null ? c.GetComponent<CompanionController>() : null;
                if (comp != null && comp.CanBePet && c.aiAnimator != null) return c;
            }
            return null;
        }

        public static void OnPetStart(BinaryReader r)
        {
            int owner = r.ReadByte();
            bool onLeft = r.ReadBoolean();
            // Every client receives the message, but only the owner's client acts.
            if (owner != session.LocalSlot) return;       // Not our dog
            AIActor dog = OurPettableDog();
            if (dog == null) return;
            Plugin.Log.LogInfo(session.PeerName + " is petting our dog.");
            dog.aiAnimator.LockFacingDirection = true;
            // 180 degrees faces left and 0 faces right, toward the side the petter stands on.
            dog.aiAnimator.FacingDirection = onLeft ? 180f : 0f;
            // The animation runs until cancelled, which OnPetStop does.
            dog.aiAnimator.PlayUntilCancelled("pet", false, null, -1f, false);
        }

        public static void OnPetStop(BinaryReader r)
        {
            // Reads the owner byte written by StopPetting.
            if (r.ReadByte() != session.LocalSlot) return;
            AIActor dog = OurPettableDog();
            if (dog == null) return;
            dog.aiAnimator.EndAnimationIf("pet");
            // Unlocks the facing that OnPetStart locked, so the dog turns freely again.
            dog.aiAnimator.LockFacingDirection = false;
        }
    }
}
