/*
 * Registers eight view actions in a hub action catalog: a new isometric 3D view with a section box
 * around the targets, colour by parameter value, crop the active view to the targets, per-element
 * graphic overrides (reset, transparency, halftone, colour) and leaving temporary hide/isolate.
 * Each action's Run closure reads its inputs from the run context and converts lengths from
 * display units to internal units. It logs each item it changes and returns a one-line summary.
 * Shared helpers merge target bounding boxes by mapping all eight corners into world space, find a
 * solid fill pattern, and apply read-modify-write override edits to each target.
 */
#nullable enable
using Autodesk.Revit.DB;

namespace RevitElementHub.Hub.Actions;

/// <summary>View tasks: 3D-with-section-box, colour-by-parameter, crop, overrides.</summary>
internal static class VisualizationActions
{
    // Saturated, easy to tell apart
    private static readonly (string Name, Color Color)[] Palette =
    {
        ("Blue", new Color(0x42, 0x85, 0xF4)),
        ("Orange", new Color(0xF4, 0x8A, 0x34)),
        ("Green", new Color(0x4C, 0xAF, 0x50)),
        ("Red", new Color(0xE5, 0x4D, 0x42)),
        ("Purple", new Color(0x9C, 0x60, 0xD6)),
        ("Teal", new Color(0x26, 0xA6, 0x9A)),
        ("Yellow", new Color(0xF4, 0xC4, 0x30)),
        ("Pink", new Color(0xEC, 0x5E, 0x9C)),
        ("Brown", new Color(0x8D, 0x6E, 0x63)),
        ("Cyan", new Color(0x26, 0xC6, 0xDA)),
        ("Lime", new Color(0x9C, 0xCC, 0x38)),
        ("Indigo", new Color(0x5C, 0x6B, 0xC0)),
    };

    /// <summary>
    /// Choices for the single-colour override. Names must be unique because the chosen name is
    /// matched back with FirstOrDefault, which takes the first match.
    /// </summary>
    private static readonly (string Name, Color Color)[] NamedColors =
    {
        ("Red", new Color(0xE5, 0x4D, 0x42)),
        ("Orange", new Color(0xF4, 0x8A, 0x34)),
        ("Yellow", new Color(0xF4, 0xC4, 0x30)),
        ("Green", new Color(0x4C, 0xAF, 0x50)),
        ("Blue", new Color(0x42, 0x85, 0xF4)),
        ("Purple", new Color(0x9C, 0x60, 0xD6)),
        ("Grey", new Color(0x9E, 0x9E, 0x9E)),
    };

