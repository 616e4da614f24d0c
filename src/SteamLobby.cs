/*
 * Wraps Steam matchmaking so the game sits in at most one lobby at a time. Init must run first: it
 * creates the call result that Host binds its create request to, and the callbacks through which
 * Steam reports invites, lobby entry and member changes. LobbyId and IsHost are set only in
 * OnLobbyEnter, after a successful entry passes the protocol check, and are cleared by Leave.
 * InLobby is derived from LobbyId. Creating a lobby only writes its data; the creator is admitted
 * through the same enter callback, which then raises OnEntered.
 */
using System;
using Steamworks;

namespace GungeonOnline
{
    // The Steam lobby used for matchmaking: hosting, joining through invites,
    // a protocol check against the host, and member join/leave notifications.
    public class SteamLobby
    {
        public CSteamID LobbyId = CSteamID.Nil;
        /// <summary>
        /// This becomes true only once OnLobbyEnter accepts an entry, so between Host or Join and
        /// that callback, Host and Join still see it as false.
        /// </summary>
        public bool InLobby => LobbyId != CSteamID.Nil;
        public bool IsHost;

        public Action OnEntered;
        public Action<CSteamID> OnMemberJoined;
        public Action<CSteamID> OnMemberLeft;

        private Callback<GameLobbyJoinRequested_t> joinRequested;
        private Callback<LobbyEnter_t> lobbyEnter;
        private Callback<LobbyChatUpdate_t> chatUpdate;
        private CallResult<LobbyCreated_t> lobbyCreated;

        public void Init()
        {
            joinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnJoinRequested);
            lobbyEnter = Callback<LobbyEnter_t>.Create(OnLobbyEnter);
            chatUpdate = Callback<LobbyChatUpdate_t>.Create(OnChatUpdate);
            lobbyCreated = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
        }

        public void Host()
        {
            if (InLobby)
            {
                return;
            }
            Plugin.Log.LogInfo("Creating lobby...");
            // Friends-only, for up to four players.
            SteamAPICall_t call = SteamMatchmaking.CreateLobby(
                ELobbyType.k_ELobbyTypeFriendsOnly, Protocol.MaxPlayers);
            // Set ties the pending API call to the handler; lobbyCreated exists only after Init.
            lobbyCreated.Set(call, OnLobbyCreated);
        }

        public void Join(CSteamID lobby)
        {
            if (InLobby)
            {
                // Leaving first keeps membership to one lobby; LobbyId stays Nil until
                // OnLobbyEnter reports the new lobby.
                Leave();
            }
            Plugin.Log.LogInfo("Joining lobby " + lobby.m_SteamID + "...");
            SteamMatchmaking.JoinLobby(lobby);
        }

        public void Leave()
        {
            if (!InLobby)
            {
                return;
            }
            SteamMatchmaking.LeaveLobby(LobbyId);
            // Cleared locally at once rather than on a Steam reply, so InLobby turns false
            // immediately.
            LobbyId = CSteamID.Nil;
            IsHost = false;
            Plugin.Log.LogInfo("Left lobby.");
        }

        public void OpenInviteOverlay()
        {
            if (InLobby)
            {
                SteamFriends.ActivateGameOverlayInviteDialog(LobbyId);
            }
        }

        public bool IsMember(CSteamID user)
        {
            if (!InLobby)
            {
                return false;
            }
            // Linear scan of the current members; with three members, indices 0 to 2 are checked.
            int members = SteamMatchmaking.GetNumLobbyMembers(LobbyId);
            for (int i = 0; i < members; i++)
            {
                CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(LobbyId, i);
                if (member == user)
                {
                    return true;
                }
            }
            return false;
        }

        public CSteamID Owner()
        {
            return SteamMatchmaking.GetLobbyOwner(LobbyId);
        }

        private void OnLobbyCreated(LobbyCreated_t result, bool ioFailure)
        {
            if (ioFailure || result.m_eResult != EResult.k_EResultOK)
            {
                Plugin.Log.LogError("Could not create lobby: " + result.m_eResult);
                return;
            }
            CSteamID id = new CSteamID(result.m_ulSteamIDLobby);
            // The protocol value written here is what a joining client compares in OnLobbyEnter.
            SteamMatchmaking.SetLobbyData(id, "mod", Plugin.Guid);
            SteamMatchmaking.SetLobbyData(id, "protocol", Protocol.Version.ToString());
            Plugin.Log.LogInfo("Lobby created: " + id.m_SteamID);
        }

        private void OnJoinRequested(GameLobbyJoinRequested_t request)
        {
            // An invite accepted in the overlay goes through Join, so any current lobby is left
            // first.
            Join(request.m_steamIDLobby);
        }

        private void OnLobbyEnter(LobbyEnter_t entered)
        {
            // Steam delivers the response as a uint, hence the cast of the enum for comparison.
            if (entered.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                Plugin.Log.LogError("Could not join lobby, response " + entered.m_EChatRoomEnterResponse);
                return;
            }
            CSteamID id = new CSteamID(entered.m_ulSteamIDLobby);

            // A client checks it runs the host's protocol before staying; packets
            // of another version could only be misread.
            string protocol = SteamMatchmaking.GetLobbyData(id, "protocol");
            // The host skips the protocol check because it wrote that value itself; if the host
            // wrote "5" and ours is 4, the strings differ and the client leaves.
            bool hosting = SteamMatchmaking.GetLobbyOwner(id) == SteamUser.GetSteamID();
            if (!hosting && protocol != Protocol.Version.ToString())
            {
                Plugin.Log.LogError("Host runs a different "
                    + Plugin.Name + " version (protocol " + protocol
                    + ", ours " + Protocol.Version + "). Leaving.");
                // LobbyId was never set for this lobby, so only Steam needs telling.
                SteamMatchmaking.LeaveLobby(id);
                return;
            }

            LobbyId = id;
            IsHost = hosting;
            Plugin.Log.LogInfo((IsHost ? "Hosting" : "Joined") + " lobby " + id.m_SteamID);
            OnEntered?.Invoke();
        }

        private void OnChatUpdate(LobbyChatUpdate_t update)
        {
            // Updates for other lobbies are ignored; outside a lobby LobbyId is Nil, so real
            // updates do not match.
            if (update.m_ulSteamIDLobby != LobbyId.m_SteamID)
            {
                return;
            }
            CSteamID user = new CSteamID(update.m_ulSteamIDUserChanged);
            // The field is a bit mask, and only the Entered bit counts as a join, so every other
            // change reports as leaving.
            bool joined = (update.m_rgfChatMemberStateChange
                & (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered) != 0;
            if (joined)
            {
                OnMemberJoined?.Invoke(user);
            }
            else
            {
                OnMemberLeft?.Invoke(user);
            }
        }
    }
}
