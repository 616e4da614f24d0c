// What `look` prints: the world as a screen would show it, as text.
using System.Linq;
using System.Text;
using Dungeonator;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Look
{
    private static string At(Component c) => ((Vector2)c.transform.position).ToString("F1");

    public static string Describe()
    {
        var sb = new StringBuilder();
        GameManager gm = GameManager.Instance;
        sb.Append("scene: ").Append(SceneManager.GetActiveScene().name)
          .Append(gm != null && gm.IsFoyer ? " (Breach)" : "").Append(gm != null && gm.IsLoadingLevel ? " (loading)" : "").Append('\n');
        if (Camera.main != null) sb.Append("camera: at ").Append(At(Camera.main)).Append('\n');
        foreach (PlayerController p in Object.FindObjectsOfType<PlayerController>())
            sb.Append("player: ").Append(p.name).Append(" at ").Append(At(p)).Append(" health ").Append(p.healthHaver != null ? p.healthHaver.GetCurrentHealth() : 0f)
              .Append(p.IsGhost ? " ghost" : "").Append(p.CurrentGun != null ? " gun " + p.CurrentGun.name : "")
              .Append(" guns [").Append(string.Join(", ", p.inventory.AllGuns.Select(g => g.name))).Append("] items [")
              .Append(string.Join(", ", p.passiveItems.Concat<PickupObject>(p.activeItems).Select(i => i.name))).Append("] money ").Append(p.carriedConsumables.Currency)
              .Append(" keys ").Append(p.carriedConsumables.KeyBullets).Append(" blanks ").Append(p.Blanks).Append('\n');
        foreach (AIActor a in Object.FindObjectsOfType<AIActor>())
            sb.Append(a.CompanionOwner != null ? "companion: " : "enemy: ").Append(a.name).Append(" at ").Append(At(a)).Append(" health ").Append(a.healthHaver != null ? a.healthHaver.GetCurrentHealth() : 0f)
              .Append(a.ActiveEffects.Count > 0 ? " effects " + string.Join(",", a.ActiveEffects.Select(e => e.effectIdentifier)) : "")
              .Append(a.CompanionOwner == null && a.TargetRigidbody != null ? " targets " + a.TargetRigidbody.name : "").Append('\n');
        foreach (Projectile p in Object.FindObjectsOfType<Projectile>())
            sb.Append("bullet: ").Append(p.name).Append(" at ").Append(At(p)).Append(p.sprite != null ? " picture " + p.sprite.spriteId : "")
              .Append(p.GetComponent<BounceProjModifier>() is BounceProjModifier b ? " bounces " + b.numberOfBounces : "")
              .Append(p.GetComponent<PierceProjModifier>() is PierceProjModifier x ? " pierces " + x.penetration : "").Append('\n');
        foreach (PickupObject p in Object.FindObjectsOfType<PickupObject>())
            if (p.transform.parent == null) sb.Append("pickup: ").Append(p.name).Append(" at ").Append(At(p)).Append('\n');
        foreach (BeamController b in Object.FindObjectsOfType<BeamController>()) sb.Append("beam: ").Append(b.name).Append(" from ").Append(b.Origin.ToString("F1")).Append('\n');
        foreach (SilencerInstance s in Object.FindObjectsOfType<SilencerInstance>()) sb.Append("blank: at ").Append(At(s)).Append('\n');
        foreach (DebrisObject d in Object.FindObjectsOfType<DebrisObject>()) if (d.GetComponent<PickupObject>() == null) sb.Append("thrown: ").Append(d.name).Append(" at ").Append(At(d)).Append('\n');
        foreach (PlayerOrbital o in Object.FindObjectsOfType<PlayerOrbital>()) sb.Append("orbital: ").Append(o.name).Append('\n');
        foreach (ShopItemController i in Object.FindObjectsOfType<ShopItemController>()) sb.Append("shop item: ").Append(i.item != null ? i.item.name : "?").Append(" price ").Append(i.CurrentPrice).Append(" at ").Append(At(i)).Append(i.Acquired ? " sold out" : "").Append('\n');
        foreach (Chest c in Object.FindObjectsOfType<Chest>()) sb.Append("chest: ").Append(c.name).Append(" at ").Append(At(c)).Append(c.IsOpen ? " open" : " closed").Append('\n');
        foreach (FlippableCover t in Object.FindObjectsOfType<FlippableCover>()) sb.Append("table: ").Append(t.name).Append(" at ").Append(At(t)).Append(t.IsFlipped ? " flipped" : "").Append(t.IsBroken ? " broken" : "").Append('\n');
        foreach (MinorBreakable b in Object.FindObjectsOfType<MinorBreakable>()) sb.Append("breakable: ").Append(b.name).Append(" at ").Append(At(b)).Append('\n');
        foreach (MajorBreakable b in Object.FindObjectsOfType<MajorBreakable>()) sb.Append("breakable: ").Append(b.name).Append(" at ").Append(At(b)).Append('\n');
        foreach (KickableObject k in Object.FindObjectsOfType<KickableObject>()) sb.Append("kickable: ").Append(k.name).Append(" at ").Append(At(k)).Append('\n');
        foreach (tk2dBaseSprite s in Object.FindObjectsOfType<tk2dBaseSprite>())
            if (s.renderer != null && s.renderer.sharedMaterial != null && s.renderer.sharedMaterial.HasProperty("_OverrideColor") && s.renderer.sharedMaterial.GetColor("_OverrideColor").a > 0f)
                sb.Append("tinted: ").Append(s.name).Append(" at ").Append(At(s)).Append('\n');
        foreach (Transform t in Object.FindObjectsOfType<Transform>())
            if (t.name == "Flame(Clone)" && t.parent != null) sb.Append("flame: on ").Append(t.parent.name).Append('\n');
        foreach (var e in AkSoundEngine.Played) if (Time.realtimeSinceStartup - e.Value < 3f) sb.Append("sound: ").Append(e.Key).Append('\n');
        if (gm != null && gm.Dungeon != null && gm.Dungeon.data != null)
            foreach (RoomHandler r in gm.Dungeon.data.rooms)
                foreach (IntVector2 c in r.Cells)
                    if (gm.Dungeon.data[c].type == CellType.PIT) sb.Append("pit: at ").Append(c.ToCenterVector2().ToString("F1")).Append('\n');
        if (gm != null && gm.Dungeon != null && gm.Dungeon.data != null)
            foreach (RoomHandler r in gm.Dungeon.data.rooms) sb.Append("room: ").Append(r.GetRoomName()).Append(r.IsSealed ? " sealed" : " open").Append('\n');
        return sb.ToString();
    }
}
