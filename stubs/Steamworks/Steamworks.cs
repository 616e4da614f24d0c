// Stand-in for Steamworks.NET, the Steam client's API: ids, callbacks, lobbies, friends, rich
// presence and P2P packets, working between processes on this machine (see SteamAPI below).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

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
    public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }
    public struct LobbyChatUpdate_t { public ulong m_ulSteamIDLobby; public ulong m_ulSteamIDUserChanged; public uint m_rgfChatMemberStateChange; }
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
        public static CallResult<T> Create(APIDispatchDelegate handler) { var r = new CallResult<T>(handler); CallResults.All.Add(r); return r; }
        /// <summary>
        /// The func argument is ignored in this stub, so a handler passed here never replaces the
        /// one given to Create, unlike Steamworks.NET, where a non-null func becomes the handler
        /// for the call.
        /// </summary>
        public void Set(SteamAPICall_t call, APIDispatchDelegate func = null) { this.call = call; }
        internal void Raise(T value, bool failed) => handler(value, failed);
    }

    /// <summary>
    /// The Steam client, played between processes on this machine: a user is GUNGEON_STEAM_USER
    /// ("id:name"); users, lobbies, presence and invites are files in the folder GUNGEON_STEAM_DIR;
    /// P2P packets travel over loopback UDP. With neither variable set, Steam is not running.
    /// </summary>
    public static class SteamAPI
    {
        internal static CSteamID Me;
        internal static string Name = "";
        internal static string Dir;
        private static bool started, tried;
        internal static UdpClient Udp;
        internal static int Port;
        internal static readonly List<Action> Pending = new List<Action>();
        private static ulong nextCall = 1;

        public static bool Init()
        {
            if (tried) return started;
            tried = true;
            string user = Environment.GetEnvironmentVariable("GUNGEON_STEAM_USER"), dir = Environment.GetEnvironmentVariable("GUNGEON_STEAM_DIR");
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(dir) || !user.Contains(":")) return false;
            Me = new CSteamID(ulong.Parse(user.Substring(0, user.IndexOf(':'))));
            Name = user.Substring(user.IndexOf(':') + 1);
            Dir = dir;
            Directory.CreateDirectory(Path.Combine(Dir, "users"));
            Directory.CreateDirectory(Path.Combine(Dir, "lobbies"));
            Directory.CreateDirectory(Path.Combine(Dir, "invites"));
            Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Port = ((IPEndPoint)Udp.Client.LocalEndPoint).Port;
            Store.WriteUser(Me, new Dictionary<string, string> { ["name"] = Name, ["port"] = Port.ToString(), ["lobby"] = "0" });
            started = true;
            return true;
        }

        internal static SteamAPICall_t Later(Action raise) { Pending.Add(raise); return new SteamAPICall_t(nextCall++); }

        /// <summary>Delivers what happened since the last call: answers to calls, lobby changes, invites, P2P requests.</summary>
        public static void RunCallbacks()
        {
            if (!started) return;
            var now = Pending.ToArray();
            Pending.Clear();
            foreach (Action a in now) a();
            SteamMatchmaking.Poll();
            SteamFriends.PollInvites();
            SteamNetworking.Receive();
        }
    }

    /// <summary>Key = value files under the shared folder, read and written whole.</summary>
    internal static class Store
    {
        private static string UserFile(CSteamID id) => Path.Combine(SteamAPI.Dir, "users", id.m_SteamID + ".txt");
        internal static string LobbyFile(CSteamID id) => Path.Combine(SteamAPI.Dir, "lobbies", id.m_SteamID + ".txt");

        internal static Dictionary<string, string> Read(string path)
        {
            var d = new Dictionary<string, string>();
            for (int tries = 0; tries < 20; tries++)
            {
                try
                {
                    if (!File.Exists(path)) return d;
                    foreach (string line in File.ReadAllLines(path))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                    return d;
                }
                catch (IOException) { Thread.Sleep(5); }
            }
            return d;
        }

        internal static void Write(string path, Dictionary<string, string> d)
        {
            string tmp = path + "." + SteamAPI.Me.m_SteamID + ".tmp";
            File.WriteAllLines(tmp, d.Select(p => p.Key + "=" + p.Value));
            File.Move(tmp, path, true);
        }

        internal static Dictionary<string, string> ReadUser(CSteamID id) => Read(UserFile(id));
        internal static void WriteUser(CSteamID id, Dictionary<string, string> d) => Write(UserFile(id), d);
        internal static void UpdateMe(string key, string value) { var d = ReadUser(SteamAPI.Me); d[key] = value; WriteUser(SteamAPI.Me, d); }

        internal static List<CSteamID> Users() => Directory.GetFiles(Path.Combine(SteamAPI.Dir, "users"), "*.txt")
            .Select(f => new CSteamID(ulong.Parse(Path.GetFileNameWithoutExtension(f)))).OrderBy(i => i.m_SteamID).ToList();

        internal static List<CSteamID> Members(Dictionary<string, string> lobby)
            => lobby.TryGetValue("members", out string m) && m.Length > 0 ? m.Split(',').Select(x => new CSteamID(ulong.Parse(x))).ToList() : new List<CSteamID>();

        /// <summary>Changes a lobby file under a lock file, so two processes don't overwrite each other.</summary>
        internal static void ChangeLobby(CSteamID lobby, Action<Dictionary<string, string>> change)
        {
            string path = LobbyFile(lobby), lockPath = path + ".lock";
            for (int tries = 0; tries < 200; tries++)
            {
                try
                {
                    using (new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    {
                        var d = Read(path);
                        change(d);
                        Write(path, d);
                        return;
                    }
                }
                catch (IOException) { Thread.Sleep(5); }
            }
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => SteamAPI.Me;
    }

    public static class SteamFriends
    {
        private static List<CSteamID> Friends() => SteamAPI.Dir == null ? new List<CSteamID>() : Store.Users().Where(u => u != SteamAPI.Me).ToList();
        public static string GetPersonaName() => SteamAPI.Name;
        public static string GetFriendPersonaName(CSteamID id) => SteamAPI.Dir == null ? "" : Store.ReadUser(id).TryGetValue("name", out string n) ? n : "";
        /// <summary>
        /// The flags are ignored in this stub: every other user file in the folder counts as a
        /// friend, unlike Steam, which counts only the friends matching the flags; GetFriendByIndex
        /// ignores them the same way.
        /// </summary>
        public static int GetFriendCount(EFriendFlags flags) => Friends().Count;
        public static CSteamID GetFriendByIndex(int i, EFriendFlags flags) { var f = Friends(); return i >= 0 && i < f.Count ? f[i] : CSteamID.Nil; }
        /// <summary>Every user of the folder is playing this game; the lobby is the one they are in.</summary>
        public static bool GetFriendGamePlayed(CSteamID id, out FriendGameInfo_t info)
        {
            info = default;
            var u = SteamAPI.Dir == null ? null : Store.ReadUser(id);
            if (u == null || u.Count == 0) return false;
            // Any user with a file is reported as playing the same fixed game, unlike Steam, which
            // reports the game each friend actually has open, or false when they are not in a
            // game.
            info.m_gameID = new CGameID(311690);
            info.m_steamIDLobby = new CSteamID(u.TryGetValue("lobby", out string l) ? ulong.Parse(l) : 0);
            return true;
        }
        public static string GetFriendRichPresence(CSteamID id, string key) => SteamAPI.Dir == null ? "" : Store.ReadUser(id).TryGetValue("rp." + key, out string v) ? v : "";
        public static bool SetRichPresence(string key, string value) { if (SteamAPI.Dir == null) return false; Store.UpdateMe("rp." + key, value); return true; }

        /// <summary>The overlay's invite: here every friend gets the join request.</summary>
        public static void ActivateGameOverlayInviteDialog(CSteamID lobby)
        {
            foreach (CSteamID f in Friends())
                File.WriteAllText(Path.Combine(SteamAPI.Dir, "invites", f.m_SteamID + "." + Guid.NewGuid().ToString("N") + ".txt"), lobby.m_SteamID + "," + SteamAPI.Me.m_SteamID);
        }

        internal static void PollInvites()
        {
            foreach (string f in Directory.GetFiles(Path.Combine(SteamAPI.Dir, "invites"), SteamAPI.Me.m_SteamID + ".*.txt"))
            {
                string[] parts;
                try { parts = File.ReadAllText(f).Split(','); File.Delete(f); } catch (IOException) { continue; }
                Callback<GameLobbyJoinRequested_t>.Raise(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(ulong.Parse(parts[0])), m_steamIDFriend = new CSteamID(ulong.Parse(parts[1])) });
            }
        }
    }

    public static class SteamMatchmaking
    {
        private static readonly Dictionary<ulong, List<CSteamID>> known = new Dictionary<ulong, List<CSteamID>>();

        public static SteamAPICall_t CreateLobby(ELobbyType type, int maxMembers)
        {
            var lobby = new CSteamID(((ulong)1 << 60) | (ulong)(DateTime.UtcNow.Ticks & 0xFFFFFFFFFFF));
            Store.ChangeLobby(lobby, d => { d["owner"] = SteamAPI.Me.m_SteamID.ToString(); d["max"] = maxMembers.ToString(); d["type"] = type.ToString(); d["members"] = SteamAPI.Me.m_SteamID.ToString(); });
            known[lobby.m_SteamID] = new List<CSteamID> { SteamAPI.Me };
            Store.UpdateMe("lobby", lobby.m_SteamID.ToString());
            SteamAPICall_t call = default;
            call = SteamAPI.Later(() =>
            {
                CallResults.Raise(call, new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = lobby.m_SteamID });
                Callback<LobbyEnter_t>.Raise(new LobbyEnter_t { m_ulSteamIDLobby = lobby.m_SteamID, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess });
            });
            return call;
        }

        public static SteamAPICall_t JoinLobby(CSteamID lobby)
        {
            bool exists = File.Exists(Store.LobbyFile(lobby));
            bool full = false;
            if (exists)
                Store.ChangeLobby(lobby, d =>
                {
                    var m = Store.Members(d);
                    if (m.Count >= int.Parse(d.TryGetValue("max", out string x) ? x : "4")) { full = true; return; }
                    if (!m.Contains(SteamAPI.Me)) m.Add(SteamAPI.Me);
                    d["members"] = string.Join(",", m.Select(i => i.m_SteamID));
                });
            var response = !exists ? EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist : full ? EChatRoomEnterResponse.k_EChatRoomEnterResponseFull : EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                known[lobby.m_SteamID] = Store.Members(Store.Read(Store.LobbyFile(lobby)));
                Store.UpdateMe("lobby", lobby.m_SteamID.ToString());
            }
            // Only the LobbyEnter_t callback is raised. No CallResult<LobbyEnter_t> set on the
            // returned handle ever fires in this stub, unlike Steam, which also delivers the enter
            // as that call's result.
            return SteamAPI.Later(() => Callback<LobbyEnter_t>.Raise(new LobbyEnter_t { m_ulSteamIDLobby = lobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response }));
        }

        public static void LeaveLobby(CSteamID lobby)
        {
            if (SteamAPI.Dir == null) return;
            known.Remove(lobby.m_SteamID);
            Store.UpdateMe("lobby", "0");
            Store.ChangeLobby(lobby, d => d["members"] = string.Join(",", Store.Members(d).Where(i => i != SteamAPI.Me).Select(i => i.m_SteamID)));
        }

        /// <summary>
        /// Reads any lobby's file whether or not this user is in the lobby, unlike Steam, where
        /// only a member of the lobby can list the other members.
        /// </summary>
        public static int GetNumLobbyMembers(CSteamID lobby) => Store.Members(Store.Read(Store.LobbyFile(lobby))).Count;
        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int i) { var m = Store.Members(Store.Read(Store.LobbyFile(lobby))); return i >= 0 && i < m.Count ? m[i] : CSteamID.Nil; }
        public static CSteamID GetLobbyOwner(CSteamID lobby) => Store.Read(Store.LobbyFile(lobby)).TryGetValue("owner", out string o) ? new CSteamID(ulong.Parse(o)) : CSteamID.Nil;
        public static bool SetLobbyData(CSteamID lobby, string key, string value) { if (GetLobbyOwner(lobby) != SteamAPI.Me) return false; Store.ChangeLobby(lobby, d => d["data." + key] = value); return true; }
        public static string GetLobbyData(CSteamID lobby, string key) => Store.Read(Store.LobbyFile(lobby)).TryGetValue("data." + key, out string v) ? v : "";

        /// <summary>Members who came or went since the last look, as LobbyChatUpdate_t.</summary>
        internal static void Poll()
        {
            foreach (var entry in known.ToList())
            {
                var lobby = new CSteamID(entry.Key);
                var now = Store.Members(Store.Read(Store.LobbyFile(lobby)));
                foreach (CSteamID joined in now.Except(entry.Value))
                    Callback<LobbyChatUpdate_t>.Raise(new LobbyChatUpdate_t { m_ulSteamIDLobby = entry.Key, m_ulSteamIDUserChanged = joined.m_SteamID, m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered });
                foreach (CSteamID left in entry.Value.Except(now))
                    Callback<LobbyChatUpdate_t>.Raise(new LobbyChatUpdate_t { m_ulSteamIDLobby = entry.Key, m_ulSteamIDUserChanged = left.m_SteamID, m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeLeft });
                if (known.ContainsKey(entry.Key)) known[entry.Key] = now;
            }
        }
    }

    internal static class CallResults
    {
        internal static readonly List<object> All = new List<object>();
        internal static void Raise<T>(SteamAPICall_t call, T value)
        {
            foreach (var r in All.OfType<CallResult<T>>().ToList())
                if (r.call.m_SteamAPICall == call.m_SteamAPICall) r.Raise(value, false);
        }
    }

    /// <summary>Packets between users over loopback UDP: the sender's id, then the data.</summary>
    public static class SteamNetworking
    {
        private static readonly Queue<(CSteamID from, byte[] data)> inbox = new Queue<(CSteamID, byte[])>();
        private static readonly HashSet<CSteamID> accepted = new HashSet<CSteamID>();
        private static readonly Dictionary<CSteamID, List<byte[]>> waiting = new Dictionary<CSteamID, List<byte[]>>();

        public static bool AllowP2PPacketRelay(bool allow) => true;

        internal static void Receive()
        {
            while (SteamAPI.Udp.Available > 0)
            {
                var ep = new IPEndPoint(IPAddress.Any, 0);
                byte[] raw = SteamAPI.Udp.Receive(ref ep);
                if (raw.Length < 8) continue;
                var from = new CSteamID(BitConverter.ToUInt64(raw, 0));
                byte[] data = raw.Skip(8).ToArray();
                if (accepted.Contains(from)) { inbox.Enqueue((from, data)); continue; }
                if (!waiting.TryGetValue(from, out var list)) { waiting[from] = list = new List<byte[]>(); Callback<P2PSessionRequest_t>.Raise(new P2PSessionRequest_t { m_steamIDRemote = from }); }
                if (waiting.ContainsKey(from)) list.Add(data);
            }
        }

        /// <summary>
        /// The channel is ignored here and in ReadP2PPacket, so packets sent on any channel share
        /// one queue, unlike Steam, which keeps each channel apart.
        /// </summary>
        public static bool IsP2PPacketAvailable(out uint size, int channel)
        {
            size = 0;
            if (SteamAPI.Udp == null) return false;
            Receive();
            if (inbox.Count == 0) return false;
            size = (uint)inbox.Peek().data.Length;
            return true;
        }

        public static bool ReadP2PPacket(byte[] dest, uint size, out uint read, out CSteamID from, int channel)
        {
            read = 0; from = CSteamID.Nil;
            if (inbox.Count == 0) return false;
            var (who, data) = inbox.Dequeue();
            int n = Math.Min(data.Length, (int)size);
            Buffer.BlockCopy(data, 0, dest, 0, n);
            read = (uint)n; from = who;
            return true;
        }

        /// <summary>
        /// The send type and channel are ignored in this stub. Every packet goes as one loopback
        /// UDP datagram, with no resend and no ordering, unlike Steam, where the reliable types are
        /// delivered in order.
        /// </summary>
        public static bool SendP2PPacket(CSteamID to, byte[] data, uint size, EP2PSend type, int channel)
        {
            if (SteamAPI.Udp == null) return false;
            Accept(to);
            if (!Store.ReadUser(to).TryGetValue("port", out string port))
            {
                SteamAPI.Later(() => Callback<P2PSessionConnectFail_t>.Raise(new P2PSessionConnectFail_t { m_steamIDRemote = to, m_eP2PSessionError = (byte)EP2PSessionError.k_EP2PSessionErrorTimeout }));
                return false;
            }
            var raw = new byte[8 + size];
            BitConverter.GetBytes(SteamAPI.Me.m_SteamID).CopyTo(raw, 0);
            Buffer.BlockCopy(data, 0, raw, 8, (int)size);
            SteamAPI.Udp.Send(raw, raw.Length, new IPEndPoint(IPAddress.Loopback, int.Parse(port)));
            return true;
        }

        private static void Accept(CSteamID user)
        {
            if (!accepted.Add(user)) return;
            if (waiting.TryGetValue(user, out var held)) { foreach (byte[] d in held) inbox.Enqueue((user, d)); waiting.Remove(user); }
        }
        public static bool AcceptP2PSessionWithUser(CSteamID user) { Accept(user); return true; }
        public static bool CloseP2PSessionWithUser(CSteamID user) { accepted.Remove(user); waiting.Remove(user); return true; }
    }
}
