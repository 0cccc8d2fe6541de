/*
 * Covers the fixture and MEP actions: marking and counting by room, elevation and type tables,
 * circuit reports, airflow by room rate, sprinkler coverage, host and connection checks, wall
 * facing and spacing. The tests inherit the TwoRooms model, with the office at y 0..10 and the
 * meeting room at y 10..20 on L1 and L2 above. Helpers place every fixture on L1. Expected numbers
 * follow from those room boxes and from the actions' default settings, which most tests leave
 * untouched.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Xunit;
using static Autodesk.Revit.DB.BuiltInCategory;

namespace ParapetHub.Tests;

public class FixtureActionTests : TwoRooms
{
    /// <summary>
    /// A lighting fixture on L1 at (x, y), of family Light and type Downlight unless another type
    /// is given.
    /// </summary>
    FamilyInstance Light(double x, double y, string type = "Downlight") => doc.Fi(OST_LightingFixtures, "Light", type, x, y, l1);

    /// <summary>
    /// Family and type share one name, and the attached MEPModel gives the instance a connector
    /// manager for the circuit and connection tests.
    /// </summary>
    FamilyInstance Mep(BuiltInCategory bic, string type, double x = 2, double y = 2)
    {
        var e = doc.Fi(bic, type, type, x, y, l1);
        e.MEPModel = new MEPModel(e);
        return e;
    }

    [Fact]
    public void Mark_by_room_numbers_the_fixtures_of_each_room()
    {
        // Both lights stand in the office; b, at the smaller x, gets L-1 and a gets L-2.
        var (a, b) = (Light(5, 8), Light(2, 8));
        Assert.Equal("Wrote 2 marks, 1 skipped (not in a room)", HubRun.Action(doc, "fix.markbyroom").Set(("pattern", "L-{n}")).RunOn(doc, [a, b, Light(50, 50)]));
        Assert.Equal(("L-1", "L-2"), (b.Str("Mark"), a.Str("Mark")));
    }

    [Fact]
    public void Elevation_by_type_table_sets_the_height_in_document_units()
    {
        doc.LengthUnit = UnitTypeId.Millimeters;
        // Heights are given in millimetres and written in feet, and ro makes the parameter
        // read-only.
        FamilyInstance Fix(string family, double mm, bool ro = false) =>
            doc.Fi(OST_ElectricalFixtures, family, "T", 2, 2, l1).With("Elevation from Level", mm / 304.8, BuiltInParameter.FAMILY_LEVEL_OFFSET_PARAM, ro);
        var rec = Fix("Receptacle", 0);
        // The receptacle at 0 moves and the switch at 1200.5 mm is close enough to count as right.
        // The thermostat has no line in the default table, and the read-only receptacle cannot be
        // edited.
        var r = HubRun.Action(doc, "fix.elevationrule").RunOn(doc, [rec, Fix("Switch", 1200.5), Fix("Thermostat", 0), Fix("Receptacle", 0, ro: true)]);
        Assert.Equal("Moved 1 element, 1 skipped (already right), 1 skipped (no matching rule), 1 skipped (elevation not editable)", r);
        // 300 mm is the receptacle height from the default table, checked to six decimals after
        // converting back from feet.
        Assert.Equal(300, rec.Dbl(BuiltInParameter.FAMILY_LEVEL_OFFSET_PARAM) * 304.8, 6);
        // A table with only a comment line has no rules, so the action reports that instead of a
        // count.
        Assert.Equal("The table has no `key -> height` lines", HubRun.Action(doc, "fix.elevationrule").Set(("table", "# none")).RunOn(doc, [rec]));
    }

    (FamilyInstance, FamilyInstance, FamilyInstance, FamilyInstance) Circuit()
    {
        // f1 and f2 are members of circuit 1 on panel P1, and f3 stays without a circuit.
        var (f1, f2, f3, panel) = (Mep(OST_ElectricalFixtures, "F"), Mep(OST_ElectricalFixtures, "F"), Mep(OST_ElectricalFixtures, "F"), Mep(OST_ElectricalEquipment, "P1"));
        doc.Add(new ElectricalSystem(doc) { Name = "C1", BaseEquipment = panel, CircuitNumber = "1" }).MemberIds.AddRange([f1.Id, f2.Id]);
        return (f1, f2, f3, panel);
    }

    [Fact]
    public void Circuit_report_counts_per_panel_and_circuit_and_checks_the_uncircuited()
    {
        var (f1, f2, f3, panel) = Circuit();
        var rows = new List<ElementId>();
        var r = HubRun.Action(doc, "fix.circuitreport").RunOn(doc, [f1, f2, f3, panel], rows);
        // f3 is the only element sent to the grid, and the panel is skipped as a panel.
        Assert.Equal("1 circuit on 1 panel feeding 3 elements, 1 element without circuit checked in the grid, 1 skipped (panels themselves)\n→ P1 / 1: 3", r);
        Assert.Equal([f3.Id], rows);
    }

    [Fact]
    public void Write_panel_and_circuit_fills_the_pattern()
    {
        var (f1, _, f3, _) = Circuit();
        // The default pattern joins the panel name and circuit number with a hyphen, and f3 has no
        // circuit, so it is skipped.
        Assert.Equal("Wrote 1 value, 1 skipped (no circuit)", HubRun.Action(doc, "fix.panelbyrule").RunOn(doc, [f1, f3]));
        Assert.Equal("P1-1", f1.Str("Comments"));
    }

    [Fact]
    public void Airflow_by_room_rate_shares_the_room_flow_between_its_terminals()
    {
        doc.LengthUnit = UnitTypeId.Millimeters;
        // Sets the office area to 20 m² expressed in square feet, using 10.7639104 ft² per m².
        office.Area = 20 * 10.7639104;
        FamilyInstance T(double x) => doc.Fi(OST_DuctTerminal, "Diffuser", "600", x, 2, l1).With("Flow", 0.0, BuiltInParameter.RBS_DUCT_FLOW_PARAM);
        var (a, b) = (T(2), T(4));
        Assert.Equal("Set flow on 2 terminals, 1 skipped (not in a room)", HubRun.Action(doc, "fix.flowbyroom").RunOn(doc, [a, b, T(50)]));
        // Flow is held in ft³/s, and multiplying by 28.316846592 L per ft³ turns it into L/s: b's
        // share is 100 L/s.
        Assert.Equal(100, b.Dbl(BuiltInParameter.RBS_DUCT_FLOW_PARAM) * 28.316846592, 6);
    }

    [Fact]
    public void Sprinkler_coverage_lists_rooms_with_too_few_heads_and_rooms_without_any()
    {
        // One head stands in the 20 × 10 ft office (200 SF) where 2 are needed, and the meeting
        // room has none.
        var s = doc.Fi(OST_Sprinklers, "Head", "K5", 2, 2, l1);
        var rows = new List<ElementId>();
        var r = HubRun.Action(doc, "fix.sprinklercoverage").RunOn(doc, [s], rows);
        Assert.Equal("1 room under-covered (heads checked in the grid), 1 room without any target head, 0 fine\n→ 101 Office: 1 of 2 (200 SF)\nNo heads: 102 Meeting", r);
        Assert.Equal([s.Id], rows);
    }

    [Fact]
    public void Check_hosts_flags_missing_hosts_and_hosts_on_another_level()
    {
        // Marks the Hosted family as hosted, so the light of the plain Light family counts as not
        // hosted.
        doc.Sym(OST_LightingFixtures, "Hosted", "H").Family.FamilyPlacementType = FamilyPlacementType.OneLevelBasedHosted;
        var (gone, away) = (doc.Fi(OST_LightingFixtures, "Hosted", "H", 1, 1, l1), doc.Fi(OST_LightingFixtures, "Hosted", "H", 2, 2, l1));
        var w = doc.Wall("W", WallFunction.Interior, XYZ.Zero, XYZ.BasisX);
        // Putting the wall on L2 while away stays on L1 creates the level mismatch, and gone never
        // gets a host.
        w.LevelId = l2.Id;
        away.Host = w;
        var r = HubRun.Action(doc, "fix.hostcheck").RunOn(doc, [gone, away, Light(3, 3)]);
        Assert.Equal($"2 elements with host problems, checked in the grid - 1 host missing, 1 level mismatch, 1 skipped (not hosted)\n→ {gone.Id} H · host missing\n→ {away.Id} H · host on L2, element on L1", r);
    }

    [Fact]
    public void Face_the_nearest_wall_turns_fixtures_with_their_back_to_it()
    {
        doc.Wall("W", WallFunction.Interior, new XYZ(-10, 0, 0), new XYZ(10, 0, 0));
        // The fixture stands half a foot from the wall on the +Y side, facing +X; after rotation
        // it faces +Y, with its back to the wall.
        var f = Light(1, 0.5);
        f.FacingOrientation = XYZ.BasisX;
        Assert.Equal("Rotated 1 element", HubRun.Action(doc, "fix.rotatetowall").RunOn(doc, [f]));
        Assert.True(f.FacingOrientation.IsAlmostEqualTo(XYZ.BasisY, 1e-9));
    }

    [Fact]
    public void Type_by_room_table_swaps_fixture_types()
    {
        var led = doc.Sym(OST_LightingFixtures, "Light", "600x600 LED");
        var f = Light(2, 2);
        doc.Sym(OST_LightingFixtures, "Pendant", "900 LED");
        // 9* matches only 900 LED, which belongs to the Pendant family and not to the fixture's
        // own Light family.
        Assert.Equal("Changed 0 types, 1 skipped (no such type in the family)", HubRun.Action(doc, "fix.typebyroom").Set(("table", "Office* -> 9*")).RunOn(doc, [f]));
        // The second light, at y = 12, is in the meeting room, for which the table has no line.
        Assert.Equal("Changed 1 type, 1 skipped (no rule for the room)", HubRun.Action(doc, "fix.typebyroom").Set(("table", "Office* -> 600x600 LED; Corridor* -> X")).RunOn(doc, [f, Light(2, 12)]));
        Assert.Equal(led.Id, f.GetTypeId());
    }

    [Fact]
    public void Counts_per_type_groups_by_room_number_and_name()
    {
        Assert.Equal("2 elements in 1 group\n→ 101 Office · Light : Downlight: 2", HubRun.Action(doc, "fix.countreport").RunOn(doc, [Light(2, 2), Light(3, 3)]));
    }

    [Fact]
    public void Check_system_connections_flags_fixtures_whose_connectors_are_free()
    {
        // free has one unconnected connector, tied's connector is joined to a pipe connector, and
        // none has no MEPModel.
        var (free, tied, none) = (Mep(OST_PlumbingFixtures, "Sink"), Mep(OST_PlumbingFixtures, "Sink"), doc.Fi(OST_PlumbingFixtures, "WC", "WC", 1, 1, l1));
        free.MEPModel.ConnectorManager.Add(new Connector());
        var pipe = doc.Add(new Autodesk.Revit.DB.Plumbing.Pipe(doc) { Category = doc.Cat(OST_PipeCurves) });
        tied.MEPModel.ConnectorManager.Add(new Connector()).ConnectTo(pipe.ConnectorManager.Add(new Connector()));
        var rows = new List<ElementId>();
        var r = HubRun.Action(doc, "fix.systemcheck").RunOn(doc, [free, tied, none], rows);
        Assert.Equal("1 element not connected to any system, checked in the grid, 1 fine, 1 skipped (no connectors)\n→ Plumbing Fixtures: 1", r);
        Assert.Equal([free.Id], rows);
    }

    [Fact]
    public void Check_spacing_flags_close_pairs_and_refuses_a_zero_minimum()
    {
        var (a, b) = (Light(0, 0), Light(2, 0));
        var act = HubRun.Action(doc, "fix.spacingcheck");
        // The default minimum is 3 ft: a and b are 2 ft apart, and the third light is far enough
        // from both.
        Assert.Equal($"1 pair closer than 3' (2 elements checked in the grid)\n→ {a.Id} Downlight ↔ {b.Id} Downlight · 2'", act.RunOn(doc, [a, b, Light(20, 0)]));
        // Setting the minimum to zero ends the run with a message instead of a check.
        Assert.Equal("Minimum distance must be greater than 0", act.Set(("min", 0)).RunOn(doc, [a, b]));
    }
}
