using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitElementHub.Hub.Actions;

namespace RevitElementHub.Services
{
    #region Compatibility

    /// <summary>
    /// Shared helpers for the spreadsheet link: transactions, cell text, number
    /// parsing, parameter writes and readable error messages.
    /// </summary>
    internal static class LinkCompat
    {
        /// <summary>
        /// Deletes every warning raised inside a transaction so it commits without
        /// prompting the user.
        /// </summary>
        public sealed class SilentWarnings : Autodesk.Revit.DB.IFailuresPreprocessor
        {
            public Autodesk.Revit.DB.FailureProcessingResult PreprocessFailures(Autodesk.Revit.DB.FailuresAccessor a)
            {
                // A throw while walking the messages is swallowed so it cannot escape from the
                // preprocessor during commit.
                try
                {
                    foreach (Autodesk.Revit.DB.FailureMessageAccessor m in a.GetFailureMessages())
                    {
                        // Only warnings are deleted. Errors stay, and Continue lets Revit resolve
                        // them the usual way.
                        if (m.GetSeverity() == Autodesk.Revit.DB.FailureSeverity.Warning) a.DeleteWarning(m);
                    }
                }
                catch { }
                return Autodesk.Revit.DB.FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// InTransaction calls this right after Start, so every transaction it runs is silenced.
        /// </summary>
        public static void Silence(Transaction t)
        {
            try
            {
                FailureHandlingOptions o = t.GetFailureHandlingOptions();
                o.SetFailuresPreprocessor(new SilentWarnings());
                // Also discards the collected failure messages when the transaction is rolled
                // back.
                o.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(o);
            }
            catch { /* older API */ }
        }

        /// <summary>Runs one named transaction - commits on success, rolls back on a throw.</summary>
        public static T InTransaction<T>(Document doc, string name, Func<T> work)
        {
            using (Transaction t = new Transaction(doc, name))
            {
                t.Start(); Silence(t);
                try
                {
                    T result = work();
                    // The work may already have committed or rolled back the transaction itself.
                    // Commit on a transaction that is no longer Started would throw, so only a
                    // still-open one is committed.
                    if (t.GetStatus() == TransactionStatus.Started) t.Commit();
                    return result;
                }
                catch
                {
                    // A failing rollback is swallowed so the rethrow below carries the work's
                    // exception, not the rollback's.
                    try { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); } catch { }
                    throw;
                }
            }
        }

        public static void InTransaction(Document doc, string name, Action work)
        {
            // The Action overload wraps the work so it shares the same commit and rollback path.
            InTransaction(doc, name, () => { work(); return true; });
        }

        /// <summary>
        /// The Revit-facing calls throw if the model has closed or the active document
        /// has moved on - and the link pane is modeless, so the user can do both while
        /// a results page is open. Silently doing nothing would look like a successful
        /// push/pull, so these refuse loudly.
        /// </summary>
        public static void EnsureDocument(Document doc, UIApplication app, string title)
        {
            // This is checked before the active-document test so a closed model gets the close
            // message rather than "switch back".
            if (doc == null || !doc.IsValidObject)
                throw new InvalidOperationException("The model this window belongs to has been "
                    + "closed - close the window and open Link again.");
            Document active = null;
            try { active = app != null ? app.ActiveUIDocument?.Document : null; }
            catch { }
            // A missing application or no open document is treated the same as another model being
            // active.
            if (active == null || !active.Equals(doc))
                throw new InvalidOperationException("Switch back to "
                    + (string.IsNullOrEmpty(title) ? "the linked model" : "'" + title + "'")
                    + " in Revit - this window belongs to that model.");
        }

        #endregion

        #region Formatting

