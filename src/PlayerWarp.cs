using UnityEngine;

namespace GungeonOnline
{
	// Partner logic that isn't a body or an enemy: warping to each other and pulling a ghost into
	// a fight.
	public static class PlayerWarp
	{
		static NetSession session;

		const float GhostPullDelay = 1f; // how long a "we're fighting" ghost waits before pulling the partner over
		static float ghostPullAt = -1f;               // when the pending ghost pull fires, or < 0
		static int   ghostPullTo = -1;                //   ... toward this partner index
		static float pullGiveUpAt;

		public static void Init(NetSession netSession)
		{
			session = netSession;
		}

		static Vector2 BasePoint(RemotePlayerState r)
		{
			return r.FeetPosition + r.RootOffset;
		}

		// The partner to warp to from `preferred` (a partner index), or the nearest one on this
		// floor (`preferred` < 0). Null if there is no one here to warp to.
		static RemotePlayerState PickPartner(int preferred)
		{
			if (session == null) return null;
			string here = LevelSync.CurrentLevelKey();
			if (preferred >= 0 && preferred < session.Players.Length)
			{
				RemotePlayerState r = session.Players[preferred];
				if (r.Connected && r.HasPlayer && r.Scene == here) return r;
			}
			PlayerController me = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
			Vector2 mine = me != null ? me.CenterPosition : Vector2.zero;
			RemotePlayerState best = null;
			float bestDist = float.MaxValue;
			foreach (RemotePlayerState r in session.Remotes)
			{
				if (!r.HasPlayer || r.Scene != here) continue;
				// Dead partners get a large penalty so a living one on this floor is always chosen
				// if there is one, and a dead one only otherwise.
				float dist = Vector2.Distance(mine, r.Position) + (r.IsDead ? 100000f : 0f);
				if (dist < bestDist) { best = r; bestDist = dist; }
			}
			return best;
		}

		// Whether a warp to a partner would work, and if not why. Used both to act and to tell the
		// player why nothing happened.
		public static bool CanTeleportToPartner(out string reason)
		{
			return CanTeleportTo(-1, out reason);
		}

		static bool CanTeleportTo(int slot, out string reason)
		{
			reason = null;
			PlayerController me = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
			// Checks run in order and only the first failing reason is reported.
			if (session == null || session.Status != NetSession.State.Connected) reason = "not connected";
			else if (me == null) reason = "you have no character";
			else if (PickPartner(slot) == null) reason = "nobody else is on this floor";
			else if (GameManager.Instance.IsLoadingLevel) reason = "loading";
			else if (!me.IsGhost && me.CurrentRoom != null && me.CurrentRoom.IsSealed) reason = "you're in a locked fight";
			return reason == null;
		}

		public static void TeleportToPartner()
		{
			int preferred = session != null ? session.From : -1;
			if (!CanTeleportTo(preferred, out _))
				return;
			RemotePlayerState player = PickPartner(preferred);
			// Safe to dereference: the check above already found a partner for the same index.
			Plugin.Log.LogInfo("Teleporting to " + player.Name + ".");
			GameManager.Instance.PrimaryPlayer.WarpToPoint(BasePoint(player), true, true);
		}

	// Once the partner has been in the fight for a moment, pull the local player over to them.
	// Gives up if it still can't be done a few seconds later.
	public static void ScheduleGhostPull()
	{
		ghostPullAt = Time.realtimeSinceStartup + GhostPullDelay;
		ghostPullTo = session != null ? session.From : -1;
		// The pull is retried each frame for five seconds after it first becomes due before giving
		// up.
		pullGiveUpAt = ghostPullAt + 5f;
	}

		public static void Update()
		{
			float now = Time.realtimeSinceStartup;

			if (ghostPullAt >= 0f && now >= ghostPullAt)
			{
				PlayerController me = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
				// While nobody can act, the give-up time keeps moving so that time spent paused
				// does not use up the five seconds.
				if (me == null || GameManager.Instance.IsPaused || PauseSync.PartnerPaused)
					pullGiveUpAt = Mathf.Max(pullGiveUpAt, now + 5f);
				else
				{
					string why;
					if (CanTeleportTo(ghostPullTo, out why))
					{
						// Clearing the time first stops the pull from firing again on later
						// frames.
						ghostPullAt = -1f;
						RemotePlayerState player = PickPartner(ghostPullTo);
						Plugin.Log.LogInfo(me.IsGhost
							? player.Name + " started a fight; joining them as a ghost."
							: player.Name + " started a fight; joining them.");
						me.WarpToPoint(BasePoint(player), true, true);
					}
					else if (now >= pullGiveUpAt)
					{
						ghostPullAt = -1f;
						Plugin.Log.LogInfo("Couldn't join the fight: " + why + ".");
					}
				}
			}

		}
	}
}
