/*
 * Runs type-level hub actions by their keys. doc.Peek returns the preview text and doc.Do applies
 * the action and returns its summary, with options given as name/value pairs. The material report
 * runs through HubRun.RunOn, which also collects the element ids to check in the grid. Layered and
 * Desks build small models shared by several tests. Each test checks both the returned sentence
 * and the model afterwards.
 */
using Autodesk.Revit.DB;
using Xunit;
using static Autodesk.Revit.DB.BuiltInCategory;
using P = Autodesk.Revit.DB.BuiltInParameter;

namespace ParapetHub.Tests;

public class TypeActionTests
{
    [Theory]
    [InlineData("type.assemblycode", (P)(-1002502), "assembly code")]
    [InlineData("type.keynote", P.KEYNOTE_PARAM, "keynote")]
    public void Rule_cards_write_by_name_and_keep_set_values_unless_overwriting(string key, P bip, string what)
    {
        var doc = new Document();
        // A null value leaves the parameter off the type altogether, while "" sets it empty. The
        // parameter is added by its name together with bip.
        WallType T(string n, string v) { var t = doc.Type<WallType>(OST_Walls, "Basic Wall", n); return v == null ? t : t.With(what, v, bip); }
        // Exterior is empty, Interior already holds OLD, Curtain matches no rule, and Bare lacks
        // the parameter.
        var types = new Element[] { T("Exterior 200", ""), T("Interior 100", "OLD"), T("Curtain", ""), T("Bare", null) };
        // Rules accept "=" or "->" and * wildcards. The text after "|" is not part of the written
        // code, so B2010 alone is written.
        const string rules = "*Exterior* = B2010 | Exterior walls\n*Interior* -> C1010";
        // With overwrite off, only Exterior is written; Interior is skipped because it is already
        // set.
        Assert.Equal("Writes 1 " + what + ", 1 skipped (already set, overwrite off), 1 skipped (no rule matches), 1 skipped (no " + what + " on the type)\n→ Basic Wall : Exterior 200 · (empty) → B2010", doc.Peek(key, types, ("table", rules)));
        Assert.Equal("Wrote 2 " + what + "s, 1 skipped (no rule matches), 1 skipped (no " + what + " on the type)", doc.Do(key, types, ("table", rules), ("overwrite", true)));
        Assert.Equal(("B2010", "C1010"), (types[0].get_Parameter(bip).AsString(), types[1].get_Parameter(bip).AsString()));
        // A table holding only a comment line has no rules, so nothing is written and a hint comes
        // back.
        Assert.Equal("Rules need lines like '*Exterior* = B2010'", doc.Do(key, types, ("table", "# none")));
    }

