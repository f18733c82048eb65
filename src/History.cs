/*
 * Keeps benchmark run history and user settings as JSON files in a per-user folder. Load and
 * LoadSettings fall back to empty or partial results when a file is missing or unreadable. Save
 * and SaveSettings create the folder if needed and write the files back. Save keeps only the
 * newest MaxRuns runs, so a caller can pass everything it loaded plus new runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.Benchmark
{
    // The benchmark's local memory. Writes only under %LocalAppData% - one
    // small file of past runs (so the comparison survives restarts) and one
    // of user preferences.
    internal static class History
    {
        private const int MaxRuns = 60;

        public static string Folder
        {
            get
            {
                // The path is recomputed on every access rather than cached.
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, "LanmeLio", "Benchmark");
            }
        }

        private static string HistoryPath { get { return Path.Combine(Folder, "history.json"); } }
        private static string SettingsPath { get { return Path.Combine(Folder, "settings.json"); } }

        // Past runs, oldest first. Missing or corrupt files just mean an empty list.
        public static List<RunRecord> Load()
        {
            var runs = new List<RunRecord>();
            try
            {
                if (File.Exists(HistoryPath))
                {
                    object root = Json.Parse(File.ReadAllText(HistoryPath, Encoding.UTF8));
                    foreach (object item in Json.Arr(root, "runs"))
                    {
                        // Entries that FromJson turns into null are skipped instead of failing the
                        // whole load.
                        RunRecord record = RunRecord.FromJson(item);
                        if (record != null) runs.Add(record);
                    }
                }
            }
            catch (IOException ex) { KitProgram.LogError(ex); }
            catch (UnauthorizedAccessException ex) { KitProgram.LogError(ex); }
            catch (FormatException ex) { KitProgram.LogError(ex); }
            // If reading throws partway through, the runs collected before the error are still
            // returned, sorted oldest first.
            return runs.OrderBy(r => r.When).ToList();
        }

        public static void Save(IList<RunRecord> runs)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var root = new JsonObject();
                root.Add("app", AppInfo.ProductName + " " + AppInfo.Version);
                root.Add("note", Scoring.ReferenceText);
                // Sorting before Skip drops the oldest runs. With 75 runs, Skip(15) keeps the
                // newest 60. With 10 runs, Math.Max yields 0 and all are kept.
                root.Add("runs", runs.OrderBy(r => r.When).Skip(Math.Max(0, runs.Count - MaxRuns)).Select(r => (object)r.ToJson()).ToList());
                // Replace only on success - never truncate the history mid-write.
                string tmp = HistoryPath + ".new";
                // An exception while writing the .new file leaves the existing history file
                // untouched.
                File.WriteAllText(tmp, Json.Serialize(root, true), new UTF8Encoding(false));
                if (File.Exists(HistoryPath)) File.Replace(tmp, HistoryPath, null);
                else File.Move(tmp, HistoryPath);
            }
            catch (IOException ex) { KitProgram.LogError(ex); }
            catch (UnauthorizedAccessException ex) { KitProgram.LogError(ex); }
        }

        public static Dictionary<string, string> LoadSettings()
        {
            var settings = new Dictionary<string, string>();
            try
            {
                if (File.Exists(SettingsPath))
                {
                    // Only a top-level JSON object is used, and values that are not strings are
                    // dropped.
                    var map = Json.Parse(File.ReadAllText(SettingsPath, Encoding.UTF8)) as IDictionary<string, object>;
                    if (map != null)
                        foreach (var kv in map)
                        {
                            string value = kv.Value as string;
                            if (value != null) settings[kv.Key] = value;
                        }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (FormatException) { }
            // Errors here are swallowed without logging, and whatever was read so far is returned.
            return settings;
        }

        public static void SaveSettings(Dictionary<string, string> settings)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var root = new JsonObject();
                // The whole file is rewritten from the given dictionary on each call.
                foreach (var kv in settings) root.Add(kv.Key, kv.Value);
                File.WriteAllText(SettingsPath, Json.Serialize(root, true), new UTF8Encoding(false));
            }
            catch (IOException ex) { KitProgram.LogError(ex); }
            catch (UnauthorizedAccessException ex) { KitProgram.LogError(ex); }
        }
    }
}
