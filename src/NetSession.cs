using System.Net;
using Steamworks;
using UnityEngine;

namespace GungeonOnline;

public class NetSession
{
    public enum State
    {
        Offline,
        WaitingForPartner,
        Connecting,
        Connected
    }

    private const float StateSendInterval = 1f / 30f;
    private const float PingInterval = 1f;
    private const float Timeout = 20f;
    private const float HelloRetry = 2f;

    private float lastUpdateAt;

    private float nextHelloAt;

    /// <summary>Where the connection stands: Offline before hosting or joining, WaitingForPartner while a host waits, Connecting while the hello is on its way, and Connected once the others are here.</summary>
    public State Status = State.Offline;

    /// <summary>The host's PvP choice, as a joiner was told it.</summary>
    private bool joinerPvp;

    /// <summary>The link in use: LAN, or Steam relayed. Null while idle.</summary>
    public Transport? Link;

    /// <summary>The Steam link, kept around so it is there when the player joins without looking it up.</summary>
    public SteamLink? Steam;

    /// <summary>Finds games opened on the local network.</summary>
    public readonly LanDiscovery Discovery = new();

    /// <summary>Last thing we heard from the other player, any kind of packet. Silence for 20 seconds is a dead link.</summary>
    private float lastReceivedAt;

    private float nextPingAt;

    private float nextStateAt;

    /// <summary>
    /// Every player in the lobby, by slot. Host is slot 0, guests are 1 to 3. A player's data is filled in
    /// when their hello packet arrives and cleared when they leave.
    /// </summary>
    public readonly RemotePlayerState[] Players = new RemotePlayerState[Protocol.MaxPlayers];

    /// <summary>Who the packet being handled came from. -1 outside packet handling.</summary>
    public int From = -1;

    /// <summary>The other players, rebuilt whenever someone joins or leaves.</summary>
    public readonly System.Collections.Generic.List<RemotePlayerState> Remotes = new();

    /// <summary>Nobody's data, for code that asked about a partner before one has said hello.</summary>
    private readonly RemotePlayerState nobody = new();

    /// <summary>The host's split-money choice, as a joiner was told it.</summary>
    private bool joinerHalfMoney = true;

    /// <summary>The host's wake-up-nearby choice, as a joiner was told it.</summary>
    private bool joinerFightPull = true;

    /// <summary>Reused for every packet received, so 30 packets a second do not make 30 arrays a second.</summary>
    private readonly System.IO.MemoryStream recvStream = new(2048);

    private System.IO.BinaryReader? recvReaderField;

    /// <summary>When we last sent each guest their hello, so a guest we do not know who is still talking gets one telling them to come back.</summary>
    private readonly float[] helloAskedAt = new float[Protocol.MaxPlayers];

    /// <summary>Who the next Send goes to only: a slot while answering or introducing one person, Transport.Everyone for everyone else.</summary>
    private int onlyTo = Transport.Everyone;

    /// <summary>What was last sent for each body this game can send.</summary>
    private readonly SentState[] sentStates = NewSentStates();

    public NetSession()
    {
        for (var i = 0; i < Players.Length; i++)
        {
            Players[i] = new RemotePlayerState();
            Players[i].Slot = i;
        }
    }

    /// <summary>This game's player: 0 hosting, 1 to 3 joined. Only lives in Protocol so packets can be read without this class.</summary>
    public int LocalSlot => Protocol.LocalSlot;

    /// <summary>
    /// The other player as most code sees them: the one whose packet is being handled, otherwise the first one. For two players
    /// that is the only one and nothing changes; code that needs all of them walks Remotes.
    /// </summary>
    public RemotePlayerState Remote =>
        From >= 0 && From < Players.Length && From != LocalSlot ? Players[From] :
        Remotes.Count > 0 ? Remotes[0] : nobody;

    /// <summary>The other player's name, or an empty string while they have not said hello. With several guests this is the first of them.</summary>
    public string PeerName => Remote.Name;

    /// <summary>How long a packet takes to get to the others and come back, in milliseconds, for the worst of them. Negative until it has been measured.</summary>
    public float PingMs
    {
        get
        {
            var p = -1f;
            // Starts at -1, so with nobody here or no pong yet the result stays negative.
            foreach (var r in Remotes) if (r.PingMs > p) p = r.PingMs;
            return p;
        }
    }

    /// <summary>Everyone else's names, joined for speech and display: "Ana", "Ana and Ben", "Ana, Ben and Cam".</summary>
    public string RemoteNames()
    {
        var s = "";
        for (var i = 0; i < Remotes.Count; i++)
        {
            if (i > 0)
                s += i == Remotes.Count - 1 ? " and " : ", ";
            s += Remotes[i].Name;
        }

        return s;
    }

    /// <summary>Rebuilds the list of other players, after somebody joins, leaves, or says hello again.</summary>
    private void RebuildRemotes()
    {
        Remotes.Clear();
        for (var i = 0; i < Players.Length; i++)
            if (i != LocalSlot && Players[i].Connected)
                Remotes.Add(Players[i]);
    }

    /// <summary>The host's PvP setting as heard on a joiner; Plugin.Pvp while hosting; false while offline.</summary>
    public bool PvpEnabled => Link == null ? false : !Link.IsHost ? joinerPvp : Plugin.Pvp.Value;

    /// <summary>The host's split-money setting as heard on a joiner; Plugin.HalfMoney while hosting; false while offline.</summary>
    public bool HalfMoney => Link == null ? false : !Link.IsHost ? joinerHalfMoney : Plugin.HalfMoney.Value;

    /// <summary>The host's wake-up-nearby setting as heard on a joiner; Plugin.TeleportToFights while hosting; false while offline.</summary>
    public bool FightPull => Link == null ? false : !Link.IsHost ? joinerFightPull : Plugin.TeleportToFights.Value;

    /// <summary>Tells the others how this game wants the rules set. Sent when they join and when the host changes it. Sent to everybody.</summary>
    public void SendRules()
    {
        // Only the host sets the rules; a guest sends nothing.
        if (Link == null || !Link.IsHost) return;
        var pvp = Plugin.Pvp.Value;
        var halfMoney = Plugin.HalfMoney.Value;
        var fightPull = Plugin.TeleportToFights.Value;
        // Values are read now, before the body is written, so all four fields come from the same
        // moment.
        var healthFactor = DifficultySync.Factor;
        SendReliable(MsgType.Rules, w =>
        {
            w.Write(pvp);
            w.Write(halfMoney);
            w.Write(fightPull);
            w.Write(healthFactor);
        });
    }

