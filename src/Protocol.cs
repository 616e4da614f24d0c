using System;
using System.IO;
using UnityEngine;

namespace GungeonOnline
{
    /// <summary>
    /// Wire format shared by host and client.
    /// </summary>
    public static class Protocol
    {
        public const int Version = 46;
        public const int Channel = 0;
        public const int MaxPlayers = 4;
        public const byte NoSlot = 255;

        // Player motion uses 11.5 fixed point, which is plenty for pixel positions and velocities.
        public static short Q(float v) { return (short)Mathf.Clamp(Mathf.RoundToInt(v * 32f), short.MinValue, short.MaxValue); }
        public static float DQ(short v) { return v / 32f; }

        public static void WriteQ(BinaryWriter w, Vector2 v) { w.Write(Q(v.x)); w.Write(Q(v.y)); }
        public static Vector2 ReadQ(BinaryReader r) { return new Vector2(DQ(r.ReadInt16()), DQ(r.ReadInt16())); }

        /// <summary>Stable 32-bit FNV-1a hash, used to spot players running different mod versions.</summary>
        public static int Hash(string text)
        {
            unchecked
            {
                // FNV-1a offset basis; the cast only compiles inside unchecked because the
                // constant is larger than int.MaxValue. A null text hashes to this basis, the same
                // as an empty string.
                int h = (int)2166136261;
                if (text != null)
                    foreach (char c in text)
                        h = (h ^ c) * 16777619;
                return h;
            }
        }

        // The slot written into every message we build, unless SendAs overrides it.
        public static byte LocalSlot = 0;
        public static int SendAs = -1;

        // One buffer is reused for every message we send, since many messages can be built
        // in the same frame and allocating a new one each time creates a lot of garbage.
        static readonly MemoryStream buildStream = new MemoryStream(1024);
        static readonly BinaryWriter buildWriter = new BinaryWriter(buildStream);

        public static byte[] Build(MsgType type, Action<BinaryWriter> writeBody)
        {
            // The shared stream is truncated before each message, so Build is not reentrant: a
            // writeBody that itself calls Build would wipe the outer message, and calls from two
            // threads would interleave.
            buildStream.SetLength(0);
            var w = buildWriter;
            // Every message starts with a one-byte type and a one-byte sender slot, in that order;
            // readers rely on this two-byte header before the body.
            w.Write((byte)type);
            // The sender's slot is in every message so the receiver can tell who's speaking.
            w.Write(SendAs >= 0 ? (byte)SendAs : LocalSlot);
            if (writeBody != null) writeBody(w);
            w.Flush();
            // ToArray copies out only the bytes written, so the returned array stays valid after
            // the next Build reuses the stream.
            return buildStream.ToArray();
        }
    }

    /// <summary>A network-controlled copy of another player, drawn with their character and skin.</summary>
    public class RemotePuppet
    {
        readonly System.Collections.Generic.List<tk2dSpriteAnimation> libraries = new System.Collections.Generic.List<tk2dSpriteAnimation>();
        readonly System.Collections.Generic.HashSet<string> missingClips = new System.Collections.Generic.HashSet<string>();
        GameObject go;
        tk2dBaseSprite sprite;
        int builtIdentity = -1;
        bool hasShownPartnerFrame;
        bool builtAltCostume;
        bool failedToBuild;
        string builtCustom = "";
        readonly PuppetFlames flames = new PuppetFlames();

        /// <summary>Where an "!" can hang above the head, in world space. None while the partner isn't shown.</summary>
        public bool TryGetHeadTop(out Vector3 world)
        {
            world = Vector3.zero;
            if (go == null || !go.activeInHierarchy || sprite == null || sprite.renderer == null || !sprite.renderer.enabled) return false;
            Bounds b = sprite.renderer.bounds;
            world = new Vector3(b.center.x, b.max.y, 0f);
            return true;
        }

        // The material the puppet is drawn with, and the sheet texture it was made for.
        Material puppetMaterial;
        Texture puppetTexture;
        public string Status = "hidden";

        GameObject shadowGo;
        Renderer shadowRenderer;

        // The partner's held gun, drawn as a separate sprite attached to the puppet.
        GameObject gunGo;
        tk2dBaseSprite gunSprite;
        Material gunMaterial;
        Texture gunTexture;
        readonly System.Collections.Generic.Dictionary<int, tk2dSpriteCollectionData> gunCollections
            = new System.Collections.Generic.Dictionary<int, tk2dSpriteCollectionData>();

