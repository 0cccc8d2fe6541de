/*
 * Keeps the update preferences and last-check time in a JSON file under the licence storage
 * folder. Load falls back to defaults whenever the file is absent or unreadable, and each Save
 * writes every field back, swallowing any error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RevitElementHub.Licensing;

namespace RevitElementHub.Updates
{
    /// <summary>
    /// Per-machine update preferences and memory, kept next to the licence cache.
    /// </summary>
    internal sealed class UpdateSettings
    {
        public bool AutoUpdate = true;
        public DateTime LastCheckUtc = DateTime.MinValue;
        public string LastSeenVersion;

        static string PathOf => Path.Combine(LicenseManager.StorageDir, "settings.json");

        public static UpdateSettings Load()
        {
            var s = new UpdateSettings();
            try
            {
                if (!File.Exists(PathOf)) return s;
                var o = MiniJson.ParseObject(File.ReadAllText(PathOf));
                s.AutoUpdate       = MiniJson.Bool(o, "autoUpdate", true);
                var last = MiniJson.Long(o, "lastCheck", 0);
                // Stored as whole seconds since the Unix epoch; a value of zero or below leaves
                // LastCheckUtc at MinValue, which callers read as never checked.
                if (last > 0) s.LastCheckUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(last);
                s.LastSeenVersion  = MiniJson.Str(o, "lastSeenVersion");
            }
            catch { }
            return s;
        }

        public void Save()
        {
            try
            {
                // An unset LastCheckUtc of MinValue serialises as a large negative number, which
                // Load maps back to MinValue; fractional seconds are dropped.
                var o = new Dictionary<string, object>
                {
                    ["autoUpdate"]      = AutoUpdate,
                    ["lastCheck"]       = (long)(LastCheckUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds,
                    ["lastSeenVersion"] = LastSeenVersion,
                };
                File.WriteAllText(PathOf, MiniJson.Serialize(o));
            }
            catch { }
        }
    }
}
