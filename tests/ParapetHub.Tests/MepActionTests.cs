/*
 * Tests the MEP and cable tray tools on pipes, ducts and fittings built in one document per test,
 * with levels L1 at 0' and L2 at 10' and a sanitary system SAN. Sys, Run, P, Fitting and End build
 * the systems, runs and connectors. Each test runs an action by key through HubRun, often as a
 * preview and then for real, and checks the result text and the changed parameters. Lengths are in
 * feet, so millimetre sizes are divided by 304.8 going in and multiplied by it coming out.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Xunit;
using static Autodesk.Revit.DB.BuiltInCategory;
using static Autodesk.Revit.DB.BuiltInParameter;

namespace ParapetHub.Tests;

public class MepActionTests
{
    readonly Document doc = new();
    readonly Level l1, l2;
    readonly PipingSystem san;

    public MepActionTests()
    {
        l1 = doc.Level("L1", 0);
        l2 = doc.Level("L2", 10);
        san = Sys("SAN");
    }

    PipingSystem Sys(string name, PipeSystemType t = PipeSystemType.Sanitary) => doc.Add(new PipingSystem(doc) { Name = name, SystemType = t });

    /// <summary>
    /// Picks the category from the runtime type, duct or pipe, and places the run on L1 from
    /// (x0,0,z0) to (x1,0,z1). It also gives the run empty Mark and Comments parameters for the
    /// tools that write them.
    /// </summary>
    T Run<T>(T p, double x0, double x1, double z0, double z1, MEPSystem sys) where T : MEPCurve
    {
        p.Category = doc.Cat(p is Duct ? OST_DuctCurves : OST_PipeCurves); p.Name = typeof(T).Name; p.LevelId = l1.Id; p.MEPSystem = sys;
        p.Location = new LocationCurve(Line.CreateBound(new XYZ(x0, 0, z0), new XYZ(x1, 0, z1)));
        return doc.Add(p.With("Mark", "", ALL_MODEL_MARK).With("Comments", "", ALL_MODEL_INSTANCE_COMMENTS));
    }

    /// <summary>
    /// A pipe from x 0 to 10 at z 0 on SAN, unless other values are given.
    /// </summary>
    Pipe P(double x0 = 0, double x1 = 10, double z0 = 0, double z1 = 0, MEPSystem sys = null) => Run(new Pipe(doc), x0, x1, z0, z1, sys ?? san);

    /// <summary>
    /// A pipe fitting on L1 with one piping connector of the given radius, which the fitting-size
    /// check reads.
    /// </summary>
    FamilyInstance Fitting(double radius)
    {
        var f = doc.Fi(OST_PipeFitting, "Elbow", "F", 0, 0, l1);
        f.MEPModel = new MEPModel(f);
        f.MEPModel.ConnectorManager.Add(new Connector { Radius = radius, Domain = Domain.DomainPiping });
        return f;
    }

    /// <summary>
    /// Adds an unconnected piping connector to a run; ConnectTo joins two of these.
    /// </summary>
    static Connector End(MEPCurve c, double radius = 0) => c.ConnectorManager.Add(new Connector { Radius = radius, Domain = Domain.DomainPiping });

    [Fact]
    public void Rename_systems_goes_through_scratch_names_so_names_can_move_along()
    {
        var (s2, s3) = (Sys("Sanitary 2"), Sys("Sanitary 3"));
        var a = HubRun.Action(doc, "mep.renamebysystem").Set(("pattern", "{Classification} {n}"));
        // Two targets share s3. Numbering by pattern turns Sanitary 2 into 1 and Sanitary 3 into
        // 2. So s3 must take the name s2 still holds until s2 is renamed.
        var targets = new[] { P(sys: s3), P(sys: s2), P(sys: s3) };
        Assert.Equal("Renames 2 systems\n→ Sanitary 2 → Sanitary 1\n→ Sanitary 3 → Sanitary 2", a.RunOn(doc, targets, preview: true));
        Assert.Equal("Renamed 2 systems", a.RunOn(doc, targets));
        Assert.Equal(("Sanitary 1", "Sanitary 2"), (s2.Name, s3.Name));
    }

    [Fact]
    public void Rename_systems_counts_a_refused_name_as_failed_and_puts_the_old_name_back()
    {
        var (s2, s3) = (Sys("Sanitary 2"), Sys("Sanitary 3"));
        // The fixed pattern gives both systems 'Main'; the second rename is refused and Sanitary 3
        // keeps its name.
        var r = HubRun.Action(doc, "mep.renamebysystem").Set(("pattern", "Main")).RunOn(doc, [P(sys: s2), P(sys: s3)]);
        Assert.Equal("Renamed 1 system, 1 failed (Sanitary 3: The name Main is already in use)", r);
        Assert.Equal(("Main", "Sanitary 3"), (s2.Name, s3.Name));
    }

    [Fact]
    public void Size_by_flow_sets_the_diameter_of_the_range_the_flow_falls_in()
    {
        doc.LengthUnit = UnitTypeId.Millimeters;
        // Flow is set only when positive, so F(0, ...) has no flow parameter at all.
        Pipe F(double flow, double mm) { var p = P().With("Diameter", mm / 304.8, RBS_PIPE_DIAMETER_PARAM); if (flow > 0) p.With("Flow", flow, RBS_PIPE_FLOW_PARAM); return p; }
        var p = F(2, 100);
        var a = HubRun.Action(doc, "mep.sizebyflow");
        // A flow of 2 ft³/s is about 56.6 L/s and moves the 100 mm pipe to 150 mm. F(2, 150) is
        // already that size, and F(100, 100) falls in no range.
        Assert.Equal($"Resizes 1 run, 1 skipped (already that size), 1 skipped (flow outside the table), 1 skipped (no flow)\n→ {p.Id} Pipe · 56.6 L/s · 100 → 150", a.RunOn(doc, [p, F(2, 150), F(100, 100), F(0, 100)], preview: true));
        Assert.Equal("Resized 1 run", a.RunOn(doc, [p]));
        Assert.Equal(150, p.Dbl(RBS_PIPE_DIAMETER_PARAM) * 304.8, 6);
    }

    [Fact]
    public void Size_by_flow_reads_reversed_ranges_in_cfm_and_sets_only_the_sides_that_change()
    {
        doc.LengthUnit = UnitTypeId.Millimeters;
        Duct D(double flow) => Run(new Duct(doc), 0, 10, 0, 0, null).With("Flow", flow, RBS_DUCT_FLOW_PARAM)
            .With("Width", 300 / 304.8, RBS_CURVE_WIDTH_PARAM).With("Height", 250 / 304.8, RBS_CURVE_HEIGHT_PARAM);
        var (d, round) = (D(1), D(0.5));
        // d's flow of 1 ft³/s is 60 CFM, inside the range written high to low as 100-50. So its
        // width goes from 300 to 400 mm, while its height of 250 already matches.
        var r = HubRun.Action(doc, "mep.sizebyflow").Set(("unit", "CFM"), ("table", "100-50 -> 400x250; 0-50 -> 100")).RunOn(doc, [d, round]);
        Assert.Equal("Resized 1 run, 1 skipped (flow outside the table)", r);
        Assert.Equal((400, 250), ((int)Math.Round(d.Dbl(RBS_CURVE_WIDTH_PARAM) * 304.8), (int)Math.Round(d.Dbl(RBS_CURVE_HEIGHT_PARAM) * 304.8)));
    }

    [Fact]
    public void Slope_by_system_rule_drops_the_low_end()
    {
        // A level pipe at z 10 running 10'; the end at x 10 is expected to drop to 9.8', a 0.2'
        // fall over 10'.
        var p = P(z0: 10, z1: 10);
        // P(0, 1e-7, 0, 5) rises 5' over 1e-7' of plan length, so it is vertical. The Vent system
        // has no rule.
        var r = HubRun.Action(doc, "mep.slopefix").RunOn(doc, [p, P(0, 1e-7, 0, 5), P(sys: Sys("V", PipeSystemType.Vent))]);
        Assert.Equal("Sloped 1 pipe, 1 skipped (no rule for the system), 1 skipped (vertical)", r);
        Assert.Equal(9.8, ((LocationCurve)p.Location).Curve.GetEndPoint(1).Z, 9);
    }

    [Fact]
    public void Insulation_by_size_creates_and_replaces_insulation()
    {
        doc.LengthUnit = UnitTypeId.Millimeters;
        var foam = doc.Add(new PipeInsulationType(doc) { Name = "Foam" });
        doc.Add(new DuctInsulationType(doc) { Name = "Wrap" });
        var (bare, clad) = (P().With("D", 50 / 304.8, RBS_PIPE_DIAMETER_PARAM), P().With("D", 60 / 304.8, RBS_PIPE_DIAMETER_PARAM));
        var duct = Run(new Duct(doc), 0, 1, 0, 0, null).With("D", 50 / 304.8, RBS_CURVE_DIAMETER_PARAM);
        // clad is given 0.01' of Foam first, so the tool has to replace that insulation rather
        // than add a second one.
        using (var t = new Transaction(doc)) { t.Start(); PipeInsulation.Create(doc, clad.Id, foam.Id, 0.01); t.Commit(); }
        // The duct's 50 mm also falls in 0-100, but Foam is a pipe insulation type and the duct is
        // skipped.
        var r = HubRun.Action(doc, "mep.insulationbysize").Set(("table", "0-100 -> Foam, 20")).RunOn(doc, [bare, clad, duct]);
        Assert.Equal("Insulated 2 elements, 1 skipped (no insulation type of that name)", r);
        var ins = InsulationLiningBase.GetInsulationIds(doc, clad.Id).Select(doc.GetElement).Cast<PipeInsulation>().Single();
        Assert.Equal(20, ins.Thickness * 304.8, 6);
        // bare ends with exactly one insulation, the one the tool created.
        Assert.Single(InsulationLiningBase.GetInsulationIds(doc, bare.Id));
    }

    [Fact]
    public void Mark_by_system_numbers_from_the_equipment_outward()
    {
        san.BaseEquipment = doc.Fi(OST_MechanicalEquipment, "Pump", "P", 0, 0, l1);
        var (far, near) = (P(6, 10), P(1, 5));
        // near spans x 1-5 and far spans x 6-10 from a pump at the origin. far is listed first,
        // but near is closer to the equipment and gets SAN-1.
        End(near).ConnectTo(End(far));
        Assert.Equal("Wrote 2 marks", HubRun.Action(doc, "mep.markbysystem").RunOn(doc, [far, near]));
        Assert.Equal(("SAN-1", "SAN-2"), (near.Str("Mark"), far.Str("Mark")));
    }

    [Fact]
    public void Fix_reference_level_takes_the_highest_level_below_the_run()
    {
        // The run sits at z 12-14 with reference level L1; L2 at 10' is the highest level below
        // it.
        var p = P(z0: 12, z1: 14).With("Reference Level", l1.Id, RBS_START_LEVEL_PARAM);
        Assert.Equal("Changed 1 reference level", HubRun.Action(doc, "mep.levelfix").RunOn(doc, [p]));
        Assert.Equal(l2.Id, p.get_Parameter(RBS_START_LEVEL_PARAM).AsElementId());
    }

    [Fact]
    public void Open_ends_report_counts_unconnected_end_connectors()
    {
        var p = P();
        // p has one connector joined to another pipe and one left free, so it has one open end;
        // the other pipe is not a target.
        End(p).ConnectTo(End(P()));
        End(p);
        var rows = new List<ElementId>();
        Assert.Equal($"1 element with 1 open end, checked in the grid\n→ Pipe Curves: 1\n→ {p.Id} Pipe · SAN", HubRun.Action(doc, "mep.disconnected").RunOn(doc, [p], rows));
        Assert.Equal([p.Id], rows);
    }

    [Fact]
    public void Check_systems_flags_no_system_mixed_classifications_and_unnamed_systems()
    {
        var mixed = Fitting(0.1);
        mixed.MEPModel.ConnectorManager.Connectors[0].MEPSystem = san;
        mixed.MEPModel.ConnectorManager.Add(new Connector()).MEPSystem = Sys("DCW", PipeSystemType.DomesticColdWater);
        var bare = P(); bare.MEPSystem = null;
        // The first P() has no problem. bare lost its system, mixed has connectors on SAN and DCW,
        // and the last run's system has an empty name, giving one of each problem.
        var r = HubRun.Action(doc, "mep.systemcheck").RunOn(doc, [P(), bare, mixed, P(sys: Sys(""))]);
        Assert.StartsWith("3 elements with system problems, checked in the grid - 1 without system, 1 mixed classifications, 1 unnamed\n→ ", r);
        Assert.Contains("mixed: SAN / DCW", r);
    }

    [Fact]
    public void Length_per_system_and_size_totals_run_lengths()
    {
        // Runs are grouped by system and diameter: 10' + 5' = 15' over 2 runs. P() has no Length
        // parameter and is skipped.
        Pipe L(double len) => P().With("D", 0.5, RBS_PIPE_DIAMETER_PARAM).With("Length", len, CURVE_ELEM_LENGTH);
        var r = HubRun.Action(doc, "mep.lengthbysystem").RunOn(doc, [L(10), L(5), P()]);
        Assert.Equal("Total 15' over 2 runs in 1 group, 1 skipped (no length)\n→ SAN · 0.5: 15' (2)", r);
    }

    [Fact]
    public void Tray_and_conduit_size_by_rule_resizes_matching_runs_and_skips_read_only_sizes()
    {
        doc.LengthUnit = UnitTypeId.Millimeters;
        var tray = doc.Instance(OST_CableTray, "Cable Tray", "Power Tray").With("W", 200 / 304.8, RBS_CURVE_WIDTH_PARAM).With("H", 50 / 304.8, RBS_CURVE_HEIGHT_PARAM);
        // The conduit's diameter is read-only. The third tray, named Lighting, matches neither
        // rule.
        var emt = doc.Instance(OST_Conduit, "Conduit", "EMT").With("D", 20 / 304.8, RBS_CURVE_DIAMETER_PARAM, readOnly: true);
        var a = HubRun.Action(doc, "tray.sizerule").Set(("table", "*Power* -> 300x100\n*EMT* -> 25"));
        Assert.StartsWith($"Resizes 1 run, 1 skipped (no matching rule), 1 skipped (size not editable)\n→ {tray.Id} Power Tray · 200x50 → 300x100", a.RunOn(doc, [tray, emt, doc.Instance(OST_CableTray, "Cable Tray", "Lighting")], preview: true));
        Assert.Equal("Resized 1 run", a.RunOn(doc, [tray]));
        Assert.Equal(100, tray.Dbl(RBS_CURVE_HEIGHT_PARAM) * 304.8, 6);
    }

    [Fact]
    public void Check_fitting_sizes_flags_fittings_smaller_than_their_run()
    {
        var (f, pipe) = (Fitting(0.25), P());
        // Fitting radius 0.25 and pipe end radius 0.2 are reported as diameters 0.5' and 0.4'. The
        // second fitting is connected to nothing.
        f.MEPModel.ConnectorManager.Connectors[0].ConnectTo(End(pipe, 0.2));
        var r = HubRun.Action(doc, "mep.fittingsbysize").RunOn(doc, [f, Fitting(0.25)]);
        Assert.Equal($"1 fitting with a size mismatch, checked in the grid, 1 skipped (not connected to a run)\n→ {f.Id} F · 0.5' vs 0.4' on {pipe.Id} Pipe", r);
    }

    [Fact]
    public void Write_system_info_copies_the_classification()
    {
        var (p, none) = (P(), P());
        // Without a system there is no classification to copy into Comments.
        none.MEPSystem = null;
        var r = HubRun.Action(doc, "mep.servicetype").RunOn(doc, [p, none]);
        Assert.Equal("Wrote 1 value, 1 skipped (no system info)", r);
        Assert.Equal("Sanitary", p.Str("Comments"));
    }
}
