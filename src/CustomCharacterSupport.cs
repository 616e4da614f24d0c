using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace GungeonOnline
{
    /// <summary>
    /// Knows just enough about the "Custom Characters" mod to make custom ones
    /// work with us: what the local player is wearing (sent with every state so
    /// the other player's puppet can copy it), and the model to copy given a
    /// name (for the other player's own puppet). Everything goes through
    /// reflection, so this does nothing at all without that mod installed.
    /// </summary>
    public static class CustomCharacterSupport
    {
        /// <summary>
        /// Set before the search so a failed or absent mod is looked for only once per session.
        /// </summary>
        static bool looked;
        /// <summary>
        /// Each value is read by member name "First" and "Second" (data, then prefab), so any
        /// pair-like type with those fields or properties works.
        /// </summary>
        static IDictionary stored;          // name -> (data, prefab)
        static Type customCharacterType;
        static FieldInfo dataField;
        static FieldInfo nameInternalField, nameField;

        static void Find()
        {
            if (looked) return;
            looked = true;
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var builder = asm.GetType("CustomCharacters.CharacterBuilder", false);
                    if (builder == null) continue;
                    var field = builder.GetField("storedCharacters", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    // A missing or non-dictionary field leaves stored null, which makes FindPrefab
                    // always return null.
                    stored = field != null ? field.GetValue(null) as IDictionary : null;
                    customCharacterType = asm.GetType("CustomCharacters.CustomCharacter", false);
                    var dataType = asm.GetType("CustomCharacters.CustomCharacterData", false);
                    if (customCharacterType != null) dataField = customCharacterType.GetField("data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (dataType != null)
                    {
                        nameInternalField = dataType.GetField("nameInternal", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        nameField = dataType.GetField("name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                    Plugin.Log.LogInfo("Custom Characters mod found: " + (stored != null ? stored.Count : 0) + " custom characters.");
                    // Stops at the first assembly that defines the builder type, even if the other
                    // lookups found nothing.
                    return;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Custom Characters support: " + e.Message); stored = null; }
        }

        /// <summary>The name of what the local player is wearing, or "" if it
        /// isn't a custom character (or the mod isn't there).</summary>
        public static string LocalName(PlayerController player)
        {
            Find();
            if (player == null || customCharacterType == null || dataField == null) return "";
            var component = player.GetComponent(customCharacterType);
            if (component == null) return "";
            var data = dataField.GetValue(component);
            string name = NameOf(data);
            // Logs only when the name changes, since this runs with every state sent.
            if (name != lastLocalName)
            {
                lastLocalName = name;
                Plugin.Log.LogInfo("Playing custom character '" + name + "': the partner will see it if they have it too"
                    + (FindPrefab(name) != null ? "." : " (couldn't find it in our own list!)."));
            }
            return name;
        }
        static string lastLocalName = "";

        static string NameOf(object data)
        {
            if (data == null) return "";
            // nameInternal wins; name is tried only when nameInternal is null or empty.
            string n = nameInternalField != null ? nameInternalField.GetValue(data) as string : null;
            if (string.IsNullOrEmpty(n) && nameField != null) n = nameField.GetValue(data) as string;
            return n ?? "";
        }

        /// <summary>The prefab of a stored custom character, found either by its
        /// stored key or by its data's name (both case-insensitive).</summary>
        public static GameObject FindPrefab(string name)
        {
            Find();
            if (string.IsNullOrEmpty(name) || stored == null) return null;
            foreach (DictionaryEntry kv in stored)
            {
                var pair = kv.Value;
                if (pair == null) continue;
                var data = Member(pair, "First");
                string key = kv.Key as string;
                // A match on either the key or the data name counts; the first entry matching in
                // dictionary order is used.
                if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(NameOf(data), name, StringComparison.OrdinalIgnoreCase))
                    return Member(pair, "Second") as GameObject;
            }
            return null;
        }

        static object Member(object o, string name)
        {
            var t = o.GetType();
            // Only public members are found, since no binding flags are passed.
            var f = t.GetField(name);
            if (f != null) return f.GetValue(o);
            var p = t.GetProperty(name);
            return p != null ? p.GetValue(o, null) : null;
        }

        /// <summary>The model to copy for a partner: their custom character if
        /// we have it installed (and one is set), otherwise the base Gungeoneer.</summary>
        public static GameObject PartnerPrefab(RemotePlayerState remote, out string description)
        {
            if (!string.IsNullOrEmpty(remote.CustomCharacter))
            {
                var custom = FindPrefab(remote.CustomCharacter);
                if (custom != null)
                {
                    description = "custom character " + remote.CustomCharacter;
                    return custom;
                }
            }
            // Falls back to the partner's base character, also used when their custom one isn't
            // installed here.
            string path = CharacterSelectController.GetCharacterPathFromIdentity((PlayableCharacters)remote.Identity);
            description = path + (string.IsNullOrEmpty(remote.CustomCharacter) ? "" : " (their custom character " + remote.CustomCharacter + " isn't installed here)");
            return BraveResources.Load(path, ".prefab") as GameObject;
        }
    }
}