        /// <summary>A spreadsheet header reduced to searchable words.</summary>
        public static string CleanHeader(string h)
        {
            if (string.IsNullOrEmpty(h)) return "";

            StringBuilder sb = new StringBuilder(h.Length);
            bool gap = false;
            foreach (char ch in h)
            {
                if (ch == '\uFEFF' || ch == '\u200B' || ch == '\u200C' || ch == '\u200D') continue;
                if (char.IsWhiteSpace(ch) || ch == '\u00A0' || ch == '\u202F') { gap = true; continue; }
                if (gap && sb.Length > 0) sb.Append(' ');
                gap = false;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        private static readonly char[] Invisible =
            { '\uFEFF', '\u200B', '\u200C', '\u200D', '\u00A0', '\u202F', '\u2009', '\u2007' };

        /// <summary>
        /// Only the ends are cleaned, and a zero-width mark inside the value stays. The outer Trim
        /// calls catch ordinary whitespace on either side of the invisible marks, such as a
        /// byte-order mark followed by a space.
        /// </summary>
        public static string CleanCell(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Invisible junk only - real spaces inside a value are wanted.
            return s.Trim().Trim(Invisible).Trim();
        }

        /// <summary>
        /// A header that is blank or already taken gets a stable name - columns are
        /// identified by position, and two columns displaying the same name is
        /// unworkable.
        /// </summary>
        public static string UniqueHeader(string header, int columnNumber,
            ICollection<string> taken)
        {
            string name = CleanHeader(header);
            // A blank header in column 3 becomes "Column C".
            if (name.Length == 0) name = "Column " + ColumnLetter(columnNumber);

            string candidate = name;
            int n = 1;
            // The first repeat becomes "Width (2)" and the next "Width (3)". The result is not
            // added to taken, so the caller must add it or the next duplicate gets the same name.
            while (taken.Contains(candidate))
                candidate = name + " (" + (++n) + ")";
            return candidate;
        }

        public static string ColumnLetter(int n)
        {
            string s = "";
            // This is bijective base 26 with no zero digit, hence the n - 1. Example: 28 gives rem
            // 1 ('B'), then n = 27 / 26 = 1 gives 'A', so "AB". 26 gives "Z".
            for (; n > 0; n = (n - 1) / 26)
            {
                int rem = (n - 1) % 26;
                s = (char)('A' + rem) + s;
            }
            // A zero or negative column number yields "A".
            return s.Length == 0 ? "A" : s;
        }

        /// <summary>
        /// A number as the user writes it. "123 456,7" in German, "1,234.5" in
        /// English, "1'234" and "1’234" in Swiss style - the grouping mark is a
        /// plain or a typographic apostrophe ('\u2019'), so both forms arrive here.
        /// </summary>
        public static string NormalizeNumberText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Thin, figure and non-breaking spaces become plain spaces first, so the grouping test
            // below sees one kind of space.
            text = CleanCell(text)
                .Replace('\u00A0', ' ')
                .Replace('\u202F', ' ')
                .Replace('\u2009', ' ')
                .Replace('\u2007', ' ');

            // A grouping mark is a mark BETWEEN two digits - so 1'234 and 1\u2019234
            // lose theirs, while a dimension's "5' 6\"" keeps its apostrophe.
            // ASCII ' and the typographic ’ are the same mark here.
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                bool grouping = ch == ' ' || ch == '\'' || ch == '\u2019';
                // Neighbours are read from the unmodified text, so every mark in a run goes:
                // "1'234'567.5" becomes "1234567.5" and "123 456,7" becomes "123456,7". Any space
                // between two digits goes too, so "5 6" becomes "56".
                if (grouping && i > 0 && i + 1 < text.Length
                    && char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1]))
                    continue;
                sb.Append(ch);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// A Revit Yes/No from a cell - 0/1 and loose words people type are
        /// accepted, and any other number counts as yes when it is not zero.
        /// Unknown words do NOT guess.
        /// </summary>
        public static bool TryParseYesNo(string text, out int value)
        {
            value = 0;
            // Lower-casing runs before the switch, so "YES" and "Ja" match. The check marks have
            // no case and are unaffected.
            string t = CleanCell(text).ToLowerInvariant();
            if (t.Length == 0) return false;
            switch (t)
            {
                case "yes": case "oui": case "true": case "on": case "ja": case "si":
                case "sí": case "1": case "x": case "y": case "✓": case "✔":
                    value = 1; return true;
                case "off": case "non": case "nein": case "no": case "false":
                case "-": case "0": case "n":
                    value = 0; return true;
                default:
                    {
                        double d;
                        // Any other number decides by zero: "2" and "-1" give 1, and "0.0" gives
                        // 0. Magnitudes under 1e-9 count as zero. Only the invariant culture is
                        // tried, so a decimal comma such as "0,5" fails.
                        if (double.TryParse(NormalizeNumberText(t), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out d))
                        {
                            value = Math.Abs(d) > 1e-9 ? 1 : 0;
                            return true;
                        }
                        return false;
                    }
            }
        }

