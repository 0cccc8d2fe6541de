using Autodesk.Revit.DB;

namespace ParapetHub.Tests;

/// <summary>Model pieces for the category, type, spatial, curtain wall, stair, link and coordination actions.</summary>
public static class CategoryModel
{
    /// <summary>An element of a kind and category, with a name.</summary>
    public static T Put<T>(this Document doc, BuiltInCategory bic, string name = null) where T : Element
    {
        var e = (T)Activator.CreateInstance(typeof(T), doc);
        e.Category = doc.Cat(bic);
        if (name != null) e.Name = name;
        return doc.Add(e);
    }

    /// <summary>A type of a kind: family name and type name.</summary>
    public static T Type<T>(this Document doc, BuiltInCategory bic, string family, string name) where T : ElementType
    {
        var t = doc.Put<T>(bic, name);
        t.FamilyName = family;
        return t;
    }

    public static T Typed<T>(this T e, ElementType t) where T : Element { e.SetTypeIdInternal(t.Id); return e; }

    public static T At<T>(this T e, double x, double y, double z = 0) where T : Element { e.Location = new LocationPoint(new XYZ(x, y, z)); return e; }

    public static T Box<T>(this T e, double x0, double y0, double x1, double y1, double z0 = 0, double z1 = 10) where T : Element
    {
        e.BoundingBox = new BoundingBoxXYZ(new XYZ(x0, y0, z0), new XYZ(x1, y1, z1));
        return e;
    }

    /// <summary>Runs the action of the key on the targets with the inputs set.</summary>
    public static string Do(this Document doc, string key, IEnumerable<Element> targets, params (string, object)[] inputs) =>
        HubRun.RunOn(HubRun.Action(doc, key).Set(inputs), doc, targets);

    public static string Peek(this Document doc, string key, IEnumerable<Element> targets, params (string, object)[] inputs) =>
        HubRun.RunOn(HubRun.Action(doc, key).Set(inputs), doc, targets, preview: true);
}