    /// <summary>True when Steamworks is running at all. False on a copy with no Steam, which only has the LAN.</summary>
    public bool SteamAvailable => Steam != null;

    /// <summary>
    /// Starts Steamworks and gets ready to use it. The callbacks are global in Steam and only take
    /// effect when they are registered, so this is turned on from Plugin at load instead of lazily
    /// the first time someone opens a multiplayer menu.
    /// </summary>
    public void InitSteam()
    {
        var lobby = new SteamLobby();
        lobby.Init();
        lobby.OnEntered += () =>
        {
            // Only one link at a time: entering a Steam lobby while another link is in use means starting over on Steam.
            if (Link != null && Link != Steam) Leave();
            Use(Steam!);
            if (lobby.IsHost)
                // To the title screen, same as LAN hosting, so pressing Multiplayer Run there starts the game.
                Status = State.WaitingForPartner;
            else
                // A joiner is put where they belong from here rather than left staring at the title screen.
                MultiplayerMenu.EnterBreachFromTitle();
        };
        Steam = new SteamLink(lobby);
    }

    /// <summary>Opens a Steam lobby and waits for friends to be invited to it. Nothing happens until one joins.</summary>
    public void HostSteam()
    {
        // Hosting on Steam is only started when no other link is in use.
        if (Steam != null && Link == null) Steam.Lobby.Host();
    }

    /// <summary>Joins a Steam lobby, such as one from an invite.</summary>
    /// <param name="lobby">The lobby to get into.</param>
    public void JoinSteamLobby(CSteamID lobby)
    {
        if (Steam != null) Steam.Lobby.Join(lobby);
    }

    /// <summary>Opens a LAN game and waits for the other player. Returns false if the port is taken.</summary>
    /// <param name="port">Port to listen on.</param>
    public bool HostLan(int port)
    {
        // Only one link at a time; a second host or join while one is open returns false.
        if (Link != null) return false;
        try { Use(LanLink.Host(port)); Status = State.WaitingForPartner; return true; }
        catch (System.Exception e) { Plugin.Log.LogError($"Could not host on LAN port {port}: {e.Message}"); return false; }
    }

    /// <summary>Finds a game the host already has open and joins it. Returns false if the address is no good; a host that is not there anymore is noticed by the timeout.</summary>
    /// <param name="host">IPv4 address of the host returned by PollGames, with the match's own port.</param>
    public bool JoinLan(IPEndPoint host)
    {
        if (Link != null) return false;
        try
        {
            var link = LanLink.Join(host);
            Use(link);
            link.Start();
            return true;
        }
        catch (System.Exception e) { Plugin.Log.LogError($"Could not join LAN game at {host}: {e.Message}"); return false; }
    }

    /// <summary>Drops the connection and returns to solo play. The others are told first when connected.</summary>
    public void Leave()
    {
        if (Link == null) return;
        // Sent only when connected; a link that never finished the handshake has nobody to tell.
        if (Status == State.Connected) Link.Send(Protocol.Build(MsgType.Bye, null), reliable: true); // polite goodbye
        Link.Close();
        Link = null;
        ResetAll();
        Status = State.Offline;
    }

    public void Update()
    {
        // The Steam link is polled even while unused, since its lobby callbacks are global; any other link only while in use.
        if (Steam != null) Steam.Poll();
        if (Link != null && Link != Steam) Link.Poll();
        Discovery.Poll();

        // Timing, pings and state only run once a handshake has started; until then the clock is
        // kept current, so the time before it is not taken for a stall.
        if (Status != State.Connecting && Status != State.Connected) { lastUpdateAt = Time.realtimeSinceStartup; return; }

        var now = Time.realtimeSinceStartup;
        // While a scene is loading Unity stops calling us for seconds at a time, which would otherwise count against the link.
        var loading = GameManager.HasInstance && GameManager.Instance.IsLoadingLevel;
        // A gap of more than a second between calls is treated as a stall, not silence from the
        // others.
        if (loading || now - lastUpdateAt > 1f)
        {
            // Skipped time is credited back to every silence clock, so a long load or a frame
            // stall over one second does not add up to the 20 second timeout.
            lastReceivedAt += now - lastUpdateAt;
            foreach (var p in Players)
                p.LastHeard += now - lastUpdateAt;
        }

        lastUpdateAt = now;

        // The host has to notice by itself when a guest is gone without saying so, otherwise that slot is taken
        // until the game restarts. Only switches that guest's badge off; the others carry on.
        if (Link.IsHost)
        {
            for (var s = 1; s < Players.Length; s++)
                if (Players[s].Connected && now - Players[s].LastHeard > Timeout)
                    Disconnect(s, "timed out");

            // Disconnect can end with Link cleared, so it is checked again before going on.
            if (Link == null) return;
        }
        else if (now - lastReceivedAt > Timeout)
        {
            Disconnect(0, "timed out");
            return;
        }

        // Hellos until the other side answers; over a relay the first ones can get lost while both shake hands.
        if (Status == State.Connecting && Link != null && !Link.IsHost && now >= nextHelloAt)
        {
            nextHelloAt = now + HelloRetry;
            SendHello();
        }

        if (Status != State.Connected) return;

        if (now >= nextPingAt)
        {
            nextPingAt = now + PingInterval;
            Link.Send(Protocol.Build(MsgType.Ping, w => w.Write(now)), reliable: false);
        }

        if (now >= nextStateAt)
        {
            nextStateAt = now + StateSendInterval;
            SendPlayerState();
        }
    }

    /// <summary>Makes this link the one in use and hooks its events back in. Used by LAN and Steam.</summary>
    private void Use(Transport link)
    {
        if (Link == link) return;
        Link = link;
        link.OnPacket = HandlePacket;
        // The silence clock starts when the link is ready, so the 20 seconds count from there
        // rather than from the last game.
        link.OnReady = () => { Status = State.Connecting; lastReceivedAt = Time.realtimeSinceStartup; SendHello(); };
        link.OnLost = Disconnect;
        // NoSlot marks an unknown slot; the receiving side of a hello rejects NoSlot and 0 as a guest's
        // own slot.
        Protocol.LocalSlot = link.IsHost ? (byte)0 : Protocol.NoSlot; // a joiner does not know their slot yet; the host's welcome says which one they are
    }