        /// <summary>
        /// An integer in whatever shape the sheet wrote it - "7.0" or "007.00" is
        /// plainly an integer. Anything with a real fraction is NOT an integer here:
        /// a count of 7.5 is a typo to refuse, not to round.
        /// </summary>
        public static bool TryParseInt(string text, out int value)
        {
            value = 0;
            string t = NormalizeNumberText(text);
            if (t.Length == 0) return false;

            // Plain integers first, in the current then the invariant culture,
            // then the fractional shapes that still hold a whole number.
            if (int.TryParse(t, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.CurrentCulture, out value)) return true;
            if (int.TryParse(t, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out value)) return true;

            double d;
            // NumberStyles.Number allows grouping marks, and the current culture is tried first.
            // Where that culture groups with '.', "1.234" reads as 1234 before the invariant parse
            // could see 1.234 and refuse it. "007.00" reaches this point and gives 7.
            if ((GroupsOfThree(t, System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator)
                    && double.TryParse(t, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.CurrentCulture, out d))
                || double.TryParse(t, InvariantFloatFmt,
                    System.Globalization.CultureInfo.InvariantCulture, out d))
            {
                // A value within 1e-9 of a whole number counts as whole, so "7.5" is refused.
                if (Math.Abs(d - Math.Round(d)) >= 1e-9) return false;  // a real fraction: refuse
                double w = Math.Round(d);
                // Magnitudes from int.MaxValue up are refused before the cast.
                if (Math.Abs(d) >= int.MaxValue) return false;          // won't fit an Int32
                value = (int)w;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Whether every grouping mark in the text is followed by exactly three digits.
        /// </summary>
        private static bool GroupsOfThree(string t, string sep)
        {
            if (string.IsNullOrEmpty(sep)) return true;
            for (int i = t.IndexOf(sep, StringComparison.Ordinal); i >= 0;
                 i = t.IndexOf(sep, i + sep.Length, StringComparison.Ordinal))
            {
                int j = i + sep.Length, k = j;
                while (k < t.Length && char.IsDigit(t[k])) k++;
                if (k - j != 3) return false;
            }
            return true;
        }

        /// <summary>
        /// Float plus the grouping comma and a trailing sign.
        /// </summary>
        private const System.Globalization.NumberStyles InvariantFloatFmt =
            System.Globalization.NumberStyles.AllowLeadingWhite
            | System.Globalization.NumberStyles.AllowTrailingWhite
            | System.Globalization.NumberStyles.AllowLeadingSign
            | System.Globalization.NumberStyles.AllowTrailingSign
            | System.Globalization.NumberStyles.AllowDecimalPoint
            | System.Globalization.NumberStyles.AllowThousands
            | System.Globalization.NumberStyles.AllowExponent;

        /// <summary>
        /// A length or other real, with the sheet's grouping marks removed before
        /// Revit's own parser sees it.
        /// </summary>
        public static bool TryParseDouble(Document doc, Parameter p, string text,
            out double value)
        {
            value = 0;
            string t = NormalizeNumberText(text);
            if (t.Length == 0) return false;
            return RevitCompat.TryParseDouble(doc, p, t, out value);
        }

        /// <summary>
        /// Whether a cell is plainly a number, in the invariant or the current
        /// culture, after the number shapes are normalized - "12 3456,78" and
        /// "12'345'678.90" both count.
        /// </summary>
        public static bool IsNumeric(string text)
        {
            string t = NormalizeNumberText(text);
            if (t.Length == 0) return false;
            const System.Globalization.NumberStyles styles =
                System.Globalization.NumberStyles.AllowLeadingWhite
                | System.Globalization.NumberStyles.AllowTrailingWhite
                | System.Globalization.NumberStyles.AllowLeadingSign
                | System.Globalization.NumberStyles.AllowDecimalPoint
                | System.Globalization.NumberStyles.AllowThousands
                | System.Globalization.NumberStyles.AllowExponent;
            double d;
            // Invariant is tried first, then the current culture. Unlike TryParseInt, a trailing
            // sign such as "12-" is not accepted here.
            return double.TryParse(t, styles,
                       System.Globalization.CultureInfo.InvariantCulture, out d)
                || double.TryParse(t, styles,
                       System.Globalization.CultureInfo.CurrentCulture, out d);
        }

        #endregion

        #region Writing

        /// <summary>
        /// Why a parameter cannot be written, else null. The reason a row shows
        /// after a push is the difference between "fix the marker" and "fix the
        /// family" - the same word for both would send people the wrong way.
        /// </summary>
        public static string WriteRefusal(Document doc, Element e, Parameter p, string name)
        {
            if (e == null) return "element gone";
            if (p == null)
            {
                try
                {
                    ElementId tid = e.GetTypeId();
                    // A parameter missing on the instance but present on its type is reported as
                    // "type parameter", which points the user at the family type rather than the
                    // row.
                    if (tid != null && tid != ElementId.InvalidElementId)
                        if (doc.GetElement(tid) != null && doc.GetElement(tid).LookupParameter(name) != null)
                            return "type parameter";
                }
                catch { }
                return "not on element";
            }
            if (p.IsReadOnly) return "read-only";
            return null;
        }

        /// <summary>
        /// Write one cell, normalized to what the parameter actually is - never
        /// "Revit decides".
        /// </summary>
        public static bool TrySet(Document doc, Parameter p, string text, out string error)
        {
            error = null;
            // The wording matches WriteRefusal, so a row shows the same reason whether it was
            // refused before the write or during it.
            if (p == null) { error = "not on element"; return false; }
            if (p.IsReadOnly) { error = "read-only"; return false; }

            text = CleanCell(text);

            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        // A string parameter accepts an empty cell and is set to empty text. The
                        // other storage types refuse an empty cell.
                        if (!p.Set(text)) { error = "Revit refused the value"; return false; }
                        return true;

                    case StorageType.Integer:
                        if (text.Length == 0) { error = "empty cell"; return false; }
                        int n;
                        // Yes/No parameters are stored as integers, so they must be told apart
                        // before the integer parse.
                        if (RevitCompat.IsYesNo(p.Definition))
                        {
                            if (!TryParseYesNo(text, out n)) { error = "not yes/no"; return false; }
                        }
                        else
                        {
                            if (!TryParseInt(text, out n)) { error = "not a whole number"; return false; }
                        }
                        if (!p.Set(n)) { error = "Revit refused the value"; return false; }
                        return true;

                    case StorageType.Double:
                        if (text.Length == 0) { error = "empty cell"; return false; }
                        double d;
                        if (!TryParseDouble(doc, p, text, out d)) { error = "not a number"; return false; }
                        if (!p.Set(d)) { error = "Revit refused the value"; return false; }
                        return true;

                    case StorageType.ElementId:
                        if (text.Length == 0) { error = "empty cell"; return false; }
                        return DataActions.TrySetParameter(doc, p, text, out error);
                }

                error = "unsupported storage type";
                return false;
            }
            catch (Exception ex)
            {
                // Any throw from Revit or the parsers ends up as a one-line message in error, and
                // the method reports failure through its return value.
                error = Friendly(ex);
                return false;
            }
        }