    /// <summary>
    /// The doc argument only shapes input labels and default values at registration; each Run works
    /// on ctx.Doc when the action executes.
    /// </summary>
    public static void Register(HubActionCatalog c, Document doc)
    {
        var lenLabel = RevitCompat.LengthUnitLabel(doc);
        // Defaults are 2 and 1 internal length units passed through LengthToDisplay and rounded to
        // zero decimals, so the form shows whole numbers in the model's display unit.
        var bufShown = Math.Round(RevitCompat.LengthToDisplay(doc, 2), 0);
        var marginShown = Math.Round(RevitCompat.LengthToDisplay(doc, 1), 0);

        // --- new 3D view with section box
        c.Add(new HubAction
        {
            Key = "viz.sectionbox",
            Group = "Visualization",
            Icon = "⬚",
            Title = "3D view with section box",
            Description = "Create a new isometric 3D view whose section box wraps the targets. "
                        + "The view is created but not opened.",
            Inputs = { new HubNumberInput("buffer", "Buffer (" + lenLabel + ")", bufShown, 0, 1000000000) },
            Run = ctx =>
            {
                // The buffer is entered in display units and must be converted back to internal
                // units before it pads a box in model coordinates.
                var buffer = RevitCompat.LengthToInternal(ctx.Doc, ctx.Number("buffer"));
                // A null view makes Union use each element's model bounding box. Elements without
                // one only add to skipped; the action fails only when none has a box.
                var box = Union(ctx.Targets, null, out var skipped)
                          ?? throw new HubActionException("None of the targets has a bounding box");
                // Padding is applied on all three axes. With a buffer of 2, a box from (0,0,0) to
                // (10,10,3) becomes (-2,-2,-2) to (12,12,5).
                box.Min -= new XYZ(buffer, buffer, buffer);
                box.Max += new XYZ(buffer, buffer, buffer);

                // Prefer the document's default 3D view type. If it is unset, fall back to the
                // first ViewFamilyType whose family is three-dimensional.
                var viewType = ctx.Doc.GetDefaultElementTypeId(ElementTypeGroup.ViewType3D);
                if (viewType == null || viewType == ElementId.InvalidElementId)
                    viewType = new FilteredElementCollector(ctx.Doc).OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional)?.Id;
                if (viewType == null) throw new HubActionException("No 3D view type in this model");

                var v = View3D.CreateIsometric(ctx.Doc, viewType);
                // The time-of-day suffix keeps names of runs in different seconds apart. If
                // assigning the name throws, the view keeps the name Revit gave it, and that name
                // is reported instead.
                var name = "Parapet 3D " + DateTime.Now.ToString("HH-mm-ss");
                try { v.Name = name; } catch { name = v.Name; }
                // Union builds its box without setting a Transform, so the section box is aligned
                // to the model axes.
                v.SetSectionBox(box);

                // The logged and returned counts exclude targets that Union skipped.
                ctx.Log(v.Id.RcValue() + " " + name, "3D view created around " + HubRunContext.N(ctx.Targets.Count - skipped, "element"));
                return "Created " + name + " around " + HubRunContext.N(ctx.Targets.Count - skipped, "element")
                     + (skipped > 0 ? ", " + skipped + " skipped (no geometry)" : "") + ". Open it from the Project Browser.";
            },
        });

        // --- colour by parameter value
        c.Add(new HubAction
        {
            Key = "viz.colorby",
            Group = "Visualization",
            Icon = "◧",
            Title = "Color by parameter value",
            Description = "Give every distinct value of a parameter its own colour in the active view "
                        + "(solid surface fill, cut fill and projection lines).",
            Inputs = { new HubParamInput("param", "Parameter") },
            Run = ctx =>
            {
                var paramName = ctx.RequireText("param", "Parameter name");
                var view = ctx.ActiveView;
                // Templates, schedules and sheets are rejected before any work, the same test
                // ApplyOverride makes.
                if (view.IsTemplate || view.ViewType == ViewType.Schedule || view.ViewType == ViewType.DrawingSheet)
                    throw new HubActionException("Active view cannot show element overrides");

                var solid = SolidFillId(ctx.Doc);
                // groups maps each value to its elements, and order records first-seen order.
                // OrderByDescending is stable, so groups with equal counts keep that order.
                var groups = new Dictionary<string, List<Element>>();
                var order = new List<string>();
                foreach (var e in ctx.Targets)
                {
                    var type = ctx.Doc.GetElement(e.GetTypeId()) as ElementType;
                    var val = SelectionActions.ReadParam(e, type, paramName);
                    // Blank and whitespace-only values all fall into one "(empty)" group rather
                    // than one group per blank string.
                    if (string.IsNullOrWhiteSpace(val)) val = "(empty)";
                    if (!groups.TryGetValue(val, out var list)) { list = new List<Element>(); groups[val] = list; order.Add(val); }
                    list.Add(e);
                }
                // Every target lands in some group, so this only fires when there are no targets.
                if (groups.Count == 0) throw new HubActionException("Nothing to colour");

                var done = 0;
                var skipped = 0;
                var i = 0;
                // The largest groups get the first palette colours. Values A(5), B(9), C(5), first
                // seen in that order, are coloured B Blue, A Orange, C Green.
                foreach (var key in order.OrderByDescending(k => groups[k].Count))
                {
                    // The index wraps with modulo, so the 13th group reuses Blue; the summary
                    // mentions the repeat.
                    var (nm, color) = Palette[i % Palette.Length];
                    i++;
                    // A fresh settings object replaces each element's existing overrides, unlike
                    // ApplyOverride, which edits the current ones.
                    var ogs = new OverrideGraphicSettings();
                    ogs.SetProjectionLineColor(color);
                    // Without a solid fill pattern only the projection line colour is set.
                    if (solid != null)
                    {
                        ogs.SetSurfaceForegroundPatternId(solid);
                        ogs.SetSurfaceForegroundPatternColor(color);
                        ogs.SetCutForegroundPatternId(solid);
                        ogs.SetCutForegroundPatternColor(color);
                    }
                    var set = 0;
                    foreach (var e in groups[key])
                    {
                        // A refused override only adds to skipped; the remaining elements and
                        // groups still get their colours.
                        try { view.SetElementOverrides(e.Id, ogs); set++; } catch { skipped++; }
                    }
                    done += set;
                    ctx.Log(paramName + " = " + key, nm + " on " + HubRunContext.N(set, "element"));
                }
                return "Colored " + HubRunContext.N(done, "element") + " in " + HubRunContext.N(groups.Count, "group")
                     + (groups.Count > Palette.Length ? " (palette repeats after " + Palette.Length + ")" : "")
                     + (skipped > 0 ? ", " + skipped + " skipped (override refused)" : "")
                     + (solid == null ? ", no solid fill pattern found - lines only" : "");
            },
        });

