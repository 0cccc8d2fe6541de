using System;
using System.IO;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace RevitElementHub.Services;

/// <summary>
/// When the audit runs by itself: on open, on sync, or both. Stored per user as JSON under the application data folder.
/// </summary>
public sealed class AuditScheduleSettings
{
    // Models bigger than this (in MB) are skipped, so a heavy model does not stall every sync. Zero means no limit.
    public int MaxModelMb { get; set; } = 600;

    public bool OnOpen { get; set; }
    public bool OnSync { get; set; }
    /// <summary>
    /// This flag is handed to Runner as its bool argument.
    /// </summary>
    public bool Share { get; set; } = false;
    public string? LastRun { get; set; }
    public string? LastResult { get; set; }

    public bool Enabled => OnOpen || OnSync;
    /// <summary>
    /// For example, OnOpen only, shared, with 600 gives "on open · shared · models under 600 MB".
    /// </summary>
    public string Summary => Enabled ? ((OnOpen && OnSync ? "on open and on sync" : OnOpen ? "on open" : "on sync") + (Share ? " · shared" : "") + (MaxModelMb > 0 ? " · models under " + MaxModelMb + " MB" : "")) : "off";

    static string PathOf => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Parapet", "audit-schedule.json");

    public static AuditScheduleSettings Load()
    {
        // A missing, unreadable or malformed file, or the JSON text "null", gives the defaults.
        try { if (File.Exists(PathOf)) return JsonSerializer.Deserialize<AuditScheduleSettings>(File.ReadAllText(PathOf)) ?? new(); }
        catch { }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf)!);
            File.WriteAllText(PathOf, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}

/// <summary>Wires OnOpen / OnSync to whatever runs the audit over a document.</summary>
public static class AuditScheduler
{
    /// <summary>
    /// An open or sync raised while an audit is still running is ignored, not queued.
    /// </summary>
    static bool _busy;

    /// <summary>
    /// Runs the audit over the document that was opened or synced; the flag is the <see cref="AuditScheduleSettings.Share"/> setting.
    /// Returns one short line for the log.
    /// </summary>
    public static Func<Document, bool, string>? Runner { get; set; }

    public static bool Suspended { get; set; }

    public static void OnOpened(Document doc) => Run(doc, "open", s => s.OnOpen);
    public static void OnSynced(Document doc) => Run(doc, "sync", s => s.OnSync);

    static void Run(Document doc, string trigger, Func<AuditScheduleSettings, bool> wants)
    {
        try
        {
            if (doc == null || doc.IsFamilyDocument || _busy || Suspended) return;
            // Settings are read again on every trigger, so a change takes effect without a
            // restart.
            var settings = AuditScheduleSettings.Load();
            if (!wants(settings) || Runner == null) return;

            // An audit of a very large model would hold Revit, especially on sync. The size is checked on the model itself.
            if (settings.MaxModelMb > 0)
            {
                try
                {
                    var path = doc.PathName;
                    // The long factor avoids int overflow: 600 MB is 629,145,600 bytes. An unsaved
                    // model has no path and is never skipped.
                    if (!string.IsNullOrEmpty(path) && File.Exists(path) && new FileInfo(path).Length > settings.MaxModelMb * 1024L * 1024L)
                    {
                        settings.LastResult = "skipped " + doc.Title + " (" + trigger + "): bigger than " + settings.MaxModelMb + " MB";
                        settings.Save();
                        return;
                    }
                }
                catch { }
            }

            _busy = true;
            try
            {
                var result = Runner(doc, settings.Share);
                // Local time, in a format that sorts as text.
                settings.LastRun = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                settings.LastResult = doc.Title + " (" + trigger + "): " + result;
                settings.Save();
            }
            finally { _busy = false; }
        }
        catch (Exception ex)
        {
            // A failure records only the message; LastRun keeps the last successful run.
            try { var s = AuditScheduleSettings.Load(); s.LastResult = "failed: " + ex.Message; s.Save(); } catch { }
            _busy = false;
        }
    }
}
