namespace GungeonOnline;

using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Remembers each guest's items for the current run and gives them back when they return.
///
/// Guests send their guns, items, health, armor and blanks to the host while in a run. If a guest comes
/// back while the host is still in that run, they rejoin it with their old character and the host sends
/// their remembered items back.
/// </summary>
public static class InventorySync
{
    /// <summary>How often the guest's owned items are read back for remembering.</summary>
    private const float CheckInterval = 2f;

    private static NetSession session;
    /// <summary>
    /// Cleared on joining a run so the first snapshot taken there is always sent.
    /// </summary>
    private static string lastSentKey = "";
    private static float nextCheckAt;
    private static bool askWhenReady;
    /// <summary>
    /// Null means no rejoin pending. It is cleared after 120 s, when the host leaves its run, when
    /// we head down, or when the host answers an inventory request.
    /// </summary>
    private static string rejoinCharacter;
    private static float rejoinOfferedAt;
    private static bool rejoinPicked;
    /// <summary>
    /// Starts far in the past so the 3-second wait after a pick is already over when no flag was
    /// picked.
    /// </summary>
    private static float rejoinPickedAt = -100f;

    /// <summary>The run we were last in (its seed, 0 if none).</summary>
    private static int myRunSeed;
    /// <summary>
    /// Null until our first in-run Update as a guest. Until then, the Breach rejoin is never set
    /// up.
    /// </summary>
    private static string myRunCharacter;
    /// <summary>Already checked whether this Breach visit is the start of our own run (reset on leaving the foyer).</summary>
    private static bool breachVisitHandled;

    /// <summary>Writes a count-prefixed list of item ids (the shape every inventory message uses).</summary>
    private static void WriteList(BinaryWriter w, List<int> list)
    {
        w.Write(list.Count);
        foreach (int id in list) w.Write(id);
    }

    /// <summary>Reads a count-prefixed list of item ids.</summary>
    private static List<int> ReadList(BinaryReader r)
    {
        int count = r.ReadInt32();
        var list = new List<int>();
        // At most 1000 ids are read, whatever count the message claims.
        for (int i = 0; i < count && i < 1000; i++) list.Add(r.ReadInt32());
        return list;
    }

    /// <summary>Whether the host offered to take us back into their run (this Breach visit).</summary>
    public static bool HasRejoinOffer => rejoinCharacter != null;

    public static void Init(NetSession netSession)
    {
        session = netSession;
    }

    private static bool Connected => session != null && session.Status == NetSession.State.Connected
                                                    && session.Link != null;

    /// <summary>Guests: we just joined a host's run. Unless it was a saved run, ask the host once for
    /// whatever it remembers of us in that run.</summary>
    public static void OnJoinedHostRun(bool savedRun)
    {
        askWhenReady = !savedRun;
        lastSentKey = "";
    }

    /// <summary>
    /// Wire layout is seed, character, gun count, then id/ammo pairs, passives, actives, health,
    /// max health, armor and blanks. Read must consume fields in exactly the order Write produces
    /// them.
    /// </summary>
    private class Snapshot
    {
        public int Seed;
        public string Character = "";
        public List<int> GunIds = new List<int>();
        public List<int> GunAmmo = new List<int>();
        public List<int> Passives = new List<int>();
        public List<int> Actives = new List<int>();
        public float Health, MaxHealth, Armor;
        public int Blanks;

