// Stand-in for Revit's API: unit and spec ids, document units, conversion and formatting.
// Internal lengths are decimal feet, as the add-in assumes throughout.
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId o) => o is not null && o.TypeId == TypeId;
        public override bool Equals(object obj) => obj is ForgeTypeId o && Equals(o);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static class SpecTypeId
    {
        public static readonly ForgeTypeId Length = new("spec:length"), Area = new("spec:area"), Volume = new("spec:volume"),
            Angle = new("spec:angle"), Number = new("spec:number"), Text = new("spec:text"), Integer = new("spec:int"),
            YesNo = new("spec:yesno");

        /// <summary>Element-id specs: what kind of element the value points at.</summary>
        public static class Reference { public static readonly ForgeTypeId Material = new("spec:reference:material"); }
    }

    public static class UnitTypeId
    {
        public static readonly ForgeTypeId Feet = new("unit:feet"), Inches = new("unit:inches"), Meters = new("unit:meters"),
            Centimeters = new("unit:centimeters"), Millimeters = new("unit:millimeters"),
            SquareFeet = new("unit:squareFeet"), SquareMeters = new("unit:squareMeters");
    }

    public class FormatOptions
    {
        readonly ForgeTypeId _unit;
        public FormatOptions(ForgeTypeId unit) { _unit = unit; }
        public ForgeTypeId GetUnitTypeId() => _unit;
    }

    public class Units
    {
        readonly Dictionary<ForgeTypeId, FormatOptions> _options = new();
        public Units(ForgeTypeId lengthUnit)
        {
            _options[SpecTypeId.Length] = new FormatOptions(lengthUnit);
            bool metric = lengthUnit != UnitTypeId.Feet && lengthUnit != UnitTypeId.Inches;
            _options[SpecTypeId.Area] = new FormatOptions(metric ? UnitTypeId.SquareMeters : UnitTypeId.SquareFeet);
        }
        public FormatOptions GetFormatOptions(ForgeTypeId spec) =>
            _options.TryGetValue(spec, out var o) ? o : new FormatOptions(UnitTypeId.Feet);
    }

    public static class UnitUtils
    {
        /// <summary>How many of the unit make one internal unit (foot or square foot).</summary>
        static double PerInternal(ForgeTypeId unit)
        {
            if (unit == UnitTypeId.Inches) return 12;
            if (unit == UnitTypeId.Meters) return 0.3048;
            if (unit == UnitTypeId.Centimeters) return 30.48;
            if (unit == UnitTypeId.Millimeters) return 304.8;
            if (unit == UnitTypeId.SquareMeters) return 0.3048 * 0.3048;
            return 1;
        }
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * PerInternal(unit);
        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value / PerInternal(unit);
    }

    public static class UnitFormatUtils
    {
        static string Symbol(ForgeTypeId u) =>
            u == UnitTypeId.Millimeters ? " mm" : u == UnitTypeId.Centimeters ? " cm" : u == UnitTypeId.Meters ? " m"
            : u == UnitTypeId.Inches ? "\"" : u == UnitTypeId.SquareMeters ? " m²" : u == UnitTypeId.SquareFeet ? " SF" : "'";

        public static string Format(Units units, ForgeTypeId spec, double value, bool forEditing)
        {
            var unit = units.GetFormatOptions(spec).GetUnitTypeId();
            double v = UnitUtils.ConvertFromInternalUnits(value, unit);
            // Rounding is fixed here, to whole millimetres or otherwise up to two decimals,
            // instead of coming from the document's format options as in Revit.
            string digits = unit == UnitTypeId.Millimeters ? "0" : "0.##";
            return v.ToString(digits, CultureInfo.InvariantCulture) + (forEditing ? "" : Symbol(unit));
        }

        /// <summary>
        /// Only one number with at most one trailing unit symbol is read, so 5' 6" fails here: the
        /// inch mark is stripped and "5' 6" does not parse. Revit also reads mixed feet and inches.
        /// </summary>
        public static bool TryParse(Units units, ForgeTypeId spec, string text, out double value)
        {
            value = 0;
            var unit = units.GetFormatOptions(spec).GetUnitTypeId();
            string t = (text ?? "").Trim();
            foreach (var u in new[] { UnitTypeId.Millimeters, UnitTypeId.Centimeters, UnitTypeId.Meters, UnitTypeId.Inches, UnitTypeId.Feet, UnitTypeId.SquareMeters, UnitTypeId.SquareFeet })
            {
                string s = Symbol(u).Trim();
                if (t.EndsWith(s, StringComparison.Ordinal)) { unit = u; t = t[..^s.Length].Trim(); break; }
            }
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return false;
            value = UnitUtils.ConvertToInternalUnits(v, unit);
            return true;
        }
    }
}