        /// <summary>
        /// The element's own name and Mark where it has them, plus its Revit id,
        /// which is what tells two identical-looking elements apart.
        /// </summary>
        public static string ElementLabel(Element e)
        {
            if (e == null) return "?";
            string name = null;
            try { name = e.Name; } catch { }

            // The Mark, where the family has one.
            try
            {
                Parameter mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                string m = mark == null ? null : mark.AsString();
                if (!string.IsNullOrWhiteSpace(m))
                    name = (string.IsNullOrWhiteSpace(name) ? "" : name + " ") + m;
            }
            catch { }

            string id = "id " + RevitCompat.IdValue(e.Id);
            return string.IsNullOrWhiteSpace(name) ? id : name.Trim() + " (" + id + ")";
        }

        /// <summary>
        /// Revit's messages arrive as text with detail trailing - the part a person
        /// can act on is the first line.
        /// </summary>
        public static string Friendly(Exception ex)
        {
            if (ex == null) return "unknown error";
            while (ex is AggregateException ag && ag.InnerException != null) ex = ag.InnerException;
            while (ex is System.Reflection.TargetInvocationException ti && ti.InnerException != null)
                ex = ti.InnerException;
            string m = ex.Message ?? ex.GetType().Name;
            int cut = m.IndexOf('\n');
            // Only the text up to the first line break is kept: "Value out of range.\r\nParameter
            // name: x" gives "Value out of range.". A message that starts with a break is kept
            // whole.
            if (cut > 0) m = m.Substring(0, cut).TrimEnd('\r');
            return m.Trim();
        }

