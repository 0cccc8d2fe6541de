using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using RevitElementHub.Models;

namespace RevitElementHub.Services
{
    /// <summary>
    /// The work behind each Link job - link, preview, map, validate, push, pull, re-sync, export,
    /// key schedule, re-link, unlink - on the providers, the stored links (ExcelLinkService) and
    /// LinkCompat's table. It touches no WPF type; the Link window runs it on Revit's thread.
    /// Push writes source values into the model, pull writes model values into the source.
    /// </summary>
    public class LinkEngine
    {
        /// <summary>The column an exported workbook carries the element ids in.</summary>
        public const string IdHeader = "PARAPET ID";
        public const int AllRows = 1_000_000;

        private readonly Document _doc;
        private readonly ExcelLinkService _store;

        public LinkEngine(Document doc)
        {
            _doc = doc;
            _store = new ExcelLinkService(doc);
        }

        public ExcelLinkService Store => _store;

        // ----- sources ------------------------------------------------------

        public static string SourceKind(DataLinkDefinition def)
        {
            if (def == null) return "";
            if (def.SourceType == DataSourceType.GoogleSheet) return "Google Sheet";
            return (def.FilePath ?? "").EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? "CSV" : "Excel";
        }

        public static string SourcePath(DataLinkDefinition def)
        {
            if (def == null) return "";
            return (def.SourceType == DataSourceType.GoogleSheet ? def.GoogleSheetId : def.FilePath) ?? "";
        }

        public static IDataProvider Provider(DataSourceType type, string pathOrId)
        {
            if (type == DataSourceType.File && !File.Exists(pathOrId))
                throw new InvalidOperationException(
                    LinkCompat.FriendlyFileError(new FileNotFoundException(null, pathOrId), pathOrId));
            return DataProviderFactory.GetProvider(type, pathOrId);
        }

        /// <summary>Runs a provider call, wording its failure as the app does for that kind of source.
        /// The call starts on the thread pool, so waiting for it on Revit's (UI) thread can't deadlock.</summary>
        private static T CallProvider<T>(DataSourceType type, string pathOrId, Func<IDataProvider, System.Threading.Tasks.Task<T>> call)
        {
            IDataProvider p = Provider(type, pathOrId);
            try { return System.Threading.Tasks.Task.Run(() => call(p)).GetAwaiter().GetResult(); }
            catch (Exception ex)
            {
                LinkCompat.LogError("Link source " + pathOrId, ex);
                throw new InvalidOperationException(type == DataSourceType.GoogleSheet
                    ? LinkCompat.FriendlyGoogleError(ex) : LinkCompat.FriendlyFileError(ex, pathOrId), ex);
            }
        }

        public static List<string> Tables(DataSourceType type, string pathOrId)
            => CallProvider(type, pathOrId, p => p.GetTableNamesAsync());

        public static List<string> Columns(DataSourceType type, string pathOrId, string table)
            => CallProvider(type, pathOrId, p => p.GetColumnNamesAsync(table));

        public bool Accessible(DataLinkDefinition def)
            => def != null && (def.SourceType == DataSourceType.GoogleSheet || File.Exists(def.FilePath));

        public DateTime? Modified(DataLinkDefinition def)
            => def != null && def.SourceType == DataSourceType.File && File.Exists(def.FilePath)
                ? File.GetLastWriteTime(def.FilePath) : (DateTime?)null;

        /// <summary>"never", "synced", "stale" (the file changed after the last sync) or "broken".</summary>
        public string SyncState(DataLinkInstance link, DataLinkDefinition def)
        {
            if (!Accessible(def)) return "broken";
            if (link.LastSync == null) return "never";
            DateTime? m = Modified(def);
            return m != null && m > link.LastSync ? "stale" : "synced";
        }

        public DataLinkDefinition Definition(DataLinkInstance link)
            => _store.GetLinkData().Definitions.FirstOrDefault(d => d.Id == link.DefinitionId);

        public List<(DataLinkInstance Link, DataLinkDefinition Source)> Links()
        {
            DataLinkStorage data = _store.GetLinkData();
            return data.Instances.Select(i => (i, data.Definitions.FirstOrDefault(d => d.Id == i.DefinitionId))).ToList();
        }

        // ----- the model side -----------------------------------------------

