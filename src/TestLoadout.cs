/*
 * Gives a character a fixed test loadout and then logs the synergies it ends up with. Give clamps
 * the slot to a row of Items and Guns, looks up each name, and adds three seeded random passives
 * or guns. It then logs what was given and what was missing, turns on Autopilot.GunTour, and
 * schedules a synergy check. Three static fields tie Give to Update: givenTo blocks a repeat
 * loadout, logSynergiesAt schedules the check, and lastSynergies suppresses repeated log lines.
 * Update logs nothing unless something keeps calling it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GungeonOnline;

// Test helper: hands the character a fixed set of items and guns for its player slot, plus a few
// random pickups, and then logs which synergies end up active.
public static class TestLoadout
{
    // One loadout per player slot.
    private static readonly string[][] Items =
    {
        new[] { "Glass Guon Stone", "Orbital Bullets", "Ser Junkan", "Hot Lead", "Drill" },
        new[] { "Baby Good Mimic", "Blue Guon Stone", "Homing Bullets", "Irradiated Lead", "Bouncy Bullets" },
        new[] { "Pig", "Green Guon Stone", "Ghost Bullets", "Frost Bullets", "Scattershot" },
        new[] { "Super Space Turtle", "Orange Guon Stone", "Shock Rounds", "Charming Rounds", "Heavy Bullets" },
    };
    private static readonly string[][] Guns =
    {
        new[] { "Casey", "Raiden Coil", "Shotgun Full of Hate", "Mailbox" },
        new[] { "Crossbow", "Laser Rifle", "Hexagun", "Fightsabre" },
        new[] { "Gunbow", "Bee Hive", "Big Iron", "Snakemaker" },
        new[] { "Sniper Rifle", "Thunderclap", "Unicorn", "Mega Douser" },
    };

    /// <summary>
    /// The last character that got a loadout; asking again for the same character is refused, but a
    /// different one gets a fresh loadout.
    /// </summary>
    private static PlayerController givenTo;
    /// <summary>
    /// The realtime at which Update next checks synergies; -1 means Give has not run yet, so Update
    /// does nothing.
    /// </summary>
    private static float logSynergiesAt = -1f;
    /// <summary>
    /// The last logged synergy list; because it starts empty, a first check that finds no synergies
    /// logs nothing.
    /// </summary>
    private static string lastSynergies = "";

    public static void Give(PlayerController me, int slot)
    {
        if (me == null || PickupObjectDatabase.Instance == null) return;
        if (me == givenTo) { Plugin.Log.LogInfo("Test loadout: already given to this character."); return; }
        givenTo = me;

        var db = PickupObjectDatabase.Instance.Objects;
        // Out-of-range slots are clamped, so slot 5 uses row 3 and slot -1 uses row 0, while the
        // log still prints slot + 1.
        int section = Mathf.Clamp(slot, 0, Items.Length - 1);
        var given = new List<string>();
        var missing = new List<string>();
        foreach (string name in Items[section]) GiveNamed(me, name, given, missing);
        foreach (string name in Guns[section]) GiveNamed(me, name, given, missing);

        // Three random passives or guns, seeded per slot.
        var rng = new System.Random(1000 + section);
        // A fixed seed per section means the same slot draws the same index sequence each time.
        int added = 0;
        // The 300-try cap stops the loop when few entries qualify, so fewer than three random
        // items may be added.
        for (int tries = 0; tries < 300 && added < 3; tries++)
        {
            PickupObject p = db[rng.Next(db.Count)];
            if (p == null || p.quality == PickupObject.ItemQuality.SPECIAL || p.quality == PickupObject.ItemQuality.EXCLUDED) continue;
            if (!(p is PassiveItem || p is Gun)) continue;
            // A give that fails or throws does not count toward the three.
            if (!Give(me, p)) continue;
            given.Add(p.EncounterNameOrDisplayName + " (random)");
            added++;
        }

        Plugin.Log.LogInfo("Test loadout for player " + (slot + 1) + ": " + string.Join(", ", given.ToArray()) +
                           (missing.Count > 0 ? ". Not found: " + string.Join(", ", missing.ToArray()) : ""));
        Autopilot.GunTour = true;
        // The first synergy log comes three realtime seconds after the loadout.
        logSynergiesAt = Time.realtimeSinceStartup + 3f;
    }

    private static void GiveNamed(PlayerController me, string name, List<string> given, List<string> missing)
    {
        PickupObject found = Find(name);
        // A name goes to missing both when no entry matches and when giving the match fails.
        if (found != null && Give(me, found)) { given.Add(found.EncounterNameOrDisplayName); return; }
        missing.Add(name);
    }

    private static PickupObject Find(string name)
    {
        // Both sides are lower-cased, so matching ignores case.
        string want = name.ToLowerInvariant();
        PickupObject near = null;
        foreach (PickupObject p in PickupObjectDatabase.Instance.Objects)
        {
            if (p == null) continue;
            string display;
            // Entries whose name lookup throws are skipped rather than aborting the search.
            try { display = (p.EncounterNameOrDisplayName ?? "").ToLowerInvariant(); }
            catch (Exception) { continue; }
            // An exact match returns at once; otherwise the first entry in database order whose
            // name contains the text is kept, so "Drill" would fall back to the first name
            // containing "drill".
            if (display == want) return p;
            if (near == null && display.Contains(want)) near = p;
        }
        return near;
    }

    // Guns go straight into the inventory; everything else goes through the loot engine.
    private static bool Give(PlayerController me, PickupObject p)
    {
        try
        {
            // Adding a gun is reported as success without further checks; any other pickup returns
            // whatever TryGivePrefabToPlayer reports.
            if (p is Gun gun) { me.inventory.AddGunToInventory(gun, false); return true; }
            return LootEngine.TryGivePrefabToPlayer(p.gameObject, me, true);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Test loadout: couldn't give " + p.name + ": " + e.Message); return false; }
    }

    // Shortly after the loadout goes out, log which synergies the character has. Checked again every
    // ten seconds and logged only when the active set changes.
    public static void Update()
    {
        if (logSynergiesAt < 0f || Time.realtimeSinceStartup < logSynergiesAt) return;
        if (!GameManager.HasInstance) return;
        // The next check is rescheduled before the null checks, so a missing player or synergy
        // table is retried ten seconds later.
        logSynergiesAt = Time.realtimeSinceStartup + 10f;
        var player = GameManager.Instance.PrimaryPlayer;
        var db = GameManager.Instance.SynergyManager;
        if (player == null || db == null || db.synergies == null) return;
        var names = new List<string>();
        // Ids outside the synergy array, and null entries, are skipped.
        foreach (int id in player.ActiveExtraSynergies)
            if (id >= 0 && id < db.synergies.Length && db.synergies[id] != null) names.Add(db.synergies[id].NameKey);
        string active = string.Join(", ", names.ToArray());
        // Nothing is logged while the joined list is unchanged.
        if (active == lastSynergies) return;
        lastSynergies = active;
        Plugin.Log.LogInfo("Test: active synergies (" + names.Count + "): " + (names.Count > 0 ? active : "none")
            + "; gun " + (player.CurrentGun != null ? player.CurrentGun.EncounterNameOrDisplayName : "-"));
    }
}