        static readonly System.Reflection.FieldInfo attachedRenderersField =
            HarmonyLib.AccessTools.Field(typeof(tk2dBaseSprite), "attachedRenderers");

        /// <param name="connected">Whether a session is still alive: hides the puppet when
        /// disconnected even though our RemotePlayerState still holds old data.</param>
        public void Update(RemotePlayerState remote, bool connected)
        {
            // Show them only while they are on the same floor as we are.
            string reason = null;
            if (!connected) reason = "not connected";
            else if (!remote.HasPlayer) reason = "partner has no character (menus or loading)";
            else if (!remote.Visible) reason = "partner's character is invisible in their game";
            else if (!GameManager.HasInstance || GameManager.Instance.PrimaryPlayer == null) reason = "you have no character yet";
            else if (remote.Scene != LevelSync.CurrentLevelKey()) reason = "partner is on another floor (" + remote.Scene + ")";
            if (reason != null) { Hide(); Status = "hidden: " + reason; return; }

            // Rebuilt whenever character, costume or custom character changes, because each needs
            // different animation libraries; Build records the values first, so a failed build is
            // not retried until one of them changes or go is still null.
            if (go == null || remote.Identity != builtIdentity || remote.AltCostume != builtAltCostume || remote.CustomCharacter != builtCustom)
            {
                // Build destroys the old puppet before trying, so a failure leaves nothing drawn
                // and go stays null, which makes the next frame try again.
                if (!Build(remote))
                {
                    // Retried each frame, but without spamming.
                    Status = "couldn't load character";
                    return;
                }
            }
            // Hide deactivates rather than destroys, so a puppet that was hidden only needs
            // reactivating here.
            if (!go.activeSelf) go.SetActive(true);

            ShowFrame(remote.Clip, remote.Frame);
            sprite.FlipX = remote.FlipX;

            // Follow the material of whatever sprite sheet the partner's frame is on now.
            ApplySheet(sprite, ref puppetMaterial, ref puppetTexture);

            // The run effects ride on the puppet's own material. Tint after ApplySheet,
            // which can swap the material just above.
            if (sprite.renderer != null && sprite.renderer.sharedMaterial == puppetMaterial)
                remote.Look.ApplyTo(puppetMaterial);

            // Flames only start once a real partner frame has been shown, so they never sit on the
            // blank cloned sprite.
            flames.Update(remote.Look.OnFire && hasShownPartnerFrame, sprite);

            // Interpolated between their packets, so the body, weapon and shadow all follow one motion.
            Vector2 feet = remote.Motion.HasData ? remote.Motion.Sample() : remote.FeetPosition;

            // The frame we just showed may have different dimensions to the previous one (death,
            // dodge rolls...), so keep their feet where they are rather than the sprite's origin.
            Vector2 current = sprite.WorldBottomCenter;
            // Shifting by the difference between the wanted and actual feet, instead of setting
            // the position, keeps the bottom-centre anchored whatever pivot the current frame has.
            go.transform.position += new Vector3(feet.x - current.x, feet.y - current.y, 0f);
            UpdateGun(remote, feet);
            // Depth is recomputed after the move, and the shadow then takes its depth from the
            // body's new z.
            sprite.UpdateZDepth();
            UpdateShadow(remote, feet, go.transform.position.z);
            Status = "shown";
        }

        public void Hide()
        {
            // Each piece is checked for null because Hide can run before anything was built or
            // after a failed build.
            if (go != null && go.activeSelf) go.SetActive(false);
            if (gunGo != null && gunGo.activeSelf) gunGo.SetActive(false);
            if (shadowGo != null && shadowGo.activeSelf) shadowGo.SetActive(false);
            flames.Clear();
            Status = "hidden";
        }

