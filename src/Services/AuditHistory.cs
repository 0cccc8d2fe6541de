using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitElementHub.ViewModels;

namespace RevitElementHub.Services;

/// <summary>
/// Audit's memory. The last few audits of a model, kept on the model itself, so today's report can say what changed since last week.
/// Stored as one JSON string on the project's ExtensibleStorage, so nothing lives in a folder you did not ask for and it travels with
/// the file.
/// </summary>
public static class AuditHistory
{
    /// <summary>
    /// Load finds the stored history only by this GUID, so changing it leaves every saved history
    /// unread.
    /// </summary>
    static readonly Guid SchemaGuid = new("7d3a0c5e-2b1f-4c9a-9e61-5a8f0b6d1c22");
    const string Field = "Json";
    /// <summary>
    /// At most 12 snapshots are stored; the oldest go first.
    /// </summary>
    const int Keep = 12;

    /// <summary>
    /// A schema with a given GUID can be built only once per session, so an existing one is reused
    /// before a new one is built.
    /// </summary>
    static Schema GetSchema()
    {
        var existing = Schema.Lookup(SchemaGuid);
        if (existing != null) return existing;

        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName("ParapetAuditHistory");
        builder.SetDocumentation("Parapet Audit: the last audits of this model, as JSON, so the next audit can report what changed.");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(Field, typeof(string));
        return builder.Finish();
    }

    public static List<AuditSnapshot> Load(Document doc)
    {
        try
        {
            var schema = Schema.Lookup(SchemaGuid);
            // Load never builds the schema. A missing schema, entity or field, or a read or parse
            // failure, all give an empty list.
            if (schema == null) return new();
            var entity = doc.ProjectInformation?.GetEntity(schema);
            if (entity == null || !entity.IsValid()) return new();
            var json = entity.Get<string>(Field);
            if (string.IsNullOrEmpty(json)) return new();
            // The JSON text "null" deserializes to null, which also becomes an empty list.
            return JsonSerializer.Deserialize<List<AuditSnapshot>>(json) ?? new();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>
    /// Appends the snapshot and keeps the last <see cref="Keep"/>. Runs inside one small transaction, and swallows errors: a model that
    /// cannot store its history (workshared and checked out elsewhere, read only) should still get its audit report.
    /// </summary>
    public static bool Save(Document doc, List<AuditSnapshot> history, AuditSnapshot snapshot)
    {
        try
        {
            if (doc.IsReadOnly || doc.ProjectInformation == null) return false;

            // The caller's list is copied, not changed. Removing from the front drops the oldest:
            // 12 stored plus 1 new gives 13, and one is removed.
            var all = new List<AuditSnapshot>(history) { snapshot };
            while (all.Count > Keep) all.RemoveAt(0);

            var json = JsonSerializer.Serialize(all);
            using var t = new Transaction(doc, "Parapet Audit: remember this audit");
            t.Start();
            var opts = t.GetFailureHandlingOptions();
            // Warnings are deleted so no dialog stops the save. Errors still reach Revit, and a
            // commit that fails returns false.
            opts.SetFailuresPreprocessor(new Silent());
            t.SetFailureHandlingOptions(opts);

            // A new entity replaces the old one, so the whole history is rewritten on each save.
            var entity = new Entity(GetSchema());
            entity.Set(Field, json);
            doc.ProjectInformation.SetEntity(entity);
            return t.Commit() == TransactionStatus.Committed;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>What changed between the previous audit and now: rows matched by Revit id, with a fallback on name.</summary>
    public static AuditDiff Diff(AuditSnapshot? previous, AuditSnapshot current)
    {
        var diff = new AuditDiff { Previous = previous };
        if (previous == null) return diff;

        var byId = previous.Items.ToDictionary(i => i.Id, i => i);
        // Names are matched without regard to case. When several earlier items share a name, only
        // the first can match by name.
        var byName = previous.Items.GroupBy(i => (i.Name ?? "").ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
        // Each earlier item can match only one current item. A second current item that hits the
        // same one counts as Added.
        var used = new HashSet<long>();

        foreach (var now in current.Items)
        {
            AuditSnapshotFile? was = null;
            if (byId.TryGetValue(now.Id, out var byIdHit)) was = byIdHit;
            else if (byName.TryGetValue((now.Name ?? "").ToLowerInvariant(), out var byNameHit)) was = byNameHit;

            if (was == null || used.Contains(was.Id)) { diff.Added.Add(now); continue; }
            used.Add(was.Id);

            var notes = new List<string>();
            // A path counts as changed only when there was an earlier path. An empty path that
            // gains a value is not noted.
            if (!string.Equals(was.Path ?? "", now.Path ?? "", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(was.Path))
            { notes.Add("path changed"); diff.PathChanged++; }
            if ((was.Status ?? "") != (now.Status ?? ""))
            {
                // Only a move to Not found or Unloaded, or back to Loaded from one of them, is
                // noted. Other status changes add no note.
                if (now.Status == "Not found") { notes.Add("now missing"); diff.NowMissing++; }
                else if (now.Status == "Unloaded") { notes.Add("now unloaded"); diff.NowUnloaded++; }
                else if (now.Status == "Loaded" && (was.Status == "Not found" || was.Status == "Unloaded")) { notes.Add("loaded again"); diff.NowLoaded++; }
            }
            if (was.Instances != now.Instances)
            {
                var d = now.Instances - was.Instances;
                // 3 → 5 instances gives "+2 instances", and 5 → 4 gives "-1 instance".
                notes.Add((d > 0 ? "+" : "") + d + " instance" + (Math.Abs(d) == 1 ? "" : "s"));
                diff.InstanceChanged++;
            }
            // Positioning is compared only when both audits recorded one.
            if (!string.IsNullOrEmpty(was.Positioning) && !string.IsNullOrEmpty(now.Positioning) && was.Positioning != now.Positioning)
            { notes.Add("now " + now.Positioning.ToLowerInvariant()); diff.PositionChanged++; }

            // Only items with at least one note go into Changed, keyed by the current id.
            if (notes.Count > 0) diff.Changed[now.Id] = string.Join(" · ", notes);
        }
        // Earlier items that no current item matched are Removed.
        foreach (var old in previous.Items) if (!used.Contains(old.Id)) diff.Removed.Add(old);
        return diff;
    }

    sealed class Silent : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            foreach (var f in a.GetFailureMessages())
                if (f.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(f);
            return FailureProcessingResult.Continue;
        }
    }
}
