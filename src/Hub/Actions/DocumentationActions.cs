/*
 * Registers five documentation actions in the hub catalog: tag untagged targets, tag all targets,
 * align tags, and add or remove a revision on sheets. Each Run lambda walks ctx.Targets, logs each
 * element it changes, and returns a summary built from HubRunContext.N and Skipped. When nothing
 * was changed it throws HubActionException instead. Both tagging actions go through Tag, which
 * picks a tag type per category through TagTypeFor and a per-run cache keyed on the category id
 * value. Alignment reads and writes head positions through HeadPosition and SetHeadPosition, which
 * cover both IndependentTag and SpatialElementTag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitElementHub.Hub.Actions;

/// <summary>
/// Documentation pack: view tagging, tag alignment and sheet revisions.
/// </summary>
internal static class DocumentationActions
{
    /// <summary>
    /// Shared group name given to every action registered in Register.
    /// </summary>
    private const string Group = "Documentation";

    /// <summary>
    /// doc is read only here, to fill the two revision choice lists, so those lists hold the
    /// revisions that exist when Register runs; each Run uses ctx.Doc instead.
    /// </summary>
    public static void Register(HubActionCatalog c, Document doc)
    {
        // =====================================================================================
        //  Tag elements in the active view - one default tag per target element, horizontal,
        //  placed at the centre of the element's bounding box in the view.
        // =====================================================================================
        c.Add(new HubAction
        {
            Key = "doc.tag.untagged",
            Group = Group,
            Icon = "⌖",
            Title = "Tag untagged in active view",
            Description =
                "Place a tag on each target that has no tag in the active view, using the default tag type " +
                "of its category (doors → door tags, walls → wall tags …). Rooms, spaces and areas are handled by their own actions.",
            Inputs = { new HubCheckInput("leader", "Add leader", false) },
            Run = ctx => Tag(ctx, onlyUntagged: true)
        });

        // Same input and runner as the untagged action, but with onlyUntagged false, so Tag never
        // collects the view's existing tags and does not skip tagged targets.
        c.Add(new HubAction
        {
            Key = "doc.tag.all",
            Group = Group,
            Icon = "⌖",
            Title = "Tag all in active view",
            Description = "Place a tag on every target visible in the active view, even if it already has one.",
            Inputs = { new HubCheckInput("leader", "Add leader", false) },
            Run = ctx => Tag(ctx, onlyUntagged: false)
        });

        // =====================================================================================
        //  Align selected tags - the first target is the reference line, every other tag slides
        //  to match it on the chosen axis.
        // =====================================================================================
        c.Add(new HubAction
        {
            Key = "doc.tag.align",
            Group = Group,
            Icon = "≡",
            Title = "Align tags",
            Description =
                "Line up the target tags in the active view with the first one: horizontal matches its Y, vertical matches its X. " +
                "Targets that are not tags are skipped.",
            Inputs = { new HubChoiceInput("axis", "Align", HubChoice.Of("Horizontal (match Y)", "Vertical (match X)"), 0, true) },
            Run = ctx =>
            {
                View view = ctx.ActiveView;
                // Only the prefix of the chosen text is tested, so any choice not starting with
                // "Horizontal" means vertical alignment.
                bool horizontal = ctx.ChoiceText("axis").StartsWith("Horizontal", StringComparison.OrdinalIgnoreCase);

                var tags = new List<Element>();
                int notTags = 0;
                int otherView = 0;
                foreach (Element e in ctx.Targets)
                {
                    // The type test runs before the view test, so a non-tag in another view is
                    // counted in notTags, not otherView.
                    if (e is not IndependentTag && e is not SpatialElementTag) { notTags++; continue; }
                    if (e.OwnerViewId != view.Id) { otherView++; continue; }
                    tags.Add(e);
                }
                // The message gives one reason only, preferring the non-tag count over the
                // other-view count.
                if (tags.Count < 2)
                    throw new HubActionException("Pick at least two tags in " + view.Name +
                        (notTags > 0 ? " (" + notTags + " targets are not tags)" : otherView > 0 ? " (" + otherView + " tags are in other views)" : ""));

                // The first kept target in ctx.Targets order is the reference and is never moved.
                XYZ reference = HeadPosition(tags[0]);
                int aligned = 0;
                foreach (Element tag in tags.Skip(1))
                {
                    XYZ head = HeadPosition(tag);
                    // Only one coordinate changes and Z is always kept; with reference (10,5,0)
                    // and head (2,8,0), horizontal gives (2,5,0) and vertical gives (10,8,0).
                    XYZ target = horizontal
                        ? new XYZ(head.X, reference.Y, head.Z)
                        : new XYZ(reference.X, head.Y, head.Z);
                    // Tags already on the line are not counted, so the summary reports them as
                    // tags.Count - 1 - aligned "already aligned".
                    if (target.IsAlmostEqualTo(head)) continue;

                    SetHeadPosition(tag, target);
                    aligned++;
                    ctx.Log(Label(tag), (horizontal ? "Y" : "X") + " aligned to tag " + tags[0].Id.RcValue());
                }

                return "Aligned " + HubRunContext.N(aligned, "tag") + " to tag " + tags[0].Id.RcValue() + Skipped(tags.Count - 1 - aligned, "already aligned") +
                       Skipped(notTags, "not a tag") + Skipped(otherView, "in another view");
            }
        });

        // =====================================================================================
        //  Revision sheet placement - adds/removes the chosen revision on the target sheets'
        //  additional revision list.
        // =====================================================================================
        c.Add(new HubAction
        {
            Key = "doc.rev.add",
            Group = Group,
            Icon = "⊕",
            Title = "Add revision to sheets",
            Categories = new[] { BuiltInCategory.OST_Sheets },
            Description = "Add the chosen revision to the revision schedule of each target sheet.",
            Inputs = { new HubChoiceInput("revision", "Revision", HubChoice.Revisions(doc), 0, true) },
            Run = ctx =>
            {
                // revText is built once and reused in every log line, the summary and the error
                // messages.
                ElementId revId = ctx.RequireId("revision", "Revision");
                string revText = RevisionLabel(ctx.Doc, revId);
                int added = 0;
                int already = 0;
                // OfType drops non-sheet targets without counting them in any skip total.
                foreach (ViewSheet sheet in ctx.Targets.OfType<ViewSheet>())
                {
                    // GetAllRevisionIds includes revisions coming from clouds as well as
                    // additional ones, so a revision already shown by a cloud is not added a
                    // second time.
                    if (sheet.GetAllRevisionIds().Contains(revId)) { already++; continue; }
                    // The additional list is copied, extended and written back whole, because
                    // SetAdditionalRevisionIds replaces the sheet's full list.
                    var list = sheet.GetAdditionalRevisionIds().ToList();
                    list.Add(revId);
                    sheet.SetAdditionalRevisionIds(list);
                    added++;
                    ctx.Log(Label(sheet), "revision " + revText + " added");
                }
                // This also fires when no target is a sheet, since added stays 0.
                if (added == 0)
                    throw new HubActionException("All target sheets already carry " + revText);
                return "Added " + revText + " to " + HubRunContext.N(added, "sheet") + Skipped(already, "already on sheet");
            }
        });

        c.Add(new HubAction
        {
            Key = "doc.rev.remove",
            Group = Group,
            Icon = "⊖",
            Title = "Remove revision from sheets",
            Categories = new[] { BuiltInCategory.OST_Sheets },
            Description = "Remove the chosen revision from each target sheet. Revisions that come from a revision cloud on the sheet cannot be removed here.",
            Inputs = { new HubChoiceInput("revision", "Revision", HubChoice.Revisions(doc), 0, true) },
            Run = ctx =>
            {
                ElementId revId = ctx.RequireId("revision", "Revision");
                string revText = RevisionLabel(ctx.Doc, revId);
                int removed = 0;
                int notOnSheet = 0;
                int ownedByCloud = 0;
                foreach (ViewSheet sheet in ctx.Targets.OfType<ViewSheet>())
                {
                    // Only the additional list can be edited through the API, so removal starts
                    // from it rather than from all revision ids.
                    var list = sheet.GetAdditionalRevisionIds().ToList();
                    if (!list.Contains(revId))
                    {
                        // may come from a cloud drawn on the sheet - then it is part of AllRevisionIds but not removable here
                        if (sheet.GetAllRevisionIds().Contains(revId)) ownedByCloud++;
                        else notOnSheet++;
                        continue;
                    }
                    list.Remove(revId);
                    sheet.SetAdditionalRevisionIds(list);
                    removed++;
                    ctx.Log(Label(sheet), "revision " + revText + " removed");
                }
                // When nothing was removed, the cloud explanation wins over the "not on sheet" one
                // as soon as one sheet had the revision from a cloud.
                if (removed == 0)
                    throw new HubActionException(ownedByCloud > 0
                        ? revText + " comes from revision clouds on these sheets; delete the clouds instead"
                        : "None of the target sheets carries " + revText);
                return "Removed " + revText + " from " + HubRunContext.N(removed, "sheet") + Skipped(notOnSheet, "not on sheet") +
                       Skipped(ownedByCloud, "from a revision cloud");
            }
        });
    }

    // ---------------------------------------------------------------- tagging

    private static string Tag(HubRunContext ctx, bool onlyUntagged)
    {
        Document doc = ctx.Doc;
        View view = ctx.ActiveView;
        // Templates, sheets and schedules cannot hold element tags, so they are refused before any
        // target is examined.
        if (view is null || view.IsTemplate || view is ViewSheet || view.ViewType == ViewType.Schedule)
            throw new HubActionException("Open a model view (plan, section, elevation, 3D …) to place tags");

        bool leader = ctx.Flag("leader");

        // elements already tagged somewhere in this view
        var alreadyTagged = new HashSet<ElementId>();
        // Filled only for the untagged mode. It holds the ids each IndependentTag in this view
        // refers to, as returned by RevitCompat.TaggedLocalIds. Spatial tags are not read, since
        // spatial targets are skipped anyway.
        if (onlyUntagged)
            foreach (IndependentTag tag in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
                foreach (ElementId id in RevitCompat.TaggedLocalIds(tag))
                    alreadyTagged.Add(id);

        // Lives for one run only and is keyed by category id value, so each category's tag type is
        // resolved at most once per run.
        var tagTypes = new Dictionary<long, ElementId>();
        // A sorted set holds each category name once, in alphabetical order, for the error and
        // summary text.
        var noFamily = new SortedSet<string>();
        int done = 0;
        int already = 0;
        int notVisible = 0;
        int spatial = 0;
        int cannot = 0;
        int noFamilyCount = 0;

        foreach (Element target in ctx.Targets)
        {
            // Elements with no category and element types cannot be tagged by category, so they
            // count as "cannot".
            if (target.Category is null || target is ElementType) { cannot++; continue; }
            if (IsSpatial(target)) { spatial++; continue; }

            if (onlyUntagged && alreadyTagged.Contains(target.Id)) { already++; continue; }

            // A category with no tag type goes to noFamilyCount and its name is recorded; the
            // cached InvalidElementId keeps later targets of that category from repeating the
            // lookup.
            ElementId tagType = TagTypeFor(doc, target.Category, tagTypes);
            if (tagType == ElementId.InvalidElementId) { noFamilyCount++; noFamily.Add(target.Category.Name); continue; }

            // needs to be visible in the view to tag it
            BoundingBoxXYZ? box = null;
            // A missing box and an exception from get_BoundingBox are both treated as "not visible
            // in this view".
            try { box = target.get_BoundingBox(view); } catch { }
            if (box is null) { notVisible++; continue; }
            // The tag is placed at the box centre; Min (0,0,0) and Max (4,2,10) give (2,1,5).
            XYZ point = (box.Min + box.Max) / 2;

            try
            {
                // Any exception from Create or the later steps lands in the catch below and counts
                // as "cannot".
                var tag = IndependentTag.Create(doc, view.Id, new Reference(target), leader, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, point);
                if (tag is null) { cannot++; continue; }

                // Create() uses a default pick - switch to the category default tag if they differ
                if (tag.GetTypeId() != tagType)
                    try { tag.ChangeTypeId(tagType); } catch { }

                done++;
                // Recording the new tag stops a target that appears again in ctx.Targets from
                // being tagged twice in untagged mode.
                alreadyTagged.Add(target.Id);
                ctx.Log(Label(target), "tagged in " + view.Name);
            }
            catch
            {
                cannot++;
            }
        }

        if (done == 0)
        {
            // The checks run in order and the first match wins. The no-family message fires when
            // those targets cover every target that was not already tagged or spatial; with 5
            // targets, 1 already tagged, 1 spatial and 3 without a family, 3 >= 3 selects it.
            if (noFamilyCount > 0 && noFamilyCount >= ctx.Targets.Count - already - spatial)
                throw new HubActionException("No tag family loaded for " + string.Join(", ", noFamily));
            if (already > 0 && already == ctx.Targets.Count)
                throw new HubActionException("All targets are already tagged in " + view.Name);
            if (notVisible > 0 && notVisible == ctx.Targets.Count)
                throw new HubActionException("None of the targets is visible in " + view.Name);
            if (spatial > 0 && spatial == ctx.Targets.Count)
                throw new HubActionException("Rooms, spaces and areas are tagged with their own actions");
            // Fallback for mixed causes, such as some targets not visible and some failing to
            // create.
            throw new HubActionException("No tags placed in " + view.Name);
        }

        // Skipped leaves out every zero count, so the summary lists only the reasons that
        // occurred.
        return "Tagged " + HubRunContext.N(done, "element") + " in " + view.Name +
               Skipped(already, "already tagged") + Skipped(notVisible, "not visible in view") +
               Skipped(noFamilyCount, "no tag family for " + string.Join(", ", noFamily)) +
               Skipped(spatial, "rooms/spaces/areas") + Skipped(cannot, "cannot be tagged");
    }

    /// <summary>
    /// Rooms, spaces and areas use spatial tags, so Tag excludes them instead of creating
    /// IndependentTags for them.
    /// </summary>
    private static bool IsSpatial(Element e) =>
        RevitCompat.IsCategory(e, BuiltInCategory.OST_Rooms) ||
        RevitCompat.IsCategory(e, BuiltInCategory.OST_MEPSpaces) ||
        RevitCompat.IsCategory(e, BuiltInCategory.OST_Areas);

    /// <summary>
    /// The project's default tag type for an element category: the tag category is looked up
    /// (known table, otherwise "{category} Tags" by name), then its default type is used,
    /// otherwise the first loaded type of that tag category (alphabetical).
    /// </summary>
    private static ElementId TagTypeFor(Document doc, Category elementCategory, Dictionary<long, ElementId> cache)
    {
        // A cached InvalidElementId is returned as well, so a failed lookup is never repeated
        // within the run.
        long key = elementCategory.Id.RcValue();
        if (cache.TryGetValue(key, out ElementId? cached)) return cached;

        ElementId? tagCategoryId = null;
        // Linear scan of the table, comparing each element category's id value to key and turning
        // the matching tag category into an ElementId.
        foreach (var pair in KnownTagCategories)
            if (RevitCompat.IdValue(pair.Key) == key) { tagCategoryId = new ElementId(pair.Value); break; }
        if (tagCategoryId is null)
        {
            // Name fallback for categories not in the table; for example, category "Furniture
            // Systems" looks for a category named "Furniture Systems Tags", compared
            // case-insensitively.
            string guess = elementCategory.Name + " Tags";
            try
            {
                foreach (Category c in doc.Settings.Categories)
                    if (string.Equals(c.Name, guess, StringComparison.OrdinalIgnoreCase)) { tagCategoryId = c.Id; break; }
            }
            catch { }
        }

        ElementId result = ElementId.InvalidElementId;
        if (tagCategoryId is not null)
        {
            // A null result and an exception both fall through to the loaded-type search below.
            try { result = doc.GetDefaultFamilyTypeId(tagCategoryId) ?? ElementId.InvalidElementId; } catch { result = ElementId.InvalidElementId; }
            if (result == ElementId.InvalidElementId)
            {
                try
                {
                    // Picks the first tag type ordered by family name, then by type name, so the
                    // pick does not change between runs on the same set of loaded types.
                    result = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategoryId(tagCategoryId)
                        .Cast<FamilySymbol>().OrderBy(s => s.FamilyName).ThenBy(s => s.Name).Select(s => s.Id).FirstOrDefault() ?? ElementId.InvalidElementId;
                }
                catch { result = ElementId.InvalidElementId; }
            }
        }
        // Every outcome is cached, InvalidElementId included.
        cache[key] = result;
        return result;
    }

    // ---------------------------------------------------------------- alignment

    private static XYZ HeadPosition(Element tag) =>
        tag is IndependentTag it ? it.TagHeadPosition : ((SpatialElementTag)tag).TagHeadPosition;

    /// <summary>
    /// The cast in the else branch assumes the caller passed only IndependentTag or
    /// SpatialElementTag, as the align loop ensures by filtering targets first.
    /// </summary>
    private static void SetHeadPosition(Element tag, XYZ p)
    {
        if (tag is IndependentTag it) it.TagHeadPosition = p;
        else ((SpatialElementTag)tag).TagHeadPosition = p;
    }

    /// <summary>
    /// Gives "rev 3 (Issued)" when there is a description, "rev 3" when there is none, and plain
    /// "revision" when the id is not a Revision.
    /// </summary>
    private static string RevisionLabel(Document doc, ElementId revId) =>
        doc.GetElement(revId) is Revision r
            ? "rev " + r.SequenceNumber + (string.IsNullOrEmpty(r.Description) ? "" : " (" + r.Description + ")")
            : "revision";

    /// <summary>
    /// Sheets are labelled by number and name; every other element by its id value and name.
    /// </summary>
    private static string Label(Element e) => e is ViewSheet s ? s.SheetNumber + " " + s.Name : e.Id.RcValue() + " " + e.Name;
    /// <summary>
    /// Skipped(2, "not on sheet") yields ", 2 skipped (not on sheet)"; a count of zero yields an
    /// empty string.
    /// </summary>
    private static string Skipped(int n, string why) => n > 0 ? ", " + n + " skipped (" + why + ")" : "";

    /// <summary>Element category → tag category.</summary>
    private static readonly Dictionary<BuiltInCategory, BuiltInCategory> KnownTagCategories = new()
    {
        { BuiltInCategory.OST_Doors, BuiltInCategory.OST_DoorTags },
        { BuiltInCategory.OST_Windows, BuiltInCategory.OST_WindowTags },
        { BuiltInCategory.OST_Walls, BuiltInCategory.OST_WallTags },
        { BuiltInCategory.OST_Floors, BuiltInCategory.OST_FloorTags },
        { BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_CeilingTags },
        { BuiltInCategory.OST_Roofs, BuiltInCategory.OST_RoofTags },
        { BuiltInCategory.OST_Furniture, BuiltInCategory.OST_FurnitureTags },
        { BuiltInCategory.OST_Casework, BuiltInCategory.OST_CaseworkTags },
        { BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_GenericModelTags },
        { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralColumnTags },
        { BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralFramingTags },
        { BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_StructuralFoundationTags },
        { BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_MechanicalEquipmentTags },
        { BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalEquipmentTags },
        { BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_ElectricalFixtureTags },
        { BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_LightingFixtureTags },
        { BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_PlumbingFixtureTags },
        { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctTags },
        { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeTags },
        { BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_DuctTerminalTags },
        { BuiltInCategory.OST_Sprinklers, BuiltInCategory.OST_SprinklerTags },
        { BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_SpecialityEquipmentTags },
        { BuiltInCategory.OST_Parking, BuiltInCategory.OST_ParkingTags },
        { BuiltInCategory.OST_Planting, BuiltInCategory.OST_PlantingTags },
        { BuiltInCategory.OST_Site, BuiltInCategory.OST_SiteTags },
        { BuiltInCategory.OST_Stairs, BuiltInCategory.OST_StairsTags },
        { BuiltInCategory.OST_CurtainWallPanels, BuiltInCategory.OST_CurtainWallPanelTags },
    };
}
