/*
 * Update waits until a floor has been playable for a second, then TakePrint turns each room into a
 * text entry and hashes the list under a key made of the level key and run seed. The host sends
 * that print, both from Update and again from OnConnected, and OnFloorPrint stores what arrives. A
 * non-host's Update then calls Compare once per print pair. When Compare finds a difference, it
 * logs up to eight differing rooms and asks LevelSync to reload, clearing printed so the reloaded
 * floor gets printed and compared afresh.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;
using Dungeonator;
using UnityEngine;

namespace GungeonOnline
{
    // Checks that everyone's game was put together the same way: a fingerprint of every room the floor ended
    // up with. The host sends its fingerprint; a second player compares it with their own and, when the two
    // differ, reloads the floor a couple of times before telling the player it still doesn't match.
    public static class FloorCheck
    {
        /// <summary>
        /// Reloads attempted for one level key before the final "still doesn't match" toast is
        /// shown.
        /// </summary>
        private const int MaxRetries = 2;

        private static NetSession session;
        /// <summary>
        /// The Dungeon last fingerprinted; a different GameManager dungeon means a new floor, and
        /// null forces a reprint after a reload.
        /// </summary>
        private static Dungeon printed;
        private static uint ourHash;
        private static uint hostHash;
        /// <summary>
        /// Set once Compare gets past its key check; cleared by a new print or a new host message
        /// so comparison runs again.
        /// </summary>
        private static bool compared;
        private static int retries;

        public static bool Mismatch { get; private set; }

        /// <summary>
        /// The level key plus run seed; Compare only proceeds when the host's key is identical, so
        /// a print of another floor or seed is ignored.
        /// </summary>
        private static string ourKey = "";
        private static List<string> ourRooms = new List<string>();

        /// <summary>
        /// Real time when the current floor was first seen ready; -1 means the one-second wait
        /// hasn't started.
        /// </summary>
        private static float loadedAt = -1f;
        private static string hostKey = "";
        private static List<string> hostRooms = new List<string>();

        /// <summary>
        /// The key that retries belongs to, so moving to another floor starts the count from zero.
        /// </summary>
        private static string retriesForKey = "";

        public static void Init(NetSession netSession) { session = netSession; }

        private static bool Connected
        {
            get { return session != null && session.Status == NetSession.State.Connected && session.Link != null; }
        }

        public static void Update()
        {
            if (!Connected || !GameManager.HasInstance) return;
            var g = GameManager.Instance;
            // Any loading or missing player restarts the one-second wait from scratch.
            if (g.IsLoadingLevel || g.Dungeon == null || g.IsFoyer || g.PrimaryPlayer == null)
            {
                loadedAt = -1f;
                return;
            }
            if (g.Dungeon == printed)
            {
                // Comparing is retried each frame until the host's print for this key has arrived.
                if (!session.Link.IsHost && !compared) Compare();
                return;
            }
            if (loadedAt < 0f)
            {
                loadedAt = Time.realtimeSinceStartup;
                return;
            }
            // E.g. first seen at 100.0 s: frames before 101.0 s wait, the first one at or after
            // prints.
            if (Time.realtimeSinceStartup - loadedAt < 1f) return;

            TakePrint(g.Dungeon);
            compared = false;
            if (session.Link.IsHost) SendPrint();
        }

        public static void OnConnected()
        {
            // Resends the existing print, but only if it still describes the live floor, for a
            // link made after the host printed.
            if (!Connected || !session.Link.IsHost || printed == null) return;
            if (printed == (GameManager.HasInstance ? GameManager.Instance.Dungeon : null)) SendPrint();
        }

        private static void TakePrint(Dungeon d)
        {
            printed = d;
            ourKey = LevelSync.CurrentLevelKey() + "|" + GameManager.Instance.CurrentRunSeed;
            ourRooms = new List<string>();
            foreach (var room in d.data.rooms)
            {
                // "?" keeps later rooms at the same index in both lists.
                if (room == null || room.area == null)
                {
                    ourRooms.Add("?");
                    continue;
                }
                var area = room.area;
                // E.g. "Name@10,20/30x40"; rooms without a prototype name read "procedural@...".
                ourRooms.Add((area.PrototypeRoomName ?? "procedural") + "@" + area.basePosition.x + "," + area.basePosition.y + "/" + area.dimensions.x + "x" + area.dimensions.y);
            }
            ourHash = Hash(ourRooms);
            Plugin.Log.LogInfo("Floor fingerprint: " + ourRooms.Count + " rooms, " + ourHash.ToString("X8") + " (" + ourKey + ")");
        }

        private static uint Hash(List<string> rooms)
        {
            // 32-bit FNV-1a over each UTF-16 char, plus a '|' after every room so ["ab","c"] and
            // ["a","bc"] hash differently.
            uint h = 2166136261u;
            foreach (var room in rooms)
            {
                foreach (char ch in room)
                {
                    h ^= ch;
                    h *= 16777619u;
                }
                h ^= '|';
                h *= 16777619u;
            }
            return h;
        }

        private static void SendPrint()
        {
            // The writer reads these locals, so it sends the values of this call even if TakePrint
            // replaces the fields.
            string key = ourKey;
            uint hash = ourHash;
            List<string> rooms = ourRooms;
            // Layout read back by OnFloorPrint: key, hash, count, then count room strings.
            session.SendReliable(MsgType.FloorPrint, w =>
            {
                w.Write(key);
                w.Write(hash);
                w.Write(rooms.Count);
                foreach (var room in rooms) w.Write(room);
            });
        }

        public static void OnFloorPrint(BinaryReader r)
        {
            hostKey = r.ReadString();
            hostHash = r.ReadUInt32();
            int count = r.ReadInt32();
            hostRooms = new List<string>();
            // At most 2000 names are read; a negative count reads none.
            for (int i = 0; i < count && i < 2000; i++) hostRooms.Add(r.ReadString());
            compared = false;
        }

        private static void Compare()
        {
            // Returning here leaves compared false, so the next Update tries again.
            if (hostKey.Length == 0 || hostKey != ourKey) return;
            compared = true;

            // A match needs equal hash and equal count; the names themselves are only walked when
            // reporting a mismatch.
            if (hostHash == ourHash && hostRooms.Count == ourRooms.Count)
            {
                if (Mismatch) Toast.Show("Floor now matches the host's.", 4f);
                Mismatch = false;
                Plugin.Log.LogInfo("Floor matches the host's (" + ourHash.ToString("X8") + ").");
                return;
            }

            Mismatch = true;
            var sb = new StringBuilder();
            sb.Append("Floor does NOT match the host's: ours " + ourRooms.Count + " rooms " + ourHash.ToString("X8") + ", host " + hostRooms.Count + " rooms " + hostHash.ToString("X8") + ". First differences:");
            int shown = 0;
            // Walks to the longer list's end, writing "-" for a missing side, and stops after
            // eight differing indices.
            for (int i = 0; i < Mathf.Max(ourRooms.Count, hostRooms.Count) && shown < 8; i++)
            {
                string ours = i < ourRooms.Count ? ourRooms[i] : "-";
                string host = i < hostRooms.Count ? hostRooms[i] : "-";
                if (ours == host) continue;
                sb.Append("\n  room " + i + ": ours " + ours + " | host " + host);
                shown++;
            }
            Plugin.Log.LogWarning(sb.ToString());

            if (retriesForKey != ourKey)
            {
                retriesForKey = ourKey;
                retries = 0;
            }
            // ReloadHostFloor is only called while retries remain; on true, Mismatch stays set so
            // a later match shows the "now matches" toast.
            if (retries < MaxRetries && LevelSync.ReloadHostFloor())
            {
                retries++;
                Toast.Show("This floor didn't match the host's. Reloading it (try " + retries + " of " + MaxRetries + ")...", 6f);
                printed = null;
                return;
            }
            Toast.Show("This floor still doesn't match the host's. Enemies and items may be out of sync. Please send your LogOutput.log.", 15f);
        }
    }
}