    private System.IO.BinaryReader recvReader => recvReaderField ??= new System.IO.BinaryReader(recvStream);

    /// <summary>
    /// Messages meant for the host alone, which it does not pass on to the other guests.
    /// </summary>
    private static bool HostOnly(MsgType type) => type switch
    {
        MsgType.Hello or MsgType.Ping or MsgType.Pong or MsgType.Bye or MsgType.Wallet
            or MsgType.Inventory or MsgType.InventoryRequest
            or MsgType.AtExit or MsgType.RestartRequest => true,
        _ => false,
    };

    /// <summary>
    /// Messages that are sent many times a second, each replacing the last. Losing one is invisible, so they go unreliably
    /// rather than holding up the stream behind them.
    /// </summary>
    private static bool Unreliable(MsgType type) => type is MsgType.PlayerState or MsgType.Shot or MsgType.EnemyStates
        or MsgType.Orbitals or MsgType.Reload or MsgType.Courses or MsgType.Beams or MsgType.Companions;

    /// <summary>
    /// Called for every packet that arrives. On the host the sender is spoken for by the link it came over - a guest cannot claim
    /// someone else's slot - and on a guest it is whatever the packet says.
    /// </summary>
    /// <param name="linkSlot">For a received packet on the host, which guest it came from; unused on a guest, whose host is always slot 0.</param>
    private void HandlePacket(int linkSlot, byte[] data, int offset, int length)
    {
        if (length < 2 || Link == null) return;
        var now = Time.realtimeSinceStartup;
        lastReceivedAt = now;
        var type = (MsgType)data[offset];
        NetStats.Received(type, length);

        int from;
        if (Link.IsHost)
        {
            from = linkSlot;
            // The host overwrites the sender byte with the slot the link delivered it on, so a
            // guest cannot pose as another slot when it is relayed on.
            data[offset + 1] = (byte)linkSlot;
            Players[from].LastHeard = now;
            if (Players[from].Connected && !HostOnly(type))
            {
                // One guest's packet goes on to everybody else, stamped with the sender's slot - this is what lets four players
                // share a room without any two of them talking.
                var copy = new byte[length];
                System.Buffer.BlockCopy(data, offset, copy, 0, length);
                var reliableOut = !Unreliable(type);
                // Starts at 1: the host itself is slot 0 and handles the packet below rather than
                // receiving a copy.
                for (var to = 1; to < Players.Length; to++)
                    if (to != from && Players[to].Connected)
                    {
                        NetStats.Sent(type, copy.Length, 1);
                        Link!.Send(to, copy, reliableOut);
                    }
            }
            else if (!Players[from].Connected && type != MsgType.Hello)
            {
                // Nobody here by that number. After the host is restarted the guests still carry the numbers they were given,
                // and the host knows nothing of the people behind them, so they are asked to say hello again. Asked for
                // once a second at most.
                if (now >= helloAskedAt[from] + 1)
                {
                    helloAskedAt[from] = now;
                    Plugin.Log.LogInfo($"Player {from + 1} is talking to us without having said hello: asking them to reconnect.");
                    SendHello(from, askBack: true);
                }

                // Packets from an unknown guest are neither relayed nor handled.
                return;
            }
        }
        else
        {
            from = data[offset + 1];
            // A guest ignores packets claiming a slot out of range or its own slot.
            if (from >= Players.Length || from == LocalSlot) return;
        }

        // The first two bytes are type and sender; only the body goes to the handler. The stream
        // is reused, so its length is reset before each write.
        recvStream.SetLength(0);
        recvStream.Write(data, offset + 2, length - 2);
        recvStream.Position = 0;
        // The previous From is restored afterwards, so a handler that sends something that comes
        // straight back in does not leave From pointing at the wrong player.
        var prev = From;
        From = from;
        try { Dispatch(type, recvReader, from); }
        catch (System.Exception e) { Plugin.Log.LogError($"Error handling {type} from player {from}: {e}"); }
        finally { From = prev; }
    }

