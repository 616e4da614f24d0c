using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace GungeonOnline
{
    /// <summary>
    /// A once-a-minute report of how much traffic this session moved in each direction, broken down by message type.
    /// The report goes to the log only.
    /// </summary>
    public static class NetStats
    {
        private const float Interval = 60f;

        /// <summary>
        /// Indexed by the numeric message type, so every type value must fall within 0 to 255.
        /// </summary>
        private static readonly long[] sentBytes = new long[256];
        private static readonly int[] sentCount = new int[256];
        private static readonly long[] receivedBytes = new long[256];
        private static readonly int[] receivedCount = new int[256];
        /// <summary>
        /// Negative means no interval has started yet; the first connected Update only starts the
        /// clock.
        /// </summary>
        private static float since = -1f;

        /// <summary>
        /// One packet of this type went out, carrying <paramref name="bytes"/> of payload. Each target copy carries the
        /// same payload again, so a broadcast counts once for each recipient rather than once in total.
        /// </summary>
        public static void Sent(MsgType type, int bytes, int copies)
        {
            int index =(int)type;
            // Widened to long before multiplying so a large payload times many copies cannot
            // overflow int.
            sentBytes[index] +=(long)bytes *copies;
            sentCount[index] +=copies;
        }

        public static void Received(MsgType type, int bytes)
        {
            int index =(int)type;
            receivedBytes[index] +=bytes;
            receivedCount[index]++;
        }

        public static void Update(bool connected)
        {
            float now =Time.realtimeSinceStartup;
            // While disconnected the clock keeps restarting and the counters are emptied, so the
            // first report after connecting covers only connected time.
            if (since <0f || !connected)
            {
                since =now;
                if (!connected) Clear();
                return;
            }
            if (now -since <Interval) return;

            // The real elapsed time is used, not Interval, because frames rarely land exactly on
            // 60 seconds; 61.2 s of 1,254,400 bytes reports 20.0 KB/s.
            float seconds =now -since;
            since =now;

            long outBytes =0, inBytes =0;
            var used =new List<int>();
            for (int index =0; index <256; index++)
            {
                outBytes +=sentBytes[index];
                inBytes +=receivedBytes[index];
                if (sentBytes[index] +receivedBytes[index] >0) used.Add(index);
            }
            // A silent minute writes no line; the counters are all zero already, so nothing needs
            // clearing.
            if (outBytes +inBytes ==0) return;

            // Busiest type first by combined in and out bytes, so the eight listed are the
            // heaviest.
            used.Sort((a, b) => (sentBytes[b] +receivedBytes[b]).CompareTo(sentBytes[a] +receivedBytes[a]));

            var sb =new StringBuilder();
            sb.Append("Network last minute: out ").Append(Kb(outBytes, seconds)).Append(" KB/s, in ")
              .Append(Kb(inBytes, seconds)).Append(" KB/s. Top:");
            for (int index =0; index <used.Count && index <8; index++)
            {
                int type =used[index];
                sb.Append(' ').Append((MsgType)type).Append(" out ").Append(Kb(sentBytes[type], seconds)).Append('/')
                  .Append((sentCount[type] /seconds).ToString("0")).Append("msg in ")
                  .Append(Kb(receivedBytes[type], seconds)).Append('/').Append((receivedCount[type] /seconds).ToString("0"))
                  .Append("msg;");
            }
            Plugin.Log.LogInfo(sb.ToString());
            Clear();
        }

        /// <summary>
        /// Bytes per second in KB with one decimal, e.g. 3072 bytes over 60 s gives "0.1".
        /// </summary>
        private static string Kb(long bytes, float seconds) { return (bytes /1024f /seconds).ToString("0.0"); }

        private static void Clear()
        {
            for (int index =0; index <256; index++)
            {
                sentBytes[index] =receivedBytes[index] =0;
                sentCount[index] =receivedCount[index] =0;
            }
        }
    }
}
