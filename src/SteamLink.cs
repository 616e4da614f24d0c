/*
 * Carries game packets over Steam P2P between lobby members, mapping each remote Steam ID to a
 * player slot. Poll drains the channel and raises each packet with its sender's slot; on a host,
 * an unknown sender who is a lobby member takes the first free slot from 1 upward. On a guest,
 * entering the lobby resets all slots, puts the lobby owner in slot 0 and raises ready. A known
 * peer leaving the lobby or failing its session raises a loss for its slot, and Close drops every
 * peer before leaving the lobby.
 */
using Steamworks;

namespace GungeonOnline
{
    // Transport over Steam's P2P sockets: create a lobby, friends join it,
    // then messages flow connection to connection through Steam's relay.
    public class SteamLink : Transport
    {
        public readonly SteamLobby Lobby;
        private Callback<P2PSessionRequest_t> sessionRequest;
        private Callback<P2PSessionConnectFail_t> connectFail;

        /// <summary>
        /// Indexed by player slot; CSteamID.Nil marks a free slot.
        /// </summary>
        private readonly CSteamID[] peers = new CSteamID[Protocol.MaxPlayers];
        /// <summary>
        /// Reused for every read and grown to the largest packet seen, never shrunk.
        /// </summary>
        private byte[] buffer = new byte[4096];

        public SteamLink(SteamLobby lobby)
        {
            Lobby = lobby;
            sessionRequest = Callback<P2PSessionRequest_t>.Create(OnSessionRequest);
            connectFail = Callback<P2PSessionConnectFail_t>.Create(OnSessionConnectFail);
            SteamNetworking.AllowP2PPacketRelay(true);

            lobby.OnEntered += OnEnteredLobby;
            lobby.OnMemberLeft += OnMemberLeft;
        }

        public override string Kind { get { return "Steam"; } }
        public override bool IsHost { get { return Lobby.IsHost; } }
        public override string Info { get { return Lobby.InLobby ? "Steam lobby " + Lobby.LobbyId.m_SteamID : "Not in a lobby"; } }

        public override void Poll()
        {
            uint size;
            while (SteamNetworking.IsP2PPacketAvailable(out size, Protocol.Channel))
            {
                // A 6000-byte packet replaces the 4096-byte buffer with a 6000-byte one, so the
                // read below always fits.
                if (size > buffer.Length) buffer = new byte[size];

                uint read;
                CSteamID from;
                // A failed read stops draining; packets still queued wait for the next Poll.
                if (!SteamNetworking.ReadP2PPacket(buffer, size, out read, out from, Protocol.Channel)) break;

                int slot = SlotOf(from);
                if (slot < 0)
                {
                    // Unknown sender, usually a guest wanting to join: the host
                    // only accepts Steam friends that are inside its lobby.
                    if (!Lobby.IsHost || !Lobby.IsMember(from)) continue;
                    slot = FreeSlot();
                    if (slot < 0) { Plugin.Log.LogWarning("Game is full: ignoring " + SteamFriends.GetFriendPersonaName(from)); continue; }
                    // Recording the sender before raising the packet makes its later packets
                    // resolve to the same slot. When the game is full, nothing is recorded, so
                    // each packet from that sender is dropped again.
                    peers[slot] = from;
                }
                RaisePacket(slot, buffer, 0, (int)read);
            }
        }

        private int SlotOf(CSteamID user)
        {
            // The Nil test stops a Nil sender from matching an empty slot.
            for (int i = 0; i < peers.Length; i++) if (peers[i] == user && user != CSteamID.Nil) return i;
            return -1;
        }

        private int FreeSlot()
        {
            // Starting at 1 means slot 0 is never handed to a joining guest.
            for (int i = 1; i < peers.Length; i++) if (peers[i] == CSteamID.Nil) return i;
            return -1;
        }

        public override void Send(int slot, byte[] data, bool reliable)
        {
            EP2PSend type = reliable ? EP2PSend.k_EP2PSendReliable : EP2PSend.k_EP2PSendUnreliable;
            for (int i = 0; i < peers.Length; i++)
            {
                if (peers[i] == CSteamID.Nil) continue;
                // Everyone sends to every connected peer; otherwise only to the named slot.
                if (slot != Everyone && slot != i) continue;
                SteamNetworking.SendP2PPacket(peers[i], data, (uint)data.Length, type, Protocol.Channel);
            }
        }

        public override void DropPeer(int slot)
        {
            if (slot < 0 || slot >= peers.Length) return;
            // An out-of-range slot is ignored; an empty one is just reset without closing a
            // session.
            if (peers[slot] != CSteamID.Nil) SteamNetworking.CloseP2PSessionWithUser(peers[slot]);
            peers[slot] = CSteamID.Nil;
        }

        public override void Close()
        {
            for (int i = 0; i < peers.Length; i++) DropPeer(i);
            Lobby.Leave();
        }

        private void OnEnteredLobby()
        {
            if (!Lobby.IsHost)
            {
                // We are the guest: our host is the lobby owner.
                for (int i = 0; i < peers.Length; i++) peers[i] = CSteamID.Nil;
                // A guest talks only to the owner, so every other slot stays Nil.
                peers[0] = Lobby.Owner();
                RaiseReady();
            }
        }

        private void OnMemberLeft(CSteamID user)
        {
            int slot = SlotOf(user);
            // A guest holds the host in slot 0, which picks the wording of the loss reason.
            if (slot >= 0) RaiseLost(slot, (slot == 0 ? "the host" : "a player") + " left the lobby");
        }

        private void OnSessionRequest(P2PSessionRequest_t request)
        {
            CSteamID remote = request.m_steamIDRemote;
            // Only lobby members get their session accepted; anyone else is logged and left
            // unaccepted.
            if (Lobby.IsMember(remote))
            {
                SteamNetworking.AcceptP2PSessionWithUser(remote);
                Plugin.Log.LogInfo("Accepted Steam connection from " + SteamFriends.GetFriendPersonaName(remote));
            }
            else
            {
                Plugin.Log.LogWarning("Ignored Steam connection from non-lobby user " + remote.m_SteamID);
            }
        }

        private void OnSessionConnectFail(P2PSessionConnectFail_t fail)
        {
            Plugin.Log.LogWarning("Steam connection to " + fail.m_steamIDRemote.m_SteamID + " failed, error " + fail.m_eP2PSessionError);
            int slot = SlotOf(fail.m_steamIDRemote);
            // Failures for a Steam ID outside the slot table are only logged.
            if (slot >= 0) RaiseLost(slot, "Steam connection failed");
        }
    }
}
