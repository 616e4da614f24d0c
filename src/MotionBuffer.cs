using System.Collections.Generic;
using UnityEngine;

namespace GungeonOnline
{
    // Where a remote object is drawn. Positions arrive as timestamped
    // snapshots; drawn the moment each one arrives, it would step between
    // fixes instead of moving. This buffers the snapshots and draws slightly in
    // the past, interpolating between them, so motion appears smooth.
    public class MotionBuffer
    {
        // Render this far behind the sender's clock (sender time + clock offset
        // + delay), so the next snapshot is normally already here.
        private const float InterpolationDelay = 0.1f;
        // Extrapolate at most this far past the newest snapshot when a packet
        // has been lost, and then hold still rather than run away.
        private const float MaxPrediction = 0.15f;
        // A jump bigger than this is a teleport, not movement: do it at once
        // rather than dragging the object across.
        private const float TeleportDistance = 4f;

        private struct Snapshot
        {
            public float Time;
            public Vector2 Position;
        }

        private readonly List<Snapshot> snapshots = new List<Snapshot>();
        private float clockOffset;
        private bool hasOffset;

        public void Clear()
        {
            snapshots.Clear();
            hasOffset = false;
        }

        // Add a snapshot. "senderTime" is the timestamp the sender put on the
        // packet, on its own clock.
        public void Add(float senderTime, Vector2 position)
        {
            float offset = Time.realtimeSinceStartup - senderTime;
            // The offset is re-based at once when it jumps by more than 1 s, for example after a
            // hitch or a new sender. Otherwise it is smoothed by 5% per packet to filter out
            // jitter.
            if (!hasOffset || Mathf.Abs(offset - clockOffset) > 1f)
            {
                clockOffset = offset;
            }
            else
            {
                clockOffset = Mathf.Lerp(clockOffset, offset, 0.05f);
            }
            hasOffset = true;

            // Out-of-order or duplicate: keep them in order, drop repeats.
            int i = snapshots.Count;
            // This walks back from the end, so an in-order packet costs nothing. A late packet is
            // inserted at its sorted place.
            while (i > 0 && snapshots[i - 1].Time > senderTime)
            {
                i--;
            }
            if (i > 0 && Mathf.Approximately(snapshots[i - 1].Time, senderTime))
            {
                return;
            }
            snapshots.Insert(i, new Snapshot { Time = senderTime, Position = position });

            // Keep about a second of history, but never fewer than two snapshots.
            while (snapshots.Count > 2 && snapshots[0].Time < senderTime - 1f)
            {
                snapshots.RemoveAt(0);
            }
        }

        public bool HasData
        {
            get { return snapshots.Count > 0; }
        }

        public Vector2 Sample()
        {
            if (snapshots.Count == 0)
            {
                return Vector2.zero;
            }
            if (snapshots.Count == 1)
            {
                return snapshots[0].Position;
            }

            // This is the sender-clock time being drawn, 0.1 s behind the estimated current sender
            // time.
            float now = Time.realtimeSinceStartup - clockOffset - InterpolationDelay;
            if (now <= snapshots[0].Time)
            {
                // Before the oldest snapshot the object holds at that snapshot; it does not
                // extrapolate backwards.
                return snapshots[0].Position;
            }

            for (int i = 0; i < snapshots.Count - 1; i++)
            {
                Snapshot a = snapshots[i];
                Snapshot b = snapshots[i + 1];
                if (now <= b.Time)
                {
                    if ((b.Position - a.Position).sqrMagnitude > TeleportDistance * TeleportDistance)
                    {
                        // A teleport is not smoothed: the old spot is held until b's time, then
                        // the object jumps to b.
                        return now < b.Time ? a.Position : b.Position;
                    }
                    // The 0.0001 floor guards against a zero span. For example, a at 1.0, b at 1.1
                    // and now 1.05 give u 0.5, the midpoint.
                    float u = (now - a.Time) / Mathf.Max(b.Time - a.Time, 0.0001f);
                    return Vector2.Lerp(a.Position, b.Position, u);
                }
            }

            // have run out of snapshots: carry on the last measured motion for a
            // moment if the latest step was not a teleport
            Snapshot last = snapshots[snapshots.Count - 1];
            Snapshot before = snapshots[snapshots.Count - 2];
            float gap = last.Time - before.Time;
            if (gap <= 0.0001f || (last.Position - before.Position).sqrMagnitude >
                TeleportDistance * TeleportDistance)
            {
                return last.Position;
            }
            Vector2 velocity = (last.Position - before.Position) / gap;
            // The extrapolation is capped at 0.15 s. For example, a speed of 10 units/s moves the
            // object at most 1.5 units past the last fix, and then it stops.
            return last.Position + velocity * Mathf.Min(now - last.Time, MaxPrediction);
        }
    }
}