    private void Dispatch(MsgType type, System.IO.BinaryReader r, int from)
    {
        switch (type)
        {
            case MsgType.Hello:
            {
                var ver = r.ReadInt32();
                var name = r.ReadString();
                var ourSlot = r.ReadByte();
                var askBack = r.ReadBoolean();
                // Both sides must carry the same protocol number; the same Protocol.Version is written in
                // SendHello.
                if (ver != Protocol.Version)
                {
                    Plugin.Log.LogError($"{name} runs protocol {ver}, we run {Protocol.Version}.");
                    Disconnect(from, "version mismatch");
                    break;
                }

                if (Link!.IsHost)
                {
                    // Read before Connected is set, so a repeated hello from a player already here
                    // neither toasts again nor counts as a fresh join.
                    var wasGone = !Players[from].Connected;
                    StandIn.OnHello(from, name);
                    Players[from].Name = name;
                    Players[from].Connected = true;
                    Players[from].LastHeard = Time.realtimeSinceStartup;
                    RebuildRemotes();
                    Status = State.Connected;

                    // Everything below is for the guest being handed in; the report to the others goes last.
                    onlyTo = from;
                    try
                    {
                        SendHello(from);
                        SendRules();

                        // Story and perks before anything is shown to them.
                        SaveSync.SendProgress(wasGone);

                        // The loop too, so the guest's run matches the host's.
                        LoopSync.SendState(true);

                        LevelSync.OnConnected();
                        InventorySync.OnConnected();
                        FloorCheck.OnConnected();
                        ModSettingsSync.OnConnected();
                    }
                    finally { onlyTo = Transport.Everyone; }

                    // SendRoster runs after onlyTo is cleared, so every guest hears about the new
                    // player.
                    SendRoster();
                    if (wasGone)
                    {
                        Plugin.Log.LogInfo($"{name} joined over {Link.Kind} (player {from + 1})!");
                        Toast.Show($"{name} joined the game.", 4f);
                    }
                }
                else
                {
                    // A hello without a usable slot for us is ignored.
                    if (ourSlot == Protocol.NoSlot || ourSlot == 0 || ourSlot >= Players.Length)
                    {
                        Plugin.Log.LogWarning("Host's hello gave no slot; ignoring.");
                        break;
                    }

                    // The host was restarted and lost track of us; answering with our own hello
                    // lets it register us again.
                    if (askBack)
                    {
                        Plugin.Log.LogInfo("The host asks us to reconnect.");
                        SendHello(0);
                    }

                    Protocol.LocalSlot = ourSlot;
                    Players[0].Name = name;
                    Players[0].Connected = true;
                    // Our own slot is cleared, in case it held data for someone else from before.
                    Players[ourSlot].Reset();
                    RebuildRemotes();
                    Status = State.Connected;
                    Plugin.Log.LogInfo($"Connected to {name} over {Link.Kind} as player {ourSlot + 1}!");
                }

                break;
            }
            case MsgType.Roster:
                if (!Link!.IsHost) ReadRoster(r);
                break;
            case MsgType.Ping:
            {
                var sentAt = r.ReadSingle();
                Link!.Send(from, Protocol.Build(MsgType.Pong, w => w.Write(sentAt)), reliable: false);
                break;
            }
            case MsgType.Pong:
                // Round trip in milliseconds, timed on our own clock, since the pong echoes our
                // send time.
                Players[from].PingMs = (Time.realtimeSinceStartup - r.ReadSingle()) * 1000f;
                break;
            case MsgType.PlayerState:
                ReadPlayerState(r, Players[from]);
                break;
            case MsgType.Bye:
                Disconnect(from, Players[from].Name + " left");
                break;
            case MsgType.LevelLoad:
                if (!Link!.IsHost) LevelSync.OnLevelLoad(r);
                break;
            case MsgType.EndRun:
                // Only a guest's lobby is reloaded at the end of a run; the host is already standing where it has to be.
                if (!Link!.IsHost) LevelSync.OnEndRun();
                break;
            case MsgType.PlayerDied:
                DeathSync.OnPartnerDied();
                break;
            case MsgType.Revive:
                DeathSync.OnRevive(r);
                break;
            case MsgType.TeamWiped:
                DeathSync.OnTeamWiped();
                break;
            case MsgType.Rules:
                if (!Link!.IsHost)
                {
                    joinerPvp = r.ReadBoolean();
                    joinerHalfMoney = r.ReadBoolean();
                    joinerFightPull = r.ReadBoolean();
                    DifficultySync.SetFromHost(r.ReadSingle());
                    Plugin.Log.LogInfo("Host rules: PvP " + (joinerPvp ? "on" : "off") + ", split money " + (joinerHalfMoney ? "on" : "off") + ", teleport to fights " + (joinerFightPull ? "on" : "off"));
                }
                break;
            case MsgType.EnemyDamage:
                EnemySync.OnEnemyDamage(r);
                break;
            case MsgType.EnemyDied:
                EnemySync.OnEnemyDied(r);
                break;
            case MsgType.EnemyStates:
                EnemySync.OnEnemyStates(r);
                break;
            case MsgType.AttackStart:
                AttackSync.OnAttackStart(r);
                break;
            case MsgType.PullGhost:
                EnemySync.OnPullGhost(r);
                break;
            case MsgType.Throw:
                ThrowSync.OnThrow(r);
                break;
            case MsgType.PetStart:
                PetSync.OnPetStart(r);
                break;
            case MsgType.PetStop:
                PetSync.OnPetStop(r);
                break;
            case MsgType.Blank:
                BlankSync.OnBlank(r);
                break;
            case MsgType.RoomCleared:
                EnemySync.OnRoomCleared(r);
                break;
            case MsgType.Paused:
                PauseSync.OnPaused(r);
                break;
            case MsgType.Break:
                WorldSync.OnBreak(r);
                break;
            case MsgType.TableFlip:
                WorldSync.OnTableFlip(r);
                break;
            case MsgType.TablePositions:
                WorldSync.OnTablePositions(r);
                break;
            case MsgType.Kick:
                WorldSync.OnKick(r);
                break;
            case MsgType.Shot:
                BulletSync.OnShot(r);
                break;
            case MsgType.ChestOpened:
                LootSync.OnChestOpened(r);
                break;
            case MsgType.HitInRoom:
                LootSync.OnHitInRoom(r);
                break;
            case MsgType.GunDropped:
                LootSync.OnGunDropped(r);
                break;
            case MsgType.GunTaken:
                LootSync.OnGunTaken(r);
                break;
            case MsgType.ShopItemGone:
                LootSync.OnShopItemGone(r);
                break;
            case MsgType.Wallet:
                LootSync.OnWallet(r);
                break;
            case MsgType.Companions:
                CompanionSync.OnCompanions(r);
                break;
            case MsgType.Motion:
                BulletSync.OnMotion(r);
                break;
            case MsgType.EnemyEffect:
                EffectSync.OnEnemyEffect(r);
                break;
            case MsgType.LoopStart:
                if (!Link!.IsHost) LoopSync.OnLoopStart(r);
                break;
            case MsgType.LoopState:
                if (!Link!.IsHost) LoopSync.OnLoopState(r);
                break;
            case MsgType.Orbitals:
                OrbitalSync.OnOrbitals(r);
                break;
            case MsgType.Inventory:
                if (Link!.IsHost) InventorySync.OnInventory(r);
                break;
            case MsgType.InventoryRequest:
                if (Link!.IsHost) InventorySync.OnInventoryRequest(r);
                break;
            case MsgType.InventoryRestore:
                if (!Link!.IsHost) InventorySync.OnInventoryRestore(r);
                break;
            case MsgType.RejoinOffer:
                if (!Link!.IsHost) InventorySync.OnRejoinOffer(r);
                break;
            case MsgType.FloorPrint:
                if (!Link!.IsHost) FloorCheck.OnFloorPrint(r);
                break;
            case MsgType.Reload:
                BulletSync.OnReload(r);
                break;
            case MsgType.Courses:
                BulletSync.OnCourses(r);
                break;
            case MsgType.Beams:
                BeamSync.OnBeams(r);
                break;
            case MsgType.RestartRequest:
                if (Link!.IsHost) LevelSync.OnRestartRequest();
                break;
            case MsgType.WalletState:
                if (!Link!.IsHost) LootSync.OnWalletState(r);
                break;
            case MsgType.AtExit:
                // A guest reaching the exit is counted on the host.
                if (Link!.IsHost) LevelSync.OnPartnerAtExit();
                break;
            case MsgType.ModSettings:
                // Only a guest's mods need matching - the host decides which ones are installed.
                if (!Link!.IsHost) ModSettingsSync.OnModSettings(r);
                break;
            case MsgType.Progress:
                if (!Link!.IsHost) SaveSync.OnProgress(r);
                break;
            case MsgType.ReturnToFoyer:
                if (!Link!.IsHost) LevelSync.OnReturnToFoyer();
                break;
        }
    }

