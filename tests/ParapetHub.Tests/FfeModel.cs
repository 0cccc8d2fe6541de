using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace ParapetHub.Tests;

/// <summary>Rooms, family instances and walls for the doors, furniture, fixtures, MEP and site tests.</summary>
public static class FfeModel
{
    /// <summary>A placed room filling the box x0..x1, y0..y1 on the level, ten feet high.</summary>
    public static Room Room(this Document doc, string number, string name, double x0, double y0, double x1, double y1, Level lvl = null, string dept = "")
    {
        double z = lvl?.Elevation ?? 0;
        var r = new Room(doc)
        {
            Category = doc.Cat(BuiltInCategory.OST_Rooms), Number = number, Name = name, Area = (x1 - x0) * (y1 - y0),
            LevelId = lvl?.Id ?? ElementId.InvalidElementId, Location = new LocationPoint(new XYZ((x0 + x1) / 2, (y0 + y1) / 2, z)),
            BoundingBox = new BoundingBoxXYZ(new XYZ(x0, y0, z), new XYZ(x1, y1, z + 10)),
        };
        r.With("Number", number, BuiltInParameter.ROOM_NUMBER).With("Name", name, BuiltInParameter.ROOM_NAME).With("Department", dept, BuiltInParameter.ROOM_DEPARTMENT);
        return doc.Add(r);
    }

    public static FamilySymbol Sym(this Document doc, BuiltInCategory bic, string family, string type)
    {
        var fam = doc.Elements.OfType<Family>().FirstOrDefault(f => f.Name == family && f.Category?.BuiltInCategory == bic)
                  ?? doc.Add(new Family(doc) { Name = family, Category = doc.Cat(bic) });
        return doc.Elements.OfType<FamilySymbol>().FirstOrDefault(s => s.Family == fam && s.Name == type)
               ?? doc.Add(new FamilySymbol(doc) { Category = doc.Cat(bic), Family = fam, Name = type });
    }

    /// <summary>An instance standing at (x, y) on the level, in a one-foot box, with an empty Mark and Comments.</summary>
    public static FamilyInstance Fi(this Document doc, BuiltInCategory bic, string family, string type, double x, double y, Level lvl = null, string mark = "")
    {
        double z = lvl?.Elevation ?? 0;
        var fi = new FamilyInstance(doc)
        {
            Category = doc.Cat(bic), Name = type, LevelId = lvl?.Id ?? ElementId.InvalidElementId, Location = new LocationPoint(new XYZ(x, y, z)),
            BoundingBox = new BoundingBoxXYZ(new XYZ(x - 0.5, y - 0.5, z), new XYZ(x + 0.5, y + 0.5, z + 1)),
        };
        fi.SetTypeIdInternal(doc.Sym(bic, family, type).Id);
        fi.With("Mark", mark, BuiltInParameter.ALL_MODEL_MARK).With("Comments", "", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        return doc.Add(fi);
    }

    /// <summary>A straight wall from a to b of a type with the function.</summary>
    public static Wall Wall(this Document doc, string type, WallFunction fn, XYZ a, XYZ b, double width = 0.5)
    {
        var t = doc.Elements.OfType<WallType>().FirstOrDefault(x => x.Name == type)
                ?? doc.Add(new WallType(doc) { Name = type, Function = fn, Width = width, Category = doc.Cat(BuiltInCategory.OST_Walls) });
        var w = new Wall(doc) { Category = doc.Cat(BuiltInCategory.OST_Walls), Name = type, Location = new LocationCurve(Line.CreateBound(a, b)) };
        w.SetTypeIdInternal(t.Id);
        return doc.Add(w);
    }

    public static string Str(this Element e, string name) => e.LookupParameter(name)?.AsString();
    public static double Dbl(this Element e, BuiltInParameter bip) => e.get_Parameter(bip).AsDouble();
}

/// <summary>Two storeys and two rooms on the lower one, the model the furniture and fixture tests share.</summary>
public abstract class TwoRooms
{
    protected readonly Document doc = new();
    protected readonly Level l1, l2;
    protected readonly Autodesk.Revit.DB.Architecture.Room office, meeting;

    protected TwoRooms()
    {
        l1 = doc.Level("L1", 0);
        l2 = doc.Level("L2", 10);
        office = doc.Room("101", "Office", 0, 0, 20, 10, l1, "Admin");
        meeting = doc.Room("102", "Meeting", 0, 10, 20, 20, l1);
    }
}