    /// <summary>A wall of type Ext: brick finish layer, a structure layer without material, concrete structural material; the wall's Finish is brick.</summary>
    static (Document, WallType, Element, Material, Material) Layered()
    {
        var doc = new Document();
        var brick = doc.Put<Material>(OST_Walls, "Brick"); var concrete = doc.Put<Material>(OST_Walls, "Concrete");
        var t = doc.Type<WallType>(OST_Walls, "Basic Wall", "Ext").With("Structural Material", concrete.Id, type: SpecTypeId.Reference.Material);
        doc.Edit(() => t.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer>
            { new(0.3, MaterialFunctionAssignment.Finish1, brick.Id), new(0.2, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId) })));
        var wall = doc.Put<Wall>(OST_Walls).Typed(t).With("Finish", brick.Id, type: SpecTypeId.Reference.Material);
        return (doc, t, wall, brick, concrete);
    }

    [Fact]
    public void Material_report_lists_layers_and_parameters_and_flags_empty_slots()
    {
        var (doc, _, wall, _, _) = Layered();
        var rows = new List<ElementId>();
        // The report counts both compound layers and the Structural Material parameter. The layer
        // with no material shows as (none) and is flagged, and the wall's id is added to rows.
        Assert.Equal("3 materials across 1 type - Brick ×1; (none) ×1; Concrete ×1 · 1 with an empty material slot (checked in the grid)\n→ Basic Wall : Ext · layer 1 Finish1 0.3' Brick · layer 2 Structure 0.2' (none) · Structural Material Concrete",
            HubRun.RunOn(HubRun.Action(doc, "type.materialreport"), doc, new[] { wall }, rows));
        Assert.Equal(new[] { wall.Id }, rows);
    }

    [Fact]
    public void Material_swap_replaces_layers_and_parameters()
    {
        var (doc, t, wall, brick, concrete) = Layered();
        // Brick sits in the type's finish layer and in the wall's Finish parameter, giving 2 slots
        // on 2 elements.
        Assert.StartsWith("Replaces 2 material slots on 2 elements\n", doc.Peek("type.materialswap", new[] { wall }, ("from", "Brick"), ("to", "Concrete")));
        Assert.Equal("Replaced 2 material slots with Concrete", doc.Do("type.materialswap", new[] { wall }, ("from", "Brick"), ("to", "Concrete")));
        Assert.Equal((concrete.Id, concrete.Id), (t.GetCompoundStructure().GetMaterialId(0), wall.LookupParameter("Finish").AsElementId()));
        Assert.Equal("Choose two different materials", doc.Do("type.materialswap", new[] { wall }, ("from", "Brick"), ("to", "Brick")));
    }

    [Fact]
    public void Type_parameter_table_writes_typed_values_to_matching_types()
    {
        var doc = new Document();
        // Ext has Type Comments and a length Width; Other does not appear in the table.
        var ext = doc.Type<WallType>(OST_Walls, "Basic Wall", "Ext").With("Type Comments", "").With("Width", 0.5, type: SpecTypeId.Length);
        var other = doc.Type<WallType>(OST_Walls, "Basic Wall", "Other");
        const string table = "Basic Wall : Ext -> Type Comments=Load bearing; Width=0.75; Fire Rating=60";
        // Fire Rating does not exist on Ext, so 2 of its 3 values are written, and "0.75" is
        // stored as a double.
        Assert.Equal("Wrote 2 values, 1 skipped (type not in the table), 1 skipped (no such parameter or read-only)", doc.Do("type.paramtable", new[] { ext, other }, ("table", table)));
        Assert.Equal(("Load bearing", 0.75), (ext.LookupParameter("Type Comments").AsString(), ext.LookupParameter("Width").AsDouble()));
        // A line using "=" in place of "->" is refused as a whole table.
        Assert.Equal("Table needs lines like 'Type name -> Param=value; Param2=value'", doc.Do("type.paramtable", new[] { ext }, ("table", "Ext = Width=1")));
    }

    [Fact]
    public void Name_pattern_keeps_names_unique_within_the_family()
    {
        var doc = new Document();
        // Every door type made here has width 3 and height 7, so the pattern gives "Door 3x7" for
        // each.
        ElementType T(string n) => doc.Type<ElementType>(OST_Doors, "Door", n).With("Width", 3.0).With("Height", 7.0);
        var a = T("A"); var b = T("B"); T("Door 3x7");
        // The existing "Door 3x7" keeps the plain name, so A and B take the next free counters,
        // (2) and (3).
        Assert.Equal("Renames 2 types\n→ A → Door 3x7 (2)\n→ B → Door 3x7 (3)", doc.Peek("type.namepattern", new[] { a, b }, ("pattern", "{Family} {Width}x{Height}")));
        Assert.Equal("Renamed 2 types", doc.Do("type.namepattern", new[] { a, b }, ("pattern", "{Family} {Width}x{Height}")));
        Assert.Equal(("Door 3x7 (2)", "Door 3x7 (3)"), (a.Name, b.Name));
        Assert.Equal("Renamed 0 types, 2 skipped (pattern gives an empty name)", doc.Do("type.namepattern", new[] { a, b }, ("pattern", "{}")));

        // A later target that keeps its name holds it, so the earlier one takes the counter.
        doc = new Document(); var x = T("A"); var keep = T("Door 3x7");
        // keep already has the target name and holds it, so x takes (2).
        Assert.Equal("Renamed 1 type, 1 skipped (already right)", doc.Do("type.namepattern", new[] { x, keep }, ("pattern", "{Family} {Width}x{Height}")));
        Assert.Equal(("Door 3x7 (2)", "Door 3x7"), (x.Name, keep.Name));
    }

    static (Document, FamilySymbol, FamilySymbol, FamilySymbol, Element) Desks()
    {
        var doc = new Document();
        var fam = doc.Put<Family>(OST_Furniture, "Desk");
        // Each symbol is attached to the one Desk family made above.
        FamilySymbol S(string n) { var s = doc.Put<FamilySymbol>(OST_Furniture, n); s.Family = fam; return s; }
        var a = S("A"); var b = S("B"); var c = S("C");
        var lvl = doc.Level("L1", 0);
        var desk = doc.Put<FamilyInstance>(OST_Furniture).Typed(a); desk.LevelId = lvl.Id;
        // A has three instances: two on L1 and one with no level. B and C have none.
        doc.Put<FamilyInstance>(OST_Furniture).Typed(a).LevelId = lvl.Id;
        doc.Put<FamilyInstance>(OST_Furniture).Typed(a);
        return (doc, a, b, c, desk);
    }

    [Fact]
    public void Unused_sibling_types_are_reported_then_deleted()
    {
        var (doc, a, b, c, desk) = Desks();
        // A Chair family whose only type has no instances.
        var chair = doc.Put<FamilySymbol>(OST_Furniture, "Task"); chair.Family = doc.Put<Family>(OST_Furniture, "Chair");
        // Unused siblings are gathered from the family of each target: the desk instance brings in
        // Desk, where A is in use and B and C are not.
        Assert.Equal("Reports 3 unused types in 2 families (1 in use)\n→ Chair : Task\n→ Desk : B\n→ Desk : C", doc.Peek("type.unusedcheck", new Element[] { desk, chair }));
        Assert.Equal("Deleted 2 unused types (1 in use kept)", doc.Do("type.unusedcheck", new[] { desk }, ("delete", true)));
        // With delete on, B and C are removed and report invalid, while A stays.
        Assert.Equal((true, false, false), (a.IsValidObject, b.IsValidObject, c.IsValidObject));
    }

    [Fact]
    public void Instance_count_spreads_over_levels()
    {
        var (doc, a, b, _, _) = Desks();
        // Counts instances per type and splits them by level; B counts as unused.
        Assert.Equal("3 instances of 2 types · 1 unused\n→ Desk : A · 3 instances · L1 ×2, no level ×1\n→ Desk : B · 0 instances", doc.Do("type.instancecount", new[] { a, b }));
        // A plain element is not a type, so nothing is counted.
        Assert.Equal("No types among the targets", doc.Do("type.instancecount", new[] { doc.Put<Element>(OST_Furniture) }));
    }
}
