using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GungeonOnline
{
    /// <summary>
    /// Shows the other players' extra pets (every companion after the first)
    /// following them: each player sends theirs about 10 times a second, and
    /// each pet is drawn here by a puppet while its owner is shown in the same
    /// level.
    /// </summary>
    public static class CompanionSync
    {
        /// <summary>
        /// Caps both what ExtrasOf collects and how many rows a received message fills. The count
        /// goes on the wire as a single byte.
        /// </summary>
        const int MaxExtras = 3;
        const float SendInterval = 0.1f;
        static NetSession session;
        static float nextSendAt;
        /// <summary>
        /// Extras in the local player's last sent message. Send only goes quiet after one message
        /// with zero extras has gone out, so peers learn the pets are gone.
        /// </summary>
        static int lastSentCount;

        /// <summary>What one companion looks like, as sent.</summary>
        class Entry
        {
            public string Guid = "";
            public string Clip = "";
            public int Frame;
            public bool FlipX;
            public Vector2 Target;
            public Vector2 Shown;   // what's actually drawn, eased towards Target
            /// <summary>
            /// False until the entry is first drawn, and reset by OnCompanions when its Guid
            /// changes; while false, Draw places it at Target instead of easing.
            /// </summary>
            public bool HasShown;
        }

        static readonly Entry[][] entries = NewEntries();
        /// <summary>
        /// Per-slot state filled by OnCompanions and read by Draw: the row count, the arrival time
        /// (a slot silent for 1 s is hidden) and the sender's level code.
        /// </summary>
        static readonly int[] counts = new int[Protocol.MaxPlayers];
        static readonly float[] receivedAt = new float[Protocol.MaxPlayers];
        static readonly int[] scenes = new int[Protocol.MaxPlayers];

        static Entry[][] NewEntries()
        {
            var slots = new Entry[Protocol.MaxPlayers][];
            for (int i = 0; i < slots.Length; i++)
            {
                slots[i] = new Entry[MaxExtras];
                for (int j = 0; j < MaxExtras; j++) slots[i][j] = new Entry();
            }
            return slots;
        }

        static PetPuppet[][] NewPuppets()
        {
            var slots = new PetPuppet[Protocol.MaxPlayers][];
            for (int i = 0; i < slots.Length; i++)
            {
                slots[i] = new PetPuppet[MaxExtras];
                for (int j = 0; j < MaxExtras; j++) slots[i][j] = new PetPuppet();
            }
            return slots;
        }

        /// <summary>
        /// One puppet per entry, created once. Draw calls Show on every puppet each frame, passing
        /// false to hide it.
        /// </summary>
        static readonly PetPuppet[][] drawn = NewPuppets();

        /// <summary>
        /// Reused by each Send so ExtrasOf has a list to fill without allocating a new one.
        /// </summary>
        static readonly List<AIActor> scratch = new List<AIActor>();

        public static void Init(NetSession netSession)
        {
            session = netSession;
        }

        /// <summary>Up to <see cref="MaxExtras"/> of the visible pets
        /// <paramref name="player"/> has besides the first one, in game order.</summary>
        static void ExtrasOf(PlayerController player, List<AIActor> into)
        {
            into.Clear();
            if (player == null || player.companions == null) return;
            // The first visible pet in the list is left out; everything after
            // it is sent.
            bool firstSkipped = true;
            foreach (var pet in player.companions)
            {
                if (pet == null || pet.sprite == null) continue;
                if (!pet.gameObject.activeInHierarchy) continue;
                var ren = pet.sprite.renderer;
                if (ren == null || !ren.enabled) continue;
                // Only pets that pass the checks above count toward the skip, so a hidden first
                // companion isn't the one left out. Example: A (hidden), B, C, D, E gives B
                // skipped and C, D, E collected.
                if (firstSkipped) { firstSkipped = false; continue; }
                into.Add(pet);
                if (into.Count >= MaxExtras) break;
            }
        }

        public static void Update()
        {
            bool connected = session != null && session.Status == NetSession.State.Connected;
            if (connected && Time.realtimeSinceStartup >= nextSendAt && GameManager.HasInstance)
            {
                // Scheduled from now rather than from the old deadline, so a slow frame delays the
                // next send instead of causing two sends in a row.
                nextSendAt = Time.realtimeSinceStartup + SendInterval;
                // Our own player's pets…
                Send(GameManager.Instance.PrimaryPlayer, -1);
                // …and those of the stand-in we're playing, sent as its slot.
                if (StandIn.Active && StandIn.Player != null)
                    Send(StandIn.Player, StandIn.Slot);
            }
            Draw(connected);
        }

        public static void OnCompanions(BinaryReader r)
        {
            int from = session.From;
            int scene = r.ReadInt32();
            int count = Mathf.Min(r.ReadByte(), MaxExtras);
            // The slot check comes after the header is read, so a message from an out-of-range
            // sender touches no slot.
            if (from < 0 || from >= Protocol.MaxPlayers) return;
            for (int i = 0; i < count; i++)
            {
                var entry = entries[from][i];
                string guid = r.ReadString();
                if (guid != entry.Guid) entry.HasShown = false;   // a new companion: don't glide in from elsewhere
                entry.Guid = guid;
                entry.Clip = r.ReadString();
                entry.Frame = r.ReadInt32();
                entry.FlipX = r.ReadBoolean();
                entry.Target = new Vector2(r.ReadSingle(), r.ReadSingle());
            }
            // Rows at or beyond count keep stale data, but Draw hides them because it compares
            // each index with counts.
            counts[from] = count;
            scenes[from] = scene;
            receivedAt[from] = Time.realtimeSinceStartup;
        }

        static void Send(PlayerController player, int asSlot)
        {
            ExtrasOf(player, scratch);
            if (scratch.Count == 0 && lastSentCount == 0 && asSlot < 0) return;   // nothing the partner has to see
            if (asSlot < 0) lastSentCount = scratch.Count;
            int level = LevelSync.CurrentLevelCode();
            int n = scratch.Count;
            // The write callback reads only these copies, not the live pets.
            var guids = new string[n];
            var clips = new string[n];
            var frames = new int[n];
            var flips = new bool[n];
            var feet = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                var pet = scratch[i];
                guids[i] = pet.EnemyGuid ?? "";
                var anim = pet.spriteAnimator;
                clips[i] = (anim != null && anim.CurrentClip != null) ? anim.CurrentClip.name : "";
                frames[i] = (anim != null && anim.CurrentClip != null) ? anim.CurrentFrame : 0;
                flips[i] = pet.sprite.FlipX;
                feet[i] = pet.sprite.WorldBottomCenter;
            }
            if (asSlot >= 0) Protocol.SendAs = asSlot;
            try
            {
                session.SendUnreliable(MsgType.Companions, w =>
                {
                    w.Write(level);
                    w.Write((byte)n);
                    for (int i = 0; i < n; i++)
                    {
                        w.Write(guids[i]);
                        w.Write(clips[i]);
                        w.Write(frames[i]);
                        w.Write(flips[i]);
                        w.Write(feet[i].x);
                        w.Write(feet[i].y);
                    }
                });
            }
            finally { Protocol.SendAs = -1; }
        }

        static void Draw(bool connected)
        {
            // When not connected, wanted is false for every slot, so every puppet is hidden and
            // this value is never compared.
            int ourScene = connected ? LevelSync.CurrentLevelCode() : 0;
            for (int slot = 0; slot < Protocol.MaxPlayers; slot++)
            {
                bool wanted = connected
                    && session.LocalSlot != slot                    // their own pets are drawn by the game
                    && scenes[slot] == ourScene                     // same room for us
                    && (Time.realtimeSinceStartup - receivedAt[slot]) < 1.0f
                    && !LoopSync.TubePlaying
                    && Plugin.Puppets[slot] != null && Plugin.Puppets[slot].Status.StartsWith("shown");

                for (int i = 0; i < MaxExtras; i++)
                {
                    var entry = entries[slot][i];
                    // Easing example: with Time.deltaTime at 1/60 the factor is 0.25, so each
                    // frame closes a quarter of the remaining gap. A gap of 4 units or more, or a
                    // first showing, snaps straight to Target.
                    bool show = wanted && i < counts[slot];
                    if (show)
                    {
                        // ease towards where they are; jump straight there when
                        // one of them just appeared or is far off
                        if (entry.HasShown && Vector2.Distance(entry.Shown, entry.Target) < 4f)
                            entry.Shown = Vector2.Lerp(entry.Shown, entry.Target, Mathf.Clamp01(Time.deltaTime * 15f));
                        else
                            entry.Shown = entry.Target;
                        entry.HasShown = true;
                    }
                    try
                    {
                        drawn[slot][i].Show(show, entry.Guid, entry.Clip, entry.Frame, entry.FlipX, entry.Shown);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Couldn't draw a companion: " + e.Message);
                        // Zeroing the count hides this slot's remaining extras, in this frame too,
                        // until that slot's next message sets it again.
                        counts[slot] = 0;
                    }
                }
            }
        }
    }
}
