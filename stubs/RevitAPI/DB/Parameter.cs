// Stand-in for Revit's API: parameters held by the stand-in's elements.
namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        public string Name { get; set; }
        public ForgeTypeId DataType { get; set; } = new ForgeTypeId("");
        public ForgeTypeId GetDataType() => DataType;
        /// <summary>The stand-in's parameters are in no group.</summary>
        public ForgeTypeId GetGroupTypeId() => new("");
    }

    public class InternalDefinition : Definition
    {
        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
    }

    public partial class Parameter
    {
        private object _value;

        /// <summary>Makes a parameter; a test or the host sets its value with Init.</summary>
        public Parameter(string name, StorageType storage, bool readOnly = false,
            BuiltInParameter bip = BuiltInParameter.INVALID, ForgeTypeId dataType = null)
        {
            Definition = new InternalDefinition { Name = name, BuiltInParameter = bip, DataType = dataType ?? DefaultType(storage) };
            StorageType = storage;
            IsReadOnly = readOnly;
        }

        static ForgeTypeId DefaultType(StorageType s) => s switch
        {
            StorageType.String => SpecTypeId.Text,
            StorageType.Integer => SpecTypeId.Integer,
            StorageType.Double => SpecTypeId.Number,
            StorageType.ElementId => new ForgeTypeId("spec:reference"),
            _ => new ForgeTypeId("")
        };

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public Element Element { get; internal set; }
        public bool HasValue => _value != null;

        /// <summary>Sets the stored value without a transaction (for building a model).</summary>
        public Parameter Init(object value) { _value = Coerce(value); return this; }

        object Coerce(object v) => v switch
        {
            null => null,
            int i when StorageType == StorageType.Double => (double)i,
            bool b when StorageType == StorageType.Integer => b ? 1 : 0,
            _ => v
        };

        public string AsString() => StorageType == StorageType.String ? _value as string : null;
        public double AsDouble() => _value is double d ? d : _value is int i ? i : 0;
        public int AsInteger() => _value is int i ? i : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.String: return AsString();
                case StorageType.Integer:
                    if (Definition.DataType == SpecTypeId.YesNo) return _value == null ? null : AsInteger() != 0 ? "Yes" : "No";
                    return _value == null ? null : AsInteger().ToString();
                case StorageType.Double:
                    if (_value == null) return null;
                    // Only length and area go through the model's units. Other doubles print as a
                    // plain number with up to three decimals, unlike Revit, which formats each
                    // spec by its display units.
                    if (Element?.Document != null && (Definition.DataType == SpecTypeId.Length || Definition.DataType == SpecTypeId.Area))
                        return UnitFormatUtils.Format(Element.Document.GetUnits(), Definition.DataType, AsDouble(), false);
                    return AsDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var id = AsElementId();
                    if (id == ElementId.InvalidElementId) return _value == null ? null : "<None>";
                    return Element?.Document?.GetElement(id)?.Name ?? id.ToString();
            }
            return null;
        }

        public bool Set(string value) => StorageType == StorageType.String && Write(value);
        public bool Set(double value) => StorageType == StorageType.Double && Write(value);
        public bool Set(int value) => (StorageType == StorageType.Integer || StorageType == StorageType.Double) && Write(StorageType == StorageType.Double ? (object)(double)value : value);
        public bool Set(ElementId value) => StorageType == StorageType.ElementId && Write(value);

        bool Write(object value)
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            if (Element != null) Element.Change(_value, v => _value = v, value);
            else _value = value;
            return true;
        }
    }

    public class ParameterSet : List<Parameter> { }
}

namespace Autodesk.Revit.DB
{
    public partial class Parameter
    {
        /// <summary>A copy with the same definition and value, not yet on an element.</summary>
        internal Parameter CopyUnbound()
        {
            var d = (InternalDefinition)Definition;
            var p = new Parameter(d.Name, StorageType, IsReadOnly, d.BuiltInParameter, d.DataType);
            p._value = _value;
            return p;
        }
    }
}
