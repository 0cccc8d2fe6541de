/*
 * Checks the stair, ramp and railing actions: level rules, riser, tread and width limits, marks
 * per level, multistorey spans, railing hosts and type rules, and ramp slope. Levels gives a fresh
 * doc with L1 at 0, L2 at 10 and L3 at 20. Flight sets the stair base and top level and offset
 * parameters, so it serves both stairs and ramps. Most tests run through doc.Do or doc.Peek and
 * compare the summary string, then read back the parameters.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Xunit;
using static Autodesk.Revit.DB.BuiltInCategory;
using P = Autodesk.Revit.DB.BuiltInParameter;

namespace ParapetHub.Tests;

public class StairRailingActionTests
{
    static (Document doc, Level l1, Level l2, Level l3) Levels()
    {
        var doc = new Document();
        return (doc, doc.Level("L1", 0), doc.Level("L2", 10), doc.Level("L3", 20));
    }

    /// <summary>
    /// A null top level is stored as InvalidElementId. The base offset is always 0, and the top
    /// offset is top.
    /// </summary>
    static T Flight<T>(Document doc, BuiltInCategory bic, Level b, Level t, double top = 0) where T : Element =>
        doc.Put<T>(bic).With("bl", b.Id, P.STAIRS_BASE_LEVEL_PARAM).With("tl", t?.Id ?? ElementId.InvalidElementId, P.STAIRS_TOP_LEVEL_PARAM)
            .With("bo", 0.0, P.STAIRS_BASE_OFFSET).With("to", top, P.STAIRS_TOP_OFFSET);

    [Theory]
    [InlineData("stair.levels", OST_Stairs, "stair")]
    [InlineData("ramp.levels", OST_Ramps, "ramp")]
    public void Level_rules_set_base_and_next_or_nearest_top(string key, BuiltInCategory bic, string noun)
    {
        var (doc, l1, l2, l3) = Levels();
        // a has base and top both L2, so its top moves to L3. top has nothing above L3, and
        // fixedBase has a read-only base level.
        var a = Flight<Element>(doc, bic, l2, l2); var top = Flight<Element>(doc, bic, l3, l3);
        var fixedBase = doc.Put<Element>(bic).With("bl", l1.Id, P.STAIRS_BASE_LEVEL_PARAM, readOnly: true);
        Assert.Equal("Updates 1 " + noun + "\n→ " + a.Id + " · top → L3, 1 skipped (no level above the base), 1 skipped (levels not editable)", doc.Peek(key, new[] { a, top, fixedBase }));
        // Forcing base L1 with a top offset of 0 gives a base of L1 and a top of L2, the next
        // level up.
        Assert.Equal("Updated 2 " + noun + "s", doc.Do(key, new[] { a, top }, ("base", "L1"), ("off", true), ("toff", 0)));
        Assert.Equal((l1.Id, l2.Id), (a.get_Parameter(P.STAIRS_BASE_LEVEL_PARAM).AsElementId(), a.get_Parameter(P.STAIRS_TOP_LEVEL_PARAM).AsElementId()));
        // A top offset of 9 on L2 puts the actual top at 19. With the nearest-level rule the top
        // becomes L3, at 20.
        doc.Edit(() => a.get_Parameter(P.STAIRS_TOP_OFFSET).Set(9.0));
        Assert.Equal("Updated 1 " + noun, doc.Do(key, new[] { a }, ("top", "Nearest level to the actual top")));
        Assert.Equal(l3.Id, a.get_Parameter(P.STAIRS_TOP_LEVEL_PARAM).AsElementId());
    }

    [Fact]
    public void Riser_and_tread_check_flags_stairs_outside_the_limits()
    {
        var doc = new Document();
        // Makes a stair with the given riser and tread and 16 risers.
        Element S(double r, double t) => doc.Put<Stairs>(OST_Stairs).With("r", r, P.STAIRS_ACTUAL_RISER_HEIGHT).With("t", t, P.STAIRS_ACTUAL_TREAD_DEPTH).With("n", 16, P.STAIRS_ACTUAL_NUM_RISERS);
        var steep = S(0.7, 0.8); var ok = S(0.5, 1); var none = doc.Put<Stairs>(OST_Stairs);
        var rows = new List<ElementId>();
        // With limits riser 0.6 and tread 0.9, steep breaks both (0.7 > 0.6 and 0.8 < 0.9). ok
        // passes, and the stair with no data is skipped.
        var r = HubRun.RunOn(HubRun.Action(doc, "stair.risercheck").Set(("riser", 0.6), ("tread", 0.9)), doc, new[] { steep, ok, none }, rows);
        Assert.Equal("1 of 3 stairs outside the limits, checked in the grid, 1 skipped (no riser data)\n→ " + steep.Id + " · 16 risers, riser 0.7' > 0.6', tread 0.8' < 0.9'", r);
        Assert.Equal(new[] { steep.Id }, rows);
        Assert.Equal("All 1 stair within limits.", doc.Do("stair.risercheck", new[] { ok }, ("riser", 0.6), ("tread", 0.9)));
    }

    [Fact]
    public void Width_check_takes_the_narrowest_run_then_width_parameters()
    {
        var doc = new Document();
        var st = doc.Put<Stairs>(OST_Stairs);
        // Two runs of 4 and 2.5 are attached to st, so its narrowest width is 2.5, under 3.
        foreach (var w in new[] { 4.0, 2.5 }) doc.Put<StairsRun>(OST_Stairs).ActualRunWidth = w;
        foreach (var run in doc.Elements.OfType<StairsRun>()) run.StairsId = st.Id;
        var t = doc.Type<ElementType>(OST_Stairs, "Stair", "Wide").With("Minimum Run Width", 4.0);
        // typed has no runs and passes on its type's Minimum Run Width of 4. The third stair has
        // neither runs nor that parameter.
        var typed = doc.Put<Stairs>(OST_Stairs).Typed(t);
        Assert.Equal("1 of 3 stairs narrower than 3', checked in the grid, 1 skipped (no width)\n→ " + st.Id + " · 2.5' < 3'", doc.Do("stair.widthcheck", new Element[] { st, typed, doc.Put<Stairs>(OST_Stairs) }, ("min", 3)));
    }

    [Fact]
    public void Stair_marks_number_per_level_in_plan_order()
    {
        var (doc, l1, l2, _) = Levels();
        // Makes a stair on level l with no top level, a 1 by 1 box at (x, y) and an empty Mark.
        Element S(Level l, double x, double y) => Flight<Stairs>(doc, OST_Stairs, l, null).Box(x, y, x + 1, y + 1).With("Mark", "");
        var b = S(l1, 50, 0); var a = S(l1, 0, 0); var c = S(l2, 0, 0);
        var all = new[] { a, b, c, doc.Put<Stairs>(OST_Stairs) };
        // a, at x 0, comes before b, at x 50, on L1, and the default pattern gives L1-ST01.
        Assert.StartsWith("Writes 3 marks\n→ " + a.Id + " · (empty) → L1-ST01", doc.Peek("stair.markbylevel", all));
        // With start 7, L1 numbers a then b as 007 and 008, and L2 starts again at 007. The stair
        // with no base is skipped.
        Assert.Equal("Wrote 3 marks, 1 skipped (no base level)", doc.Do("stair.markbylevel", all, ("pattern", "{Level}-{n:03}"), ("start", 7)));
        Assert.Equal(new[] { "L1-007", "L1-008", "L2-007" }, new[] { a, b, c }.Select(e => e.LookupParameter("Mark").AsString()));
    }

    [Fact]
    public void Multistorey_stairs_cross_levels_or_belong_to_a_group()
    {
        var (doc, l1, l2, l3) = Levels();
        var tall = Flight<Stairs>(doc, OST_Stairs, l1, l3); var one = Flight<Stairs>(doc, OST_Stairs, l1, l2);
        // grouped has no top level but a height of 10 and a multistorey group id. It is reported
        // as L2 to L3 with 0 levels crossed, while tall spans 20' and crosses L2.
        var grouped = Flight<Stairs>(doc, OST_Stairs, l2, null); grouped.Height = 10; grouped.MultistoryStairsId = tall.Id;
        Assert.Equal("2 of 3 stairs span several storeys (1 in multistory groups), checked in the grid\n→ " + tall.Id + " · L1 → L3 (20', 1 level crossed)\n→ "
            + grouped.Id + " · L2 → L3 (10', 0 levels crossed, multistory group)", doc.Do("stair.multistory", new[] { tall, one, grouped }));
        Assert.Equal("No stair spans more than one storey (1 stair).", doc.Do("stair.multistory", new[] { one }));
    }

    [Fact]
    public void Railing_hosts_flag_deleted_hosts_and_other_levels()
    {
        var (doc, l1, l2, _) = Levels();
        var stair = Flight<Stairs>(doc, OST_Stairs, l1, l2);
        Railing R(ElementId host, Level l) { var r = doc.Put<Railing>(OST_StairsRailing); r.HostId = host; r.LevelId = l.Id; return r; }
        // ok shares its host's level, off sits on L2 while its host is on L1, gone points at an id
        // with no element, and free has no host.
        var ok = R(stair.Id, l1); var off = R(stair.Id, l2); var gone = R(new ElementId(99999), l1); var free = R(ElementId.InvalidElementId, l1);
        Assert.Equal("2 of 4 railings with host problems, checked in the grid, 1 skipped (free-standing)\n→ " + off.Id + " · on L2, host " + stair.Id + " on L1\n→ " + gone.Id + " · host deleted",
            doc.Do("rail.hosts", new[] { ok, off, gone, free }));
    }

    [Fact]
    public void Railing_type_rules_match_height_ranges_or_names()
    {
        var doc = new Document();
        ElementType T(string n, double h) => doc.Type<ElementType>(OST_StairsRailing, "Railing", n).With("Railing Height", h);
        // Railing heights are 2.6, 3 and 3.6, and c has no type at all.
        var low = T("Guard 800", 2.6); var hand = T("Handrail 900", 3); var guard = T("Guardrail 1100", 3.6);
        var a = doc.Put<Railing>(OST_StairsRailing).Typed(low); var b = doc.Put<Railing>(OST_StairsRailing).Typed(guard); var c = doc.Put<Railing>(OST_StairsRailing);
        // Rules are tried in order. a at 2.6 misses the 3.5-and-up range but its name matches
        // guard*. b at 3.6 matches the first line and already has that type, so "* -> Gold" is
        // never reached for it.
        const string rules = "3.5-* -> Guardrail 1100\nguard* -> Railing : Handrail 900\n* -> Gold";
        Assert.Equal("Changes 1 railing\n→ " + a.Id + " · Guard 800 → Handrail 900, 1 skipped (already right), 1 skipped (no matching rule)", doc.Peek("rail.heightrule", new[] { a, b, c }, ("rules", rules)));
        Assert.Equal("Changed 1 railing, 1 skipped (already right), 1 skipped (no matching rule)", doc.Do("rail.heightrule", new[] { a, b, c }, ("rules", rules)));
        Assert.Equal(hand.Id, a.GetTypeId());
        // No type named Gold exists, so both railings are skipped.
        Assert.Equal("Changed 0 railings, 2 skipped (type not found)", doc.Do("rail.heightrule", new[] { a, b }, ("rules", "* -> Gold")));
        // Neither line yields a rule, so only the prompt comes back.
        Assert.Equal("Type at least one rule: height or type → new type", doc.Do("rail.heightrule", new[] { a }, ("rules", "-> x\nnothing")));
    }

    [Fact]
    public void Railings_per_stair_flags_none_and_too_many()
    {
        var doc = new Document();
        var bare = doc.Put<Stairs>(OST_Stairs); var busy = doc.Put<Stairs>(OST_Stairs); var fine = doc.Put<Stairs>(OST_Stairs);
        // busy hosts three railings and fine hosts one. bare has none, and the last target is a
        // plain element rather than a stair.
        foreach (var s in new[] { busy, busy, busy, fine }) doc.Put<Railing>(OST_StairsRailing).HostId = s.Id;
        Assert.Equal("3 stairs, 4 railings - 2 with 0 or more than 2, checked in the grid, 1 skipped (not a stair)\n→ " + bare.Id + " · no railing\n→ " + busy.Id + " · 3 railings",
            doc.Do("rail.reconcile", new Element[] { bare, busy, fine, doc.Put<Element>(OST_Stairs) }));
    }

    [Fact]
    public void Ramp_check_flags_slope_width_and_rise()
    {
        var (doc, l1, l2, _) = Levels();
        // The 1:8 type allows 30' per flight and the 1:12 type allows 200'.
        var steep = doc.Type<ElementType>(OST_Ramps, "Ramp", "1:8").With("Ramp Max Slope (1/x)", 8.0).With("Maximum Incline Length", 30.0);
        var gentle = doc.Type<ElementType>(OST_Ramps, "Ramp", "1:12").With("Ramp Max Slope (1/x)", 12.0).With("Maximum Incline Length", 200.0);
        var a = Flight<Element>(doc, OST_Ramps, l1, l2).Typed(steep).With("Width", 2.0);
        var b = Flight<Element>(doc, OST_Ramps, l1, l2).Typed(gentle).With("Width", 4.0);
        // a fails on slope (1:8 against the 1:12 limit) and on width (2' under 3'). Its 10' rise
        // from L1 to L2 at 1:8 needs 80' of run, more than the 30' its type allows. b passes, and
        // the untyped ramp is skipped.
        Assert.Equal("1 of 3 ramps outside the limits, checked in the grid, 1 skipped (no slope or width data)\n→ " + a.Id
            + " · type slope 1:8 steeper than 1:12, width 2' < 3', rise 10' needs 80' of run, type allows 30' per flight", doc.Do("ramp.slopecheck", new[] { a, b, doc.Put<Element>(OST_Ramps) }));
    }
}
