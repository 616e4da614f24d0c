using System.Collections.Generic;
using UnityEngine;

namespace GungeonOnline
{
    /// <summary>
    /// Narrow in-game panel on the right edge with each companion's health
    /// and a picture of them.
    /// </summary>
    public static class PartyList
    {
        /// <summary>
        /// Cells per row for hearts and armor, and also the cap on blank shells, so blanks always
        /// fit in a single row.
        /// </summary>
        private const int HeartsPerRow = 8;

        /// <summary>
        /// Reads Event.current, so it must be called from OnGUI; layout events return at once and
        /// only Repaint draws.
        /// </summary>
        public static void Draw(NetSession session)
        {
            // In-game HUD only: skip the menus and when our game is paused.
            if (session == null || session.Status != NetSession.State.Connected ||
                !GameManager.HasInstance || GameManager.Instance.IsLoadingLevel ||
                GameManager.Instance.IsPaused || Event.current.type != EventType.Repaint ||
                LevelSync.BookOpen())
                return;

            // Each texture is built the first time its field is found null.
            EnsureTextures();
            // Refills entries before anything is measured, so the size below always matches this
            // frame's players.
            Collect(session);
            if (entries.Count == 0) return;

            // Size it around the entries, and scale it down - never up - to fit
            // its band of the screen.
            float px = Mathf.Max(1f, Screen.height / 450f);
            // px is screen pixels per art pixel and is at least 1 here: a 1080-row screen gives
            // 2.4. The panel's band runs from 30% down to 97% of the screen height.
            float top = Screen.height * 0.30f;
            float height = Screen.height * 0.97f - top;

            // Total height at px = 1, including the 3-unit gap under each entry, so height / total
            // is the largest px at which every entry fits in the band.
            float total = 0f;
            foreach (Entry e in entries)
                total += EntryHeight(e, 1f) + 3f;
            // Only shrinks: with a 723.6-row band and a total of 400, px drops from 2.4 to about
            // 1.81. This can take px below 1 when there are many entries.
            px = Mathf.Min(px, height / total);

            float iconSize = 22f * px;
            float cell = 9f * px;
            float margin = 8f * px;

            // Entry width: icon, widest health/shield row and the name, snug
            // against the right edge.
            float width = iconSize + 4f * px + HeartsPerRow * cell;
            // The right edge sits one margin in from the screen edge, and the panel's left edge is
            // one panel width further in.
            float areaRight = Screen.width - margin;
            float x = areaRight - width;
            float y = top;

            // The style is created once, here inside the GUI call, because GUI.skin can only be
            // read during OnGUI.
            if (nameStyle == null)
            {
                nameStyle = new GUIStyle(GUI.skin.label);
                nameStyle.fontStyle = FontStyle.Bold;
                nameStyle.clipping = TextClipping.Clip;
            }
            // Font size is set every frame because px changes with screen size and the number of
            // entries; it never goes below 6.
            nameStyle.fontSize = Mathf.Max(6, Mathf.RoundToInt(7f * px));

            foreach (Entry e in entries)
            {
                string name = e.Name;
                float health = e.Health;
                bool ghost = e.Ghost;
                bool bot = e.Bot;
                tk2dSpriteDefinition look = e.Look;
                int containers = Containers(e);
                int shields = Shields(e);

                float nameH = 9f * px;
                float entryH = EntryHeight(e, px);

                // Backdrop
                GUI.color = new Color(0f, 0f, 0f, 0.45f);
                // The backdrop reaches 3 px left and right of the panel and starts 2 px above the
                // entry.
                GUI.DrawTexture(new Rect(
                    x - 3f * px, y - 2f * px,
                    width + 6f * px, entryH), white);

                // Icon
                GUI.color = ghost ? new Color(0.55f, 0.65f, 1f, 0.6f) : Color.white;
                // Draws nothing when the entry has no look.
                DrawSprite(look, new Rect(x, y, iconSize, iconSize));

                float textX = x + iconSize + 4f * px;

                // Name, with a thin outline for readability
                GUI.color = Color.black;
                // The black copy is drawn one px right and one px down, before the coloured copy,
                // so it shows underneath as a shadow edge.
                GUI.Label(new Rect(textX + px, y - 2f * px + px,
                    width - iconSize, nameH + 4f * px),
                    Label(name, ghost, bot), nameStyle);
                GUI.color = ghost ? new Color(0.7f, 0.7f, 0.75f) : Color.white;
                GUI.Label(new Rect(textX, y - 2f * px,
                    width - iconSize, nameH + 4f * px),
                    Label(name, ghost, bot), nameStyle);

                // One running cell index is shared by hearts and then armor, so armor picks up
                // right after the last heart, in the same rows.
                int i = 0;
                // Hearts and armor wrap into rows of 8
                for (int h = 0; h < containers; h++)
                {
                    Rect r = Cell(textX, y + nameH, i, cell, px);
                    // The filled fraction of container h. With health 2.5, containers 0 and 1 get
                    // 1 and draw full, container 2 gets 0.5 and draws half, and container 3 gets 0
                    // and stays empty.
                    float got = Mathf.Clamp01(health - h);
                    GUI.color = Empty;
                    GUI.DrawTexture(r, heart);
                    if (got >= 0.99f)
                    {
                        GUI.color = Full;
                        GUI.DrawTexture(r, heart);
                    }
                    else if (got > 0.01f)
                    {
                        // Half container left
                        GUI.color = Full;
                        // Only the left half of the texture, by texture coordinates, goes onto the
                        // left half of the cell.
                        GUI.DrawTextureWithTexCoords(
                            new Rect(r.x, r.y, r.width * 0.5f, r.height), heart,
                            new Rect(0f, 0f, 0.5f, 1f));
                    }
                    i++;
                }
                for (int s = 0; s < shields; s++)
                {
                    GUI.color = ArmorColor;
                    GUI.DrawTexture(Cell(textX, y + nameH, i, cell, px), shield);
                    i++;
                }

                // Blank shells on a row of their own
                int blankRow = (i + HeartsPerRow - 1) / HeartsPerRow * HeartsPerRow;
                if (i == 0) blankRow = HeartsPerRow;
                int blanks = Blanks(e);
                for (int b = 0; b < blanks; b++)
                {
                    GUI.color = BlankColor;
                    Rect r = Cell(textX, y + nameH, blankRow + b, cell, px);
                    // Each shell is drawn at 70% of the cell, inset 15% on every side.
                    GUI.DrawTexture(new Rect(r.x + r.width * 0.15f, r.y + r.height * 0.15f,
                        r.width * 0.7f, r.height * 0.7f), blank);
                }

                // The gap between entries scales with px, the same 3 units that the total above
                // counts at px = 1.
                y += entryH + 3f * px;
            }

            // Resets the tint so GUI drawn after this is not coloured by the last entry.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Fills the list with every other player who has a body in game, or
        /// the stand-in that plays for an absent one.
        /// </summary>
        private static void Collect(NetSession session)
        {
            // Entries hold references to the pool objects, so an entry's fields are overwritten
            // each frame rather than allocated.
            entries.Clear();
            // The slot number indexes the pool, session.Players and Plugin.Puppets alike.
            for (int slot = 0; slot < pool.Length; slot++)
            {
                if (slot == session.LocalSlot) continue;
                Entry e = pool[slot];
                RemotePlayerState remote = session.Players[slot];
                if (remote.Connected && remote.HasPlayer)
                {
                    e.Name = remote.Name;
                    e.Health = remote.Health;
                    e.Max = remote.MaxHealth;
                    e.Armor = remote.Armor;
                    e.Blanks = remote.Blanks;
                    e.Ghost = remote.IsDead;
                    e.Bot = remote.OnBreak;
                    // With no puppet the look is null and the icon is skipped.
                    e.Look = Plugin.Puppets[slot] != null ? Plugin.Puppets[slot].Icon() : null;
                }
                else if (StandIn.Active && StandIn.Slot == slot && StandIn.Player != null)
                {
                    PlayerController p = StandIn.Player;
                    e.Name = StandIn.Name;
                    e.Health = p.healthHaver.GetCurrentHealth();
                    e.Max = p.healthHaver.GetMaxHealth();
                    e.Armor = p.healthHaver.Armor;
                    e.Blanks = p.Blanks;
                    e.Ghost = p.IsGhost || p.healthHaver.IsDead;
                    e.Bot = true;
                    e.Look = IdleOf(p);
                }
                else
                {
                    continue;
                }
                entries.Add(e);
            }
        }

        private class Entry
        {
            public string Name;
            public float Health;
            public float Max;
            public float Armor;
            public int Blanks;
            public bool Ghost;
            public bool Bot;
            public tk2dSpriteDefinition Look;
        }

        private static readonly List<Entry> entries = new List<Entry>();
        // One entry per client number, reused every frame
        private static readonly Entry[] pool =
        {
            new Entry(), new Entry(), new Entry(), new Entry()
        };

        private static int Containers(Entry e)
        {
            // The 0.01 slack stops float noise from adding a container: a max of 3.004 gives 3,
            // while 3.5 gives 4 so the half container is shown. The result is kept between 0 and
            // 200.
            return Mathf.Clamp(Mathf.CeilToInt(e.Max - 0.01f), 0, 200);
        }
        private static int Shields(Entry e)
        {
            return Mathf.Clamp(Mathf.CeilToInt(e.Armor - 0.01f), 0, 200);
        }
        private static int Blanks(Entry e)
        {
            // Capped at one row's worth, which is why EntryHeight adds exactly one row for blanks.
            return Mathf.Clamp(e.Blanks, 0, HeartsPerRow);
        }

        /// <summary>Entry height at a pixel size, icon included.</summary>
        private static float EntryHeight(Entry e, float px)
        {
            // With 5 hearts, 4 armor and 2 blanks there are ceil(9 / 8) = 2 rows plus 1 blank row,
            // so 3 rows. The height is max(22, 9 + 27) + 4 = 40 at px = 1.
            int rows = Mathf.Max(1, Mathf.CeilToInt(
                (Containers(e) + Shields(e)) / (float) HeartsPerRow))
                + (Blanks(e) > 0 ? 1 : 0);
            // The icon's 22 is the minimum, the name takes 9, and each row takes 9, with 4 of
            // padding.
            return Mathf.Max(22f * px, 9f * px + rows * 9f * px) + 4f * px;
        }

        /// <summary>The name as listed: "Name", or with ghost/bot state.</summary>
        private static string Label(string name, bool ghost, bool bot)
        {
            // A null or empty name shows as "Player", and the ghost suffix wins over the bot
            // suffix.
            string n = string.IsNullOrEmpty(name) ? "Player" : name;
            return ghost ? n + " (ghost)" : bot ? n + " (bot)" : n;
        }

        private static GUIStyle nameStyle;

        private static Rect Cell(float x, float y, int index, float step, float px)
        {
            // Index 11 lands in row 1, column 3. Each cell is one px smaller than the step, which
            // leaves a px gap between cells.
            int row = index / HeartsPerRow;
            int col = index % HeartsPerRow;
            return new Rect(x + col * step, y + row * step,
                step - px, step - px);
        }

        /// <summary>
        /// 'X' marks the body, with the top row listed first; Shape flips the rows because texture
        /// row 0 is at the bottom.
        /// </summary>
        private static readonly string[] HeartShape =
        {
            " XX XX ",
            "XXXXXXX",
            "XXXXXXX",
            " XXXXX ",
            "  XXX  ",
            "   X   ",
        };
        // Shield
        private static readonly string[] ShieldShape =
        {
            "XXXXXXX",
            "XXXXXXX",
            "XXXXXXX",
            "XXXXXXX",
            " XXXXX ",
            "  XXX  ",
            "   X   ",
        };
        // Blank
        private static readonly string[] BlankShape =
        {
            " XXX ",
            "XXXXX",
            "XXXXX",
            "XXXXX",
            " XXX ",
        };
        private static readonly Color Full = new Color(0.92f, 0.13f, 0.15f);
        private static readonly Color BlankColor = new Color(0.55f, 0.85f, 1f);
        /// <summary>
        /// Every heart is first drawn in this dark colour, so lost health shows as a grey container
        /// under the red.
        /// </summary>
        private static readonly Color Empty = new Color(0.22f, 0.22f, 0.25f);
        private static readonly Color ArmorColor = new Color(0.35f, 0.65f, 1f);

        private static Texture2D heart;
        private static Texture2D shield;
        private static Texture2D blank;
        private static Texture2D white;

        /// <summary>The idle frame of a character's own animation, or its
        /// current sprite when there is none.</summary>
        private static tk2dSpriteDefinition IdleOf(PlayerController p)
        {
            // The names are tried in order, and the first clip with frames and a sprite collection
            // gives its first frame.
            tk2dSpriteAnimator anim = p.spriteAnimator;
            if (anim != null && anim.Library != null)
            {
                foreach (string name in new[] { "idle_front", "idle", "idle_forward" })
                {
                    tk2dSpriteAnimationClip clip = anim.Library.GetClipByName(name);
                    if (clip == null || clip.frames == null || clip.frames.Length == 0) continue;
                    tk2dSpriteCollectionData col = clip.frames[0].spriteCollection;
                    if (col != null)
                        return col.spriteDefinitions[clip.frames[0].spriteId];
                }
            }
            // Used when there is no animator, no library or no matching clip.
            return p.sprite != null ? p.sprite.GetCurrentSpriteDef() : null;
        }

        /// <summary>
        /// Draws a sprite's art from its sheet - sprites stored rotated in the
        /// sheet come back the right way up - fitted whole into the box.
        /// </summary>
        private static void DrawSprite(tk2dSpriteDefinition def, Rect box)
        {
            // Fewer than four corner coordinates leaves nothing to draw.
            if (def == null || def.uvs == null || def.uvs.Length < 4) return;
            // The instanced material is preferred over the shared one when present.
            Material m = def.materialInst != null ? def.materialInst : def.material;
            Texture tex = m != null ? m.mainTexture : null;
            if (tex == null) return;

            // The sprite's rectangle on the sheet is the bounding box of all its texture
            // coordinates.
            Vector2 min = def.uvs[0], max = def.uvs[0];
            foreach (Vector2 uv in def.uvs)
            {
                min = Vector2.Min(min, uv);
                max = Vector2.Max(max, uv);
            }
            // Any flip mode counts as a quarter-turn rotation here.
            bool rotated = def.flipped != tk2dSpriteDefinition.FlipMode.None;

            // Sheet pixels of this sprite on screen (undone by the rotation)
            float w = (max.x - min.x) * tex.width;
            float h = (max.y - min.y) * tex.height;
            // A rotated sprite's sheet width is its on-screen height, so the two are swapped.
            if (rotated) { float t = w; w = h; h = t; }
            if (w <= 0f || h <= 0f) return;

            // Whole-pixel zoom keeps the art looking pixel art
            float zoom = Mathf.Min(box.width / w, box.height / h);
            // An 18x20 sprite in a 44-unit box gives min(2.44, 2.2) = 2.2, floored to 2 for a
            // 36x40 draw. Zooms below 1 keep their fraction so large art still shrinks to fit.
            if (zoom >= 1f) zoom = Mathf.Floor(zoom);
            float drawW = w * zoom, drawH = h * zoom;
            // Bottom edge on the box's bottom, centred across
            Rect r = new Rect(box.x + (box.width - drawW) * 0.5f,
                              box.y + (box.height - drawH), drawW, drawH);

            // The same sheet rectangle serves both paths, since only the screen rectangle is
            // turned.
            Rect uv2 = new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
            if (!rotated)
            {
                GUI.DrawTextureWithTexCoords(r, tex, uv2);
                return;
            }
            // Rotated sprites are turned back a quarter turn around their centre
            Matrix4x4 old = GUI.matrix;
            // The rectangle is drawn with width and height swapped around the centre of r, so
            // after the -90 degree turn it covers r exactly.
            Vector2 pivot = r.center;
            GUIUtility.RotateAroundPivot(-90f, pivot);
            GUI.DrawTextureWithTexCoords(new Rect(pivot.x - drawH * 0.5f, pivot.y - drawW * 0.5f,
                drawH, drawW), tex, uv2);
            // Restores the matrix so later GUI drawing is not rotated.
            GUI.matrix = old;
        }

        private static void EnsureTextures()
        {
            if (heart == null) heart = Shape(HeartShape);
            if (shield == null) shield = Shape(ShieldShape);
            if (blank == null) blank = Shape(BlankShape);
            if (white == null)
            {
                // A 1x1 white texture that GUI.color tints, used for the backdrops.
                white = new Texture2D(1, 1);
                white.SetPixel(0, 0, Color.white);
                white.Apply();
            }
        }

        /// <summary>
        /// Draws an ASCII image into a texture with a black outline so it reads
        /// against the background.
        /// </summary>
        private static Texture2D Shape(string[] rows)
        {
            // One empty pixel on every side leaves room for the outline: the 7x6 heart becomes a
            // 9x8 texture.
            int pad = 1;
            int h = rows.Length + pad * 2;
            int w = rows[0].Length + pad * 2;
            bool[,] body = new bool[w, h];
            for (int y = 0; y < rows.Length; y++)
                for (int x = 0; x < rows[y].Length; x++)
                    body[x + pad, h - 1 - pad - y] = rows[y][x] == 'X';

            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Point filtering keeps the pixels hard when scaled up, and clamping stops the edges
            // from bleeding.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color c = new Color(0, 0, 0, 0);
                    if (body[x, y]) c = Color.white;
                    else
                    {
                        // Outline: an empty pixel next to the body turns black
                        for (int dy = -1; dy <= 1 && c.a == 0f; dy++)
                            for (int dx = -1; dx <= 1; dx++)
                            {
                                int ox = x + dx, oy = y + dy;
                                if (ox >= 0 && oy >= 0 && ox < w && oy < h &&
                                    body[ox, oy])
                                { c = Color.black; break; }
                            }
                    }
                    // Pixels neither in the body nor touching it stay fully transparent.
                    tex.SetPixel(x, y, c);
                }
            tex.Apply();
            return tex;
        }
    }
}