        /// <summary>Model categories with instances, by name, with their counts.</summary>
        public List<KeyValuePair<string, int>> Categories()
            => new FilteredElementCollector(_doc).WhereElementIsNotElementType().ToElements()
                .Where(e => e.Category != null && e.Category.CategoryType == CategoryType.Model && !e.ViewSpecific)
                .GroupBy(e => e.Category.Name).OrderBy(g => g.Key)
                .Select(g => new KeyValuePair<string, int>(g.Key, g.Count())).ToList();

        /// <summary>The parameter names the category's instances and their types carry.</summary>
        public List<string> Parameters(string category)
        {
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Element e in CategoryElements(category))
            {
                foreach (Parameter p in e.Parameters) names.Add(p.Definition.Name);
                if (_doc.GetElement(e.GetTypeId()) is Element t)
                    foreach (Parameter p in t.Parameters) names.Add(p.Definition.Name);
            }
            return names.ToList();
        }

        /// <summary>The parameter names a link can map to: its category's, or its key schedule rows'.</summary>
        public List<string> Parameters(DataLinkInstance link)
            => link.TargetType == "KeySchedule"
                ? Targets(link).SelectMany(e => e.Parameters.Cast<Parameter>()).Select(p => p.Definition.Name).Distinct().OrderBy(n => n).ToList()
                : Parameters(link.TargetCategory);

        private List<Element> CategoryElements(string category)
            => new FilteredElementCollector(_doc).WhereElementIsNotElementType().ToElements()
                .Where(e => e.Category != null && e.Category.Name == category && !e.ViewSpecific).ToList();

        /// <summary>The elements a link writes to: its category's instances, or its key schedule's rows.</summary>
        public List<Element> Targets(DataLinkInstance link)
        {
            if (link.TargetType == "KeySchedule")
            {
                var schedule = _doc.GetElement(link.TargetUniqueId ?? "") as ViewSchedule;
                if (schedule == null)
                    throw new InvalidOperationException("The key schedule '" + link.TargetName + "' is no longer in the model.");
                return new FilteredElementCollector(_doc, schedule.Id).ToElements().ToList();
            }
            return CategoryElements(link.TargetCategory);
        }

        public List<string> KeySchedules()
            => new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(s => !string.IsNullOrEmpty(s.KeyScheduleParameterName)).Select(s => s.Name).OrderBy(n => n).ToList();

        /// <summary>A parameter of the element, else of its type (isType tells which).</summary>
        private Parameter Find(Element e, string name, out bool isType)
        {
            isType = false;
            Parameter p = e.LookupParameter(name);
            if (p != null) return p;
            p = _doc.GetElement(e.GetTypeId())?.LookupParameter(name);
            isType = p != null;
            return p;
        }

        /// <summary>A parameter's value as the source would hold it.</summary>
        public static string RevitText(Parameter p)
        {
            if (p == null) return "";
            if (p.StorageType == StorageType.String) return LinkCompat.CleanCell(p.AsString());
            return LinkCompat.CleanCell(p.AsValueString());
        }

        /// <summary>Whether a source cell says what the parameter holds: same text, or the same number / yes-no.</summary>
        private bool Same(Parameter p, string source, string revit)
        {
            if (source == revit) return true;
            if (p == null || source.Length == 0) return false;
            int n;
            switch (p.StorageType)
            {
                case StorageType.Double:
                    double d;
                    return LinkCompat.TryParseDouble(_doc, p, source, out d) && Math.Abs(d - p.AsDouble()) < 1e-6;
                case StorageType.Integer:
                    return (RevitCompat.IsYesNo(p.Definition) ? LinkCompat.TryParseYesNo(source, out n) : LinkCompat.TryParseInt(source, out n))
                        && n == p.AsInteger();
            }
            return false;
        }

        /// <summary>Why a source cell can't be written into the parameter, else null.</summary>
        private string Invalid(Parameter p, string source)
        {
            if (p.StorageType == StorageType.String) return null;
            if (source.Length == 0) return "empty cell";
            int n; double d;
            switch (p.StorageType)
            {
                case StorageType.Integer:
                    if (RevitCompat.IsYesNo(p.Definition)) return LinkCompat.TryParseYesNo(source, out n) ? null : "not yes/no";
                    return LinkCompat.TryParseInt(source, out n) ? null : "not a whole number";
                case StorageType.Double:
                    return LinkCompat.TryParseDouble(_doc, p, source, out d) ? null : "not a number";
            }
            return null;
        }

