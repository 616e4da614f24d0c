using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace GungeonOnline
{
    // Online, angering a shopkeeper doesn't close the shop for everyone: the
    // shop stays open, but the player who angered him is banned from it.
    // Their partner can still buy there.
    public static class ShopBan
    {
        // The shops that banned us on this floor.
        private static readonly HashSet<BaseShopController> banned = new HashSet<BaseShopController>();
        /// <summary>
        /// Reflection on private fields can come back null; every use below checks for null first
        /// and then lets the game act normally.
        /// </summary>
        private static readonly FieldInfo shopkeepField = AccessTools.Field(typeof(BaseShopController), "m_shopkeep");
        private static readonly FieldInfo parentShopField = AccessTools.Field(typeof(ShopItemController), "m_baseParentShop");

        private static readonly string[] BanLines = new string[]
        {
            "SHOPKEEPER: You again? Get out of my shop!",
            "SHOPKEEPER: I don't do business with your kind anymore.",
            "SHOPKEEPER: Your friend can shop here. YOU are banned.",
            "SHOPKEEPER: Not one casing from you. Out!",
            "SHOPKEEPER: Banned. Forever. Well... for this floor.",
        };
        /// <summary>
        /// Rotates through the lines in order, so repeated refusals don't show the same line twice
        /// in a row.
        /// </summary>
        private static int lineIndex;

        private static NetSession session;
        private static object defaultMood;

        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;
            harmony.PatchAll(typeof(ShopBan));
        }

        private static bool Online { get { return session != null && session.Status == NetSession.State.Connected; } }

        private static bool IsBanned(BaseShopController shop)
        {
            return shop != null && banned.Contains(shop);
        }

        private static void ShowBanLine()
        {
            // The modulo keeps the index in range even after lineIndex grows past the array
            // length.
            Toast.Show(BanLines[lineIndex % BanLines.Length], 4f);
            lineIndex++;
        }

        // Any way the shopkeeper shuts a shop: turning hostile, refusing
        // service or teleporting away.
        private static readonly string[] ClosingMoods = new string[] { "Hostile", "RefuseService", "PreTeleportAway", "TeleportAway", "Gone" };

        // A shop about to close bans us instead and keeps its Default mood.
        [HarmonyPatch(typeof(BaseShopController), "set_State")]
        [HarmonyPrefix]
        private static void BeforeSetState(BaseShopController __instance, object[] __args)
        {
            // Offline the game's own behaviour applies unchanged, and so does a mood that can't be
            // read.
            if (!Online || __args == null || __args.Length == 0 || __args[0] == null) return;
            string mood = __args[0].ToString();
            if (Array.IndexOf(ClosingMoods, mood) < 0) return;   // not shutting us out

            // The enum type is only reachable through the argument, so Default is parsed once from
            // the first closing mood seen and cached.
            if (defaultMood == null) defaultMood = Enum.Parse(__args[0].GetType(), "Default");

            // HashSet.Add returns false for a shop that is already banned, so the toast shows only
            // on the first offence.
            if (banned.Add(__instance))
            {
                Plugin.Log.LogInfo("We angered the shopkeeper (" + mood + "): banned from this shop (the partner can still buy).");
                Toast.Show("You angered the shopkeeper! You're banned from this shop. Your partner can still buy.", 5f);
            }
            // Writing into __args replaces the argument set_State receives, so the shop ends in
            // Default instead of the closing mood.
            __args[0] = defaultMood;   // the shop stays open
        }

        // Items of a shop that banned us can't be bought.
        [HarmonyPrefix, HarmonyPatch(typeof(ShopItemController), "Interact")]
        private static bool BeforeBuy(ShopItemController __instance)
        {
            if (!Online || parentShopField == null) return true;
            if (!IsBanned(parentShopField.GetValue(__instance) as BaseShopController)) return true;
            ShowBanLine();
            return false;                    // no purchase
        }

        // The shopkeeper of a shop that banned us only answers with a ban line.
        [HarmonyPrefix, HarmonyPatch(typeof(TalkDoerLite), "Interact")]
        private static bool BeforeTalk(TalkDoerLite __instance)
        {
            if (!Online || banned.Count == 0 || shopkeepField == null) return true;
            foreach (BaseShopController shop in banned)
            {
                // Matches the talker by reference against each banned shop's own shopkeeper, so
                // other NPCs still answer.
                if (shop != null && ReferenceEquals(shopkeepField.GetValue(shop), __instance))
                {
                    ShowBanLine();
                    return false;
                }
            }
            return true;
        }

        // Shots fired by remote players don't upset the shops.
        [HarmonyPrefix, HarmonyPatch(typeof(BaseShopController), "OnProjectileCreated")]
        private static bool BeforeShopSeesProjectile(Projectile __0)
        {
            // Returning false skips the shop's handler, so only our own shots can anger the
            // shopkeeper.
            return !Online || !BulletSync.IsRemote(__0);
        }

        // Bans don't outlive the floor: the shops of the old floor are gone.
        public static void Update()
        {
            // Unity's overloaded == treats destroyed shops as null, so this drops the bans for
            // shops left behind on an old floor.
            if (banned.Count > 0)
                banned.RemoveWhere(s => s == null);
        }
    }
}