    /// <summary>Sends now and does not resend if it is lost; for updates that are sent over and over anyway.</summary>
    /// <param name="type">Kind of message.</param>
    /// <param name="writeBody">Writes the message body; go no further than EOF.</param>
    public void SendUnreliable(MsgType type, System.Action<System.IO.BinaryWriter> writeBody)
    {
        if (Status == State.Connected && Link != null)
            Link.Send(onlyTo, Counted(type, Protocol.Build(type, writeBody), onlyTo), reliable: false);
    }

    /// <summary>Counts a packet being sent and passes it through: who it was addressed to decides how many copies actually left the machine.</summary>
    private byte[] Counted(MsgType type, byte[] packet, int to)
    {
        // A broadcast from the host leaves once per connected guest; counted as at least one even
        // with nobody there. Example: three guests gives 3 copies.
        NetStats.Sent(type, packet.Length, to == Transport.Everyone ? System.Math.Max(1, Link!.IsHost ? Remotes.Count : 1) : 1);
        return packet;
    }

    /// <summary>Sends to whoever the link has: the other player on a guest, everyone who is here on the host.</summary>
    /// <param name="type">Kind of message.</param>
    /// <param name="writeBody">Writes the message body; go no further than EOF.</param>
    public void SendReliable(MsgType type, System.Action<System.IO.BinaryWriter> writeBody)
    {
        if (Status == State.Connected && Link != null)
            Link.Send(onlyTo, Counted(type, Protocol.Build(type, writeBody), onlyTo), reliable: true);
    }

    /// <summary>Sends to one person only: on the host that guest, on a guest the host.</summary>
    /// <param name="slot">The guest to send to; a guest always sends to the host.</param>
    /// <param name="type">Kind of message.</param>
    /// <param name="writeBody">Writes the message body; go no further than EOF.</param>
    public void SendReliableTo(int slot, MsgType type, System.Action<System.IO.BinaryWriter> writeBody)
    {
        // A guest always sends to the host, whatever slot it was given.
        if (Status == State.Connected && Link != null)
            Link.Send(Link.IsHost ? slot : 0, Counted(type, Protocol.Build(type, writeBody), slot), reliable: true);
    }

    /// <param name="toSlot">Which guest this hello is going to; ignored on a guest, who always sends to the host.</param>
    private void SendHello(int toSlot = 0, bool askBack = false)
    {
        var myName = Plugin.DisplayName();

        // The host knows which number it is handing out; a guest does not until the host answers.
        var slotForThem = Link!.IsHost ? (byte)toSlot : Protocol.NoSlot;
        // A guest always sends its hello to the host, slot 0.
        Link.Send(Link.IsHost ? toSlot : 0, Protocol.Build(MsgType.Hello, w => { w.Write(Protocol.Version); w.Write(myName); w.Write(slotForThem); w.Write(askBack); }), reliable: true);
    }

    /// <summary>
    /// Tells every joiner who else is in the game and whose badge is whose. Sent whenever the lobby changes.
    /// </summary>
    private void SendRoster()
    {
        if (Link == null || !Link.IsHost) return;
        SendRules();
        var hostName = Plugin.DisplayName();
        Link.Send(Protocol.Build(MsgType.Roster, w =>
        {
            // The stand-in body of a guest who left counts as being here for the badges, so a joiner sees what the host sees.
            var spare = StandIn.Slot;
            var n = 1;
            for (var s = 1; s < Players.Length; s++)
                if (Players[s].Connected || s == spare) n++;
            w.Write((byte)n);
            w.Write((byte)0);
            w.Write(hostName);
            for (var s = 1; s < Players.Length; s++)
                if (Players[s].Connected || s == spare)
                {
                    w.Write((byte)s);
                    w.Write(Players[s].Connected ? Players[s].Name : StandIn.Name);
                }
        }), reliable: true);
    }

    /// <summary>Takes a roster and removes slots that are no longer here.</summary>
    private void ReadRoster(System.IO.BinaryReader r)
    {
        var count = r.ReadByte();
        var present = new bool[Players.Length];
        for (var i = 0; i < count; i++)
        {
            var slot = r.ReadByte();
            var name = r.ReadString();
            // An entry for an out-of-range slot is read past and skipped, so the stream stays in
            // step.
            if (slot >= Players.Length) continue;
            present[slot] = true;
            if (slot != LocalSlot)
            {
                if (!Players[slot].Connected)
                {
                    Plugin.Log.LogInfo($"{name} is in the game (player {slot + 1}).");
                    if (slot != 0) Toast.Show($"{name} joined the game.", 4f);
                }

                Players[slot].Connected = true; // the roster is also what updates a name from its default to who is actually playing
                Players[slot].Name = name;
            }
        }

        // Slot 0 is never removed here; losing the host is found by the timeout instead.
        for (var s = 1; s < Players.Length; s++)
            if (s != LocalSlot && !present[s] && Players[s].Connected)
            {
                Plugin.Log.LogInfo($"{Players[s].Name} left the game.");
                Toast.Show($"{Players[s].Name} left the game.", 4f);
                Players[s].Reset();
            }

        RebuildRemotes();
    }

    private void SendPlayerState()
    {
        SendPlayerStateOf(GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null, Autopilot.Active);
    }