        public void Write(BinaryWriter w)
        {
            w.Write(Seed);
            w.Write(Character ?? "");
            w.Write(GunIds.Count);
            // GunAmmo runs parallel to GunIds, same length and order, and each id is written next
            // to its ammo.
            for (int i = 0; i < GunIds.Count; i++) { w.Write(GunIds[i]); w.Write(GunAmmo[i]); }
            WriteList(w, Passives); WriteList(w, Actives);
            w.Write(Health); w.Write(MaxHealth); w.Write(Armor); w.Write(Blanks);
        }
        public static Snapshot Read(BinaryReader r)
        {
            var s = new Snapshot { Seed = r.ReadInt32(), Character = r.ReadString() };
            int guns = r.ReadInt32();
            for (int i = 0; i < guns && i < 1000; i++) { s.GunIds.Add(r.ReadInt32()); s.GunAmmo.Add(r.ReadInt32()); }
            s.Passives = ReadList(r); s.Actives = ReadList(r);
            s.Health = r.ReadSingle(); s.MaxHealth = r.ReadSingle(); s.Armor = r.ReadSingle();
            s.Blanks = r.ReadInt32(); return s;
        }
        /// <summary>
        /// The key is the whole serialized snapshot in Base64, so a change to any field, even ammo
        /// or health, gives a new key. Write always emits at least the seed, so a key is never
        /// empty and never equals the cleared lastSentKey.
        /// </summary>
        public string Key()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms); Write(w); w.Flush();
            return System.Convert.ToBase64String(ms.ToArray());
        }
    }

    /// <summary>Reads a player's current guns, items, health, armor and blanks.</summary>
    private static Snapshot Take(PlayerController me)
    {
        // The name has "(Clone)" stripped, so "X(Clone)" becomes "X". This is the same form
        // UpdateRejoin compares against the flag's prefab name.
        var s = new Snapshot { Seed = GameManager.Instance.CurrentRunSeed,
            Character = me.gameObject.name.Replace("(Clone)", "").Trim() };
        if (me.inventory != null)
        {
            foreach (Gun gun in me.inventory.AllGuns)
            {
                if (gun == null) continue;
                s.GunIds.Add(gun.PickupObjectId);
                s.GunAmmo.Add(gun.CurrentAmmo);
            }
        }
        foreach (PassiveItem passive in me.passiveItems)
            if (passive != null) s.Passives.Add(passive.PickupObjectId);
        foreach (PlayerItem active in me.activeItems)
            if (active != null) s.Actives.Add(active.PickupObjectId);
        s.Health = me.healthHaver.GetCurrentHealth(); s.MaxHealth = me.healthHaver.GetMaxHealth();
        s.Armor = me.healthHaver.Armor; s.Blanks = me.Blanks;
        return s;
    }

    /// <summary>Our memory of each guest's items in the run, until they return for them.</summary>
    private static readonly Dictionary<string, Snapshot> remembered = new Dictionary<string, Snapshot>();
    /// <summary>Guest: until when we wait for the host's answer to our request before sending our own items.</summary>
    private static float answerPendingUntil = -1f;

    /// <summary>Guest: while in a run, check our items for a change every few seconds and send them.</summary>
    public static void Update()
    {
        if (!Connected || !GameManager.HasInstance) return;
        FixStuckNoGun();
        GameManager manager = GameManager.Instance;
        PlayerController me = manager.PrimaryPlayer;
        bool inRun = me != null && !manager.IsFoyer && !manager.IsLoadingLevel
                     && manager.Dungeon != null && manager.CurrentRunSeed != 0;

        // Only guests send snapshots. The host records its players through Remember.
        if (session.Link.IsHost || !inRun) return;

        // Who we are right now: remember the run we're in so we can rejoin it from the Breach
        if (Time.realtimeSinceStartup >= answerPendingUntil && !me.IsGhost)
        {
            // Skipped while a ghost, so the character kept for a rejoin is the one we played
            // alive.
            myRunSeed = manager.CurrentRunSeed;
            myRunCharacter = me.gameObject.name.Replace("(Clone)", "").Trim();
        }

        if (askWhenReady)
        {
            askWhenReady = false;
            // Ask the host for what it remembers of us; wait a while for the answer before sending our own items
            answerPendingUntil = Time.realtimeSinceStartup + 6f;
            int runSeed = manager.CurrentRunSeed;
            session.SendReliable(MsgType.InventoryRequest, w => w.Write(runSeed));
        }

        // Nothing is sent during the wait. OnInventory on the host replaces its memory of us, so
        // sending our fresh starting items early would overwrite the snapshot we just asked for.
        // OnInventoryRestore ends the wait early by setting answerPendingUntil to -1.
        if (Time.realtimeSinceStartup < answerPendingUntil) return;
        // Ghosts and the dead send nothing, so the host keeps our last living snapshot.
        if (Time.realtimeSinceStartup < nextCheckAt || me.IsGhost || me.healthHaver.IsDead) return;
        nextCheckAt = Time.realtimeSinceStartup + CheckInterval;
        var snap = Take(me);
        string key = snap.Key();
        // An unchanged snapshot is not resent.
        if (key == lastSentKey) return;
        lastSentKey = key;
        session.SendReliable(MsgType.Inventory, w => snap.Write(w));
    }

    /// <summary>Host: a guest connected. If it's someone who left a live run, offer them their place back.</summary>
    public static void OnConnected()
    {
        if (session == null || session.Link == null || !session.Link.IsHost || !GameManager.HasInstance) return;
        GameManager manager = GameManager.Instance;
        if (manager.IsFoyer || manager.CurrentRunSeed == 0) return;   // no run going on here
        // Memory is keyed by peer name. A returning guest under another name is treated as new.
        if (!remembered.TryGetValue(session.PeerName ?? "", out Snapshot snap)) return;
        if (snap.Seed != manager.CurrentRunSeed) return;   // their saved character is from another run
        string character = snap.Character;
        Plugin.Log.LogInfo($"{session.PeerName} is back: offering their place in the run as {character}.");
        session.SendReliable(MsgType.RejoinOffer, w => w.Write(character));
    }

    /// <summary>Guest: the host says we can rejoin the run we dropped out of.</summary>
    public static void OnRejoinOffer(BinaryReader r)
    {
        rejoinCharacter = r.ReadString();
        rejoinOfferedAt = Time.realtimeSinceStartup;
        rejoinPicked = false;
        Plugin.Log.LogInfo($"The host remembers us in its run ({rejoinCharacter}): rejoining automatically.");
    }

    /// <summary>Guest, each frame: follow through on a rejoin offer - pick our old character in the Breach,
    /// then take the elevator down with it, which the game will load as the host's level and run.</summary>
    public static void UpdateRejoin()
    {
        if (session == null || session.Link == null || session.Link.IsHost) return;

        // A Breach visit starts fresh for the rejoin decision
        var managerNow = GameManager.HasInstance ? GameManager.Instance : null;
        // Leaving the foyer re-arms the Breach check for the next visit.
        if (managerNow != null && !managerNow.IsFoyer) breachVisitHandled = false;
        // Back in the Breach while the host is still in the run we left: rejoin it as the character we had
        else if (managerNow != null
            && !breachVisitHandled && rejoinCharacter == null
            && myRunCharacter != null
            && LevelSync.HostInRun && LevelSync.HostRunSeed == myRunSeed)
        {
            breachVisitHandled = true;
            rejoinCharacter = myRunCharacter;   // rejoin with the character we came out with
            rejoinOfferedAt = Time.realtimeSinceStartup;
            rejoinPicked = false;
            Plugin.Log.LogInfo($"Back in the Breach during the host's run: we'll rejoin as {myRunCharacter}.");
            Toast.Show("Rejoining the run as your character...", 4f);
        }

        if (rejoinCharacter == null) return;
        // An offer lapses after 120 seconds or once the host is no longer in a run.
        if (Time.realtimeSinceStartup - rejoinOfferedAt > 120f || !LevelSync.HostInRun)
        { rejoinCharacter = null; return; }

        GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
        if (manager == null || !manager.IsFoyer || manager.IsLoadingLevel || Foyer.Instance == null) return;

        // Still choosing a character: pick our old one from the Breach's character flags
        if (!rejoinPicked && manager.IsSelectingCharacter && !Foyer.IsCurrentlyPlayingCharacterSelect)
        {
            foreach (var flag in Object.FindObjectsOfType<FoyerCharacterSelectFlag>())
            {
                if (flag == null || string.IsNullOrEmpty(flag.CharacterPrefabPath)) continue;
                string name = flag.CharacterPrefabPath;
                // Only the last path segment is compared, case-insensitively, with the stored
                // character. For example, "a/b/X" becomes "X".
                int slash = name.LastIndexOf('/');
                if (slash >= 0) name = name.Substring(slash + 1);
                if (!string.Equals(name, rejoinCharacter, System.StringComparison.OrdinalIgnoreCase)) continue;
                rejoinPicked = true;
                rejoinPickedAt = Time.realtimeSinceStartup;
                Plugin.Log.LogInfo($"Picking our old character {rejoinCharacter}.");
                // rejoinPicked stops a second pick on later frames while the selection coroutine
                // runs.
                Foyer.Instance.StartCoroutine(Foyer.Instance.OnSelectedCharacter(0.25f, flag));
                return;
            }
            // Our character isn't among the flags: no pick possible, fall back to whatever is chosen
            rejoinPicked = true;
            Plugin.Log.LogWarning($"Couldn't find our old character {rejoinCharacter} to pick; pick any character.");
            return;
        }

        // Character picked, pick screen closed: take the elevator down (and check what we actually picked)
        if (!manager.IsSelectingCharacter && manager.PrimaryPlayer != null
            && !Foyer.IsCurrentlyPlayingCharacterSelect
            && Time.realtimeSinceStartup - rejoinPickedAt > 3f)
        {
            // Three seconds after a pick, the character actually in play is checked. A mismatch is
            // only logged, and the descent goes ahead anyway.
            string picked = manager.PrimaryPlayer.gameObject.name.Replace("(Clone)", "").Trim();
            if (!string.Equals(picked, rejoinCharacter, System.StringComparison.OrdinalIgnoreCase))
                Plugin.Log.LogWarning($"Rejoining as {picked} instead of our old {rejoinCharacter} (it was picked before we could).");
            // Cleared before departing, so the descent is started only once.
            rejoinCharacter = null;
            Plugin.Log.LogInfo("Rejoining the host's run.");
            Toast.Show("Rejoining the run...", 3f);
            if (Pixelator.Instance != null) Pixelator.Instance.FadeToBlack(0.5f, false, 0f);
            Foyer.Instance.OnDepartedFoyer();
            manager.DelayedLoadNextLevel(0.5f);
        }
    }

    private static float noGunSince = -1f;

    /// <summary>Everyone: if our gun stays put away for a few seconds in a run, take it out again.</summary>
    private static void FixStuckNoGun()
    {
        GameManager manager = GameManager.Instance;
        PlayerController me = manager.PrimaryPlayer;
        if (me == null || me.inventory == null || manager.IsFoyer || manager.IsLoadingLevel
            || !me.inventory.ForceNoGun || me.inventory.AllGuns.Count == 0)
        { noGunSince = -1f; return; }
        // -1 means no timing is in progress.
        if (noGunSince < 0f) noGunSince = Time.realtimeSinceStartup;
        // A 3-second grace period, so a gun put away only briefly is left alone.
        if (Time.realtimeSinceStartup - noGunSince < 3f) return;
        noGunSince = -1f;
        me.inventory.ForceNoGun = false;
        if (me.CurrentGun != null) me.CurrentGun.gameObject.SetActive(true);
        me.ProcessHandAttachment();
        Plugin.Log.LogWarning("Our gun was stuck put away (left over from the Breach): took it out. " + DescribeGuns(me));
    }

    /// <summary>The character the player had in their remembered run (for naming them while in the Breach).</summary>
    public static string RememberedCharacter(string name, int seed)
    {
        if (name == null || !remembered.TryGetValue(name, out Snapshot snap)) return null;
        // Only a snapshot from the given run seed counts.
        if (snap.Seed != seed || string.IsNullOrEmpty(snap.Character)) return null;
        return snap.Character;
    }

    /// <summary>New arrival in the run: give them back what they had last time (host).</summary>
    public static int ApplyRemembered(string name, PlayerController who)
    {
        if (name == null || who == null) return 0;
        if (!remembered.TryGetValue(name, out Snapshot snap)) return 0;
        return Apply(who, snap);
    }

    /// <summary>A player left the run: remember what they had, to give it back if they rejoin the run (host).</summary>
    public static void Remember(string name, PlayerController who)
    {
        if (name == null || who == null || !GameManager.HasInstance) return;
        // Replaces any earlier snapshot kept under the same name.
        remembered[name] = Take(who);
    }

    /// <summary>Host: a guest sent its current items; remember them.</summary>
    public static void OnInventory(BinaryReader r)
    {
        Snapshot snap = Snapshot.Read(r);
        // A missing peer name is stored under "". Each message replaces the previous snapshot.
        remembered[session.PeerName ?? ""] = snap;
    }

    /// <summary>Host: a guest asks for its items in this run. Send them back if we remember them.</summary>
    public static void OnInventoryRequest(BinaryReader r)
    {
        int runSeed = r.ReadInt32();
        // Only a memory from the run we are in right now is given back
        if (!remembered.TryGetValue(session.PeerName ?? "", out Snapshot snap) || snap.Seed != runSeed
            || !GameManager.HasInstance || GameManager.Instance.CurrentRunSeed != runSeed)
        {
            // Answering false still ends the guest's six-second wait at once, so it starts sending
            // its own items without waiting out the timeout.
            session.SendReliableTo(session.From, MsgType.InventoryRestore, w => w.Write(false));
            return;
        }
        bool hadStandIn = StandIn.TakeHandBack(session.PeerName ?? "", out Vector2 at);
        Plugin.Log.LogInfo($"{session.PeerName} rejoined our run: sending back their items" + (hadStandIn ? " (their stand-in's)." : "."));
        session.SendReliableTo(session.From, MsgType.InventoryRestore,
            w => { w.Write(true); snap.Write(w); w.Write(hadStandIn); w.Write(at.x); w.Write(at.y); });
    }

    /// <summary>Rejoined guest: the host sends back everything it remembered of us (guests).</summary>
    public static void OnInventoryRestore(BinaryReader r)
    {
        answerPendingUntil = -1f;
        rejoinCharacter = null;
        bool found = r.ReadBoolean();
        int mine;
        if (found)
        {
            Snapshot snap = Snapshot.Read(r);
            bool hasGhost = r.ReadBoolean();
            Vector2 ghostHome = new Vector2(r.ReadSingle(), r.ReadSingle());
            PlayerController me = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            // A snapshot from a different run seed is never applied. Nothing else is done in that
            // case, not even a toast.
            if (me == null || GameManager.Instance.CurrentRunSeed != snap.Seed) return;
            mine = Apply(me, snap);
            Plugin.Log.LogInfo($"The host remembered our items: got {mine} back. {DescribeGuns(me)}");
            // Back at our stand-in's place on the floor
            if (hasGhost)
            {
                if (Vector2.Distance(me.transform.position, ghostHome) > 1f) me.WarpToPoint(ghostHome);
                Autopilot.Start(false);   // our stand-in was playing for us: the bot carries on from here
                Toast.Show("Welcome back! Your bot is still playing - move to take over.", 6f);
            }
            else
            {
                Toast.Show("Welcome back! Your items and health were restored.", 5f);
            }
        }
        else
        {
            Plugin.Log.LogInfo("The host has no items saved for us in this run.");
        }
    }

    public static string DescribeGuns(PlayerController me)
    {
        if (me == null || me.inventory == null) return "No inventory.";
        string have = "";
        int missing = 0;
        foreach (Gun g in me.inventory.AllGuns)
        {
            if (g == null) { missing++; continue; }
            have += (have.Length > 0 ? ", " : "") + $"{g.EncounterNameOrDisplayName} {g.CurrentAmmo}/{g.AdjustedMaxAmmo}";
        }
        return $"Guns: {(have.Length > 0 ? have : "none")}" + (missing > 0 ? $" (+{missing} missing)" : "") + "; holding "
            + (me.CurrentGun != null ? me.CurrentGun.EncounterNameOrDisplayName : "nothing")
            + (me.inventory.GunLocked.Value ? "; guns locked" : "") + (me.IsGhost ? "; ghost" : "")
            + "; input " + me.CurrentInputState + ".";
    }

    /// <summary>
    /// Guns are matched by id. A gun already owned only gets its ammo set, and a missing one is
    /// added. Health is set only when MaxHealth is above 0, while armor and blanks are always
    /// overwritten. Returns the number of guns and items added.
    /// </summary>
    private static int Apply(PlayerController me, Snapshot s)
    {
        int restored = 0;
        for (int i = 0; i < s.GunIds.Count; i++)
        {
            Gun gun = null;
            foreach (Gun owned in me.inventory.AllGuns)
                if (owned != null && owned.PickupObjectId == s.GunIds[i]) gun = owned;
            if (gun == null)
            {
                var proto = PickupObjectDatabase.GetById(s.GunIds[i]) as Gun;
                if (proto == null) continue;
                gun = me.inventory.AddGunToInventory(proto);
                restored++;
            }
            if (gun != null) gun.CurrentAmmo = s.GunAmmo[i];
        }
        restored += GiveMissing(me, s.Passives);
        restored += GiveMissing(me, s.Actives);
        if (s.MaxHealth > 0f)
        {
            me.healthHaver.SetHealthMaximum(s.MaxHealth);
            // Health is set to at least half a heart, so a restore never leaves the player at 0.
            me.healthHaver.ForceSetCurrentHealth(Mathf.Max(0.5f, s.Health));
        }
        me.healthHaver.Armor = s.Armor;
        me.Blanks = s.Blanks;
        return restored;
    }

    /// <summary>
    /// Ownership is counted per id across passives and actives together. For example, owning id 7
    /// twice against a list with 7 three times gives one more.
    /// </summary>
    private static int GiveMissing(PlayerController me, List<int> ids)
    {
        // Count what they already have, give only what's missing
        var owned = new Dictionary<int, int>();
        foreach (PassiveItem passive in me.passiveItems)
            if (passive != null) owned[passive.PickupObjectId] = (owned.ContainsKey(passive.PickupObjectId) ? owned[passive.PickupObjectId] : 0) + 1;
        foreach (PlayerItem active in me.activeItems)
            if (active != null) owned[active.PickupObjectId] = (owned.ContainsKey(active.PickupObjectId) ? owned[active.PickupObjectId] : 0) + 1;
        int restored = 0;
        foreach (int id in ids)
        {
            int already;
            if (owned.TryGetValue(id, out already) && already > 0) { owned[id] = already - 1; continue; }
            var proto = PickupObjectDatabase.GetById(id);
            if (proto == null) continue;
            LootEngine.GivePrefabToPlayer(proto.gameObject, me);
            restored++;
        }
        return restored;
    }

}