        /// <summary>
        /// A local-file failure in the words a person can act on. The raw exception is
        /// "Could not find file 'C:\...'" or a sharing violation - neither says what
        /// to do (moved project, renamed workbook, still open in Excel).
        /// </summary>
        public static string FriendlyFileError(Exception ex, string path)
        {
            string file = string.IsNullOrEmpty(path) ? "The file" : Path.GetFileName(path);
            Exception real = ex;
            while (real is AggregateException ag && ag.InnerException != null) real = ag.InnerException;

            // FileNotFoundException and DirectoryNotFoundException both derive from IOException,
            // so they must be tested before the IOException branch below or they would read as a
            // generic file error.
            if (real is FileNotFoundException || real is DirectoryNotFoundException)
                return file + " is not at " + (string.IsNullOrEmpty(path) ? "its path"
                    : Path.GetDirectoryName(path)) + " any more - use Re-link.";
            if (real is UnauthorizedAccessException)
                return "No permission to write " + file + " - check the folder rights or the read-only flag.";
            if (real is IOException io)
            {
                string message = io.Message ?? "";
                // Message text follows the system language, so when neither phrase matches, the
                // file itself is probed with IsLocked.
                if (message.IndexOf("being used by another process", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("sharing violation", StringComparison.OrdinalIgnoreCase) >= 0
                    || IsLocked(path))
                    return file + " is open in Excel (or another program) - close it and try again.";
                return file + ": " + Friendly(io);
            }
            string raw = Friendly(real);
            // A renamed file (or an HTML page saved with an Excel extension) is
            // not a zip - say that, not "The format of the file 'x' is invalid".
            if (raw.IndexOf("not a valid", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("zip", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("central directory", StringComparison.OrdinalIgnoreCase) >= 0)
                return file + " is not a readable workbook (.xlsx / .xlsm) - save it from Excel as .xlsx.";
            return file + ": " + raw;
        }

        /// <summary>Whether another process holds the file open.</summary>
        public static bool IsLocked(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                // FileShare.None fails with an IOException while another process has the file
                // open, and the catch below reports that as held. A denied open also counts as
                // held, while a missing file or an empty path counts as free.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return false;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
            catch { return false; }
        }

        /// <summary>
        /// A Google failure in the same language as the file ones - the raw message is
        /// an HTTP-stack dump whose first line never says "the internet" or "still
        /// signed in", which is exactly what the user needs.
        /// </summary>
        public static string FriendlyGoogleError(Exception ex)
        {
            Exception e = ex;
            // Both wrapper kinds are unwrapped in one loop, nested in either order. When ex is
            // null, e stays null, raw is empty and the fallback reads "Google Sheets: unknown
            // error".
            while ((e is AggregateException || e is System.Reflection.TargetInvocationException)
                   && e.InnerException != null) e = e.InnerException;
            string raw = e?.Message ?? "";

            // These are substring matches and the first one that fits wins, so order matters. A
            // network failure is reported as such even if its text mentions a token, and a
            // cancelled sign-in whose text says "token" still reads as cancelled.
            if (e is System.Net.Http.HttpRequestException
                || e is System.Net.Sockets.SocketException
                || e is System.Net.WebException
                || raw.IndexOf("No such host", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("remote name could not be resolved", StringComparison.OrdinalIgnoreCase) >= 0)
                return "No connection to Google - check the internet connection and try again.";

            if (e is FileNotFoundException || raw.IndexOf("client_secret", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Google sign-in is not set up on this computer (client_secret.json missing).";

            if (raw.IndexOf("access_denied", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Google sign-in was cancelled - try again and allow access.";

            if (raw.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Google sign-in expired - try again to sign in afresh.";

            if (raw.IndexOf("403", StringComparison.Ordinal) >= 0
                || raw.IndexOf("PERMISSION_DENIED", StringComparison.Ordinal) >= 0)
                return "Google denied access to this sheet (403) - share it with the signed-in account.";

            if (raw.IndexOf("404", StringComparison.Ordinal) >= 0
                || raw.IndexOf("Requested entity was not found", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Google Sheet not found (404) - check the id or URL.";

            if (raw.IndexOf("disabled", StringComparison.OrdinalIgnoreCase) >= 0)
                return "The Google Sheets API is disabled for this sign-in.";

            // A range naming a tab the spreadsheet does not have.
            if (raw.IndexOf("Unable to parse range", StringComparison.OrdinalIgnoreCase) >= 0)
                return "That tab does not exist in the Google Sheet - re-link and pick the tab.";

            // The server's own explanation is the actionable part.
            return "Google Sheets: " + Friendly(e);
        }

        /// <summary>The link's error log in the user's application data folder.</summary>
        public static string LogPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Parapet", "link.log");

        /// <summary>Time, place and the full exception, appended to link.log.</summary>
        public static void LogError(string where, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                // Exception.ToString brings the stack trace and inner exceptions, and the time is
                // local.
                File.AppendAllText(LogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + where + "\n"
                    + ex + "\n\n");
            }
            catch { /* the log is best-effort */ }
        }

        /// <summary>Reads as "a, b, c +3".</summary>
        public static string Names(IEnumerable<string> names, int max = 3)
        {
            List<string> all = (names ?? Enumerable.Empty<string>())
                .Where(n => !string.IsNullOrEmpty(n)).ToList();
            if (all.Count == 0) return "";
            // Nulls and empties are dropped before counting. Five names with max 3 give "a, b, c
            // +2", and a null list gives "".
            return string.Join(", ", all.Take(max))
                + (all.Count > max ? " +" + (all.Count - max) : "");
        }

        /// <summary>
        /// Zero counts as plural, as in "0 cells". Without many, the plural is one plus "s".
        /// </summary>
        public static string Plural(int n, string one, string many = null)
            => n + " " + (n == 1 ? one : (many ?? one + "s"));

        #endregion
    }

    /// <summary>One column in the table - the SOURCE header, and what it means.</summary>
    public sealed class LinkColumn
    {
        public string SourceColumn { get; set; }     // exactly how the user named it
        public string Parameter { get; set; }
        public bool IsType { get; set; }
        public bool IsKey { get; set; }
        public bool IsId { get; set; }
        public bool Enabled { get; set; }
        public double Confidence { get; set; }
        public string Reason { get; set; }          // why it cannot be written, else null

        /// <summary>
        /// The id column always shows its fixed label, whatever the sheet calls it.
        /// </summary>
        public string Header => IsId ? "PARAPET ID" : SourceColumn;
        // Precedence: unmapped > readonly > conflict > invalid > differs > same.
        public int Push, Pull, Conflict, Invalid, Same;
        public string State
        {
            get
            {
                // Any non-null Reason shows as "readonly", including "type parameter" and "not on
                // element".
                if (!Enabled) return "unmapped";
                if (Reason != null) return "readonly";
                if (Conflict > 0) return "conflict";
                if (Invalid > 0) return "invalid";
                if (Push <= 0 && Pull <= 0) return "same";
                return "differs";
            }
        }
    }

    /// <summary>One value, on both paths.</summary>
    public sealed class LinkCell
    {
        /// <summary>
        /// Source and Revit start as "" rather than null, so the comparisons above work on cells
        /// never filled. Snapshot stays null until set.
        /// </summary>
        public string Source = "", Revit = "", Snapshot, State = "same", Reason;
        public bool CanPush => State == "push" || State == "differs" || State == "conflict";
        /// <summary>
        /// A read-only cell can still be pulled when the two sides differ. An invalid cell can be
        /// pulled so Revit's value replaces the sheet's. Neither can be pushed.
        /// </summary>
        public bool CanPull => State == "pull" || State == "differs" || State == "conflict"
            || (State == "readonly" && Source != Revit) || State == "invalid";
    }

    /// <summary>One matched element's row in the same table.</summary>
    public sealed class LinkRow
    {
        public int Index { get; set; }      // 1-based row, for the sentence
        public string Key { get; set; } = "";
        public ElementId Id { get; set; }
        public string UniqueId { get; set; }
        public string Label { get; set; } = "";

        // "matched" / "noelement" (key found none) / "norow" / "duplicate" / anything else: no key.
        public string State { get; set; } = "matched";
        public string Detail { get; set; } = "";

        public Dictionary<string, string> Source { get; set; }
        public LinkCell[] Cells { get; set; }
        public bool HasElement => Id != null;
        public string IdText => Id == null ? "" : RevitCompat.IdValue(Id).ToString();
        public string StateText
        {
            get
            {
                switch (State)
                {
                    case "matched":
                        if (Conflict > 0) return Conflict + " conflict" + (Conflict == 1 ? "" : "s");
                        // Push 2 and Pull 1 give "2 to push · 1 to pull". Conflicts take
                        // precedence, and Invalid shows only when nothing else differs.
                        if (Push + Pull > 0) return (Push > 0 ? Push + " to push" : "")
                            + (Push > 0 && Pull > 0 ? " · " : "") + (Pull > 0 ? Pull + " to pull" : "");
                        return Invalid > 0 ? Invalid + " invalid" : "In sync";
                    case "noelement": return "No element";
                    case "norow": return "No row";
                    case "duplicate": return "Several elements";
                    default: return "No key";
                }
            }
        }
        public int Push = 0, Pull = 0, Conflict = 0, Invalid = 0;
        /// <summary>
        /// Invalid cells alone do not make a row differ.
        /// </summary>
        public bool Differs => Push + Pull + Conflict > 0;
    }

    /// <summary>The whole comparison, ready for the page and the sentences.</summary>
    public sealed class LinkTable
    {
        public List<LinkColumn> Columns { get; } = new List<LinkColumn>();
        public List<LinkRow> Rows { get; } = new List<LinkRow>();
        /// <summary>
        /// These counts and sums re-scan Rows on every read.
        /// </summary>
        public int Matched => Rows.Count(r => r.State == "matched");
        /// <summary>
        /// Rows in "noelement" and in "nokey" are counted together.
        /// </summary>
        public int NoElement => Rows.Count(r => r.State == "noelement" || r.State == "nokey");
        public int NoRow => Rows.Count(r => r.State == "norow");
        public int Duplicates => Rows.Count(r => r.State == "duplicate");
        public int Push => Rows.Sum(r => r.Push);
        public int Pull => Rows.Sum(r => r.Pull);
        public int Conflicts => Rows.Sum(r => r.Conflict);
        public int Invalid => Rows.Sum(r => r.Invalid);
        public int ElementsInModel { get; set; }
        public List<string> MissingParameters { get; } = new List<string>();
        public List<ElementId> NoKeyIds { get; } = new List<ElementId>();
        public bool HasSnapshot { get; set; }
        public DateTime When { get; set; } = DateTime.Now;

        // Separate on purpose: a sheet without a key or id column must not read as
        // one with no rows to pull.
        public bool KeyColumnMissing { get; set; }
        public bool IdColumnMissing { get; set; }
        public List<string> UnmappedColumns
            => Columns.Where(c => !c.Enabled && !c.IsKey && !c.IsId)
                      .Select(c => c.SourceColumn).ToList();

        public string Summary
        {
            get
            {
                return $"{Matched} matched · {Push} to push · {Pull} to pull"
                    + (Conflicts > 0 ? $" · {Conflicts} conflict{(Conflicts == 1 ? "" : "s")}" : "")
                    + (Invalid > 0 ? $" · {Invalid} invalid" : "")
                    + (NoElement > 0 ? $" · {NoElement} without element" : "")
                    + (NoRow > 0 ? $" · {NoRow} without row" : "");
            }
        }

        public IEnumerable<ElementId> MatchedIds
            => Rows.Where(r => r.State == "matched" && r.Id != null).Select(r => r.Id);
        public IEnumerable<ElementId> NoRowIds
            => Rows.Where(r => r.State == "norow" && r.Id != null).Select(r => r.Id);
        /// <summary>
        /// Only matched rows with at least one cell to push.
        /// </summary>
        public IEnumerable<ElementId> ChangedIds
            => Rows.Where(r => r.State == "matched" && r.Push > 0 && r.Id != null).Select(r => r.Id);
        public IEnumerable<ElementId> ConflictIds
            => Rows.Where(r => r.Conflict > 0 && r.Id != null).Select(r => r.Id);
        public IEnumerable<ElementId> DuplicateIds
            => Rows.Where(r => r.State == "duplicate" && r.Id != null).Select(r => r.Id);
    }

    /// <summary>What one pull wrote - and what it could not, said in words.</summary>
    public sealed class PullResult
    {
        public int Rows, Cells, Unchanged;
        public int NoRow, Ambiguous;
        public List<string> Errors { get; } = new List<string>();

        public string Sentence()
        {
            // With nothing written and no errors, the sentence says the source already matches
            // Revit. Cells 5 and Rows 2 give "Wrote 5 cells into 2 rows of the source".
            string line = (Cells == 0 && Errors.Count == 0)
                ? "The source already holds the Revit values"
                : "Wrote " + LinkCompat.Plural(Cells, "cell") + " into " + LinkCompat.Plural(Rows, "row") + " of the source";

            // Unchanged rows are mentioned only when something was written.
            if (Unchanged > 0 && Cells > 0) line += " · " + Unchanged + " rows unchanged";
            if (NoRow > 0) line += " · " + NoRow + " element" + (NoRow == 1 ? "" : "s") + " without a row (rows are never added)";
            if (Ambiguous > 0) line += " · " + Ambiguous + " share a key (not written)";
            if (Errors.Count > 0)
                line += " · " + Errors.Count + " failed: " + LinkCompat.Names(Errors, 3);
            return line;
        }
    }
}
