// Stand-in for Revit's parameter and unit API (Autodesk.Revit.DB.Parameter, Definition, ParameterSet, ForgeTypeId,
// SpecTypeId, UnitUtils, Units, FormatOptions): values as the model file gives them, in Revit's internal units.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId()
            : this(string.Empty)
        {
        }

        public ForgeTypeId(string typeId)
        {
            TypeId = typeId ?? string.Empty;
        }

        public string TypeId { get; }

        public bool Equals(ForgeTypeId other)
        {
            return !ReferenceEquals(other, null) && string.Equals(TypeId, other.TypeId, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ForgeTypeId);
        }

        public override int GetHashCode()
        {
            return TypeId.GetHashCode();
        }

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ForgeTypeId a, ForgeTypeId b)
        {
            return !(a == b);
        }
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId(Specs.Length);
        public static ForgeTypeId Number => new ForgeTypeId(Specs.Number);

        public static class Boolean
        {
            public static ForgeTypeId YesNo => new ForgeTypeId(Specs.YesNo);
        }

        public static class String
        {
            public static ForgeTypeId Url => new ForgeTypeId(Specs.Url);
        }
    }

    // Spec and unit type ids as Revit writes them; the model file may also use the short names (the part before '-').
    internal static class Specs
    {
        public const string Length = "autodesk.spec.aec:length-2.0.0";
        public const string Area = "autodesk.spec.aec:area-2.0.0";
        public const string Volume = "autodesk.spec.aec:volume-2.0.0";
        public const string Angle = "autodesk.spec.aec:angle-2.0.0";
        public const string Number = "autodesk.spec.aec:number-2.0.0";
        public const string YesNo = "autodesk.spec:spec.bool-1.0.0";
        public const string Integer = "autodesk.spec:spec.int64-2.0.0";
        public const string Text = "autodesk.spec:spec.string-2.0.0";
        public const string Url = "autodesk.spec.string:url-2.0.0";

        private static readonly string[] All = { Length, Area, Volume, Angle, Number, YesNo, Integer, Text, Url };

        // "length", "yesno", "bool", "url", "text" ... or a full type id.
        public static string Resolve(string spec)
        {
            if (string.IsNullOrEmpty(spec) || spec.Contains(':'))
            {
                return spec ?? string.Empty;
            }
            switch (spec.ToLowerInvariant())
            {
                case "yesno":
                case "bool":
                case "boolean":
                    return YesNo;
                case "integer":
                case "int":
                    return Integer;
                case "string":
                case "text":
                    return Text;
            }
            return All.FirstOrDefault(id => string.Equals(ShortName(id), spec, StringComparison.OrdinalIgnoreCase)) ?? spec;
        }

        // "autodesk.spec.aec:length-2.0.0" -> "length"; "autodesk.unit.unit:millimeters-1.0.1" -> "millimeters"
        public static string ShortName(string typeId)
        {
            if (string.IsNullOrEmpty(typeId))
            {
                return string.Empty;
            }
            var start = typeId.LastIndexOf(':') + 1;
            var end = typeId.LastIndexOf('-');
            if (end < start)
            {
                end = typeId.Length;
            }
            var name = typeId.Substring(start, end - start);
            return name.StartsWith("spec.", StringComparison.Ordinal) ? name.Substring(5) : name;
        }

        public static string Group(string group)
        {
            if (string.IsNullOrEmpty(group) || group.Contains(':'))
            {
                return group ?? string.Empty;
            }
            return "autodesk.parameter.group:" + group + "-1.0.0";
        }

        public static string Unit(string unit)
        {
            if (string.IsNullOrEmpty(unit) || unit.Contains(':'))
            {
                return unit ?? string.Empty;
            }
            return "autodesk.unit.unit:" + unit + "-1.0.1";
        }

        public static string SpecFromUnit(string unit)
        {
            var name = ShortName(unit);
            if (name.StartsWith("square", StringComparison.Ordinal))
            {
                return Area;
            }
            if (name.StartsWith("cubic", StringComparison.Ordinal) || name == "liters")
            {
                return Volume;
            }
            if (name == "degrees" || name == "radians" || name == "gradians")
            {
                return Angle;
            }
            return UnitUtils.Factor(name).HasValue && name != "general" ? Length : Number;
        }
    }

    public static class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            if (unitTypeId == null)
            {
                throw new ArgumentNullException(nameof(unitTypeId));
            }
            var name = Specs.ShortName(unitTypeId.TypeId);
            if (name.Length == 0 || name == "undef")
            {
                return value;
            }
            var factor = Factor(name);
            if (!factor.HasValue)
            {
                throw new ArgumentException($"'{unitTypeId.TypeId}' is not a valid unit.", nameof(unitTypeId));
            }
            return value * factor.Value;
        }

        // Internal units: feet, square feet, cubic feet, radians.
        internal static double? Factor(string unit)
        {
            switch (unit)
            {
                case "general":
                case "fixed":
                case "feet":
                case "feetFractionalInches":
                case "squareFeet":
                case "cubicFeet":
                case "radians":
                    return 1.0;
                case "inches":
                case "fractionalInches":
                    return 12.0;
                case "meters":
                case "metersCentimeters":
                    return 0.3048;
                case "decimeters":
                    return 3.048;
                case "centimeters":
                    return 30.48;
                case "millimeters":
                    return 304.8;
                case "squareInches":
                    return 144.0;
                case "squareMeters":
                    return 0.09290304;
                case "squareCentimeters":
                    return 929.0304;
                case "squareMillimeters":
                    return 92903.04;
                case "cubicInches":
                    return 1728.0;
                case "cubicMeters":
                    return 0.028316846592;
                case "cubicCentimeters":
                    return 28316.846592;
                case "cubicMillimeters":
                    return 28316846.592;
                case "liters":
                    return 28.316846592;
                case "degrees":
                    return 180.0 / Math.PI;
                case "gradians":
                    return 200.0 / Math.PI;
                case "percentage":
                    return 100.0;
            }
            return null;
        }

        internal static string Symbol(string unit)
        {
            switch (unit)
            {
                case "feet":
                case "feetFractionalInches":
                    return "'";
                case "inches":
                case "fractionalInches":
                    return "\"";
                case "millimeters":
                    return " mm";
                case "centimeters":
                    return " cm";
                case "meters":
                    return " m";
                case "squareFeet":
                    return " ft²";
                case "squareMeters":
                    return " m²";
                case "cubicFeet":
                    return " ft³";
                case "cubicMeters":
                    return " m³";
                case "degrees":
                    return "°";
                case "percentage":
                    return "%";
            }
            return string.Empty;
        }

        internal static string Format(double value, double accuracy)
        {
            if (accuracy > 0)
            {
                value = Math.Round(value / accuracy) * accuracy;
            }
            var text = accuracy > 0 ? accuracy.ToString("0.##########", CultureInfo.InvariantCulture) : "0.01";
            var dot = text.IndexOf('.');
            var digits = dot < 0 ? 0 : text.Length - dot - 1;
            return value.ToString("F" + digits, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Revit exposes the unit through a public GetUnitTypeId(); here the unit is internal and only
    /// Accuracy is public.
    /// </summary>
    public class FormatOptions
    {
        internal FormatOptions(ForgeTypeId unitTypeId, double accuracy)
        {
            UnitTypeId = unitTypeId;
            Accuracy = accuracy;
        }

        public double Accuracy { get; }

        internal ForgeTypeId UnitTypeId { get; }
    }

    // The document's display units: per spec a unit and an accuracy; what the model does not give follows the unit system.
    public class Units
    {
        internal const double DefaultAccuracy = 0.01;
        private readonly DisplayUnit _system;
        private readonly Dictionary<string, FormatOptions> _formats;

        internal Units(DisplayUnit system, Dictionary<string, FormatOptions> formats)
        {
            _system = system;
            _formats = formats;
        }

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        {
            var spec = specTypeId?.TypeId ?? string.Empty;
            if (_formats.TryGetValue(spec, out var format))
            {
                return format;
            }
            var metric = _system == DisplayUnit.METRIC;
            string unit;
            switch (Specs.ShortName(spec))
            {
                case "length":
                    unit = metric ? "millimeters" : "feet";
                    break;
                case "area":
                    unit = metric ? "squareMeters" : "squareFeet";
                    break;
                case "volume":
                    unit = metric ? "cubicMeters" : "cubicFeet";
                    break;
                case "angle":
                    unit = "degrees";
                    break;
                default:
                    unit = "general";
                    break;
            }
            return new FormatOptions(new ForgeTypeId(Specs.Unit(unit)), DefaultAccuracy);
        }
    }

    public class Definition
    {
        private readonly ForgeTypeId _dataType;
        private readonly ForgeTypeId _groupTypeId;

        internal Definition(string name, ForgeTypeId dataType, ForgeTypeId groupTypeId = null)
        {
            Name = name;
            _dataType = dataType ?? new ForgeTypeId();
            _groupTypeId = groupTypeId ?? new ForgeTypeId();
        }

        public string Name { get; }

        public ForgeTypeId GetDataType()
        {
            return _dataType;
        }

        // The parameter group ("autodesk.parameter.group:identityData-1.0.0"; empty: Other).
        public ForgeTypeId GetGroupTypeId()
        {
            return _groupTypeId;
        }
    }

    public static class LabelUtils
    {
        /// <summary>
        /// The label is built from the group id's short name: the first letter is capitalized and a
        /// space is put before each uppercase letter that does not follow another, so
        /// "identityData" gives "Identity Data". An empty name, "materials" and "ifcParameters" are
        /// fixed cases. Revit looks its labels up in its own tables, in the language of its
        /// interface, so other groups may read differently there.
        /// </summary>
        public static string GetLabelForGroup(ForgeTypeId groupTypeId)
        {
            var name = Specs.ShortName(groupTypeId?.TypeId);
            switch (name)
            {
                case "":
                    return "Other";
                case "materials":
                    return "Materials and Finishes";
                case "ifcParameters":
                    return "IFC Parameters";
            }
            var chars = new List<char> { char.ToUpperInvariant(name[0]) };
            for (var i = 1; i < name.Length; i++)
            {
                if (char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
                {
                    chars.Add(' ');
                }
                chars.Add(name[i]);
            }
            return new string(chars.ToArray());
        }
    }

    public class Parameter
    {
        internal Element _element;
        internal object _value;
        internal string _valueString;
        private readonly ForgeTypeId _unit;

        public Element Element => _element;

        internal Parameter(Element element, Definition definition, ElementId id, Guid guid, StorageType storageType,
            object value, ForgeTypeId unit, bool isReadOnly, string valueString)
        {
            _element = element;
            Definition = definition;
            Id = id;
            Guid = guid;
            StorageType = storageType;
            _value = value;
            _unit = unit;
            IsReadOnly = isReadOnly;
            _valueString = valueString;
        }

        public Definition Definition { get; }
        public ElementId Id { get; }
        public bool IsReadOnly { get; }
        public StorageType StorageType { get; }

        public bool IsShared => Guid != Guid.Empty;

        internal Guid Guid { get; }

        public double AsDouble()
        {
            return _value is double d ? d : 0.0;
        }

        public ElementId AsElementId()
        {
            return StorageType == StorageType.ElementId ? (_value as ElementId ?? ElementId.InvalidElementId) : ElementId.InvalidElementId;
        }

        public int AsInteger()
        {
            return _value is int i ? i : 0;
        }

        public string AsString()
        {
            return _value as string;
        }

        // The value as Revit shows it, formatted with the document's units.
        public string AsValueString()
        {
            if (_valueString != null)
            {
                return _valueString;
            }
            switch (StorageType)
            {
                // The double is rounded to the accuracy and shown with as many decimals as the
                // accuracy has, followed by a symbol from a short table. Feet with fractional
                // inches show as decimal feet with ', not as Revit's feet-and-inches text, and
                // units outside the table get no symbol. For example, 1.23456 ft in millimeters
                // with accuracy 0.01 becomes 376.293888, rounds to 376.29 and gives "376.29 mm".
                case StorageType.Double:
                    {
                        var spec = Definition.GetDataType();
                        var format = _element.Document.GetUnits().GetFormatOptions(spec);
                        if (spec.TypeId == Specs.Number || spec.TypeId.Length == 0)
                        {
                            return UnitUtils.Format(AsDouble(), format.Accuracy);
                        }
                        var unit = GetUnitTypeId();
                        var name = Specs.ShortName(unit.TypeId);
                        var value = UnitUtils.Factor(name).HasValue ? UnitUtils.ConvertFromInternalUnits(AsDouble(), unit) : AsDouble();
                        return UnitUtils.Format(value, format.Accuracy) + UnitUtils.Symbol(name);
                    }
                case StorageType.Integer:
                    if (Definition.GetDataType().TypeId == Specs.YesNo)
                    {
                        return AsInteger() != 0 ? "Yes" : "No";
                    }
                    return AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.String:
                    return AsString();
                case StorageType.ElementId:
                    {
                        var id = AsElementId();
                        if (id == ElementId.InvalidElementId)
                        {
                            return "<None>";
                        }
                        return _element.Document.GetElement(id)?.Name;
                    }
            }
            return null;
        }

        public ForgeTypeId GetUnitTypeId()
        {
            if (StorageType != StorageType.Double)
            {
                throw new InvalidOperationException($"The parameter '{Definition.Name}' has no unit: its storage type is {StorageType}.");
            }
            if (_unit != null && _unit.TypeId.Length > 0)
            {
                return _unit;
            }
            return _element.Document.GetUnits().GetFormatOptions(Definition.GetDataType()).UnitTypeId;
        }

        /// <summary>
        /// Only the ElementId overload exists here, whereas Revit's Parameter also has Set(double),
        /// Set(int) and Set(string).
        /// </summary>
        public bool Set(ElementId value)
        {
            _element.Document.CheckModifiable();
            if (IsReadOnly)
            {
                throw new InvalidOperationException($"The parameter '{Definition.Name}' is read-only.");
            }
            if (StorageType != StorageType.ElementId || value == null)
            {
                return false;
            }
            if (value != ElementId.InvalidElementId && value.Value > 0 && _element.Document.GetElement(value) == null)
            {
                throw new ArgumentException($"Element {value} does not exist in the document.", nameof(value));
            }
            _value = value;
            _valueString = null;
            return true;
        }

        // The value boxed as Revit's GetAllParameterValues gives it (int, double, string, ElementId), null when none.
        internal object ValueObject()
        {
            switch (StorageType)
            {
                case StorageType.Integer:
                case StorageType.Double:
                case StorageType.String:
                case StorageType.ElementId:
                    return _value;
            }
            return null;
        }

        internal Parameter CopyFor(Element owner)
        {
            return new Parameter(owner, Definition, Id, Guid, StorageType, _value, _unit, IsReadOnly, _valueString);
        }
    }

    /// <summary>
    /// Only enumeration is offered here, whereas Revit's ParameterSet also has members such as
    /// Size, IsEmpty and Insert.
    /// </summary>
    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _parameters;

        internal ParameterSet(IEnumerable<Parameter> parameters)
        {
            _parameters = parameters.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return _parameters.GetEnumerator();
        }
    }
}
