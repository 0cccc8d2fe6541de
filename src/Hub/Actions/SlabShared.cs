using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitElementHub.Hub.Actions
{
    // Shared helpers for the slab actions: a key → value rule table, the room an element sits in,
    // and the element's measurements.
    internal static class SlabShared
    {
        public sealed class Rule
        {
            public string Key;
            public string Value;
            public double Min = double.NaN;   // set when the key is a numeric range ("470-520")
            public double Max = double.NaN;
        }

        // Lines of `key -> value` / `key → value` / `key = value` / `key<TAB>value` / `key, value`. A line
        // starting with `#` is a comment. A key made of two numbers joined by a dash is a range.
        public static List<Rule> ParseTable(string text)
        {
            var rules = new List<Rule>();
            foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int sep = -1, len = 1;
                // Order matters. "->" is tried before "=" and "," so an arrow line splits at the
                // arrow. A match at position 0 is passed over and the next separator is tried.
                foreach (var s in new[] { "->", "→", "=", "\t", "," })
                {
                    sep = line.IndexOf(s, StringComparison.Ordinal);
                    if (sep > 0) { len = s.Length; break; }
                }
                // A line with no separator, or with one only at its start, is dropped.
                if (sep <= 0) continue;
                var rule = new Rule { Key = line.Substring(0, sep).Trim(), Value = line.Substring(sep + len).Trim() };
                if (rule.Key.Length == 0) continue;
                // Ranges: "lo-hi". A key such as `W4-ESF-01` doesn't parse as two numbers, so it stays a plain key.
                int dash = rule.Key.IndexOf('-', 1);
                if (dash > 0
                    && double.TryParse(rule.Key.Substring(0, dash).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lo)
                    && double.TryParse(rule.Key.Substring(dash + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double hi))
                { rule.Min = Math.Min(lo, hi); rule.Max = Math.Max(lo, hi); }
                rules.Add(rule);
            }
            return rules;
        }

        // `*` matches anything; a leading `*` matches a suffix, a trailing one a prefix, both a substring.
        // Otherwise the pattern must equal the value, ignoring case.
        public static bool Matches(string pattern, string value)
        {
            if (string.IsNullOrEmpty(pattern) || value == null) return false;
            if (pattern == "*") return true;
            // A `*` inside the pattern is neither leading nor trailing, so it falls to the exact
            // comparison and matches only a literal `*`.
            bool lead = pattern.StartsWith("*"), trail = pattern.EndsWith("*");
            string core = pattern.Trim('*');
            if (lead && trail) return value.IndexOf(core, StringComparison.OrdinalIgnoreCase) >= 0;
            if (lead)          return value.EndsWith(core, StringComparison.OrdinalIgnoreCase);
            if (trail)         return value.StartsWith(core, StringComparison.OrdinalIgnoreCase);
            return string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase);
        }

        // The first rule that matches any of the candidate strings — exact-match rules win over "*" ones.
        public static Rule Find(List<Rule> rules, params string[] candidates)
        {
            // Rule order comes before candidate order. The first exact rule in the table that
            // matches any candidate wins, even if a later rule matches an earlier candidate.
            foreach (var r in rules.Where(x => !x.Key.Contains("*")))
                foreach (string c in candidates) if (Matches(r.Key, c)) return r;
            foreach (var r in rules.Where(x => x.Key.Contains("*")))
                foreach (string c in candidates) if (Matches(r.Key, c)) return r;
            return null;
        }

        // The row whose range holds the measurement.
        public static Rule FindRange(List<Rule> rules, double v) =>
            rules.FirstOrDefault(r => !double.IsNaN(r.Min) && v >= r.Min - 1e-9 && v <= r.Max + 1e-9);

        // The strings a table row can be keyed on: number, department, name, and "name number".
        public static string[] RoomKeys(Room r)
        {
            string num = "", dept = "", name = "";
            try { num = r.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? ""; } catch { }
            try { name = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? ""; } catch { }
            try { dept = r.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)?.AsString() ?? ""; } catch { }
            // A missing or unreadable parameter gives "". Trim keeps the combined key from
            // starting or ending with a space when the name or number is empty.
            return new[] { num, dept, name, $"{name} {num}".Trim() };
        }

        /// <summary>
        /// For example "Office 101", or just "101" when the room has no name.
        /// </summary>
        public static string RoomLabel(Room r) { var k = RoomKeys(r); return (k[2].Length > 0 ? k[2] + " " : "") + k[0]; }

        // The largest planar face of the element that faces up (or down, when `top` is false).
        public static Face HorizontalFace(Element e, bool top)
        {
            Face best = null; double bestArea = 0;
            try
            {
                GeometryElement geometry = e.get_Geometry(new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Coarse });
                if (geometry == null) return null;
                foreach (var s in Solids(geometry))
                    foreach (Face f in s.Faces)
                    {
                        if (!(f is PlanarFace pf)) continue;
                        double z = pf.FaceNormal.Z;
                        // A normal within 60° of straight up or down (|Z| ≥ 0.5) counts as
                        // horizontal, so sloped tops still qualify. A face with zero area is never
                        // picked, and on equal areas the first face is kept.
                        if ((top ? z >= 0.5 : z <= -0.5) && f.Area > bestArea) { bestArea = f.Area; best = f; }
                    }
            }
            catch { }
            // If geometry fails partway, the best face found so far is still returned.
            return best;
        }

        public static IEnumerable<Solid> Solids(GeometryElement ge)
        {
            foreach (var o in ge)
            {
                // Solids of zero volume are skipped.
                if (o is Solid s && s.Volume > 1e-9) { yield return s; continue; }
                if (o is GeometryInstance gi)
                {
                    // Instance geometry is read in model coordinates. A nested instance that
                    // throws is skipped rather than ending the walk.
                    GeometryElement g = null; try { g = gi.GetInstanceGeometry(); } catch { }
                    if (g != null) foreach (var inner in Solids(g)) yield return inner;
                }
            }
        }

        // A point on the face: the centroid of its largest triangle.
        public static XYZ PointOn(Face f)
        {
            try
            {
                Mesh m = f.Triangulate();
                XYZ best = null; double bestArea = -1;
                for (int i = 0; i < m.NumTriangles; i++)
                {
                    MeshTriangle t = m.get_Triangle(i);
                    XYZ a = t.get_Vertex(0), b = t.get_Vertex(1), c = t.get_Vertex(2);
                    // This is twice the triangle's area, which is enough for comparing triangles.
                    // The largest triangle's centroid stays inside L-shaped or holed faces, where
                    // a box centre can miss.
                    double area = (b - a).CrossProduct(c - a).GetLength();
                    if (area > bestArea) { bestArea = area; best = (a + b + c) / 3.0; }
                }
                // A face with no triangles gives null, and the caller then falls back to the
                // bounding box.
                return best;
            }
            catch { return null; }
        }

        public static bool ContainsXY(Face f, XYZ pt)
        {
            if (f == null || pt == null) return false;
            try
            {
                // Projecting onto the face drops the point's height, so a room's location point
                // tests against the slab outline whatever its Z.
                IntersectionResult r = f.Project(pt);
                return r != null && f.IsInside(r.UVPoint);
            }
            catch { return false; }
        }

        // The room the element sits in: probed a little above (or below) a point on its top (or bottom)
        // face, or on the bounding box's centre when there is no such face. Below the element, the last
        // try is just above its own level.
        public static Room RoomAt(Document doc, Element e, bool above)
        {
            Face face = HorizontalFace(e, above);
            XYZ pt = face != null ? PointOn(face) : null;
            if (pt == null)
            {
                var bb = e.get_BoundingBox(null);
                if (bb == null) return null;
                pt = new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, above ? bb.Max.Z : bb.Min.Z);
            }
            // Offsets are in feet. The nearer probe is tried first so a thin gap isn't skipped
            // into the next storey. Downward probes go deeper because the room below is reached
            // through the ceiling zone.
            foreach (double dz in above ? new[] { 0.5, 2.0 } : new[] { -0.5, -3.0 })
            {
                Room r = null;
                try { r = doc.GetRoomAtPoint(pt + new XYZ(0, 0, dz)); } catch { }
                if (r != null) return r;
            }
            if (!above)
            {
                Level lv = LevelOf(doc, e);
                // This is the final fallback, 1 ft above the element's own level.
                if (lv != null) try { return doc.GetRoomAtPoint(new XYZ(pt.X, pt.Y, lv.ProjectElevation + 1.0)); } catch { }
            }
            return null;
        }

        // The rooms of the pool whose location point lies on the element's top (or bottom) face.
        public static List<Room> RoomsOver(Document doc, Element e, bool top, IList<Room> pool)
        {
            Face face = HorizontalFace(e, top);
            var hits = new List<Room>();
            if (face == null) return hits;
            foreach (var rm in pool)
            {
                // Rooms without a location point are never matched.
                XYZ p = (rm.Location as LocationPoint)?.Point;
                if (p != null && ContainsXY(face, p)) hits.Add(rm);
            }
            return hits;
        }

        // Placed rooms only — unplaced/redundant records sit at the world origin and would all
        // appear to "belong" to the same fixture. A null `levelIds` reads every level.
        public static List<Room> PlacedRooms(Document doc, HashSet<long> levelIds = null)
        {
            var all = new List<Room>();
            foreach (Room r in new FilteredElementCollector(doc).OfClass(typeof(SpatialElement)).OfType<Room>())
            {
                if (!RevitCompat.IsRoomPlaced(r)) continue;
                if (levelIds != null && (r.LevelId == null || !levelIds.Contains(RevitCompat.IdValue(r.LevelId)))) continue;
                all.Add(r);
            }
            return all;
        }

        public static Level LevelOf(Document doc, Element e)
        {
            try { return doc.GetElement(e.LevelId) as Level; } catch { return null; }
        }

        public static string LevelName(Document doc, Element e) => LevelOf(doc, e)?.Name ?? "(no level)";

        public static string TypeName(Document doc, Element e)
        {
            try { return (doc.GetElement(e.GetTypeId()) as ElementType)?.Name ?? "?"; } catch { return "?"; }
        }

        public static double Area(Element e)
        {
            try { var p = e.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED); return p != null && p.HasValue ? p.AsDouble() : 0; }
            catch { return 0; }
        }

        public static double Volume(Element e)
        {
            try { var p = e.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED); return p != null && p.HasValue ? p.AsDouble() : 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Cubic feet to cubic metres, e.g. 100 ft³ → "2.83 m³".
        /// </summary>
        public static string M3(double feet3) => Math.Round(feet3 * 0.0283168, 2).ToString("0.##", CultureInfo.InvariantCulture) + " m³";

        public static List<Level> Levels(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();

        /// <summary>
        /// OrderBy is stable, so on a tie the level listed first in the list wins. An empty list
        /// gives null.
        /// </summary>
        public static Level Nearest(List<Level> levels, double elevation) =>
            levels.OrderBy(l => Math.Abs(l.Elevation - elevation)).FirstOrDefault();

        // An exact type name, or "Family : Type" — first match wins.
        public static ElementType FindType(Document doc, BuiltInCategory bic, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (ElementType et in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsElementType().Cast<ElementType>())
            {
                // Types are checked in collector order. The first type that matches either form
                // wins.
                if (string.Equals(et.Name, name, StringComparison.OrdinalIgnoreCase)) return et;
                if (string.Equals(et.FamilyName + " : " + et.Name, name, StringComparison.OrdinalIgnoreCase)) return et;
            }
            return null;
        }

        // Feet for a length parameter, `text` for a text one; any other parameter, or a read-only one, is refused.
        public static bool WriteValue(Document doc, Parameter p, double feet, string text)
        {
            if (p == null || p.IsReadOnly) return false;
            // A Double parameter is written with `feet` as is, in Revit internal units.
            if (p.StorageType == StorageType.Double) return p.Set(feet);
            return p.StorageType == StorageType.String && p.Set(text);
        }

        public static string ReadText(Parameter p)
        {
            if (p == null || !p.HasValue) return "";
            try
            {
                // A non-text parameter gives its display string, with units.
                return p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
            }
            catch { return ""; }
        }

        // The targets whose elevation (level + offset) lies nearest another level: that level, and the
        // offset that keeps the element where it is.
        public static List<(Element el, Level cur, Level to, double offset, double elevation)> LevelFixPlan(
            HubRunContext ctx, BuiltInParameter levelBip, BuiltInParameter offsetBip, out int ok, out int noLevel)
        {
            var fixes = new List<(Element el, Level cur, Level to, double offset, double elevation)>();
            ok = 0; noLevel = 0;
            var levels = Levels(ctx.Doc);
            foreach (var el in ctx.Targets)
            {
                // The level named by the level parameter comes first. The element's own LevelId is
                // used only when that parameter is absent or not a level.
                Level cur = ctx.Doc.GetElement(el.get_Parameter(levelBip)?.AsElementId() ?? ElementId.InvalidElementId) as Level ?? LevelOf(ctx.Doc, el);
                var off = el.get_Parameter(offsetBip);
                if (cur == null || off == null) { noLevel++; continue; }
                double elevation = cur.Elevation + off.AsDouble();
                Level to = Nearest(levels, elevation);
                // Elements already on their nearest level are counted as ok and left alone.
                if (to == null || to.Id == cur.Id) { ok++; continue; }
                // The new offset keeps the elevation. For example, level 0 ft with offset 9.5 ft
                // and levels at 0 and 10 ft gives level 10 ft and offset -0.5 ft.
                fixes.Add((el, cur, to, elevation - to.Elevation, elevation));
            }
            return fixes;
        }

        public static string LevelFixRun(HubRunContext ctx, string noun, BuiltInParameter levelBip, BuiltInParameter offsetBip)
        {
            var fixes = LevelFixPlan(ctx, levelBip, offsetBip, out int ok, out int noLevel);
            int done = 0; var failures = new List<string>();
            foreach (var f in fixes)
                try
                {
                    // The offset parameter is not null-checked here because the plan already
                    // skipped elements without one.
                    var level = f.el.get_Parameter(levelBip); var offset = f.el.get_Parameter(offsetBip);
                    // The level is set before the offset, since the new offset is relative to the
                    // new level. The elevation only stays put when both sets succeed.
                    if (level == null || level.IsReadOnly || !level.Set(f.to.Id)) { HubCompat.Fail(failures, f.el, "level not editable"); continue; }
                    if (!offset.Set(f.offset)) { HubCompat.Fail(failures, f.el, "offset refused"); continue; }
                    done++;
                    ctx.Log(HubCompat.Label(f.el), $"level {f.cur.Name} → {f.to.Name}, offset {ctx.Len(f.offset)}");
                }
                catch (Exception ex) { HubCompat.Fail(failures, f.el, ex); }
            return $"Moved {HubRunContext.N(done, noun)} to the nearest level (elevation kept)" + HubCompat.Skipped(ok, "level already matches") + HubCompat.Skipped(noLevel, "no level") + HubCompat.Failures(failures);
        }

        public static string LevelFixPreview(HubRunContext ctx, string noun, BuiltInParameter levelBip, BuiltInParameter offsetBip)
        {
            // This uses the same plan as the run, so the preview counts match what a run would do.
            var fixes = LevelFixPlan(ctx, levelBip, offsetBip, out int ok, out int noLevel);
            return $"Moves {HubRunContext.N(fixes.Count, noun)}" + HubCompat.Skipped(ok, "level already matches") + HubCompat.Skipped(noLevel, "no level")
                 + "\n" + HubCompat.Lines(fixes.Select(x => $"{HubCompat.Label(x.el)} · {x.cur.Name} → {x.to.Name} (at {ctx.Len(x.elevation)}, offset {ctx.Len(x.offset)})"), 8, "→ ");
        }
    }
}
