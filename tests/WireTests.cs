/*
 * Checks the wire layer in two parts. The first part covers how Protocol frames a message,
 * quantizes positions and hashes strings, and the static slot fields are reset after use. The
 * second part covers LanLink's reliable delivery, first between a real host and guest and then
 * with hand-built packets that arrive out of order, twice, or under a new epoch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

namespace GungeonOnline.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void MessageStartsWithTypeThenSenderSlotAndSendAsOverridesTheSlot()
        {
            Protocol.LocalSlot = 2;
            Protocol.SendAs = -1;
            byte[] m = Protocol.Build(MsgType.EnemyDamage, w => w.Write(7));
            // Expected bytes are the type, then slot 2, then the int 7 written little-endian as 7,
            // 0, 0, 0.
            Assert.Equal(new byte[] { (byte)MsgType.EnemyDamage, 2, 7, 0, 0, 0 }, m);
            Protocol.SendAs = 3;
            // LocalSlot and SendAs are static, so the finally block restores them for other tests.
            try { Assert.Equal(3, Protocol.Build(MsgType.EnemyDamage, null)[1]); }
            finally { Protocol.SendAs = -1; Protocol.LocalSlot = 0; }
        }

        [Fact]
        public void QuantizedPositionsRoundTripToAThirtySecondAndClamp()
        {
            Assert.Equal(-1.25f, Protocol.DQ(Protocol.Q(-1.25f)));
            // Positions are kept in 1/32 steps. 3.04 × 32 = 97.28 becomes 97, and 97 / 32 =
            // 3.03125.
            Assert.Equal(3.03125f, Protocol.DQ(Protocol.Q(3.04f)));
            // 5000 × 32 = 160000 does not fit in a short, so it clamps to 32767.
            Assert.Equal(short.MaxValue, Protocol.Q(5000f));
            var stream = new MemoryStream();
            Protocol.WriteQ(new BinaryWriter(stream), new Vector2(12.5f, -0.0625f));
            stream.Position = 0;
            Vector2 back = Protocol.ReadQ(new BinaryReader(stream));
            Assert.Equal(12.5f, back.x);
            Assert.Equal(-0.0625f, back.y);
        }

        [Fact]
        public void HashIsFnv1a()
        {
            // Hashing no characters returns the initial value unchanged, and null hashes the same
            // as the empty string.
            Assert.Equal(unchecked((int)2166136261), Protocol.Hash(""));
            Assert.Equal(Protocol.Hash(""), Protocol.Hash(null));
            Assert.Equal(unchecked((int)0xE40C292C), Protocol.Hash("a"));
            Assert.NotEqual(Protocol.Hash("ab"), Protocol.Hash("ba"));
        }
    }

    public class LanLinkTests
    {
        /// <summary>
        /// Sets Plugin.Log only when it is still null, and does so before any test in this class
        /// runs.
        /// </summary>
        static LanLinkTests() { Plugin.Log ??= BepInEx.Logging.Logger.CreateLogSource("test"); }

        private static int FreePort()
        {
            // Port 0 makes the OS pick a free port. The port is read back and then released for
            // LanLink to use over UDP.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void ReliablePacketsArriveOnceAndInOrderBetweenTwoLinks()
        {
            int port = FreePort();
            LanLink host = LanLink.Host(port), guest = LanLink.Join(new IPEndPoint(IPAddress.Loopback, port));
            var got = new List<(int slot, byte value)>();
            host.OnPacket = (slot, data, offset, length) => got.Add((slot, data[offset]));
            guest.Start();
            for (byte i = 0; i < 50; i++) guest.Send(new[] { i }, true);
            // Both sides are polled at most 100 times, 10 ms apart, and polling stops as soon as
            // all 50 packets have arrived.
            for (int t = 0; t < 100 && got.Count < 50; t++) { host.Poll(); guest.Poll(); Thread.Sleep(10); }
            host.Close(); guest.Close();
            Assert.Equal(50, got.Count);
            // The host sees the guest as slot 1. The payloads must arrive in send order with none
            // repeated.
            for (int i = 0; i < 50; i++) Assert.Equal((1, (byte)i), got[i]);
        }

        [Fact]
        public void EarlyAndRepeatedReliablePacketsAreHeldThenDeliveredOnce()
        {
            int port = FreePort();
            LanLink host = LanLink.Host(port);
            var got = new List<byte>();
            host.OnPacket = (slot, data, offset, length) => got.Add(data[offset]);
            using var raw = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var to = new IPEndPoint(IPAddress.Loopback, port);
            // Builds reliable packets by hand with a chosen sequence number and epoch, which
            // defaults to 9, and sends them from a bare UDP socket.
            void Send(ushort seq, byte value, ushort epoch = 9) { byte[] p = LanLink.Wrap(LanLink.PacketKind.Reliable, seq, new[] { value }, epoch); raw.Send(p, p.Length, to); }
            // Sleeps 50 ms so loopback delivery can finish, then polls once.
            void Drain() { Thread.Sleep(50); host.Poll(); }
            Send(0, 10); Drain();
            Send(2, 12); Drain();
            // Sequence 2 arrived before 1, so it is held back and only 10 has been delivered.
            Assert.Equal(new byte[] { 10 }, got);
            Send(1, 11); Send(1, 11); Send(0, 10); Drain();
            // The second 1 and the repeated 0 are dropped. Once 1 arrives, the held 2 is released
            // after it.
            Assert.Equal(new byte[] { 10, 11, 12 }, got);
            // A new epoch starts at 0, even when its second packet overtakes its first.
            Send(1, 21, 10); Drain();
            // Sequence 1 of epoch 10 waits until sequence 0 of that epoch arrives, so 20 is
            // delivered before 21.
            Send(0, 20, 10); Drain();
            host.Close();
            Assert.Equal(new byte[] { 10, 11, 12, 20, 21 }, got);
        }
    }
}
