using System.IO;
using UnityEngine;

namespace GungeonOnline
{
    /// <summary>
    /// Pausing is local to each client, so this makes a pause stop the game
    /// for everyone: whenever another player pauses, our world is held at a
    /// standstill for as long as it lasts.
    /// </summary>
    public static class PauseSync
    {
        private static NetSession session;
        /// <summary>
        /// One flag per client slot, set from that player's Paused messages.
        /// </summary>
        private static readonly bool[] pausedBy = new bool[Protocol.MaxPlayers];
        private static bool wePaused;
        private static bool partnerPaused;
        private static GameObject freezeKey;

        /// <summary>Name of another player who has the game paused; empty
        /// when nobody does.</summary>
        public static string PausedBy = "";

        public static bool PartnerPaused { get { return partnerPaused; } }

        public static void Init(NetSession netSession)
        {
            session = netSession;
            freezeKey = new GameObject("GungeonOnline PauseFreeze");
            Object.DontDestroyOnLoad(freezeKey);
        }

        public static void Update()
        {
            bool connected = session != null && session.Status == NetSession.State.Connected;
            // When offline, any held freeze is released so the local game cannot stay stopped at
            // time scale zero.
            if (!connected)
            {
                for (int i = 0; i < pausedBy.Length; i++) pausedBy[i] = false;
                SetPartnerPaused(false);
                wePaused = false;
                return;
            }

            PlayerController me = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            // Our pause is announced only while alive and not loading, so a death or loading
            // screen never freezes the others.
            bool alive = me != null && GameManager.Instance.IsPaused &&
                         !GameManager.Instance.IsLoadingLevel &&
                         me.healthHaver != null && !me.healthHaver.IsDead;
            bool loading = GameManager.HasInstance && GameManager.Instance.IsLoadingLevel;

            // A pause stops counting while a level loads, or once that player
            // has left, lost their body or died.
            string names = "";
            for (int i = 0; i < pausedBy.Length; i++)
            {
                RemotePlayerState remote = session.Players[i];
                if (pausedBy[i] && (loading || !remote.Connected || !remote.HasPlayer || remote.IsDead))
                    pausedBy[i] = false;
                // Only the first pausing player's name is shown, but any pausing player freezes
                // the game.
                if (pausedBy[i] && names.Length == 0) names = remote.Name;
            }
            PausedBy = names;
            SetPartnerPaused(names.Length > 0);

            // Sent only on change, so the reliable channel carries one message per pause or
            // unpause, not one per frame.
            if (alive != wePaused)
            {
                wePaused = alive;
                session.SendReliable(MsgType.Paused, w => w.Write(alive));
            }
        }

        public static void OnPaused(BinaryReader r)
        {
            bool paused = r.ReadBoolean();
            Plugin.Log.LogInfo(session.PeerName + (paused ? " paused the game." : " unpaused the game."));
            // The sender slot is range-checked before indexing, so a bad slot is ignored.
            if (session.From >= 0 && session.From < pausedBy.Length) pausedBy[session.From] = paused;
        }

        private static void SetPartnerPaused(bool paused)
        {
            // Guarded so the multiplier is registered once and cleared once, keyed on freezeKey.
            if (paused == partnerPaused) return;
            partnerPaused = paused;
            if (paused)
            {
                // A zero time scale holds the world still until it is cleared.
                BraveTime.RegisterTimeScaleMultiplier(0f, freezeKey);
            }
            else
            {
                BraveTime.ClearMultiplier(freezeKey);
            }
        }
    }
}