        // --- crop to targets
        c.Add(new HubAction
        {
            Key = "viz.crop",
            Group = "Visualization",
            Icon = "⧈",
            Title = "Crop active view to targets",
            Description = "Set the crop region of the active plan, section or elevation to the extents of the targets plus a margin.",
            Inputs = { new HubNumberInput("margin", "Margin (" + lenLabel + ")", marginShown, 0, 1000000000) },
            Run = ctx =>
            {
                var view = ctx.ActiveView;
                // 3D views are turned away here because their framing is set with a section box,
                // not a 2D crop.
                if (view is View3D) throw new HubActionException("Active view is 3D - use \"3D view with section box\"");
                if (view.IsTemplate || view.ViewType == ViewType.Schedule || view.ViewType == ViewType.Legend
                    || view.ViewType == ViewType.DrawingSheet)
                    throw new HubActionException("Active view has no crop region");

                var margin = RevitCompat.LengthToInternal(ctx.Doc, ctx.Number("margin"));
                // Passing the view gives each element's box as seen in that view. Elements that
                // return null there are counted as skipped.
                var world = Union(ctx.Targets, view, out var skipped);
                if (world == null) throw new HubActionException("None of the targets is visible in " + view.Name);

                // Fit the world-space extents into the crop box's own plane axes
                var cur = view.CropBox;
                // The crop box transform maps crop-local coordinates to the model. Its inverse
                // brings world corners into the crop frame, so the extents are measured along the
                // view's own axes.
                var t = cur.Transform;
                var inv = t.Inverse;
                XYZ? mn = null, mx = null;
                // All eight corners are mapped, because in a rotated view the extents of a world
                // box depend on every corner, not just Min and Max.
                foreach (var p in Corners(world))
                {
                    var local = inv.OfPoint(p);
                    mn = mn == null ? local : new XYZ(Math.Min(mn.X, local.X), Math.Min(mn.Y, local.Y), Math.Min(mn.Z, local.Z));
                    mx = mx == null ? local : new XYZ(Math.Max(mx.X, local.X), Math.Max(mx.Y, local.Y), Math.Max(mx.Z, local.Z));
                }
                var box = new BoundingBoxXYZ { Transform = t };
                // Only X and Y get the margin; Z keeps the current crop depth. Local X extents of
                // 3 to 8 with a margin of 1 become 2 to 9.
                box.Min = new XYZ(mn!.X - margin, mn.Y - margin, cur.Min.Z);
                box.Max = new XYZ(mx!.X + margin, mx.Y + margin, cur.Max.Z);

                // The crop is turned on before the box is assigned. Any API failure is rethrown as
                // a HubActionException carrying the original message.
                try { view.CropBoxActive = true; view.CropBox = box; }
                catch (Exception ex) { throw new HubActionException("Crop could not be set: " + ex.Message); }

                ctx.Log(view.Id.RcValue() + " " + view.Name, "crop set to " + HubRunContext.N(ctx.Targets.Count - skipped, "element"));
                return "Cropped " + view.Name + " to " + HubRunContext.N(ctx.Targets.Count - skipped, "element")
                     + (skipped > 0 ? ", " + skipped + " skipped (not in view)" : "");
            },
        });

