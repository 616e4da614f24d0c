/*
 * Copies the host's settings for each mod listed in Mods to the clients through reflection, with
 * no compile-time reference to the mod. On the host, Update polls every five seconds once
 * connected. Send reads every option of the mod's menus and sends them only when the built
 * signature differs from the last one sent; OnConnected clears that signature to force a send. On
 * a client, OnModSettings reads the same layout, and Apply writes each differing value through the
 * mod's Set method and then saves once. SetUp runs lazily and fills the static reflection fields
 * that every path shares; without Gunfig, the host sends nothing and a client reports each
 * received mod as missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    // Send the host's settings for the supported third-party mods to the
    // clients, which set theirs to match and save them. Mods that are not
    // installed are not touched.
    public static class ModSettingsSync
    {
        // Each one's settings menu, by the type and field the mod gives it
        // (found once by name, not compiled against its assembly).
        private class SyncedMod
        {
            public string Name;
            public string TypeName;
            public string FieldName;

            public SyncedMod(string name, string type, string field)
            {
                Name = name;
                TypeName = type;
                FieldName = field;
            }
        }

        /// <summary>
        /// Name goes over the wire and the receiving side matches it by exact string equality, so
        /// both ends must list a mod under the same Name.
        /// </summary>
        private static readonly SyncedMod[] Mods =
        {
            new SyncedMod("Gungeon Go Vroom", "GGV.ConfigMenu", "_Gunfig"),
        };

        /// <summary>
        /// Stays null until Init is called; until then Update and Send return early.
        /// </summary>
        private static NetSession session;
        private static Type gunfigType;
        private static FieldInfo optionsField;
        private static FieldInfo parentField;
        private static FieldInfo nameField;
        private static FieldInfo activeField;
        private static MethodInfo setMethod;
        private static MethodInfo saveAllMethod;
        private static bool setUp;
        private static float nextCheckAt;
        private static string lastSent = "";

        public static void Init(NetSession netSession)
        {
            session = netSession;
        }

        private static void SetUp()
        {
            // Set before the search so a failed lookup is not repeated each frame; a Gunfig
            // assembly loaded after the first call is therefore never found.
            setUp = true;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The false argument makes GetType return null instead of throwing; the first
                // assembly that defines the type wins.
                gunfigType = assembly.GetType("Gunfiguration.Gunfig", false);
                if (gunfigType != null)
                {
                    break;
                }
            }
            if (gunfigType == null)
            {
                return;
            }
            // AccessTools returns null for a member it cannot find; these cached members are then
            // used by Menus, Settings and Apply.
            optionsField = AccessTools.Field(gunfigType, "_options");
            parentField = AccessTools.Field(gunfigType, "_parentGunfig");
            nameField = AccessTools.Field(gunfigType, "_cleanModName");
            activeField = AccessTools.Field(gunfigType, "_ActiveConfigs");
            setMethod = AccessTools.Method(gunfigType, "Set", new Type[] { typeof(string), typeof(string) });
            saveAllMethod = AccessTools.Method(gunfigType, "SaveActiveConfigsToDisk");
        }

        // The mod's main Gunfig object.
        private static object MainMenu(SyncedMod mod)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(mod.TypeName, false);
                if (type != null)
                {
                    // Static lookup, public or not, read with a null target; the search stops at
                    // the first assembly defining the type, even if that type lacks the field.
                    FieldInfo field = type.GetField(mod.FieldName, BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Static);
                    return field != null ? field.GetValue(null) : null;
                }
            }
            return null;
        }

        // Whether a submenu belongs to the wanted main menu (by its _parentGunfig).
        private static bool BelongsTo(object gunfig, object main)
        {
            object parent = gunfig;
            // Walks up the _parentGunfig chain at most eight steps. For example, a submenu whose
            // parent is main fails at step 0 and matches at step 1, and main itself matches at
            // step 0. A longer chain or a loop counts as not belonging.
            for (int steps = 0; parent != null && steps < 8; steps++)
            {
                if (object.ReferenceEquals(parent, main))
                {
                    return true;
                }
                parent = parentField.GetValue(parent);
            }
            return false;
        }

        // The mod's menus, the main one and its submenus.
        private static List<object> Menus(object main)
        {
            List<object> result = new List<object>();
            // _ActiveConfigs is read as a static list of every active Gunfig, which is then
            // filtered to those under main.
            IList active = activeField != null ? activeField.GetValue(null) as IList : null;
            if (active == null || main == null)
            {
                return result;
            }
            foreach (object gunfig in active)
            {
                if (BelongsTo(gunfig, main))
                {
                    result.Add(gunfig);
                }
            }
            return result;
        }

        private static Dictionary<string, string> Settings(object main)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (object gunfig in Menus(main))
            {
                Dictionary<string, string> options = optionsField.GetValue(gunfig) as Dictionary<string, string>;
                if (options == null)
                {
                    continue;
                }
                string name = (string)nameField.GetValue(gunfig);
                foreach (KeyValuePair<string, string> pair in options)
                {
                    // Prefixing each option with its menu's name keeps the same option name in two
                    // submenus apart, for example menu A option X becomes A, \x01, X. Apply
                    // rebuilds keys the same way, so both formats must stay in step.
                    result[name + "\x01" + pair.Key] = pair.Value ?? "";
                }
            }
            return result;
        }

        public static void OnConnected()
        {
            // With lastSent empty the next signature always differs, so a newly connected peer
            // gets the full current settings even if nothing changed.
            lastSent = "";
            Send();
        }

        // A change on the host is found by polling every few seconds; the
        // settings are only sent again when something differs.
        public static void Update()
        {
            if (!setUp)
            {
                SetUp();
            }
            // Only the host sends, and only while the session is Connected; clients just run the
            // lazy SetUp here.
            if (session == null || session.Link == null || !session.Link.IsHost
                || session.Status != NetSession.State.Connected)
            {
                return;
            }
            if (Time.realtimeSinceStartup < nextCheckAt)
            {
                return;
            }
            nextCheckAt = Time.realtimeSinceStartup + 5f;
            Send();
        }

        private static void Send()
        {
            if (!setUp)
            {
                SetUp();
            }
            if (gunfigType == null || session == null || session.Link == null || !session.Link.IsHost)
            {
                return;
            }
            // Every supported mod the host has installed. A mod the host does
            // not have is not sent.
            List<string> names = new List<string>();
            List<Dictionary<string, string>> all = new List<Dictionary<string, string>>();
            // The signature concatenates every key=value pair in dictionary order, so any changed,
            // added or removed option changes the string and triggers a resend.
            StringBuilder signature = new StringBuilder(2048);
            foreach (SyncedMod mod in Mods)
            {
                object main = MainMenu(mod);
                if (main == null)
                {
                    continue;
                }
                Dictionary<string, string> settings = Settings(main);
                names.Add(mod.Name);
                all.Add(settings);
                foreach (KeyValuePair<string, string> pair in settings)
                {
                    signature.Append(pair.Key).Append('=').Append(pair.Value).Append(';');
                }
            }
            string sent = signature.ToString();
            if (sent == lastSent)
            {
                return;
            }
            lastSent = sent;
            // Layout is the mod count, then for each mod its name, its setting count and that many
            // key and value strings; OnModSettings must read in exactly this order.
            session.SendReliable(MsgType.ModSettings, w =>
            {
                w.Write(names.Count);
                for (int m = 0; m < names.Count; m++)
                {
                    w.Write(names[m]);
                    w.Write(all[m].Count);
                    foreach (KeyValuePair<string, string> pair in all[m])
                    {
                        w.Write(pair.Key);
                        w.Write(pair.Value);
                    }
                }
            });
        }

        // Match the host's mods on this machine. A mod the host has and this one
        // does not is reported, since floors may then not match.
        public static void OnModSettings(BinaryReader r)
        {
            if (!setUp)
            {
                SetUp();
            }
            // Reads mirror Send's writes field by field; any mismatch would desynchronize the rest
            // of the message.
            int modCount = r.ReadInt32();
            List<string> missing = new List<string>();
            List<string> changed = new List<string>();
            for (int m = 0; m < modCount; m++)
            {
                string modName = r.ReadString();
                int count = r.ReadInt32();
                Dictionary<string, string> host = new Dictionary<string, string>();
                for (int i = 0; i < count; i++)
                {
                    string key = r.ReadString();
                    host[key] = r.ReadString();
                }
                SyncedMod wanted = null;
                foreach (SyncedMod mod in Mods)
                {
                    if (mod.Name == modName)
                    {
                        wanted = mod;
                    }
                }
                // A name absent from Mods, no Gunfig loaded, or the mod's type or field not found
                // all count as missing.
                object main = wanted != null && gunfigType != null ? MainMenu(wanted) : null;
                if (main == null)
                {
                    missing.Add(modName);
                    continue;
                }
                // Apply returns how many options it actually set; zero means every received value
                // already matched or failed to set.
                int updated = Apply(main, host);
                if (updated > 0)
                {
                    changed.Add(modName);
                    Plugin.Log.LogInfo(modName + ": changed " + updated + " settings to match the host's (saved).");
                }
                else
                {
                    Plugin.Log.LogInfo(modName + ": settings already match the host's.");
                }
            }
            // The changed message takes precedence; the missing-mod warning is shown only when
            // nothing was changed.
            if (changed.Count > 0)
            {
                Toast.Show(string.Join(", ", changed.ToArray()) + " settings were changed to match the host's. "
                    + "Restart the game once so they take effect (floors may not match until then).", 15f);
            }
            else if (missing.Count > 0)
            {
                Toast.Show("The host uses " + string.Join(", ", missing.ToArray())
                    + ". Install it (same settings) or floors may not match.", 12f);
            }
        }

        // Set each menu's options the host's way, saving the result so it is
        // still right the next time the game starts. Only values that differ
        // are written.
        private static int Apply(object main, Dictionary<string, string> host)
        {
            int changed = 0;
            foreach (object gunfig in Menus(main))
            {
                Dictionary<string, string> options = optionsField.GetValue(gunfig) as Dictionary<string, string>;
                if (options == null)
                {
                    continue;
                }
                string name = (string)nameField.GetValue(gunfig);
                // Iterates over a copy of the keys so the loop does not enumerate options directly
                // while Set may write to it.
                foreach (string option in new List<string>(options.Keys))
                {
                    string wanted;
                    // Options the host did not send, and options already holding the host's value,
                    // are left alone; host keys with no local option are ignored.
                    if (!host.TryGetValue(name + "\x01" + option, out wanted) || options[option] == wanted)
                    {
                        continue;
                    }
                    try
                    {
                        // A failing Set is logged and skipped without counting, so one bad option
                        // does not stop the rest.
                        setMethod.Invoke(gunfig, new object[] { option, wanted });
                        changed++;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Couldn't set " + option + ": " + e.Message);
                    }
                }
            }
            // Saving happens once, after all menus are updated, and only when at least one value
            // changed; the method is invoked as static with a null target.
            if (changed > 0 && saveAllMethod != null)
            {
                try
                {
                    saveAllMethod.Invoke(null, null);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't save the changed settings: " + e.Message);
                }
            }
            return changed;
        }
    }
}