    /// <summary>
    /// Sends another body's state as that slot. Only the host does this.
    /// </summary>
    public void SendStateAs(int slot, PlayerController player, bool onBreak)
    {
        if (Link == null || !Link.IsHost || player == null) return;
        // Sent as the given slot, and put back to -1 in the finally so later sends go out as this
        // game's own player.
        Protocol.SendAs = slot;
        try { SendPlayerStateOf(player, onBreak); }
        finally { Protocol.SendAs = -1; }
    }

    /// <summary>Sends the lobby list again now, for when a body changes hands and the badges have to follow it straight away.</summary>
    public void SendRosterNow() { SendRoster(); }

    /// <param name="player">The body to send; normally this player's own.</param>
    /// <param name="onBreak">Whether that body is between floors.</param>
    private void SendPlayerStateOf(PlayerController? player, bool onBreak)
    {
        var hasPlayer = player != null;
        var pos = hasPlayer ? player!.CenterPosition : Vector2.zero;
        var aim = hasPlayer ? (Vector2)player!.unadjustedAimPoint : Vector2.zero;
        var scene = LevelSync.CurrentLevelKey();
        var identity = hasPlayer ? (int)player!.characterIdentity : 0;
        var altCostume = hasPlayer && player!.IsUsingAlternateCostume; // the alternate costume skin
        var customCharacter = CustomCharacterSupport.LocalName(player);

        // What they are wearing this frame, which is how the game tells its own sprites apart.
        var shown = false;
        var clip = "";
        var frame = 0;
        var flipX = false;
        Vector2 feet = Vector2.zero;
        if (hasPlayer && player!.sprite != null)
        {
            shown = player.sprite.renderer != null && player.sprite.renderer.enabled;
            flipX = player.sprite.FlipX;
            feet = player.sprite.WorldBottomCenter;
            if (player.spriteAnimator != null && player.spriteAnimator.CurrentClip != null)
            {
                clip = player.spriteAnimator.CurrentClip.name;
                frame = player.spriteAnimator.CurrentFrame;
            }
        }

        // The gun they are holding right now, its sprite and its placement from their feet.
        var hasGun = false;
        var gunId = -1;
        var gunSpriteId = 0;
        Vector2 gunOffset = Vector2.zero;
        float gunAngle = 0f;
        float gunHeight = 0f;
        var gunFlipY = false;
        var gun = hasPlayer ? player!.CurrentGun : null;
        if (gun != null && gun.sprite != null && gun.gameObject.activeInHierarchy
            && gun.sprite.renderer != null && gun.sprite.renderer.enabled)
        {
            hasGun = true;
            gunId = gun.PickupObjectId;
            gunSpriteId = gun.sprite.spriteId;
            var t = gun.sprite.transform;
            gunOffset = (Vector2)t.position - feet;
            gunAngle = t.eulerAngles.z;
            gunFlipY = gun.sprite.FlipY;
            gunHeight = gun.sprite.HeightOffGround;
        }

        // The drop shadow, placed from their feet.
        var hasShadow = false;
        Vector3 shadowOffset = Vector3.zero;
        var shadow = hasPlayer && player!.ShadowObject != null && player.ShadowObject.activeInHierarchy
            ? player.ShadowObject.GetComponentInChildren<Renderer>() : null;
        if (shadow != null && shadow.enabled)
        {
            hasShadow = true;
            var c = shadow.bounds.center;
            shadowOffset = new Vector3(c.x - feet.x, c.y - feet.y,
                shadow.transform.position.z - player!.sprite.transform.position.z);
        }

        // Their first visible companion, with its animation and where its feet are.
        AIActor? companion = null;
        if (hasPlayer && player!.companions != null)
            foreach (var c in player.companions)
                if (c != null && c.sprite != null && c.gameObject.activeInHierarchy
                    && c.sprite.renderer != null && c.sprite.renderer.enabled) { companion = c; break; }
        var hasPet = companion != null;
        var petGuid = hasPet ? companion!.EnemyGuid : "";
        var petClip = "";
        var petFrame = 0;
        if (hasPet && companion!.spriteAnimator != null && companion.spriteAnimator.CurrentClip != null)
        {
            petClip = companion.spriteAnimator.CurrentClip.name;
            petFrame = companion.spriteAnimator.CurrentFrame;
        }
        var petFlip = hasPet && companion!.sprite.FlipX;
        Vector2 petFeet = hasPet ? companion!.sprite.WorldBottomCenter : Vector2.zero;

        // The offset from the sprite's feet to the transform, so the receiver can place the root
        // from the feet.
        var rootOffset = hasPlayer ? (Vector2)player!.transform.position - feet : Vector2.zero;
        var look = PlayerLook.Read(player);
        var dead = hasPlayer && (player!.IsGhost || (player.healthHaver != null && player.healthHaver.IsDead));

        var hh = hasPlayer ? player!.healthHaver : null;
        var health = hh != null ? hh.GetCurrentHealth() : 0f;
        var blanks = hasPlayer ? Mathf.Clamp(player!.Blanks, 0, 255) : 0;
        var maxHealth = hh != null ? hh.GetMaxHealth() : 0f;
        var armor = hh != null ? hh.Armor : 0f;

        var now = Time.realtimeSinceStartup;

        // The slot being sent as, or this player's own.
        var idx = Mathf.Clamp(Protocol.SendAs >= 0 ? Protocol.SendAs : Protocol.LocalSlot, 0, Protocol.MaxPlayers - 1);
        var sent = sentStates[idx];

        // The heavy rest goes out when what it says has changed and every second regardless, so most packets carry it
        // only once a second.
        var slowKey = scene + "|" + identity + "|" + altCostume + "|" + customCharacter + "|"
            + health + "|" + maxHealth + "|" + armor + "|" + blanks + "|"
            + look.SpecialFlags + "|" + look.FlatColor + "|" + look.OverrideColor + "|" + look.OnFire + "|"
            + Protocol.Q(rootOffset.x) + "," + Protocol.Q(rootOffset.y) + "|"
            + hasShadow + "|" + shadowOffset + "|" + petGuid;
        // Example: with nothing changed, a packet sent 1.2 seconds after the last slow section
        // still carries it.
        var slow = slowKey != sent.SlowKey || now - sent.SlowAt > 1f;

        // Animation names go whenever they change, and every half second regardless.
        var clips = clip != sent.Clip || petClip != sent.PetClip || now - sent.ClipAt > 0.5f;
        if (slow) { sent.SlowKey = slowKey; sent.SlowAt = now; }
        if (clips) { sent.Clip = clip; sent.PetClip = petClip; sent.ClipAt = now; }

        // Bit layout: 1 player, 2 slow section, 4 clip names, 8 visible, 16 flipX, 32 dead, 64
        // between floors, 128 pet. ReadPlayerState reads the same bits in the same order.
        var flags = (byte)((hasPlayer ? 1 : 0) | (slow ? 2 : 0) | (clips ? 4 : 0) | (shown ? 8 : 0) | (flipX ? 16 : 0)
            | (dead ? 32 : 0) | (onBreak ? 64 : 0) | (hasPet ? 128 : 0));
        var sceneCode = Protocol.Hash(scene);

        // Always goes to everyone: Transport.Everyone marks a broadcast for counting.
        Link!.Send(Counted(MsgType.PlayerState, Protocol.Build(MsgType.PlayerState, w =>
        {
            w.Write(now); // the sender's clock, for ordering and timing

            // Flags first, since they say what the rest of the packet holds.
            w.Write(flags);
            w.Write(sceneCode);
            Protocol.WriteQ(w, pos);
            Protocol.WriteQ(w, aim);
            Protocol.WriteQ(w, feet);          // the art box is bottom-center anchored, so this is where the frame stands
            w.Write((byte)Mathf.Clamp(frame, 0, 255));

            if (slow)
            {
                w.Write(scene);
                w.Write(identity);
                w.Write(altCostume);
                w.Write(customCharacter);      // the id the receiver needs to draw someone else's character; empty when it has none
                w.Write(health);
                w.Write(maxHealth);            // the empty hearts
                w.Write(armor);                // armour over them
                // Blanks were clamped to 0 to 255 above so they fit in one byte.
                w.Write((byte)blanks);         // 255 is enough
                w.Write(look.SpecialFlags.x);
                w.Write(look.SpecialFlags.y);
                w.Write(look.SpecialFlags.z);
                w.Write(look.SpecialFlags.w);
                WriteColor(w, look.FlatColor);
                WriteColor(w, look.OverrideColor);
                w.Write(look.OnFire);
                Protocol.WriteQ(w, rootOffset);
                w.Write(hasShadow);
                if (hasShadow)
                {
                    w.Write(shadowOffset.x); w.Write(shadowOffset.y); w.Write(shadowOffset.z);
                }

                w.Write(petGuid);
            }

            if (clips)
            {
                w.Write(clip);
                w.Write(petClip);
            }

            w.Write((byte)((hasGun ? 1 : 0) | (gunFlipY ? 2 : 0)));
            if (hasGun)
            {
                w.Write(gunId);
                w.Write((ushort)Mathf.Clamp(gunSpriteId, 0, 65535));
                Protocol.WriteQ(w, gunOffset);
                // Example: 359.95 degrees becomes 3600 tenths, which still fits in a short.
                w.Write((short)Mathf.RoundToInt(Mathf.Repeat(gunAngle, 360f) * 10f)); // tenths of a degree
                w.Write(Protocol.Q(gunHeight));
            }

            if (hasPet)
            {
                w.Write((byte)Mathf.Clamp(petFrame, 0, 255));
                w.Write(petFlip);
                Protocol.WriteQ(w, petFeet);
            }
        }), Transport.Everyone), reliable: false);
    }

