/*
 * Runs each category action by its key against a fresh Document, using helpers to place elements,
 * types, levels and grids, then checks the returned message, the preview text and the model state.
 * Do applies an action with optional named inputs and returns a past-tense summary, while Peek
 * returns the preview lines followed by a present-tense summary. Messages share one shape: a count
 * with a singular or plural noun, then one "N skipped (reason)" part per reason. The tests
 * therefore pin down both the counting and the wording of each reason.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Xunit;
using static Autodesk.Revit.DB.BuiltInCategory;
using P = Autodesk.Revit.DB.BuiltInParameter;

namespace ParapetHub.Tests;

public class CategoryActionTests
{
    /// <summary>
    /// Each row pairs an action key with its category and the type class to create; text and
    /// dimension types need their own classes.
    /// </summary>
    [Theory]
    [InlineData("col.type", OST_StructuralColumns, typeof(ElementType))]
    [InlineData("beam.type", OST_StructuralFraming, typeof(ElementType))]
    [InlineData("found.type", OST_StructuralFoundation, typeof(ElementType))]
    [InlineData("stair.type", OST_Stairs, typeof(ElementType))]
    [InlineData("rail.type", OST_Railings, typeof(ElementType))]
    [InlineData("text.type", OST_TextNotes, typeof(TextNoteType))]
    [InlineData("dim.type", OST_Dimensions, typeof(DimensionType))]
    public void Type_swaps_change_the_type_and_count_the_rest(string key, BuiltInCategory bic, Type kind)
    {
        var doc = new Document();
        // This local factory creates a type of the row's class in the tested category, with family
        // name F.
        ElementType T(string n) { var t = (ElementType)Activator.CreateInstance(kind, doc); t.Category = doc.Cat(bic); t.Name = n; t.FamilyName = "F"; return doc.Add(t); }
        var a = T("A"); var b = T("B");
        // A Walls type with the same F : B name must be ignored, so the swap lands on b, the type
        // in the element's own category.
        var stray = doc.Type<ElementType>(OST_Walls, "F", "B");
        var e1 = doc.Put<Element>(bic).Typed(a); var e2 = doc.Put<Element>(bic).Typed(b);
        // e2 already has type B, so only e1 changes. The regex accepts whatever noun the category
        // uses.
        var r = doc.Do(key, new[] { e1, e2 }, ("type", "F : B"));
        Assert.Matches("^Changed 1 [a-z ]+ to F : B, 1 skipped \\(already that type\\)$", r);
        Assert.Equal(b.Id, e1.GetTypeId());
    }

    [Fact]
    public void Type_swap_skips_a_type_the_element_cannot_take()
    {
        var doc = new Document();
        var a = doc.Type<FamilySymbol>(OST_Stairs, "F", "A");
        var odd = doc.Put<FamilyInstance>(OST_Stairs).Typed(a);
        // The target B is a plain ElementType while the stair is a FamilyInstance of a
        // FamilySymbol. The swap is refused and the type stays a.
        doc.Type<ElementType>(OST_Stairs, "F", "B");
        Assert.Equal("Changed 0 stairs to F : B, 1 skipped (type not valid for element)", doc.Do("stair.type", new[] { odd }, ("type", "F : B")));
        Assert.Equal(a.Id, odd.GetTypeId());
    }

    [Fact]
    public void Column_levels_write_what_changes_and_keep_kept_levels()
    {
        var doc = new Document();
        var l1 = doc.Level("L1", 0); var l2 = doc.Level("L2", 10);
        // Base and top start at L2 with zero offsets. Base moves to L1 with offset 1.5, and top is
        // set to Keep, so it stays at L2.
        var col = doc.Put<FamilyInstance>(OST_StructuralColumns).With("b", l2.Id, P.FAMILY_BASE_LEVEL_PARAM).With("bo", 0.0, P.FAMILY_BASE_LEVEL_OFFSET_PARAM)
            .With("t", l2.Id, P.FAMILY_TOP_LEVEL_PARAM).With("to", 0.0, P.FAMILY_TOP_LEVEL_OFFSET_PARAM);
        // A read-only base level parameter makes this column count as not editable.
        var slanted = doc.Put<FamilyInstance>(OST_StructuralColumns).With("b", l2.Id, P.FAMILY_BASE_LEVEL_PARAM, readOnly: true);
        var r = doc.Do("col.levels", new Element[] { col, slanted }, ("base", "L1"), ("boff", 1.5), ("top", "Keep"));
        Assert.Equal("Updated 1 column, 1 skipped (not editable, e.g. slanted or in-place)", r);
        Assert.Equal(l1.Id, col.get_Parameter(P.FAMILY_BASE_LEVEL_PARAM).AsElementId());
        Assert.Equal(1.5, col.get_Parameter(P.FAMILY_BASE_LEVEL_OFFSET_PARAM).AsDouble());
        Assert.Equal(l2.Id, col.get_Parameter(P.FAMILY_TOP_LEVEL_PARAM).AsElementId());
    }

    static Document Grids(out Element col)
    {
        var doc = new Document();
        // Two vertical grids sit at x 0 and x 20, and one horizontal grid sits at y 30. The column
        // at (19, 31) is 1 from B and 1 from 3.
        doc.Put<Grid>(OST_Grids, "A").Curve = Line.CreateBound(new XYZ(0, 0, 0), new XYZ(0, 50, 0));
        doc.Put<Grid>(OST_Grids, "B").Curve = Line.CreateBound(new XYZ(20, 0, 0), new XYZ(20, 50, 0));
        doc.Put<Grid>(OST_Grids, "3").Curve = Line.CreateBound(new XYZ(-5, 30, 0), new XYZ(25, 30, 0));
        col = doc.Put<FamilyInstance>(OST_StructuralColumns).At(19, 31, 4).With("Mark", "");
        return doc;
    }

    [Fact]
    public void Mark_by_grid_writes_the_nearest_grids_and_skips_far_or_markless_elements()
    {
        var doc = Grids(out var col);
        // far is 40 from B, beyond the allowed distance. noMark has no Mark parameter, and nowhere
        // has no location.
        var far = doc.Put<FamilyInstance>(OST_StructuralColumns).At(60, 31).With("Mark", "");
        var noMark = doc.Put<FamilyInstance>(OST_StructuralColumns).At(1, 29);
        var nowhere = doc.Put<FamilyInstance>(OST_StructuralColumns);
        var all = new Element[] { col, far, noMark, nowhere };
        // The preview shows the empty current mark and the new mark B-3, with the vertical grid
        // first by default.
        Assert.StartsWith("→ " + col.Id + " · (empty) → B-3\nWrites 1 mark", doc.Peek("fam.markbygrid", all));
        Assert.Equal("Wrote 1 mark, 1 skipped (no grid within the distance), 1 skipped (no location), 1 skipped (no such parameter)", doc.Do("fam.markbygrid", all));
        Assert.Equal("B-3", col.LookupParameter("Mark").AsString());
        // A second run finds the mark already B-3 and writes nothing.
        Assert.Equal("Wrote 0 marks, 1 skipped (already right)", doc.Do("fam.markbygrid", new[] { col }));
        // With separator / and horizontal first, the mark becomes 3/B. If the run fails, the
        // message itself is compared, so the failure shows it.
        Assert.Equal("3/B", doc.Do("fam.markbygrid", new[] { col }, ("sep", "/"), ("order", "Horizontal grid first (3-A)")) is var s && s.StartsWith("Wrote 1") ? col.LookupParameter("Mark").AsString() : s);
        // With no grids in the model, the action returns only this message and lists no skips.
        Assert.Equal("The model has no straight grids", new Document().Do("fam.markbygrid", new[] { new Document().Put<Element>(OST_Columns) }));
    }

    [Fact]
    public void Structural_usage_is_set_on_family_instances()
    {
        var doc = new Document();
        var beam = doc.Put<FamilyInstance>(OST_StructuralFraming);
        // joist already has the Joist usage and other is a plain Element, giving one skip of each
        // reason.
        var joist = doc.Put<FamilyInstance>(OST_StructuralFraming); doc.Edit(() => joist.StructuralUsage = StructuralInstanceUsage.Joist);
        var other = doc.Put<Element>(OST_StructuralFraming);
        Assert.Equal("Set Joist on 1 beam, 1 skipped (already Joist), 1 skipped (not a family instance)", doc.Do("beam.usage", new[] { beam, joist, other }, ("usage", "Joist")));
        Assert.Equal(StructuralInstanceUsage.Joist, beam.StructuralUsage);
    }

    [Fact]
    public void Z_justification_and_end_offsets_are_written()
    {
        var doc = new Document();
        // The beam starts with Top justification, a zero Z offset and zero end elevations.
        var beam = doc.Put<FamilyInstance>(OST_StructuralFraming).With("z", (int)ZJustification.Top, P.Z_JUSTIFICATION).With("zo", 0.0, P.Z_OFFSET_VALUE)
            .With("s", 0.0, P.STRUCTURAL_BEAM_END0_ELEVATION).With("e", 0.0, P.STRUCTURAL_BEAM_END1_ELEVATION);
        Assert.Equal("Updated 1 beam", doc.Do("beam.zjust", new[] { beam }, ("z", "Bottom"), ("zoff", 0.5)));
        Assert.Equal((int)ZJustification.Bottom, beam.get_Parameter(P.Z_JUSTIFICATION).AsInteger());
        Assert.Equal(0.5, beam.get_Parameter(P.Z_OFFSET_VALUE).AsDouble());
        // Running again with the same values changes nothing.
        Assert.Equal("Updated 0 beams, 1 skipped (already set)", doc.Do("beam.zjust", new[] { beam }, ("z", "Bottom"), ("zoff", 0.5)));
        // Start and end offsets are written as given in feet, so end becomes -1.
        Assert.Equal("Updated 1 beam", doc.Do("beam.endoffsets", new[] { beam }, ("start", 1), ("end", -1)));
        Assert.Equal(-1.0, beam.get_Parameter(P.STRUCTURAL_BEAM_END1_ELEVATION).AsDouble());
    }

    [Fact]
    public void Structure_report_counts_types_length_and_volume()
    {
        var doc = new Document();
        var t = doc.Type<ElementType>(OST_StructuralFraming, "W", "W12");
        // Length is 10 + 5 = 15'. Only a has a volume: 100 cubic feet times about 0.0283 gives
        // 2.83 m³.
        var a = doc.Put<Element>(OST_StructuralFraming).Typed(t).With("l", 10.0, P.STRUCTURAL_FRAME_CUT_LENGTH).With("v", 100.0, P.HOST_VOLUME_COMPUTED);
        var b = doc.Put<Element>(OST_StructuralFraming).Typed(t).With("l", 5.0, P.STRUCTURAL_FRAME_CUT_LENGTH);
        Assert.Equal("2 elements in 1 type - W12 ×2 · length 15' · volume 2.83 m³", doc.Do("struct.report", new[] { a, b }));
    }

    [Fact]
    public void Stair_report_flags_risers_over_the_maximum()
    {
        var doc = new Document();
        var s = doc.Put<Element>(OST_Stairs, "S1").With("n", 18, P.STAIRS_ACTUAL_NUM_RISERS_PARAM).With("h", 0.6, P.STAIRS_ACTUAL_RISER_HEIGHT).With("d", 0.9, P.STAIRS_ACTUAL_TREAD_DEPTH);
        // A riser of 0.6' exceeds the 0.57' maximum, so the stair is flagged with ⚠. A maximum of
        // 0 turns the flag off.
        Assert.Equal("1 stair, 1 over 0.57' (selected) - " + s.Id + " S1: 18 risers, 0.6' riser, 0.9' tread ⚠", doc.Do("stair.report", new[] { s }, ("max", 0.57)));
        Assert.DoesNotContain("⚠", doc.Do("stair.report", new[] { s }, ("max", 0)));
    }

    [Theory]
    [InlineData("cw.paneltype", OST_CurtainWallPanels, "panel")]
    [InlineData("cw.mulliontype", OST_CurtainWallMullions, "mullion")]
    public void Panel_and_mullion_swaps_unpin_first_when_ticked(string key, BuiltInCategory bic, string noun)
    {
        var doc = new Document();
        // B is the target type, and e starts pinned on A.
        var a = doc.Type<ElementType>(bic, "F", "A"); doc.Type<ElementType>(bic, "F", "B");
        var e = doc.Put<Element>(bic).Typed(a); doc.Edit(() => e.Pinned = true);
        // With unpin off, a pinned element is skipped. Leaving unpin out unpins and swaps, so
        // unpinning is the default.
        Assert.Equal("Changed 0 " + noun + "s to F : B, 1 skipped (pinned - tick the box)", doc.Do(key, new[] { e }, ("type", "F : B"), ("unpin", false)));
        Assert.Equal("Changed 1 " + noun + " to F : B", doc.Do(key, new[] { e }, ("type", "F : B")));
        Assert.False(e.Pinned);
        Assert.Equal("B", doc.GetElement(e.GetTypeId()).Name);
    }

    [Fact]
    public void Panel_report_sums_area_per_type_and_lists_sizes()
    {
        var doc = new Document();
        var t = doc.Type<ElementType>(OST_CurtainWallPanels, "System Panel", "Glazed");
        // Each panel is 4' × 5' with a 20 SF area, so two give 40 SF and one distinct size.
        Element P1() => doc.Put<Element>(OST_CurtainWallPanels).Typed(t).With("a", 20.0, P.HOST_AREA_COMPUTED).With("w", 4.0, P.CURTAIN_WALL_PANELS_WIDTH).With("h", 5.0, P.CURTAIN_WALL_PANELS_HEIGHT);
        Assert.Equal("2 panels - Glazed ×2 (40 SF) · 1 distinct size: 4' × 5'", doc.Do("cw.report", new[] { P1(), P1() }));
    }

    [Fact]
    public void Grid_rename_orders_by_position_through_temporary_names()
    {
        var doc = Grids(out _);
        var grids = doc.Elements.OfType<Grid>().ToList();
        // The default direction is vertical, ordered by X. Reverse gives the grid at x 20 the
        // letter A and the grid at x 0 the letter B, so A and B swap, and the horizontal grid 3 is
        // skipped.
        Assert.Equal("→ B → A\n→ A → B\nRenames 2 grids, 1 skipped (other direction)", doc.Peek("grid.rename", grids, ("reverse", true)));
        Assert.Equal("Renamed 2 grids, 1 skipped (other direction)", doc.Do("grid.rename", grids, ("style", "Letters A, B, C"), ("reverse", true)));
        // Each new name was the other grid's old name, yet the swap ends with each name used
        // exactly once.
        Assert.Equal(new[] { "B", "A", "3" }, grids.Select(g => g.Name));
        // Ordering horizontally by Y with numbers and prefix G renames only grid 3, which becomes
        // G1.
        Assert.Equal("Renamed 1 grid, 2 skipped (other direction)", doc.Do("grid.rename", grids, ("which", "Horizontal (order by Y)"), ("style", "Numbers 1, 2, 3"), ("prefix", "G")));
        Assert.Equal("G1", grids[2].Name);
        // The first two grids are both vertical, so no target is left in the horizontal direction.
        Assert.Equal("No grids in that direction among the targets", doc.Do("grid.rename", grids.Take(2), ("which", "Horizontal (order by Y)")));
    }

    [Theory]
    [InlineData("grid.bubbles", OST_Grids, "grid")]
    [InlineData("level.bubbles", OST_Levels, "level")]
    public void Bubbles_show_and_hide_per_end_in_the_active_view(string key, BuiltInCategory bic, string noun)
    {
        var doc = new Document();
        var view = doc.ActiveView = doc.Put<View>(OST_Views, "Plan 1");
        // Grids and levels are both datum planes, whose bubble ends are set per view.
        DatumPlane d = bic == OST_Grids ? doc.Put<Grid>(bic, "A") : doc.Level("L1", 0);
        // End1 starts shown, so hiding it is a real change.
        doc.Edit(() => d.ShowBubbleInView(DatumEnds.End1, view));
        Assert.Equal("Updated bubbles on 1 " + noun + " in Plan 1", doc.Do(key, new[] { d }, ("end0", "Show"), ("end1", "Hide")));
        Assert.True(d.IsBubbleVisibleInView(DatumEnds.End0, view));
        Assert.False(d.IsBubbleVisibleInView(DatumEnds.End1, view));
        // With neither end chosen, the action returns only this prompt.
        Assert.Equal("Choose what to do with at least one end", doc.Do(key, new[] { d }));
        doc.Edit(() => view.HideElements(new[] { d.Id }));
        // Once the datum is hidden in the view, it is skipped as not visible.
        Assert.Equal("Updated bubbles on 0 " + noun + "s in Plan 1, 1 skipped (not visible in this view)", doc.Do(key, new[] { d }, ("end0", "Hide")));
    }

    [Fact]
    public void Level_rename_replaces_or_adds_prefix_and_suffix()
    {
        var doc = new Document();
        var l1 = doc.Level("Level 1", 0); var l2 = doc.Level("Roof", 30);
        // Find is not case-sensitive: level matches Level 1, giving Floor 1. Roof has no match and
        // stays unchanged.
        Assert.Equal("Renamed 1 level, 1 skipped (unchanged)", doc.Do("level.rename", new[] { l1, l2 }, ("find", "level"), ("replace", "Floor")));
        Assert.Equal("Floor 1", l1.Name);
        // Prefix mode changes every level, so Floor 1 becomes A-Floor 1 and Roof becomes A-Roof.
        Assert.Equal("Renamed 2 levels", doc.Do("level.rename", new[] { l1, l2 }, ("mode", "Prefix / suffix"), ("prefix", "A-")));
        Assert.Equal("A-Roof", l2.Name);
        Assert.Equal("Find is required", doc.Do("level.rename", new[] { l1 }));
        Assert.Equal("Enter a prefix or a suffix", doc.Do("level.rename", new[] { l1 }, ("mode", "Prefix / suffix")));
    }

    [Fact]
    public void Level_shift_moves_the_levels_and_refuses_zero()
    {
        var doc = new Document();
        var l1 = doc.Level("L1", 0); var l2 = doc.Level("L2", 3);
        // Elevations 0 and 3 each rise by 3, to 3 and 6.
        Assert.Equal("→ L1 · 0' → 3'\n→ L2 · 3' → 6'\nShifts 2 levels by 3'", doc.Peek("level.shift", new[] { l1, l2 }, ("dz", 3)));
        Assert.Equal("Shifted 2 levels by 3'", doc.Do("level.shift", new[] { l1, l2 }, ("dz", 3)));
        Assert.Equal((3.0, 6.0), (l1.Elevation, l2.Elevation));
        // Leaving dz out counts as zero, which is refused.
        Assert.Equal("Enter a non-zero shift", doc.Do("level.shift", new[] { l1 }));
    }

    [Theory]
    [InlineData("area.renumber", "area")]
    [InlineData("space.renumber", "space")]
    public void Renumber_orders_by_level_then_rows_then_x(string key, string noun)
    {
        var doc = new Document();
        // L2 is created before L1, so the numbering does not follow creation order.
        var up = doc.Level("L2", 10); var down = doc.Level("L1", 0);
        SpatialElement S(double x, double y, Level l, double area = 100)
        {
            SpatialElement s = noun == "area" ? doc.Put<Area>(OST_Areas) : doc.Put<Space>(OST_MEPSpaces);
            s.LevelId = l.Id; s.Area = area; return s.At(x, y);
        }
        // The zero-area element at the origin counts as unplaced. On L1 the two elements at y 100
        // share a row and are ordered by x: (0,100) gets R01 and (50,100) gets R02. The L2 element
        // comes after and gets R03.
        var list = new[] { S(0, 0, up), S(50, 100, down), S(0, 100, down), S(0, 0, down, 0) };
        Assert.EndsWith("Renumbers 3 elements (R01 to R03), 1 skipped (unplaced)", doc.Peek(key, list, ("prefix", "R"), ("digits", 2)));
        Assert.Equal("Renumbered 3 " + noun + "s, 1 skipped (unplaced)", doc.Do(key, list, ("prefix", "R"), ("digits", 2)));
        Assert.Equal(new[] { "R03", "R02", "R01", "" }, list.Select(s => s.Number));
        // Only the unplaced element is left, so nothing can be numbered.
        Assert.Equal("No placed " + noun + "s to renumber", doc.Do(key, list.Skip(3)));
    }

    [Fact]
    public void Total_area_groups_areas_by_scheme_and_spaces_by_level()
    {
        var doc = new Document();
        var scheme = doc.Put<AreaScheme>(OST_Areas, "Gross");
        var lvl = doc.Level("L1", 0);
        var a = doc.Put<Area>(OST_Areas); a.Area = 100; a.AreaScheme = scheme;
        var s = doc.Put<Space>(OST_MEPSpaces); s.Area = 50; s.LevelId = lvl.Id;
        var z = doc.Put<Space>(OST_MEPSpaces);
        // Areas are grouped by scheme and spaces by level, giving 100 + 50 = 150 SF. z is given no
        // area and no level, so it counts as unplaced.
        Assert.Equal("150 SF in 2 elements, 1 skipped (unplaced) - Gross 100 SF; L1 50 SF", doc.Do("spatial.total", new Element[] { a, s, z }));
    }

    [Fact]
    public void Text_find_replace_and_case()
    {
        var doc = new Document();
        var n1 = doc.Put<TextNote>(OST_TextNotes); var n2 = doc.Put<TextNote>(OST_TextNotes);
        doc.Edit(() => { n1.Text = "fire door"; n2.Text = "wall"; });
        // Find is case-insensitive by default, so DOOR matches door; wall has no match.
        Assert.Equal("→ fire door → fire exit door\nChanges 1 text note", doc.Peek("text.replace", new[] { n1, n2 }, ("find", "DOOR"), ("replace", "exit door")));
        Assert.Equal("Changed 1 text note, 1 skipped (no match)", doc.Do("text.replace", new[] { n1, n2 }, ("find", "DOOR"), ("replace", "exit door")));
        Assert.Equal("fire exit door", n1.Text);
        // With case set, DOOR no longer matches the lower-case text.
        Assert.Equal("Changed 0 text notes, 2 skipped (no match)", doc.Do("text.replace", new[] { n1, n2 }, ("find", "DOOR"), ("replace", "x"), ("case", true)));
        Assert.Equal("Title case on 2 text notes", doc.Do("text.case", new[] { n1, n2 }, ("mode", "Title")));
        Assert.Equal("Fire Exit Door", n1.Text);
    }

    [Fact]
    public void Dimension_text_sets_prefix_on_segments_and_clears_overrides()
    {
        var doc = new Document();
        // one carries an EQ override. multi has two segments and no override, so clearing skips
        // it.
        var one = doc.Put<Dimension>(OST_Dimensions); doc.Edit(() => one.ValueOverride = "EQ");
        var multi = doc.Put<Dimension>(OST_Dimensions); multi.AddSegment(1); multi.AddSegment(2);
        Assert.Equal("Clear value overrides on 1 dimension, 1 skipped (nothing to change)", doc.Do("dim.override", new[] { one, multi }));
        Assert.Equal("", one.ValueOverride);
        // Setting a prefix reaches both the single dimension and every segment of multi.
        Assert.Equal("Set prefix / suffix on 2 dimensions", doc.Do("dim.override", new[] { one, multi }, ("what", "Set prefix / suffix"), ("prefix", "±")));
        Assert.Equal(new[] { "±", "±" }, multi.Segments.Select(s => s.Prefix));
    }

    [Fact]
    public void Tag_leader_and_orientation_for_element_and_spatial_tags()
    {
        var doc = new Document();
        var t = doc.Put<IndependentTag>(OST_DoorTags); var rt = doc.Put<SpatialElementTag>(OST_Rooms); var wall = doc.Put<Element>(OST_Walls);
        // Both tag classes take a leader and an orientation; the wall is skipped as not a tag.
        Assert.Equal("Updated 2 tags, 1 skipped (not a tag)", doc.Do("tag.leader", new[] { t, rt, wall }, ("leader", "On"), ("orient", "Vertical")));
        Assert.True(t.HasLeader && rt.HasLeader);
        Assert.Equal((TagOrientation.Vertical, SpatialElementTagOrientation.Vertical), (t.TagOrientation, rt.TagOrientation));
        Assert.Equal("Choose a leader or orientation setting", doc.Do("tag.leader", new[] { t }));
    }

    [Fact]
    public void Cloud_revision_line_style_and_region_type()
    {
        var doc = new Document();
        var rev = doc.Put<Revision>(OST_RevisionClouds); rev.SequenceNumber = 2; doc.Edit(() => rev.Description = "Issue");
        var cloud = doc.Put<RevisionCloud>(OST_RevisionClouds);
        // The only revision, sequence 2 with description Issue, is applied to the cloud and shown
        // as 2 · Issue.
        Assert.Equal("Set 2 · Issue on 1 cloud", doc.Do("cloud.revision", new[] { cloud }));
        Assert.Equal(rev.Id, cloud.RevisionId);

        var lines = doc.Cat(OST_Lines);
        // Line styles are subcategories of Lines, each with a projection graphics style that
        // carries its name.
        foreach (var n in new[] { "Thin", "Wide" })
        {
            var sub = new Category(doc, lines, n);
            sub.GraphicsStyles[GraphicsStyleType.Projection] = doc.Put<GraphicsStyle>(OST_Lines, n);
        }
        var line = doc.Put<CurveElement>(OST_Lines);
        Assert.Equal("Set Wide on 1 line", doc.Do("line.style", new[] { line }, ("style", "Wide")));
        Assert.Equal("Wide", line.LineStyle.Name);

        var rt = doc.Type<FilledRegionType>(OST_FilledRegion, "", "Hatch");
        var region = doc.Put<FilledRegion>(OST_FilledRegion); var comp = doc.Put<Element>(OST_FilledRegion);
        // The region type is matched by name, and a plain Element in the filled-region category is
        // skipped.
        Assert.Equal("Changed 1 filled region, 1 skipped (not a filled region)", doc.Do("region.type", new[] { region, comp }, ("type", "Hatch")));
        Assert.Equal(rt.Id, region.GetTypeId());
    }

    [Fact]
    public void Type_by_name_matches_family_and_type_per_category()
    {
        var doc = new Document();
        var fam = doc.Put<Family>(OST_Furniture, "Desk");
        var small = doc.Put<FamilySymbol>(OST_Furniture, "Small"); small.Family = fam;
        var large = doc.Put<FamilySymbol>(OST_Furniture, "Large"); large.Family = fam;
        var desk = doc.Put<FamilyInstance>(OST_Furniture).Typed(small);
        var wall = doc.Put<Element>(OST_Walls);
        // Type names match ignoring case and spaces around the colon. The preview names the
        // category lacking the type, but the result message does not.
        Assert.Equal("→ " + desk.Id + " · Small → Large\nChanges 1 element, 1 skipped (no such type in: Walls)", doc.Peek("fam.type", new[] { desk, wall }, ("type", "desk : large")));
        Assert.Equal("Changed 1 element, 1 skipped (no such type in their category)", doc.Do("fam.type", new[] { desk, wall }, ("type", "Desk:Large")));
        Assert.Equal(large.Id, desk.GetTypeId());
        // When the selected category has no type of that name, the action returns an error naming
        // the category.
        Assert.Equal("No type named 'Chair' in Furniture", doc.Do("fam.type", new[] { desk }, ("type", "Chair")));
    }

    [Fact]
    public void Host_and_design_option_reports_count_per_host_and_option()
    {
        var doc = new Document();
        var wall = doc.Put<Element>(OST_Walls);
        var door = doc.Put<FamilyInstance>(OST_Doors); door.Host = wall;
        var face = doc.Put<FamilyInstance>(OST_LightingFixtures); face.HostFace = new Reference(wall);
        var free = doc.Put<FamilyInstance>(OST_Furniture);
        // door is hosted by the wall, face by a wall face reference, and free by nothing. The wall
        // itself is not a family instance.
        Assert.Equal("Walls 1 · Face 1 · None 1 (unhosted selected), 1 skipped (not a family instance)", doc.Do("fam.hosts", new[] { door, face, free, wall }));
        free.DesignOption = doc.Put<DesignOption>(OST_Furniture, "Option 2");
        // The design option count includes the wall: three elements are in the main model and free
        // is in Option 2.
        Assert.Equal("Main model 3 · Option 2 1 (in options: selected)", doc.Do("coord.designoptions", new[] { door, face, free, wall }));
    }

    [Fact]
    public void Ungroup_keeps_members_and_group_report_counts_them()
    {
        var doc = new Document();
        var gt = doc.Type<GroupType>(OST_IOSModelGroups, "", "Bath");
        var m = new[] { doc.Put<Element>(OST_Walls), doc.Put<Element>(OST_Doors) };
        var g = doc.Put<Group>(OST_IOSModelGroups).Typed(gt); g.MemberIds = m.Select(x => x.Id).ToList();
        Assert.Equal("1 group in 1 type - Bath ×1 (2 members)", doc.Do("group.report", new[] { g }));
        // The preview marker is normalised, so either ✗ or → passes.
        Assert.Equal("→ " + g.Id + " · 2 members\nUngroups 1 group", doc.Peek("group.ungroup", new[] { g }).Replace("✗ ", "→ "));
        Assert.Equal("Ungrouped 1 group (2 members)", doc.Do("group.ungroup", new[] { g }));
        // After ungrouping, the group element is invalid but its members remain valid.
        Assert.False(g.IsValidObject);
        Assert.All(m, x => Assert.True(x.IsValidObject));
    }

    [Fact]
    public void Viewport_type_and_rotation()
    {
        var doc = new Document();
        var t = doc.Type<ElementType>(OST_Viewports, "Viewport", "No Title");
        var vp = doc.Put<Viewport>(OST_Viewports);
        // With no type chosen, the only viewport type, No Title, is applied.
        Assert.Equal("Changed 1 viewport", doc.Do("viewport.type", new[] { vp }));
        Assert.Equal(t.Id, vp.GetTypeId());
        // The same viewport is passed twice; the second pass finds it already clockwise and skips
        // it.
        Assert.Equal("Rotated 1 viewport, 1 skipped (already Clockwise)", doc.Do("viewport.rotate", new[] { vp, vp }, ("rot", "90° clockwise")));
        Assert.Equal(ViewportRotation.Clockwise, vp.Rotation);
    }

    [Fact]
    public void Grid_letters_run_past_z_and_levels_shift_in_document_units()
    {
        // Document lengths are millimetres here, while elevations are still checked in feet.
        var doc = new Document { LengthUnit = UnitTypeId.Millimeters };
        var grids = new[] { 0, 10 }.Select(x => { var g = doc.Put<Grid>(OST_Grids, "g" + x); g.Curve = Line.CreateBound(new XYZ(x, 0, 0), new XYZ(x, 9, 0)); return (Element)g; }).ToList();
        // Starting at 26, the grid at x 0 gets Z and the next one gets AA.
        Assert.Equal("Renamed 2 grids", doc.Do("grid.rename", grids, ("start", 26)));
        Assert.Equal(new[] { "Z", "AA" }, grids.Select(g => g.Name));
        var l = doc.Level("L1", 0);
        // 3048 mm equals 10 ft, so the stored elevation is 10 to nine decimal places.
        Assert.Equal("Shifted 1 level by 3048 mm", doc.Do("level.shift", new[] { l }, ("dz", 3048)));
        Assert.Equal(10, l.Elevation, 9);
    }
}
