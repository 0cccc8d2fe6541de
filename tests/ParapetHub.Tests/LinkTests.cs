/*
 * Runs the Link jobs of LinkEngine end to end, the way the Link window calls them. Each test
 * builds the three-wall model from Walls() and writes a source file into its own temp folder
 * through Xlsx or Csv. It links that file, usually with LinkWalls, which keys Mark to Mark. It
 * then drives Preview, Validate, Push, Pull, Resync, Export or Relink, and checks the model
 * through Param and the file through Cell. Links are stored in the Document, so a new LinkEngine
 * over the same model sees earlier links. The Google test points the engine at a local
 * SheetsServer through environment variables and a sign-in folder.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ClosedXML.Excel;
using GoogleSheetsStandIn;
using RevitElementHub.Models;
using RevitElementHub.Services;
using Xunit;

namespace ParapetHub.Tests;

/// <summary>The Link jobs through LinkEngine and the providers, as the Link window calls them, on
/// a small model of walls and on .xlsx / .csv files and a stand-in Google Sheet made for the run.</summary>
public class LinkTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so every test gets its own folder. Dispose
    /// deletes it and swallows errors, so a file still held open cannot fail the run.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("parapet-link-").FullName;
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    /// <summary>
    /// Builds three walls, W1 to W3, with a text, a yes/no and an integer parameter. Ratings are
    /// 30, 60 and 90, layers are 1, 2 and 3, and only W2 is load bearing. Many assertions below
    /// rely on these starting values.
    /// </summary>
    static Document Walls()
    {
        var doc = new Document("Link model");
        doc.Instance(BuiltInCategory.OST_Walls, "Basic Wall", "Generic", "W1").With("Fire Rating", "30").With("Load Bearing", false).With("Layers", 1);
        doc.Instance(BuiltInCategory.OST_Walls, "Basic Wall", "Generic", "W2").With("Fire Rating", "60").With("Load Bearing", true).With("Layers", 2);
        doc.Instance(BuiltInCategory.OST_Walls, "Basic Wall", "Generic", "W3").With("Fire Rating", "90").With("Load Bearing", false).With("Layers", 3);
        return doc;
    }

    /// <summary>
    /// Finds the one element whose built-in Mark equals mark; Single throws if there is none or
    /// more than one. It returns the named parameter as the engine's own text form, so a true
    /// yes/no reads "Yes".
    /// </summary>
    static string Param(Document doc, string mark, string name) =>
        LinkEngine.RevitText(doc.Elements.Single(e => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() == mark).LookupParameter(name));

    /// <summary>
    /// Row 0 holds the headers, and values go to 1-based cells of a tab named "Walls". The first
    /// test checks that this tab name is stored as the source's SheetName.
    /// </summary>
    string Xlsx(string name, params string[][] rows)
    {
        string path = Path.Combine(_dir, name);
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Walls");
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++) ws.Cell(r + 1, c + 1).Value = rows[r][c];
        wb.SaveAs(path);
        return path;
    }

    /// <summary>
    /// Reopens the file on every call, so it reads what the engine last saved; row and column are
    /// 1-based on the first worksheet.
    /// </summary>
    static string Cell(string path, int row, int col) { using var wb = new XLWorkbook(path); return wb.Worksheet(1).Cell(row, col).GetString(); }

    string Csv(string name, params string[] lines) { string p = Path.Combine(_dir, name); File.WriteAllLines(p, lines); return p; }

    /// <summary>
    /// Passes a null sheet name, the Walls category, key column Mark and key parameter Mark. The
    /// direction defaults to both ways.
    /// </summary>
    static DataLinkInstance LinkWalls(LinkEngine e, string path, SyncDirection dir = SyncDirection.Bidirectional) =>
        e.Link(DataSourceType.File, path, null, "Walls", "Mark", "Mark", dir);

    [Fact]
    public void Link_file_stores_the_link_with_its_columns_matched_and_unlink_removes_it()
    {
        var doc = Walls(); var e = new LinkEngine(doc);
        // Headers differ from the parameter names in case and spacing. "fire rating" maps to Fire
        // Rating at confidence 1 and "LoadBearing" to Load Bearing at 0.8. Notes finds no
        // parameter (empty name, 0), and the key column itself gets no mapping.
        string path = Xlsx("walls.xlsx", new[] { "Mark", "fire rating", "LoadBearing", "Notes" }, new[] { "W1", "30", "no", "x" });
        var link = LinkWalls(e, path);

        // A second engine over the same document finds the link, so the link lives in the model
        // rather than in e.
        var stored = new LinkEngine(doc).Links().Single();
        Assert.Equal(("Walls", "Mark", "Mark", "Walls"), (stored.Link.TargetCategory, stored.Link.ExcelKeyColumn, stored.Link.RevitKeyParameter, stored.Source.SheetName));
        Assert.Equal(("Excel", path, "LNK-001"), (LinkEngine.SourceKind(stored.Source), LinkEngine.SourcePath(stored.Source), stored.Link.Code));
        Assert.Equal(new[] { "fire rating→Fire Rating 1", "LoadBearing→Load Bearing 0.8", "Notes→ 0" },
            stored.Link.Mappings.Select(m => $"{m.ExcelColumn}→{m.RevitParameter} {m.Confidence}"));
        // A link that has never been synced reports "never"; a null source gives an empty kind and
        // path.
        Assert.Equal("never", e.SyncState(stored.Link, stored.Source));
        Assert.Equal(("", ""), (LinkEngine.SourceKind(null), LinkEngine.SourcePath(null)));

        e.Unlink(link);
        Assert.Empty(e.Links());
        // Removing the only link also drops its source definition.
        Assert.Empty(e.Store.GetLinkData().Definitions);

        // Codes stay unique once an earlier link and its source are gone.
        var first = LinkWalls(e, path); LinkWalls(e, Xlsx("b.xlsx", new[] { "Mark" })); e.Unlink(first);
        // With nothing stored, first takes LNK-001 again and b.xlsx takes LNK-002. After first is
        // removed, c.xlsx gets LNK-003 and not the freed 001, and its source code follows the same
        // way.
        LinkWalls(e, Xlsx("c.xlsx", new[] { "Mark" }));
        Assert.Equal(new[] { "LNK-002 SRC-002", "LNK-003 SRC-003" }, e.Links().Select(l => l.Link.Code + " " + l.Source.Code));
    }

    [Fact]
    public void Stored_links_round_trip_through_the_models_extensible_storage()
    {
        // Works one layer below LinkEngine, creating a definition and an instance directly on the
        // store.
        var doc = Walls(); var store = new ExcelLinkService(doc);
        var def = store.CreateDefinition(Path.Combine(_dir, "a.csv"));
        var inst = store.CreateInstance(def.Id, "Walls", "", "Walls");
        inst.Mappings.Add(new ColumnMapping { ExcelColumn = "A", RevitParameter = "Comments" });
        inst.Snapshot["W1"] = new() { ["A"] = "x" };
        inst.SyncDirection = SyncDirection.ToRevit;
        // Saves the mappings, the snapshot (element key, then column, then value) and the
        // direction onto the stored instance.
        store.UpdateInstance(inst);

        // A fresh service reads the link back, nested snapshot included.
        var back = new ExcelLinkService(doc).GetLinkData();
        Assert.Equal(("SRC-001", "a.csv"), (back.Definitions.Single().Code, back.Definitions.Single().FileName));
        var i = back.Instances.Single();
        Assert.Equal(("Comments", "x", SyncDirection.ToRevit), (i.Mappings.Single().RevitParameter, i.Snapshot["W1"]["A"], i.SyncDirection));
        // Asking again for the same path in a different letter case returns the existing
        // definition instead of adding one.
        Assert.Equal(def.Id, store.CreateDefinition(Path.Combine(_dir, "A.CSV")).Id);

        // Links stored in a form that can't be read are not overwritten by the next change.
        var ds = doc.Elements.OfType<DataStorage>().Single();
        var schema = Schema.Lookup(new Guid("A1B2C3D4-E5F6-4A5B-8C9D-0E1F2A3B4C5D"));
        ds.GetEntity(schema).Set("ExcelLinks", "{\"Definitions\": 1}");
        Assert.Throws<InvalidOperationException>(() => store.CreateDefinition(Path.Combine(_dir, "b.csv")));
        Assert.Equal("{\"Definitions\": 1}", ds.GetEntity(schema).Get<string>("ExcelLinks"));
    }

    [Fact]
    public void Preview_names_the_element_of_each_row_and_automatch_savemap_keep_the_mapping()
    {
        var doc = Walls(); var e = new LinkEngine(doc);
        // The three rows cover an element that exists (W2), a key with no element (W9) and an
        // empty key.
        var link = LinkWalls(e, Xlsx("w.xlsx", new[] { "Mark", "Fire Rating" }, new[] { "W2", "60" }, new[] { "W9", "10" }, new[] { "", "5" }));
        // Preview puts a MATCH column ahead of the source columns, naming the matched element by
        // type, mark and id.
        var dt = e.Preview(link);
        Assert.Equal(new[] { "MATCH", "Mark", "Fire Rating" }, dt.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(new[] { "Generic W2 (id 1002)", "No element", "No key" }, dt.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["MATCH"]));

        // AutoMatch yields one mapping, for Fire Rating. Editing it and passing it to SaveMappings
        // stores the edit on the link.
        var maps = e.AutoMatch(link);
        maps.Single().RevitParameter = "Comments";
        e.SaveMappings(link, maps);
        Assert.Equal("Comments", e.Links().Single().Link.Mappings.Single().RevitParameter);
    }

    [Fact]
    public void Validate_gives_each_cell_its_state_and_each_row_its_match()
    {
        var doc = Walls(); var e = new LinkEngine(doc);
        var link = LinkWalls(e, Xlsx("w.xlsx",
            new[] { "Mark", "Fire Rating", "Load Bearing", "Layers" },
            new[] { "W1", "30", "No", "1" },        // same
            new[] { "W2", "61", "yes", "2.0" },     // differs, same, same
            new[] { "W3", "90", "maybe", "3.5" },   // same, invalid, invalid
            new[] { "W7", "1", "", "" }));          // no element
        // Compares each mapped cell with the model. "No" and "yes" equal the yes/no values and
        // "2.0" counts as the whole number 2, while "61" differs. "maybe" and "3.5" fail to parse,
        // and W7 finds no wall.
        var t = e.Validate(link);

        Assert.Equal(new[] { "same same same", "differs same same", "same invalid invalid", "noelement noelement noelement" },
            t.Rows.Select(r => string.Join(" ", r.Cells.Select(c => c.State))));
        // With no snapshot yet, the one differing cell counts both as a push and as a pull, as the
        // summary at 130 shows.
        Assert.Equal(new[] { "In sync", "1 to push · 1 to pull", "2 invalid", "No element" }, t.Rows.Select(r => r.StateText));
        Assert.Equal("No Walls element has Mark 'W7'", t.Rows[3].Detail);
        Assert.Equal("3 matched · 1 to push · 1 to pull · 2 invalid · 1 without element", t.Summary);
        Assert.Equal(("not yes/no", "not a whole number"), (t.Rows[2].Cells[1].Reason, t.Rows[2].Cells[2].Reason));
        // Each enabled column carries a state: Fire Rating differs, and Load Bearing and Layers
        // are invalid.
        Assert.Equal(new[] { "differs", "invalid", "invalid" }, t.Columns.Where(c => c.Enabled).Select(c => c.State));
        // The source has a key column but no PARAPET ID column; Export adds that column.
        Assert.True(t.IdColumnMissing); Assert.False(t.KeyColumnMissing);
    }

    [Fact]
    public void Push_writes_source_values_into_the_model_and_pull_writes_model_values_into_the_csv()
    {
        var doc = Walls(); var e = new LinkEngine(doc);
        // W1 changes two values. W2 has an empty Load Bearing, which push leaves alone, and W3
        // already matches, giving 2 values into 1 element.
        string csv = Csv("w.csv", "Mark,Fire Rating,Load Bearing", "W1,45,yes", "W2,60,", "W3,90,no");
        var link = LinkWalls(e, csv);
        Assert.Equal("Wrote 2 values into 1 element", e.Push(link));
        Assert.Equal(("45", "Yes"), (Param(doc, "W1", "Fire Rating"), Param(doc, "W1", "Load Bearing")));
        // A second push finds nothing left to write.
        Assert.Equal("The model already holds the source values", e.Push(link));
        // Model edits go inside a started and committed Transaction, as Revit requires.
        var tr = new Transaction(doc); tr.Start();
        doc.Elements.Single(x => x.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() == "W3").LookupParameter("Fire Rating").Set("120");
        tr.Commit();
        // Pull writes W3's 120 and fills W2's empty cell with "Yes", 2 cells in 2 rows, with W1
        // unchanged. Cells that already equal the model keep their typed text ("yes", "no"), and
        // the header and row order stay as they were.
        var pulled = e.Pull(link);
        Assert.Equal("Wrote 2 cells into 2 rows of the source · 1 rows unchanged", pulled.Sentence());
        Assert.Equal(new[] { "Mark,Fire Rating,Load Bearing", "W1,45,yes", "W2,60,Yes", "W3,120,no" }, File.ReadAllLines(csv));
        Assert.Equal("The source already holds the Revit values", e.Pull(link).Sentence());
    }

    [Fact]
    public void Resync_follows_the_direction_and_both_ways_moves_only_what_changed_since_the_last_sync()
    {
        var doc = Walls(); var e = new LinkEngine(doc);
        string path = Xlsx("w.xlsx", new[] { "Mark", "Fire Rating" }, new[] { "W1", "31" }, new[] { "W2", "61" });
        // In the ToRevit direction, Resync acts as a push: 31 and 61 go into W1 and W2.
        var toRevit = LinkWalls(e, path, SyncDirection.ToRevit);
        Assert.Equal("Wrote 2 values into 2 elements", e.Resync(toRevit));
        Assert.Equal("31", Param(doc, "W1", "Fire Rating"));

        string path2 = Xlsx("w2.xlsx", new[] { "Mark", "Fire Rating" }, new[] { "W1", "1" }, new[] { "W3", "3" });
        // In the ToExcel direction it acts as a pull. The W1 row gets the model's 31 and the W3
        // row gets 90. W2 has no row and none is added, and the model is not touched.
        var toSource = LinkWalls(e, path2, SyncDirection.ToExcel);
        Assert.Equal("Wrote 2 cells into 2 rows of the source · 1 element without a row (rows are never added)", e.Resync(toSource));
        Assert.Equal(("31", "90", "31"), (Cell(path2, 2, 2), Cell(path2, 3, 2), Param(doc, "W1", "Fire Rating")));

        // Both ways: the source changed W1, the model changed W2, both changed nothing else.
        var both = e.Links().Single(l => l.Link.Id == toRevit.Id).Link;
        both.SyncDirection = SyncDirection.Bidirectional;
        using (var wb = new XLWorkbook(path)) { wb.Worksheet(1).Cell(2, 2).Value = "32"; wb.Save(); }
        var tr = new Transaction(doc); tr.Start();
        doc.Elements.Single(x => x.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() == "W2").LookupParameter("Fire Rating").Set("62");
        tr.Commit();
        Assert.Equal(new[] { "push", "pull" }, e.Validate(both).Rows.Take(2).Select(r => r.Cells[0].State));
        e.Resync(both);
        Assert.Equal(("32", "62"), (Param(doc, "W1", "Fire Rating"), Cell(path, 3, 2)));

        // A cell changed on both sides is a conflict that re-sync leaves.
        using (var wb = new XLWorkbook(path)) { wb.Worksheet(1).Cell(2, 2).Value = "33"; wb.Save(); }
        tr = new Transaction(doc); tr.Start();
        doc.Elements.Single(x => x.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() == "W1").LookupParameter("Fire Rating").Set("34");
        tr.Commit();
        Assert.EndsWith("1 cell left to decide", e.Resync(both));
        Assert.Equal(("34", "33"), (Param(doc, "W1", "Fire Rating"), Cell(path, 2, 2)));
    }

    [Fact]
    public void Export_writes_a_workbook_that_links_back_by_id_and_relink_moves_the_source()
    {
        var doc = Walls(); var e = new LinkEngine(doc);
        // "Rating" does not auto-match, so the mapping is set and enabled by hand, then saved.
        var link = LinkWalls(e, Xlsx("w.xlsx", new[] { "Mark", "Rating" }, new[] { "W1", "30" }));
        link.Mappings[0].RevitParameter = "Fire Rating"; link.Mappings[0].IsEnabled = true;
        e.SaveMappings(link, link.Mappings);
        string out1 = Path.Combine(_dir, "export.xlsx");
        // With three walls and three columns, Export returns 3. The first column is PARAPET ID,
        // and W1's row carries its element id 1001.
        Assert.Equal(3, e.Export(link, out1));
        Assert.Equal(("PARAPET ID", "Mark", "Rating", "1001", "W1", "30"), (Cell(out1, 1, 1), Cell(out1, 1, 2), Cell(out1, 1, 3), Cell(out1, 2, 1), Cell(out1, 2, 2), Cell(out1, 2, 3)));

        // Relink points the link's source at the exported file.
        e.Relink(link, out1);
        Assert.Equal(out1, e.Definition(link).FilePath);
        // W2's row gets a new Mark and a rating of 75. Validate still matches all 3 rows through
        // the PARAPET ID column, so Push writes 75 to the element still marked W2 in the model.
        using (var wb = new XLWorkbook(out1)) { wb.Worksheet(1).Cell(3, 2).Value = "W2-renamed"; wb.Worksheet(1).Cell(3, 3).Value = "75"; wb.Save(); }
        var t = e.Validate(link);
        Assert.Equal(3, t.Matched);
        Assert.Equal("PARAPET ID", t.Columns[0].Header);
        e.Push(link, t);
        Assert.Equal("75", Param(doc, "W2", "Fire Rating"));
    }

    [Fact]
    public void Key_schedule_target_reads_and_writes_the_schedule_rows()
    {
        var doc = Walls(); var e = new LinkEngine(doc);
        // The key schedule's rows are wall-category elements owned by the schedule view, with Key
        // Name A and B and an empty Finish.
        var ks = doc.Add(new ViewSchedule(doc) { Name = "Wall Style Key", KeyScheduleParameterName = "Wall Style" });
        foreach (var k in new[] { "A", "B" })
            doc.Add(new Element(doc) { Category = doc.Cat(BuiltInCategory.OST_Walls), OwnerViewId = ks.Id }).With("Key Name", k).With("Finish", "");
        // The window offers the category's instance parameters as the key, so the link keys on Mark.
        var link = e.Link(DataSourceType.File, Csv("k.csv", "Key,Finish", "A,Paint", "B,Tile", "C,Stone"), null, "Walls", "Key", "Mark", SyncDirection.ToRevit);
        Assert.Equal(new[] { "Wall Style Key" }, e.KeySchedules());
        // After the link is retargeted to the schedule, source rows A and B find schedule rows and
        // C finds none: 2 values written and 1 row without an element.
        e.TargetKeySchedule(link, "Wall Style Key");
        e.SaveMappings(link, e.AutoMatch(link));
        Assert.Equal("Wrote 2 values into 2 elements · 1 row without element", e.Push(link));
        Assert.Equal(new[] { "Paint", "Tile" }, doc.Elements.Where(x => x.OwnerViewId == ks.Id).Select(x => x.LookupParameter("Finish").AsString()));
        // An unknown schedule name throws instead of leaving the link unchanged.
        Assert.Equal("No key schedule named 'Nope' in this model.", Assert.Throws<InvalidOperationException>(() => e.TargetKeySchedule(link, "Nope")).Message);
    }

    [Fact]
    public void Each_tab_of_a_workbook_is_a_source_of_its_own_and_links_to_one_tab_share_it()
    {
        var doc = Walls(); var e = new LinkEngine(doc);
        string path = Xlsx("two.xlsx", new[] { "Mark", "Fire Rating" }, new[] { "W1", "31" });
        // Adds a second tab, "Other", to the same workbook.
        using (var wb = new XLWorkbook(path)) { var ws = wb.Worksheets.Add("Other"); ws.Cell(1, 1).Value = "Mark"; wb.Save(); }
        var walls = e.Link(DataSourceType.File, path, "Walls", "Walls", "Mark", "Mark", SyncDirection.ToRevit);
        var other = e.Link(DataSourceType.File, path, "Other", "Walls", "Mark", "Mark", SyncDirection.ToRevit);
        // Links the Walls tab again. It reuses the first definition, so the workbook gives two
        // definitions, one per tab.
        var again = e.Link(DataSourceType.File, path, "Walls", "Walls", "Mark", "Mark", SyncDirection.ToRevit);
        Assert.Equal(("Walls", "Other", walls.DefinitionId), (e.Definition(walls).SheetName, e.Definition(other).SheetName, again.DefinitionId));
        Assert.Equal(2, e.Store.GetLinkData().Definitions.Count);
        Assert.Equal("Wrote 1 value into 1 element", e.Push(walls));
    }

    [Fact]
    public void Push_and_pull_refuse_a_source_that_lost_its_key_column_and_has_no_id_column()
    {
        var doc = Walls(); var e = new LinkEngine(doc);
        string csv = Csv("w.csv", "Mark,Fire Rating", "W1,45");
        var link = LinkWalls(e, csv);
        // Renames the key column after linking. With no PARAPET ID column either, both Push and
        // Pull refuse with the same message.
        File.WriteAllLines(csv, new[] { "Tag,Fire Rating", "W1,45" });
        Assert.Equal("The source has no column 'Mark' - pick the key column again.", Assert.Throws<InvalidOperationException>(() => e.Push(link)).Message);
        Assert.Equal("The source has no column 'Mark' - pick the key column again.", Assert.Throws<InvalidOperationException>(() => e.Pull(link)).Message);
    }

    [Fact]
    public void Google_sheet_link_reads_and_writes_through_the_sheets_api_after_sign_in()
    {
        using var server = new SheetsServer();
        // The engine reads the Sheets API and sign-in base addresses from these variables; here
        // they point at the local server.
        Environment.SetEnvironmentVariable("PARAPET_SHEETS_API", server.ApiBase);
        Environment.SetEnvironmentVariable("PARAPET_GOOGLE_AUTH", server.AuthBase);
        // Sign-in files live in _dir, and SignOut clears any token cached there.
        GoogleSignIn.Folder = _dir; GoogleSignIn.SignOut();
        var doc = Walls(); var e = new LinkEngine(doc);
        var tab = server.Tab("sheet-1", "Walls");
        // The tab has a header, W1 with 45, and W2 with no rating cell.
        tab.AddRange(new[] { new List<string> { "Mark", "Fire Rating" }, new() { "W1", "45" }, new() { "W2" } });

        // Without client_secret.json in the sign-in folder, linking fails before any request is
        // sent.
        Assert.Equal("Google sign-in is not set up on this computer (client_secret.json missing).",
            Assert.Throws<InvalidOperationException>(() => e.Link(DataSourceType.GoogleSheet, "sheet-1", null, "Walls", "Mark", "Mark", SyncDirection.Bidirectional)).Message);
        File.WriteAllText(Path.Combine(_dir, "client_secret.json"), "{\"installed\":{\"client_id\":\"id\",\"client_secret\":\"secret\"}}");
        // Stores a long-expired token along with the server's refresh token, so the first call has
        // to refresh before it reads.
        new Google.Apis.Util.Store.FileDataStore(Path.Combine(_dir, "google-token"), true).StoreAsync("user",
            new Google.Apis.Auth.OAuth2.Responses.TokenResponse { AccessToken = "old", RefreshToken = SheetsServer.RefreshToken, ExpiresInSeconds = 1, IssuedUtc = new DateTime(2020, 1, 1) }).Wait();

        // A full sheet URL is accepted, and the sheet id is taken from it.
        var link = e.Link(DataSourceType.GoogleSheet, "https://docs.google.com/spreadsheets/d/sheet-1/edit#gid=0", null, "Walls", "Mark", "Mark", SyncDirection.Bidirectional);
        Assert.Equal(("Google Sheet", "sheet-1", "Walls"), (LinkEngine.SourceKind(e.Definition(link)), LinkEngine.SourcePath(e.Definition(link)), e.Definition(link).SheetName));
        // Pull writes the model's 30 over W1's 45 and fills W2's empty cell with 60. W3 has no
        // row.
        Assert.Equal("Wrote 2 cells into 2 rows of the source · 1 element without a row (rows are never added)", e.Pull(link).Sentence());
        Assert.Equal(new[] { "W2", "60" }, tab[2]);
        // Setting the server's cell back to 45 changes the source, so Push writes one value into
        // W1.
        tab[1][1] = "45";
        Assert.Equal("Wrote 1 value into 1 element", e.Push(link));
        Assert.Equal("45", Param(doc, "W1", "Fire Rating"));

        // An unknown sheet id comes back as the server's 404, turned into a readable message.
        Assert.Equal("Google Sheet not found (404) - check the id or URL.",
            Assert.Throws<InvalidOperationException>(() => LinkEngine.Tables(DataSourceType.GoogleSheet, "missing")).Message);
    }

    [Fact]
    public void Sources_with_blank_or_repeated_headers_keep_every_column_in_place_and_a_missing_file_says_so()
    {
        // The header row has a blank name and a repeated name; the xlsx version also pads the
        // repeat with spaces.
        string csv = Csv("h.csv", "Mark,,Width,Width", "W1,a,1,2");
        string xlsx = Xlsx("h.xlsx", new[] { "Mark", "", "Width", " Width " }, new[] { "W1", "a", "1", "2" });
        // Both providers name the blank header after its column letter ("Column B") and the second
        // Width "Width (2)".
        foreach (var p in new IDataProvider[] { new CsvDataProvider(csv), new ExcelDataProvider(xlsx) })
        {
            var row = p.GetDataAsync(p is CsvDataProvider ? null : "Walls").Result.Single();
            Assert.Equal("Mark=W1 Column B=a Width=1 Width (2)=2", string.Join(" ", row.Select(kv => kv.Key + "=" + kv.Value)));
            // Keys on the renamed "Width (2)" column: the row whose value is "2" gets "b" in
            // Column B.
            Assert.True(p.WriteColumnToSourceAsync("Walls", "Width (2)", "Column B", new() { ["2"] = "b" }).Result);
            Assert.Equal("b", p.GetDataAsync("Walls").Result.Single()["Column B"]);
        }
        // The CSV header line is written back as it was; names made up on read are not saved.
        Assert.Equal("Mark,,Width,Width", File.ReadLines(csv).First());

        var e = new LinkEngine(Walls());
        string gone = Path.Combine(_dir, "gone.xlsx");
        // A missing file fails at link time, naming both the file and its folder.
        Assert.Equal($"gone.xlsx is not at {_dir} any more - use Re-link.",
            Assert.Throws<InvalidOperationException>(() => LinkWalls(e, gone)).Message);
        Assert.Equal("The source has no column 'Mark' - pick the key column again.",
            Assert.Throws<InvalidOperationException>(() => LinkWalls(e, Csv("k.csv", "Id,Width", "1,2"))).Message);
        // A definition whose file is gone reports "broken".
        Assert.Equal("broken", e.SyncState(new DataLinkInstance(), new DataLinkDefinition { FilePath = gone }));
    }

    [Fact]
    public void A_workbook_opened_through_a_temp_copy_is_saved_to_the_users_file_by_the_key_as_read()
    {
        // The second key is padded with spaces.
        string path = Xlsx("f.xlsx", new[] { "Mark", "Note" }, new[] { "W1", "a" }, new[] { " W2 ", "b" });
        using (var wb = new XLWorkbook(path)) { wb.Worksheet(1).Range("A1:B3").CreateTable(); wb.Save(); }
        // A sheet autofilter over a table makes ClosedXML refuse the file, so the provider reads
        // a copy with the filter stripped.
        using (var pkg = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(path, true))
        {
            var ws = pkg.WorkbookPart.WorksheetParts.First().Worksheet;
            ws.InsertAfter(new DocumentFormat.OpenXml.Spreadsheet.AutoFilter { Reference = "A1:B3" }, ws.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.SheetData>());
            ws.Save();
        }
        var p = new ExcelDataProvider(path);
        // Counts the temp files that carry the copy's name prefix. The same count afterwards shows
        // the copy was removed.
        int copies = Directory.GetFiles(Path.GetTempPath(), "dalreren_*").Length;
        // "W2" still finds the " W2 " row, and the note lands in row 3 of the user's own file.
        Assert.True(p.UpdateDataAsync("Walls", new() { new() { ["Mark"] = "W2", ["Note"] = "z" } }, "Mark").Result);
        Assert.Equal("z", Cell(path, 3, 2));
        Assert.Equal(copies, Directory.GetFiles(Path.GetTempPath(), "dalreren_*").Length);
    }

    [Fact]
    public void Numbers_and_yes_no_parse_as_people_type_them()
    {
        // The apostrophe thousands separator is dropped, "007.00" is the whole number 7, and "7.5"
        // is refused.
        Assert.True(LinkCompat.TryParseInt("1'234", out int n) && n == 1234);
        Assert.True(LinkCompat.TryParseInt("007.00", out n) && n == 7);
        Assert.False(LinkCompat.TryParseInt("7.5", out _));
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under de-DE, where '.' groups thousands, "7.0" still reads as 7.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { Assert.True(LinkCompat.TryParseInt("7.0", out n) && n == 7); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        // A right single quote also works as a thousands separator. The feet-and-inches text below
        // is left untouched.
        Assert.Equal("1234567.5", LinkCompat.NormalizeNumberText("1\u2019234\u2019567.5"));
        Assert.Equal("5' 6\"", LinkCompat.NormalizeNumberText("5' 6\""));
        // Yes/no ignores spaces and case ("JA" is yes), and "0.0" reads as no.
        Assert.True(LinkCompat.TryParseYesNo(" JA ", out n) && n == 1);
        Assert.True(LinkCompat.TryParseYesNo("0.0", out n) && n == 0);
        Assert.False(LinkCompat.TryParseYesNo("maybe", out _));
        Assert.Equal(("A", "Z", "AB"), (LinkCompat.ColumnLetter(0), LinkCompat.ColumnLetter(26), LinkCompat.ColumnLetter(28)));
        // Strips the byte order mark and spaces, then counts past names already taken: Width and
        // Width (2) are used, so the result is Width (3).
        Assert.Equal("Width (3)", LinkCompat.UniqueHeader("\uFEFF Width ", 4, new List<string> { "Width", "Width (2)" }));
        // A non-breaking space collapses together with the ordinary space into one.
        Assert.Equal("Wall Type", LinkCompat.CleanHeader("Wall \u00A0Type"));
    }

    [Fact]
    public void Pull_result_sentences_say_what_was_written_and_what_not()
    {
        // Parts are joined with " · ". The error list shows three entries and then "+1" for the
        // rest.
        var r = new PullResult { Cells = 1, Rows = 1, Unchanged = 2, NoRow = 1, Ambiguous = 2 };
        r.Errors.AddRange(new[] { "a", "b", "c", "d" });
        Assert.Equal("Wrote 1 cell into 1 row of the source · 2 rows unchanged · 1 element without a row (rows are never added) · 2 share a key (not written) · 4 failed: a, b, c +1", r.Sentence());
        // With no cells written, the sentence opens with "already holds", and unchanged rows are
        // not mentioned.
        Assert.Equal("The source already holds the Revit values · 3 elements without a row (rows are never added)", new PullResult { NoRow = 3, Unchanged = 4 }.Sentence());
    }
}
