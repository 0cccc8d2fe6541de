using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitElementHub.Commands;

namespace RevitElementHub.Hub
{
    /// <summary>
    /// Hands a selection or a link source to the Hub when it is opened from elsewhere.
    /// Each pending value is taken once.
    /// </summary>
    public static class HubBridge
    {
        private static List<ElementId> _pendingIds;
        private static string _pendingLinkSource;

        public static void OpenHubWith(UIApplication app, IEnumerable<ElementId> ids)
        {
            // A null sequence becomes empty, invalid ids are dropped and duplicates are removed.
            _pendingIds = (ids ?? Enumerable.Empty<ElementId>())
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .Distinct()
                .ToList();
            // Ids are stored before opening so the Hub can take them when it starts.
            AppLauncher.Open("hub", app);
        }

        internal static List<ElementId> TakePendingIds()
        {
            List<ElementId> ids = _pendingIds;
            // Cleared before the check, so a second take always returns null.
            _pendingIds = null;
            // An empty list is reported as null, the same as nothing pending.
            if (ids == null || ids.Count <= 0) return null;
            return ids;
        }

        public static string PendingLinkSource
        {
            get { return _pendingLinkSource; }
            set { _pendingLinkSource = value; }
        }

        /// <summary>The pending link source, only while that file still exists.</summary>
        public static string TakeLinkSource()
        {
            string source = _pendingLinkSource;
            // Cleared even when the file no longer exists, so a stale path is not offered twice.
            _pendingLinkSource = null;
            if (!string.IsNullOrEmpty(source) && File.Exists(source)) return source;
            return null;
        }
    }
}