        // ----- link.file / link.sheet -----------------------------------------

        /// <summary>Links a source (file path, or a sheet id or URL) to a category, its columns auto-matched.</summary>
        public DataLinkInstance Link(DataSourceType type, string pathOrId, string sheet, string category,
            string keyColumn, string keyParameter, SyncDirection direction)
        {
            if (type == DataSourceType.GoogleSheet) pathOrId = GoogleSheetsDataProvider.SheetId(pathOrId);
            List<string> tables = Tables(type, pathOrId);
            if (string.IsNullOrEmpty(sheet) || !tables.Contains(sheet)) sheet = tables.FirstOrDefault();
            List<string> columns = Columns(type, pathOrId, sheet);
            if (!columns.Contains(keyColumn))
                throw new InvalidOperationException("The source has no column '" + keyColumn + "' - pick the key column again.");

            DataLinkDefinition def = _store.CreateDefinition(pathOrId, type, sheet);
            def.SheetName = sheet;
            def.LastModified = DateTime.Now;
            _store.UpdateDefinition(def);

            DataLinkInstance link = _store.CreateInstance(def.Id, category, "", category);
            link.ExcelKeyColumn = keyColumn;
            link.RevitKeyParameter = keyParameter;
            link.SyncDirection = direction;
            link.Mappings = AutoMatch(link, columns);
            _store.UpdateInstance(link);
            return link;
        }

        // ----- automatch / savemap ------------------------------------------