    private static void WriteColor(System.IO.BinaryWriter w, Color c)
    {
        w.Write(c.r);
        w.Write(c.g);
        w.Write(c.b);
        w.Write(c.a);
    }

    /// <summary>One entry per body this game can send, for remembering what that body was last told.</summary>
    private static SentState[] NewSentStates()
    {
        var s = new SentState[Protocol.MaxPlayers];
        for (var i = 0; i < s.Length; i++)
            s[i] = new SentState();

        return s;
    }

    private static Color ReadColor(System.IO.BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    /// <summary>What was last put on the wire for one body, and when, so a packet can say what has changed.</summary>
    private class SentState
    {
        /// <summary>Everything that rarely changes, written as a string; the packet says what part of it changed.</summary>
        public string SlowKey = "";
        public float SlowAt = -100f;
        public string Clip = "";
        public string PetClip = "";
        public float ClipAt = -100f;
    }

    private void ReadPlayerState(System.IO.BinaryReader r, RemotePlayerState remote)
    {
        var sent = r.ReadSingle();

        var flags = r.ReadByte();
        var hasPlayer = (flags & 1) != 0;
        var slow = (flags & 2) != 0;
        var clips = (flags & 4) != 0;
        var shown = (flags & 8) != 0;
        var flipX = (flags & 16) != 0;
        var dead = (flags & 32) != 0;
        var onBreak = (flags & 64) != 0;
        var hasPet = (flags & 128) != 0;

        var sceneCode = r.ReadInt32();
        var position = Protocol.ReadQ(r);
        var aim = Protocol.ReadQ(r);
        var feet = Protocol.ReadQ(r);
        var frame = r.ReadByte();

        // Parts missing from this packet keep the last values received.
        var scene = remote.Scene;
        var identity = remote.Identity;
        var altCostume = remote.AltCostume;
        var customCharacter = remote.CustomCharacter;
        var health = remote.Health;
        var maxHealth = remote.MaxHealth;
        var armor = remote.Armor;
        var blanks = remote.Blanks;
        var look = remote.Look;
        var rootOffset = remote.RootOffset;
        var hasShadow = remote.HasShadow;
        var shadowOffset = remote.ShadowOffset;
        var petGuid = remote.PetGuid;
        var clip = remote.Clip;
        var petClip = remote.PetClip;
        if (slow)
        {
            scene = r.ReadString();
            identity = r.ReadInt32();
            altCostume = r.ReadBoolean();
            customCharacter = r.ReadString();
            health = r.ReadSingle();
            maxHealth = r.ReadSingle();
            armor = r.ReadSingle();
            blanks = r.ReadByte();
            look = new PlayerLook
            {
                SpecialFlags = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                FlatColor = ReadColor(r),
                OverrideColor = ReadColor(r),
                OnFire = r.ReadBoolean()
            };
            rootOffset = Protocol.ReadQ(r);
            hasShadow = r.ReadBoolean();
            shadowOffset = hasShadow ? new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) : Vector3.zero;
            petGuid = r.ReadString();
        }

        if (clips)
        {
            clip = r.ReadString();
            petClip = r.ReadString();
        }

        var gunFlags = r.ReadByte();
        var hasGun = (gunFlags & 1) != 0;
        var gunFlipY = (gunFlags & 2) != 0;
        var gunId = -1;
        var gunSpriteId = 0;
        Vector2 gunOffset = Vector2.zero;
        var gunAngle = 0f;
        var gunHeight = 0f;
        if (hasGun)
        {
            gunId = r.ReadInt32();
            gunSpriteId = r.ReadUInt16();
            gunOffset = Protocol.ReadQ(r);
            gunAngle = r.ReadInt16() / 10f;
            gunHeight = Protocol.DQ(r.ReadInt16());
        }

        var petFrame = 0;
        var petFlipX = false;
        Vector2 petFeet = Vector2.zero;
        if (hasPet)
        {
            petFrame = r.ReadByte();
            petFlipX = r.ReadBoolean();
            petFeet = Protocol.ReadQ(r);
        }

        // Discarded, not an error: the scene named does not match the code the packet was sent with, and writing
        // it in would put somebody's body somewhere they have never been.
        if (Protocol.Hash(scene) != sceneCode) return;

        // A new level clears the timed path so the badge does not slide from the last lobby to the new one.
        if (scene != remote.Scene) remote.Motion.Clear();
        remote.Motion.Add(sent, feet);
        if (scene != remote.Scene || !hasPet) remote.PetMotion.Clear();
        if (hasPet) remote.PetMotion.Add(sent, petFeet);

        // A packet older than the last one in the same scene is dropped.
        if (sent < remote.SentAt && scene == remote.Scene) return;
        remote.SentAt = sent;
        remote.HasPlayer = hasPlayer;
        remote.Scene = scene;
        remote.Position = position;
        remote.Aim = aim;
        remote.Identity = identity;
        remote.AltCostume = altCostume;
        remote.CustomCharacter = customCharacter;
        remote.Visible = shown;
        remote.Clip = clip;
        remote.Frame = frame;
        remote.FlipX = flipX;
        remote.FeetPosition = feet;
        remote.IsDead = dead;
        remote.OnBreak = onBreak;
        remote.Health = health;
        remote.MaxHealth = maxHealth;
        remote.Armor = armor;
        remote.Blanks = blanks;
        remote.Look = look;
        remote.RootOffset = rootOffset;
        remote.HasGun = hasGun;
        remote.GunId = gunId;
        remote.GunSpriteId = gunSpriteId;
        remote.GunOffset = gunOffset;
        remote.GunAngle = gunAngle;
        remote.GunFlipY = gunFlipY;
        remote.GunHeight = gunHeight;
        remote.HasShadow = hasShadow;
        remote.ShadowOffset = shadowOffset;
        remote.HasPet = hasPet;
        remote.PetGuid = petGuid;
        remote.PetClip = petClip;
        remote.PetFrame = petFrame;
        remote.PetFlipX = petFlipX;
        remote.PetFeet = petFeet;
        remote.ReceivedAt = Time.realtimeSinceStartup;
    }

