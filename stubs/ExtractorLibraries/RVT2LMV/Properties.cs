// Replaces the property model of the maker's RVT2LMV library: the typed properties an IPropertyProvider produces for an
// element (one PropertyDefinition = one LMV attribute: name, category, data type id, unit, flags) and the parameter
// definition lookup (ParamDefManager: a parameter's own Revit Definition).
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RVT2LMV
{
    public class PropertyDefinition
    {
        public PropertyDefinition(string name, string category, string dataType, string unit, int flags)
        {
            Name = name;
            Category = category;
            DataType = dataType;
            Unit = unit;
            Flags = flags;
        }

        public string Name { get; set; }
        public string Category { get; set; }
        // The parameter's data type id (e.g. its spec ForgeTypeId.TypeId); written as the attribute's description.
        public string DataType { get; set; }
        // Unit id (LMV data_type_context) used when the property itself carries none.
        public string Unit { get; set; }
        // LMV attribute flags: 1 hidden, 2 do not index, 4 direct storage, 8 read only.
        public int Flags { get; set; }

        // A fresh nameless definition each time (callers change Flags); properties with it are not written.
        public static PropertyDefinition Invalid => new PropertyDefinition(null, null, null, null, 0);
    }

    public abstract class PropertyBase
    {
        protected PropertyBase(PropertyDefinition definition)
        {
            Definition = definition;
        }

        public PropertyDefinition Definition { get; }
    }

    public class StringProperty : PropertyBase
    {
        public StringProperty(PropertyDefinition definition, string value) : base(definition)
        {
            Value = value;
        }

        public string Value { get; set; }
        public bool IsHyperLink { get; set; }
    }

    public class DoubleProperty : PropertyBase
    {
        public DoubleProperty(PropertyDefinition definition, string unit, int precision, double value) : base(definition)
        {
            Unit = unit;
            Precision = precision;
            Value = value;
        }

        public string Unit { get; }
        public int Precision { get; }
        public double Value { get; }
    }

    public class IntegerProperty : PropertyBase
    {
        public IntegerProperty(PropertyDefinition definition, int value) : base(definition)
        {
            Value = value;
        }

        public int Value { get; }
    }

    public class BooleanProperty : PropertyBase
    {
        public BooleanProperty(PropertyDefinition definition, bool value) : base(definition)
        {
            Value = value;
        }

        public bool Value { get; }
    }

    // Marks a parameter whose value cannot be written (element ids, no value); never stored in a database.
    public class InvalidProperty : PropertyBase
    {
        private InvalidProperty() : base(PropertyDefinition.Invalid)
        {
        }

        public static InvalidProperty Property { get; } = new InvalidProperty();
    }

    public interface IPropertyProvider
    {
        List<PropertyBase> GetProperties(Element element, IEnumerable<ElementId> paramIds);
    }

    public interface IParamDefManager
    {
        Definition GetParamDef(Parameter param);
    }

    public class ParamDefManager : IParamDefManager
    {
        public Definition GetParamDef(Parameter param)
        {
            return param?.Definition;
        }
    }
}