        /// <summary>One mapping per source column other than the key and the id: the parameter
        /// of the same name (1.0), or of the same letters and digits (0.8), else unmapped.</summary>
        public List<ColumnMapping> AutoMatch(DataLinkInstance link, List<string> columns = null)
        {
            DataLinkDefinition def = Definition(link);
            columns ??= Columns(def.SourceType, SourcePath(def), def.SheetName);
            List<string> parameters = Parameters(link);
            string Loose(string s) => new string(LinkCompat.CleanHeader(s).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

            var list = new List<ColumnMapping>();
            foreach (string col in columns)
            {
                if (col == link.ExcelKeyColumn || col == IdHeader) continue;
                string exact = parameters.FirstOrDefault(p => string.Equals(LinkCompat.CleanHeader(p), LinkCompat.CleanHeader(col), StringComparison.OrdinalIgnoreCase));
                string loose = exact ?? parameters.FirstOrDefault(p => Loose(p).Length > 0 && Loose(p) == Loose(col));
                list.Add(new ColumnMapping
                {
                    ExcelColumn = col,
                    RevitParameter = loose,
                    IsEnabled = loose != null,
                    Confidence = exact != null ? 1.0 : loose != null ? 0.8 : 0
                });
            }
            return list;
        }

        public void SaveMappings(DataLinkInstance link, IEnumerable<ColumnMapping> mappings)
        {
            link.Mappings = mappings.ToList();
            _store.UpdateInstance(link);
        }

        // ----- preview / validate -------------------------------------------

        private (List<string> Columns, List<Dictionary<string, string>> Rows) ReadSource(DataLinkDefinition def, int maxRows)
        {
            if (def == null) throw new InvalidOperationException("The link's source is no longer stored in the model - use Re-link.");
            string path = SourcePath(def);
            List<string> columns = Columns(def.SourceType, path, def.SheetName);
            List<Dictionary<string, string>> rows = CallProvider(def.SourceType, path, p => p.GetDataAsync(def.SheetName, maxRows));
            return (columns, rows);
        }

        /// <summary>The source's first rows, with a MATCH column naming the element each row's key finds.</summary>
        public DataTable Preview(DataLinkInstance link, int maxRows = 100)
        {
            LinkTable table = Compare(link, maxRows, out List<string> columns);
            var dt = new DataTable();
            dt.Columns.Add("MATCH");
            foreach (string c in columns) dt.Columns.Add(c);
            foreach (LinkRow r in table.Rows.Where(r => r.Source != null))
            {
                DataRow row = dt.NewRow();
                row["MATCH"] = r.State == "matched" ? r.Label : r.StateText;
                foreach (string c in columns) row[c] = r.Source.TryGetValue(c, out var v) ? v : "";
                dt.Rows.Add(row);
            }
            return dt;
        }

        /// <summary>Every source row against its element, cell by cell, and the elements no row names.</summary>
        public LinkTable Validate(DataLinkInstance link) => Compare(link, AllRows, out _);

        private LinkTable Compare(DataLinkInstance link, int maxRows, out List<string> sourceColumns)
        {
            DataLinkDefinition def = Definition(link);
            var (columns, rows) = ReadSource(def, maxRows);
            sourceColumns = columns;
            List<Element> targets = Targets(link);
            var maps = link.Mappings.Where(m => m.IsEnabled && m.IsValid() && columns.Contains(m.ExcelColumn)).ToList();

            var table = new LinkTable { ElementsInModel = targets.Count, HasSnapshot = link.Snapshot.Count > 0 };
            table.KeyColumnMissing = !columns.Contains(link.ExcelKeyColumn ?? "");
            table.IdColumnMissing = !columns.Contains(IdHeader);
            if (!table.IdColumnMissing) table.Columns.Add(new LinkColumn { SourceColumn = IdHeader, IsId = true });
            if (!table.KeyColumnMissing)
                table.Columns.Add(new LinkColumn { SourceColumn = link.ExcelKeyColumn, Parameter = link.RevitKeyParameter, IsKey = true });
            foreach (ColumnMapping m in link.Mappings.Where(m => m.IsValid() && columns.Contains(m.ExcelColumn)))
                table.Columns.Add(new LinkColumn { SourceColumn = m.ExcelColumn, Parameter = m.RevitParameter, Enabled = m.IsEnabled, Confidence = m.Confidence });
            foreach (string c in columns.Where(c => c != IdHeader && c != link.ExcelKeyColumn && !link.Mappings.Any(m => m.IsValid() && m.ExcelColumn == c)))
                table.Columns.Add(new LinkColumn { SourceColumn = c });
            foreach (ColumnMapping m in maps)
                if (!targets.Any(e => Find(e, m.RevitParameter, out _) != null)) table.MissingParameters.Add(m.RevitParameter);

            // Elements by key text and by id.
            var byKey = new Dictionary<string, List<Element>>();
            foreach (Element e in targets)
            {
                string key = RevitText(Find(e, link.RevitKeyParameter ?? "", out _));
                if (key.Length == 0) { table.NoKeyIds.Add(e.Id); continue; }
                if (!byKey.TryGetValue(key, out var list)) byKey[key] = list = new List<Element>();
                list.Add(e);
            }
            var byId = targets.ToDictionary(e => RevitCompat.IdValue(e.Id));
            var seen = new HashSet<ElementId>();
            var keys = new HashSet<string>();

            int index = 0;
            foreach (Dictionary<string, string> src in rows)
            {
                var row = new LinkRow { Index = ++index, Source = src };
                table.Rows.Add(row);
                string idText = table.IdColumnMissing ? "" : LinkCompat.CleanCell(src[IdHeader]);
                string key = table.KeyColumnMissing ? "" : LinkCompat.CleanCell(src[link.ExcelKeyColumn]);
                Element match = null;
                if (idText.Length > 0 && long.TryParse(idText, out long idv) && byId.TryGetValue(idv, out match))
                    row.Key = idText;
                else if (key.Length == 0) { row.State = "nokey"; row.Detail = "Row " + index + " has no key"; }
                else if (!byKey.TryGetValue(key, out var found))
                {
                    row.Key = key; row.State = "noelement";
                    row.Detail = "No " + (link.TargetName ?? link.TargetCategory) + " element has " + link.RevitKeyParameter + " '" + key + "'";
                }
                else if (found.Count > 1)
                {
                    row.Key = key; row.State = "duplicate"; row.Id = found[0].Id;
                    row.Detail = found.Count + " elements share " + link.RevitKeyParameter + " '" + key + "'";
                }
                else { match = found[0]; row.Key = key; }

                if (match != null && !keys.Add(row.Key))
                {
                    row.State = "duplicate"; row.Id = match.Id;
                    row.Detail = "The key '" + row.Key + "' is repeated in the source";
                    match = null;
                }
                if (match == null)
                {
                    row.Cells = maps.Select(m => new LinkCell { Source = LinkCompat.CleanCell(src[m.ExcelColumn]), State = "noelement" }).ToArray();
                    continue;
                }
                seen.Add(match.Id);
                row.Id = match.Id; row.UniqueId = match.UniqueId; row.Label = LinkCompat.ElementLabel(match);
                link.Snapshot.TryGetValue(row.Key, out var snap);
                row.Cells = maps.Select(m => CompareCell(link, match, m, LinkCompat.CleanCell(src[m.ExcelColumn]), snap, row, table)).ToArray();
            }

            foreach (Element e in targets.Where(e => !seen.Contains(e.Id)))
            {
                string key = RevitText(Find(e, link.RevitKeyParameter ?? "", out _));
                if (key.Length > 0 && keys.Contains(key)) continue;
                table.Rows.Add(new LinkRow
                {
                    Index = ++index, Key = key, Id = e.Id, UniqueId = e.UniqueId, Label = LinkCompat.ElementLabel(e),
                    State = key.Length == 0 ? "nokey" : "norow", Detail = key.Length == 0 ? "The element has no " + link.RevitKeyParameter : "No source row for '" + key + "'",
                    Cells = maps.Select(m => new LinkCell { Revit = RevitText(Find(e, m.RevitParameter, out _)), State = "norow" }).ToArray()
                });
            }
            return table;
        }

        private LinkCell CompareCell(DataLinkInstance link, Element e, ColumnMapping m, string source,
            Dictionary<string, string> snap, LinkRow row, LinkTable table)
        {
            LinkColumn col = table.Columns.First(c => c.SourceColumn == m.ExcelColumn);
            Parameter p = Find(e, m.RevitParameter, out bool isType);
            var cell = new LinkCell { Source = source, Revit = RevitText(p) };
            if (snap != null && snap.TryGetValue(m.ExcelColumn, out var s)) cell.Snapshot = s;
            if (p == null) { cell.State = "noparam"; cell.Reason = col.Reason = "not on element"; return cell; }
            col.IsType |= isType;
            string refusal = isType ? "type parameter" : LinkCompat.WriteRefusal(_doc, e, p, m.RevitParameter);
            if (Same(p, source, cell.Revit)) { cell.State = "same"; col.Same++; return cell; }
            if (refusal != null) { cell.State = "readonly"; cell.Reason = col.Reason = refusal; return cell; }
            string bad = Invalid(p, source);
            if (bad != null) { cell.State = "invalid"; cell.Reason = bad; row.Invalid++; col.Invalid++; return cell; }

            bool sourceMoved = cell.Snapshot != null && source != cell.Snapshot;
            bool revitMoved = cell.Snapshot != null && !Same(p, cell.Snapshot, cell.Revit);
            if (sourceMoved && revitMoved) cell.State = "conflict";
            else if (sourceMoved || (cell.Snapshot == null && link.SyncDirection == SyncDirection.ToRevit)) cell.State = "push";
            else if (revitMoved || (cell.Snapshot == null && link.SyncDirection == SyncDirection.ToExcel)) cell.State = "pull";
            else cell.State = "differs";

            if (cell.State == "conflict") { row.Conflict++; col.Conflict++; }
            if (cell.State == "push" || cell.State == "differs") { row.Push++; col.Push++; }
            if (cell.State == "pull" || cell.State == "differs") { row.Pull++; col.Pull++; }
            return cell;
        }

        // ----- push / pull / resync -------------------------------------------

        /// <summary>Writes source values into the model: every pushable cell, or only those in
        /// the "push" state (re-sync both ways). Returns the result line.</summary>
        public string Push(DataLinkInstance link, LinkTable table = null, bool onlyPushState = false)
        {
            table ??= Validate(link);
            var maps = MapsOf(link, table);
            int cells = 0; var rowsWritten = new HashSet<ElementId>(); var errors = new List<string>();
            LinkCompat.InTransaction(_doc, "Link: push " + link.Name, () =>
            {
                foreach (LinkRow r in table.Rows.Where(r => r.State == "matched"))
                {
                    Element e = _doc.GetElement(r.Id);
                    for (int i = 0; i < maps.Count; i++)
                    {
                        LinkCell c = r.Cells[i];
                        if (onlyPushState ? c.State != "push" : !c.CanPush) continue;
                        if (LinkCompat.TrySet(_doc, e.LookupParameter(maps[i].RevitParameter), c.Source, out string error))
                        {
                            cells++; rowsWritten.Add(r.Id);
                            c.Revit = c.Source; c.State = "same";
                        }
                        else errors.Add(r.Key + " · " + maps[i].ExcelColumn + ": " + error);
                    }
                }
            });
            Remember(link, table, maps);
            string line = cells == 0 && errors.Count == 0
                ? "The model already holds the source values"
                : "Wrote " + LinkCompat.Plural(cells, "value") + " into " + LinkCompat.Plural(rowsWritten.Count, "element");
            if (table.NoElement > 0) line += " · " + table.NoElement + " row" + (table.NoElement == 1 ? "" : "s") + " without element";
            if (errors.Count > 0) line += " · " + errors.Count + " failed: " + LinkCompat.Names(errors, 3);
            return line;
        }

        /// <summary>Writes model values into the source by key: every pullable cell, or only those
        /// in the "pull" state (re-sync both ways).</summary>
        public PullResult Pull(DataLinkInstance link, LinkTable table = null, bool onlyPullState = false)
        {
            DataLinkDefinition def = Definition(link);
            table ??= Validate(link);
            var maps = MapsOf(link, table);
            var result = new PullResult { NoRow = table.NoRow, Ambiguous = table.Duplicates };
            var pending = new List<(LinkRow Row, string KeyColumn, Dictionary<string, string> Update)>();
            foreach (LinkRow r in table.Rows.Where(r => r.State == "matched"))
            {
                string keyColumn = !table.IdColumnMissing && LinkCompat.CleanCell(r.Source[IdHeader]) == r.Key ? IdHeader : link.ExcelKeyColumn;
                var update = new Dictionary<string, string> { [keyColumn] = r.Source[keyColumn] };
                for (int i = 0; i < maps.Count; i++)
                    if (onlyPullState ? r.Cells[i].State == "pull" : r.Cells[i].CanPull)
                        update[maps[i].ExcelColumn] = r.Cells[i].Revit;
                if (update.Count == 1) result.Unchanged++;
                else pending.Add((r, keyColumn, update));
            }
            if (def.SourceType == DataSourceType.File && LinkCompat.IsLocked(def.FilePath))
                throw new InvalidOperationException(LinkCompat.FriendlyFileError(new IOException("sharing violation"), def.FilePath));
            foreach (var group in pending.GroupBy(x => x.KeyColumn))
            {
                bool ok = CallProvider(def.SourceType, SourcePath(def), p => p.UpdateDataAsync(def.SheetName, group.Select(x => x.Update).ToList(), group.Key));
                if (!ok) { result.Errors.Add(def.FileName + " could not be written"); continue; }
                foreach (var x in group)
                {
                    result.Rows++; result.Cells += x.Update.Count - 1;
                    for (int i = 0; i < maps.Count; i++)
                        if (x.Update.ContainsKey(maps[i].ExcelColumn)) { x.Row.Cells[i].Source = x.Row.Cells[i].Revit; x.Row.Cells[i].State = "same"; }
                }
            }
            Remember(link, table, maps);
            return result;
        }

        /// <summary>Re-sync by the link's direction: source → Revit pushes, Revit → source pulls,
        /// both ways pushes what changed in the source and pulls what changed in the model since
        /// the last sync, and leaves conflicts and undecided differences to the user.</summary>
        public string Resync(DataLinkInstance link)
        {
            LinkTable table = Validate(link);
            switch (link.SyncDirection)
            {
                case SyncDirection.ToRevit: return Push(link, table);
                case SyncDirection.ToExcel: return Pull(link, table).Sentence();
            }
            int open = table.Rows.Where(r => r.State == "matched")
                .Sum(r => r.Cells.Count(c => c.State == "conflict" || c.State == "differs"));
            string pushed = Push(link, table, true);
            string pulled = Pull(link, table, true).Sentence();
            return pushed + " · " + pulled + (open > 0 ? " · " + LinkCompat.Plural(open, "cell") + " left to decide" : "");
        }

        /// <summary>The mappings push and pull write; a source with neither its key column nor an id column is refused.</summary>
        private static List<ColumnMapping> MapsOf(DataLinkInstance link, LinkTable table)
        {
            if (table.KeyColumnMissing && table.IdColumnMissing)
                throw new InvalidOperationException("The source has no column '" + link.ExcelKeyColumn + "' - pick the key column again.");
            return link.Mappings.Where(m => m.IsEnabled && m.IsValid()
                && table.Columns.Any(c => c.SourceColumn == m.ExcelColumn && !c.IsKey && !c.IsId)).ToList();
        }

        /// <summary>Keeps what both sides now agree on as the snapshot, and the time of this sync.</summary>
        private void Remember(DataLinkInstance link, LinkTable table, List<ColumnMapping> maps)
        {
            foreach (LinkRow r in table.Rows.Where(r => r.State == "matched"))
            {
                if (!link.Snapshot.TryGetValue(r.Key, out var snap)) link.Snapshot[r.Key] = snap = new Dictionary<string, string>();
                for (int i = 0; i < maps.Count; i++)
                    if (r.Cells[i].State == "same") snap[maps[i].ExcelColumn] = r.Cells[i].Source;
            }
            link.LastSync = DateTime.Now;
            _store.UpdateInstance(link);
        }

        // ----- export -------------------------------------------------------

        /// <summary>Writes the link's elements to a new workbook: id, key and each mapped parameter,
        /// under the source's column names, so the workbook links back in (round trip).</summary>
        public int Export(DataLinkInstance link, string path)
        {
            List<Element> targets = Targets(link);
            var maps = link.Mappings.Where(m => m.IsEnabled && m.IsValid()).ToList();
            using (var wb = new XLWorkbook())
            {
                string name = new string((link.TargetName ?? link.TargetCategory ?? "Link").Where(ch => "[]*?/\\:".IndexOf(ch) < 0).ToArray());
                IXLWorksheet ws = wb.Worksheets.Add(name.Length > 31 ? name.Substring(0, 31) : name.Length == 0 ? "Link" : name);
                ws.Cell(1, 1).Value = IdHeader;
                ws.Cell(1, 2).Value = link.ExcelKeyColumn;
                for (int i = 0; i < maps.Count; i++) ws.Cell(1, i + 3).Value = maps[i].ExcelColumn;
                int row = 2;
                foreach (Element e in targets)
                {
                    ws.Cell(row, 1).Value = RevitCompat.IdValue(e.Id).ToString();
                    ws.Cell(row, 2).Value = RevitText(Find(e, link.RevitKeyParameter ?? "", out _));
                    for (int i = 0; i < maps.Count; i++) ws.Cell(row, i + 3).Value = RevitText(Find(e, maps[i].RevitParameter, out _));
                    row++;
                }
                ws.Row(1).Style.Font.Bold = true;
                try { wb.SaveAs(path); }
                catch (Exception ex) { throw new InvalidOperationException(LinkCompat.FriendlyFileError(ex, path), ex); }
            }
            return targets.Count;
        }

        // ----- keyschedule / relink / unlink ----------------------------------

        /// <summary>Points the link at a key schedule's rows instead of a category's instances.</summary>
        public void TargetKeySchedule(DataLinkInstance link, string scheduleName)
        {
            var schedule = new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .FirstOrDefault(s => s.Name == scheduleName && !string.IsNullOrEmpty(s.KeyScheduleParameterName));
            if (schedule == null) throw new InvalidOperationException("No key schedule named '" + scheduleName + "' in this model.");
            link.TargetType = "KeySchedule";
            link.TargetName = schedule.Name;
            link.TargetUniqueId = schedule.UniqueId;
            link.RevitKeyParameter = "Key Name";
            link.Snapshot.Clear();
            _store.UpdateInstance(link);
        }

        /// <summary>Moves the link's source to another file or sheet, keeping key, mappings and snapshot.</summary>
        public void Relink(DataLinkInstance link, string pathOrId, string sheet = null)
        {
            DataLinkDefinition def = Definition(link);
            if (def.SourceType == DataSourceType.GoogleSheet) pathOrId = GoogleSheetsDataProvider.SheetId(pathOrId);
            List<string> tables = Tables(def.SourceType, pathOrId);
            def.FilePath = pathOrId;
            if (def.SourceType == DataSourceType.GoogleSheet) def.GoogleSheetId = pathOrId;
            def.SheetName = sheet != null && tables.Contains(sheet) ? sheet
                : tables.Contains(def.SheetName ?? "") ? def.SheetName : tables.FirstOrDefault();
            def.LastModified = DateTime.Now;
            _store.UpdateDefinition(def);
        }

        /// <summary>Removes the link, and its source when no other link reads it. The model's values stay.</summary>
        public void Unlink(DataLinkInstance link)
        {
            _store.DeleteInstance(link.Id);
            if (!_store.GetLinkData().Instances.Any(i => i.DefinitionId == link.DefinitionId))
                _store.DeleteDefinition(link.DefinitionId);
        }
    }
}
