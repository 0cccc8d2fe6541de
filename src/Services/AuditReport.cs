/*
 * Turns the audited file list into a report. BuildHtml writes one self-contained HTML page into a
 * single StringBuilder in a fixed order: head and inline stylesheet, then the title header and six
 * stat tiles, model-wide findings, the main table, per-file check lists, the coordinates and
 * nesting section, and finally the footer. Every model-supplied string passes through H before it
 * reaches markup, and Stat uses it too. BuildTable writes a header row and then one row per file,
 * and every cell goes through Cell, so the same method serves both comma- and tab-separated
 * output. Nothing is kept between calls, and each call returns a fresh string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using RevitElementHub.ViewModels;

namespace RevitElementHub.Services;

/// <summary>
/// The audit leaves the app: one html page you can email or print (single file, css inline, the same calm Parapet look, no scripts),
/// and a flat table in html / csv / tsv for anyone who would rather work in Excel. Everything is already classified and explained on
/// each <see cref="CadFile"/> and its <see cref="FileCheck"/> list, so this class only formats.
/// </summary>
public static class AuditReport
{
    /// <summary>
    /// A null becomes an empty string, so nullable properties can be passed straight in. HtmlEncode
    /// escapes angle brackets, ampersands and quotes, so a name like A&amp;B &lt;old&gt;.dwg shows
    /// as text instead of breaking the markup.
    /// </summary>
    static string H(string s) => WebUtility.HtmlEncode(s ?? "");

    // ----- html ---------------------------------------------------------------------------------------------------------------------

    public static string BuildHtml(string modelTitle, string modelPath, IList<CadFile> files, IList<AuditInsight> insights, string appVersion)
    {
        // Starts at 64K characters because the inline stylesheet and one table row per file
        // already take a lot of room; the builder still grows past that as needed.
        var sb = new StringBuilder(64 * 1024);
        int instances = files.Sum(f => f.InstanceCount);
        int flagged = files.Count(f => f.HasIssues);
        int linked = files.Count(f => f.IsLinked);
        // Every file that is not linked counts as imported, so the Imported and Linked tiles
        // always add up to the Files tile.
        int imported = files.Count - linked;
        // An empty list shows 100 because Average throws on an empty sequence. For scores 95, 80
        // and 42 the mean is 72.33, which rounds to 72.
        int health = files.Count == 0 ? 100 : (int)Math.Round(files.Average(f => f.HealthScore));
        // Uses local time with the invariant culture, so the month abbreviation is English
        // whatever the machine's locale is. The day has no leading zero and the hour is on a
        // 24-hour clock.
        string when = DateTime.Now.ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture);

        sb.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        sb.Append("<title>Parapet Audit - ").Append(H(modelTitle)).Append("</title><style>");
        // The ok/warn/err/info colour pairs defined here are what the chip, bar and check-dot
        // classes below pick from, so a new severity class needs a rule of its own here.
        sb.Append(":root{--canvas:#F3F1EC;--surface:#fff;--surface2:#F7F5F0;--surface3:#ECE9E2;--line:#E3DFD6;--line2:#CDC7BB;--ink:#1C1F26;--ink2:#4B5263;--ink3:#7B8394;--accent:#D4683F;--teal:#2F6F73;--ok:#1F8A55;--warn:#B3730A;--err:#C23A3A;--oks:#E3F3EA;--warns:#FBF0D9;--errs:#FBE6E6;--infos:#E2EFEF}");
        sb.Append("*{box-sizing:border-box}body{margin:0;background:var(--canvas);color:var(--ink);font:13px/1.45 'Segoe UI Variable Text','Segoe UI',system-ui,sans-serif}");
        sb.Append(".wrap{max-width:1180px;margin:0 auto;padding:28px 24px 60px}header{display:flex;justify-content:space-between;align-items:flex-end;gap:16px;margin-bottom:18px}h1{font:600 22px/1.2 'Segoe UI Variable Display','Segoe UI',sans-serif;margin:0}h2{font:600 15px/1.3 'Segoe UI Variable Display','Segoe UI',sans-serif;margin:26px 0 10px}");
        sb.Append(".micro{font-size:10.5px;font-weight:600;letter-spacing:.06em;text-transform:uppercase;color:var(--ink3)}.meta{color:var(--ink2);font-size:12px}.mono{font-family:'Cascadia Mono',Consolas,monospace;font-size:11px;color:var(--ink2);word-break:break-all}");
        sb.Append(".stats{display:grid;grid-template-columns:repeat(6,1fr);gap:8px;margin:14px 0 6px}.stat{background:var(--surface);border:1px solid var(--line);border-radius:10px;padding:10px 12px}.stat b{display:block;font-size:22px;font-weight:700;line-height:1.1;margin-top:2px}");
        sb.Append(".panel{background:var(--surface);border:1px solid var(--line);border-radius:14px;padding:14px 16px;margin-top:10px}table{width:100%;border-collapse:collapse;font-size:12.5px}th{text-align:left;font-size:10.5px;font-weight:600;letter-spacing:.06em;text-transform:uppercase;color:var(--ink3);padding:6px 8px;border-bottom:1px solid var(--line2)}td{padding:7px 8px;border-bottom:1px solid var(--line);vertical-align:top}tr:nth-child(even) td{background:var(--surface2)}");
        sb.Append(".chip{display:inline-block;border-radius:6px;padding:1px 7px;font-size:10.5px;background:var(--surface3);color:var(--ink2);white-space:nowrap}.chip.ok{background:var(--oks);color:var(--ok)}.chip.warn{background:var(--warns);color:var(--warn)}.chip.err{background:var(--errs);color:var(--err)}.chip.info{background:var(--infos);color:var(--teal)}");
        sb.Append(".insight{display:flex;gap:10px;align-items:flex-start;background:var(--surface);border:1px solid var(--line);border-radius:10px;padding:10px 12px;margin:6px 0}.bar{width:4px;align-self:stretch;border-radius:2px;background:var(--warn)}.bar.err{background:var(--err)}.bar.info{background:var(--teal)}.insight b{display:block}.insight span{color:var(--ink3);font-size:11.5px}");
        sb.Append("details{border-bottom:1px solid var(--line);padding:6px 0}summary{cursor:pointer;font-weight:600}ul.checks{margin:6px 0 4px;padding-left:0;list-style:none}ul.checks li{padding:3px 0 3px 16px;position:relative;font-size:12.5px}ul.checks li:before{content:'';position:absolute;left:2px;top:9px;width:8px;height:8px;border-radius:50%;background:var(--ok)}ul.checks li.info:before{background:var(--teal)}ul.checks li.warning:before{background:var(--warn)}ul.checks li.error:before{background:var(--err)}");
        // Only d1 to d4 indents exist, which is why the nesting tree clamps depth to 4. The print
        // rule drops the canvas tint so printed pages come out on white.
        sb.Append(".tree div{padding:3px 0;font-size:12.5px}.tree .d1{padding-left:18px}.tree .d2{padding-left:36px}.tree .d3{padding-left:54px}.tree .d4{padding-left:72px}footer{margin-top:30px;color:var(--ink3);font-size:11px}@media print{body{background:#fff}.panel,.stat{border-color:#ddd}}");
        sb.Append("</style></head><body><div class=\"wrap\">");

        // ------------------------------------------------------------------ header + totals
        sb.Append("<header><div><div class=\"micro\">Parapet Audit · health report</div><h1>").Append(H(modelTitle)).Append("</h1><div class=\"mono\">").Append(H(modelPath)).Append("</div></div><div class=\"meta\">").Append(H(when)).Append("</div></header>");
        sb.Append("<div class=\"stats\">");
        Stat(sb, "Files", files.Count.ToString());
        Stat(sb, "Imported", imported.ToString());
        Stat(sb, "Linked", linked.ToString());
        // N0 adds thousands separators using the current culture, so 12345 can read 12,345 or
        // 12.345 depending on the machine.
        Stat(sb, "Instances", instances.ToString("N0"));
        Stat(sb, "Files with issues", flagged.ToString());
        Stat(sb, "Average health", health.ToString());
        sb.Append("</div>");

        // ------------------------------------------------------------------ model-wide findings
        if (insights.Count > 0)
        {
            sb.Append("<h2>Model-wide findings</h2>");
            // Severity "error" maps to the red bar and "info" to the teal bar. Any other value
            // leaves only the base bar class, which is drawn in the warning colour.
            foreach (var i in insights)
                sb.Append("<div class=\"insight\"><div class=\"bar ").Append(i.Severity == "error" ? "err" : (i.Severity == "info" ? "info" : "")).Append("\"></div><div><b>").Append(H(i.Title)).Append("</b><span>").Append(H(i.Detail)).Append("</span></div></div>");
        }
        else
        {
            // The text here is fixed and does not look at the files; it only shows when the
            // insights list is empty.
            sb.Append("<div class=\"insight\"><div class=\"bar info\"></div><div><b>No model-wide findings</b><span>Every file is loaded, near the origin, pinned and unique.</span></div></div>");
        }

        // ------------------------------------------------------------------ the table
        sb.Append("<h2>Every external file</h2>");
        sb.Append("<div class=\"panel\" style=\"padding:4px 8px\"><table><thead><tr><th>File</th><th>Kind</th><th>Status</th><th>Instances</th><th>Pinned</th><th>Health</th><th>Path</th><th>Position</th><th>Weight</th><th>Issues</th></tr></thead><tbody>");
        foreach (var f in files)
        {
            // 90 or more is ok, 70 to 89 is info, 40 to 69 is warn, and anything lower is err. For
            // example, a score of 75 gets the teal info chip.
            string sev = f.HealthScore >= 90 ? "ok" : (f.HealthScore >= 70 ? "info" : (f.HealthScore >= 40 ? "warn" : "err"));
            // A status other than the three known ones gets a plain grey chip, because the empty
            // class matches no colour rule.
            string st = f.LinkStatus == "Not found" ? "err" : (f.LinkStatus == "Unloaded" ? "warn" : (f.LinkStatus == "Loaded" ? "ok" : ""));
            sb.Append("<tr><td><b>").Append(H(f.Name)).Append("</b></td>");
            sb.Append("<td>").Append(H(f.Kind)).Append(" <span class=\"chip\">").Append(H(f.Format)).Append("</span></td>");
            // An empty LinkStatus marks a file that lives inside the model, and it is shown as
            // muted text instead of a chip.
            sb.Append("<td>").Append(string.IsNullOrEmpty(f.LinkStatus) ? "<span class=\"meta\">in model</span>" : "<span class=\"chip " + st + "\">" + H(f.LinkStatus) + "</span>").Append("</td>");
            sb.Append("<td>").Append(f.InstanceCount).Append("</td>");
            sb.Append("<td>").Append(H(f.PinnedText)).Append("</td>");
            sb.Append("<td><span class=\"chip ").Append(sev).Append("\">").Append(f.HealthScore).Append(" · ").Append(H(f.HealthText)).Append("</span></td>");
            sb.Append("<td><span class=\"chip\">").Append(H(f.PathKind)).Append("</span>").Append(string.IsNullOrEmpty(f.PathType) ? "" : " <span class=\"chip\">" + H(f.PathType) + "</span>").Append("<div class=\"mono\">").Append(H(f.PathText)).Append("</div></td>");
            // Position is filled only for files that carry coordinates; every other file gets a
            // dash.
            sb.Append("<td>").Append(f.HasCoordinates ? H(f.Positioning) + "<div class=\"meta\">" + H(f.CoordText) + "</div>" : "<span class=\"meta\">—</span>").Append("</td>");
            // Weight and geometry text apply only to CAD files. The geometry line is left out when
            // it is empty.
            sb.Append("<td>").Append(f.IsCad ? H(f.WeightText) + (string.IsNullOrEmpty(f.GeometryText) ? "" : "<div class=\"meta\">" + H(f.GeometryText) + "</div>") : "<span class=\"meta\">—</span>").Append("</td>");
            // An empty Issues string shows a green "none" chip instead of a blank cell.
            sb.Append("<td>").Append(string.IsNullOrEmpty(f.Issues) ? "<span class=\"chip ok\">none</span>" : H(f.Issues)).Append("</td></tr>");
        }
        sb.Append("</tbody></table></div>");

        // ------------------------------------------------------------------ the per-file checks, as their own section
        sb.Append("<h2>Checks per file</h2><div class=\"panel\">");
        foreach (var f in files)
        {
            // Files with issues start expanded, so the problems are visible without clicking while
            // clean files stay folded.
            sb.Append("<details").Append(f.HasIssues ? " open" : "").Append("><summary>").Append(H(f.Name)).Append(" <span class=\"meta\">· ").Append(H(f.Kind)).Append(" · health ").Append(f.HealthScore).Append("</span></summary><ul class=\"checks\">");
            foreach (var c in f.Checks)
                sb.Append("<li class=\"").Append(H(c.Severity)).Append("\">").Append(H(c.Text)).Append(c.HasFix ? " <span class=\"chip\">fix: " + H(c.FixLabel) + "</span>" : "").Append("</li>");
            sb.Append("</ul></details>");
        }
        sb.Append("</div>");

        // ------------------------------------------------------------------ nested + coordinates
        var nested = files.Where(f => f.HasCoordinates).ToList();
        if (nested.Count > 0)
        {
            sb.Append("<h2>Revit and IFC links · coordinates and nesting</h2><div class=\"panel\">");
            foreach (var f in nested)
            {
                // CoordSeverity "warning" becomes warn and "ok" becomes ok; any other value is
                // shown as info. The survey delta and shared site are added only when they are
                // non-empty.
                sb.Append("<div style=\"padding:8px 0;border-bottom:1px solid var(--line)\"><b>").Append(H(f.Name)).Append("</b> <span class=\"chip ").Append(f.CoordSeverity == "warning" ? "warn" : (f.CoordSeverity == "ok" ? "ok" : "info")).Append("\">").Append(H(f.Positioning)).Append("</span> <span class=\"meta\">").Append(H(f.CoordText)).Append(string.IsNullOrEmpty(f.SurveyDeltaText) ? "" : " · " + H(f.SurveyDeltaText)).Append(string.IsNullOrEmpty(f.SharedSite) ? "" : " · shared site " + H(f.SharedSite)).Append("</span>");
                // The tree always includes its root, so a count of 1 means there are no nested
                // links and no tree is drawn.
                if (f.LinkTree.Count > 1)
                {
                    sb.Append("<div class=\"tree\">");
                    // Depth is capped at 4 to match the CSS. For example, a link nested six deep
                    // is drawn at the d4 indent. The status chip is err for missing, warn for
                    // unloaded and ok for anything else.
                    foreach (var n in f.LinkTree.Where(n => !n.IsRoot))
                        sb.Append("<div class=\"d").Append(Math.Min(4, n.Depth)).Append("\">└ ").Append(H(n.Name)).Append(" <span class=\"chip\">").Append(H(n.Attachment)).Append("</span> <span class=\"chip ").Append(n.IsMissing ? "err" : (n.IsUnloaded ? "warn" : "ok")).Append("\">").Append(H(n.Status)).Append("</span>").Append(string.IsNullOrEmpty(n.Positioning) ? "" : " <span class=\"meta\">" + H(n.Positioning) + (string.IsNullOrEmpty(n.CoordText) ? "" : " · " + H(n.CoordText)) + "</span>").Append(string.IsNullOrEmpty(n.Worksets) ? "" : " <span class=\"meta\">· worksets: " + H(n.Worksets) + "</span>").Append(n.IsDuplicate ? " <span class=\"chip warn\">" + H(n.DuplicateNote) + "</span>" : "").Append("</div>");
                    sb.Append("</div>");
                }
                sb.Append("</div>");
            }
            sb.Append("</div>");
        }

        // The version is encoded like any other caller-supplied text.
        sb.Append("<footer>Generated by Parapet Audit ").Append(H(appVersion)).Append(" · audit.example · Every check is explained in the app; fixes run as one Revit transaction with undo.</footer>");
        sb.Append("</div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// The label and value are both encoded, even though callers pass fixed labels and numbers.
    /// </summary>
    static void Stat(StringBuilder sb, string label, string value) =>
        sb.Append("<div class=\"stat\"><div class=\"micro\">").Append(H(label)).Append("</div><b>").Append(H(value)).Append("</b></div>");

    // ----- flat table ---------------------------------------------------------------------------------------------------------------

    public static string BuildTable(IList<CadFile> files, string separator)
    {
        var sb = new StringBuilder();
        // There are 27 headers, and the row array below must list the same 27 values in the same
        // order, or the columns shift.
        string[] headers = {
            "File", "Kind", "Format", "Status", "Instances", "View-specific", "Pinned", "Far from origin", "Duplicates", "Health",
            "Path kind", "Path type", "Path", "Size", "Modified", "Worksets", "Position", "Offset", "Nested links", "Layers", "Unused layers",
            "Curves", "Meshes", "Scale", "Rotation", "Extent", "Issues"
        };
        // Headers go through Cell as well, so they are escaped the same way as the data.
        sb.AppendLine(string.Join(separator, headers.Select(h => Cell(h, separator))));
        foreach (var f in files)
        {
            // Values that do not apply are left blank instead of 0, so a spreadsheet can tell
            // "unknown" apart from zero. For example, a Revit link leaves the Layers column empty,
            // and a CAD file whose weight is unknown leaves the Unused layers, Curves and Meshes
            // columns empty. The numeric formats use the current culture.
            string[] row = {
                f.Name, f.Kind, f.Format, f.LinkStatus ?? "", f.InstanceCount.ToString(), f.ViewSpecificCount.ToString(), f.PinnedCount.ToString(),
                f.FarCount.ToString(), f.DuplicateCount.ToString(), f.HealthScore.ToString(), f.PathKind, f.PathType, f.PathText, f.SizeText, f.ModifiedText,
                f.Worksets, f.HasCoordinates ? f.Positioning : "", f.HasCoordinates ? f.CoordText : "", f.HasCoordinates ? f.NestedCount.ToString() : "",
                f.IsCad ? f.LayerCount.ToString() : "", (f.IsCad && f.WeightKnown) ? f.UnusedLayerCount.ToString() : "",
                (f.IsCad && f.WeightKnown) ? f.CurveCount.ToString() : "", (f.IsCad && f.WeightKnown) ? f.MeshCount.ToString() : "",
                f.HasGeometryFacts ? f.ScaleFactor.ToString("0.####") : "", f.HasGeometryFacts ? f.RotationDeg.ToString("0.##") : "", f.HasGeometryFacts ? f.ExtentText : "",
                f.Issues
            };
            // AppendLine ends each record with Environment.NewLine, so every file sits on its own
            // line once Cell has removed embedded breaks.
            sb.AppendLine(string.Join(separator, row.Select(c => Cell(c, separator))));
        }
        return sb.ToString();
    }

    static string Cell(string s, string sep)
    {
        // Carriage returns and line feeds become spaces, so no cell can split a record across
        // lines.
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
        // Tab output is never quoted; any embedded tab becomes a space so it cannot add a column.
        if (sep == "\t") return s.Replace("\t", " ");
        if (s.IndexOfAny(new[] { ',', '"' }) < 0) return s;
        // Inner double quotes are doubled and the whole cell is wrapped in quotes. For example,
        // Wall "A", east becomes "Wall ""A"", east".
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
