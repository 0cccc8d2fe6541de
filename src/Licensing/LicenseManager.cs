using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace RevitElementHub.Licensing
{
    /// <summary>What a licence request to the vendor's server came to.</summary>
    internal sealed class LicenseResult
    {
        public bool Ok;
        /// <summary>Why it failed, in words the licence window shows.</summary>
        public string Error;

        internal static LicenseResult Fail(string error) => new LicenseResult { Ok = false, Error = error };
    }

    /// <summary>
    /// A licence record as the vendor's server signs it: which product, for which computer, until
    /// when. Current hands it back as cached, whether or not it verifies.
    /// </summary>
    internal sealed class LicenseInfo
    {
        public string Product;
        public string Machine;
        public string Email;
        public string Key;
        public bool IsTrial;
        public DateTime PeriodEndsUtc;

        internal static LicenseInfo Parse(string payload)
        {
            var o = MiniJson.ParseObject(payload);
            if (o == null) return null;
            return new LicenseInfo
            {
                Product = MiniJson.Str(o, "product"),
                Machine = MiniJson.Str(o, "machine"),
                Email = MiniJson.Str(o, "email"),
                Key = MiniJson.Str(o, "key"),
                IsTrial = MiniJson.Bool(o, "trial", false),
                PeriodEndsUtc = DateTimeOffset.FromUnixTimeSeconds(MiniJson.Long(o, "periodEnds", 0)).UtcDateTime,
            };
        }

        /// <summary>The status line, e.g. "Trial · 12 days left" or "Subscription ended".</summary>
        public string Describe()
        {
            string kind = IsTrial ? "Trial" : "Subscription";
            var left = PeriodEndsUtc - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return kind + " ended";
            return kind + " · " + (left.TotalDays >= 1 ? (int)left.TotalDays + " days left" : "ends today");
        }
    }

    /// <summary>
    /// Licences for the Parapet apps: the cached, server-signed licence per product, the requests to
    /// the vendor's licence service, and the facts about this copy (version, computer, data folder).
    /// </summary>
    internal static class LicenseManager
    {
        /// <summary>The vendor's API; PARAPET_API_BASE points it elsewhere (tests and the example host use 127.0.0.1).</summary>
        public static string ApiBase
        {
            get
            {
                var v = Environment.GetEnvironmentVariable("PARAPET_API_BASE");
                return (string.IsNullOrEmpty(v) ? "https://vendor.example/api" : v).TrimEnd('/');
            }
        }

        const string WebBase = "https://vendor.example";

        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static string PluginVersion => typeof(LicenseManager).Assembly.GetName().Version.ToString(3);

        static readonly Lazy<string> _machineId = new Lazy<string>(() =>
        {
            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes("parapet|" + Environment.MachineName.ToUpperInvariant()));
            string hex = BitConverter.ToString(hash, 0, 8).Replace("-", "");
            return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
        });

        /// <summary>This computer's id, the same every time: a hash of the computer's name.</summary>
        public static string MachineId => _machineId.Value;

        /// <summary>The product's data folder, created when used.</summary>
        public static string StorageDir
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Parapet");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        static string CachePath(string product)
        {
            var dir = Path.Combine(StorageDir, "licenses");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, product + ".json");
        }

        /// <summary>The cached licence text and its signature, or null when none is cached.</summary>
        static Dictionary<string, object> ReadCache(string product)
        {
            try { return File.Exists(CachePath(product)) ? MiniJson.ParseObject(File.ReadAllText(CachePath(product))) : null; }
            catch { return null; }
        }

        /// <summary>The cached licence record for the product, verified or not; null when there is none.</summary>
        public static LicenseInfo Current(string product)
            => LicenseInfo.Parse(MiniJson.Str(ReadCache(product), "license"));

        /// <summary>True only for a licence the vendor signed, for this product and computer, still running.</summary>
        public static bool IsLicensed(string product, out string reason)
        {
            var cache = ReadCache(product);
            string payload = MiniJson.Str(cache, "license");
            if (string.IsNullOrEmpty(payload)) { reason = "No license for this app on this computer."; return false; }
            if (!Signatures.Verify(payload, MiniJson.Str(cache, "sig")))
            {
                reason = "The license stored on this computer is not signed by Parapet and was ignored.";
                return false;
            }
            var info = LicenseInfo.Parse(payload);
            if (info == null || info.Product != product) { reason = "The stored license is for another app."; return false; }
            if (info.Machine != MachineId) { reason = "The stored license belongs to another computer."; return false; }
            if (info.PeriodEndsUtc <= DateTime.UtcNow)
            {
                reason = (info.IsTrial ? "The trial ended on " : "The subscription ended on ")
                         + info.PeriodEndsUtc.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) + ".";
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// The gate's fast path: a free app registers itself on this computer and passes; a paid one
        /// passes only with a valid licence.
        /// </summary>
        public static bool EnsureLicensed(string product, out string reason)
        {
            var p = ProductCatalog.Get(product);
            if (p != null && p.IsFree)
            {
                if (Current(product) == null)
                {
                    var record = new Dictionary<string, object>
                    {
                        ["product"] = product,
                        ["machine"] = MachineId,
                        ["registered"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    };
                    try { File.WriteAllText(CachePath(product), MiniJson.Serialize(new Dictionary<string, object> { ["license"] = MiniJson.Serialize(record) })); }
                    catch { }
                }
                reason = null;
                return true;
            }
            return IsLicensed(product, out reason);
        }

        public static Task<LicenseResult> StartTrialAsync(string product, string email)
            => RequestLicenseAsync("/trial", product, new Dictionary<string, object> { ["email"] = (email ?? "").Trim() });

        public static Task<LicenseResult> ActivateAsync(string product, string key)
            => RequestLicenseAsync("/activate", product, new Dictionary<string, object> { ["key"] = key });

        /// <summary>Frees this computer's seat; the cached licence goes once the server agrees.</summary>
        public static async Task<LicenseResult> DeactivateAsync(string product)
        {
            var body = new Dictionary<string, object> { ["key"] = Current(product)?.Key };
            var (env, error) = await PostAsync("/deactivate", product, body).ConfigureAwait(false);
            if (env == null) return LicenseResult.Fail(error);
            try { File.Delete(CachePath(product)); } catch { }
            return new LicenseResult { Ok = true };
        }

        /// <summary>Opens a page of the vendor's site (a path such as "/pricing") in the browser.</summary>
        public static void OpenWeb(string path)
        {
            var url = path != null && path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : WebBase + path;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Asks the server for a licence and caches it only if it carries the vendor's signature and
        /// then passes IsLicensed.
        /// </summary>
        static async Task<LicenseResult> RequestLicenseAsync(string path, string product, Dictionary<string, object> body)
        {
            var (env, error) = await PostAsync(path, product, body).ConfigureAwait(false);
            if (env == null) return LicenseResult.Fail(error);
            string payload = MiniJson.Str(env, "license"), sig = MiniJson.Str(env, "sig");
            if (!Signatures.Verify(payload, sig))
                return LicenseResult.Fail("The license from vendor.example is not signed correctly and was ignored.");
            File.WriteAllText(CachePath(product), MiniJson.Serialize(new Dictionary<string, object> { ["license"] = payload, ["sig"] = sig }));
            return IsLicensed(product, out string reason) ? new LicenseResult { Ok = true } : LicenseResult.Fail(reason);
        }

        /// <summary>Posts to the licence service; the answer's envelope when it says ok, else the error to show.</summary>
        static async Task<(Dictionary<string, object> env, string error)> PostAsync(string path, string product, Dictionary<string, object> body)
        {
            body["product"] = product;
            body["machine"] = MachineId;
            body["version"] = PluginVersion;
            try
            {
                using (var content = new StringContent(MiniJson.Serialize(body), Encoding.UTF8, "application/json"))
                using (var resp = await Http.PostAsync(ApiBase + path, content).ConfigureAwait(false))
                {
                    var env = MiniJson.ParseObject(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (env != null && MiniJson.Bool(env, "ok", false) && resp.IsSuccessStatusCode) return (env, null);
                    return (null, MiniJson.Str(env, "error", "vendor.example refused the request (" + (int)resp.StatusCode + ")."));
                }
            }
            catch (TaskCanceledException) { return (null, "vendor.example did not answer in time. Check your internet connection."); }
            catch (HttpRequestException ex) { return (null, "Could not reach vendor.example: " + (ex.InnerException?.Message ?? ex.Message)); }
        }
    }
}