        /// <summary>
        /// A drop shadow under the partner's feet, cloned from our own player's shadow object
        /// with everything but its sprites stripped.
        /// </summary>
        void UpdateShadow(RemotePlayerState remote, Vector2 feet, float bodyZ)
        {
            PlayerController local = GameManager.Instance.PrimaryPlayer;
            // No shadow until the first partner frame is shown, since the body is still the blank
            // clone until then.
            if (!remote.HasShadow || !hasShownPartnerFrame || local.ShadowObject == null)
            {
                if (shadowGo != null && shadowGo.activeSelf) shadowGo.SetActive(false);
                return;
            }
            if (shadowGo == null)
            {
                shadowGo = UnityEngine.Object.Instantiate(local.ShadowObject);
                shadowGo.name = "GungeonOnline Partner Shadow";
                // Detached from any parent so that setting localScale to the source's lossyScale
                // gives the same world size.
                shadowGo.transform.parent = null; // keep the prefab's exact lossy scale
                shadowGo.transform.localScale = local.ShadowObject.transform.lossyScale;
                // Only the sprites are kept; every other behaviour on the clone goes.
                foreach (var mb in shadowGo.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb is tk2dBaseSprite) ((tk2dBaseSprite)mb).attachParent = null;
                    else UnityEngine.Object.Destroy(mb);
                shadowRenderer = shadowGo.GetComponentInChildren<Renderer>();
            }
            if (!shadowGo.activeSelf) shadowGo.SetActive(true);
            if (shadowRenderer == null) return;
            if (!shadowRenderer.enabled) shadowRenderer.enabled = true;
            // Move the shadow so its renderer's center sits at the partner's feet plus their offset.
            Vector2 wanted = feet + (Vector2)remote.ShadowOffset;
            // Moving by the renderer's centre rather than the object's position works even when
            // the renderer sits on a child with its own offset.
            Vector2 centerOffset = shadowRenderer.bounds.center;
            shadowGo.transform.position += (Vector3)(wanted - centerOffset);
            // And keep its depth at the same offset from the body.
            float wantedZ = bodyZ + remote.ShadowOffset.z;
            // Only z is corrected here, relative to where the renderer ends up, so the shadow
            // keeps the partner's depth offset from the body.
            shadowGo.transform.position += new Vector3(0f, 0f, wantedZ - shadowRenderer.transform.position.z);
        }

        /// <summary>Why we think the partner isn't being drawn, for the HUD line and the log.</summary>
        public string Details()
        {
            // Extra detail only while shown and both sprites exist; otherwise the plain status,
            // which already carries the hide reason.
            if (Status != "shown" || sprite == null || !GameManager.HasInstance || GameManager.Instance.PrimaryPlayer == null)
                return Status;
            return "shown: " + Describe(sprite) + "\nYou: " + Describe(GameManager.Instance.PrimaryPlayer.sprite);
        }

        static string Describe(tk2dBaseSprite s)
        {
            if (s == null) return "none";
            Renderer r = s.renderer;
            return "layer " + LayerMask.LayerToName(s.gameObject.layer) + ", z " + s.transform.position.z.ToString("F1")
                + (r == null ? ", no renderer" : (r.isVisible ? ", on screen" : ", NOT on screen") + ", " + (r.sharedMaterial != null ? r.sharedMaterial.shader.name : "no material"));
        }

        /// <summary>The first frame of the idle_front (or another idle) clip, for the HUD icon.</summary>
        public tk2dSpriteDefinition Icon()
        {
            // Clip names are tried in this order across every library, so an earlier name in any
            // library beats a later name.
            string[] wanted = { "idle_front", "idle", "idle_forward" };
            foreach (string clip in wanted)
                foreach (var lib in libraries)
                {
                    var c = lib != null ? lib.GetClipByName(clip) : null;
                    if (c != null && c.frames != null && c.frames.Length > 0 && c.frames[0].spriteCollection != null)
                        return c.frames[0].spriteCollection.spriteDefinitions[c.frames[0].spriteId];
                }
            // Falls back to whatever frame is showing, but only after a partner frame, so the
            // blank clone is never used as the icon.
            return sprite != null && hasShownPartnerFrame ? sprite.GetCurrentSpriteDef() : null;
        }

