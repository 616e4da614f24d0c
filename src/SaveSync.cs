/*
 * Keeps a client's floor generation in step with the host by letting the client borrow the host's
 * saved progress. On the host, SendProgress serializes GameStatsManager through the game's own
 * serializer, gzips the result and sends it in numbered parts. On the client, OnProgress
 * reassembles the parts into a host copy. BeginBorrow swaps that copy in as the game's static
 * instance. Harmony prefixes installed by Init then answer reads from the copy and send writes to
 * our own store. Update ends the borrow once the new floor has settled, and EndBorrow swaps our
 * store back. Init must run before any of this, and all state is static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GungeonOnline
{
    // The save is per-machine, and the game reads its progress (flags, stats,
    // encounters, pasts beaten) while building a floor. Two machines with
    // different saves would build different floors from the same seed.
    //
    // So the host sends its progress to the client, and while the client builds
    // a floor, the game's progress store is swapped for the host's copy: every
    // read answers from the host's progress. Writes made during that time still
    // go to our own store, so nothing earned is lost, and our own store is what
    // gets written to disk.
    public static class SaveSync
    {
        /// <summary>
        /// Bytes per Progress message: a 30,000-byte packed save goes out in three parts.
        /// </summary>
        const int ChunkSize = 12000;        // well under the relay's packet size
        /// <summary>
        /// Sends that aren't forced happen at most once every 10 seconds of real time.
        /// </summary>
        const float MinResendInterval = 10f;        // stats change a lot in a run
        /// <summary>
        /// After 90 seconds, the borrow ends even if the floor has not been seen to finish loading.
        /// </summary>
        const float BorrowTimeout = 90f;            // never let a failure stick
        /// <summary>
        /// The new floor must stay loaded without a break for this many seconds before the borrow
        /// ends. Any frame that reads as not loaded restarts the wait.
        /// </summary>
        const float SettleTime = 1.5f;              // longest isLoadingLevel dip

        static NetSession session;
        /// <summary>
        /// On a client, the last host progress that arrived complete and decoded. It is null until
        /// then, and cleared when the link goes away.
        /// </summary>
        static GameStatsManager hostCopy;
        // A copy that came in while a floor was being built: the one in use has
        // to stay put until the floor is done.
        static GameStatsManager pendingCopy;

        /// <summary>
        /// The reassembly buffer holds one entry per part index. receivingId is the transfer being
        /// collected, and receivedCount is how many distinct entries are filled.
        /// </summary>
        static byte[][] receivingChunks;
        static int receivingId = -1;
        static int receivedCount;

        // Clients: while a floor is being built, reads come from the host's copy.
        static bool borrowing;
        /// <summary>
        /// Realtime when BeginBorrow last ran; used for the timeout.
        /// </summary>
        static float borrowStartedAt;
        /// <summary>
        /// -1 means the new floor hasn't been seen loaded yet. Otherwise it holds the time it was
        /// first seen loaded.
        /// </summary>
        static float loadDoneAt = -1f;
        /// <summary>
        /// The dungeon that was current when the borrow began. The floor only counts as loaded once
        /// the dungeon is a different object, so the old floor can't end the borrow.
        /// </summary>
        static UnityEngine.Object dungeonAtStart;

        /// <summary>
        /// A new id for each transfer, so the receiver can tell a fresh transfer's parts from an
        /// older one's.
        /// </summary>
        static int nextSendId;

        /// <summary>
        /// Starting far in the past means the first unforced send isn't held back by the interval.
        /// </summary>
        static float lastSentAt = -100f;
        /// <summary>
        /// Each of these is set once per process, so the backup and the self-test run at most once.
        /// </summary>
        static bool backedUp;
        static bool selfTested;

        // The game's generic serializer helpers, closed on GameStatsManager and
        // the FullSerializer at Init.
        static MethodInfo serializeMethod;
        static MethodInfo deserializeMethod;

        public static bool HasHostProgress { get { return hostCopy != null; } }
        public static bool Borrowing { get { return borrowing; } }

        public static void Init(NetSession netSession, Harmony harmony)
        {
            session = netSession;

            // Looked up by name in the game's assemblies. Either value may be null, and then the
            // serializer is left unset.
            Type helpers = AccessTools.TypeByName("FullInspector.SerializationHelpers");
            Type serializer = AccessTools.TypeByName("FullInspector.FullSerializerSerializer");
            try
            {
                MethodInfo s = FindHelper(helpers, "SerializeToContent");
                MethodInfo d = FindHelper(helpers, "DeserializeFromContent");
                if (s != null && d != null && serializer != null)
                {
                    // Closed over GameStatsManager and the FullSerializer. Both methods are set
                    // only together, and any exception clears both.
                    serializeMethod = s.MakeGenericMethod(typeof(GameStatsManager), serializer);
                    deserializeMethod = d.MakeGenericMethod(typeof(GameStatsManager), serializer);
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("Save sync: " + ex.Message); deserializeMethod = null; serializeMethod = null; }

            if (serializeMethod == null)
                Plugin.Log.LogError("Save sync: couldn't find the game's save serializer. Different saves may get different floors.");

            // --- what the floor-building code reads: answered from the host's copy
            // --- while borrowing.
            HarmonyMethod readPatch = new HarmonyMethod(typeof(SaveSync), "RedirectRead");
            int reads = 0;
            // DeclaredOnly limits the search to methods declared on GameStatsManager itself,
            // including static ones.
            foreach (MethodInfo m in typeof(GameStatsManager).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                if (Array.IndexOf(ReadMethods, m.Name) < 0) continue;
                // The read prefix answers through __result, so methods with no return value are
                // left alone.
                if (m.ReturnType == typeof(void)) continue;
                if ((m.Name == "GetCharacterSpecificFlag" || m.Name == "GetCharacterStatValue") && m.GetParameters().Length == 1)
                    continue;   // same method, reached two ways; one redirect each is enough
                // Every read shares the RedirectRead prefix. If a patch fails, the error is logged
                // and that method keeps answering from whichever instance it is called on.
                try { harmony.Patch(m, readPatch); reads++; }
                catch (Exception ex) { Plugin.Log.LogError("Save sync: couldn't patch GameStatsManager." + m.Name + ": " + ex.Message); }
            }
            Plugin.Log.LogInfo("Save sync: watching " + reads + " progress reads.");

            // --- what the game records: while the host's copy is swapped in, the
            // --- write goes to our own store instead.
            HarmonyMethod writeToOurs = new HarmonyMethod(typeof(SaveSync), "MirrorWrite");
            // Void writes get a prefix without a __result parameter, which is routed through
            // MirrorWrite with a throwaway result.
            HarmonyMethod writeToOursVoid = new HarmonyMethod(typeof(SaveSync), "MirrorWriteVoid");
            int writes = 0;
            foreach (MethodInfo m in typeof(GameStatsManager).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                if (Array.IndexOf(WriteMethods, m.Name) < 0) continue;
                try { harmony.Patch(m, m.ReturnType == typeof(void) ? writeToOursVoid : writeToOurs); writes++; }
                catch (Exception ex) { Plugin.Log.LogError("Save sync: couldn't patch GameStatsManager." + m.Name + ": " + ex.Message); }
            }

            // And when progress is written to disk, it must be OUR progress: our
            // store is switched back in for the length of the write.
            MethodInfo save = AccessTools.Method(typeof(GameStatsManager), "Save");
            // The prefix and postfix share __state, which records whether the host's copy was
            // swapped in when the save began.
            if (save != null)
                harmony.Patch(save, new HarmonyMethod(typeof(SaveSync), "BeforeSave"), new HarmonyMethod(typeof(SaveSync), "AfterSave"));

            Plugin.Log.LogInfo("Save sync: " + writes + " progress writes kept for our own save.");
        }

        // --- the swap -----------------------------------------------------------

        static GameStatsManager realInstance;
        static bool Swapped { get { return realInstance != null; } }
        /// <summary>
        /// Assigns each named session field from one store to the other by reflection. Names that
        /// GameStatsManager doesn't declare are skipped.
        /// </summary>
        static void CopySession(GameStatsManager from, GameStatsManager to)
        {
            foreach (string n in SessionFields)
            {
                FieldInfo f = AccessTools.Field(typeof(GameStatsManager), n);
                if (f != null) f.SetValue(to, f.GetValue(from));
            }
        }

        static void SwapIn()
        {
            // Does nothing if a swap is already in place, if there is no host copy, if the static
            // field wasn't found, or if the game has no stats instance yet.
            if (Swapped || hostCopy == null || instanceField == null || !GameStatsManager.HasInstance) return;
            // The order matters. Our store is remembered, the run's session state is copied onto
            // the host's copy, and only then is the static field pointed at the copy.
            realInstance = GameStatsManager.Instance;
            CopySession(realInstance, hostCopy);
            instanceField.SetValue(null, hostCopy);
        }
        static void SwapOut()
        {
            if (!Swapped) return;
            // The run's session state set on the host's copy meanwhile is carried back to ours.
            CopySession(hostCopy, realInstance);
            // The static field goes back to our store. Clearing realInstance ends Swapped, and the
            // write and save patches pass through from then on.
            instanceField.SetValue(null, realInstance);
            realInstance = null;
        }

        /// <summary>
        /// Set while a mirrored write runs on our store. Invoking a patched method enters these
        /// prefixes again, and the flag keeps that write, and any reads it makes, on our own store.
        /// </summary>
        static bool inMirror;

        /// <summary>
        /// Adapts void writes to MirrorWrite; the result it sets is discarded.
        /// </summary>
        static bool MirrorWriteVoid(GameStatsManager __instance, MethodBase __originalMethod, object[] __args)
        {
            object dummy = null;
            return MirrorWrite(__instance, __originalMethod, __args, ref dummy);
        }
        // A write to the host's copy while it's swapped in goes to our own store,
        // and the run's session state is carried back onto the copy.
        static bool MirrorWrite(GameStatsManager __instance, MethodBase __originalMethod, object[] __args, ref object __result)
        {
            // Only writes made on the host's copy while it is swapped in are redirected. Every
            // other write runs as the game wrote it.
            if (!Swapped || inMirror || !object.ReferenceEquals(__instance, hostCopy)) return true;
            inMirror = true;
            try
            {
                __result = __originalMethod.Invoke(realInstance, __args);
                // After the write, the run's session state is copied back, so the swapped-in copy
                // sees changes such as the session stats.
                CopySession(realInstance, hostCopy);
                // Returning false skips the original call on the host's copy.
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Save sync: couldn't keep " + __originalMethod.Name + " for our save: " + ex.Message);
                // If the redirect fails, the original runs on the host's copy, so that one write
                // lands there rather than in our save.
                return true;
            }
            finally { inMirror = false; }
        }

        /// <summary>
        /// If the host's copy is swapped in, the static field points at our store for the length of
        /// Save.
        /// </summary>
        static void BeforeSave(out bool __state)
        {
            __state = Swapped;
            if (__state) instanceField.SetValue(null, realInstance);
        }
        static void AfterSave(bool __state)
        {
            // The host's copy goes back only if the swap is still in place after the save.
            if (__state && Swapped) instanceField.SetValue(null, hostCopy);
        }

        // While borrowing -- and not writing: a write always goes to our own store.
        static bool RedirectRead(GameStatsManager __instance, MethodBase __originalMethod, object[] __args, ref object __result)
        {
            // Passes through when not borrowing, during a mirrored write, with no copy, or when
            // the call is already on the host's copy. The last case stops the Invoke below from
            // redirecting itself again.
            if (!borrowing || inMirror || hostCopy == null || object.ReferenceEquals(__instance, hostCopy)) return true;
            try
            {
                // Answers from the host's copy; returning false skips the original call on our
                // store.
                __result = __originalMethod.Invoke(hostCopy, __args);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Save sync: host progress read " + __originalMethod.Name + " failed, using our own: " + ex.Message);
                return true;
            }
        }

        // --- sending --------------------------------------------------------------

        // `force`: the resend clock no longer stands in the way.
        public static void SendProgress(bool force)
        {
            // Only a host with a working serializer and a live stats instance sends.
            if (session == null || session.Link == null || !session.Link.IsHost || serializeMethod == null || !GameStatsManager.HasInstance) return;
            if (!force && Time.realtimeSinceStartup - lastSentAt < MinResendInterval) return;

            BackupSavesOnce();     // so a mix-up can't cost anyone their progress

            byte[] packed;
            try
            {
                // The serializer produces text, which is then gzipped.
                string text = (string)serializeMethod.Invoke(null, new object[] { GameStatsManager.Instance });
                packed = Compress(text);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Save sync: couldn't copy our progress: " + ex);
                return;
            }
            // The send time is recorded only after serialization succeeds, so a failed attempt can
            // be retried on the next call.
            lastSentAt = Time.realtimeSinceStartup;

            int id = nextSendId++;
            // Ceiling division: 25,000 bytes gives (25000 + 11999) / 12000 = 3 parts of 12000,
            // 12000 and 1000 bytes.
            int count = (packed.Length + ChunkSize - 1) / ChunkSize;
            for (int c = 0; c < count; c++)
            {
                // Separate locals for each pass, because a for loop's variable is shared by every
                // lambda created in it.
                int index = c;
                int offset = c * ChunkSize;
                int length = Math.Min(ChunkSize, packed.Length - offset);
                // Each part carries id, index, count and length, then the bytes. OnProgress reads
                // them back in the same order.
                session.SendReliable(MsgType.Progress, w =>
                {
                    w.Write(id);
                    w.Write(index);
                    w.Write(count);
                    w.Write(length);
                    w.Write(packed, offset, length);
                });
            }
            Plugin.Log.LogInfo("Save sync: sent our progress to the partner (" + packed.Length / 1024 + " KB in " + count + " parts).");
        }

        public static void OnProgress(BinaryReader r)
        {
            int id = r.ReadInt32();
            int index = r.ReadInt32();
            int count = r.ReadInt32();
            int length = r.ReadInt32();

            // ReadBytes returns fewer bytes when the message is short; the length check below
            // drops such parts.
            byte[] chunk = r.ReadBytes(length);
            // Parts are dropped if count is outside 1 to 1000, the index is out of range, or the
            // bytes are incomplete.
            if (count <= 0 || count > 1000 || index < 0 || index >= count || chunk.Length != length) return;

            // A new id or a different count starts a fresh buffer, discarding whatever partial
            // transfer was being collected.
            if (id != receivingId || receivingChunks == null || receivingChunks.Length != count)
            {
                receivingId = id;
                receivingChunks = new byte[count][];
                receivedCount = 0;
            }
            // A repeated index is ignored, so duplicates don't count twice toward completion.
            if (receivingChunks[index] == null) { receivingChunks[index] = chunk; receivedCount++; }
            if (receivedCount < count) return;

            // The buffer is cleared before decoding, so a failed decode leaves nothing behind and
            // the next part starts a new transfer.
            byte[][] whole = receivingChunks;
            receivingChunks = null;
            receivingId = -1;
            try
            {
                MemoryStream body = new MemoryStream();
                foreach (byte[] part in whole) body.Write(part, 0, part.Length);
                string text = Decompress(body.ToArray());
                GameStatsManager built = (GameStatsManager)deserializeMethod.Invoke(null, new object[] { text });
                if (built == null) throw new Exception("empty result");
                // While borrowing, the copy in use must stay in place, so the new one waits in
                // pendingCopy for EndBorrow.
                if (borrowing) pendingCopy = built;
                else hostCopy = built;
                Plugin.Log.LogInfo("Save sync: got the host's progress; floors will be built from it.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Save sync: couldn't read the host's progress: " + ex);
            }
        }

        /// <summary>
        /// Client only, and only while connected. Calling it during a borrow restarts the timeout
        /// and the load watch, and SwapIn does nothing the second time.
        /// </summary>
        public static void BeginBorrow()
        {
            if (session == null || session.Link == null || session.Link.IsHost || session.Status != NetSession.State.Connected) return;
            BackupSavesOnce();
            if (hostCopy == null)
            {
                Plugin.Log.LogWarning("Save sync: no host progress yet; building this floor from our own save.");
                return;
            }
            if (!borrowing) Plugin.Log.LogInfo("Save sync: building this floor from the host's progress.");
            borrowing = true;
            // If SwapIn couldn't swap, for example because the game has no stats instance yet,
            // RedirectRead still sends reads to the host's copy while borrowing.
            SwapIn();
            borrowStartedAt = Time.realtimeSinceStartup;
            loadDoneAt = -1f;
            dungeonAtStart = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
        }

        /// <summary>
        /// Does nothing when not borrowing, so Update can call it on every disconnected frame.
        /// </summary>
        public static void EndBorrow(string why)
        {
            if (!borrowing) return;
            borrowing = false;
            SwapOut();
            Plugin.Log.LogInfo("Save sync: back to our own progress (" + why + ").");
            // A newer copy that arrived while building this one can be used now.
            if (pendingCopy != null) { hostCopy = pendingCopy; pendingCopy = null; }
        }

        // Serializes our own progress, packs and unpacks it, and checks that the
        // flags survive the round trip. Our own store is not touched.
        static void SelfTest()
        {
            // Set before the work, so a failing test isn't repeated every frame.
            selfTested = true;
            try
            {
                string serialized = (string)serializeMethod.Invoke(null, new object[] { GameStatsManager.Instance });
                byte[] packed = Compress(serialized);
                // Deserializes into a separate object; our store is only read from.
                GameStatsManager copy = (GameStatsManager)deserializeMethod.Invoke(null, new object[] { Decompress(packed) });

                int flagsMatch = 0, flagsTested = 0;
                foreach (GungeonFlags f in Enum.GetValues(typeof(GungeonFlags)))
                {
                    // The zero value is skipped.
                    if ((int)f == 0) continue;
                    flagsTested++;
                    if (copy.GetFlag(f) == GameStatsManager.Instance.GetFlag(f)) flagsMatch++;
                }

                Plugin.Log.LogInfo("Save sync self-test: progress copies fine (" + serialized.Length / 1024 + " KB, " +
                    packed.Length / 1024 + " KB packed); " + flagsMatch + "/" + flagsTested + " flags match.");
            }
            catch (Exception ex) { Plugin.Log.LogError("Save sync self-test failed: " + ex); }
        }

        // Every frame: ends the borrow once the new floor has settled (or on a
        // timeout), and drops the host's copy when the link goes away.
        public static void Update()
        {
            // Runs once, on the first frame that has both the serializer and a stats instance.
            if (!selfTested && serializeMethod != null && GameStatsManager.HasInstance) SelfTest();

            bool connected = session != null && session.Link != null && !session.Link.IsHost && session.Status == NetSession.State.Connected;
            if (!connected)
            {
                EndBorrow("not connected to a host");
                // The host's progress is dropped only when the link is gone entirely. A host, or a
                // client that isn't yet connected, keeps it.
                if (session == null || session.Link == null)
                {
                    hostCopy = null;
                    pendingCopy = null;
                    receivingChunks = null;
                    receivingId = -1;
                }
                return;
            }
            if (!borrowing) return;

            float now = Time.realtimeSinceStartup;
            if (now - borrowStartedAt > BorrowTimeout) { EndBorrow("timed out"); return; }

            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            bool loaded = gm != null && !gm.IsLoadingLevel && gm.Dungeon != null && gm.Dungeon != dungeonAtStart && gm.PrimaryPlayer != null;
            if (!loaded) { loadDoneAt = -1f; return; }
            // The first loaded frame starts the settle clock. If the floor is loaded at 100.0 s
            // and still loaded at 101.6 s, the borrow ends.
            if (loadDoneAt < 0f) { loadDoneAt = now; return; }
            if (now - loadDoneAt > SettleTime) EndBorrow("floor finished loading");
        }

        // Once per session, a copy of the save folder; the ten most recent
        // copies are kept.
        public static void BackupSavesOnce()
        {
            // The flag is set before the work, so a failed backup isn't retried within the same
            // process.
            if (backedUp) return;
            backedUp = true;
            try
            {
                string saves = SaveManager.SavePath;
                if (string.IsNullOrEmpty(saves) || !Directory.Exists(saves)) return;
                string root = Path.Combine(Paths.ConfigPath, "GungeonOnline-save-backups");
                // Folders are named by timestamp, so ordinal order is the order in time.
                string dest = Path.Combine(root, DateTime.Now.ToString("yyyy-MM-dd_HHmmss"));
                Directory.CreateDirectory(dest);
                int copied = 0;
                foreach (string file in Directory.GetFiles(saves))
                {
                    // Copies only the files at the top level of the save folder, overwriting any
                    // file of the same name.
                    File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
                    copied++;
                }
                Plugin.Log.LogInfo("Save sync: backed up " + copied + " save files to " + dest);

                List<string> old = new List<string>(Directory.GetDirectories(root));
                old.Sort(StringComparer.Ordinal);
                // Deletes the oldest folders until ten remain: with 12 folders, the first two in
                // sorted order are removed.
                for (int i = 0; i < old.Count - 10; i++) Directory.Delete(old[i], true);
            }
            catch (Exception ex) { Plugin.Log.LogError("Save sync: save backup failed: " + ex.Message); }
        }

        /// <summary>
        /// Picks the public static generic method of that name with two type arguments and one
        /// parameter. Returns null if there is none.
        /// </summary>
        static MethodInfo FindHelper(Type helpers, string name)
        {
            if (helpers == null) return null;
            foreach (MethodInfo m in helpers.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name == name && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == 2 && m.GetParameters().Length == 1)
                    return m;
            }
            return null;
        }

        static byte[] Compress(string text)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text);
            MemoryStream output = new MemoryStream();
            // Disposing the GZipStream writes the gzip trailer. MemoryStream.ToArray still works
            // after the stream is closed.
            using (GZipStream gz = new GZipStream(output, CompressionMode.Compress))
                gz.Write(raw, 0, raw.Length);
            return output.ToArray();
        }

        static string Decompress(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            // Reads until Read returns 0, then decodes the text as UTF-8, matching Compress.
            using (GZipStream gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            {
                byte[] buffer = new byte[16384];
                int read;
                while ((read = gz.Read(buffer, 0, buffer.Length)) > 0) output.Write(buffer, 0, read);
            }
            return Encoding.UTF8.GetString(output.ToArray());
        }

        /// <summary>
        /// Names are matched against GameStatsManager's own methods, and names it doesn't declare
        /// are ignored. Every overload with a return value is patched.
        /// </summary>
        static readonly string[] ReadMethods = new string[]
        {
            "GetFlag", "GetCharacterSpecificFlag", "GetPlayerStatValue", "GetCharacterStatValue", "GetPlayerMaximum",
            "GetNumberPastsBeaten", "AnyPastBeaten", "AllCorePastsBeaten", "HasPast", "TestPastBeaten",
            "QueryEncounterable", "QueryEncounterableDifferentiator", "QueryRoomEncountered", "QueryRoomDifferentiator",
            "QueryFlowDifferentiator", "IsForceUnlocked", "GetNumberOfCompanionsUnlocked",
            "CheckGunslingerCostumeUnlocked", "CheckLameyCostumeUnlocked"
        };

        /// <summary>
        /// These also include starting and ending a session, so those changes go to our store while
        /// the host's copy is swapped in.
        /// </summary>
        static readonly string[] WriteMethods = new string[]
        {
            "SetFlag", "SetCharacterSpecificFlag", "SetStat", "RegisterStatChange", "UpdateMaximum",
            "HandleEncounteredObject", "HandleEncounteredObjectRaw", "HandleEncounteredRoom", "HandleEncounteredSynergy",
            "EncounterFlow", "ForceUnlock", "SetPersistentStringLastIndex", "SetEncounterableDifferentiator",
            "SingleIncrementDifferentiator", "MarkEncounterableAnnounced", "SetNextFlag", "ClearStatValueGlobal",
            "BeginNewSession", "EndSession", "AssignMidGameSavedSessionStats", "MoveSessionStatsToSavedSessionStats"
        };

        /// <summary>
        /// Null if the field isn't found, in which case SwapIn never swaps.
        /// </summary>
        static readonly FieldInfo instanceField = AccessTools.Field(typeof(GameStatsManager), "m_instance");

        // The current run's state, which stays ours while the host's copy is in.
        static readonly string[] SessionFields = new string[]
        {
            "m_sessionStats", "m_savedSessionStats", "m_sessionCharacter", "m_sessionSynergies", "isTurboMode",
            "isChump", "rainbowRunToggled", "midGameSaveGuid", "CurrentRobotArmFloor", "CurrentEeveeEquipSeed",
            "CurrentResRatShopSeed", "AccumulatedBeetleMerchantChance", "AccumulatedUsedBeetleMerchantChance",
            "CurrentAccumulatedGunderfuryExperience", "NumberRunsValidCellWithoutSpawn"
        };
    }
}
