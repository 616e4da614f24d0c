/*
 * Mirrors the local player's orbitals and trailing followers to partners and draws each partner's
 * as clones of our own sprite. Update, run every frame, destroys clones of partners silent for
 * over a second, re-places every active clone around its owner, and every 0.1 s sends our visible
 * sprites as one unreliable Orbitals message. OnOrbitals reads such a message into that sender's
 * slot list, reusing clones by index and hiding any beyond the count received. Spin measured
 * between reports is used by Place to keep turning an orbiting clone until the next one arrives.
 * Init must set the session before Update or OnOrbitals run.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GungeonOnline
{
    /// <summary>
    /// A network partner's orbitals, drawn around them. Each of our orbitals and trailing followers sends its sprite,
    /// its offset from the player's feet and whether it orbits, and the drawn clone follows, turning around the partner
    /// at the measured rate between reports.
    /// </summary>
    public static class OrbitalSync
    {
        /// <summary>
        /// The real time of each sender slot's last Orbitals message; Update destroys a slot's
        /// clones once this is more than a second old.
        /// </summary>
        private static readonly float[] lastReceivedAt =new float[Protocol.MaxPlayers];
        private const float SendInterval =0.1f;

        private static NetSession session;
        private static float nextSendAt;
        /// <summary>
        /// The sprite count of the last send, so that after our last orbital disappears one empty
        /// message still goes out and hides the partner's clones, and sending then stops until
        /// there is something to send.
        /// </summary>
        private static int lastSentCount;
        /// <summary>
        /// Limits the log line in OnOrbitals to one every 30 s.
        /// </summary>
        private static float nextReportAt;
        /// <summary>
        /// Limits the full collection scan in FindCollection to one every 2 s.
        /// </summary>
        private static float nextCollectionScanAt;

        private static List<Shown>[] NewLists()
        {
            var result =new List<Shown>[Protocol.MaxPlayers];
            for (int index =0; index <result.Length; index++) result[index] =new List<Shown>();
            return result;
        }
        /// <summary>
        /// One list of clones per player slot, indexed by the sender's slot; entry i draws the i-th
        /// drawable sprite of that partner's latest message.
        /// </summary>
        private static readonly List<Shown>[] shownBy =NewLists();

        private class Shown
        {
            public tk2dBaseSprite Sprite;
            public Material Material;
            public Texture Texture;
            public bool Orbit;
            /// <summary>
            /// False until the first Place, so a trailing clone jumps to its first position and
            /// only eases on later frames.
            /// </summary>
            public bool Placed;
            public Vector2 Rel;              // offset from their feet, as they last reported it
            /// <summary>
            /// The real time Rel arrived; Place turns an orbiting clone by Spin for the time
            /// elapsed since then.
            /// </summary>
            public float RelAt;
            public float Spin;               // deg/s, measured from successive reports
        }

        public static void Init(NetSession netSession) { session =netSession; }

        /// <summary>
        /// Yields all orbitals before all trail followers, skipping any without a sprite child;
        /// Update relies on this order to tell orbiting sprites from trailing ones.
        /// </summary>
        private static IEnumerable<tk2dBaseSprite> OurOrbitalSprites(PlayerController me)
        {
            if (me.orbitals !=null)
                foreach (var orbital in me.orbitals)
                {
                    var component =orbital as Component;
                    tk2dBaseSprite sprite =component !=null ? component.GetComponentInChildren<tk2dBaseSprite>() : null;
                    if (sprite !=null) yield return sprite;
                }
            if (me.trailOrbitals !=null)
                foreach (var orbital in me.trailOrbitals)
                {
                    tk2dBaseSprite sprite =orbital !=null ? orbital.GetComponentInChildren<tk2dBaseSprite>() : null;
                    if (sprite !=null) yield return sprite;
                }
        }

        public static void Update()
        {
            if (session ==null || session.Status !=NetSession.State.Connected)
            {
                for (int index =0; index <shownBy.Length; index++) Clear(shownBy[index]);
                return;
            }

            // A partner's orbitals stop arriving when the connection drops or when they stop sending them, and nothing
            // else says so. Without this their copies would stay wherever they were last drawn.
            for (int index =0; index <shownBy.Length; index++)
                if (shownBy[index].Count >0 && Time.realtimeSinceStartup -lastReceivedAt[index] >1f) Clear(shownBy[index]);

            // A clone follows nothing by itself, so every frame it is placed again relative to where its owner is drawn.
            for (int slot =0; slot <shownBy.Length; slot++)
                foreach (Shown o in shownBy[slot])
                    if (o.Sprite !=null && o.Sprite.gameObject.activeSelf) Place(o, slot, false);

            if (Time.realtimeSinceStartup <nextSendAt) return;
            nextSendAt =Time.realtimeSinceStartup +SendInterval;

            PlayerController me =GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (me ==null) return;

            var sprites =new List<tk2dBaseSprite>();
            var orbiting =new List<bool>();
            int orbitalCount =me.orbitals !=null ? me.orbitals.Count : 0;
            int counted =0;
            foreach (tk2dBaseSprite sprite in OurOrbitalSprites(me))
            {
                // Counted before the visibility checks, so the first orbitalCount yielded sprites
                // are marked as orbiting even if some are then skipped: two orbitals and one
                // follower give true, true, false.
                bool orbits =counted++ <orbitalCount;
                if (sprite.Collection ==null || sprite.renderer ==null || !sprite.renderer.enabled) continue;
                if (!sprite.gameObject.activeInHierarchy) continue;
                sprites.Add(sprite);
                orbiting.Add(orbits);
            }
            // Offsets are measured from the bottom centre of our sprite, or from CenterPosition
            // when there is no sprite.
            Vector2 feet =me.sprite !=null ? me.sprite.WorldBottomCenter : me.CenterPosition;

            if (sprites.Count ==0 && lastSentCount ==0) return;
            lastSentCount =sprites.Count;
            // The level code goes first so a receiver on another level can read the message
            // without drawing it.
            int level =LevelSync.CurrentLevelCode();
            session.SendUnreliable(MsgType.Orbitals, w =>
            {
                w.Write(level);
                // The count and the loop below share the same cap of 32, so the count always
                // matches the entries written.
                w.Write((byte)Mathf.Min(sprites.Count, 32));
                for (int index =0; index <sprites.Count && index <32; index++)
                {
                    tk2dBaseSprite sprite =sprites[index];
                    // The collection travels as a hash of its name, which the receiver maps back
                    // through FindCollection.
                    w.Write(Protocol.Hash(sprite.Collection.name));
                    w.Write((ushort)Mathf.Clamp(sprite.spriteId, 0, ushort.MaxValue));
                    Protocol.WriteQ(w, (Vector2)sprite.transform.position -feet);
                    w.Write(Protocol.Q(sprite.HeightOffGround));
                    // Bit 1 is the horizontal flip, bit 2 marks an orbiting sprite.
                    w.Write((byte)((sprite.FlipX ? 1 : 0) | (orbiting[index] ? 2 : 0)));
                    // The z rotation is brought into 0 to 360 and sent in tenths of a degree, so
                    // 359.96 becomes 3600, well within a short.
                    w.Write((short)Mathf.RoundToInt(Mathf.Repeat(sprite.transform.eulerAngles.z, 360f) *10f));
                }
            });
        }

        /// <summary>
        /// Every entry is read in full even when it is not drawn, which keeps the reader aligned on
        /// the next entry.
        /// </summary>
        public static void OnOrbitals(BinaryReader r)
        {
            int level =r.ReadInt32();
            int count =r.ReadByte();
            PlayerController me =GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool drawing =me !=null && level ==LevelSync.CurrentLevelCode() && !GameManager.Instance.IsLoadingLevel;

            // The sender's slot is clamped into the array so an out-of-range value cannot index
            // past it.
            int slot =Mathf.Clamp(session.From, 0, shownBy.Length -1);
            List<Shown> shown =shownBy[slot];
            // Stamped even when not drawing, so a partner on another level counts as heard from
            // and their clones are hidden by the final loop rather than destroyed.
            lastReceivedAt[slot] =Time.realtimeSinceStartup;
            int drawn =0;
            for (int index =0; index <count; index++)
            {
                int collectionCode =r.ReadInt32();
                int spriteId =r.ReadUInt16();
                Vector2 offset =Protocol.ReadQ(r);
                float height =Protocol.DQ(r.ReadInt16());
                byte flags =r.ReadByte();
                bool flip =(flags &1) !=0;
                bool orbits =(flags &2) !=0;
                float angle =r.ReadInt16() /10f;
                if (!drawing) continue;

                tk2dSpriteCollectionData collection =FindCollection(collectionCode);
                // Entries whose collection is not found, also while the scan is paused, or whose
                // sprite id is out of range are skipped and use no clone.
                if (collection ==null || spriteId <0 || spriteId >=collection.spriteDefinitions.Length) continue;

                // Clones are indexed by drawn rather than index, so skipped entries leave no gaps;
                // null means no clone could be made.
                Shown one =GetShown(shown, drawn, me);
                if (one ==null) continue;
                drawn++;
                if (!one.Sprite.gameObject.activeSelf) one.Sprite.gameObject.SetActive(true);
                one.Sprite.SetSprite(collection, spriteId);
                one.Sprite.FlipX =flip;
                one.Sprite.HeightOffGround =height;
                float now =Time.realtimeSinceStartup;
                // Spin is measured only when both this and the previous report orbit, the clone
                // has been placed, and both offsets are longer than 0.1, since the angle between
                // near-zero vectors means nothing.
                if (orbits && one.Orbit && one.Placed && one.Rel.sqrMagnitude >0.01f && offset.sqrMagnitude >0.01f)
                {
                    // The span is clamped to 0.05 to 0.5 s. Offsets 90 degrees apart after 0.1 s
                    // measure 900 deg/s; blended halfway with a previous 600 that gives 750.
                    float span =Mathf.Clamp(now -one.RelAt, 0.05f, 0.5f);
                    float measured =Mathf.Clamp(Vector2.SignedAngle(one.Rel, offset) /span, -1080f, 1080f);
                    one.Spin =Mathf.Lerp(one.Spin, measured, 0.5f);
                }
                else if (!orbits)
                {
                    // A trailing entry loses its spin; an orbiting one that fails the checks above
                    // keeps its old spin.
                    one.Spin =0f;
                }
                one.Orbit =orbits;
                one.Rel =offset;
                one.RelAt =now;
                one.Sprite.transform.rotation =Quaternion.Euler(0f, 0f, angle);
                RemotePuppet.ApplySheet(one.Sprite, ref one.Material, ref one.Texture);
                if (one.Sprite.renderer !=null) one.Sprite.renderer.enabled =true;
                // As a snapshot an orbiting clone jumps to the new offset, while a trailing clone
                // already placed keeps easing from Update.
                Place(one, slot, true);
            }

            if (drawn >0 && Time.realtimeSinceStartup >=nextReportAt)
            {
                nextReportAt =Time.realtimeSinceStartup +30f;
                string how =""; for (int index =0; index <drawn; index++) how +=(index >0 ? ", " : "") + (shown[index].Orbit ? Mathf.RoundToInt(shown[index].Spin) +" deg/s" : "trailing");
                Plugin.Log.LogInfo("Drawing " +drawn +" orbital(s) of player " +(slot +1) +": " +how +".");
            }

            // Surplus clones are hidden rather than destroyed so a later message can reuse them.
            for (int index =drawn; index <shown.Count; index++)
                if (shown[index].Sprite !=null) shown[index].Sprite.gameObject.SetActive(false);
        }

        /// <summary>
        /// Where the owner in <paramref name="slot"/> is drawn right now: their sampled motion when there is any,
        /// otherwise their last known feet position. False when no remote player holds that slot.
        /// </summary>
        private static bool OwnerFeet(int slot, out Vector2 feet)
        {
            feet =Vector2.zero;
            foreach (RemotePlayerState remote in session.Remotes)
                if (remote.Slot ==slot && remote.HasPlayer)
                {
                    feet =remote.Motion.HasData ? remote.Motion.Sample() : remote.FeetPosition;
                    return true;
                }
            return false;
        }

        private static void Place(Shown o, int slot, bool snapshot)
        {
            Vector2 feet;
            if (!OwnerFeet(slot, out feet)) return;
            Vector2 target;
            if (o.Orbit)
            {
                // The reported offset, turned by the measured spin for the time since the report (capped so a lost
                // packet cannot throw it far).
                float turned =o.Spin *Mathf.Min(Time.realtimeSinceStartup -o.RelAt, 0.5f);
                // For example a spin of 180 deg/s and 0.2 s since the report rotates the offset by
                // 36 degrees; with the 0.5 s cap that spin turns it at most 90 degrees.
                target =feet +(Vector2)(Quaternion.Euler(0f, 0f, turned) *(Vector3)o.Rel);
            }
            else
            {
                target =feet +o.Rel;
                // Once placed, a new report does not snap it; each frame eases it toward the reported offset.
                if (o.Placed)
                {
                    if (snapshot) return;
                    // The easing factor is deltaTime times 12, clamped to 1; at 60 frames per
                    // second the clone covers a fifth of the remaining distance each frame.
                    target =Vector2.Lerp(o.Sprite.transform.position, target, Mathf.Clamp01(Time.deltaTime *12f));
                }
            }
            o.Placed =true;
            o.Sprite.transform.position =new Vector3(target.x, target.y, target.y);
            o.Sprite.UpdateZDepth();
        }

        /// <summary>
        /// Grows the list with stripped clones of our own player's sprite until the index exists;
        /// if the clone at the index has been destroyed, the whole list is destroyed and rebuilt.
        /// </summary>
        private static Shown GetShown(List<Shown> shown, int index, PlayerController me)
        {
            while (shown.Count <=index)
            {
                tk2dBaseSprite sprite =me.sprite !=null ? RemotePuppet.CloneStrippedSprite(me.sprite, "GungeonOnline Partner Orbital") : null;
                if (sprite ==null) return null;
                shown.Add(new Shown { Sprite =sprite });
            }
            if (shown[index].Sprite ==null) { Clear(shown); return GetShown(shown, index, me); }
            return shown[index];
        }

        /// <summary>
        /// Name hash to collection; an entry whose collection has been destroyed reads as null and
        /// is refilled by the next scan.
        /// </summary>
        private static readonly Dictionary<int, tk2dSpriteCollectionData> collections =
            new Dictionary<int, tk2dSpriteCollectionData>();

        private static tk2dSpriteCollectionData FindCollection(int code)
        {
            tk2dSpriteCollectionData data;
            // A cache hit returns at once; a miss scans all loaded collections at most every 2 s
            // and returns null in between.
            if (collections.TryGetValue(code, out data) && data !=null) return data;
            if (Time.realtimeSinceStartup <nextCollectionScanAt) return null;
            nextCollectionScanAt =Time.realtimeSinceStartup +2f;
            foreach (tk2dSpriteCollectionData candidate in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
            {
                if (candidate ==null) continue;
                int candidateCode =Protocol.Hash(candidate.name);
                // On a name hash collision the first collection found keeps the code, unless it
                // has been destroyed since.
                if (!collections.ContainsKey(candidateCode) || collections[candidateCode] ==null) collections[candidateCode] =candidate;
            }
            collections.TryGetValue(code, out data);
            return data;
        }

        /// <summary>
        /// Destroys every clone's object and empties the list; the next message builds new clones
        /// through GetShown.
        /// </summary>
        private static void Clear(List<Shown> shown)
        {
            foreach (Shown one in shown)
                if (one.Sprite !=null) UnityEngine.Object.Destroy(one.Sprite.gameObject);
            shown.Clear();
        }
    }
}
