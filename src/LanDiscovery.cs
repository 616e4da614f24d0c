namespace GungeonOnline;

using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Finds running hosts on the local network (and on this machine): probe packets are broadcast to the
/// host port, and every host that is running replies with its name.
/// </summary>
public class LanDiscovery
{
    public class FoundHost
    {
        public string Name;
        public IPEndPoint Address;
        /// <summary>Whether the host runs the same gameplay version as this build (a reply mismatch is shown
        /// greyed out instead of being hidden, so a too-old host is visible rather than mysteriously absent).</summary>
        public bool SameVersion;
    }

    public readonly List<FoundHost> Found = new List<FoundHost>();

    private UdpClient udp;
    /// <summary>
    /// Big enough for any UDP datagram, so a reply is never cut short.
    /// </summary>
    private readonly byte[] receiveBuffer = new byte[65536];

    public bool Searching => udp != null;

    /// <summary>Starts a new search (stopping any search already running).</summary>
    public void Search(int port)
    {
        Stop();
        Found.Clear();
        try
        {
            // Port 0 lets the system pick a free local port. Host replies come back to it.
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            udp.EnableBroadcast = true;
            LanLink.IgnoreConnectionResets(udp);
            byte[] probe = LanLink.Wrap(LanLink.PacketKind.Discover, null, null, 0);
            // Broadcast covers other machines, loopback covers hosting on this very machine
            udp.Send(probe, probe.Length, new IPEndPoint(IPAddress.Parse(Plugin.LanSearchAddress.Value), port));
            udp.Send(probe, probe.Length, new IPEndPoint(IPAddress.Loopback, port));
        }
        catch (SocketException e)
        {
            Plugin.Log.LogWarning("LAN search failed: " + e.SocketErrorCode);
            // After a failure Searching is false, and Poll does nothing.
            Stop();
        }
    }

    /// <summary>Gathers replies (call each frame while searching).</summary>
    public void Poll()
    {
        if (udp == null) return;
        try
        {
            // Drains every queued datagram without blocking the frame.
            while (udp.Available > 0)
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int len = udp.Client.ReceiveFrom(receiveBuffer, ref remote);
                var data = new byte[len]; System.Buffer.BlockCopy(receiveBuffer, 0, data, 0, len);
                HandleReply(data, (IPEndPoint)remote);
            }
        }
        catch (SocketException) { }
    }

    public void Stop()
    {
        if (udp != null) udp.Close();
        udp = null;
    }

    private void HandleReply(byte[] data, IPEndPoint from)
    {
        // A reply shorter than 3 bytes, or without these leading bytes, is dropped.
        if (data.Length < 3 || data[0] != LanLink.Magic0 || data[1] != LanLink.Magic1 || data[2] != (byte)LanLink.PacketKind.DiscoverReply) return;
        try
        {
            using (var r = new BinaryReader(new MemoryStream(data, 3, data.Length - 3)))
            {
                // Reply layout is an int, the name, then the port. The address is the sender's IP
                // with that port. Any int other than Protocol.Version still lists the host, marked as not the
                // same version.
                var host = new FoundHost { SameVersion = r.ReadInt32() == Protocol.Version,
                    Name = r.ReadString(),
                    Address = new IPEndPoint(from.Address, r.ReadInt32()) };
                // Both probes can reach the same host, so a repeat from the same address and port
                // is dropped.
                foreach (FoundHost known in Found)
                    if (known.Address.Equals(host.Address)) return;   // same host, same port: one list entry
                Found.Add(host);
            }
        }
        catch (System.Exception) { }   // stray packet on the port: ignore
    }
}

public abstract class Transport
{
    public abstract string Kind { get; }
    public abstract bool IsHost { get; }
    public abstract string Info { get; }
    /// <summary>Target slot for Send meaning every peer.</summary>
    public const int Everyone = -1;

    /// <summary>Sends to every peer.</summary>
    public void Send(byte[] data, bool reliable) { Send(Everyone, data, reliable); }
    public abstract void Poll();
    /// <summary>Sends to one peer's slot or to everybody (Transport.Everyone).</summary>
    public abstract void Send(int slot, byte[] data, bool reliable);
    public abstract void DropPeer(int slot);
    public abstract void Close();

    /// <summary>Data arrived from a peer. Offset/length index into buffer.</summary>
    public System.Action<int, byte[], int, int> OnPacket;
    public System.Action OnReady;
    /// <summary>A peer disconnected (or the connection dropped), with a reason string if any.</summary>
    public System.Action<int, string> OnLost;

    /// <summary>
    /// Raising with no handler attached does nothing.
    /// </summary>
    protected void RaiseReady() { if (OnReady != null) OnReady(); }
    protected void RaiseLost(int slot, string reason) { if (OnLost != null) OnLost(slot, reason); }
    protected void RaisePacket(int slot, byte[] data, int offset, int length)
    { if (OnPacket != null) OnPacket(slot, data, offset, length); }
}
