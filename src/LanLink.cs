using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace GungeonOnline
{
    /// <summary>
    /// A connectionless LAN transport over UDP with a tiny reliability layer
    /// (ordered delivery + per-peer epochs).
    ///
    /// Datagram: byte[0]='G', byte[1]='O', byte[2]=kind, then:
    ///   Unreliable/Discover/DiscoverReply: raw body.
    ///   Reliable/Ack: uint16 seq, uint16 epoch (the epoch id is generated per
    ///   peer record, so a relaunched peer resets the connection cleanly).
    /// </summary>
    public class LanLink : Transport
    {
        public enum PacketKind : byte
        {
            Unreliable = 1, Reliable = 2, Ack = 3, Discover = 4, DiscoverReply = 5
        }

        public const byte Magic0 = (byte)'G', Magic1 = (byte)'O';
        private const float ResendInterval = 0.2f;
        // How many reliable packets beyond the next expected one are held
        // for in-order delivery; later ones go unacked and are resent.
        private const int ReceiveWindow = 256;

        private static readonly Random epochs = new Random();

        private class Pending
        {
            public ushort Seq;
            public byte[] Packet;
            public float LastSent;
        }

        private class Peer
        {
            public IPEndPoint EndPoint;
            /// <summary>
            /// The epoch is drawn from 1 to 65535, so it is never 0, and each new Peer (including
            /// one created by DropPeer) gets its own.
            /// </summary>
            public readonly ushort SendEpoch = (ushort)epochs.Next(1, 65536);
            public ushort NextSendSeq;
            public int RecvEpoch = -1;
            public ushort NextRecvSeq;
            public readonly List<Pending> Unacked = new List<Pending>();
            public readonly Dictionary<ushort, byte[]> Early = new Dictionary<ushort, byte[]>();
            public Peer(IPEndPoint ep) { EndPoint = ep; }
        }

        private readonly UdpClient udp;
        private readonly bool isHost;
        private readonly int port;
        // Guest side: the single host. Host side: unused.
        private readonly IPEndPoint hostAddress;
        private readonly Peer[] peers = new Peer[Protocol.MaxPlayers];
        private readonly byte[] receiveBuffer = new byte[65536];

        private LanLink(UdpClient udp, bool isHost, int port, IPEndPoint host)
        {
            this.udp = udp;
            this.isHost = isHost;
            this.port = port;
            this.hostAddress = host;
            // On a guest, the host always occupies slot 0.
            if (host != null) peers[0] = new Peer(host);
        }

        public static LanLink Host(int port)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            IgnoreConnectionResets(udp);
            Plugin.Log.LogInfo("Hosting LAN game on port " + port);
            return new LanLink(udp, true, port, null);
        }

        public static LanLink Join(IPEndPoint host)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            IgnoreConnectionResets(udp);
            Plugin.Log.LogInfo("Joining LAN game at " + host);
            return new LanLink(udp, false, host.Port, host);
        }

        /// <summary>A guest is ready immediately; the host raises
        /// nothing here.</summary>
        public void Start()
        {
            // The host waits for players to announce themselves with a reliable packet instead.
            if (!isHost) RaiseReady();
        }

        public override string Kind => "LAN";
        public override bool IsHost => isHost;
        public override string Info
        {
            get
            {
                return isHost
                    ? "Your LAN address: " + LocalAddress() + ":" + port
                    : "Host: " + hostAddress;
            }
        }

        public override void Poll()
        {
            try
            {
                while (udp.Available > 0)
                {
                    // ReceiveFrom overwrites this with the sender's address; the initial value
                    // only fixes the address family.
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int len = udp.Client.ReceiveFrom(receiveBuffer, ref from);
                    // The receive buffer is reused for every datagram, so each one is copied
                    // before it is handed on.
                    var data = new byte[len];
                    Buffer.BlockCopy(receiveBuffer, 0, data, 0, len);
                    HandleDatagram(data, (IPEndPoint)from);
                }
            }
            catch (SocketException e)
            {
                // An exception ends the drain loop for this poll; the rest is read on the next
                // Poll, and resends below still run.
                Plugin.Log.LogWarning("LAN receive error: " + e.SocketErrorCode);
            }

            // Reliability layer: resend reliable packets whose ack is overdue.
            float now = UnityEngine.Time.realtimeSinceStartup;
            for (int i = 0; i < peers.Length; i++)
            {
                var peer = peers[i];
                if (peer == null) continue;
                for (int j = 0; j < peer.Unacked.Count; j++)
                {
                    // Every overdue packet is resent each interval with no backoff and no limit,
                    // until it is acked or the peer is dropped.
                    if (now - peer.Unacked[j].LastSent >= ResendInterval)
                    {
                        peer.Unacked[j].LastSent = now;
                        SendRaw(peer.Unacked[j].Packet, peer.EndPoint);
                    }
                }
            }
        }

        public override void Send(int slot, byte[] data, bool reliable)
        {
            byte[] unreliable = null;
            for (int i = 0; i < peers.Length; i++)
            {
                var peer = peers[i];
                if (peer == null || (slot != Everyone && slot != i)) continue;
                if (!reliable)
                {
                    // The unreliable datagram is identical for every peer, so it is built once and
                    // reused.
                    unreliable = unreliable ?? Wrap(PacketKind.Unreliable, null, data);
                    SendRaw(unreliable, peer.EndPoint);
                    continue;
                }
                // Each peer has its own sequence counter and epoch, so a broadcast reliable
                // message gets a separate packet per peer.
                var pending = new Pending
                {
                    Seq = peer.NextSendSeq++,
                };
                pending.Packet = Wrap(PacketKind.Reliable, pending.Seq, data, peer.SendEpoch);
                pending.LastSent = UnityEngine.Time.realtimeSinceStartup;
                peer.Unacked.Add(pending);
                SendRaw(pending.Packet, peer.EndPoint);
            }
        }

        public override void DropPeer(int slot)
        {
            // Out-of-range slots are ignored.
            if (slot < 0 || slot >= peers.Length) return;
            // On a guest, slot 0 is the host; it is replaced by a fresh
            // peer for the same address.
            peers[slot] = (!isHost && slot == 0 && hostAddress != null)
                ? new Peer(hostAddress)
                : null;
        }

        public override void Close()
        {
            // With all peers cleared, no resends remain queued.
            for (int i = 0; i < peers.Length; i++) peers[i] = null;
            udp.Close();
        }

        // --- framing ---

        private int SlotOf(IPEndPoint from)
        {
            for (int i = 0; i < peers.Length; i++)
                if (peers[i] != null && peers[i].EndPoint.Equals(from)) return i;
            return -1;
        }

        private void HandleDatagram(byte[] data, IPEndPoint from)
        {
            // Datagrams without the two magic bytes or a kind byte are ignored silently.
            if (data.Length < 3 || data[0] != Magic0 || data[1] != Magic1)
                return;
            var kind = (PacketKind)data[2];

            if (kind == PacketKind.Discover)
            {
                // Discovery is answered even before the sender has a slot, and only by a host.
                if (isHost) SendRaw(BuildDiscoverReply(), from);
                return;
            }

            int slot = SlotOf(from);
            // Only the host accepts unknown senders, and only on a Reliable packet. A stray ack or
            // unreliable packet from a stranger never claims a slot.
            if (slot < 0)
            {
                // Host side, first Reliable = a new player's hello.
                if (!isHost || kind != PacketKind.Reliable) return;
                // Host slots start at 1; slot 0 is never filled on the host.
                for (int i = 1; i < peers.Length && slot < 0; i++)
                    if (peers[i] == null) slot = i;
                if (slot < 0)
                {
                    Plugin.Log.LogWarning("Game is full: ignoring LAN player at " + from);
                    return;
                }
                peers[slot] = new Peer(from);
                Plugin.Log.LogInfo("LAN player connected from " + from + " (slot " + slot + ")");
            }
            var peer = peers[slot];

            switch (kind)
            {
                case PacketKind.Unreliable:
                    RaisePacket(slot, data, 3, data.Length - 3);
                    break;

                case PacketKind.Ack:
                    // Reliable and Ack packets need the 7-byte header; shorter ones are dropped.
                    if (data.Length < 7) break;
                    ushort acked = BitConverter.ToUInt16(data, 3);
                    ushort ackedEpoch = BitConverter.ToUInt16(data, 5);
                    // Acks carry the epoch they answer, so an ack for a sequence number from an
                    // earlier peer record cannot clear a packet of the current one.
                    if (ackedEpoch != peer.SendEpoch) break;
                    // All entries with that seq are removed. Only one should exist unless 65536
                    // sends are still outstanding.
                    peer.Unacked.RemoveAll(p => p.Seq == acked);
                    break;

                case PacketKind.Reliable:
                    if (data.Length < 7) break;
                    ushort seq = BitConverter.ToUInt16(data, 3);
                    ushort epoch = BitConverter.ToUInt16(data, 5);
                    // A changed epoch means the sender restarted its sequence at 0, so 0 becomes
                    // the next expected one even when a later packet arrives first. RecvEpoch
                    // starts at -1, which no ushort epoch equals, so the first reliable packet from
                    // a peer always takes this path; such a sender may be mid-sequence (this side
                    // restarted or dropped it), so the first packet seen becomes the next expected.
                    if (peer.RecvEpoch != epoch)
                    {
                        peer.NextRecvSeq = peer.RecvEpoch < 0 ? seq : (ushort)0;
                        peer.RecvEpoch = epoch;
                        peer.Early.Clear();
                    }
                    // Sequence numbers wrap at 65536, so the difference is taken as a signed
                    // 16-bit value. For example, with NextRecvSeq 65534 and seq 2, ahead is 4
                    // (ahead), while seq 65530 gives -4 (already delivered).
                    short ahead = (short)(seq - peer.NextRecvSeq);
                    // Too far ahead to hold: leave it unacked so the
                    // sender resends it once the gap has been filled.
                    if (ahead >= ReceiveWindow) break;
                    // Always ack, even duplicates: the ack may have been
                    // the lost one.
                    SendRaw(Wrap(PacketKind.Ack, seq, null, epoch), from);
                    // A duplicate is acked but not delivered again.
                    if (ahead < 0) break; // duplicate of delivered data
                    var body = new byte[data.Length - 7];
                    Buffer.BlockCopy(data, 7, body, 0, body.Length);
                    // Indexing rather than Add keeps a resent copy of an early packet from
                    // throwing; the later copy simply replaces the held one.
                    peer.Early[seq] = body;
                    byte[] packet;
                    // RaisePacket handlers may drop or replace this peer; once peers[slot] no
                    // longer holds it, delivery stops rather than feeding stale data under the
                    // slot.
                    while (peers[slot] == peer
                        && peer.Early.TryGetValue(peer.NextRecvSeq, out packet))
                    {
                        peer.Early.Remove(peer.NextRecvSeq);
                        peer.NextRecvSeq++;
                        RaisePacket(slot, packet, 0, packet.Length);
                    }
                    break;
            }
        }

        private byte[] BuildDiscoverReply()
        {
            using (var stream = new System.IO.MemoryStream())
            using (var w = new System.IO.BinaryWriter(stream))
            {
                w.Write(Magic0);
                w.Write(Magic1);
                w.Write((byte)PacketKind.DiscoverReply);
                w.Write(Protocol.Version);
                w.Write(Plugin.DisplayName());
                w.Write(port);
                w.Flush();
                return stream.ToArray();
            }
        }

        public static byte[] Wrap(PacketKind kind, ushort? seq, byte[] body, ushort epoch = 0)
        {
            // Only Reliable and Ack use the seq and epoch fields; the other kinds have a 3-byte
            // header.
            int header = seq.HasValue ? 7 : 3;
            var packet = new byte[header + (body ?? new byte[0]).Length];
            packet[0] = Magic0;
            packet[1] = Magic1;
            packet[2] = (byte)kind;
            if (seq.HasValue)
            {
                // Written low byte first. This matches BitConverter.ToUInt16 on little-endian
                // machines.
                packet[3] = (byte)(seq.Value & 0xFF);
                packet[4] = (byte)(seq.Value >> 8);
                packet[5] = (byte)(epoch & 0xFF);
                packet[6] = (byte)(epoch >> 8);
            }
            if (body != null) Buffer.BlockCopy(body, 0, packet, header, body.Length);
            return packet;
        }

        private void SendRaw(byte[] packet, IPEndPoint to)
        {
            // A null destination is skipped without an error.
            if (to == null) return;
            try { udp.Send(packet, packet.Length, to); }
            catch (SocketException e)
            { Plugin.Log.LogWarning("LAN send error: " + e.SocketErrorCode); }
        }

        /// <summary>Windows reports an ICMP port unreachable from an earlier
        /// send as an error on the next receive; ask the stack to stop
        /// reporting it (SIO_UDP_CONNRESET).</summary>
        public static void IgnoreConnectionResets(UdpClient udp)
        {
            try
            {
                // -1744830452 == unchecked((int)0x9800000C) ==
                // IOC_IN | IOC_VENDOR | 12 (SIO_UDP_CONNRESET)
                udp.Client.IOControl(-1744830452, new byte[4] { 0, 0, 0, 0 }, null);
            }
            catch (Exception) { }
        }

        public static string LocalAddress()
        {
            var best = "127.0.0.1";
            try
            {
                foreach (var addr in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (addr.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(addr)) continue;
                    var b = addr.GetAddressBytes();
                    // These are the private IPv4 ranges 192.168/16, 10/8 and 172.16–172.31.
                    bool lan = b[0] == 192 && b[1] == 168
                        || b[0] == 10
                        || (b[0] == 172 && b[1] >= 16 && b[1] <= 31);
                    if (lan) return addr.ToString(); // prefer a real LAN address
                    if (best == "127.0.0.1") best = addr.ToString();
                }
            }
            catch (Exception) { }
            return best;
        }
    }
}