        // --- reset / transparency / halftone / colour overrides
        c.Add(new HubAction
        {
            Key = "viz.reset",
            Group = "Visualization",
            Icon = "↺",
            Title = "Reset overrides in active view",
            Description = "Remove the per-element graphic overrides of the targets in the active view.",
            Run = ctx => ApplyOverride(ctx, "Reset", (v, e, ogs) => new OverrideGraphicSettings()),
        });
        c.Add(new HubAction
        {
            Key = "viz.transparency",
            Group = "Visualization",
            Icon = "◌",
            Title = "Set transparency",
            Description = "Surface transparency of the targets in the active view (0 = opaque, 100 = invisible). "
                        + "Other overrides are kept.",
            Inputs = { new HubNumberInput("pct", "Transparency %", 50, 0, 100) },
            Run = ctx =>
            {
                // Clamps to 0..100 even if the input bounds were not enforced, so 130 becomes 100
                // and -5 becomes 0.
                var t = Math.Max(0, Math.Min(100, ctx.Int("pct")));
                // The closure changes only transparency on the overrides passed in, so other
                // settings survive the write-back.
                return ApplyOverride(ctx, "Transparency " + t + "%", (v, e, ogs) => { ogs.SetSurfaceTransparency(t); return ogs; });
            },
        });
        c.Add(new HubAction
        {
            Key = "viz.halftone",
            Group = "Visualization",
            Icon = "◐",
            Title = "Halftone",
            Description = "Draw the targets halftone in the active view. Other overrides are kept.",
            Inputs = { new HubCheckInput("off", "Turn halftone off instead", false) },
            Run = ctx =>
            {
                // The checkbox is inverted: left unchecked it turns halftone on.
                var on = !ctx.Flag("off");
                return ApplyOverride(ctx, on ? "Halftone" : "Halftone off", (v, e, ogs) => { ogs.SetHalftone(on); return ogs; });
            },
        });
        c.Add(new HubAction
        {
            Key = "viz.color",
            Group = "Visualization",
            Icon = "■",
            Title = "Override color",
            Description = "Colour the targets in the active view (projection lines and solid surface / cut fill). "
                        + "Other overrides are kept.",
            Inputs = { new HubChoiceInput("color", "Color", HubChoice.Of(NamedColors.Select(n => n.Name).ToArray())) },
            Run = ctx =>
            {
                var name = ctx.ChoiceText("color");
                // If no name matches, FirstOrDefault returns the default tuple whose Color is
                // null, which the next line rejects.
                var pick = NamedColors.FirstOrDefault(n => n.Name == name);
                if (pick.Color == null) throw new HubActionException("Choose a color");
                // The pattern is looked up once per run, and every target's closure reuses it.
                var solid = SolidFillId(ctx.Doc);
                return ApplyOverride(ctx, pick.Name, (v, e, ogs) =>
                {
                    ogs.SetProjectionLineColor(pick.Color);
                    if (solid != null)
                    {
                        ogs.SetSurfaceForegroundPatternId(solid);
                        ogs.SetSurfaceForegroundPatternColor(pick.Color);
                        ogs.SetCutForegroundPatternId(solid);
                        ogs.SetCutForegroundPatternColor(pick.Color);
                    }
                    return ogs;
                });
            },
        });

        // --- leave temporary hide/isolate
        c.Add(new HubAction
        {
            Key = "viz.resettemp",
            Group = "Visualization",
            Icon = "◑",
            Title = "Reset temporary hide/isolate",
            NeedsTargets = false,
            Description = "Leave the temporary hide/isolate mode of the active view (same as Revit's "
                        + "reveal-mode Reset).",
            Run = ctx =>
            {
                var view = ctx.ActiveView;
                // Outside that mode the action returns a message without changing the view or
                // logging anything.
                if (!view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                    return view.Name + " is not in temporary hide/isolate";
                view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                ctx.Log(view.Id.RcValue() + " " + view.Name, "temporary hide/isolate reset");
                return "Reset temporary hide/isolate in " + view.Name;
            },
        });
    }

