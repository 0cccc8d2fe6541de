using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using RevitElementHub.Licensing;
using RevitElementHub.Updates;

namespace RevitElementHub.Ribbon
{
    /// <summary>
    /// Fetches the ribbon layout, caches it together with its icons, and tells subscribers
    /// when a new revision has been stored.
    /// </summary>
    internal static class RibbonSync
    {
        public static event Action<RibbonSpec> Updated;

        public static async Task SyncAsync()
        {
            // RevitVersion is numeric and compared as an int elsewhere. Only the plugin version
            // string needs escaping.
            string q = "?revit=" + RevitCompat.RevitVersion + "&version=" + Uri.EscapeDataString(LicenseManager.PluginVersion);
            Dictionary<string, object> env = await SignedFetch.GetAsync("/ribbon" + q).ConfigureAwait(false);
            // No envelope means the existing cache and icons are left untouched.
            if (env == null) return;

            // The text that gets cached is exactly the text that was parsed and checked here.
            string body = MiniJson.Serialize(env);       // re-serialized so the body parsed is the body cached
            RibbonSpec spec = RibbonSpec.Parse(body);
            // A layout with zero panels, or one Parse refused, is never cached, so Effective keeps
            // serving the previous one.
            if (spec == null || spec.Panels.Count == 0) return;

            // Revision guard: an unchanged revision is not written again.
            string currentRev = null;
            try
            {
                if (File.Exists(RibbonSpec.CachePath))
                    currentRev = RibbonSpec.Parse(File.ReadAllText(RibbonSpec.CachePath))?.Revision;
            }
            catch { /* unreadable current copy: proceed */ }
            if (!string.IsNullOrEmpty(spec.Revision) && spec.Revision == currentRev) return;

            Directory.CreateDirectory(RibbonSpec.IconCacheDir);
            // Icons are refreshed before the layout is written. A failed icon keeps its old file,
            // and the layout is still written.
            foreach (RibbonPanelSpec p in spec.Panels)
                foreach (RibbonItemSpec i in p.Items)
                    await CacheIconsAsync(i).ConfigureAwait(false);

            File.WriteAllText(RibbonSpec.CachePath, body);
            // The handler is copied first so an unsubscribe in between cannot null it. After
            // ConfigureAwait(false) this may run off the caller's thread.
            Action<RibbonSpec> h = Updated;
            if (h != null) { try { h(spec); } catch { /* a failing subscriber must not break the sync */ } }
        }

        private static async Task CacheIconsAsync(RibbonItemSpec i)
        {
            // Separators and id-less items are skipped because the id names the icon file.
            if (i.IsSeparator || string.IsNullOrEmpty(i.Id)) return;
            await CacheOneAsync(i.Id, i.Icon16Url, 16).ConfigureAwait(false);
            await CacheOneAsync(i.Id, i.Icon32Url, 32).ConfigureAwait(false);
            foreach (RibbonItemSpec c in i.Items) await CacheIconsAsync(c).ConfigureAwait(false);
        }

        private static async Task CacheOneAsync(string id, string url, int size)
        {
            // For example, id "align" at size 16 gives "align16.png".
            string target = Path.Combine(RibbonSpec.IconCacheDir, id + size + ".png");
            try
            {
                if (string.IsNullOrEmpty(url))          // no icon: drop the cached one
                {
                    if (File.Exists(target)) File.Delete(target);
                    return;
                }
                // Only https targets are fetched.
                if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
                byte[] png = await SignedFetch.GetBytesAsync(url, MaxIconBytes).ConfigureAwait(false);
                // Anything under 8 bytes, or without the PNG signature, is dropped and the old
                // icon kept.
                if (png.Length < 8 || png[0] != 0x89 || png[1] != 0x50 || png[2] != 0x4E || png[3] != 0x47) return;
                File.WriteAllBytes(target, png);
            }
            catch { /* keep the previous icon */ }
        }

        private const int MaxIconBytes = 65536;

        /// <summary>
        /// Remove the cache so the next build starts from the embedded ribbon.json again.
        /// </summary>
        public static void Reset()
        {
            // The recursive delete also removes every cached icon.
            try { if (Directory.Exists(RibbonSpec.CacheDir)) Directory.Delete(RibbonSpec.CacheDir, true); }
            catch { /* startup must not break */ }
        }
    }
}