    /// <summary>Clears every badge and drops back to slot 0, for leaving a game.</summary>
    private void ResetAll()
    {
        LevelSync.ResetSeed();
        foreach (var p in Players) p.Reset();
        RebuildRemotes();
        Protocol.LocalSlot = 0;
    }

    /// <summary>
    /// Drops one player: on a guest that is the host, on the host it is one guest and the rest of the lobby is untouched.
    /// </summary>
    /// <param name="slot">Which guest left, or the link that was lost on a guest; 0 is the host and only ever leaves as the whole game.</param>
    /// <param name="reason">Shown in the log.</param>
    private void Disconnect(int slot, string reason)
    {
        if (Link == null) return;
        if (Link.IsHost)
        {
            // The host's own slot and out-of-range slots are ignored.
            if (slot <= 0 || slot >= Players.Length) return;
            var wasPresent = Players[slot].Connected;
            var name = Players[slot].Name;

            // Where they had got to, kept before the badge is reset, for the body StandIn leaves behind.
            var last = new RemotePlayerState
            {
                HasPlayer = Players[slot].HasPlayer,
                Scene = Players[slot].Scene,
                FeetPosition = Players[slot].FeetPosition,
                RootOffset = Players[slot].RootOffset,
                IsDead = Players[slot].IsDead
            };

            Players[slot].Reset();
            Link.DropPeer(slot);
            RebuildRemotes();

            // A guest that never said hello is dropped at the link quietly.
            if (!wasPresent) return; // this guest never said hello, nobody to tell
            Plugin.Log.LogWarning($"Player {slot + 1} ({name}) disconnected: {reason}");
            Toast.Show($"{name} left the game.", 4f);
            StandIn.OnGuestLeft(slot, name, last);
            SendRoster();

            // The last guest left. Stay hosting and wait for the next one to walk in.
            if (Remotes.Count == 0)
            {
                // Only in the foyer; in the middle of a run the shared seed is kept.
                if (GameManager.HasInstance && GameManager.Instance.IsFoyer) LevelSync.ResetSeed(); // back to the game's own seed for the host's own starts
                Status = State.WaitingForPartner;
            }
        }
        else
        {
            // A guest only reacts to losing the host; any other slot is ignored.
            if (slot != 0) return;
            Plugin.Log.LogWarning("Disconnected: " + reason);

            // Steam went quiet while still in the lobby: stay in the lobby and connect again instead of throwing it away.
            if (ReferenceEquals(Link, Steam) && Steam!.Lobby.InLobby && reason == "timed out")
            {
                Plugin.Log.LogInfo("Staying in the lobby and trying to reconnect...");
                foreach (var p in Players)
                    p.Reset();
                RebuildRemotes();
                Status = State.Connecting; // stay sending hellos
                lastReceivedAt = Time.realtimeSinceStartup;
                // Zero makes the next Update send a hello straight away.
                nextHelloAt = 0;
                return;
            }

            ResetAll();
            // ResetAll runs before the link is closed and cleared.
            Link.Close();
            Link = null;
            Status = State.Offline;
        }
    }
}
