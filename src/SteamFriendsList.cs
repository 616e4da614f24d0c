using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace GungeonOnline
{
    // The Steam friends who are playing the game: each friend's client
    // reports its mod version as a rich-presence value and, while hosting,
    // the lobby they are in.
    public static class SteamFriendsList
    {
        /// <summary>
        /// Friends count as playing only when their played-game app id equals this.
        /// </summary>
        public const uint GungeonAppId = 311690;
        private const string ModKey = "gungeononline";

        public class Friend
        {
            public CSteamID Id;
            public string Name;
            public string ModVersion = "";                 // empty: no version reported
            /// <summary>
            /// Hosting needs both a non-Nil lobby and a nonzero id.
            /// </summary>
            public CSteamID Lobby = CSteamID.Nil;          // nil (or not in a lobby): not hosting
            public bool Hosting
            {
                get { return Lobby != CSteamID.Nil && Lobby.m_SteamID != 0; }
            }
        }

        public static readonly List<Friend> Playing = new List<Friend>();

        private const float RefreshEvery = 3f;
        private static float nextRefreshAt;
        /// <summary>
        /// False until something has been written, so the first call always writes.
        /// </summary>
        private static bool presenceWritten; // only write what changes
        private static bool lastOnline;
        private static ulong lastLobby;

        public static void Refresh(bool force)
        {
            if (!SteamManager.Initialized) { Playing.Clear(); return; }
            if (!force && Time.realtimeSinceStartup < nextRefreshAt) return;
            nextRefreshAt = Time.realtimeSinceStartup + RefreshEvery;

            Playing.Clear();
            int n = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
            for (int i = 0; i < n; i++)
            {
                CSteamID id = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);   // regular friends
                FriendGameInfo_t info;
                if (!SteamFriends.GetFriendGamePlayed(id, out info)) continue;
                if (info.m_gameID.AppID().m_AppId != GungeonAppId) continue;
                Friend f = new Friend();
                f.Id = id;
                f.Name = SteamFriends.GetFriendPersonaName(id);
                // A missing key is stored as empty text, which sorts as not running the mod.
                f.ModVersion = SteamFriends.GetFriendRichPresence(id, ModKey) ?? "";
                f.Lobby = info.m_steamIDLobby;   // CSteamID.Nil when not in a lobby
                Playing.Add(f);
            }
            // Hosts first, then friends running the mod, then the rest,
            // alphabetical inside each group.
            Playing.Sort((a, b) =>
            {
                // Rank 0 hosting, 1 reports a version, 2 neither; e.g. a host with no version
                // still ranks 0.
                int rank = a.Hosting ? 0 : a.ModVersion.Length > 0 ? 1 : 2;
                int other = b.Hosting ? 0 : b.ModVersion.Length > 0 ? 1 : 2;
                return rank == other ? string.Compare(a.Name, b.Name) : rank.CompareTo(other);
            });
        }

        // Our own rich presence: the mod version while connected, and the
        // "+connect_lobby" value of the lobby we're in, so friends can join
        // through Steam.
        public static void UpdateOwnPresence(NetSession session)
        {
            if (!SteamManager.Initialized) return;
            bool online = session.Link != null;
            CSteamID lobby = session.Steam != null && session.Steam.Lobby.InLobby ? session.Steam.Lobby.LobbyId : CSteamID.Nil;
            // Steam is only written when the connected state or the lobby changes.
            if (presenceWritten && online == lastOnline && lobby.m_SteamID == lastLobby) return;
            presenceWritten = true;
            lastOnline = online;
            lastLobby = lobby.m_SteamID;
            // An empty value clears the key, so friends see no version while we're offline.
            SteamFriends.SetRichPresence(ModKey, online ? Plugin.ModVersion : "");
            SteamFriends.SetRichPresence("connect",
                lobby != CSteamID.Nil ? "+connect_lobby " + lobby.m_SteamID : "");   // cleared when not in a lobby
        }
    }
}