        void ShowFrame(string clipName, int frameIndex)
        {
            tk2dSpriteAnimationClip clip = null;
            foreach (var lib in libraries)
            {
                // The first library holding a non-empty clip of that name wins; the alternate
                // costume library is added first, so its clips override the base ones.
                clip = lib.GetClipByName(clipName);
                if (clip != null && clip.frames != null && clip.frames.Length > 0) break;
                clip = null;
            }
            if (clip == null)
            {
                // Each missing clip name is logged once per build; an empty name is never logged.
                if (clipName.Length > 0 && missingClips.Add(clipName))
                    Plugin.Log.LogWarning("Partner animation '" + clipName + "' not found in " + libraries.Count + " libraries.");
                return; // keep showing the last frame
            }

            // The frame index is clamped so a frame count that differs between players can't index
            // past the clip.
            var frame = clip.frames[Mathf.Clamp(frameIndex, 0, clip.frames.Length - 1)];
            sprite.SetSprite(frame.spriteCollection, frame.spriteId);
            if (!hasShownPartnerFrame)
            {
                hasShownPartnerFrame = true;
                // The clone's renderer starts disabled and is only enabled here, so nothing is
                // drawn until a real frame is set.
                if (sprite.renderer != null) sprite.renderer.enabled = true;
                // Give the puppet the black outline characters have.
                if (!SpriteOutlineManager.HasOutline(sprite))
                    SpriteOutlineManager.AddOutlineToSprite(sprite, Color.black);
            }
        }

        /// <summary>
        /// Draws a sprite with a material made for the sheet of the sprite it is showing now,
        /// keeping one instance per sheet on the object. Because a sprite can move to another
        /// sprite collection, the material is looked up again whenever the sheet changes.
        /// </summary>
        public static void ApplySheet(tk2dBaseSprite s, ref Material material, ref Texture texture)
        {
            var r = s.renderer;
            tk2dSpriteDefinition def = s.CurrentSprite;
            Material desired = def == null ? null : (def.materialInst != null ? def.materialInst : def.material);
            // With no current sprite, renderer or material there is nothing to match, and the
            // cached material and texture are left as they are.
            if (r == null || r.sharedMaterial == null || desired == null) return;

            // Keep one instance per sheet, following the sheet the sprite is showing.
            Texture sheet = desired.mainTexture;
            // Fast path: nothing to do while the sheet is unchanged.
            if (material != null && texture == sheet) return;
            SheetMaterials sheets = s.GetComponent<SheetMaterials>();
            if (sheets == null) sheets = s.gameObject.AddComponent<SheetMaterials>();
            Material mine;
            // Materials are cached per sheet on the sprite's object, so flipping between sheets
            // reuses one instance for each instead of making a new one every switch.
            if (!sheets.BySheet.TryGetValue(sheet, out mine) || mine == null)
            {
                // A new sheet's material copies the current puppet material when there is one, so
                // settings applied to it carry over.
                mine = new Material(material != null ? material : r.sharedMaterial);
                mine.mainTexture = sheet;
                sheets.BySheet[sheet] = mine;
            }
            material = mine;
            texture = sheet;
            // Marking the override keeps tk2d from putting the collection's own material back over
            // ours.
            s.usesOverrideMaterial = true;
            r.sharedMaterial = mine;

            // The outline sprites need their material refreshed after the swap.
            tk2dSprite[] outlines = SpriteOutlineManager.GetOutlineSprites(s);
            if (outlines != null)
                foreach (tk2dSprite outline in outlines)
                    if (outline != null) SpriteOutlineManager.ForceUpdateOutlineMaterial(outline, s);
        }

