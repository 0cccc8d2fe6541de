using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

/// <summary>
/// One place for the Revit API calls whose form differs between versions: id values, document
/// units, parameter data types and groups, and a few element queries. Lengths come in and go
/// out in the document's own units.
/// </summary>
public static class RevitCompat
{
    public static long IdValue(ElementId id) => id == null ? -1 : id.Value;
    public static long IdValue(BuiltInCategory bic) => (long)bic;
    public static ElementId ToElementId(long value) => new ElementId(value);

    /// <summary>The major version of the Revit API the add-in runs on, e.g. 2025.</summary>
    public static int RevitVersion => typeof(Document).Assembly.GetName().Version?.Major ?? 0;

    static ForgeTypeId LengthUnit(Document doc) => doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();

    public static string LengthUnitLabel(Document doc)
    {
        ForgeTypeId u = LengthUnit(doc);
        if (u == UnitTypeId.Millimeters) return "mm";
        if (u == UnitTypeId.Centimeters) return "cm";
        if (u == UnitTypeId.Meters) return "m";
        if (u == UnitTypeId.Inches) return "in";
        return "ft";
    }

    public static double LengthToDisplay(Document doc, double feet) => UnitUtils.ConvertFromInternalUnits(feet, LengthUnit(doc));
    public static double LengthToInternal(Document doc, double value) => UnitUtils.ConvertToInternalUnits(value, LengthUnit(doc));
    public static string FormatLength(Document doc, double feet) => UnitFormatUtils.Format(doc.GetUnits(), SpecTypeId.Length, feet, false);
    public static string FormatArea(Document doc, double squareFeet) => UnitFormatUtils.Format(doc.GetUnits(), SpecTypeId.Area, squareFeet, false);

    public static bool IsCategory(Element e, BuiltInCategory bic) => e?.Category != null && IdValue(e.Category.Id) == IdValue(bic);
    public static bool IsYesNo(Definition d) => d != null && d.GetDataType() == SpecTypeId.YesNo;

    /// <summary>The parameter's group as shown in the properties palette, e.g. "Identity Data".</summary>
    public static string GroupName(Definition d) => Words(d?.GetGroupTypeId()?.TypeId, "Other");

    /// <summary>The parameter's data type in words, e.g. "Length" or "Yes/No".</summary>
    public static string DataTypeName(Definition d)
    {
        ForgeTypeId t = d?.GetDataType();
        if (t == null || t.Empty()) return "";
        return t == SpecTypeId.YesNo ? "Yes/No" : Words(t.TypeId, "");
    }

    /// <summary>"group:identityData" gives "Identity Data".</summary>
    static string Words(string typeId, string fallback)
    {
        if (string.IsNullOrEmpty(typeId)) return fallback;
        string s = typeId.Substring(typeId.IndexOf(':') + 1);
        if (s.Length == 0) return fallback;
        s = System.Text.RegularExpressions.Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ");
        return char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    /// <summary>
    /// Reads text typed for a number parameter: lengths and areas in the document's units (or with
    /// a unit symbol), other numbers in the invariant or current culture.
    /// </summary>
    public static bool TryParseDouble(Document doc, Parameter p, string text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        ForgeTypeId t = p?.Definition?.GetDataType();
        if (doc != null && (t == SpecTypeId.Length || t == SpecTypeId.Area))
            return UnitFormatUtils.TryParse(doc.GetUnits(), t, text, out value);
        return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool ViewContainsElement(Document doc, ElementId viewId, ElementId elementId)
    {
        try { return new FilteredElementCollector(doc, viewId).ToElementIds().Contains(elementId); }
        catch { return false; }
    }

    public static ICollection<ElementId> TaggedLocalIds(IndependentTag tag) => tag.GetTaggedLocalElementIds();

    /// <summary>A room is placed when it has a location and an area.</summary>
    public static bool IsRoomPlaced(Room r) => r != null && r.Location != null && r.Area > 0;

    public static int WorksetIdValue(WorksetId id) => id?.IntegerValue ?? -1;

    public static bool ImageIsLinked(ImageType t) => t != null && t.IsLinked;
    public static void ReloadImage(ImageType t) => t.Reload();
}

namespace RevitElementHub
{
    public static class ElementIdExtensions
    {
        /// <summary>The id's numeric value, the same on every Revit version.</summary>
        public static long RcValue(this ElementId id) => RevitCompat.IdValue(id);
    }
}
