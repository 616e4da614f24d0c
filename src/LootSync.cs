/*
 * Keeps loot consistent between connected players who share a level, using Harmony patches on game
 * methods and reliable network messages. Local patches send a message when this player opens a
 * chest, drops or picks up a gun, or buys an item. The matching On* handlers apply that message
 * here. Two rules guard the handlers: a message tagged with another level key is dropped, and the
 * applyingRemote flag stops a change made from a message from being sent back out. Room hit
 * records and dropped-gun ids are kept per floor and cleared when the Dungeon instance changes.
 * The wallet is host-driven: clients send changes, and the host sends back the full totals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    // Loot in a shared level is shared between the players: a chest one opens also opens for the partner
    // (with contents rolled for them), a dropped gun gets a copy the other can grab, a shop item one buys is
    // sold out for the other, the wallet is kept in step, a boss's money can be split, and a Master Round
    // still drops when a partner in the room beat the boss without getting hit.
    public static class LootSync
    {
        /// <summary>
        /// Null until Init runs, so Connected stays false before then; the other members that read
        /// session assume Init has already run.
        /// </summary>
        static NetSession session;
        /// <summary>
        /// True while a handler opens a chest or spawns a gun from a message, so the local patches
        /// do not echo it back as a new event.
        /// </summary>
        static bool applyingRemote;
        /// <summary>
        /// The Dungeon seen by the last CheckFloor call; a different reference means a new floor.
        /// </summary>
        static Dungeon floor;

        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;
            // Applies every HarmonyPatch-attributed method declared in this class.
            harmony.PatchAll(typeof(LootSync));
        }

        static bool Connected { get { return session != null && session.Status == NetSession.State.Connected; } }
        static PlayerController Me { get { return GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null; } }

        /// <summary>
        /// True when any remote with a player reports the same level key as ours; only read after
        /// Connected has been checked, so session is set.
        /// </summary>
        static bool PartnerHere
        {
            get
            {
                string level = LevelSync.CurrentLevelKey();
                foreach (RemotePlayerState r in session.Remotes)
                    if (r.HasPlayer && r.Scene == level) return true;
                return false;
            }
        }

        static RoomHandler RoomAt(Vector2 pos)
        {
            // Floors both coordinates to a cell, so a position of (3.7, -0.2) looks up cell (3,
            // -1); gives null with no game or dungeon.
            return (GameManager.HasInstance && GameManager.Instance.Dungeon != null)
                ? GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(
                    new IntVector2(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.y))) : null;
        }

        // The hits-taken record and the gun copies both reset with each floor.
        static void CheckFloor()
        {
            // Runs lazily from every handler that touches per-floor data, so a floor change is
            // caught by whichever of them runs first.
            Dungeon d = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
            if (d == floor) return;
            floor = d;
            partnerHitRooms.Clear();
            sentHitRooms.Clear();
            guns.Clear();
        }

        // ---------- Chests ----------
        [HarmonyPatch(typeof(Chest), "Open")]
        [HarmonyPostfix]
        static void AfterChestOpen(Chest __instance, PlayerController player)
        {
            // Chests opened from a partner's message, by another player, or the revive chest are
            // not reported.
            if (applyingRemote || player == null || player != Me || __instance == DeathSync.ReviveChest) return;
            // Runs before the Connected check, so the StandIn player gets its share even when no
            // session is active.
            StandInShare(__instance);
            if (!Connected) return;
            Vector2 pos = __instance.transform.position;
            string level = LevelSync.CurrentLevelKey();
            session.SendReliable(MsgType.ChestOpened, w => { w.Write(level); w.Write(pos.x); w.Write(pos.y); });
        }

        public static void OnChestOpened(BinaryReader r)
        {
            string level = r.ReadString();
            Vector2 pos = new Vector2(r.ReadSingle(), r.ReadSingle());
            PlayerController me = Me;
            if (me == null || level != LevelSync.CurrentLevelKey()) return;
            Chest target = null;
            // Only an unopened chest closer than 1.5 units to the sent position counts, and the
            // closest one wins; if none is near, the message is ignored.
            float best = 1.5f;
            foreach (Chest c in UnityEngine.Object.FindObjectsOfType(typeof(Chest)))
            {
                if (c == null || c.IsOpen) continue;
                float d = Vector2.Distance(c.transform.position, pos);
                if (d < best) { best = d; target = c; }
            }
            if (target == null) return;
            // Unless it is a mimic, we roll our own contents fresh, then give the stand-in its share too.
            bool mimic = chestMimicField != null && (bool)chestMimicField.GetValue(target);
            if (!mimic) { RerollChest(target, me); StandInShare(target); }
            Plugin.Log.LogInfo("Partner opened a chest: opening ours too (own contents).");
            // The flag makes AfterChestOpen skip this open, so the forced open is not sent back to
            // the partner.
            applyingRemote = true;
            try
            {
                if (target.IsLocked) target.ForceUnlock();
                target.ForceOpen(me);
            }
            finally { applyingRemote = false; }
            // If we are alive and in a different room from the chest, we are moved to the partner
            // so we can reach the opened loot.
            if (!me.IsGhost && !me.healthHaver.IsDead && me.CurrentRoom != RoomAt(pos)) PlayerWarp.TeleportToPartner();
        }

        static void StandInShare(Chest chest)
        {
            PlayerController standIn = StandIn.Player;
            // HashSet.Add returns false for a chest already in the set, so each chest gives the
            // StandIn player at most one share.
            if (standIn == null || chest == null || standIn.IsGhost || standIn.healthHaver.IsDead || !standInShared.Add(chest)) return;
            if (chestMimicField != null && (bool)chestMimicField.GetValue(chest)) return;
            try
            {
                // Calls the chest's private GenerateContents through reflection, with the StandIn
                // player, 0 and a Random seeded from ownRandom, so the roll does not depend on the
                // chest's own random state.
                object contents = generateContents != null ? generateContents.Invoke(chest, new object[] { standIn, 0, new System.Random(ownRandom.Next()) }) : null;
                List<PickupObject> list = contents as List<PickupObject>;
                if (list == null) return;
                foreach (PickupObject item in list)
                    if (item != null)
                    {
                        // Items go directly to the StandIn player instead of being spawned on the
                        // ground; any exception is logged and ends the share.
                        LootEngine.GivePrefabToPlayer(item.gameObject, standIn);
                        Plugin.Log.LogInfo("Stand-in for " + StandIn.Name + " gets its own " + item.name + " from the chest.");
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't give the stand-in its chest share: " + e.Message); }
        }

        /// <summary>
        /// Reflection handles can be null if the game lacks the member; every use checks for null
        /// first.
        /// </summary>
        static readonly FieldInfo chestMimicField = AccessTools.Field(typeof(Chest), "m_isMimic");
        static readonly HashSet<Chest> standInShared = new HashSet<Chest>();   // chests the stand-in already got its share from
        static readonly MethodInfo generateContents = AccessTools.Method(typeof(Chest), "GenerateContents");
        static readonly System.Random ownRandom = new System.Random();

        // Our chest, our contents: rolled for our own player.
        static void RerollChest(Chest chest, PlayerController me)
        {
            try
            {
                object contents = generateContents != null
                    ? generateContents.Invoke(chest, new object[] { me, 0, new System.Random(ownRandom.Next()) }) : null;
                List<PickupObject> list = contents as List<PickupObject>;
                if (list != null && list.Count > 0) { chest.contents = list; return; }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't roll our own chest contents: " + e.Message); }
            // Reached when generation fails, throws or gives an empty list: the chest is left with
            // null contents.
            chest.contents = null;
        }

        // ---------- Proof of hits ----------
        static readonly HashSet<int> partnerHitRooms = new HashSet<int>();
        /// <summary>
        /// Room indexes we have already reported, so each room is sent at most once per floor.
        /// </summary>
        static readonly HashSet<int> sentHitRooms = new HashSet<int>();

        [HarmonyPatch(typeof(PlayerController), "Damaged")]
        [HarmonyPostfix]
        static void AfterPlayerDamaged(PlayerController __instance)
        {
            if (!Connected || __instance != Me || __instance.CurrentRoom == null || GameManager.Instance.Dungeon == null) return;
            CheckFloor();
            int roomIndex = GameManager.Instance.Dungeon.data.rooms.IndexOf(__instance.CurrentRoom);
            // A room that is not in the dungeon's list (index -1) or has already been reported
            // sends nothing.
            if (roomIndex < 0 || !sentHitRooms.Add(roomIndex)) return;
            string level = LevelSync.CurrentLevelKey();
            session.SendReliable(MsgType.HitInRoom, w => { w.Write(level); w.Write(roomIndex); });
        }

        public static void OnHitInRoom(BinaryReader r)
        {
            string level = r.ReadString();
            int roomIndex = r.ReadInt32();
            if (level != LevelSync.CurrentLevelKey()) return;
            CheckFloor();
            // Stored as roomIndex * MaxPlayers + sender slot, so each player has their own key per
            // room. For example, with MaxPlayers 4, a hit by slot 1 in room 3 is stored as 13. The
            // clamp keeps an out-of-range slot inside its room's block.
            partnerHitRooms.Add(roomIndex * Protocol.MaxPlayers + Mathf.Clamp(session.From, 0, Protocol.MaxPlayers - 1));
        }

        // A boss a partner in the room beat without getting hit still drops its Master Round for us.
        [HarmonyPatch(typeof(AIActor), "HandleLootPinata")]
        [HarmonyPrefix]
        static void BeforeLootPinata(AIActor __instance, out bool __state)
        {
            __state = false;
            if (!Connected || __instance.healthHaver == null || !__instance.healthHaver.IsBoss) return;
            RoomHandler room = __instance.ParentRoom;
            // Nothing changes unless our own player was hit in this room and a partner is on this
            // level.
            if (room == null || !room.PlayerHasTakenDamageInThisRoom || !PartnerHere) return;
            CheckFloor();
            int roomIndex = GameManager.Instance.Dungeon.data.rooms.IndexOf(room);
            if (roomIndex < 0) return;
            RemotePlayerState flawless = null;
            string level = LevelSync.CurrentLevelKey();
            foreach (RemotePlayerState r in session.Remotes)
                if (r.HasPlayer && !r.IsDead && r.Scene == level && RoomAt(r.FeetPosition) == room
                    && !partnerHitRooms.Contains(roomIndex * Protocol.MaxPlayers + r.Slot)) { flawless = r; break; }
            if (flawless == null) return;
            Plugin.Log.LogInfo(flawless.Name + " beat the boss without getting hit: we get the Master Round too.");
            // The bool in __state tells the postfix to set the flag back once the drop has been
            // handled.
            room.PlayerHasTakenDamageInThisRoom = false;   // vanilla checks its own player, which took hits
            __state = true;
        }

        [HarmonyPatch(typeof(AIActor), "HandleLootPinata")]
        [HarmonyPostfix]
        static void AfterLootPinata(AIActor __instance, bool __state)
        {
            // Restores the damage flag that the prefix cleared, so the room's record is true again
            // after the loot roll.
            if (__state && __instance.ParentRoom != null) __instance.ParentRoom.PlayerHasTakenDamageInThisRoom = true;
        }

        // ---------- Dropped guns ----------
        static readonly Dictionary<int, Gun> guns = new Dictionary<int, Gun>();
        /// <summary>
        /// Not reset by CheckFloor, so ids keep rising across floors while the map is cleared.
        /// </summary>
        static int nextGunId;

        public static bool IsPlayerDrop(Gun g) { return g != null && guns.ContainsValue(g); }

        // Partition by player slot so the players' ids never collide.
        static int NewGunId()
        {
            nextGunId++;
            // With MaxPlayers 4 and local slot 1, ids run 5, 9, 13…; slot 2 gives 6, 10, 14…, so
            // ids from different senders never match.
            return nextGunId * Protocol.MaxPlayers + Mathf.Clamp(session.LocalSlot, 0, Protocol.MaxPlayers - 1);
        }

        // A gun one of us drops gets a copy dropped for the other; the item id and current ammo travel, not the instance.
        [HarmonyPatch(typeof(Gun), "DropGun")]
        [HarmonyPrefix]
        static void BeforeDropGun(Gun __instance, out bool __state)
        {
            // Ownership has to be checked before the drop, while the gun still has its owner;
            // __state carries the result to the postfix.
            __state = !applyingRemote && Connected && Me != null && __instance.CurrentOwner == Me;
        }

        [HarmonyPatch(typeof(Gun), "DropGun")]
        [HarmonyPostfix]
        static void AfterDropGun(Gun __instance, DebrisObject __result, bool __state)
        {
            if (!__state || __result == null) return;
            CheckFloor();
            // Falls back to the dropped instance if the debris has no Gun child.
            Gun g = __result.GetComponentInChildren<Gun>();
            if (g == null) g = __instance;
            int id = NewGunId();
            // Registered on our side as well, so a GunTaken message from the partner can remove
            // our original.
            guns[id] = g;
            int pickupId = g.PickupObjectId;
            int ammo = g.CurrentAmmo;
            Vector2 pos = __result.transform.position;
            string level = LevelSync.CurrentLevelKey();
            Plugin.Log.LogInfo("Dropped gun " + pickupId + ": partner gets a copy to grab.");
            session.SendReliable(MsgType.GunDropped, w =>
            {
                w.Write(level); w.Write(id); w.Write(pickupId); w.Write(ammo); w.Write(pos.x); w.Write(pos.y);
            });
        }

        public static void OnGunDropped(BinaryReader r)
        {
            string level = r.ReadString();
            int id = r.ReadInt32();
            int pickupId = r.ReadInt32();
            int ammo = r.ReadInt32();
            Vector2 pos = new Vector2(r.ReadSingle(), r.ReadSingle());
            if (level != LevelSync.CurrentLevelKey()) return;
            CheckFloor();
            PickupObject proto = PickupObjectDatabase.GetById(pickupId);
            // An unknown id, or a pickup that is not a gun, is ignored.
            if (proto == null || !(proto is Gun)) return;
            // The flag is set during the spawn so the local patches ignore the copy.
            applyingRemote = true;
            DebrisObject spawned;
            try { spawned = LootEngine.SpawnItem(proto.gameObject, pos, Vector2.zero, 0f, true, false, false); }
            finally { applyingRemote = false; }
            Gun g = spawned != null ? spawned.GetComponentInChildren<Gun>() : null;
            if (g == null) return;
            g.CurrentAmmo = ammo;   // the prefab's own ammo is a constant: carry the partner's count
            // The copy is stored under the sender's id, which links it to the sender's dropped
            // gun.
            guns[id] = g;
        }

        // A dropped gun one of us picks up is gone for the other too.
        [HarmonyPatch(typeof(Gun), "Pickup")]
        [HarmonyPrefix]
        static void BeforeGunPickup(Gun __instance, PlayerController player)
        {
            // A prefix, so the gun is looked up and removed from the map before the pickup changes
            // anything.
            if (applyingRemote || !Connected || player == null || player != Me) return;
            int id = -1;
            foreach (KeyValuePair<int, Gun> entry in guns)
                if (entry.Value == __instance) { id = entry.Key; break; }
            // Guns that were never registered, such as ordinary floor loot, are not reported.
            if (id < 0) return;
            guns.Remove(id);
            string level = LevelSync.CurrentLevelKey();
            session.SendReliable(MsgType.GunTaken, w => { w.Write(level); w.Write(id); });
        }

        public static void OnGunTaken(BinaryReader r)
        {
            string level = r.ReadString();
            int id = r.ReadInt32();
            if (level != LevelSync.CurrentLevelKey()) return;
            Gun g;
            if (!guns.TryGetValue(id, out g)) return;
            guns.Remove(id);
            // If the gun has an owner it is left alone; otherwise its debris root is destroyed, or
            // the gun itself if there is no debris.
            if (g != null && g.CurrentOwner == null)   // still lying: someone else got it first, ours goes too
            {
                Plugin.Log.LogInfo("Partner picked up a dropped gun: removing our copy.");
                DebrisObject debris = g.GetComponentInParent<DebrisObject>();
                UnityEngine.Object.Destroy(debris != null ? debris.gameObject : g.gameObject);
            }
        }

        // ---------- Shop: sold-out sticks between us ----------
        [HarmonyPatch(typeof(PlayerController), "HandleItemPurchased")]
        [HarmonyPostfix]
        static void AfterItemPurchased(PlayerController __instance, ShopItemController __0)
        {
            // __0 is the first argument of the patched method, the ShopItemController that was
            // bought.
            SendShopItemGone(__instance, __0);
        }

        [HarmonyPatch(typeof(PlayerController), "HandleItemStolen")]
        [HarmonyPostfix]
        static void AfterItemStolen(PlayerController __instance, ShopItemController __0)
        {
            SendShopItemGone(__instance, __0);
        }

        /// <summary>
        /// Identifies the item by its position, since no shared id exists for it; stolen items are
        /// sent the same way.
        /// </summary>
        static void SendShopItemGone(PlayerController buyer, ShopItemController item)
        {
            if (!Connected || buyer != Me || item == null) return;
            Vector2 pos = item.transform.position;
            string level = LevelSync.CurrentLevelKey();
            session.SendReliable(MsgType.ShopItemGone, w => { w.Write(level); w.Write(pos.x); w.Write(pos.y); });
        }

        public static void OnShopItemGone(BinaryReader r)
        {
            string level = r.ReadString();
            Vector2 pos = new Vector2(r.ReadSingle(), r.ReadSingle());
            if (level != LevelSync.CurrentLevelKey()) return;
            foreach (ShopItemController item in UnityEngine.Object.FindObjectsOfType(typeof(ShopItemController)))
            {
                if (item == null || item.Acquired) continue;
                // Only the first item that is not yet acquired and lies within 0.5 units of the
                // sent position is marked out of stock.
                if (Vector2.Distance(item.transform.position, pos) < 0.5f)
                {
                    Plugin.Log.LogInfo("Partner bought a shop item: it's sold out here too.");
                    item.ForceOutOfStock();
                    break;
                }
            }
        }

        // ---------- Wallet: shared in a shared run ----------
        static PlayerController walletOwner;
        static int lastMoney;
        static int lastKeys;
        /// <summary>
        /// -1 cannot match a real count, so the host's first update always sends its state.
        /// </summary>
        static int sentMoney = -1, sentKeys = -1;
        static float nextWalletStateAt;

        // Everything in this section is about a shared run: solo play, the foyer and level-to-level loads stay untouched.
        static bool InSharedRun()
        {
            PlayerController me = Me;
            return Connected && me != null && !GameManager.Instance.IsFoyer
                && !GameManager.Instance.IsLoadingLevel && PlayersInRun() > 1;
        }

        static int PlayersInRun()
        {
            // Counts us plus every remote player whose scene name does not start with the foyer
            // prefix.
            int n = 1;
            foreach (RemotePlayerState r in session.Remotes)
                if (r.HasPlayer && !r.Scene.StartsWith("tt_foyer")) n++;
            return n;
        }

        static bool InRunNow()
        {
            PlayerController me = Me;
            return me != null && GameManager.HasInstance && !GameManager.Instance.IsFoyer && !GameManager.Instance.IsLoadingLevel;
        }

        public static void Update()
        {
            if (!Connected || !GameManager.HasInstance) return;
            CheckFloor();   // also catches a floor change while alone
            PlayerController me = Me;
            if (me == null) return;
            PlayerConsumables cons = me.carriedConsumables;
            // When a new player object shows up, only its counts are recorded, so its starting
            // wallet is not sent as a change.
            if (me != walletOwner)
            {
                walletOwner = me;
                lastMoney = cons.Currency;
                lastKeys = cons.KeyBullets;
                sentMoney = sentKeys = -1;
                return;
            }
            int dm = cons.Currency - lastMoney;
            int dk = cons.KeyBullets - lastKeys;
            // The baseline moves on even outside a run, so changes made in the foyer are never
            // sent later.
            lastMoney = cons.Currency;
            lastKeys = cons.KeyBullets;
            if (!InRunNow()) return;
            // The host sends full totals whenever they differ from the last ones sent, and also
            // every 2 seconds as a refresh. Clients send only the change since the last update.
            if (session.Link.IsHost)
            {
                float now = Time.realtimeSinceStartup;
                if (cons.Currency != sentMoney || cons.KeyBullets != sentKeys || now >= nextWalletStateAt) SendWalletState(cons);
            }
            else if (dm != 0 || dk != 0)
            {
                session.SendReliable(MsgType.Wallet, w => { w.Write(dm); w.Write(dk); });
            }
        }

        static void SendWalletState(PlayerConsumables c)
        {
            // Sets the next refresh to 2 seconds from now and remembers what was sent, so Update
            // sends nothing more until the totals change.
            nextWalletStateAt = Time.realtimeSinceStartup + 2f;
            sentMoney = c.Currency;
            sentKeys = c.KeyBullets;
            int money = c.Currency, keys = c.KeyBullets;
            string level = LevelSync.CurrentLevelKey();
            session.SendReliable(MsgType.WalletState, w => { w.Write(level); w.Write(money); w.Write(keys); });
        }

        public static void OnWallet(BinaryReader r)
        {
            int dm = r.ReadInt32();
            int dk = r.ReadInt32();
            PlayerController me = Me;
            // Only the host applies client changes. Each total is kept at zero or above: 10 coins
            // minus 15 gives 0.
            if (me == null || !session.Link.IsHost || !InRunNow()) return;
            PlayerConsumables cons = me.carriedConsumables;
            cons.Currency = Mathf.Max(0, cons.Currency + dm);
            cons.KeyBullets = Mathf.Max(0, cons.KeyBullets + dk);
            // Moves the baseline to the new totals so the host's own Update does not treat the
            // client's change as a local one.
            walletOwner = me;
            lastMoney = cons.Currency;
            lastKeys = cons.KeyBullets;
            SendWalletState(cons);
        }

        public static void OnWalletState(BinaryReader r)
        {
            string level = r.ReadString();
            int money = r.ReadInt32();
            int keys = r.ReadInt32();
            PlayerController me = Me;
            if (me == null || !InRunNow() || level != LevelSync.CurrentLevelKey()) return;
            PlayerConsumables cons = me.carriedConsumables;
            // A change made here that the next update has yet to send (a boss's money dropped in the
            // same batch of messages) stays on top of the host's value, so that update still sends it.
            int dm = walletOwner == me ? cons.Currency - lastMoney : 0, dk = walletOwner == me ? cons.KeyBullets - lastKeys : 0;
            if (cons.Currency != money + dm || cons.KeyBullets != keys + dk)
            {
                cons.Currency = money + dm;
                cons.KeyBullets = keys + dk;
            }
            walletOwner = me;
            // The baseline becomes the host's totals, not the wallet we just set, so only the
            // change made here is still pending.
            lastMoney = money;
            lastKeys = keys;
        }

        // ---------- Money a boss drops: split between the players instead of multiplied ----------
        static bool bossDropping;
        static float moneyCarry;   // fractional remainder carried to the next split

        [HarmonyPatch(typeof(AIActor), "HandleLootPinata")]
        [HarmonyPrefix]
        static void BeforeBossDrop(AIActor __instance)
        {
            // Marks the span of a boss's loot drop so SpawnCurrency can tell boss money apart from
            // other money.
            bossDropping = __instance.healthHaver != null && __instance.healthHaver.IsBoss;
        }

        [HarmonyPatch(typeof(AIActor), "HandleLootPinata")]
        [HarmonyPostfix]
        static void AfterBossDrop() { bossDropping = false; }

        [HarmonyPatch(typeof(LootEngine), "SpawnCurrency", new Type[] { typeof(Vector2), typeof(int), typeof(bool), typeof(Vector2?), typeof(float?), typeof(float), typeof(float) })]
        [HarmonyPrefix]
        static void BeforeSpawnCurrency(ref int __1, bool __2)
        {
            // __1 is the amount argument. Nothing changes when the third argument is true, when
            // HalfMoney is off, or outside a shared run.
            if (!bossDropping || __2 || !session.HalfMoney || !InSharedRun()) return;
            // With 2 players, two drops of 25 give 12 (12.5, carry 0.5) and then 13 (12.5 + 0.5),
            // so the carry keeps the total at 25.
            float value = __1 / (float)PlayersInRun() + moneyCarry;
            int n = Mathf.FloorToInt(value);
            moneyCarry = value - n;
            __1 = n;
        }

        // While our player is dead, the rat check sees it as alive.
        [HarmonyPatch(typeof(PickupObject), "ShouldBeTakenByRat")]
        [HarmonyPrefix]
        static void BeforeRatCheck(out float __state)
        {
            // -1 tells the postfix that nothing was changed.
            __state = -1f;
            PlayerController me = Me;
            if (!Connected || me == null || currentHealthField == null || !me.healthHaver.IsDead) return;
            __state = (float)currentHealthField.GetValue(me.healthHaver);
            // While our player is dead, the private currentHealth is set to 0.5 for this one call,
            // and the real value is saved in __state.
            currentHealthField.SetValue(me.healthHaver, 0.5f);
        }

        [HarmonyPatch(typeof(PickupObject), "ShouldBeTakenByRat")]
        [HarmonyPostfix]
        static void AfterRatCheck(float __state)
        {
            PlayerController me = Me;
            // Puts the saved health back once the check is done.
            if (__state >= 0f && me != null) currentHealthField.SetValue(me.healthHaver, __state);
        }

        static readonly FieldInfo currentHealthField = AccessTools.Field(typeof(HealthHaver), "currentHealth");
    }
}