        void UpdateGun(RemotePlayerState remote, Vector2 feet)
        {
            tk2dSpriteCollectionData sheet = remote.HasGun ? GunCollection(remote.GunId) : null;
            // The gun also waits for the first partner frame, since it is cloned from the body
            // object.
            if (sheet == null || !hasShownPartnerFrame)
            {
                if (gunGo != null && gunGo.activeSelf) gunGo.SetActive(false);
                return;
            }
            if (gunGo == null)
            {
                // The gun object is a clone of the body, so it already has the stripped sprite,
                // layer and NoReflection component; only its children and attachments need
                // clearing.
                gunGo = UnityEngine.Object.Instantiate(go);
                gunGo.name = "GungeonOnline Partner Gun";
                // Drop anything the clone carried; iterate backwards since children are removed.
                for (int i = gunGo.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(gunGo.transform.GetChild(i).gameObject);
                gunSprite = gunGo.GetComponent<tk2dBaseSprite>();
                gunSprite.FlipX = false;
                if (gunSprite.renderer != null && gunSprite.renderer.sharedMaterial != null)
                    gunSprite.renderer.sharedMaterial = new UnityEngine.Material(gunSprite.renderer.sharedMaterial);
                // The clone starts with no attached renderers of its own; it is attached to the partner's body.
                var attached = attachedRenderersField.GetValue(gunSprite) as System.Collections.IList;
                if (attached != null) attached.Clear();
                // Attached to the partner's body sprite so its renderer follows the body.
                sprite.AttachRenderer(gunSprite);
                // The cached gun material and texture are cleared because they belonged to an
                // earlier gun object.
                gunMaterial = null; gunTexture = null;
                if (gunSprite.renderer != null) gunSprite.renderer.enabled = true;
            }
            if (!gunGo.activeSelf) gunGo.SetActive(true);
            gunSprite.SetSprite(sheet, remote.GunSpriteId);
            gunSprite.FlipY = remote.GunFlipY;
            gunSprite.HeightOffGround = remote.GunHeight;
            ApplySheet(gunSprite, ref gunMaterial, ref gunTexture);

            Vector2 wanted = feet + remote.GunOffset;
            gunGo.transform.rotation = Quaternion.Euler(0f, 0f, remote.GunAngle);
            // Only x and y are set; z is kept because the attached renderer and HeightOffGround
            // decide its depth.
            gunGo.transform.position = new Vector3(wanted.x, wanted.y, gunGo.transform.position.z);
        }

        tk2dSpriteCollectionData GunCollection(int gunId)
        {
            tk2dSpriteCollectionData c;
            if (gunCollections.TryGetValue(gunId, out c)) return c;
            var gun = PickupObjectDatabase.GetById(gunId) as Gun;
            var sprite = gun != null ? gun.GetComponent<tk2dBaseSprite>() : null;
            c = sprite != null ? sprite.Collection : null;
            if (c == null) Plugin.Log.LogWarning("Couldn't find sprites for partner's gun (item id " + gunId + ").");
            // Failures are cached as null too, so an unknown gun id is looked up and warned about
            // only once.
            gunCollections[gunId] = c;
            return c;
        }

        bool Build(RemotePlayerState remote)
        {
            // Everything from the previous build goes first, including shadow and gun, which are
            // then recreated from the new body.
            Destroy();
            builtIdentity = remote.Identity;
            builtAltCostume = remote.AltCostume;
            builtCustom = remote.CustomCharacter;

            // The character prefab gives us the right animation libraries (base + costume).
            string baseName;
            GameObject prefab = CustomCharacterSupport.PartnerPrefab(remote, out baseName);

            PlayerController basePlayer = prefab != null ? prefab.GetComponent<PlayerController>() : null;
            PlayerController localPlayer = GameManager.Instance.PrimaryPlayer;
            if (basePlayer == null || localPlayer == null || localPlayer.sprite == null)
            {
                // Logged only on the first of a run of failures, because Update retries every
                // frame.
                if (!failedToBuild) Plugin.Log.LogError("Couldn't load partner character '" + baseName + "'.");
                failedToBuild = true;
                return false;
            }
            libraries.Clear();
            missingClips.Clear();
            // The alternate costume library goes first so its clips are found before the base
            // clips of the same name.
            if (remote.AltCostume && basePlayer.AlternateCostumeLibrary != null)
                libraries.Add(basePlayer.AlternateCostumeLibrary);

            // Every sprite animator on the prefab contributes its library.
            foreach (var anim in prefab.GetComponentsInChildren<tk2dSpriteAnimator>(true))
                if (anim.Library != null && !libraries.Contains(anim.Library)) libraries.Add(anim.Library);
            // Without any library ShowFrame could never set a frame, so the build counts as
            // failed.
            if (libraries.Count == 0)
            {
                if (!failedToBuild) Plugin.Log.LogError("Partner character '" + baseName + "' has no animations.");
                failedToBuild = true;
                return false;
            }

            // Clone the primary player's sprite object: same transform, sheet and material,
            // so the partner renders the way we do.
            GameObject src = localPlayer.sprite.gameObject;
            sprite = CloneStrippedSprite(localPlayer.sprite, "GungeonOnline Partner");
            if (sprite == null)
            {
                Plugin.Log.LogError("Our own player's sprite object has no tk2d sprite; can't build the partner.");
                Destroy();
                return false;
            }
            go = sprite.gameObject;
            // The new clone is blank until ShowFrame sets a partner frame, which also turns on its
            // renderer and outline.
            hasShownPartnerFrame = false;

            string libList = "";
            foreach (var lib in libraries) libList += (libList.Length > 0 ? ", " : "") + lib.name + " (" + (lib.clips != null ? lib.clips.Length : 0) + " clips)";
            Plugin.Log.LogInfo("Showing partner as " + baseName + (builtAltCostume ? " (alt costume)" : "") + " (cloned from " + src.name + "), animation libraries: " + libList);
            // Reset so the next failure after a success is logged again.
            failedToBuild = false;
            return true;
        }

        /// <summary>
        /// Clones a character's primary sprite object as an inert puppet: every behaviour on
        /// the clone other than its sprite is destroyed, and its children go too.
        /// Returns null if the object has no tk2d sprite.
        /// </summary>
        public static tk2dBaseSprite CloneStrippedSprite(tk2dBaseSprite source, string name)
        {
            GameObject src = source.gameObject;
            GameObject newGo = UnityEngine.Object.Instantiate(src, src.transform.position, src.transform.rotation);
            newGo.name = name;
            newGo.transform.parent = null;
            // With the parent cleared, localScale is the world scale, so copying lossyScale gives
            // the same size as the source.
            newGo.transform.localScale = src.transform.lossyScale; // null-parent clones keep the prefab's exact lossy scale
            // Backwards, because DestroyImmediate removes the child at once and shifts the indices
            // after it.
            for (int i = newGo.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(newGo.transform.GetChild(i).gameObject);
            foreach (var mb in newGo.GetComponents<MonoBehaviour>())
                if (!(mb is tk2dBaseSprite)) UnityEngine.Object.Destroy(mb);

            newGo.AddComponent<NoReflection>();

            tk2dBaseSprite s = newGo.GetComponent<tk2dBaseSprite>();
            // The object is destroyed before returning null so a failed clone doesn't stay in the
            // scene.
            if (s == null) { UnityEngine.Object.Destroy(newGo); return null; }
            // The clone must not carry the source's attached renderers.
            var newAttached = attachedRenderersField.GetValue(s) as System.Collections.IList;
            // The list is reached by reflection because the field is private; cleared so the clone
            // doesn't move the source's attached renderers.
            if (newAttached != null) newAttached.Clear();
            s.attachParent = null;
            // White so the sprite's colour doesn't tint the puppet; effects are applied to the
            // material instead.
            s.color = Color.white;
            if (s.renderer != null)
            {
                // Hidden until the first real frame is shown, so the source character's frame
                // never flashes.
                s.renderer.enabled = false;
                // Own material copy, so changes to it don't touch the source's.
                if (s.renderer.sharedMaterial != null)
                {
                    s.renderer.sharedMaterial = new UnityEngine.Material(s.renderer.sharedMaterial);
                    s.usesOverrideMaterial = true;
                }
            }
            return s;
        }

        void Destroy()
        {
            if (go != null) UnityEngine.Object.Destroy(go);
            go = null;
            sprite = null;
            // The materials were created with new Material, so destroying the objects doesn't free
            // them; they are destroyed here.
            if (puppetMaterial != null) UnityEngine.Object.Destroy(puppetMaterial);
            puppetMaterial = null; puppetTexture = null;
            if (shadowGo != null) UnityEngine.Object.Destroy(shadowGo);
            shadowGo = null;
            if (gunGo != null) UnityEngine.Object.Destroy(gunGo);
            gunGo = null; gunSprite = null;
            if (gunMaterial != null) UnityEngine.Object.Destroy(gunMaterial);
            gunMaterial = null; gunTexture = null;
        }

        /// <summary>What's really on screen around the partner, down to each renderer that could
        /// explain an invisible body.</summary>
        public void DebugDump()
        {
            Plugin.Log.LogInfo("=== Puppet debug (" + Status.Replace("\n", " | ") + ")");
            Plugin.Log.LogInfo("Partner: " + DescribeFully(sprite));
            PlayerController you = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            Plugin.Log.LogInfo("You:     " + DescribeFully(you != null ? you.sprite : null));
            Plugin.Log.LogInfo("Partner shadow: " + DescribeObject(shadowGo) + " | partner feet " + (sprite != null ? sprite.WorldBottomCenter.ToString("F2") : "?"));
            Plugin.Log.LogInfo("Your shadow:    " + DescribeObject(you != null ? you.ShadowObject : null) + " | your feet " + (you != null && you.sprite != null ? you.sprite.WorldBottomCenter.ToString("F2") : "?"));
            if (sprite == null) return;
            Vector2 feet = sprite.WorldBottomCenter;
            // A 6 by 6 box centred one unit above the feet, with a huge depth so any z matches.
            Bounds area = new Bounds(new Vector3(feet.x, feet.y + 1f, 0f), new Vector3(6f, 6f, 100000f));
            int n = 0;
            foreach (Renderer r in UnityEngine.Object.FindObjectsOfType(typeof(Renderer)))
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                Bounds b = r.bounds;
                // Renderers larger than 20 units on a side are left out of the list.
                if (b.size.x > 20f || b.size.y > 20f) continue; // skip very large renderers
                // Flattened to z 0 so only x and y decide the overlap with the search box.
                Bounds flat = new Bounds(new Vector3(b.center.x, b.center.y, 0f), new Vector3(b.size.x, b.size.y, 1f));
                if (!area.Intersects(flat)) continue;
                n++;
                tk2dBaseSprite ts = r.GetComponent<tk2dBaseSprite>();
                string mats = "";
                foreach (Material m in r.sharedMaterials) mats += (mats.Length > 0 ? ", " : "") + (m == null ? "null" : m.shader.name + "/" + (m.mainTexture != null ? m.mainTexture.name : "notex"));
                Plugin.Log.LogInfo("Near partner: '" + Path(r.transform) + "' layer " + LayerMask.LayerToName(r.gameObject.layer)
                    + " " + r.GetType().Name + " bounds " + b.center.ToString("F2") + " size " + b.size.ToString("F2")
                    + (ts != null ? " sprite " + (ts.CurrentSprite != null ? ts.CurrentSprite.name : "?") + " coll " + (ts.Collection != null ? ts.Collection.name : "?") : "")
                    + " materials [" + mats + "]");
            }
            Plugin.Log.LogInfo("Near partner: " + n + " renderers listed.");
        }

        static string Path(Transform t)
        {
            string p = t.name;
            for (t = t.parent; t != null; t = t.parent) p = t.name + "/" + p;
            return p;
        }

        static string DescribeObject(GameObject o)
        {
            if (o == null) return "none";
            string s = "'" + o.name + "' active " + o.activeInHierarchy + " pos " + o.transform.position.ToString("F2")
                + " scale " + o.transform.lossyScale.ToString("F2") + " parent " + (o.transform.parent != null ? o.transform.parent.name : "none");
            foreach (Renderer r in o.GetComponentsInChildren<Renderer>(true))
                s += " | renderer on '" + r.gameObject.name + "' enabled " + r.enabled + " pos " + r.transform.position.ToString("F2")
                    + " bounds center " + r.bounds.center.ToString("F2") + " size " + r.bounds.size.ToString("F2");
            return s;
        }

        static string DescribeFully(tk2dBaseSprite s)
        {
            if (s == null) return "none";
            Renderer r = s.renderer;
            MeshFilter mf = s.GetComponent<MeshFilter>();
            tk2dSprite ts = s as tk2dSprite;
            tk2dSpriteDefinition def = s.CurrentSprite;
            return "obj '" + s.gameObject.name + "' active " + s.gameObject.activeInHierarchy + " pos " + s.transform.position.ToString("F2")
                + " scale " + s.transform.lossyScale.ToString("F2") + " rot " + s.transform.eulerAngles.ToString("F0") + " layer " + LayerMask.LayerToName(s.gameObject.layer)
                + " | sprite " + (def != null ? def.name : "?") + " id " + s.spriteId + " coll " + (s.Collection != null ? s.Collection.name : "?")
                + " color " + s.color + " flip " + s.FlipX + " perp " + s.IsPerpendicular + " height " + s.HeightOffGround + " overrideMat " + s.usesOverrideMaterial
                + (ts != null ? " uv2 " + ts.GenerateUV2 : "")
                + " | renderer " + (r == null ? "none" : "enabled " + r.enabled + " visible " + r.isVisible + " bounds " + r.bounds.center.ToString("F2") + " size " + r.bounds.size.ToString("F2")
                    + " sortLayer " + r.sortingLayerName + "/" + r.sortingOrder + " shader " + (r.sharedMaterial != null ? r.sharedMaterial.shader.name : "none")
                    + " tex " + (r.sharedMaterial != null && r.sharedMaterial.mainTexture != null ? r.sharedMaterial.mainTexture.name : "none"))
                + " | mesh verts " + (mf != null && mf.sharedMesh != null ? mf.sharedMesh.vertexCount.ToString() : "none");
        }
    }
}
