/*
 * Holds what is known about one remote player: connection details, the latest received snapshot of
 * their character, pet and gun, and buffers of their movement. Reset marks the slot disconnected,
 * clears the name, scene and presence flags and empties both motion buffers. Slot, Look and the
 * appearance fields keep their last values.
 */
using UnityEngine;

namespace GungeonOnline
{
	public class RemotePlayerState
	{
		public int Slot;
		public bool Connected;
		public string Name = "";
		/// <summary>
		/// Starts at -1, and Reset returns it there, meaning no reading.
		/// </summary>
		public float PingMs = -1f;
		public float LastHeard;

		public bool HasPlayer;
		public string Scene = "";
		public string CustomCharacter = "";
		public string Clip = "";
		public float SentAt = -1f;
		/// <summary>
		/// Readonly, so Reset empties the buffer in place rather than replacing it.
		/// </summary>
		public readonly MotionBuffer Motion = new MotionBuffer();
		public PlayerLook Look = new PlayerLook();
		public Vector2 Position;
		public Vector2 Aim;
		public float ReceivedAt;

		// The partner's companion and gun, mirrored from their real Player.
		public string PetGuid = "", PetClip = "";
		/// <summary>
		/// Movement samples for the companion, kept apart from the player's own Motion buffer.
		/// </summary>
		public readonly MotionBuffer PetMotion = new MotionBuffer();
		public int GunId = -1;
		public int Identity;

		public bool AltCostume;
		public bool Visible;
		public int Frame;
		public bool FlipX;
		public Vector2 FeetPosition;
		public bool IsDead;
		public bool OnBreak;
		public float Health;
		public float MaxHealth;
		public float Armor;
		public int Blanks;
		public Vector2 RootOffset;
		public bool HasPet;
		public int PetFrame;
		public bool PetFlipX;
		public Vector2 PetFeet;
		public bool HasGun;
		public int GunSpriteId;
		public Vector2 GunOffset;
		public float GunAngle;
		public bool GunFlipY;
		public float GunHeight;
		public bool HasShadow;
		public Vector3 ShadowOffset;

		public RemotePlayerState() { }

		/// <summary>
		/// Leaves Slot, LastHeard, Position, health and the gun fields as they were; code reading
		/// them should check Connected and HasPlayer first.
		/// </summary>
		public void Reset()
		{
			Connected = false;
			Name = "";
			PingMs = -1f;
			HasPlayer = false;
			IsDead = false;
			HasPet = false;
			Scene = "";
			SentAt = -1f;
			Motion.Clear();
			PetMotion.Clear();
		}
	}
}
