/*
 * Records how a fired bullet differs from its gun's prefab bullet, sends only those differences,
 * and makes a remote copy match them. Read compares the live projectile with the prefab and takes
 * out any pending tint from the static tint map. Write sends a flags byte followed by only the
 * flagged fields, and ReadFrom must read them back in the same order. Apply changes the copy's
 * shader tint, sprite, colour, trails and modifier components, and each change to a pooled copy
 * stores what it replaced in a static map keyed by projectile. Reset, or a later Apply without
 * that flag, uses those maps to put the pooled values back, and Report logs and zeroes the
 * per-minute counters kept here and in the motion and effect code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GungeonOnline
{
    /// Bullets care how they look. Colour (All the Colours and its kin), the picture they're drawn with (Peeled
    /// Potato Peeler), trails - and those rearrangements happen when the gun is taken out of its box, which a
    /// remote bullet never passes through, so a bullet the mod copies went out as the plain white round from the
    /// shared effects. This carries over what was applied to the bullet sent, tint before look before trail as
    /// the guns apply them, and paints the copy the same.
    public class BulletLook
    {
        /// The colour a gun gave its bullets, by the bullet that came out of it.
        public static void Tinted(Projectile p, Color c)
        {
            // The map is capped by dropping every entry once it passes 400, so tints for bullets
            // that were never sent don't pile up; a tint cleared this way is simply not sent.
            if (tints.Count > 400) tints.Clear();
            // A second tint for the same bullet replaces the first, so only the last one is sent.
            tints[p] = c;
        }

        /// Filled when a bullet is tinted, read once when it is sent.
        private static readonly Dictionary<Projectile, Color> tints = new Dictionary<Projectile, Color>();

        /// The copies this has tinted, so their shared shader states can be put back when the pooled bullet is
        /// taken up again as a plain one.
        private static readonly HashSet<Projectile> tintedCopies = new HashSet<Projectile>();

        /// <summary>
        /// Bits of the flags byte. Each one says whether its field follows in the message, in the
        /// order Write puts them.
        /// </summary>
        private const byte TintFlag = 1;
        private const byte SpriteFlag = 2;
        private const byte ColorFlag = 4;
        private const byte TrailFlag = 8;

        /// <summary>
        /// These defaults are what a look with no flags carries, so applying such a look only
        /// undoes earlier changes.
        /// </summary>
        private string collection = "";
        private int spriteId;
        private Color spriteColor = Color.white;
        private byte flags;
        private Color tint;
        /// <summary>
        /// Counts of copies styled since the last Report, which resets them.
        /// </summary>
        private static int copies;
        private static float nextReportAt;
        /// <summary>
        /// Set after the first failure, so only the first failure is logged.
        /// </summary>
        private static bool warned;

        /// What a sent bullet shows, and how many shot with each kind: tint, picture, colour, trails, bounces, piercing, chain lightning
        private static readonly int[] seen = new int[8];

        /// <summary>
        /// The flags run as powers of two up to 64, so bit i matches seen[i] in Apply and Report;
        /// no eighth flag is defined, so seen[7] stays zero.
        /// </summary>
        private const byte BounceFlag = 16;

        private const byte PierceFlag = 32;
        private const byte ChainFlag = 64;
        /// <summary>
        /// The TrailBits mask: 1 for the trail renderer, 2 for the custom trail renderer, 4 for an
        /// active particle trail.
        /// </summary>
        private byte trails;

        private int bounces;
        private int pierces;
        private string chainVfx = "";
        private float chainDistance;
        private bool chainAny;
        /// <summary>
        /// Modifier components added to a copy; they are destroyed at the start of the next
        /// ApplyParts on that projectile.
        /// </summary>
        private static readonly Dictionary<Projectile, List<Component>> addedParts = new Dictionary<Projectile, List<Component>>();
        /// <summary>
        /// Original bounce and pierce counts of modifiers the copy already had, saved before they
        /// were overwritten.
        /// </summary>
        private static readonly Dictionary<Projectile, int> changedBounces = new Dictionary<Projectile, int>();
        private static readonly Dictionary<Projectile, int> changedPierces = new Dictionary<Projectile, int>();
        /// <summary>
        /// Built lazily by FindChainVfx. It is null until first needed, and again after a lookup
        /// miss.
        /// </summary>
        private static Dictionary<string, GameObject> chainVfxByName;

        /// <summary>
        /// Builds the look of a bullet about to be sent. Only what differs from the prefab is
        /// flagged, so a bullet that looks like its prefab sends just the flags byte. The pending
        /// tint is removed here, so a second Read for the same bullet finds none.
        /// </summary>
        public static BulletLook Read(Projectile p, GameObject prefab)
        {
            var look = new BulletLook();
            if (tints.TryGetValue(p, out var tint)) { tints.Remove(p); look.flags |= TintFlag; look.tint = tint; }
            var prefabBullet = prefab == null ? null : prefab.GetComponent<Projectile>();
            var sprite = p.sprite;
            var prefabSprite = prefabBullet == null ? null : prefabBullet.GetComponentInChildren<tk2dBaseSprite>(true);
            // A bullet without a sprite or a collection sends no picture and no colour.
            if (sprite != null && sprite.Collection != null)
            {
                // With no prefab sprite to compare, any picture counts as changed. Example: prefab
                // id 12 and live id 12 in the same collection set no flag, while live id 13 sets
                // SpriteFlag.
                bool changedPicture = prefabSprite == null || prefabSprite.Collection != sprite.Collection
                                      || prefabSprite.spriteId != sprite.spriteId;
                if (changedPicture) { look.flags |= SpriteFlag; look.collection = sprite.Collection.name ?? ""; look.spriteId = sprite.spriteId; }
                // Colour is compared against the prefab sprite's colour, or against white when
                // there is no prefab sprite, so a white sprite with no prefab sends no colour.
                var baseline = prefabSprite != null ? prefabSprite.color : Color.white;
                if (sprite.color != baseline) { look.flags |= ColorFlag; look.spriteColor = sprite.color; }
            }
            byte trailsNow = TrailBits(p);
            // With no prefab, the trail mask is sent even when it is zero.
            if (prefabBullet == null || trailsNow != TrailBits(prefabBullet)) { look.flags |= TrailFlag; look.trails = trailsNow; }
            var pierceNow = p.GetComponent<PierceProjModifier>();
            var bounceNow = p.GetComponent<BounceProjModifier>();
            // Bounces are sent when the live bullet has a bounce modifier and the prefab has none
            // or a different count. A modifier missing from the live bullet sends nothing.
            if (bounceNow != null && (prefabBullet == null || prefabBullet.GetComponent<BounceProjModifier>() == null ||
                prefabBullet.GetComponent<BounceProjModifier>().numberOfBounces != bounceNow.numberOfBounces))
            { look.flags |= BounceFlag; look.bounces = bounceNow.numberOfBounces; }
            if (pierceNow != null && (prefabBullet == null || prefabBullet.GetComponent<PierceProjModifier>() == null ||
                prefabBullet.GetComponent<PierceProjModifier>().penetration != pierceNow.penetration))
            { look.flags |= PierceFlag; look.pierces = pierceNow.penetration; }
            // Chain lightning is sent only when the prefab has no chain modifier at all; its
            // settings are not compared with the prefab's. The visual goes by name so the receiver
            // can look it up in FindChainVfx.
            var chainNow = p.GetComponent<ChainLightningModifier>();
            if (chainNow != null && chainNow.LinkVFXPrefab != null &&
                (prefabBullet == null || prefabBullet.GetComponent<ChainLightningModifier>() == null))
            {
                look.flags |= ChainFlag;
                look.chainVfx  = chainNow.LinkVFXPrefab.name;
                look.chainDistance = chainNow.maximumLinkDistance;
                look.chainAny = chainNow.CanChainToAnyProjectile;
            }
            return look;
        }

        /// <summary>
        /// Packs which of the three trail kinds are on into bits 1, 2 and 4. For example, the trail
        /// renderer on and the particle trail active gives 5.
        /// </summary>
        private static byte TrailBits(Projectile p)
        {
            byte bits = 0;
            if (p.TrailRenderer != null && p.TrailRenderer.enabled) bits |= 1;
            if (p.CustomTrailRenderer != null && p.CustomTrailRenderer.enabled) bits |= 2;
            if (p.ParticleTrail != null && p.ParticleTrail.gameObject.activeSelf) bits |= 4;
            return bits;
        }

        /// <summary>
        /// The order here must match ReadFrom field for field, since nothing in the stream marks
        /// where a field starts.
        /// </summary>
        public void Write(BinaryWriter w)
        {
            w.Write(flags);
            if ((flags & TintFlag) != 0) WriteColor(w, tint);
            if ((flags & SpriteFlag) != 0) { w.Write(collection); w.Write(spriteId); }
            if ((flags & ColorFlag) != 0) WriteColor(w, spriteColor);
            if ((flags & TrailFlag) != 0) w.Write(trails);
            // Counts are clamped to 0-999 and sent as shorts, so a penetration of 5000 arrives as
            // 999 and a negative one as 0.
            if ((flags & BounceFlag) != 0) w.Write((short) Mathf.Clamp(bounces, 0, 999));
            if ((flags & PierceFlag) != 0) w.Write((short) Mathf.Clamp(pierces, 0, 999));
            if ((flags & ChainFlag) != 0)
            {
                w.Write(chainVfx);
                w.Write(chainDistance);
                w.Write(chainAny);
            }
        }

        /// <summary>
        /// Four floats, 16 bytes, in r, g, b, a order, as ReadColor expects.
        /// </summary>
        private static void WriteColor(BinaryWriter w, Color c)
        {
            w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a);
        }

        /// <summary>
        /// Only flagged fields are read, and the rest keep the defaults of a new look. ApplyQuietly
        /// treats each unflagged part as a request to restore the pooled original.
        /// </summary>
        public static BulletLook ReadFrom(BinaryReader r)
        {
            var look = new BulletLook { flags = r.ReadByte() };
            if ((look.flags & TintFlag) != 0) look.tint = ReadColor(r);
            if ((look.flags & SpriteFlag) != 0) { look.collection = r.ReadString(); look.spriteId = r.ReadInt32(); }
            if ((look.flags & ColorFlag) != 0) look.spriteColor = ReadColor(r);
            if ((look.flags & TrailFlag) != 0) look.trails = r.ReadByte();
            if ((look.flags & BounceFlag) != 0) look.bounces = r.ReadInt16();
            if ((look.flags & PierceFlag) != 0) look.pierces = r.ReadInt16();
            if ((look.flags & ChainFlag) != 0)
            {
                look.chainVfx = r.ReadString();
                look.chainDistance = r.ReadSingle();
                look.chainAny = r.ReadBoolean();
            }
            return look;
        }

        private static Color ReadColor(BinaryReader r) => new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        /// The projectile goes back to being an ordinary shared bullet - its pooled shader states shared with every
        /// bullet like it handed out again - so the colour and the look the mod gave it go as well.
        public static void Reset(Projectile p)
        {
            // Nothing happens unless some map still holds a change for this projectile, so
            // ordinary bullets only pay for the lookups.
            if (p == null) return;
            bool had = tintedCopies.Contains(p) || repicturedCopies.ContainsKey(p)
                       || recolouredCopies.ContainsKey(p) || retrailedCopies.ContainsKey(p)
                       || addedParts.ContainsKey(p) || changedBounces.ContainsKey(p)
                       || changedPierces.ContainsKey(p);
            if (!had) return;
            // An empty look has no flags, so every branch of ApplyQuietly takes its restore path.
            // Calling ApplyQuietly directly leaves the copy counters unchanged.
            new BulletLook().ApplyQuietly(p);
        }

        public static void Report()
        {
            // Runs at most once per 60 seconds of real time, and only when a bullet was copied or
            // an effect was sent or applied. A skipped call doesn't move nextReportAt, so the
            // first call with activity reports at once.
            if (Time.realtimeSinceStartup < nextReportAt || (copies == 0 && EffectSync.Sent + EffectSync.Applied == 0)) return;
            nextReportAt = Time.realtimeSinceStartup + 60f;
            Plugin.Log.LogInfo("Copied bullets in the last minute: " + copies
                + " (tint " + seen[0] + ", picture " + seen[1] + ", colour " + seen[2]
                + ", trails " + seen[3] + ", bounces " + seen[4] + ", piercing " + seen[5]
                + ", chain lightning " + seen[6] + "; circling " + BulletMotion.Orbits + " (no body to circle "
                + BulletMotion.OrbitsWithoutBody + "), spiral " + BulletMotion.Helixes + ")");
            // Motion counters are zeroed right after they are logged, so each report covers the
            // time since the previous one.
            BulletMotion.Helixes = BulletMotion.Orbits = BulletMotion.OrbitsWithoutBody = 0;
            Plugin.Log.LogInfo("Enemy status effects in the last minute: sent " + EffectSync.Sent
                + ", copied from others " + EffectSync.Applied + ", not found here " + EffectSync.NotFound);
            EffectSync.Sent = EffectSync.Applied = EffectSync.NotFound = 0;
            copies = 0;
            for (int i = 0; i < seen.Length; i++) seen[i] = 0;
        }

        /// What the copy showed before the mod changed it, so the pooled bullet can be given it back.
        private static readonly Dictionary<Projectile, KeyValuePair<tk2dSpriteCollectionData, int>> repicturedCopies
            = new Dictionary<Projectile, KeyValuePair<tk2dSpriteCollectionData, int>>();
        /// <summary>
        /// Original sprite colour and trail mask of each copy. They are saved only on the first
        /// change, so repeated Applies keep the pool's true original.
        /// </summary>
        private static readonly Dictionary<Projectile, Color> recolouredCopies = new Dictionary<Projectile, Color>();
        private static readonly Dictionary<Projectile, byte> retrailedCopies = new Dictionary<Projectile, byte>();

        /// <summary>
        /// Counts this copy, and each of its first seven flag bits into seen, then styles it.
        /// </summary>
        public void Apply(Projectile p)
        {
            if (p == null) return;
            copies++;
            // Bit i of flags maps to seen[i]. Flags 5 (tint and colour) add one to seen[0] and
            // seen[2].
            for (int i = 0; i < 7; i++) { var bit = (byte) (1 << i); if ((flags & bit) != 0) seen[i]++; }
            ApplyQuietly(p);
        }

        private void ApplyQuietly(Projectile p)
        {
            // Each restore map is emptied once it passes 400 entries, and copies whose originals
            // were dropped keep the look the mod last gave them.
            if (tintedCopies.Count > 400) tintedCopies.Clear();
            if (repicturedCopies.Count > 400) repicturedCopies.Clear();
            if (recolouredCopies.Count > 400) recolouredCopies.Clear();
            if (retrailedCopies.Count > 400) retrailedCopies.Clear();
            try
            {
                // The shader tint goes first, with no fade time. Clearing to Color.clear happens
                // only for a copy this code tinted.
                if ((flags & TintFlag) != 0) { p.ChangeTintColorShader(0f, tint); tintedCopies.Add(p); }
                else if (tintedCopies.Remove(p)) p.ChangeTintColorShader(0f, Color.clear);

                var sprite = p.sprite;
                if (sprite != null)
                {
                    if ((flags & SpriteFlag) != 0)
                    {
                        var data = FindCollection(collection);
                        // A collection that isn't found, or an id out of range, leaves the copy's
                        // current picture and records no original.
                        if (data != null && spriteId >= 0 && spriteId < data.Count)
                        {
                            // The original is saved only once, so a copy that is re-pictured again
                            // still gets the pool's first picture back.
                            if (!repicturedCopies.ContainsKey(p))
                                repicturedCopies[p] = new KeyValuePair<tk2dSpriteCollectionData, int>(sprite.Collection, sprite.spriteId);
                            sprite.SetSprite(data, spriteId);
                        }
                    }
                    else if (repicturedCopies.TryGetValue(p, out var pool))
                    {
                        repicturedCopies.Remove(p);
                        // A recorded null collection is dropped without changing the sprite.
                        if (pool.Key != null) sprite.SetSprite(pool.Key, pool.Value);
                    }

                    if ((flags & ColorFlag) != 0)
                    {
                        if (!recolouredCopies.ContainsKey(p)) recolouredCopies[p] = sprite.color;
                        sprite.color = spriteColor;
                    }
                    else if (recolouredCopies.TryGetValue(p, out var col))
                    {
                        recolouredCopies.Remove(p);
                        sprite.color = col;
                    }
                }

                // Modifier components are handled between the colour and the trails.
                ApplyParts(p);

                if ((flags & TrailFlag) != 0)
                {
                    // The pooled copy's trail mask is remembered before the first change. If it is
                    // 1, SetTrails(p, 1) later brings it back.
                    if (!retrailedCopies.ContainsKey(p)) retrailedCopies[p] = TrailBits(p);
                    SetTrails(p, trails);
                }
                else if (retrailedCopies.TryGetValue(p, out var first)) { retrailedCopies.Remove(p); SetTrails(p, first); }
            }
            catch (Exception e)
            {
                // Any exception stops the rest of this copy's styling, and only the first one is
                // logged.
                if (!warned) { warned = true; Plugin.Log.LogWarning("Couldn't copy a bullet's look: " + e.Message); }
            }
        }

        /// Puts the modifier components a bullet asked for on the copy, and undoes the change when the pooled
        /// bullet comes back as an ordinary shared bullet, as tints and sprites do.
        private void ApplyParts(Projectile p)
        {
            // Each map is capped at 400 entries by clearing it.
            if (addedParts.Count > 400) addedParts.Clear();
            if (changedBounces.Count > 400) changedBounces.Clear();
            if (changedPierces.Count > 400) changedPierces.Clear();
            // Components added for an earlier bullet are destroyed immediately, before the
            // GetComponent calls below, so they are not found and reused.
            if (addedParts.TryGetValue(p, out var added))
            {
                addedParts.Remove(p);
                foreach (var part in added) if (part != null) UnityEngine.Object.DestroyImmediate(part);
            }
            var bounce = p.GetComponent<BounceProjModifier>();
            // Modifiers the copy already had get their saved counts back before any new counts are
            // set.
            if (bounce != null && changedBounces.TryGetValue(p, out var backBounce))
            { bounce.numberOfBounces = backBounce; changedBounces.Remove(p); }
            var pierce = p.GetComponent<PierceProjModifier>();
            if (pierce != null && changedPierces.TryGetValue(p, out var backPierce))
            { pierce.penetration = backPierce; changedPierces.Remove(p); }
            added = null;
            if ((flags & BounceFlag) != 0)
            {
                // A missing modifier is added and tracked for removal, while an existing one has
                // its count saved instead.
                if (bounce == null) { bounce = p.gameObject.AddComponent<BounceProjModifier>(); (added ?? (added = new List<Component>())).Add(bounce); }
                else changedBounces[p] = bounce.numberOfBounces;
                bounce.numberOfBounces = bounces;
            }
            if ((flags & PierceFlag) != 0)
            {
                if (pierce == null) { pierce = p.gameObject.AddComponent<PierceProjModifier>(); (added ?? (added = new List<Component>())).Add(pierce); }
                else changedPierces[p] = pierce.penetration;
                pierce.penetration = pierces;
            }
            if ((flags & ChainFlag) != 0)
            {
                var vfx = FindChainVfx(chainVfx);
                // Chain lightning is added only when the copy has no chain modifier and the visual
                // is found. The copy's links deal no damage to enemies or players.
                if (vfx != null && p.GetComponent<ChainLightningModifier>() == null)
                {
                    var chain = p.gameObject.AddComponent<ChainLightningModifier>();
                    chain.LinkVFXPrefab = vfx;
                    chain.maximumLinkDistance = chainDistance;
                    chain.CanChainToAnyProjectile = chainAny;
                    chain.DamagesEnemies = false;
                    chain.DamagesPlayers = false;
                    chain.damagePerHit = 0f;
                    (added ?? (added = new List<Component>())).Add(chain);
                }
            }
            // Only copies that gained a component are tracked.
            if (added != null) addedParts[p] = added;
        }

        /// The links' appearance lives under whichever modifier asked for it, and is found by the name carried
        /// over; the lookup is built again when a name is missing.
        private static GameObject FindChainVfx(string name)
        {
            // The map is built from the link visual of every loaded complex modifier and chain
            // modifier; the first object with a given name wins.
            if (chainVfxByName == null)
            {
                chainVfxByName = new Dictionary<string, GameObject>();
                foreach (var item in Resources.FindObjectsOfTypeAll<ComplexProjectileModifier>())
                    if (item != null && item.ChainLightningVFX != null && !chainVfxByName.ContainsKey(item.ChainLightningVFX.name))
                        chainVfxByName[item.ChainLightningVFX.name] = item.ChainLightningVFX;
                foreach (var link in Resources.FindObjectsOfTypeAll<ChainLightningModifier>())
                    if (link != null && link.LinkVFXPrefab != null && !chainVfxByName.ContainsKey(link.LinkVFXPrefab.name))
                        chainVfxByName[link.LinkVFXPrefab.name] = link.LinkVFXPrefab;
            }
            if (!chainVfxByName.TryGetValue(name, out var vfx)) { chainVfxByName = null; return null; }
            return vfx;
        }

        /// <summary>
        /// Renderers or trails the copy lacks are skipped. The bit meanings match TrailBits.
        /// </summary>
        private static void SetTrails(Projectile p, byte bits)
        {
            if (p.TrailRenderer != null) p.TrailRenderer.enabled = (bits & 1) != 0;
            if (p.CustomTrailRenderer != null) p.CustomTrailRenderer.enabled = (bits & 2) != 0;
            if (p.ParticleTrail != null) p.ParticleTrail.gameObject.SetActive((bits & 4) != 0);
        }

        /// <summary>
        /// Collection lookups by name, with misses stored as null.
        /// </summary>
        private static readonly Dictionary<string, tk2dSpriteCollectionData> collections = new Dictionary<string, tk2dSpriteCollectionData>();

        private static tk2dSpriteCollectionData FindCollection(string name)
        {
            // A stored null, or a destroyed collection, fails the found != null test and leads to
            // a fresh scan, so misses are retried on every call.
            if (collections.TryGetValue(name, out var found) && found != null) return found;
            found = null;
            foreach (var c in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
                if (c != null && c.name == name) { found = c; break; }
            collections[name] = found;
            return found;
        }
    }
}
