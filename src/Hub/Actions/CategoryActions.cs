/*
 * Builds the category-specific hub actions and adds them to a HubActionCatalog. Register is called
 * with the catalog and the open document, and it reads choice lists (types, levels, revisions,
 * line styles) from that document while it builds the inputs. Each action gets a Run delegate, and
 * some also get a Preview delegate; both work on ctx.Targets. Several planning helpers (grid
 * marks, grid names, spatial numbers, type by name) are called by both Preview and Run, so the
 * preview lists the same changes the run makes. Most writers follow one pattern: skip targets
 * already in the wanted state, catch per-element exceptions into a failures list, log each change
 * through ctx.Log, and return a one-line summary with skip and failure counts.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RevitElementHub.Hub.Actions;

/// <summary>
/// Category-specific actions: structure, stairs &amp; railings, curtain walls, grids &amp; levels,
/// areas &amp; spaces, text &amp; dimensions, revision clouds, line styles.
/// </summary>
internal static class CategoryActions
{
    /// <summary>
    /// Group names passed as HubAction.Group. The Families group also carries the design option and
    /// group actions registered further down.
    /// </summary>
    private const string Structure = "Structure";
    private const string Stairs = "Stairs, ramps & railings";
    private const string Curtain = "Curtain walls";
    private const string GridsLevels = "Grids & levels";
    private const string AreasSpaces = "Areas & spaces";
    private const string Annotation = "Annotation";
    private const string Families = "Families";
    private const string ViewsSheets = "Views & sheets";

    /// <summary>
    /// Category filters handed to actions as Categories. ColumnCats holds both architectural and
    /// structural columns, so the column actions accept either kind.
    /// </summary>
    private static readonly BuiltInCategory[] ColumnCats = { BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns };
    private static readonly BuiltInCategory[] FramingCats = { BuiltInCategory.OST_StructuralFraming };
    private static readonly BuiltInCategory[] FoundationCats = { BuiltInCategory.OST_StructuralFoundation };
    /// <summary>
    /// StructCats joins the column, framing and foundation lists and is used only by the read-only
    /// structure report.
    /// </summary>
    private static readonly BuiltInCategory[] StructCats = { BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralFoundation };
    private static readonly BuiltInCategory[] CeilingCats = { BuiltInCategory.OST_Ceilings };
    private static readonly BuiltInCategory[] RoofCats = { BuiltInCategory.OST_Roofs };
    private static readonly BuiltInCategory[] StairCats = { BuiltInCategory.OST_Stairs };
    private static readonly BuiltInCategory[] RailCats = { BuiltInCategory.OST_Railings };
    private static readonly BuiltInCategory[] PanelCats = { BuiltInCategory.OST_CurtainWallPanels };
    private static readonly BuiltInCategory[] MullionCats = { BuiltInCategory.OST_CurtainWallMullions };
    private static readonly BuiltInCategory[] GridCats = { BuiltInCategory.OST_Grids };
    private static readonly BuiltInCategory[] LevelCats = { BuiltInCategory.OST_Levels };
    private static readonly BuiltInCategory[] AreaCats = { BuiltInCategory.OST_Areas };
    private static readonly BuiltInCategory[] SpaceCats = { BuiltInCategory.OST_MEPSpaces };
    private static readonly BuiltInCategory[] TextCats = { BuiltInCategory.OST_TextNotes };
    private static readonly BuiltInCategory[] DimCats = { BuiltInCategory.OST_Dimensions };
    private static readonly BuiltInCategory[] CloudCats = { BuiltInCategory.OST_RevisionClouds };
    private static readonly BuiltInCategory[] LineCats = { BuiltInCategory.OST_Lines };
    private static readonly BuiltInCategory[] RegionCats = { BuiltInCategory.OST_FilledRegion };
    /// <summary>
    /// Model and detail groups share one list, so ungroup and the group report accept both kinds.
    /// </summary>
    private static readonly BuiltInCategory[] GroupCats = { BuiltInCategory.OST_IOSModelGroups, BuiltInCategory.OST_IOSDetailGroups };
    private static readonly BuiltInCategory[] ViewportCats = { BuiltInCategory.OST_Viewports };
    private static readonly BuiltInCategory[] ScheduleCats = { BuiltInCategory.OST_Schedules };

    /// <summary>
    /// The choice lists for types, levels, revisions and line styles are built here from doc and
    /// handed to the inputs as they are constructed.
    /// </summary>
    public static void Register(HubActionCatalog c, Document doc)
    {
        // Display label of the document's length unit. It is spliced into descriptions and into
        // the labels of the length inputs that the Run delegates read back through ctx.Length.
        string lenUnit = RevitCompat.LengthUnitLabel(doc);

        // ---------- Structure ----------
        c.Add(TypeSwap("col.type", Structure, "Change column type", "column",
            ColumnCats, HubChoice.Types(doc, BuiltInCategory.OST_StructuralColumns).Concat(HubChoice.Types(doc, BuiltInCategory.OST_Columns)).ToList()));
        // Framing and foundation swaps each take the types of a single category. The column swap
        // above instead concatenates structural and architectural column types into one list.
        c.Add(TypeSwap("beam.type", Structure, "Change framing type", "beam",
            FramingCats, HubChoice.Types(doc, BuiltInCategory.OST_StructuralFraming)));
        c.Add(TypeSwap("found.type", Structure, "Change foundation type", "foundation",
            FoundationCats, HubChoice.Types(doc, BuiltInCategory.OST_StructuralFoundation)));

        // Level choices with a leading 'Keep' (null id leaves the level as it is).
        List<HubChoice> levelChoice = HubChoice.Levels(doc);
        levelChoice.Insert(0, new HubChoice("Keep", null));
        // Each target counts once: as changed if any parameter was written, as not editable if
        // nothing was written and at least one parameter was missing or read-only, and as failed
        // if an exception was thrown. All remaining targets are reported as already set.
        c.Add(new HubAction { Key = "col.levels", Group = Structure, Icon = "↕", Title = "Set column base / top",
            Categories = ColumnCats,
            Description = "Base level, top level and their offsets (" + lenUnit + ") of the target columns. 'Keep' leaves a level as it is; offsets are always written.",
            Inputs = { new HubChoiceInput("base", "Base level", levelChoice, 0, false),
                       new HubNumberInput("boff", "Base offset (" + lenUnit + ")", 0), new HubChoiceInput("top", "Top level", levelChoice, 0, false),
                       new HubNumberInput("toff", "Top offset (" + lenUnit + ")", 0) },
            Run = ctx =>
            {
                // The base and top choices are independent, so one level can change while the
                // other is kept. SetDouble has no keep case, so both offsets are compared and
                // possibly written on every column.
                ElementId baseId = ctx.ChoiceId("base"), topId = ctx.ChoiceId("top");
                double bo = ctx.Length("boff"), to = ctx.Length("toff");
                int changed = 0, notEditable = 0; List<string> failures = new();
                foreach (Element e in ctx.Targets)
                {
                    // detail collects one text fragment per written parameter for the log line.
                    // readOnly is raised by SetId or SetDouble when a parameter is missing or
                    // read-only, even if another parameter on the same column was written.
                    List<string> detail = new(); bool touched = false, readOnly = false;
                    try
                    {
                        // The |= chain calls all four setters whatever the earlier results were,
                        // because |= on bools does not short-circuit. An exception in any setter
                        // sends the column to failures; parameters written before the throw are
                        // not reverted here.
                        touched |= SetId(e, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, baseId, "base " + ctx.Choice("base")?.Label, detail, ref readOnly);
                        touched |= SetDouble(e, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, bo, "base offset " + ctx.Len(bo), detail, ref readOnly);
                        touched |= SetId(e, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, topId, "top " + ctx.Choice("top")?.Label, detail, ref readOnly);
                        touched |= SetDouble(e, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, to, "top offset " + ctx.Len(to), detail, ref readOnly);
                    }
                    catch (Exception ex) { HubCompat.Fail(failures, e, ex); continue; }
                    if (touched) { changed++; ctx.Log(HubCompat.Label(e), string.Join(", ", detail)); }
                    else if (readOnly) notEditable++;
                }
                // Already set is derived rather than counted. With 10 targets, 6 changed, 2 not
                // editable and 1 failure entry, 10 − 6 − 2 − 1 = 1 is reported as already set.
                return "Updated " + HubRunContext.N(changed, "column") + HubCompat.Skipped(ctx.Targets.Count - changed - notEditable - failures.Count, "already set")
                       + HubCompat.Skipped(notEditable, "not editable, e.g. slanted or in-place") + HubCompat.Failures(failures);
            }});

        // ---------- Marking ----------
        c.Add(new HubAction { Key = "fam.markbygrid", Group = Structure, Icon = "⌗", Title = "Mark by nearest grids",
            ModelOnly = true,
            Description = "Write the names of the nearest vertical and horizontal grid lines into a parameter (A-3). " +
                          "Works for columns, beams (midpoint), foundations and any point-based element.",
            Inputs = { new HubParamInput("param", "Parameter", "Mark"),
                       new HubTextInput("sep", "Separator", "-", false),
                       new HubChoiceInput("order", "Order", HubChoice.Of("Vertical grid first (A-3)", "Horizontal grid first (3-A)")),
                       new HubNumberInput("max", "Maximum distance to a grid (" + lenUnit + ")",
                              Math.Round(RevitCompat.LengthToDisplay(doc, 5.0), 0), 0, 1e9) },
            Preview = ctx =>
            {
                // Preview runs the same planning as Run, so it raises the same errors, such as the
                // one for a model with no straight grids.
                var plan = GridMarkPlan(ctx, out int far, out int noLoc, out int same, out int missing);
                // When nothing is planned, the four skip counts explain why. A target lands in at
                // most one of them, because GridMarkPlan moves on at the first reason it finds.
                if (plan.Count == 0)
                    return "No marks to write" + HubCompat.Skipped(same, "already right") + HubCompat.Skipped(far, "no grid within the distance")
                           + HubCompat.Skipped(noLoc, "no location") + HubCompat.Skipped(missing, "no such parameter") + ".";
                // Shows at most eight planned marks, prints an empty old value as (empty), and
                // counts the rest. For 11 planned marks the tail reads '… +3 more'.
                return HubCompat.Lines(plan.Take(8).Select(x => HubCompat.Label(x.Element) + " · " + (x.Old.Length == 0 ? "(empty)" : x.Old) + " → " + x.New), 8, "→ ")
                       + (plan.Count > 8 ? "\n… +" + (plan.Count - 8) + " more" : "") + "\nWrites " + HubRunContext.N(plan.Count, "mark") + HubCompat.Skipped(same, "already right")
                       + HubCompat.Skipped(far, "no grid within the distance") + HubCompat.Skipped(noLoc, "no location") + HubCompat.Skipped(missing, "no such parameter");
            },
            Run = ctx =>
            {
                // The parameter name is read again only for the log text. The plan already holds
                // the Parameter objects to write.
                string prm = ctx.RequireText("param");
                var plan = GridMarkPlan(ctx, out int far, out int noLoc, out int same, out int missing);
                int changed = 0; List<string> failures = new();
                // When Parameter.Set returns false, the element is recorded as refused rather than
                // as an exception. In both cases it is left out of the written count.
                foreach (var (e, p, old, now) in plan)
                    try { if (p.Set(now)) { changed++; ctx.Log(HubCompat.Label(e), prm + ": " + old + " → " + now); } else HubCompat.Fail(failures, e, "refused"); }
                    catch (Exception ex) { HubCompat.Fail(failures, e, ex); }
                return "Wrote " + HubRunContext.N(changed, "mark") + HubCompat.Skipped(same, "already right") + HubCompat.Skipped(far, "no grid within the distance")
                       + HubCompat.Skipped(noLoc, "no location") + HubCompat.Skipped(missing, "no such parameter") + HubCompat.Failures(failures);
            }});
        c.Add(new HubAction { Key = "beam.usage", Group = Structure, Icon = "⚙", Title = "Set structural usage",
            Categories = FramingCats, Description = "Girder, Joist, Purlin, Horizontal bracing, Kicker bracing, Truss chord / web, Other or Automatic for the target framing.",
            Inputs = { new HubChoiceInput("usage", "Usage", Usages()) },
            Run = ctx =>
            {
                // The choice value is the boxed StructuralInstanceUsage member put there by
                // Usages(), so this cast recovers the exact member chosen.
                var usage = (StructuralInstanceUsage)ctx.ChoiceValue("usage");
                int changed = 0, same = 0, off = 0; List<string> failures = new();
                foreach (Element e in ctx.Targets)
                {
                    // Targets that are not FamilyInstance have no StructuralUsage property and are
                    // counted as not a family instance.
                    if (e is not FamilyInstance fi) { off++; continue; }
                    // The old usage is read before assignment so the log can show the transition.
                    // A usage that already matches is counted as same and not written.
                    try { if (fi.StructuralUsage == usage) { same++; continue; } var old = fi.StructuralUsage; fi.StructuralUsage = usage; changed++; ctx.Log(HubCompat.Label(e), "usage " + old + " → " + usage); }
                    catch (Exception ex) { HubCompat.Fail(failures, e, ex); }
                }
                return "Set " + usage + " on " + HubRunContext.N(changed, "beam") + HubCompat.Skipped(same, "already " + usage) + HubCompat.Skipped(off, "not a family instance") + HubCompat.Failures(failures);
            }});
        c.Add(new HubAction { Key = "beam.zjust", Group = Structure, Icon = "↕", Title = "Set z-justification",
            Categories = FramingCats, Description = "Top, Center, Origin or Bottom justification of the target framing, plus the z offset (" + lenUnit + ").",
            Inputs = { new HubChoiceInput("z", "Z justification", new List<HubChoice>
                       { new HubChoice("Top", (int)ZJustification.Top), new HubChoice("Center", (int)ZJustification.Center),
                         new HubChoice("Origin", (int)ZJustification.Origin), new HubChoice("Bottom", (int)ZJustification.Bottom) }),
                       new HubNumberInput("zoff", "Z offset (" + lenUnit + ")", 0) },
            Run = ctx =>
            {
                // The justification choices carry enum members cast to int, because
                // Z_JUSTIFICATION is compared through AsInteger and written through Set(int).
                int z = (int)ctx.ChoiceValue("z"); double off = ctx.Length("zoff");
                int changed = 0, notEditable = 0; List<string> failures = new();
                foreach (Element e in ctx.Targets)
                {
                    List<string> detail = new(); bool touched = false, readOnly = false;
                    try
                    {
                        var p = e.get_Parameter(BuiltInParameter.Z_JUSTIFICATION);
                        // A missing or read-only justification parameter raises readOnly but does
                        // not stop the offset step, so a beam can still count as changed through
                        // its offset alone.
                        if (p == null || p.IsReadOnly) readOnly = true;
                        else if (p.AsInteger() != z && p.Set(z)) { touched = true; detail.Add("z " + ctx.Choice("z").Label); }
                        touched |= SetDouble(e, BuiltInParameter.Z_OFFSET_VALUE, off, "z offset " + ctx.Len(off), detail, ref readOnly);
                    }
                    catch (Exception ex) { HubCompat.Fail(failures, e, ex); continue; }
                    if (touched) { changed++; ctx.Log(HubCompat.Label(e), string.Join(", ", detail)); } else if (readOnly) notEditable++;
                }
                // As in the column action, already set is whatever remains after subtracting
                // changed, not editable and failure entries from the target count.
                return "Updated " + HubRunContext.N(changed, "beam") + HubCompat.Skipped(ctx.Targets.Count - changed - notEditable - failures.Count, "already set")
                       + HubCompat.Skipped(notEditable, "not editable") + HubCompat.Failures(failures);
            }});
        c.Add(new HubAction { Key = "beam.endoffsets", Group = Structure, Icon = "▬", Title = "Set start / end level offsets",
            Categories = FramingCats, Description = "Start Level Offset and End Level Offset of the target framing (" + lenUnit + ").",
            Inputs = { new HubNumberInput("start", "Start offset (" + lenUnit + ")", 0), new HubNumberInput("end", "End offset (" + lenUnit + ")", 0) },
            Run = ctx =>
            {
                double startOff = ctx.Length("start"), endOff = ctx.Length("end");
                int changed = 0, notEditable = 0; List<string> failures = new();
                foreach (Element e in ctx.Targets)
                {
                    List<string> detail = new(); bool touched = false, readOnly = false;
                    try
                    {
                        // END0 and END1 hold the start and end level offsets. Both go through
                        // SetDouble's 1e-9 comparison, so running again with the same values
                        // writes nothing.
                        touched |= SetDouble(e, BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION, startOff, "start " + ctx.Len(startOff), detail, ref readOnly);
                        touched |= SetDouble(e, BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION, endOff, "end " + ctx.Len(endOff), detail, ref readOnly);
                    }
                    catch (Exception ex) { HubCompat.Fail(failures, e, ex); continue; }
                    if (touched) { changed++; ctx.Log(HubCompat.Label(e), string.Join(", ", detail)); } else if (readOnly) notEditable++;
                }
                return "Updated " + HubRunContext.N(changed, "beam") + HubCompat.Skipped(ctx.Targets.Count - changed - notEditable - failures.Count, "already set")
                       + HubCompat.Skipped(notEditable, "not editable") + HubCompat.Failures(failures);
            }});
        c.Add(new HubAction { Key = "struct.report", Group = Structure, Icon = "Σ", Title = "Structure report",
            ReadOnly = true, Categories = StructCats,
            Description = "Counts per type, total framing length and total volume of the targets.",
            Run = ctx =>
            {
                double length = 0, volume = 0; int n = 0; var byType = new Dictionary<string, int>();
                foreach (Element e in ctx.Targets)
                {
                    // Resolves the type through the element's type id. Elements whose type is not
                    // an ElementType fall into a '?' bucket.
                    string ty = ctx.Doc.GetElement(e.GetTypeId()) is ElementType t ? t.Name : "?";
                    // Counting is by type name, so equally named types from different families
                    // share one bucket.
                    byType[ty] = byType.TryGetValue(ty, out int v) ? v + 1 : 1;
                    // Only elements that carry a cut length value add to the total length. n
                    // counts them, so the length part appears only when at least one member
                    // contributed.
                    var l = e.get_Parameter(BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH); if (l != null && l.HasValue) { length += l.AsDouble(); n++; }
                    // Volume is summed from the computed volume parameter wherever it has a value,
                    // whatever the element's category.
                    var v2 = e.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED); if (v2 != null && v2.HasValue) volume += v2.AsDouble();
                }
                // Keeps the six most frequent type names, largest first.
                string parts = string.Join("; ", byType.OrderByDescending(k => k.Value).Take(6).Select(k => k.Key + " ×" + k.Value));
                // The volume total is multiplied by 0.0283168 and labelled m³. For example, a
                // total of 100 shows as 2.83 m³ after rounding to two places.
                return HubRunContext.N(ctx.Targets.Count, "element") + " in " + HubRunContext.N(byType.Count, "type") + " - " + parts
                       + (n > 0 ? " · length " + RevitCompat.FormatLength(ctx.Doc, length) : "")
                       + (volume > 0 ? " · volume " + Math.Round(volume * 0.0283168, 2) + " m³" : "");
            }});

        // ---------- Stairs & railings ----------
        c.Add(TypeSwap("stair.type", Stairs, "Change stair type", "stair", StairCats, HubChoice.Types(doc, BuiltInCategory.OST_Stairs)));
        c.Add(TypeSwap("rail.type", Stairs, "Change railing type", "railing", RailCats, HubChoice.Types(doc, BuiltInCategory.OST_Railings)));
        c.Add(new HubAction { Key = "stair.report", Group = Stairs, Icon = "Σ", Title = "Stair report",
            ReadOnly = true, Categories = StairCats,
            Description = "Risers, actual riser height and tread depth per stair; flags stairs whose riser height is above a maximum (" + lenUnit + ").",
            Inputs = { new HubNumberInput("max", "Maximum riser height (" + lenUnit + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 0.574), 0), 0, 1e9) },
            Run = ctx =>
            {
                // A maximum of zero turns the check off, because a stair is flagged only when max
                // is greater than 0.
                double max = ctx.Length("max");
                var parts = new List<string>(); var over = new List<ElementId>();
                foreach (Element e in ctx.Targets)
                {
                    // A missing stair parameter reads as 0 through the null-conditional and ??
                    // fallback. Such a stair reports 0 risers and is never flagged for riser
                    // height.
                    int risers = e.get_Parameter(BuiltInParameter.STAIRS_ACTUAL_NUM_RISERS_PARAM)?.AsInteger() ?? 0;
                    double rh = e.get_Parameter(BuiltInParameter.STAIRS_ACTUAL_RISER_HEIGHT)?.AsDouble() ?? 0;
                    double td = e.get_Parameter(BuiltInParameter.STAIRS_ACTUAL_TREAD_DEPTH)?.AsDouble() ?? 0;
                    // The 1e-6 margin keeps rounding noise at the limit from flagging a stair.
                    // With a maximum of 0.5, a riser of 0.5000004 passes and 0.5001 is flagged.
                    bool bad = max > 0 && rh > max + 1e-6;
                    if (bad) over.Add(e.Id);
                    parts.Add(CategoryActions.L(e) + ": " + risers + " risers, " + ctx.Len(rh) + " riser, " + ctx.Len(td) + " tread" + (bad ? " ⚠" : ""));
                }
                // Stairs over the limit become the current selection. A failure to set the
                // selection is ignored, so the report still returns.
                if (over.Count > 0) try { ctx.UiDoc.Selection.SetElementIds(over); } catch { }
                return HubRunContext.N(ctx.Targets.Count, "stair") + (over.Count > 0 ? ", " + over.Count + " over " + ctx.Len(max) + " (selected)" : "")
                       + " - " + HubCompat.Names(parts, 6);
            }});

        // ---------- Curtain wall ----------
        c.Add(new HubAction { Key = "cw.paneltype", Group = Curtain, Icon = "▦", Title = "Change panel type",
            Categories = PanelCats, Description = "Swap the target curtain panels to another panel type (system or family panel). Pinned panels are unpinned first when the box is ticked.",
            Inputs = { new HubChoiceInput("type", "Panel type", HubChoice.Types(doc, BuiltInCategory.OST_CurtainWallPanels)), new HubCheckInput("unpin", "Unpin panels first", true) },
            Run = ctx => SwapPinned(ctx, "panel")});
        // Both curtain swaps call SwapPinned, which reads the 'type' and 'unpin' inputs by key.
        // Those keys must stay as declared here.
        c.Add(new HubAction { Key = "cw.mulliontype", Group = Curtain, Icon = "┆", Title = "Change mullion type",
            Categories = MullionCats, Description = "Swap the target mullions to another mullion type. Mullions placed by the grid are pinned; tick the box to unpin them first.",
            Inputs = { new HubChoiceInput("type", "Mullion type", HubChoice.Types(doc, BuiltInCategory.OST_CurtainWallMullions)), new HubCheckInput("unpin", "Unpin mullions first", true) },
            Run = ctx => SwapPinned(ctx, "mullion")});
        c.Add(new HubAction { Key = "cw.report", Group = Curtain, Icon = "Σ", Title = "Panel report",
            ReadOnly = true, Categories = PanelCats,
            Description = "Panels per type with total area, and the distinct panel sizes (width × height).",
            Run = ctx =>
            {
                // The tuple keeps count and summed area together per type name. sizes is a set of
                // formatted 'width × height' strings, so sizes that format the same count once.
                var byType = new Dictionary<string, (int n, double area)>(); var sizes = new HashSet<string>();
                foreach (Element e in ctx.Targets)
                {
                    string ty = ctx.Doc.GetElement(e.GetTypeId()) is ElementType t ? t.Name : "?";
                    double a = e.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0;
                    // A panel without a computed area adds 0 to the area but still counts toward
                    // its type.
                    byType[ty] = byType.TryGetValue(ty, out var v) ? (v.n + 1, v.area + a) : (1, a);
                    var w = e.get_Parameter(BuiltInParameter.CURTAIN_WALL_PANELS_WIDTH);
                    var h = e.get_Parameter(BuiltInParameter.CURTAIN_WALL_PANELS_HEIGHT);
                    // A size is recorded only when both width and height exist and hold values.
                    if (w != null && h != null && w.HasValue && h.HasValue) sizes.Add(ctx.Len(w.AsDouble()) + " × " + ctx.Len(h.AsDouble()));
                }
                return HubRunContext.N(ctx.Targets.Count, "panel") + " - "
                       + string.Join("; ", byType.OrderByDescending(k => k.Value.n).Take(6).Select(k => k.Key + " ×" + k.Value.n + " (" + RevitCompat.FormatArea(ctx.Doc, k.Value.area) + ")"))
                       + " · " + HubRunContext.N(sizes.Count, "distinct size") + (sizes.Count > 0 ? ": " + HubCompat.Names(sizes, 5) : "");
            }});

        // ---------- Grids & levels ----------
        c.Add(new HubAction { Key = "grid.rename", Group = GridsLevels, Icon = "✎", Title = "Rename grids by position",
            Categories = GridCats, Description = "Name the target grids in order of position: letters (A, B … AA) or numbers, with a prefix. " +
                "Vertical grids are ordered left → right, horizontal ones top → bottom (or the reverse).",
            Inputs = { new HubChoiceInput("which", "Grids", HubChoice.Of("Vertical (order by X)", "Horizontal (order by Y)")),
                       new HubChoiceInput("style", "Names", HubChoice.Of("Letters A, B, C", "Numbers 1, 2, 3")),
                       new HubTextInput("prefix", "Prefix", null, false),
                       new HubNumberInput("start", "Start at", 1, 1, 999),
                       new HubCheckInput("reverse", "Reverse order", false) },
            Preview = ctx =>
            {
                // other counts grid targets that are curved or run in the other direction.
                var plan = GridNamePlan(ctx, out int other);
                if (plan.Count == 0) return "No grids in that direction" + HubCompat.Skipped(other, "other direction") + ".";
                // Lists up to 12 old → new pairs, including names that stay the same. The rename
                // count includes only names that really change.
                return HubCompat.Lines(plan.Select(x => x.Old + " → " + x.New), 12, "→ ") + "\nRenames " + HubRunContext.N(plan.Count(x => x.Old != x.New), "grid") + HubCompat.Skipped(other, "other direction");
            },
            Run = ctx =>
            {
                var plan = GridNamePlan(ctx, out int other);
                // Unlike the preview, an empty plan stops the run with an error.
                if (plan.Count == 0) throw new HubActionException("No grids in that direction among the targets");
                // The grids are recast to Element so that RenameUnique can serve levels as well.
                return RenameUnique(ctx, plan.Select(x => ((Element)x.G, x.Old, x.New)).ToList(), "grid") + HubCompat.Skipped(other, "other direction");
            }});
        // Grid and level bubbles share Bubbles, which reads the end0 and end1 inputs by key.
        c.Add(new HubAction { Key = "grid.bubbles", Group = GridsLevels, Icon = "◎", Title = "Grid bubbles in active view",
            Categories = GridCats, Description = "Show or hide the bubble at each end of the target grids in the active view.",
            Inputs = { new HubChoiceInput("end0", "Start end", HubChoice.Of("Keep", "Show", "Hide")), new HubChoiceInput("end1", "End end", HubChoice.Of("Keep", "Show", "Hide")) },
            Run = ctx => Bubbles(ctx, "grid")});
        c.Add(new HubAction { Key = "level.bubbles", Group = GridsLevels, Icon = "◎", Title = "Level bubbles in active view",
            Categories = LevelCats, Description = "Show or hide the level head at each end of the target levels in the active section / elevation.",
            Inputs = { new HubChoiceInput("end0", "Start end", HubChoice.Of("Keep", "Show", "Hide")), new HubChoiceInput("end1", "End end", HubChoice.Of("Keep", "Show", "Hide")) },
            Run = ctx => Bubbles(ctx, "level")});
        c.Add(new HubAction { Key = "level.rename", Group = GridsLevels, Icon = "✎", Title = "Rename levels",
            Categories = LevelCats, Description = "Find & replace, or prefix / suffix, in the names of the target levels (views named after a level follow Revit's own rule).",
            Inputs = { new HubChoiceInput("mode", "Mode", HubChoice.Of("Find & replace", "Prefix / suffix")),
                       new HubTextInput("find", "Find", null, false), new HubTextInput("replace", "Replace with", null, false),
                       new HubTextInput("prefix", "Prefix", null, false), new HubTextInput("suffix", "Suffix", null, false) },
            Run = ctx =>
            {
                // The mode is chosen by the label's first word, so the find choice must keep
                // starting with 'Find'.
                bool findMode = ctx.ChoiceText("mode").StartsWith("Find");
                string find = ctx.Text("find"), replace = ctx.Text("replace"), prefix = ctx.Text("prefix"), suffix = ctx.Text("suffix");
                // Each mode checks only its own fields: find mode needs find text, and the other
                // mode needs a prefix or a suffix. Fields of the unused mode are ignored.
                if (findMode && find.Length == 0) throw new HubActionException("Find is required");
                if (!findMode && prefix.Length == 0 && suffix.Length == 0) throw new HubActionException("Enter a prefix or a suffix");
                // Find mode replaces every case-insensitive occurrence of the literal text.
                // Regex.Escape makes characters such as '.' or '(' match themselves, and doubling
                // '$' keeps the replacement literal. For example, 'Level 1' with find 'level' and
                // replace 'L' becomes 'L 1'. Non-Level targets are dropped by OfType.
                var plan = ctx.Targets.OfType<Level>().Select(l =>
                    (Element: (Element)l, Old: l.Name,
                     New: findMode
                        ? System.Text.RegularExpressions.Regex.Replace(l.Name, System.Text.RegularExpressions.Regex.Escape(find), replace.Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                        : prefix + l.Name + suffix)).ToList();
                // RenameUnique leaves out names that stay the same or would become blank.
                return RenameUnique(ctx, plan, "level");
            }});
        c.Add(new HubAction { Key = "level.shift", Group = GridsLevels, Icon = "↕", Title = "Shift level elevations",
            Categories = LevelCats, Destructive = true,
            Description = "Move the target levels up or down by a distance (" + lenUnit + "). Everything hosted on them moves along.",
            Confirm = "Moving levels moves every element hosted on them. Continue?",
            Inputs = { new HubNumberInput("dz", "Shift (" + lenUnit + ")", 0) },
            Preview = ctx =>
            {
                // A shift smaller than 1e-9 counts as zero, in the preview and in the run alike.
                double dz = ctx.Length("dz");
                if (Math.Abs(dz) < 1e-9) return "Enter a non-zero shift.";
                var levels = ctx.Targets.OfType<Level>().OrderBy(l => l.Elevation).ToList();
                return HubCompat.Lines(levels.Select(l => l.Name + " · " + ctx.Len(l.Elevation) + " → " + ctx.Len(l.Elevation + dz)), 12, "→ ")
                       + "\nShifts " + HubRunContext.N(levels.Count, "level") + " by " + ctx.Len(dz);
            },
            Run = ctx =>
            {
                double dz = ctx.Length("dz");
                if (Math.Abs(dz) < 1e-9) throw new HubActionException("Enter a non-zero shift");
                int ok = 0; List<string> failures = new();
                // Levels move starting from the far end of the shift: upward shifts begin with the
                // highest level and downward shifts with the lowest. With levels at 0 and 3 and a
                // shift of +3, the level at 3 goes to 6 first, so the one at 0 never lands on 3
                // while the other still holds it.
                foreach (Level l in ctx.Targets.OfType<Level>().OrderBy(x => dz > 0 ? -x.Elevation : x.Elevation))
                    try { double old = l.Elevation; l.Elevation = old + dz; ok++; ctx.Log(HubCompat.Label(l), "elevation " + ctx.Len(old) + " → " + ctx.Len(old + dz)); }
                    catch (Exception ex) { HubCompat.Fail(failures, l, ex); }
                return "Shifted " + HubRunContext.N(ok, "level") + " by " + ctx.Len(dz) + HubCompat.Failures(failures);
            }});
        c.Add(new HubAction { Key = "level.report", Group = GridsLevels, Icon = "☰", Title = "Level table",
            ReadOnly = true, Categories = LevelCats, Description = "Name, elevation and distance to the level above, for the target levels (copied to the clipboard).",
            Run = ctx =>
            {
                var levels = ctx.Targets.OfType<Level>().OrderBy(l => l.Elevation).ToList();
                var report = new System.Text.StringBuilder("Level\tElevation\tTo next\r\n");
                var names = new List<string>();
                for (int i = 0; i < levels.Count; i++)
                {
                    // This is the distance to the next level up in this sorted target list, not to
                    // the next level in the model; the highest level gets '-'. Elevations 0, 3.5
                    // and 7 give 3.5, 3.5 and '-'.
                    string next = i + 1 < levels.Count ? ctx.Len(levels[i + 1].Elevation - levels[i].Elevation) : "-";
                    report.Append(levels[i].Name).Append('\t').Append(ctx.Len(levels[i].Elevation)).Append('\t').Append(next).Append("\r\n");
                    names.Add(levels[i].Name + " " + ctx.Len(levels[i].Elevation) + (next != "-" ? " (+" + next + ")" : ""));
                }
                // The text is tab-separated with CRLF line ends, so it pastes into a spreadsheet
                // as a table. A clipboard error is swallowed.
                try { System.Windows.Clipboard.SetText(report.ToString()); } catch { }
                return HubRunContext.N(levels.Count, "level") + ": " + HubCompat.Names(names, 8) + " (copied)";
            }});

        // ---------- Areas & spaces ----------
        c.Add(new HubAction { Key = "area.renumber", Group = AreasSpaces, Icon = "⊞", Title = "Renumber areas",
            Categories = AreaCats, Description = "Number the target areas by position (top-left to bottom-right in plan) with a prefix and zero padding. Unplaced areas are skipped.",
            Inputs = { new HubTextInput("prefix", "Prefix", "", false), new HubNumberInput("start", "Start", 1, 0, 999999), new HubNumberInput("digits", "Digits", 3, 1, 6) },
            Preview = ctx => SpatialPlanText(SpatialNumberPlan(ctx, out int unplaced), unplaced),
            Run = ctx => ApplySpatialNumbers(ctx, SpatialNumberPlan(ctx, out int unplaced), unplaced, "area")});
        // Spaces use the same planning, preview and apply helpers as areas. All of them read the
        // prefix, start and digits inputs by key.
        c.Add(new HubAction { Key = "space.renumber", Group = AreasSpaces, Icon = "⊞", Title = "Renumber spaces",
            Categories = SpaceCats, Description = "Number the target MEP spaces by position (top-left to bottom-right in plan) with a prefix and zero padding. Unplaced spaces are skipped.",
            Inputs = { new HubTextInput("prefix", "Prefix", "", false), new HubNumberInput("start", "Start", 1, 0, 999999), new HubNumberInput("digits", "Digits", 3, 1, 6) },
            Preview = ctx => SpatialPlanText(SpatialNumberPlan(ctx, out int unplaced), unplaced),
            Run = ctx => ApplySpatialNumbers(ctx, SpatialNumberPlan(ctx, out int unplaced), unplaced, "space")});
        c.Add(new HubAction { Key = "spatial.total", Group = AreasSpaces, Icon = "△", Title = "Total area",
            ReadOnly = true, Categories = AreaCats.Concat(SpaceCats).ToArray(), Description = "Sum the area of the target areas / spaces (placed ones only), grouped by area scheme or level.",
            Run = ctx =>
            {
                double total = 0; int placed = 0, unplaced = 0;
                var byGroup = new Dictionary<string, double>();
                foreach (SpatialElement s in ctx.Targets.OfType<SpatialElement>())
                {
                    // An area of zero or less marks the element as unplaced and keeps it out of
                    // the total and the groups.
                    if (s.Area <= 0) { unplaced++; continue; }
                    // Areas are grouped by their area scheme name, and other spatial elements by
                    // the name of their level. When a name is missing, the group falls back to
                    // 'Areas' or 'Spaces'.
                    string grp = s is Area a ? a.AreaScheme?.Name ?? "Areas" : ctx.Doc.GetElement(s.LevelId)?.Name ?? "Spaces";
                    byGroup[grp] = byGroup.TryGetValue(grp, out double v) ? v + s.Area : s.Area;
                    total += s.Area; placed++;
                }
                return RevitCompat.FormatArea(ctx.Doc, total) + " in " + HubRunContext.N(placed, "element")
                       + HubCompat.Skipped(unplaced, "unplaced") + " - "
                       + string.Join("; ", byGroup.OrderByDescending(k => k.Value).Take(6).Select(k => k.Key + " " + RevitCompat.FormatArea(ctx.Doc, k.Value)));
            }});

        // ---------- Text & dimensions ----------
        c.Add(new HubAction { Key = "text.replace", Group = Annotation, Icon = "◎", Title = "Find & replace in text notes",
            Categories = TextCats, Description = "Replace text inside the target text notes.",
            Inputs = { new HubTextInput("find", "Find"), new HubTextInput("replace", "Replace with", null, false), new HubCheckInput("case", "Match case") },
            Preview = ctx =>
            {
                // On empty find text the preview returns a prompt instead of throwing.
                string find = ctx.Text("find"); if (find.Length == 0) return "Type the text to find.";
                string rep = ctx.Text("replace"); bool mc = ctx.Flag("case");
                var lines = new List<string>(); int n = 0;
                foreach (TextNote note in ctx.Targets.OfType<TextNote>())
                {
                    // Rep does the replacement. With match case it uses string.Replace, which is
                    // ordinal. Without it, Rep runs a case-insensitive regex on the escaped find
                    // text and doubles '$' in the replacement, so both paths replace the text
                    // literally. A null note text is treated as empty.
                    string cur = note.Text ?? ""; string next = Rep(cur, find, rep, mc);
                    if (next == cur) continue;
                    // n counts every note that would change. Only the first eight pairs are shown,
                    // each shortened by Short.
                    n++; if (lines.Count < 8) lines.Add(Short(cur) + " → " + Short(next));
                }
                return n == 0 ? "\"" + find + "\" not found in " + HubRunContext.N(ctx.Targets.Count, "text note") + "."
                              : HubCompat.Lines(lines, 8, "→ ") + (n > 8 ? "\n… +" + (n - 8) + " more" : "") + "\nChanges " + HubRunContext.N(n, "text note");
            },
            Run = ctx =>
            {
                string find = ctx.RequireText("find"), rep = ctx.Text("replace"); bool mc = ctx.Flag("case");
                int changed = 0, same = 0; List<string> failures = new();
                foreach (TextNote note in ctx.Targets.OfType<TextNote>())
                {
                    // A note whose text would not change is counted as no match and never written.
                    string cur = note.Text ?? ""; string next = Rep(cur, find, rep, mc);
                    if (next == cur) { same++; continue; }
                    try { note.Text = next; changed++; ctx.Log(HubCompat.Label(note), Short(cur) + " → " + Short(next)); }
                    catch (Exception ex) { HubCompat.Fail(failures, note, ex); }
                }
                return "Changed " + HubRunContext.N(changed, "text note") + HubCompat.Skipped(same, "no match") + HubCompat.Failures(failures);
            }});
        c.Add(new HubAction { Key = "text.case", Group = Annotation, Icon = "Aa", Title = "Change text case",
            Categories = TextCats, Description = "UPPER, lower or Title Case for the target text notes.",
            Inputs = { new HubChoiceInput("mode", "Case", HubChoice.Of("UPPER", "lower", "Title")) },
            Run = ctx =>
            {
                string mode = ctx.ChoiceText("mode"); var ti = System.Globalization.CultureInfo.CurrentCulture.TextInfo;
                int changed = 0, same = 0; List<string> failures = new();
                foreach (TextNote note in ctx.Targets.OfType<TextNote>())
                {
                    string cur = note.Text ?? "";
                    // Title mode lowercases first because TextInfo.ToTitleCase leaves words
                    // written entirely in capitals unchanged. 'HELLO world' becomes 'Hello World'
                    // only after the ToLower step. All three modes use the current culture's
                    // rules.
                    string next = mode == "UPPER" ? ti.ToUpper(cur) : mode == "lower" ? ti.ToLower(cur) : ti.ToTitleCase(ti.ToLower(cur));
                    if (next == cur) { same++; continue; }
                    try { note.Text = next; changed++; ctx.Log(HubCompat.Label(note), Short(cur) + " → " + Short(next)); }
                    catch (Exception ex) { HubCompat.Fail(failures, note, ex); }
                }
                return mode + " case on " + HubRunContext.N(changed, "text note") + HubCompat.Skipped(same, "unchanged") + HubCompat.Failures(failures);
            }});
        c.Add(TypeSwap("text.type", Annotation, "Change text type", "text note", TextCats, HubChoice.Types<TextNoteType>(doc)));
        c.Add(TypeSwap("dim.type", Annotation, "Change dimension type", "dimension", DimCats, HubChoice.Types<DimensionType>(doc)));
        c.Add(new HubAction { Key = "dim.override", Group = Annotation, Icon = "✎", Title = "Dimension text",
            Categories = DimCats, Description = "Clear value overrides, or set prefix / suffix text on every segment of the target dimensions.",
            Inputs = { new HubChoiceInput("what", "Do", HubChoice.Of("Clear value overrides", "Set prefix / suffix", "Clear prefix / suffix")),
                       new HubTextInput("prefix", "Prefix", null, false), new HubTextInput("suffix", "Suffix", null, false) },
            Run = ctx =>
            {
                string what = ctx.ChoiceText("what"); string pre = ctx.Text("prefix"), suf = ctx.Text("suffix");
                int changed = 0, same = 0; List<string> failures = new();
                foreach (Element e in ctx.Targets)
                {
                    if (e is not Dimension d) continue;
                    int n = 0;
                    try
                    {
                        var items = new List<object>();
                        // A dimension with more than one segment is edited segment by segment; a
                        // single-segment dimension is edited on the Dimension itself. The list is
                        // typed object so both kinds can be walked in one loop.
                        if (d.NumberOfSegments > 1) foreach (DimensionSegment s in d.Segments) items.Add(s); else items.Add(d);
                        foreach (var it in items)
                        {
                            if (what.StartsWith("Clear value"))
                            {
                                // Clearing writes an empty string, and only where an override is
                                // set, so n counts only the items actually cleared.
                                string cur = it is Dimension dd ? dd.ValueOverride : ((DimensionSegment)it).ValueOverride;
                                if (!string.IsNullOrEmpty(cur)) { if (it is Dimension dd2) dd2.ValueOverride = ""; else ((DimensionSegment)it).ValueOverride = ""; n++; }
                            }
                            else
                            {
                                // 'Set' writes the typed prefix and suffix, while 'Clear prefix /
                                // suffix' writes empty strings. A null prefix or suffix compares
                                // as empty, so clearing text that is already empty counts nothing.
                                string p = what.StartsWith("Set") ? pre : "", s = what.StartsWith("Set") ? suf : "";
                                if (it is Dimension dd2) { if ((dd2.Prefix ?? "") == p && (dd2.Suffix ?? "") == s) continue; dd2.Prefix = p; dd2.Suffix = s; n++; }
                                else { var seg = (DimensionSegment)it; if ((seg.Prefix ?? "") == p && (seg.Suffix ?? "") == s) continue; seg.Prefix = p; seg.Suffix = s; n++; }
                            }
                        }
                    }
                    catch (Exception ex) { HubCompat.Fail(failures, e, ex); continue; }
                    // A dimension counts as changed when any of its items changed. Non-dimension
                    // targets were skipped above without entering any count.
                    if (n > 0) { changed++; ctx.Log(HubCompat.Label(e), what + " on " + HubRunContext.N(n, "segment")); } else same++;
                }
                return what + " on " + HubRunContext.N(changed, "dimension") + HubCompat.Skipped(same, "nothing to change") + HubCompat.Failures(failures);
            }});
        // This action has no category list; the loop sorts targets by class instead.
        c.Add(new HubAction { Key = "tag.leader", Group = Annotation, Icon = "⌖", Title = "Tag leaders & orientation",
            Description = "Leader on / off and horizontal / vertical orientation for the target tags (element tags and room / space / area tags).",
            Inputs = { new HubChoiceInput("leader", "Leader", HubChoice.Of("Keep", "On", "Off")),
                       new HubChoiceInput("orient", "Orientation", HubChoice.Of("Keep", "Horizontal", "Vertical")) },
            Run = ctx =>
            {
                string leader = ctx.ChoiceText("leader"), orient = ctx.ChoiceText("orient");
                // At least one of the two settings must be something other than Keep.
                if (leader == "Keep" && orient == "Keep") throw new HubActionException("Choose a leader or orientation setting");
                int changed = 0, same = 0, off = 0; List<string> failures = new();
                foreach (Element e in ctx.Targets)
                {
                    List<string> detail = new();
                    try
                    {
                        // Element tags and room, space or area tags are separate API classes with
                        // their own orientation enums, so each has its own branch. Anything else
                        // is counted as not a tag.
                        if (e is IndependentTag t)
                        {
                            // Each property is written only when it differs, and detail records
                            // what changed. A tag with no differences counts as already set.
                            if (leader != "Keep") { bool want = leader == "On"; if (t.HasLeader != want) { t.HasLeader = want; detail.Add("leader " + (want ? "on" : "off")); } }
                            if (orient != "Keep") { var ori = orient == "Horizontal" ? TagOrientation.Horizontal : TagOrientation.Vertical; if (t.TagOrientation != ori) { t.TagOrientation = ori; detail.Add(orient.ToLowerInvariant()); } }
                        }
                        else if (e is SpatialElementTag st)
                        {
                            if (leader != "Keep") { bool want = leader == "On"; if (st.HasLeader != want) { st.HasLeader = want; detail.Add("leader " + (want ? "on" : "off")); } }
                            if (orient != "Keep") { var ori = orient == "Horizontal" ? SpatialElementTagOrientation.Horizontal : SpatialElementTagOrientation.Vertical; if (st.TagOrientation != ori) { st.TagOrientation = ori; detail.Add(orient.ToLowerInvariant()); } }
                        }
                        else { off++; continue; }
                    }
                    catch (Exception ex) { HubCompat.Fail(failures, e, ex); continue; }
                    if (detail.Count > 0) { changed++; ctx.Log(HubCompat.Label(e), string.Join(", ", detail)); } else same++;
                }
                return "Updated " + HubRunContext.N(changed, "tag") + HubCompat.Skipped(same, "already set") + HubCompat.Skipped(off, "not a tag") + HubCompat.Failures(failures);
            }});

        // ---------- Revision clouds ----------
        c.Add(new HubAction { Key = "cloud.revision", Group = Annotation, Icon = "◔", Title = "Set cloud revision",
            Categories = CloudCats, Description = "Assign the chosen revision to the target revision clouds.",
            Inputs = { new HubChoiceInput("revision", "Revision", HubChoice.Revisions(doc)) },
            Run = ctx =>
            {
                // Clouds already on the chosen revision are counted and left alone.
                ElementId rid = ctx.RequireId("revision", "revision"); string name = ctx.Choice("revision").Label;
                int changed = 0, same = 0; List<string> failures = new();
                foreach (RevisionCloud rc in ctx.Targets.OfType<RevisionCloud>())
                {
                    if (rc.RevisionId == rid) { same++; continue; }
                    try { rc.RevisionId = rid; changed++; ctx.Log(HubCompat.Label(rc), "revision → " + name); }
                    catch (Exception ex) { HubCompat.Fail(failures, rc, ex); }
                }
                return "Set " + name + " on " + HubRunContext.N(changed, "cloud") + HubCompat.Skipped(same, "already that revision") + HubCompat.Failures(failures);
            }});
        c.Add(new HubAction { Key = "line.style", Group = Annotation, Icon = "━", Title = "Set line style",
            Categories = LineCats, Description = "Change the line style of the target model / detail lines.",
            Inputs = { new HubChoiceInput("style", "Line style", LineStyles(doc)) },
            Run = ctx =>
            {
                ElementId sid = ctx.RequireId("style", "line style"); string name = ctx.Choice("style").Label;
                int changed = 0, same = 0, off = 0; List<string> failures = new();
                foreach (CurveElement ce in ctx.Targets.OfType<CurveElement>())
                {
                    try
                    {
                        // A null LineStyle yields a null id, which never equals sid, so such lines
                        // go on to the allowed-styles check.
                        if (ce.LineStyle?.Id == sid) { same++; continue; }
                        // GetLineStyleIds lists the styles this curve may take. A style outside
                        // that list is counted as not allowed, and no assignment is attempted.
                        if (!ce.GetLineStyleIds().Contains(sid)) { off++; continue; }
                        ce.LineStyle = ctx.Doc.GetElement(sid);
                        changed++; ctx.Log(HubCompat.Label(ce), "line style → " + name);
                    }
                    catch (Exception ex) { HubCompat.Fail(failures, ce, ex); }
                }
                return "Set " + name + " on " + HubRunContext.N(changed, "line") + HubCompat.Skipped(same, "already that style") + HubCompat.Skipped(off, "style not allowed for this line") + HubCompat.Failures(failures);
            }});
        c.Add(new HubAction { Key = "region.type", Group = Annotation, Icon = "▦", Title = "Change filled region type",
            Categories = RegionCats, Description = "Swap the target filled regions to another filled region type (other detail components are skipped).",
            Inputs = { new HubChoiceInput("type", "Region type", HubChoice.Types<FilledRegionType>(doc)) },
            Run = ctx =>
            {
                ElementId tid = ctx.RequireId("type", "type"); string name = ctx.Choice("type").Label;
                int changed = 0, same = 0, off = 0; List<string> failures = new();
                foreach (Element e in ctx.Targets)
                {
                    // Targets that are not FilledRegion objects are counted as not a filled
                    // region.
                    if (e is not FilledRegion fr) { off++; continue; }
                    if (fr.GetTypeId() == tid) { same++; continue; }
                    try { fr.ChangeTypeId(tid); changed++; ctx.Log(HubCompat.Label(fr), "type → " + name); }
                    catch (Exception ex) { HubCompat.Fail(failures, fr, ex); }
                }
                return "Changed " + HubRunContext.N(changed, "filled region") + HubCompat.Skipped(same, "already that type") + HubCompat.Skipped(off, "not a filled region") + HubCompat.Failures(failures);
            }});

        // ---------- Families ----------
        c.Add(new HubAction { Key = "fam.type", Group = Families, Icon = "▦", Title = "Change type by name",
            ModelOnly = true, Description = "Swap the targets to another type of their own category, by name: 'Type' or 'Family : Type'. Works for any family instance category (furniture, equipment, fixtures, generic models, columns, tags …).",
            Inputs = { new HubTextInput("type", "Type name") { Tooltip = "e.g. 'Chair-Task' or 'Desk : 1800 x 900'" } },
            Preview = ctx =>
            {
                // Preview and Run share TypeByNamePlan. notFound counts elements whose category
                // has no type of that name, and missingCats names those categories.
                var plan = TypeByNamePlan(ctx, out int same, out int notFound, out var missingCats);
                if (plan.Count == 0) return "Nothing changes" + HubCompat.Skipped(same, "already that type") + HubCompat.Skipped(notFound, "no such type in: " + string.Join(", ", missingCats)) + ".";
                return HubCompat.Lines(plan.Take(8).Select(x => HubCompat.Label(x.Element) + " · " + x.OldName + " → " + x.NewType.Name), 8, "→ ")
                       + (plan.Count > 8 ? "\n… +" + (plan.Count - 8) + " more" : "") + "\nChanges " + HubRunContext.N(plan.Count, "element") + HubCompat.Skipped(same, "already that type") + HubCompat.Skipped(notFound, "no such type in: " + string.Join(", ", missingCats));
            },
            Run = ctx =>
            {
                var plan = TypeByNamePlan(ctx, out int same, out int notFound, out var missingCats);
                // The run stops only when nothing would change and at least one category lacked
                // the type. If every target already has the type, it returns a zero count instead.
                if (plan.Count == 0 && notFound > 0) throw new HubActionException("No type named '" + ctx.Text("type") + "' in " + string.Join(", ", missingCats));
                int changed = 0, off = 0; List<string> failures = new();
                foreach (var x in plan)
                    try
                    {
                        // Validity is checked per element right before the swap. An inactive
                        // FamilySymbol is activated first, and a type that is not valid for the
                        // element is counted as off.
                        if (x.Element.IsValidType(x.NewType.Id)) { if (x.NewType is FamilySymbol fs && !fs.IsActive) fs.Activate(); x.Element.ChangeTypeId(x.NewType.Id); changed++; ctx.Log(HubCompat.Label(x.Element), "type " + x.OldName + " → " + x.NewType.Name); }
                        else off++;
                    }
                    catch (Exception ex) { HubCompat.Fail(failures, x.Element, ex); }
                return "Changed " + HubRunContext.N(changed, "element") + HubCompat.Skipped(same, "already that type") + HubCompat.Skipped(off, "type not valid for element") + HubCompat.Skipped(notFound, "no such type in their category") + HubCompat.Failures(failures);
            }});
        c.Add(new HubAction { Key = "fam.hosts", Group = Families, Icon = "☰", Title = "Host report",
            ReadOnly = true, ModelOnly = true, Description = "What the target family instances are hosted on (walls, floors, levels, faces, nothing), with counts; unhosted ones are selected.",
            Run = ctx =>
            {
                var byHost = new Dictionary<string, int>(); var unhosted = new List<ElementId>(); int off = 0;
                foreach (Element e in ctx.Targets)
                {
                    if (e is not FamilyInstance fi) { off++; continue; }
                    string h;
                    Element host = null;
                    // Reading Host can throw; a failed read is treated as no host.
                    try { host = fi.Host; } catch { }
                    // Hosted instances are grouped by the host's category name, or by its .NET
                    // class name when it has no category. Instances with a host face but no host
                    // element count as Face. The rest count as None and are gathered for
                    // selection.
                    if (host != null) h = host.Category?.Name ?? host.GetType().Name;
                    else if (fi.HostFace != null) h = "Face";
                    else { h = "None"; unhosted.Add(fi.Id); }
                    byHost[h] = byHost.TryGetValue(h, out int n) ? n + 1 : 1;
                }
                if (unhosted.Count > 0) { try { ctx.UiDoc.Selection.SetElementIds(unhosted); } catch { } }
                return string.Join(" · ", byHost.OrderByDescending(k => k.Value).Select(k => k.Key + " " + k.Value)) + (unhosted.Count > 0 ? " (unhosted selected)" : "") + HubCompat.Skipped(off, "not a family instance");
            }});

        // ---------- Design options ----------
        c.Add(new HubAction { Key = "coord.designoptions", Group = Families, Icon = "◔", Title = "Design options report",
            ReadOnly = true, Description = "How many targets sit in each design option (and in the main model); the ones in options are selected.",
            Run = ctx =>
            {
                // Targets are grouped by design option name. A target goes under 'Main model' when
                // it has no option or when reading its option throws.
                var byOpt = new Dictionary<string, int>(); var inOptions = new List<ElementId>();
                foreach (Element e in ctx.Targets)
                {
                    string opt = "Main model";
                    try { var option = e.DesignOption; if (option != null) { opt = option.Name; inOptions.Add(e.Id); } } catch { }
                    byOpt[opt] = byOpt.TryGetValue(opt, out int n) ? n + 1 : 1;
                }
                if (inOptions.Count > 0) { try { ctx.UiDoc.Selection.SetElementIds(inOptions); } catch { } }
                return string.Join(" · ", byOpt.OrderByDescending(k => k.Value).Select(k => k.Key + " " + k.Value)) + (inOptions.Count > 0 ? " (in options: selected)" : "");
            }});

        // ---------- Groups ----------
        c.Add(new HubAction { Key = "group.ungroup", Group = Families, Icon = "⊘", Title = "Ungroup",
            Categories = GroupCats, Destructive = true, Description = "Ungroup the target model / detail groups; their members stay in place as single elements.",
            Confirm = "Ungroup these groups? Members stay; the group instances go. You can undo in Revit.",
            Preview = ctx => { var gs = ctx.Targets.OfType<Group>().ToList(); return gs.Count == 0 ? "No groups among the targets." : HubCompat.Lines(gs.Select(g => HubCompat.Label(g) + " · " + HubRunContext.N(g.GetMemberIds().Count, "member")), 8, "✗ ") + "\nUngroups " + HubRunContext.N(gs.Count, "group"); },
            Run = ctx =>
            {
                int n = 0, totalMembers = 0; List<string> failures = new();
                // ToList takes a copy of the targets before ungrouping, because each successful
                // UngroupMembers removes a group instance.
                foreach (Group g in ctx.Targets.OfType<Group>().ToList())
                {
                    // The label is read before ungrouping, so it can still be used for the log and
                    // for failure text once the group is gone.
                    string name = HubCompat.Label(g);
                    try { var members = g.UngroupMembers(); n++; totalMembers += members.Count; ctx.Log(name, "ungrouped (" + members.Count + " members)"); }
                    catch (Exception ex) { failures.Add(name + ": " + HubCompat.Friendly(ex)); }
                }
                return "Ungrouped " + HubRunContext.N(n, "group") + " (" + totalMembers + " members)" + HubCompat.Failures(failures);
            }});
        c.Add(new HubAction { Key = "group.report", Group = Families, Icon = "☰", Title = "Group report",
            ReadOnly = true, Categories = GroupCats, Description = "Instances per group type among the targets, with member counts.",
            Run = ctx =>
            {
                var byType = new Dictionary<string, (int n, int members)>();
                foreach (Group g in ctx.Targets.OfType<Group>())
                {
                    // A group without a group type goes into a '?' bucket. A member count that
                    // cannot be read adds 0.
                    string type = g.GroupType?.Name ?? "?"; int members = 0;
                    try { members = g.GetMemberIds().Count; } catch { }
                    byType[type] = byType.TryGetValue(type, out var v) ? (v.n + 1, v.members + members) : (1, members);
                }
                // The first count covers all targets, while the type buckets hold only the Group
                // targets.
                return HubRunContext.N(ctx.Targets.Count, "group") + " in " + HubRunContext.N(byType.Count, "type") + " - "
                       + string.Join("; ", byType.OrderByDescending(k => k.Value.n).Take(8).Select(k => k.Key + " ×" + k.Value.n + " (" + k.Value.members + " members)"));
            }});

        // ---------- Viewports & sheets ----------
        c.Add(new HubAction { Key = "viewport.type", Group = ViewsSheets, Icon = "▤", Title = "Change viewport type",
            Categories = ViewportCats, Description = "Swap the target viewports to another viewport type (title style).",
            Inputs = { new HubChoiceInput("type", "Viewport type", HubChoice.Types(doc, BuiltInCategory.OST_Viewports)) },
            Run = ctx =>
            {
                ElementId tid = ctx.RequireId("type", "viewport type"); string name = ctx.Choice("type").Label;
                int changed = 0, same = 0; List<string> failures = new();
                foreach (Viewport v in ctx.Targets.OfType<Viewport>())
                {
                    if (v.GetTypeId() == tid) { same++; continue; }
                    try { v.ChangeTypeId(tid); changed++; ctx.Log(HubCompat.Label(v), "viewport type → " + name); }
                    catch (Exception ex) { HubCompat.Fail(failures, v, ex); }
                }
                return "Changed " + HubRunContext.N(changed, "viewport") + HubCompat.Skipped(same, "already that type") + HubCompat.Failures(failures);
            }});
        // The choice values are ViewportRotation members, which Run unboxes with a cast.
        c.Add(new HubAction { Key = "viewport.rotate", Group = ViewsSheets, Icon = "⟲", Title = "Rotate viewports on sheet",
            Categories = ViewportCats, Description = "Rotation on sheet of the target viewports: none, 90° clockwise or counter-clockwise.",
            Inputs = { new HubChoiceInput("rot", "Rotation", new List<HubChoice>
                       { new HubChoice("None", ViewportRotation.None), new HubChoice("90° clockwise", ViewportRotation.Clockwise), new HubChoice("90° counter-clockwise", ViewportRotation.Counterclockwise) }) },
            Run = ctx =>
            {
                var rot = (ViewportRotation)ctx.ChoiceValue("rot");
                int changed = 0, same = 0; List<string> failures = new();
                foreach (Viewport v in ctx.Targets.OfType<Viewport>())
                {
                    if (v.Rotation == rot) { same++; continue; }
                    try { v.Rotation = rot; changed++; ctx.Log(HubCompat.Label(v), "rotation → " + rot); }
                    catch (Exception ex) { HubCompat.Fail(failures, v, ex); }
                }
                return "Rotated " + HubRunContext.N(changed, "viewport") + HubCompat.Skipped(same, "already " + rot) + HubCompat.Failures(failures);
            }});
        c.Add(new HubAction { Key = "schedule.export", Group = ViewsSheets, Icon = "⇲", Title = "Export schedules",
            ReadOnly = true, Categories = ScheduleCats, Description = "Export the target schedules as tab-separated text files to a folder on the Desktop (Parapet-Schedules) and open it.",
            Inputs = { new HubCheckInput("headers", "Include column headers", true), new HubCheckInput("title", "Include title") },
            Run = ctx =>
            {
                // Files go to a fixed folder on the Desktop. CreateDirectory does nothing when the
                // folder already exists, and any error here stops the run.
                string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Parapet-Schedules");
                try { System.IO.Directory.CreateDirectory(folder); } catch (Exception ex) { throw new HubActionException("Could not create " + folder + ": " + HubCompat.Friendly(ex)); }
                // One options object serves every schedule: one header row or none, an optional
                // title, a tab delimiter and a double-quote text qualifier.
                var options = new ViewScheduleExportOptions { ColumnHeaders = ctx.Flag("headers") ? ExportColumnHeaders.OneRow : ExportColumnHeaders.None, Title = ctx.Flag("title"), FieldDelimiter = "\t", TextQualifier = ExportTextQualifier.DoubleQuote };
                int ok = 0, off = 0; var failures = new List<string>();
                foreach (ViewSchedule s in ctx.Targets.OfType<ViewSchedule>())
                {
                    // Templates and title block revision schedules are counted as skipped and not
                    // exported.
                    if (s.IsTemplate || s.IsTitleblockRevisionSchedule) { off++; continue; }
                    string fileName = s.Name;
                    // Characters not allowed in file names become '_', so a schedule named
                    // 'Doors/Windows' is written as 'Doors_Windows.txt'.
                    foreach (char bad in System.IO.Path.GetInvalidFileNameChars()) fileName = fileName.Replace(bad, '_');
                    try { s.Export(folder, fileName + ".txt", options); ok++; }
                    catch (Exception ex) { failures.Add(s.Name + ": " + HubCompat.Friendly(ex)); }
                }
                // The folder is opened through the shell only when at least one export succeeded.
                // A failure to open it is ignored.
                if (ok > 0) try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true }); } catch { }
                return "Exported " + HubRunContext.N(ok, "schedule") + " to " + folder + HubCompat.Skipped(off, "template or title block schedule") + HubCompat.Failures(failures);
            }});
    }

    /// <summary>
    /// Short aliases used by the spatial numbering helpers below.
    /// </summary>
    private static string L(Element e) => HubCompat.Label(e);
    private static string Sk(int n, string why) => HubCompat.Skipped(n, why);

    /// <summary>Generic type swap through ChangeTypeId.</summary>
    private static HubAction TypeSwap(string key, string group, string title, string noun, BuiltInCategory[] cats, List<HubChoice> types) =>
        new HubAction
        {
            Key = key, Group = group, Icon = "▦", Title = title, Categories = cats,
            Description = "Swap the target " + noun + "s to another type.",
            Inputs = { new HubChoiceInput("type", "New type", types) },
            Run = ctx =>
            {
                // Run reads the 'type' input built by TypeSwap. The same code serves every action
                // that TypeSwap creates; only the noun and the type list differ.
                ElementId tid = ctx.RequireId("type", "type");
                string name = ctx.Choice("type").Label;
                int changed = 0, same = 0, off = 0; List<string> failures = new();
                foreach (Element e in ctx.Targets)
                    try
                    {
                        // The checks run in order: already that type, then type valid for this
                        // element. Only after both does the code activate the family symbol and
                        // capture the old type name before the change.
                        if (e.GetTypeId() == tid) { same++; continue; }
                        if (!e.IsValidType(tid)) { off++; continue; }
                        if (ctx.Doc.GetElement(tid) is FamilySymbol fs && !fs.IsActive) fs.Activate();
                        string oldName = ctx.Doc.GetElement(e.GetTypeId()) is ElementType t ? t.Name : "?";
                        e.ChangeTypeId(tid); changed++;
                        ctx.Log(HubCompat.Label(e), "type " + oldName + " → " + name);
                    }
                    catch (Exception ex) { HubCompat.Fail(failures, e, ex); }
                return "Changed " + HubRunContext.N(changed, noun) + " to " + name + HubCompat.Skipped(same, "already that type") + HubCompat.Skipped(off, "type not valid for element") + HubCompat.Failures(failures);
            }};

    /// <summary>Panel / mullion type swap with an unpin-first option.</summary>
    private static string SwapPinned(HubRunContext ctx, string noun)
    {
        // Shared by the panel and mullion actions. The unpin flag decides whether pinned elements
        // are unpinned first or counted as still pinned.
        ElementId tid = ctx.RequireId("type", "type");
        string name = ctx.Choice("type").Label;
        bool unpin = ctx.Flag("unpin");
        int changed = 0, same = 0, stillPinned = 0, off = 0; List<string> failures = new();
        foreach (Element e in ctx.Targets)
            try
            {
                // The same-type test comes before the pin test, so a pinned element already of the
                // chosen type is neither unpinned nor reported as pinned.
                if (e.GetTypeId() == tid) { same++; continue; }
                if (e.Pinned) { if (!unpin) { stillPinned++; continue; } e.Pinned = false; }
                if (!e.IsValidType(tid)) { off++; continue; }
                if (ctx.Doc.GetElement(tid) is FamilySymbol fs && !fs.IsActive) fs.Activate();
                e.ChangeTypeId(tid); changed++;
                ctx.Log(HubCompat.Label(e), "type → " + name);
            }
            catch (Exception ex) { HubCompat.Fail(failures, e, ex); }
        return "Changed " + HubRunContext.N(changed, noun) + " to " + name + HubCompat.Skipped(same, "already that type")
               + HubCompat.Skipped(stillPinned, "pinned - tick the box") + HubCompat.Skipped(off, "type not valid") + HubCompat.Failures(failures);
    }

    /// <summary>
    /// Writes an element id parameter and reports whether it changed. A null id means keep: it
    /// returns false without any lookup. A missing or read-only parameter raises readOnly. An equal
    /// value or a refused Set returns false and adds nothing to detail.
    /// </summary>
    private static bool SetId(Element e, BuiltInParameter bip, ElementId id, string what, List<string> detail, ref bool readOnly)
    {
        if (id == null) return false;
        var p = e.get_Parameter(bip);
        if (p == null || p.IsReadOnly) { readOnly = true; return false; }
        if (p.AsElementId() == id) return false;
        if (!p.Set(id)) return false;
        detail.Add(what); return true;
    }

    /// <summary>
    /// Same contract as SetId but for doubles, and without a keep case.
    /// </summary>
    private static bool SetDouble(Element e, BuiltInParameter bip, double v, string what, List<string> detail, ref bool readOnly)
    {
        var p = e.get_Parameter(bip);
        if (p == null || p.IsReadOnly) { readOnly = true; return false; }
        // A value within 1e-9 of the current one is treated as equal, so floating-point noise does
        // not trigger a write.
        if (Math.Abs(p.AsDouble() - v) < 1e-9) return false;
        if (!p.Set(v)) return false;
        detail.Add(what); return true;
    }

    /// <summary>
    /// Choice list for the structural usage action. Each value is the enum member itself, which Run
    /// casts back.
    /// </summary>
    private static List<HubChoice> Usages() => new()
    {
        new HubChoice("Automatic", StructuralInstanceUsage.Automatic),
        new HubChoice("Girder", StructuralInstanceUsage.Girder),
        new HubChoice("Joist", StructuralInstanceUsage.Joist),
        new HubChoice("Purlin", StructuralInstanceUsage.Purlin),
        new HubChoice("Horizontal bracing", StructuralInstanceUsage.HorizontalBracing),
        new HubChoice("Kicker bracing", StructuralInstanceUsage.KickerBracing),
        new HubChoice("Truss chord", StructuralInstanceUsage.TrussChord),
        new HubChoice("Truss web", StructuralInstanceUsage.TrussWeb),
        new HubChoice("Other", StructuralInstanceUsage.Other),
    };

    /// <summary>
    /// Line styles come from the subcategories of the Lines category, each stored as the id of its
    /// projection graphics style. That id is compared against GetLineStyleIds and assigned as
    /// LineStyle. Any error leaves the list empty or partial, and the result is sorted by label.
    /// </summary>
    private static List<HubChoice> LineStyles(Document doc)
    {
        var list = new List<HubChoice>();
        try
        {
            foreach (Category c in doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).SubCategories)
            {
                var gs = c.GetGraphicsStyle(GraphicsStyleType.Projection);
                if (gs != null) list.Add(new HubChoice(c.Name, gs.Id));
            }
        }
        catch { }
        return list.OrderBy(c => c.Label).ToList();
    }

    // ---------------------------------------------------------------- text helpers

    private static string Rep(string cur, string find, string rep, bool matchCase) =>
        matchCase
            ? cur.Replace(find, rep)
            : System.Text.RegularExpressions.Regex.Replace(cur, System.Text.RegularExpressions.Regex.Escape(find), rep.Replace("$", "$$"),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Turns line breaks into spaces and cuts text longer than 36 characters to its first 33 plus
    /// an ellipsis; null becomes empty.
    /// </summary>
    private static string Short(string s)
    {
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
        return s.Length <= 36 ? s : s.Substring(0, 33) + "…";
    }

    // ---------------------------------------------------------------- grids

    /// <summary>Mark each element with the nearest vertical and horizontal grid names.</summary>
    private static List<(Element Element, Parameter Param, string Old, string New)> GridMarkPlan(
        HubRunContext ctx, out int far, out int noLoc, out int same, out int missing)
    {
        // All inputs are read up front. max is the search radius that Nearest compares plan
        // distances against.
        string prm = ctx.RequireText("param");
        // The separator comes straight from the 'sep' input's Text, with '-' used only when that
        // text is null. An empty separator therefore joins the two grid names directly.
        string sep = (ctx.Action.Inputs.First(i => i.Key == "sep") as HubTextInput)?.Text ?? "-";
        bool verticalFirst = ctx.ChoiceText("order").StartsWith("Vertical");
        double max = ctx.Length("max");

        far = 0; noLoc = 0; same = 0; missing = 0;
        // Only grids with straight curves take part. Each grid is classed once as vertical when
        // its Y extent is at least its X extent, so a grid at exactly 45° counts as vertical.
        var grids = new FilteredElementCollector(ctx.Doc).OfClass(typeof(Grid)).Cast<Grid>()
            .Where(g => g.Curve is Line)
            .Select(g =>
            {
                Line l = (Line)g.Curve;
                var d = l.GetEndPoint(1) - l.GetEndPoint(0);
                bool vertical = Math.Abs(d.Y) >= Math.Abs(d.X);
                return (Name: g.Name, Line: l, Vertical: vertical);
            }).ToList();
        // Without straight grids anywhere in the model nothing can be marked, so preview and run
        // both stop with this error.
        if (grids.Count == 0) throw new HubActionException("The model has no straight grids");

        var plan = new List<(Element, Parameter, string, string)>();
        foreach (Element e in ctx.Targets)
        {
            // Point-based elements use their point. Curve-based ones such as beams use the curve
            // midpoint (normalized parameter 0.5). Anything else counts as having no location.
            XYZ p = (e.Location as LocationPoint)?.Point
                    ?? (e.Location as LocationCurve)?.Curve?.Evaluate(0.5, true);
            if (p == null) { noLoc++; continue; }
            // The point is dropped to Z = 0 because distances are measured in plan.
            var flat = new XYZ(p.X, p.Y, 0);

            // Vertical and horizontal grids are searched separately. Both must find a grid within
            // max, or the element counts as far.
            string l1 = Nearest(grids.Where(g => g.Vertical).Select(g => (g.Name, g.Line)), flat, max);
            string l2 = Nearest(grids.Where(g => !g.Vertical).Select(g => (g.Name, g.Line)), flat, max);
            if (l1 == null || l2 == null) { far++; continue; }

            var p2 = e.LookupParameter(prm);
            // The mark parameter is looked up by name on each element and must be a writable
            // string parameter.
            if (p2 == null || p2.IsReadOnly || p2.StorageType != StorageType.String) { missing++; continue; }
            // With nearest vertical grid A, nearest horizontal grid 3 and separator '-', this
            // gives 'A-3', or '3-A' when horizontal comes first.
            string now = verticalFirst ? l1 + sep + l2 : l2 + sep + l1;
            string cur = p2.AsString() ?? "";
            if (cur == now) { same++; continue; }
            plan.Add((e, p2, cur, now));
        }
        return plan;
    }

    /// <summary>
    /// Measures the plan distance from the point to each grid line extended without end, not to its
    /// drawn segment, and keeps the name of the closest one.
    /// </summary>
    private static string Nearest(IEnumerable<(string Name, Line Line)> grids, XYZ flat, double max)
    {
        string name = null; double best = double.MaxValue;
        foreach (var g in grids)
        {
            try
            {
                XYZ a = g.Line.GetEndPoint(0), b = g.Line.GetEndPoint(1);
                var fa = new XYZ(a.X, a.Y, 0); var fb = new XYZ(b.X, b.Y, 0);
                // Builds an unbound line through the flattened end points. A grid whose line
                // cannot be built or measured is passed over by the catch.
                var line = Autodesk.Revit.DB.Line.CreateUnbound(fa, (fb - fa).Normalize());
                double d = line.Distance(flat);
                if (d < best) { best = d; name = g.Name; }
            }
            catch { }
        }
        // The name is returned only when the best distance is within max. With no grids, best
        // stays at double.MaxValue and the result is null.
        return best <= max ? name : null;
    }

    /// <summary>Rename grids by position. letters: A, B … Z, AA …</summary>
    private static List<(Grid G, string Old, string New)> GridNamePlan(HubRunContext ctx, out int other)
    {
        // Direction, style and order are read from the first word of the choice labels, so those
        // labels must keep their leading words.
        bool vertical = ctx.ChoiceText("which").StartsWith("Vertical");
        bool letters = ctx.ChoiceText("style").StartsWith("Letters");
        bool reverse = ctx.Flag("reverse");
        string prefix = ctx.Text("prefix");
        int start = ctx.Int("start");

        var list = new List<(Grid G, double V)>();
        other = 0;
        foreach (Grid g in ctx.Targets.OfType<Grid>())
        {
            // Curved grids and grids running in the other direction are counted together as other.
            if (!(g.Curve is Line l)) { other++; continue; }
            var d = l.GetEndPoint(1) - l.GetEndPoint(0);
            bool isV = Math.Abs(d.Y) >= Math.Abs(d.X);
            if (isV != vertical) { other++; continue; }
            XYZ m = l.Evaluate(0.5, true);
            // The sort key is the midpoint's X for vertical grids, giving left to right, and minus
            // Y for horizontal ones, so ascending order runs top to bottom. reverse flips either
            // order.
            list.Add((g, vertical ? m.X : -m.Y));
        }
        List<(Grid, double)> ordered = (reverse ? list.OrderByDescending(x => x.V) : list.OrderBy(x => x.V)).ToList();
        var plan = new List<(Grid G, string Old, string New)>();
        for (int i = 0; i < ordered.Count; i++)
        {
            // Letters are zero-based from start − 1, so start 1 gives A, B … and start 3 gives C,
            // D …. Numbers count from start itself.
            string tag = letters ? Letters(start - 1 + i) : (start + i).ToString();
            plan.Add((ordered[i].Item1, ordered[i].Item1.Name, prefix + tag));
        }
        return plan;
    }

    /// <summary>0 → A … 25 → Z, 26 → AA …</summary>
    private static string Letters(int index)
    {
        // This is bijective base 26: each step takes the last letter from index % 26, then moves
        // on to index / 26 − 1. For 27, 27 % 26 = 1 gives B and 27 / 26 − 1 = 0 gives A, so the
        // result is AB. A negative index returns an empty string.
        string s = "";
        for (; index >= 0; index = index / 26 - 1) s = (char)('A' + index % 26) + s;
        return s;
    }

    /// <summary>Rename through a temp name first so swaps among the targets can't collide.</summary>
    private static string RenameUnique(HubRunContext ctx, List<(Element Element, string Old, string New)> plan, string noun)
    {
        // Only entries whose name changes and is not blank are renamed. Blank and unchanged
        // entries are both reported as unchanged.
        var todo = plan.Where(x => x.Old != x.New && x.New.Trim().Length > 0).ToList();
        if (todo.Count == 0) return "All " + HubRunContext.N(plan.Count, noun) + " already carry these names";
        var failures = new List<string>();
        // done holds the ids of elements whose temporary name was set. Only those elements get
        // their final name in the second pass.
        var done = new HashSet<long>();
        // First pass: every element gets a temporary name of the form New + "_" + element id. This
        // lets a swap among the targets go through without a clash. Example: grids A (id 11) and B
        // (id 12) swapping become "B_11" and "A_12", and then "B" and "A".
        foreach (var x in todo)
            try { x.Element.Name = x.New + "_" + x.Element.Id.RcValue(); done.Add(x.Element.Id.RcValue()); }
            catch (Exception ex) { failures.Add(x.Old + ": " + HubCompat.Friendly(ex)); }
        int changed = 0;
        // If the final name fails, the element is set back to its old name so it is not left on
        // the temporary one. Errors in that restore are ignored.
        foreach (var x in todo)
            if (done.Contains(x.Element.Id.RcValue()))
                try { x.Element.Name = x.New; changed++; ctx.Log(x.Element.Id.RcValue() + " " + x.Old, "name → " + x.New); }
                catch (Exception ex) { failures.Add(x.Old + ": " + HubCompat.Friendly(ex)); try { x.Element.Name = x.Old; } catch { } }
        return "Renamed " + HubRunContext.N(changed, noun) + HubCompat.Skipped(plan.Count - todo.Count, "unchanged") + HubCompat.Failures(failures);
    }

    /// <summary>
    /// Grids and levels both work on the active view, and each target must be present in that view.
    /// </summary>
    private static string Bubbles(HubRunContext ctx, string noun)
    {
        View view = ctx.ActiveView;
        string e0 = ctx.ChoiceText("end0"), e1 = ctx.ChoiceText("end1");
        if (e0 == "Keep" && e1 == "Keep") throw new HubActionException("Choose what to do with at least one end");
        int changed = 0, notInView = 0; List<string> failures = new();
        // Grids and levels are both DatumPlane, which provides the per-view bubble calls. Other
        // targets are dropped by OfType.
        foreach (DatumPlane d in ctx.Targets.OfType<DatumPlane>())
        {
            try
            {
                // Targets not contained in the active view are counted separately and never
                // touched.
                if (!RevitCompat.ViewContainsElement(ctx.Doc, view.Id, d.Id)) { notInView++; continue; }
                var detail = new List<string>();
                // The two ends are handled in turn, and a bubble is shown or hidden only when its
                // current state differs. An element therefore counts as changed only if at least
                // one end flipped.
                foreach (var (choice, end) in new[] { (e0, DatumEnds.End0), (e1, DatumEnds.End1) })
                {
                    if (choice == "Keep") continue;
                    bool shown = d.IsBubbleVisibleInView(end, view);
                    if (choice == "Show" && !shown) { d.ShowBubbleInView(end, view); detail.Add(end + " shown"); }
                    if (choice == "Hide" && shown) { d.HideBubbleInView(end, view); detail.Add(end + " hidden"); }
                }
                if (detail.Count > 0) { changed++; ctx.Log(HubCompat.Label(d), string.Join(", ", detail) + " in " + view.Name); }
            }
            catch (Exception ex) { HubCompat.Fail(failures, d, ex); }
        }
        return "Updated bubbles on " + HubRunContext.N(changed, noun) + " in " + view.Name + HubCompat.Skipped(notInView, "not visible in this view") + HubCompat.Failures(failures);
    }

    /// <summary>
    /// Y is rounded in steps of 10 internal units, so Y 12 and Y 14 share band 1 and sort by X,
    /// while Y 16 rounds to 2 and comes first because bands run high to low. Elements whose level
    /// cannot be found sort at elevation 0.
    /// </summary>
    private static List<(SpatialElement S, string Old, string New)> SpatialNumberPlan(HubRunContext ctx, out int unplaced)
    {
        string prefix = ctx.Text("prefix"); int start = ctx.Int("start");
        // Digits is clamped to 1…6 and becomes a pattern of zeros. With digits 3, the number 7
        // formats as '007'.
        string pad = new string('0', Math.Max(1, Math.Min(6, ctx.Int("digits"))));
        var all = ctx.Targets.OfType<SpatialElement>().ToList();
        // Placed means a point location and a positive area; every other spatial target counts as
        // unplaced.
        var placed = all.Where(s => s.Location is LocationPoint && s.Area > 0).ToList();
        unplaced = all.Count - placed.Count;
        // Level by level, then top to bottom in bands of Y, then left to right.
        var ordered = placed
            .Select(s => new { S = s, Pt = ((LocationPoint)s.Location).Point, Elev = ctx.Doc.GetElement(s.LevelId) is Level l ? l.Elevation : 0.0 })
            .OrderBy(x => x.Elev).ThenByDescending(x => Math.Round(x.Pt.Y / 10.0)).ThenBy(x => x.Pt.X)
            .Select(x => x.S).ToList();

        // Numbers run upward from start in the sorted order. With prefix 'R', start 1 and digits
        // 3, the first three elements get R001, R002 and R003.
        int n = start;
        var plan = new List<(SpatialElement, string, string)>();
        foreach (SpatialElement s in ordered)
        {
            // A null current number is shown as empty.
            plan.Add((s, s.Number ?? "", prefix + n.ToString(pad)));
            n++;
        }
        return plan;
    }

    private static string SpatialPlanText(List<(SpatialElement S, string Old, string New)> plan, int unplaced)
    {
        if (plan.Count == 0) return "No placed elements to renumber" + Sk(unplaced, "unplaced") + ".";
        // diff counts the entries whose number changes. The range shown runs from the first to the
        // last new number in plan order, including numbers already right.
        int diff = plan.Count(x => x.Old != x.New);
        return HubCompat.Lines(plan.Take(8).Select(x => L(x.S) + " · " + x.Old + " → " + x.New), 8, "→ ")
               + (plan.Count > 8 ? "\n… +" + (plan.Count - 8) + " more" : "")
               + "\nRenumbers " + HubRunContext.N(diff, "element") + " (" + plan[0].New + " to " + plan[plan.Count - 1].New + ")"
               + Sk(plan.Count - diff, "already right") + Sk(unplaced, "unplaced");
    }

    private static string ApplySpatialNumbers(HubRunContext ctx, List<(SpatialElement S, string Old, string New)> plan, int unplaced, string noun)
    {
        // An empty plan aborts the run; the preview only reports it.
        if (plan.Count == 0) throw new HubActionException("No placed " + noun + "s to renumber");
        int changed = 0, same = 0; List<string> failures = new();
        foreach (var (s, old, now) in plan)
        {
            if (old == now) { same++; continue; }
            try { s.Number = now; changed++; ctx.Log(HubCompat.Label(s), "number " + old + " → " + now); }
            catch (Exception ex) { HubCompat.Fail(failures, s, ex); }
        }
        return "Renumbered " + HubRunContext.N(changed, noun) + HubCompat.Skipped(same, "already right") + HubCompat.Skipped(unplaced, "unplaced") + HubCompat.Failures(failures);
    }

    private static List<(Element Element, ElementType NewType, string OldName)> TypeByNamePlan(HubRunContext ctx, out int same, out int notFound, out List<string> missingCats)
    {
        string name = ctx.RequireText("type");
        same = 0; notFound = 0; missingCats = new List<string>();
        // The cache is keyed by category id value. A null entry is stored as well, so a category
        // without the type is searched once and added to missingCats once.
        var typeByCategory = new Dictionary<long, ElementType>();
        var plan = new List<(Element, ElementType, string)>();

        foreach (Element e in ctx.Targets)
        {
            // Elements without a category cannot be matched and count as not found.
            if (e.Category == null) { notFound++; continue; }
            long catId = e.Category.Id.RcValue();
            if (!typeByCategory.TryGetValue(catId, out ElementType target))
            {
                // Matches the type name alone, 'Family : Type' or 'Family:Type', ignoring case.
                // When several types match, the first one in collector order wins.
                target = new FilteredElementCollector(ctx.Doc)
                    .OfCategoryId(e.Category.Id).WhereElementIsElementType().Cast<ElementType>()
                    .FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(t.FamilyName + " : " + t.Name, name, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(t.FamilyName + ":" + t.Name, name, StringComparison.OrdinalIgnoreCase));
                typeByCategory[catId] = target;
                if (target == null) missingCats.Add(e.Category.Name);
            }
            if (target == null) { notFound++; continue; }
            if (e.GetTypeId() == target.Id) { same++; continue; }
            plan.Add((e, target, ctx.Doc.GetElement(e.GetTypeId()) is ElementType ot ? ot.Name : "?"));
        }
        // Distinct removes repeats when separate categories share a display name.
        missingCats = missingCats.Distinct().ToList();
        return plan;
    }
}
