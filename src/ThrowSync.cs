/*
 * Copies item-spawned objects between partners over the session. A Harmony postfix on
 * SpawnObjectPlayerItem.DoSpawn sends a reliable Throw message with the level key, item id, angle,
 * player center, aim vector and synergy flag. OnThrow reads those fields in the same order, drops
 * throws from another level, picks the prefab and calls Spawn. Init must run first, since the
 * postfix sends nothing while session is null. The spawningRemote flag stays set while a received
 * throw is spawned.
 */
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline;

// Mirrors objects spawned by the local player's items onto the partner's game: the partner spawns
// the same object at the same place. Items that spawn enemies, Kagebunshin and Cigarettes are not copied.
public static class ThrowSync
{
    private static NetSession session;
    /// <summary>
    /// If DoSpawn is reached while a received throw is being spawned, the postfix does not send it
    /// back.
    /// </summary>
    private static bool spawningRemote;

    public static void Init(NetSession netSession, Harmony harmony)
    {
        session = netSession;
        // PatchAll on this type applies the attribute-marked postfix below.
        harmony.PatchAll(typeof(ThrowSync));
    }

    private static bool Copyable(SpawnObjectPlayerItem item)
    {
        // Both sender and receiver use this filter, so excluded kinds are neither sent nor
        // spawned.
        return item != null && string.IsNullOrEmpty(item.enemyGuidToSpawn)
            && !item.IsKageBunshinItem && !item.IsCigarettes;
    }

    [HarmonyPatch(typeof(SpawnObjectPlayerItem), "DoSpawn")]
    [HarmonyPostfix]
    private static void AfterDoSpawn(SpawnObjectPlayerItem __instance, PlayerController user, float angleFromAim)
    {
        // Only spawns by the local primary player during a connected session are sent, and only
        // when an object was actually spawned and the user has a rigidbody.
        if (spawningRemote || session == null || session.Status != NetSession.State.Connected ||
            user == null || !GameManager.HasInstance || user != GameManager.Instance.PrimaryPlayer ||
            !Copyable(__instance) || __instance.spawnedPlayerObject == null || user.specRigidbody == null) return;

        int itemId = __instance.PickupObjectId;
        Vector2 center = user.specRigidbody.UnitCenter;
        // The aim vector runs from the sprite center to the aim point and is not normalized; Spawn
        // uses it for both rotation and toss direction.
        Vector2 aim = user.unadjustedAimPoint - user.LockedApproximateSpriteCenter;
        // The spawned object's name tells whether the synergy variant came out.
        bool synergy = __instance.SynergyObjectToSpawn != null
            && __instance.spawnedPlayerObject.name.StartsWith(__instance.SynergyObjectToSpawn.name);
        string level = LevelSync.CurrentLevelKey();
        Plugin.Log.LogInfo("Threw " + __instance.name + "; copying it to the partner.");
        session.SendReliable(MsgType.Throw, w =>
        {
            // This write order must match the read order in OnThrow exactly.
            w.Write(level); w.Write(itemId); w.Write(angleFromAim);
            w.Write(center.x); w.Write(center.y); w.Write(aim.x); w.Write(aim.y);
            w.Write(synergy);
        });
    }

    public static void OnThrow(BinaryReader r)
    {
        string level = r.ReadString();
        int itemId = r.ReadInt32();
        float angleFromAim = r.ReadSingle();
        Vector2 center = new Vector2(r.ReadSingle(), r.ReadSingle());
        Vector2 aim = new Vector2(r.ReadSingle(), r.ReadSingle());
        bool synergy = r.ReadBoolean();
        // All fields are read before this check; the throw is dropped when there is no game or the
        // partner is on another level.
        if (!GameManager.HasInstance || level != LevelSync.CurrentLevelKey()) return;
        // An id that is not a SpawnObjectPlayerItem becomes null here, and Copyable rejects it.
        var item = PickupObjectDatabase.GetById(itemId) as SpawnObjectPlayerItem;
        if (!Copyable(item)) return;

        // The synergy flag falls back to the base object when the item has no synergy prefab.
        var prefab = synergy && item.SynergyObjectToSpawn != null ? item.SynergyObjectToSpawn : item.objectToSpawn;
        if (prefab == null) return;
        spawningRemote = true;
        try
        {
            Spawn(item, prefab, center, aim, angleFromAim);
        }
        finally { spawningRemote = false; }
    }

    // Projectiles fly along the aim, untossed objects sit at the center, the rest are tossed as debris.
    private static void Spawn(SpawnObjectPlayerItem item, GameObject prefab, Vector2 center, Vector2 aim, float angleFromAim)
    {
        if (prefab.GetComponent<Projectile>() != null)
        {
            // Projectiles face the aim angle; an aim of (0, 1) gives 90 degrees.
            UnityEngine.Object.Instantiate(prefab, center, Quaternion.Euler(0f, 0f, BraveMathCollege.Atan2Degrees(aim)));
            return;
        }
        if (item.tossForce == 0f)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, center, Quaternion.identity);
            var sprite = go.GetComponent<tk2dBaseSprite>();
            if (sprite != null) sprite.PlaceAtPositionByAnchor(new Vector3(center.x, center.y, sprite.transform.position.z), tk2dBaseSprite.Anchor.MiddleCenter);
            // Untossed objects are centered by their sprite, then snapped to multiples of 0.0625.
            go.transform.position = go.transform.position.Quantize(0.0625f);
            return;
        }

        Vector3 pos = center;
        if (aim.y > 0f) pos += Vector3.up * 0.25f; // nudge upward throws
        GameObject thrown = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        var thrownSprite = thrown.GetComponent<tk2dBaseSprite>();
        if (thrownSprite != null) thrownSprite.PlaceAtPositionByAnchor(pos, tk2dBaseSprite.Anchor.MiddleCenter);
        // The toss direction is the aim rotated by angleFromAim degrees; aim (1, 0) at 90 gives
        // (0, 1).
        Vector2 dir = Quaternion.Euler(0f, 0f, angleFromAim) * aim;
        DebrisObject debris = LootEngine.DropItemWithoutInstantiating(thrown, thrown.transform.position, dir, item.tossForce, false, false, true, false);
        if (debris == null) return;
        // Black hole objects are kept from falling into pits and from being absorbed.
        if (thrown.GetComponent<BlackHoleDoer>() != null) { debris.PreventFallingInPits = true; debris.PreventAbsorption = true; }
        if (aim.y > 0f)
        {
            // Upward throws get a negative height boost, and the sprite depth is refreshed to
            // match.
            debris.additionalHeightBoost = -1f;
            if (debris.sprite != null) debris.sprite.UpdateZDepth();
        }
        debris.IsAccurateDebris = true;
        debris.Priority = EphemeralObject.EphemeralPriority.Critical;
        // The debris bounces once if the item can bounce, otherwise not at all.
        debris.bounceCount = item.canBounce ? 1 : 0;
    }
}
