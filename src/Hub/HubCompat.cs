using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitElementHub.Hub
{
    /// <summary>
    /// Guards and wording shared by the Hub's actions: silencing warnings inside a transaction,
    /// checking that the Hub's model is the active one, worksharing ownership, and short
    /// one-line messages for lists, lengths and failures.
    /// </summary>
    internal static class HubCompat
    {
        /// <summary>
        /// Must run inside a transaction the caller owns and commits - it changes that
        /// transaction's failure-handling options, which belong to the transaction, not the
        /// document.
        /// </summary>
        public static void Silence(Transaction t)
        {
            try
            {
                // The options are read, changed and then written back with
                // SetFailureHandlingOptions.
                FailureHandlingOptions o = t.GetFailureHandlingOptions();
                o.SetFailuresPreprocessor(new SilentWarnings());
                // If the transaction rolls back, its failures are cleared instead of being posted.
                o.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(o);
            }
            catch { /* without the options, as before */ }
        }

        /// <summary>
        /// The model in front of the user must be the one the Hub has open. A closed or null
        /// document is refused; `title` only sharpens the wording.
        /// </summary>
        public static void EnsureDocument(UIApplication app, Document doc, string title)
        {
            if (doc == null || !doc.IsValidObject)
                throw new HubActionException("The model this Hub was opened for has been closed - close this window and open the Hub again");
            Document active = null;
            // No active UI document, or any exception getting it, counts as no active model and is
            // refused below.
            try { active = app != null ? app.ActiveUIDocument?.Document : null; } catch { }
            // Another model in front is refused even though the Hub's own document is still open.
            if (active == null || !active.Equals(doc))
                throw new HubActionException("Switch back to " + (string.IsNullOrEmpty(title) ? "the Hub's model" : "'" + title + "'") + " in Revit - this Hub belongs to that model");
        }

        /// <summary>
        /// False for a deleted element, or for one owned by another user in a workshared model;
        /// `why` then says which.
        /// </summary>
        public static bool Editable(Document doc, Element e, out string why)
        {
            why = null;
            if (e == null || !e.IsValidObject) { why = "deleted"; return false; }
            // In a model without worksharing, every valid element is editable.
            if (doc == null || !doc.IsWorkshared) return true;
            try
            {
                // Only OwnedByOtherUser blocks. Every other status passes.
                if (WorksharingUtils.GetCheckoutStatus(doc, e.Id) != CheckoutStatus.OwnedByOtherUser) return true;
                string who = null;
                // A failed owner lookup falls back to the wording "another user".
                try { who = WorksharingUtils.GetWorksharingTooltipInfo(doc, e.Id)?.Owner; } catch { }
                why = "owned by " + (string.IsNullOrEmpty(who) ? "another user" : who);
                return false;
            }
            catch { return true; }
        }

        public static string Label(Element e)
        {
            if (e == null) return "";
            string n;
            // A throwing Name getter is treated as no name.
            try { n = e.Name ?? ""; } catch { n = ""; }
            // For example, id 12345 named "Basic Wall" gives "12345 Basic Wall". Without a name it
            // gives just "12345".
            return RevitCompat.IdValue(e.Id) + (n.Length > 0 ? " " + n : "");
        }

        public static string Names(IEnumerable<Element> elements, int max = 3)
        {
            List<Element> all = elements?.Where(e => e != null).ToList() ?? new List<Element>();
            if (all.Count == 0) return "";
            // For example, five elements with max 3 give "a, b, c +2".
            return string.Join(", ", all.Take(max).Select(Label))
                + (all.Count > max ? " +" + (all.Count - max) : "");
        }

        public static string Names(IEnumerable<string> labels, int max = 3)
        {
            List<string> all = labels?.Where(s => !string.IsNullOrEmpty(s)).ToList() ?? new List<string>();
            if (all.Count == 0) return "";
            return string.Join(", ", all.Take(max))
                + (all.Count > max ? " +" + (all.Count - max) : "");
        }

        /// <summary>
        /// An exception for one line of text: its first line, trailing dots trimmed, capped at 90
        /// characters.
        /// </summary>
        public static string Friendly(Exception ex)
        {
            if (ex == null) return "failed";
            // A null message falls back to the exception's type name.
            string m = ex.Message ?? ex.GetType().Name;
            int cut = m.IndexOfAny(new[] { '\r', '\n' });
            // cut > 0, so a message that starts with a line break is kept whole.
            if (cut > 0) m = m.Substring(0, cut);
            m = m.TrimEnd('.');
            // A 120-character message becomes its first 87 characters plus "…", 88 in all.
            return m.Length > 90 ? m.Substring(0, 87) + "…" : m;
        }

        public static void Fail(List<string> failed, Element e, Exception ex) =>
            failed.Add(Label(e) + ": " + Friendly(ex));

        public static void Fail(List<string> failed, Element e, string why) =>
            failed.Add(Label(e) + ": " + why);

        public static string Failures(List<string> failed)
        {
            if (failed == null || failed.Count == 0) return "";
            // The leading ", " lets this be appended to a count. For example, five failures give
            // ", 5 failed (a; b; c +2)".
            return ", " + failed.Count + " failed (" + string.Join("; ", failed.Take(3))
                + (failed.Count > 3 ? " +" + (failed.Count - 3) : "") + ")";
        }

        /// <summary>", 2 skipped (phase)" - the tail the multi-button actions' messages use.</summary>
        public static string Skipped(int n, string why) => n > 0 ? ", " + n + " skipped (" + why + ")" : "";

        /// <summary>A document length in its own units, for lists.</summary>
        public static string Len(Document doc, double feet)
        {
            try { return RevitCompat.FormatLength(doc, feet); }
            catch { return feet.ToString("0.###") + " ft"; }
        }

        /// <summary>Bulleted legend lines, capped so a measurement list never fills the panel.</summary>
        public static string Lines(IEnumerable<string> lines, int max = 8, string bullet = "→ ")
        {
            List<string> all = lines?.ToList() ?? new List<string>();
            if (all.Count == 0) return "";
            // For example, ten lines with max 8 give eight bullets and "… +2 more".
            return string.Join("\n", all.Take(max).Select(l => bullet + l))
                + (all.Count > max ? "\n… +" + (all.Count - max) + " more" : "");
        }

        /// <summary>
        /// Deletes every warning and lets the transaction continue; errors are left alone.
        /// </summary>
        public sealed class SilentWarnings : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                foreach (FailureMessageAccessor f in a.GetFailureMessages())
                    if (f.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(f);
                // Errors stay in the accessor, and Continue hands them to Revit's normal handling.
                return FailureProcessingResult.Continue;
            }
        }
    }
}
