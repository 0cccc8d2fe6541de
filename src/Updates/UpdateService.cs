using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RevitElementHub.Licensing;
using static RevitCompat;

namespace RevitElementHub.Updates
{
    /// <summary>
    /// Everything the version button in the corner does, and nothing else.
    ///
    /// Checks for a newer release, downloads it and verifies it against the signed manifest,
    /// then stages it under <c>updates\&lt;revit&gt;\&lt;version&gt;\</c>, where the pre-Revit loader
    /// picks it up at the next Revit start, and tells the user to restart.
    /// </summary>
    internal static class UpdateService
    {
        /// <summary>
        /// This is the timer period. CheckAsync's 30-minute throttle and the _busy flag still apply
        /// on every tick.
        /// </summary>
        static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
        static readonly object _lock = new();
        static Timer _timer;
        /// <summary>
        /// A 0/1 flag swapped with Interlocked, so only one check or download runs at a time,
        /// whether started by the timer or by the user.
        /// </summary>
        static int _busy;

        public static UpdateSettings Settings { get; } = UpdateSettings.Load();
        public static UpdateState State { get; private set; } = UpdateState.Idle;
        public static Version AvailableVersion { get; private set; }

        /// <summary>Release-notes link used when the manifest carries none.</summary>
        public const string ReleaseNotesUrl = "https://vendor.example/download#notes";
        public static string AvailableNotes { get; private set; }
        public static string LastError { get; private set; }
        public static DateTime LastCheckedUtc => Settings.LastCheckUtc;

        public static event Action Changed;
        /// <summary>A new version has been verified and staged.</summary>
        public static event Action<Version> Staged;
        /// <summary>Download progress 0-100 while <see cref="UpdateState.Downloading"/>.</summary>
        public static int DownloadPercent { get; private set; }

        /// <summary>The version of the Parapet Core dll this process loaded from.</summary>
        public static Version RunningVersion
        {
            get
            {
                // An unparsable plugin version falls back to 0.0.0, so any staged or remote
                // release compares as newer.
                try { return Version.Parse(LicenseManager.PluginVersion); } catch { return new Version(0, 0, 0); }
            }
        }
        /// <summary>Where <c>ParapetHub.dll</c> was loaded from.</summary>
        public static string LoadedFrom =>
            Environment.GetEnvironmentVariable("PARAPET_LOADED_FROM")
            ?? Path.GetDirectoryName(typeof(UpdateService).Assembly.Location);
        /// <summary>The installation folder, as reported by the loader.</summary>
        public static string InstallDir =>
            Environment.GetEnvironmentVariable("PARAPET_INSTALL_DIR")
            ?? Path.GetDirectoryName(typeof(UpdateService).Assembly.Location);

        /// <summary>True when the pre-Revit loader started this copy.</summary>
        public static bool HasLoader =>
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PARAPET_LOADER_VERSION"));

