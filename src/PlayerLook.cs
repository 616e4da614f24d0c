using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
	// How a player's body is tinted: the shader's special flags, the flat-colour override and the
	// override colour, plus whether they are burning. Read for the local player and applied to puppets.
	public class PlayerLook
	{
		public Vector4 SpecialFlags;
		public Color   FlatColor = new Color(0f, 0f, 0f, 0f);    // GameActor.OverrideFlatColor
		public Color   OverrideColor = new Color(0f, 0f, 0f, 0f); // GameActor.OverrideColor
		public bool    OnFire;

		// Shader property ids held in private fields of GameActor. Read once, from a local player.
		private static readonly FieldInfo specialFlagsIdField    = AccessTools.Field(typeof(GameActor), "m_specialFlagsID");
		private static readonly FieldInfo flatColorIdField       = AccessTools.Field(typeof(GameActor), "m_overrideFlatColorID");
		private static readonly FieldInfo overrideColorIdField   = AccessTools.Field(typeof(GameActor), "m_overrideColorID");

		private static int  specialFlagsId  = 0;
		private static int  flatColorId     = 0;
		private static int  overrideColorId = 0;
		private static bool haveIds         = false;

		private static bool GetIds(PlayerController p)
		{
			if (haveIds) return true;
			if (p == null) return false;
			specialFlagsId  = (int)specialFlagsIdField.GetValue(p);
			flatColorId     = (int)flatColorIdField.GetValue(p);
			overrideColorId = (int)overrideColorIdField.GetValue(p);
			// Ids only count as known once at least one is non-zero, so a player read too early is
			// retried on the next call instead of caching zeros.
			haveIds = specialFlagsId != 0 || flatColorId != 0 || overrideColorId != 0;
			return haveIds;
		}

		// Zero flags/clear flat colour if the material or ids aren't ready.
		public static PlayerLook Read(PlayerController p)
		{
			var l = new PlayerLook();
			// With no sprite, renderer or ids the defaults stand: zero flags, fully transparent
			// flat and override colours, and not on fire.
			if (p == null || p.sprite == null || p.sprite.renderer == null || !GetIds(p)) return l;
			Material m = p.sprite.renderer.sharedMaterial;
			if (m != null) {
				// Each property is checked separately because a material may carry only some of
				// them; a missing one keeps its default.
				if (m.HasProperty(specialFlagsId))  l.SpecialFlags  = m.GetVector(specialFlagsId);
				if (m.HasProperty(flatColorId))     l.FlatColor     = m.GetColor(flatColorId);
				if (m.HasProperty(overrideColorId)) l.OverrideColor = m.GetColor(overrideColorId);
			}
			l.OnFire = p.IsOnFire;
			return l;
		}

		// Writes the look onto a material, e.g. a puppet's body.
		public void ApplyTo(Material m)
		{
			// Ids come from the local player, not from the puppet, so nothing is applied until a
			// local player has been read.
			PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
			if (m == null || !GetIds(local)) return;
			if (m.HasProperty(specialFlagsId))  m.SetVector(specialFlagsId, SpecialFlags);
			if (m.HasProperty(flatColorId))     m.SetColor(flatColorId, FlatColor);
			if (m.HasProperty(overrideColorId)) m.SetColor(overrideColorId, OverrideColor);
		}
	}
}
