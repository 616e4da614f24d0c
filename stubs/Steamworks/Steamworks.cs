// Stand-in for Steamworks.NET, the Steam client's API: ids, callbacks, lobbies, friends and P2P
// packets. With no Steam client running, Initialized stays false and the calls answer "nothing".
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public static readonly CSteamID Nil = new CSteamID(0);
        public bool Equals(CSteamID o) => m_SteamID == o.m_SteamID;
        public override bool Equals(object o) => o is CSteamID c && Equals(c);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => !(a == b);
        public override string ToString() => m_SteamID.ToString();
    }
    public struct AppId_t { public uint m_AppId; public AppId_t(uint id) { m_AppId = id; } }
    public struct CGameID
    {
        public ulong m_GameID;
        public CGameID(uint appId) { m_GameID = appId; }
        public AppId_t AppID() => new AppId_t((uint)(m_GameID & 0xFFFFFF));
    }
    public struct SteamAPICall_t { public ulong m_SteamAPICall; public SteamAPICall_t(ulong v) { m_SteamAPICall = v; } }
    public struct FriendGameInfo_t { public CGameID m_gameID; public CSteamID m_steamIDLobby; }

    public enum EResult { k_EResultOK = 1, k_EResultFail = 2, k_EResultNoConnection = 3 }
    public enum EP2PSend { k_EP2PSendUnreliable = 0, k_EP2PSendUnreliableNoDelay = 1, k_EP2PSendReliable = 2, k_EP2PSendReliableWithBuffering = 3 }
    public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2 }
    public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2, k_EChatRoomEnterResponseFull = 4, k_EChatRoomEnterResponseError = 5 }
    [Flags] public enum EChatMemberStateChange { k_EChatMemberStateChangeEntered = 1, k_EChatMemberStateChangeLeft = 2, k_EChatMemberStateChangeDisconnected = 4 }
    [Flags] public enum EFriendFlags { k_EFriendFlagNone = 0, k_EFriendFlagImmediate = 4, k_EFriendFlagAll = 0xFFFF }
    public enum EP2PSessionError { k_EP2PSessionErrorNone = 0, k_EP2PSessionErrorTimeout = 4 }

    public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }
    public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_rgfChatPermissions; public bool m_bLocked; public uint m_EChatRoomEnterResponse; }
    public struct LobbyChatUpdate_t { public ulong m_ulSteamIDLobby; public ulong m_ulSteamIDUserChanged; public ulong m_ulSteamIDMakingChange; public uint m_rgfChatMemberStateChange; }
    public struct GameLobbyJoinRequested_t { public CSteamID m_steamIDLobby; public CSteamID m_steamIDFriend; }
    public struct P2PSessionRequest_t { public CSteamID m_steamIDRemote; }
    public struct P2PSessionConnectFail_t { public CSteamID m_steamIDRemote; public byte m_eP2PSessionError; }

    /// <summary>A handler for one kind of Steam event, raised from SteamAPI.RunCallbacks.</summary>
    public class Callback<T>
    {
        public delegate void DispatchDelegate(T param);
        internal static readonly List<Callback<T>> all = new List<Callback<T>>();
        private readonly DispatchDelegate handler;
        private Callback(DispatchDelegate handler) { this.handler = handler; }
        public static Callback<T> Create(DispatchDelegate handler) { var c = new Callback<T>(handler); all.Add(c); return c; }
        public void Unregister() => all.Remove(this);
        internal static void Raise(T value) { foreach (var c in all.ToArray()) c.handler(value); }
    }

    /// <summary>A handler for the answer to one call.</summary>
    public class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);
        private readonly APIDispatchDelegate handler;
        internal SteamAPICall_t call;
        private CallResult(APIDispatchDelegate handler) { this.handler = handler; }
        public static CallResult<T> Create(APIDispatchDelegate handler) => new CallResult<T>(handler);
        public void Set(SteamAPICall_t call, APIDispatchDelegate func = null) { this.call = call; }
        internal void Raise(T value, bool failed) => handler(value, failed);
    }

    public static class SteamAPI
    {
        public static bool Init() => false;
        public static void RunCallbacks() { }
        public static void Shutdown() { }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => CSteamID.Nil;
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => "";
        public static string GetFriendPersonaName(CSteamID id) => "";
        public static int GetFriendCount(EFriendFlags flags) => 0;
        public static CSteamID GetFriendByIndex(int i, EFriendFlags flags) => CSteamID.Nil;
        public static bool GetFriendGamePlayed(CSteamID id, out FriendGameInfo_t info) { info = default; return false; }
        public static string GetFriendRichPresence(CSteamID id, string key) => "";
        public static bool SetRichPresence(string key, string value) => false;
        public static void ActivateGameOverlayInviteDialog(CSteamID lobby) { }
    }

    public static class SteamMatchmaking
    {
        public static SteamAPICall_t CreateLobby(ELobbyType type, int maxMembers) => default;
        public static SteamAPICall_t JoinLobby(CSteamID lobby) => default;
        public static void LeaveLobby(CSteamID lobby) { }
        public static int GetNumLobbyMembers(CSteamID lobby) => 0;
        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int i) => CSteamID.Nil;
        public static CSteamID GetLobbyOwner(CSteamID lobby) => CSteamID.Nil;
        public static bool SetLobbyData(CSteamID lobby, string key, string value) => false;
        public static string GetLobbyData(CSteamID lobby, string key) => "";
    }

    public static class SteamNetworking
    {
        public static bool AllowP2PPacketRelay(bool allow) => true;
        public static bool IsP2PPacketAvailable(out uint size, int channel) { size = 0; return false; }
        public static bool ReadP2PPacket(byte[] dest, uint size, out uint read, out CSteamID from, int channel) { read = 0; from = CSteamID.Nil; return false; }
        public static bool SendP2PPacket(CSteamID to, byte[] data, uint size, EP2PSend type, int channel) => false;
        public static bool AcceptP2PSessionWithUser(CSteamID user) => false;
        public static bool CloseP2PSessionWithUser(CSteamID user) => true;
    }
}
