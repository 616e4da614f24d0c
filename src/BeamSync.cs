using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    // Beam weapons aren't projectiles: the gun fires a BeamController straight from the
    // prefab, so the projectile sync never sees them. We collect the active beams of our gun
    // and ship each one's prefab, origin and aim at ~15 Hz; over there a copy starts the same
    // way, is held at the origin and aim we send, and stops a beat after the stream goes
    // quiet. The copy does no damage.
    public static class BeamSync
    {
        /// <summary>
        /// 1/15 s. It is measured on the realtime clock, which ignores the time scale.
        /// </summary>
        const float SendInterval = 0.06666667f;   // 15 Hz

        static NetSession session;
        static float nextSendAt;
        static int lastSentCount;    // to send the zero once when these stop

        static readonly FieldInfo moduleDataField = AccessTools.Field(typeof(Gun), "m_moduleData");

        public static void Init(NetSession netSession)
        {
            session = netSession;
        }

        // The active beams of our current gun's modules.
        static List<BeamController> OurBeams(PlayerController me)
        {
            var beams = new List<BeamController>();
            Gun gun = me.CurrentGun;
            if (gun == null || moduleDataField == null) return beams;
            var dict = moduleDataField.GetValue(gun) as System.Collections.IDictionary;
            if (dict == null) return beams;
            foreach (object entry in dict.Values)
            {
                ModuleShootData s = entry as ModuleShootData;
                if (s != null && s.beam != null && s.beam.isActiveAndEnabled) beams.Add(s.beam);
            }
            return beams;
        }

        public static void Update()
        {
            // While not connected, every partner beam shown here is stopped on every frame.
            if (session == null || session.Status != NetSession.State.Connected)
            {
                foreach (List<Shown> l in shownBy) Clear(l);
                return;
            }

            float now = Time.realtimeSinceStartup;

            // Drive ours: hold each beam where the partner said it is, and drop ones that
            // stopped being heard - a lost stream shouldn't leave one fizzing at the last spot.
            foreach (List<Shown> list in shownBy)
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Shown s = list[i];
                // 0.3 s of silence is about 4.5 missed sends at 15 Hz, so one or two lost packets
                // don't stop a beam.
                if (s.Beam == null || now - s.LastHeard > 0.3f) { Stop(s); list.RemoveAt(i); continue; }
                s.Beam.Origin = s.Origin;
                s.Beam.Direction = s.Direction;
                // Beams live on the z = 0 plane, so only x and y travel.
                s.Beam.LateUpdatePosition(new Vector3(s.Origin.x, s.Origin.y, 0));
            }

            if (now < nextSendAt) return;
            nextSendAt = now + SendInterval;

            PlayerController me = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (me == null) return;

            List<BeamController> beams = OurBeams(me);
            if (beams.Count == 0 && lastSentCount == 0) return;   // nothing firing, nothing told
            // When beams go from 2 to 0, one message with a count of 0 goes out. After that
            // lastSentCount is 0 and empty ticks send nothing.
            lastSentCount = beams.Count;

            int level = LevelSync.CurrentLevelCode();
            session.SendUnreliable(MsgType.Beams, w =>
            {
                w.Write(level);
                // The count goes out as a byte and is capped at 8. Any beams past the 8th are
                // never sent.
                w.Write((byte)Mathf.Min(beams.Count, 8));
                for (int i = 0; i < beams.Count && i < 8; i++)
                {
                    BeamController b = beams[i];
                    // Unity adds "(Clone)" to spawned objects. It is removed so the name matches
                    // the prefab the receiver looks up.
                    w.Write(b.gameObject.name.Replace("(Clone)", "").Trim());
                    w.Write(b.Origin.x); w.Write(b.Origin.y);
                    w.Write(b.Direction.x); w.Write(b.Direction.y);
                }
            });
        }

        class Shown
        {
            public string Prefab;
            public BeamController Beam;
            public Vector2 Origin, Direction;
            public float LastHeard;
        }

        // A gun can fire several beams at once, so it's a list per seat, not one.
        static List<Shown>[] NewLists() { var a = new List<Shown>[Protocol.MaxPlayers]; for (int i = 0; i < a.Length; i++) a[i] = new List<Shown>(); return a; }
        static readonly List<Shown>[] shownBy = NewLists();

        public static void OnBeams(BinaryReader r)
        {
            int level = r.ReadInt32();
            int count = r.ReadByte();

            PlayerController me = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool here = me != null && level == LevelSync.CurrentLevelCode() && !GameManager.Instance.IsLoadingLevel;

            float now = Time.realtimeSinceStartup;
            // A sender index outside 0..3 is clamped into the nearest end list.
            List<Shown> shown = shownBy[Mathf.Clamp(session.From, 0, shownBy.Length - 1)];   // the sender's own set
            for (int i = 0; i < count; i++)
            {
                string prefabName = r.ReadString();
                Vector2 origin = new Vector2(r.ReadSingle(), r.ReadSingle());
                Vector2 dir = new Vector2(r.ReadSingle(), r.ReadSingle());

                // The fields are read even when we skip them, so the stream stays aligned. Beams
                // not refreshed here run out after 0.3 s in Update.
                if (!here) continue;

                // Beams are matched by position: the i-th beam sent is compared with the i-th beam
                // shown.
                Shown s = i < shown.Count ? shown[i] : null;
                if (s != null && s.Prefab != prefabName)   // a different beam in this slot now
                {
                    Stop(s);
                    shown.RemoveAt(i);
                    s = null;
                }
                if (s == null)
                {
                    BeamController b = Start(prefabName, origin, dir, me);
                    if (b == null) continue;
                    s = new Shown { Prefab = prefabName, Beam = b };
                    // An earlier slot may have failed to start, so the list can be shorter than i.
                    // The new beam is then appended.
                    shown.Insert(Mathf.Min(i, shown.Count), s);
                }
                s.Origin = origin;
                s.Direction = dir;
                s.LastHeard = now;
            }

            // They have fewer beams than we're showing - those ended over there.
            for (int i = shown.Count - 1; i >= count; i--) { Stop(shown[i]); shown.RemoveAt(i); }
        }

        // Start a beam prefab at a point, pointing their way, and make it inert here - it
        // only draws; damage and state are the sender's business.
        static BeamController Start(string prefabName, Vector2 origin, Vector2 dir, PlayerController me)
        {
            GameObject prefab = BulletSync.FindPrefab(prefabName);
            // Only a prefab that carries a beam can be shown as one.
            if (prefab == null || prefab.GetComponent<BeamController>() == null) return null;
            try
            {
                GameObject go = SpawnManager.SpawnProjectile(prefab, new Vector3(origin.x, origin.y, 0), Quaternion.identity, true);
                Projectile p = go != null ? go.GetComponent<Projectile>() : null;
                BeamController b = go != null ? go.GetComponent<BeamController>() : null;
                if (p == null || b == null) return null;
                // Our player is the owner. Damage and collisions are zeroed so the copy only
                // draws.
                p.Owner = me;
                p.baseData.damage = 0f;
                p.collidesWithEnemies = false;
                p.collidesWithPlayer = false;
                b.Owner = me;
                b.HitsPlayers = false;
                b.HitsEnemies = false;
                b.DamageModifier = 0f;
                b.Direction = dir;
                b.Origin = origin;
                return b;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't show the partner's beam " + prefabName + ": " + e.Message); return null; }
        }

        static void Stop(Shown s)
        {
            if (s == null || s.Beam == null) return;
            // CeaseAttack lets the beam end in its own way. If it throws, the object is destroyed
            // outright.
            try { s.Beam.CeaseAttack(); }
            catch { UnityEngine.Object.Destroy(s.Beam.gameObject); }
        }

        static void Clear(List<Shown> shown)
        {
            foreach (Shown s in shown) Stop(s);
            shown.Clear();
        }
    }
}