    /// <summary>
    /// Fetches each target's current overrides, passes them to edit and writes the result back, so
    /// an edit that changes one setting keeps the rest. View-specific elements owned by another
    /// view are skipped without an attempt. Any exception from edit or the API counts the element
    /// as skipped and the loop continues. Only successful writes are logged.
    /// </summary>
    private static string ApplyOverride(HubRunContext ctx, string what,
        Func<View, Element, OverrideGraphicSettings, OverrideGraphicSettings> edit)
    {
        var view = ctx.ActiveView;
        if (view.IsTemplate || view.ViewType == ViewType.Schedule || view.ViewType == ViewType.DrawingSheet)
            throw new HubActionException("Active view cannot show element overrides");
        var done = 0;
        var skipped = 0;
        foreach (var e in ctx.Targets)
        {
            if (e.ViewSpecific && e.OwnerViewId != view.Id) { skipped++; continue; }
            try
            {
                var ogs = edit(view, e, view.GetElementOverrides(e.Id));
                view.SetElementOverrides(e.Id, ogs);
                done++;
                ctx.Log(e.Id.RcValue() + " " + e.Name, what + " in " + view.Name);
            }
            catch { skipped++; }
        }
        return what + ": " + HubRunContext.N(done, "element") + " in " + view.Name
             + (skipped > 0 ? ", " + skipped + " skipped (not in view or override refused)" : "");
    }

    /// <summary>
    /// First asks for a drafting fill pattern by its literal name. If that returns null or throws,
    /// it scans every fill pattern element for the first that reports solid fill, treating patterns
    /// that throw as not solid. It returns null when nothing is found, and callers then colour
    /// lines only.
    /// </summary>
    private static ElementId? SolidFillId(Document doc)
    {
        try
        {
            var n = FillPatternElement.GetFillPatternElementByName(doc, FillPatternTarget.Drafting, "<Solid fill>");
            if (n != null) return n.Id;
        }
        catch { }
        try
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().FirstOrDefault(x =>
                {
                    try { return x.GetFillPattern().IsSolidFill; } catch { return false; }
                })?.Id;
        }
        catch { return null; }
    }

    /// <summary>Union of the targets' world-space boxes, optionally in a view.</summary>
    private static BoundingBoxXYZ? Union(IEnumerable<Element> elements, View? view, out int skipped)
    {
        skipped = 0;
        XYZ? min = null, max = null;
        foreach (var e in elements)
        {
            BoundingBoxXYZ? b = null;
            // A bounding box call that throws is treated the same as one that returns null.
            try { b = e.get_BoundingBox(view); } catch { }
            if (b == null) { skipped++; continue; }
            // Corners are mapped through each box's transform, so a box with a non-identity
            // transform still gives correct world extents.
            foreach (var p in Corners(b))
            {
                min = min == null ? p : new XYZ(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
                max = max == null ? p : new XYZ(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
            }
        }
        // Returns null when the sequence is empty or every element was skipped. The result carries
        // no Transform, so it is read as world-aligned.
        return min == null ? null : new BoundingBoxXYZ { Min = min, Max = max };
    }

    /// <summary>
    /// Corner i takes X from bit 0, Y from bit 1 and Z from bit 2. For i = 5 (binary 101) that
    /// gives (hi.X, lo.Y, hi.Z). Each corner goes through the box's Transform, or the identity if
    /// the Transform is null.
    /// </summary>
    private static IEnumerable<XYZ> Corners(BoundingBoxXYZ b)
    {
        var t = b.Transform ?? Transform.Identity;
        var lo = b.Min;
        var hi = b.Max;
        for (var i = 0; i < 8; i++)
        {
            yield return t.OfPoint(new XYZ(
                (i & 1) == 0 ? lo.X : hi.X,
                (i & 2) == 0 ? lo.Y : hi.Y,
                (i & 4) == 0 ? lo.Z : hi.Z));
        }
    }
}
