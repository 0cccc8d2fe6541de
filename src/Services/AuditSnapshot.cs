using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitElementHub.Services
{
    /// <summary>The state of one file at one moment, as the Monitor saw it.</summary>
    public sealed class AuditSnapshotFile
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public string Path { get; set; }
        public string Status { get; set; }
        public int Instances { get; set; }
        public string Positioning { get; set; }
        public int Health { get; set; }
    }

    /// <summary>
    /// One audit moment, with its totals and the state of every file.
    /// </summary>
    public sealed class AuditSnapshot
    {
        public DateTime Taken { get; set; }
        public string User { get; set; }
        public int Files { get; set; }
        public int Instances { get; set; }
        public int Issues { get; set; }
        public int AverageHealth { get; set; }
        /// <summary>
        /// Starts empty, so it is never null unless a caller sets it to null.
        /// </summary>
        public List<AuditSnapshotFile> Items { get; set; } = new List<AuditSnapshotFile>();
    }

    /// <summary>
    /// What changed between two moments - the whole point of keeping history: you can
    /// see that something that was Loaded last Tuesday is Missing today, which a single
    /// snapshot can never tell you.
    /// </summary>
    public sealed class AuditDiff
    {
        public AuditSnapshot Previous { get; set; }
        public List<AuditSnapshotFile> Added { get; } = new List<AuditSnapshotFile>();
        public List<AuditSnapshotFile> Removed { get; } = new List<AuditSnapshotFile>();
        public Dictionary<long, string> Changed { get; } = new Dictionary<long, string>();
        /// <summary>
        /// These counters do not feed IsEmpty; only the two lists and Changed do.
        /// </summary>
        public int NowMissing, NowUnloaded, NowLoaded, PathChanged;
        public int InstanceChanged, PositionChanged;

        /// <summary>
        /// A diff whose only non-zero values are counters still counts as empty.
        /// </summary>
        public bool IsEmpty => Added.Count == 0 && Removed.Count == 0 && Changed.Count == 0;

        /// <summary>
        /// Parts appear in a fixed order, and an empty string means nothing to report. E.g. Added 2
        /// and PathChanged 1 gives "2 new, 1 path changed".
        /// </summary>
        public string Summary()
        {
            var parts = new List<string>();
            if (Added.Count > 0) parts.Add(Added.Count + " new");
            if (Removed.Count > 0) parts.Add(Removed.Count + " removed");
            if (NowMissing > 0) parts.Add(NowMissing + " now missing");
            if (NowUnloaded > 0) parts.Add(NowUnloaded + " now unloaded");
            if (NowLoaded > 0) parts.Add(NowLoaded + " loaded again");
            // "path" is singular only for exactly one.
            if (PathChanged > 0) parts.Add(PathChanged + " path" + (PathChanged == 1 ? "" : "s") + " changed");
            if (PositionChanged > 0) parts.Add(PositionChanged + " moved");
            if (InstanceChanged > 0) parts.Add(InstanceChanged + " re-placed");
            return string.Join(", ", parts);
        }
    }
}
