using System.Collections.Generic;
using System.IO;

namespace GungeonOnline
{
    /// Which way a bullet flies has two parts - how far it goes before turning back, and when to turn - and one of
    /// them is a module on the bullet, not a number: charmed enemies' shots circle the shooter while they stay
    /// close, and the Gunreaper's and Boomfetish's spin.
    public static class BulletMotion
    {
        /// <summary>
        /// Per-minute counters, read and zeroed by BulletLook.Report.
        /// </summary>
        public static int Orbits, Helixes, OrbitsWithoutBody;
        public const byte None = 0;
        public const byte Orbit = 1;
        public const byte Helix = 2;

        /// The copies given a motion module here.
        private static readonly HashSet<Projectile> moved = new HashSet<Projectile>();

        /// <summary>
        /// Any motion module other than orbit or helix is sent as None and not copied.
        /// </summary>
        public static byte KindOf(Projectile p)
        {
            if (p == null || p.OverrideMotionModule == null) return None;
            if (p.OverrideMotionModule is OrbitProjectileMotionModule) return Orbit;
            if (p.OverrideMotionModule is HelixProjectileMotionModule) return Helix;
            return None;
        }

        public static void Write(BinaryWriter w, Projectile p)
        {
            byte kind = KindOf(p);
            w.Write(kind);
            var orbit = kind == Orbit ? p.OverrideMotionModule as OrbitProjectileMotionModule : null;
            var helix = kind == Helix ? p.OverrideMotionModule as HelixProjectileMotionModule : null;
            if (orbit != null)
            {
                w.Write(orbit.MinRadius); w.Write(orbit.MaxRadius); w.Write(orbit.lifespan);
                w.Write(orbit.ForceInvert); w.Write(orbit.OrbitGroup);
            }
            else if (helix != null)
            {
                w.Write(helix.helixWavelength); w.Write(helix.helixAmplitude); w.Write(helix.ForceInvert);
            }
        }

        /// <summary>
        /// Every field is read before any early return, so the stream stays aligned for whatever
        /// follows.
        /// </summary>
        public static void ReadAndApply(BinaryReader r, Projectile copy, int shooter)
        {
            byte kind = r.ReadByte();
            if (kind == Orbit)
            {
                float min = r.ReadSingle(), max = r.ReadSingle(), life = r.ReadSingle();
                bool invert = r.ReadBoolean();
                int group = r.ReadInt32();
                // With no body to circle for that shooter here, the orbit is dropped and counted
                // separately.
                var body = TargetSync.BodyOf(shooter);
                if (copy != null && body == null) OrbitsWithoutBody++;
                // A pooled copy then flies plainly, without the last copy's module.
                if (copy == null || body == null) { Reset(copy); return; }
                Orbits++;
                copy.OverrideMotionModule = new OrbitProjectileMotionModule
                {
                    MinRadius = min, MaxRadius = max, lifespan = life,
                    ForceInvert = invert, OrbitGroup = group,
                    // Circle the shooter's body here rather than whatever the copy would pick for itself.
                    usesAlternateOrbitTarget = true,
                    alternateOrbitTarget = body,
                };
                // Recorded so a later plain bullet on this pooled object has the module taken off.
                moved.Add(copy);
                return;
            }
            if (kind == Helix)
            {
                float wave = r.ReadSingle(), amp = r.ReadSingle();
                bool invert = r.ReadBoolean();
                if (copy == null) return;
                Helixes++;
                copy.OverrideMotionModule = new HelixProjectileMotionModule
                {
                    helixWavelength = wave, helixAmplitude = amp, ForceInvert = invert,
                };
                moved.Add(copy);
                return;
            }
            // No module at all - and the pooled projectile may still have the last copy's.
            if (copy != null && moved.Remove(copy)) copy.OverrideMotionModule = null;
        }

        public static void Reset(Projectile p)
        {
            // Past 400 the set is cleared; bullets dropped from it keep their module when reused.
            if (moved.Count > 400) moved.Clear();
            if (p != null && moved.Remove(p)) p.OverrideMotionModule = null;
        }
    }
}
