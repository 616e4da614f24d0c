using System.Collections.Generic;
using UnityEngine;

namespace GungeonOnline
{
	// Draws a player's burning as the base game does for its own players: pick GameActorFireEffect
	// out of PlayerController.stats and instantiate a few of its flame prefabs over the body.
	public class PuppetFlames
	{
		const int   FlameCount = 3;
		readonly List<GameObject> flames = new List<GameObject>();

		// Call every frame with whether the player is burning and where their body is.
		public void Update(bool onFire, tk2dBaseSprite body)
		{
			if (!onFire || body == null || !body.gameObject.activeInHierarchy)
			{
				Clear();
				return;
			}
			// Flames are lit once and left alone; only the first entry is checked to tell whether
			// the set still exists.
			if (flames.Count > 0)
			{
				if (flames[0] != null) return; // already lit
				// Destroyed Unity objects compare equal to null, so an empty slot here means the
				// parent body went away and the set must be relit.
				flames.Clear();                // they died with their parent (the body was destroyed)
			}
			// Any local player's effect set works: it's used as prefabs, not referenced.
			PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
			GameActorFireEffect fire = local != null && local.stats != null ? local.stats.OnFireSourceEffect : null;
			// With no usable effect set, nothing is lit and the next frame tries again.
			if (fire == null || fire.FlameVfx == null || fire.FlameVfx.Count == 0) return;

			Bounds b = body.GetBounds();
			for (int i = 0; i < FlameCount; i++)
			{
				GameObject prefab = fire.FlameVfx[Random.Range(0, fire.FlameVfx.Count)];
				// A null prefab is skipped, so fewer than three flames may be lit, and the set is
				// not refilled later.
				if (prefab == null) continue;
				// Flames spread across the full width and from the bottom up to three quarters of
				// the height, drawn slightly in front of the body.
				Vector3 spot = new Vector3(
					Random.Range(b.min.x, b.max.x),
					Random.Range(b.min.y, b.center.y + b.extents.y * 0.5f),
					-0.1f);
				GameObject flame = Object.Instantiate(prefab);
				// Parenting to the body makes the flames follow it and die with it.
				flame.transform.parent = body.transform;
				flame.transform.localPosition = spot;
				flames.Add(flame);
			}
		}

		public void Clear()
		{
			foreach (var f in flames)
				if (f != null) Object.Destroy(f);
			flames.Clear();
		}
	}
}