        /// <summary>Where downloaded, verified releases wait for the next Revit start - inside the
        /// product's own data folder, keyed by Revit version.</summary>
        public static string StagedRoot
        {
            get
            {
                // An environment override wins. Otherwise the folder is keyed by the Revit
                // version, formatted with the invariant culture so the name is the same on every
                // machine.
                var root = Environment.GetEnvironmentVariable("PARAPET_STAGED_ROOT");
                return !string.IsNullOrEmpty(root)
                    ? root
                    : Path.Combine(LicenseManager.StorageDir, "updates",
                                   RevitVersion.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>The newest release waiting to be applied on the next Revit start, if any.</summary>
        public static Version StagedVersion
        {
            get
            {
                Version best = null;
                // Any IO failure while scanning yields null, so the getter never throws.
                try
                {
                    if (!Directory.Exists(StagedRoot)) return null;
                    foreach (var dir in Directory.GetDirectories(StagedRoot))
                    {
                        // A folder counts only with a ready marker and no failed marker.
                        // StageAsync writes ready before the final move, so a half-extracted
                        // release never qualifies.
                        if (!File.Exists(Path.Combine(dir, "ready"))) continue;
                        if (File.Exists(Path.Combine(dir, "failed"))) continue;
                        // The folder name must parse as a version newer than the running copy, and
                        // the highest wins. E.g. 1.2.0 and 1.3.0 both ready over a running 1.1.0
                        // gives 1.3.0.
                        if (Version.TryParse(Path.GetFileName(dir), out var v) && v > RunningVersion
                            && (best == null || v > best)) best = v;
                    }
                }
                catch { }
                return best;
            }
        }

        /// <summary>The one-line update status.</summary>
        public static string StatusTitle
        {
            get
            {
                var staged = HasLoader ? StagedVersion : null;
                if (staged != null)
                    return "Update " + staged.ToString(3) + " ready - restart Revit to apply";
                // A copy without the loader behind it can never update in place - say so.
                if (!HasLoader && AvailableVersion != null && AvailableVersion > RunningVersion)
                    return "Update " + AvailableVersion.ToString(3) + " available - reinstall from vendor.example/download";
                switch (State)
                {
                    case UpdateState.Checking: return "Checking for updates…";
                    case UpdateState.Downloading:
                        // The percentage moves in steps of 5; see StageAsync.
                        return "Downloading " + (AvailableVersion?.ToString(3) ?? "update") + "… " + DownloadPercent + " %";
                    case UpdateState.Error: return "Could not check for updates";
                    case UpdateState.Disabled: return "Automatic updates are off";
                    case UpdateState.UpToDate: return "Parapet " + RunningVersion.ToString(3) + " - up to date";
                    default:
                        return AvailableVersion != null && AvailableVersion > RunningVersion
                            ? "Update " + AvailableVersion.ToString(3) + " available"
                            : "Parapet " + RunningVersion.ToString(3);
                }
            }
        }

        /// <summary>The second line: what it said last and when, or a one-line install note.</summary>
        public static string StatusDetail
        {
            get
            {
                var parts = new List<string>();
                if (State == UpdateState.Error && !string.IsNullOrEmpty(LastError))
                    parts.Add(LastError);

                // Product rule: "a copy that can't update itself should say so out loud."
                if (!HasLoader)
                    parts.Add("This copy was installed without the Parapet loader - updates need a one-time reinstall from vendor.example/download.");

                // MinValue is what Load leaves when there is no settings file or no positive
                // lastCheck.
                parts.Add(LastCheckedUtc == DateTime.MinValue
                    ? "Never checked."
                    : "Last checked " + Friendly(LastCheckedUtc) + ".");

                return string.Join("  ", parts);
            }
        }

        /// <summary>Start the background loop. Cheap to call more than once.</summary>
        public static void StartBackground()
        {
            lock (_lock)
            {
                if (_timer != null) return;
                // The first check runs 20 seconds after start, then every six hours. Waiting caps
                // at ten minutes without cancelling the check. Everything is swallowed, because an
                // exception escaping a Timer callback ends the process.
                _timer = new Timer(_ => { try { CheckAsync(manual: false).Wait(TimeSpan.FromMinutes(10)); } catch { } },
                    null, TimeSpan.FromSeconds(20), CheckInterval);
            }
        }

        public static void SetAutoUpdate(bool on)
        {
            Settings.AutoUpdate = on;
            Settings.Save();
            // A download already under way keeps its Downloading state rather than showing
            // Disabled.
            if (!on && State != UpdateState.Downloading) State = UpdateState.Disabled;
            if (on && State == UpdateState.Disabled) State = UpdateState.Idle;
            Notify();
            // manual: true skips both the AutoUpdate gate and the 30-minute throttle.
            if (on) Task.Run(() => CheckAsync(manual: true));   // turning it back on checks now
        }

        /// <summary>Talk to the update service, and download if there is something newer.</summary>
        /// <remarks>Everything runs on a background thread so a slow network can never stall Revit.
        /// Nothing here applies to the running copy - Revit has every Core dll locked, by design.
        /// The pre-Revit loader picks up whatever passes verification here at the next start.</remarks>
        public static async Task CheckAsync(bool manual)
        {
            if (!manual && !Settings.AutoUpdate) { State = UpdateState.Disabled; Notify(); return; }
            // Don't hammer the server: a Revit that is opened all day asks only a few times.
            if (!manual && DateTime.UtcNow - Settings.LastCheckUtc < TimeSpan.FromMinutes(30)) return;
            // A check already in progress makes this call return silently. The finally block
            // clears the flag again.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                State = UpdateState.Checking;
                LastError = null;
                Notify();

                var query = "?revit=" + RevitVersion
                          + "&version=" + Uri.EscapeDataString(LicenseManager.PluginVersion)
                          + "&loader=" + Uri.EscapeDataString(Environment.GetEnvironmentVariable("PARAPET_LOADER_VERSION") ?? "0");
                var manifest = await SignedFetch.GetAsync("/updates" + query).ConfigureAwait(false);

                // Stamped once the signed fetch succeeds but before the manifest is checked, so an
                // unusable manifest still counts as a check.
                Settings.LastCheckUtc = DateTime.UtcNow;
                Settings.Save();

                if (manifest == null || !Version.TryParse(MiniJson.Str(manifest, "version", ""), out var remote))
                    throw new InvalidOperationException("The update service returned no usable manifest.");

                AvailableVersion = remote;
                AvailableNotes = MiniJson.Str(manifest, "notes", ReleaseNotesUrl);
                var staged = HasLoader ? StagedVersion : null;

                            // Nothing is downloaded unless remote beats both the running copy and
                            // any staged one. E.g. running 2.0.0, staged 2.1.0, remote 2.1.0 gives
                            // UpToDate.
                            if (remote <= RunningVersion || (staged != null && remote <= staged))
                {
                    State = UpdateState.UpToDate;
                    Notify();
                }
                else if (!HasLoader)
                {
                    // Without the loader nothing is downloaded. AvailableVersion stays set, so
                    // StatusTitle shows the reinstall message.
                    State = UpdateState.Idle;               // AvailableVersion set - banner is actionable
                    Notify();
                }
                else
                    await StageAsync(manifest, remote).ConfigureAwait(false);

                // Ribbon sync follows every successful check. Its failures are swallowed so they
                // never show as an update error.
                try { await RevitElementHub.Ribbon.RibbonSync.SyncAsync().ConfigureAwait(false); }
                catch { }
            }
            catch (Exception ex)
            {
                // Any failure from the fetch or staging lands here as a readable message in the
                // Error state.
                LastError = Friendly(ex);
                State = UpdateState.Error;
                Notify();
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        /// <summary>Download, verify and lay out one release under its staging folder - never
        /// onto a folder a running Revit could have loaded.</summary>
        private static async Task StageAsync(Dictionary<string, object> manifest, Version remote)
        {
            // One package per Revit version.
            var packages = MiniJson.Obj(manifest, "packages");
            // The packages object is keyed by the Revit version written with the invariant
            // culture.
            var pkg = MiniJson.Obj(packages, RevitVersion.ToString(CultureInfo.InvariantCulture));
            if (pkg == null)
                throw new InvalidOperationException("Version " + remote.ToString(3) + " has no package for Revit " + RevitVersion + ".");

            var url    = MiniJson.Str(pkg, "url");
            // Lowercased to match the hex digest. Only the length of 64 is checked here; the
            // content is compared after download.
            var sha    = (MiniJson.Str(pkg, "sha256") ?? "").ToLowerInvariant();
            // Used only when the response has no Content-Length. A total of 0 leaves the progress
            // at 0 %.
            var size   = MiniJson.Long(pkg, "size", 0);
            if (string.IsNullOrEmpty(url) || sha.Length != 64) throw new InvalidOperationException("The update package entry is incomplete.");

            State = UpdateState.Downloading; DownloadPercent = 0; Notify();

            var root = StagedRoot;
            Directory.CreateDirectory(root);
            // The three-part version name is what StagedVersion parses back.
            var final = Path.Combine(root, remote.ToString(3));
            var temp  = final + ".tmp";
            var zip   = Path.Combine(root, remote.ToString(3) + ".zip");

            try
            {
                // Clears leftovers from an earlier attempt. A final folder for the same version is
                // rebuilt from scratch.
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
                if (Directory.Exists(final)) Directory.Delete(final, true);

                using (var resp = await SignedFetch.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    var total = resp.Content.Headers.ContentLength ?? size;
                    using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var dst = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        var buf = new byte[65536];
                        long done = 0; int lastPct = -1, n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                        {
                            dst.Write(buf, 0, n);
                            done += n;
                            // E.g. 30 MB of 60 MB gives 50. Only multiples of 5 are published, and
                            // one that a large read skips past is simply not shown.
                            var pct = total > 0 ? (int)(done * 100 / total) : 0;
                            if (pct != lastPct && pct % 5 == 0) { lastPct = pct; DownloadPercent = pct; Notify(); }
                        }
                    }
                }

                // The archive must hash to what the signed manifest promises before it gets near Revit.
                string got;
                // The hash is compared before extraction. On a mismatch the throw lets finally
                // delete the zip.
                using (var f = File.OpenRead(zip)) got = Signatures.Sha256Hex(f);
                if (!string.Equals(got, sha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The downloaded package failed its integrity check and was discarded.");

                ExtractSafely(zip, temp);
                // Checked after the top-folder prefix is stripped, so the core dll must end up at
                // the root of the release.
                if (!File.Exists(Path.Combine(temp, "ParapetHub.dll")))
                    throw new InvalidOperationException("The package does not contain ParapetHub.dll.");

                // ready is written last and the whole folder then moves into place in one rename
                // within the same parent, so no partial release is ever visible under its final
                // name.
                File.WriteAllText(Path.Combine(temp, "ready"),
                    DateTime.UtcNow.ToString("u") + "\n" + url + "\n" + sha);
                Directory.Move(temp, final);

                Settings.LastSeenVersion = remote.ToString(3);
                Settings.Save();
                State = UpdateState.Staged;
                DownloadPercent = 100;
                Notify();
                // Let the host announce the staged release.
                var staged = Staged;
                // The handler is copied to a local first, and its exceptions are swallowed so a
                // failing subscriber cannot turn a staged release into an error.
                if (staged != null) { try { staged(remote); } catch { } }
            }
            finally
            {
                // Runs on success and failure alike. The zip is always removed, and temp only
                // still exists if something failed before the move.
                try { if (File.Exists(zip)) File.Delete(zip); } catch { }
                try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
            }
        }

        /// <summary>Unzip without a single entry able to escape the target folder - archives cross
        /// a trust boundary even when signed, so the path maths is done properly.</summary>
        private static void ExtractSafely(string zip, string dir)
        {
            Directory.CreateDirectory(dir);
            // The trailing separator stops a sibling such as "dir2" from passing the prefix test
            // for "dir".
            var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var archive = ZipFile.OpenRead(zip))
            {
                // If the package wraps its files in a top folder, the prefix in front of the
                // core assembly is stripped before the path maths.
                string topDir = null;
                // The first entry ending in the core dll name sets the prefix. E.g.
                // "pkg/ParapetHub.dll" gives "pkg/", and entries outside that prefix are skipped.
                var coreEntry = archive.Entries.FirstOrDefault(e =>
                    e.FullName.EndsWith("ParapetHub.dll", StringComparison.OrdinalIgnoreCase));
                if (coreEntry != null)
                    topDir = coreEntry.FullName.Substring(0, coreEntry.FullName.Length - "ParapetHub.dll".Length);

                foreach (var entry in archive.Entries)
                {
                    var rel = entry.FullName.Replace('\\', '/');
                    if (!string.IsNullOrEmpty(topDir))
                    {
                        if (!rel.StartsWith(topDir, StringComparison.OrdinalIgnoreCase)) continue;
                        rel = rel.Substring(topDir.Length);
                    }
                    // Directory entries end in '/' and are skipped; folders are created from file
                    // paths instead.
                    if (string.IsNullOrEmpty(rel) || rel.EndsWith("/")) continue;
                    var dest = Path.GetFullPath(Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar)));
                    // GetFullPath resolves ".." and rooted names before the test. One bad entry
                    // rejects the whole package, and StageAsync's finally removes what was already
                    // written.
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Unsafe path in package: " + entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    entry.ExtractToFile(dest, overwrite: true);
                }
            }
        }

        /// <summary>
        /// Called from background threads and from catch blocks, so a subscriber's exception must
        /// not escape.
        /// </summary>
        static void Notify() { var c = Changed; if (c != null) { try { c(); } catch { } } }

        static string Friendly(Exception ex)
        {
            // HttpClient reports its own timeouts as TaskCanceledException, so they are
            // translated here into a message about the network.
            if (ex is AggregateException ag && ag.InnerException != null) ex = ag.InnerException;
            if (ex is TaskCanceledException)
                return "vendor.example did not answer in time. Check your internet connection.";
            if (ex is HttpRequestException hre)
                return "Could not reach vendor.example: " + (hre.InnerException?.Message ?? hre.Message);
            return ex.Message;
        }

        static string Friendly(DateTime utc)
        {
            var span = DateTime.UtcNow - utc;
            if (span.TotalMinutes < 1) return "just now";
            if (span.TotalMinutes < 60) return ((int)span.TotalMinutes) + " min ago";
            if (span.TotalHours < 24) return ((int)span.TotalHours) + " h ago";
            // Anything older than a day shows as a short local date.
            return utc.ToLocalTime().ToString("d");
        }
    }

    /// <summary>Talks to the update service, verifies the signed manifest, and hands back parsed JSON.</summary>
    internal static class SignedFetch
    {
        /// <summary>
        /// Created once on first use and shared. The user agent carries the plugin and Revit
        /// versions.
        /// </summary>
        static readonly Lazy<HttpClient> _http = new Lazy<HttpClient>(() =>
        {
            var h = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            h.DefaultRequestHeaders.UserAgent.ParseAdd("Parapet/" + LicenseManager.PluginVersion + " (Revit " + RevitVersion + ")");
            return h;
        });
        /// <summary>The shared HTTP client for all update traffic.</summary>
        public static HttpClient Http => _http.Value;

        /// <summary>Fetch, verify against the embedded public key, parse. Throws if the answer
        /// did not come from the update service - a check-update response is never trusted into the
        /// install pipeline on faith.</summary>
        public static async Task<Dictionary<string, object>> GetAsync(string apiPath)
        {
            // A 25-second cap for this call only; downloads fall under the client's 5-minute
            // timeout.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25)))
            {
                var body = await Http.GetStringAsync(LicenseManager.ApiBase + apiPath, cts.Token).ConfigureAwait(false);
                var env  = MiniJson.ParseObject(body);
                // A missing envelope or ok=false throws with the server's error text, or a default
                // message if there is none.
                if (env == null || !MiniJson.Bool(env, "ok", false))
                    throw new InvalidOperationException(MiniJson.Str(env, "error", "Unexpected reply from vendor.example."));

                var manifest = MiniJson.Str(env, "manifest", null);
                var sig      = MiniJson.Str(env, "sig", null);
                // Returns null rather than throwing, so CheckAsync reports it as an unusable
                // manifest.
                if (string.IsNullOrEmpty(manifest)) return null;          // e.g. an update-seen ack
                // The raw manifest text is verified before it is parsed, so only signed text
                // reaches the parser.
                if (!Signatures.Verify(manifest, sig)) throw new InvalidOperationException("The reply from vendor.example is not signed correctly and was ignored.");
                return MiniJson.ParseObject(manifest);
            }
        }

        /// <summary>Fetch an absolute URL (the download endpoint) as bytes, size-limited.</summary>
        public static async Task<byte[]> GetBytesAsync(string url, int maxBytes)
        {
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                // A declared length over the limit is refused before reading. The body is checked
                // again because the header may be absent or wrong.
                if ((resp.Content.Headers.ContentLength ?? 0) > maxBytes)
                    throw new InvalidOperationException("File too large: " + url);
                var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (bytes.Length > maxBytes)
                    throw new InvalidOperationException("File too large: " + url);
                return bytes;
            }
        }
    }
}
