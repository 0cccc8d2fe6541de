using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RevitElementHub.Licensing;

namespace RevitElementHub.Ribbon
{
    /// <summary>
    /// The Parapet tab's shape, as data: which panels exist, what's on them, icons, tooltips.
    /// A downloaded copy is cached on disk; the JSON embedded in the assembly is the fallback.
    /// </summary>
    internal sealed class RibbonSpec
    {
        /// <summary>
        /// Parse returns null for any schema above 1, so only shape 1 is ever read.
        /// </summary>
        public int Schema = 1;
        public string Tab = "Parapet";
        /// <summary>
        /// RibbonSync skips rewriting the cache when this matches the cached copy. An empty
        /// revision never matches, so such a layout is rewritten on every sync.
        /// </summary>
        public string Revision;                               // decides caching
        public List<RibbonPanelSpec> Panels = new List<RibbonPanelSpec>();

        public static string CacheDir
        {
            get { return Path.Combine(LicenseManager.StorageDir, "ribbon"); }
        }
        public static string CachePath
        {
            get { return Path.Combine(CacheDir, "ribbon.json"); }
        }
        public static string IconCacheDir
        {
            get { return Path.Combine(CacheDir, "icons"); }
        }

        /// <summary>
        /// The cached download when it holds any panel, otherwise the embedded default.
        /// </summary>
        public static RibbonSpec Effective()
        {
            try
            {
                if (File.Exists(CachePath))
                {
                    RibbonSpec cached = Parse(File.ReadAllText(CachePath));
                    // A cache that parses but has no panels counts as absent, so an empty layout
                    // never blanks the tab.
                    if (cached != null && cached.Panels.Count > 0) return cached;
                }
            }
            catch { /* corrupt -> embedded default */ }
            // This is outside the try, so a missing embedded resource throws to the caller. A
            // default that Parse refuses comes back as null.
            return LoadDefault();
        }

        /// <summary>The embedded ribbon.json.</summary>
        public static RibbonSpec LoadDefault()
        {
            var asm = typeof(RibbonSpec).Assembly;
            // Matched by suffix, so the resource's namespace prefix does not matter. If several
            // match, the first wins.
            string res = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(".ribbon.json", StringComparison.OrdinalIgnoreCase));
            if (res == null) throw new InvalidOperationException("ribbon.json is not embedded in the assembly.");
            using (var stream = asm.GetManifestResourceStream(res))
            using (var reader = new StreamReader(stream))
                return Parse(reader.ReadToEnd());
        }

        public static RibbonSpec Parse(string json)
        {
            Dictionary<string, object> root = MiniJson.ParseObject(json);
            if (root == null) return null;

            var spec = new RibbonSpec
            {
                Schema     = (int)MiniJson.Long(root, "schema", 1),
                Tab        = MiniJson.Str(root, "tab", "Parapet"),
                Revision   = MiniJson.Str(root, "revision", ""),
            };
            if (spec.Schema > 1) return null;   // written for a newer shape than we read; don't half-parse it

            object raw;
            // A missing or non-array "panels" gives a spec with zero panels rather than null.
            List<object> panels = root.TryGetValue("panels", out raw) ? raw as List<object> : null;
            if (panels == null) panels = new List<object>();
            foreach (object po in panels)
            {
                var p = po as Dictionary<string, object>;
                if (p == null) continue;
                var panel = new RibbonPanelSpec
                {
                    Id     = MiniJson.Str(p, "id", null),
                    Title  = MiniJson.Str(p, "title", "Parapet"),
                    Hidden = MiniJson.Bool(p, "hidden", false),
                };
                if (string.IsNullOrEmpty(panel.Id)) continue;   // a panel without an id is skipped
                panel.Items = ParseItems(p);
                spec.Panels.Add(panel);
            }
            return spec;
        }

