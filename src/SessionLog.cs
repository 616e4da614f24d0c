/*
 * Copies every BepInEx log event into a file for this run, under the BepInEx root, and removes the
 * oldest session files. Start is called once: it creates the folder, prunes old files, opens the
 * new file, and registers the instance as a log listener. Write lets other code add lines
 * directly. Write and LogEvent lock the same instance, so lines from both paths don't interleave.
 */
using System;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace GungeonOnline
{
    // Every line logged, kept on disk as well as in the log window: each run
    // gets its own file, and the ten most recent are kept
    // (BepInEx/GungeonOnline-logs).
    public class SessionLog : ILogListener
    {
        /// <summary>
        /// Null before Start succeeds and after Dispose. While it is null, every write is skipped.
        /// </summary>
        StreamWriter writer;
        static SessionLog current;

        const int Keep = 10;

        // For lines written straight to the session file.
        public static void Write(string line)
        {
            SessionLog log = current;
            // Lines are dropped if Start never ran or failed.
            if (log == null || log.writer == null) return;
            lock (log)
            {
                // Write errors are swallowed, so a logging failure never reaches the caller.
                try { log.writer.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + line); }
                catch (Exception) { }
            }
        }

        public static string Folder { get { return Path.Combine(Paths.BepInExRootPath, "GungeonOnline-logs"); } }

        // Each file is named by when the run started plus its process id.
        public static void Start()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                string[] old = Directory.GetFiles(Folder, "session-*.log");
                Array.Sort(old, StringComparer.Ordinal);
                // Leaves Keep - 1 old files, so that the new file brings the total to Keep. With
                // 12 old files, the first three in name order are deleted.
                for (int i = 0; i < old.Length - Keep + 1; i++)
                {
                    try { File.Delete(old[i]); } catch (Exception) { }
                }
                string name = "session-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "-" + Process.GetCurrentProcess().Id + ".log";
                SessionLog log = new SessionLog();
                // ReadWrite sharing lets the file be opened and read while this run still has it
                // open.
                log.writer = new StreamWriter(new FileStream(Path.Combine(Folder, name), FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
                // Each line reaches the file as it is written.
                log.writer.AutoFlush = true;
                current = log;
                // current is set before registering, so Write works as soon as events start
                // arriving.
                Logger.Listeners.Add(log);
                Plugin.Log.LogInfo("Saving this session's log to " + Path.Combine(Folder, name));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Couldn't start the session log: " + ex.Message); }
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (writer == null) return;
            lock (this)
            {
                try { writer.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + eventArgs); }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            // The writer is set to null, so later events and Write calls are skipped.
            if (writer != null) { try { writer.Dispose(); } catch (Exception) { } writer = null; }
        }
    }
}