        /// <summary>
        /// Top-level items and pulldown children share one shape. Separators are kept as they are;
        /// any other item without a non-empty id is skipped.
        /// </summary>
        private static List<RibbonItemSpec> ParseItems(Dictionary<string, object> owner)
        {
            var list = new List<RibbonItemSpec>();
            object raw;
            List<object> items = owner.TryGetValue("items", out raw) ? raw as List<object> : null;
            if (items == null) items = new List<object>();
            foreach (object io in items)
            {
                var it = io as Dictionary<string, object>;
                if (it == null) continue;
                var item = new RibbonItemSpec
                {
                    Type        = MiniJson.Str(it, "type", "push"),
                    Id          = MiniJson.Str(it, "id", null),
                    Text        = MiniJson.Str(it, "text", ""),
                    Command     = MiniJson.Str(it, "command", null),
                    Url         = MiniJson.Str(it, "url", null),
                    Icon        = MiniJson.Str(it, "icon", null),
                    Icon16Url   = MiniJson.Str(it, "icon16", null),
                    Icon32Url   = MiniJson.Str(it, "icon32", null),
                    Tooltip     = MiniJson.Str(it, "tooltip", null),
                    Description = MiniJson.Str(it, "description", null),
                    Availability= MiniJson.Str(it, "availability", "document"),
                    Hidden      = MiniJson.Bool(it, "hidden", false),
                    Disabled    = MiniJson.Bool(it, "disabled", false),
                    MinRevit    = (int)MiniJson.Long(it, "minRevit", 0),
                    MaxRevit    = (int)MiniJson.Long(it, "maxRevit", 0),
                };
                // An unparsable version bound is ignored rather than failing the whole parse.
                Version v;
                // A missing key reads as an empty string, which fails TryParse and leaves the
                // bound null, meaning unbounded.
                if (Version.TryParse(MiniJson.Str(it, "minVersion", ""), out v)) item.MinVersion = v;
                if (Version.TryParse(MiniJson.Str(it, "maxVersion", ""), out v)) item.MaxVersion = v;

                if (item.IsSeparator) { list.Add(item); continue; }              // no id, no children: keep
                if (string.IsNullOrEmpty(item.Id)) continue;                    // a button with no id is unreachable
                // Children go through the same rules, so a nested item without an id is dropped as
                // well.
                item.Items = ParseItems(it);                                     // children (pulldown members)
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Does any leaf under `item` survive the gates? `availability` and `disabled` are
        /// placement-time concerns, not checked here.
        /// </summary>
        public static bool Applies(RibbonItemSpec item)
        {
            if (item.IsSeparator) return true;

            Version installed;
            // An unparsable plugin version counts as 0.0.0, so any MinVersion hides the item.
            try { installed = Version.Parse(LicenseManager.PluginVersion); }
            catch { installed = new Version(0, 0, 0); }
            // Version treats missing parts as lower. For example, installed "1.2" is below a
            // MinVersion of "1.2.0", which hides the item.
            if (item.MinVersion != null && installed < item.MinVersion) return false;
            if (item.MaxVersion != null && installed > item.MaxVersion) return false;
            if (item.MinRevit > 0 && RevitCompat.RevitVersion < item.MinRevit) return false;
            if (item.MaxRevit > 0 && RevitCompat.RevitVersion > item.MaxRevit) return false;

            // The pulldown's own version and Revit gates have already been applied above.
            if (item.IsPulldown)
                return item.Items.Any(Applies);     // nothing under it applies -> hide the parent

            // A command string has to name a class actually present in this assembly.
            // No Url and no Command is an unreachable tile.
            if (!string.IsNullOrEmpty(item.Url)) return true;
            if (string.IsNullOrEmpty(item.Command)) return false;
            // The command must be a full type name including its namespace. An unknown name gives
            // null here instead of throwing.
            return typeof(RibbonSpec).Assembly.GetType(item.Command, throwOnError: false) != null;
        }
    }
}
