/*
 * Turns an element's Revit parameter values into PropertyBase objects. GetProperties reads raw
 * values for the requested ids, and GenerateProperties types each one by its runtime value:
 * boolean, integer, double with unit and precision, string, or the InvalidProperty placeholder.
 * The forced type mark and type description ids are then fetched if the caller did not ask for
 * them and are added as hidden. After that, integer and placeholder entries are replaced by
 * Revit's display strings, leftover placeholders become empty strings, and "<None>" text is
 * cleared. GetPrecision fills _precisionCache from the _units format options and keeps it for the
 * life of the instance.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.RevitExtractor;
using RVT2LMV;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.RevitExtractor.Data
{
    /// <summary>
    /// This class generates a list of PropertyBase with values corresponding to the supplied parameters for a given Element.
    /// </summary>
    /// <seealso cref="IPropertyProvider" />
    public partial class PropertyProvider : IPropertyProvider
    {
        /// <summary>
        /// OR-ed into Definition.Flags of properties that exist only because of
        /// FORCED_PARAMETER_IDS.
        /// </summary>
        private const int afHidden = 1;
        private const int afReadOnly = 8;

        /// <summary>
        /// Supplies the parameter definition whose data type selects the Yes/No, plain-number and
        /// URL handling in GenerateProperties.
        /// </summary>
        private readonly IParamDefManager _paramDefManager;
        /// <summary>
        /// Keyed by data type and never cleared, so each data type's precision is read from _units
        /// only once per instance.
        /// </summary>
        private Dictionary<ForgeTypeId, int> _precisionCache;
        private Units _units;

        /// <summary>
        /// Fixed-point custom format whose '#' digits drop trailing zeros, so an accuracy of 0.01
        /// prints as "0.01", which GetPrecision turns into precision 2.
        /// </summary>
        private static string ACCURACY_STRING_FORMAT_TEMPLATE = "0." + new string('#', 339);

        /// <summary>
        /// Mapping builtin parameter ids to external service ids
        /// </summary>
        private static Dictionary<long, ExternalServiceId> PARAMETER_ID_TO_EXTERNAL_SERVICE_ID_MAP =
            new Dictionary<long, ExternalServiceId>
            {
                { (long)BuiltInParameter.DUCT_FITTING_AND_ACCESSORY_PRESSURE_DROP, ExternalServices.BuiltInExternalServices.DuctFittingAndAccessoryPressureDropService},
                { (long)BuiltInParameter.PIPE_FITTING_AND_ACCESSORY_PRESSURE_DROP, ExternalServices.BuiltInExternalServices.PipeFittingAndAccessoryPressureDropService}
            };

        /// <summary>
        /// Ids read on every call in addition to the caller's ids; those the caller's result lacks
        /// are fetched in a second pass and marked hidden.
        /// </summary>
        private static List<ElementId> FORCED_PARAMETER_IDS = new List<ElementId>
        {
            new ElementId(BuiltInParameter.ALL_MODEL_TYPE_MARK),
            new ElementId(BuiltInParameter.ALL_MODEL_TYPE_DESCRIPTION)
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyProvider"/> class.
        /// </summary>
        /// <param name="paramDefManager">The parameter definition manager.</param>
        public PropertyProvider(IParamDefManager paramDefManager,  Units units)
        {
            _paramDefManager = paramDefManager;
            _precisionCache = new Dictionary<ForgeTypeId, int>();
            // Format options from these units are what GetPrecision reads; cached results do not
            // follow later changes to the units.
            _units = units;
        }


        /// <summary>
        /// Returns null when the element is null or Revit returns no value map; otherwise returns
        /// one property per parameter id that produced a definition.
        /// </summary>
        public List<PropertyBase> GetProperties(Element element, IEnumerable<ElementId> paramIds)
        {
            if (element == null)
            {
                return null;
            }

            var parameterValuesMap = element.GetAllParameterValues(paramIds);

            if (parameterValuesMap == null)
            {
                return null;
            }

            // Keyed by parameter id; every later lookup indexes into this map, and ToDictionary
            // throws if two parameters share an id.
            var parametersMap = element.Parameters
                .Cast<Parameter>()
                .ToDictionary(param => param.Id);

            // Copied so that the Remove calls in GenerateProperties never change the shared static
            // list.
            var extraParamIds = new List<ElementId>(FORCED_PARAMETER_IDS);

            // GenerateProperties removes each forced id that already produced a definition, so
            // only the still-missing forced ids remain afterwards.
            var properties = GenerateProperties(element, parameterValuesMap, parametersMap, ref extraParamIds);

            if (extraParamIds.Any())
            {
                parameterValuesMap = element.GetAllParameterValues(extraParamIds);
                if (parameterValuesMap.Any())
                {
                    // Null tells GenerateProperties to skip its removal step on this second pass.
                    extraParamIds = null;
                    foreach (var pair in GenerateProperties(element, parameterValuesMap, parametersMap, ref extraParamIds))
                    {
                        // Forced values never overwrite a property built from the caller's ids;
                        // only added entries get the hidden flag.
                        if (!properties.ContainsKey(pair.Key))
                        {
                            var prop = pair.Value;
                            prop.Definition.Flags |= afHidden;
                            properties[pair.Key] = prop;
                        }
                    }

                }
            }

            // Raw integers and placeholders are re-read as Revit's formatted strings, which
            // replace them whenever the string is non-empty.
            var nullAndIntPropertyParamIds = properties
                .Where(entry => entry.Value == InvalidProperty.Property || entry.Value is IntegerProperty)
                .Select(entry => entry.Key)
                .ToList();

            var stringsMap = element.GetAllParameterValueStrings(nullAndIntPropertyParamIds);

            if (stringsMap != null)
            {
                foreach (var entry in stringsMap)
                {
                    if (!string.IsNullOrEmpty(entry.Value))
                    {
                        var propDef = GetPropertyDefinition(parametersMap, entry.Key);
                        if (propDef != null)
                        {
                            if (properties.ContainsKey(entry.Key))
                            {
                                // GetPropertyDefinition gives a fresh definition, so the earlier
                                // flags, including afHidden from the forced pass, are copied
                                // across.
                                propDef.Flags = properties[entry.Key].Definition.Flags;
                            }

                            properties[entry.Key] = new StringProperty(propDef, entry.Value);
                        }
                    }
                }
            }

            // After the string pass only placeholders are left to collect; these had no non-empty
            // display string.
            nullAndIntPropertyParamIds = properties
                .Where(entry => entry.Value == InvalidProperty.Property)
                .Select(entry => entry.Key)
                .ToList();

            foreach (var paramElementId in nullAndIntPropertyParamIds)
            {
                var propDef = GetPropertyDefinition(parametersMap, paramElementId);
                properties[paramElementId] = new StringProperty(propDef, string.Empty);
            }

            // Revit's "<None>" text is stored as an empty value so that it matches other
            // parameters that have no value.
            foreach (var prop in properties.Values.Where(val => (val as StringProperty)?.Value == "<None>").Cast<StringProperty>())
            {
                prop.Value = string.Empty;
            }

            return properties.Values.ToList();
        }

        /// <summary>
        /// Builds one entry per value, choosing the property class from the runtime type of the
        /// value Revit returned.
        /// </summary>
        private Dictionary<ElementId, PropertyBase> GenerateProperties(Element element, IReadOnlyDictionary<ElementId, object> parameterValuesMap, Dictionary<ElementId, Parameter> parametersMap, ref List<ElementId> extraParamIds)
        {
            var properties = new Dictionary<ElementId, PropertyBase>();

            foreach (var kvp in parameterValuesMap)
            {
                var propDef = GetPropertyDefinitionAccordingToStorageType(parametersMap, kvp.Key);

                // Only a null definition skips an entry; ElementId and None storage types get
                // PropertyDefinition.Invalid and still reach the switch.
                if (propDef == null)
                {
                    continue;
                }
                if (extraParamIds != null)
                {
                    // Removing the id records that this forced parameter is already covered by the
                    // current result.
                    extraParamIds.Remove(kvp.Key);
                }

                var param = parametersMap[kvp.Key];
                var paramDef = _paramDefManager.GetParamDef(param);

                switch (kvp.Value)
                {
                    case int value:
                        // Yes/No integers become booleans, any nonzero value meaning true: 1 gives
                        // true and 0 gives false.
                        if (paramDef.GetDataType() == SpecTypeId.Boolean.YesNo)
                        {
                            properties[kvp.Key] = new BooleanProperty(propDef, value != 0);
                        }
                        else
                        {
                            properties[kvp.Key] = new IntegerProperty(propDef, value);
                        }
                        break;

                    case double value:
                        string unit = string.Empty;
                        var precision = 0;


                        // Plain numbers keep their internal value with an empty unit and precision
                        // 0; every other data type is converted from internal units using the
                        // parameter's unit type id.
                        if (paramDef.GetDataType() != SpecTypeId.Number)
                        {
                            ForgeTypeId accuracyKey = param.GetUnitTypeId();
                            unit = accuracyKey.TypeId.ToString();
                            precision = GetPrecision(paramDef.GetDataType());
                            value = UnitUtils.ConvertFromInternalUnits(value, accuracyKey);
                        }
                        
                        
                        // A unit type id whose text is "undef" is treated as having no unit.
                        if (unit.Equals("undef", StringComparison.InvariantCultureIgnoreCase))
                        {
                            unit = string.Empty;
                        }

                        properties[kvp.Key] = new DoubleProperty(propDef, unit, precision, value);
                        break;

                    case string value:
                        // For the two pressure-drop parameters the string is parsed as a GUID
                        // identifying a server of the mapped external service, and the server's
                        // name replaces it when one is found.
                        if (PARAMETER_ID_TO_EXTERNAL_SERVICE_ID_MAP.ContainsKey(kvp.Key.Value()))
                        {
                            ExternalServiceId servId = PARAMETER_ID_TO_EXTERNAL_SERVICE_ID_MAP[kvp.Key.Value()];
                            var server = ExternalServiceRegistry.GetService(servId).GetServer(Guid.Parse(value));
                            if (server != null)
                            {
                                value = server.GetName();
                            }
                        }

                        var propData = new StringProperty(propDef, value);
                        // Only the URL data type marks the string as a hyperlink.
                        propData.IsHyperLink = paramDef.GetDataType() == SpecTypeId.String.Url;
                        properties[kvp.Key] = propData;
                        break;

                    case ElementId value:
                        // For the element-type parameter, an extra string property keyed by the
                        // type element's family-name parameter id is added, holding the name of
                        // the element referenced by the value.
                        if (kvp.Key.Value() == (long) BuiltInParameter.ELEM_TYPE_PARAM)
                        {
                            Element type = element.Document.GetElement(value);
                            if (type != null)
                            {
                                string txt = type.Name;
                                ElementId typeId = element.GetTypeId();
                                Element typeElement = element.Document.GetElement(typeId);
                                if (typeElement != null)
                                {
                                    Parameter familyParamater =
                                        typeElement.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
                                    if (familyParamater != null)
                                    {
                                        var famParamId = familyParamater.Id;
                                        var famParametersMap = new Dictionary<ElementId, Parameter>();
                                        // A single-entry map is built because
                                        // GetPropertyDefinition looks the parameter up in the map
                                        // it is given.
                                        famParametersMap[famParamId] =
                                            familyParamater; //adding param of type family into map as this is the only type parameters passed
                                        var famPropDef = GetPropertyDefinition(famParametersMap, famParamId);
                                        properties[famParamId] = new StringProperty(famPropDef, txt);
                                    }
                                }
                            }
                        }

                        // The ElementId entry itself stays a placeholder, to be filled later from
                        // Revit's display string in GetProperties or emptied there.
                        properties[kvp.Key] = InvalidProperty.Property;
                        break;

                    case null:
                    default:
                        properties[kvp.Key] = InvalidProperty.Property;
                        break;
                };
            }

            return properties;
        }

        /// <summary>
        /// Derives precision from the number of fraction digits in the accuracy; for example 0.001
        /// formats as "0.001", dotPos is 1 and the length is 5, which gives 3.
        /// </summary>
        private int GetPrecision(ForgeTypeId accuracyKey)
        {
            if (!_precisionCache.ContainsKey(accuracyKey))
            {
                // Default used when there are no format options or no dot; an accuracy of 1 prints
                // as "1" and keeps precision 1.
                var precision = 1;
                var formatOptions = _units.GetFormatOptions(accuracyKey);

                if (formatOptions != null)
                {
                    var accuracy = formatOptions.Accuracy.ToString(ACCURACY_STRING_FORMAT_TEMPLATE);
                    var dotPos = accuracy.IndexOf('.');
                    // If string format does not contain dot we will use default 1 as precision
                    if (dotPos != -1)
                    {
                        precision = accuracy.Length - dotPos - 1;
                    }
                }

                // a negative precision falls back to the default value 1
                if (precision < 0)
                {
                    precision = 1;
                }

                _precisionCache[accuracyKey] = precision;
            }

            return _precisionCache[accuracyKey];
        }

        private PropertyDefinition GetPropertyDefinitionAccordingToStorageType(IDictionary<ElementId, Parameter> parametersMap, ElementId parameterId)
        {
            // Only integer, double and string storage get a real definition; ElementId, None and
            // unknown storage types fall through to PropertyDefinition.Invalid.
            switch (parametersMap[parameterId].StorageType)
            {
                case StorageType.Integer:
                case StorageType.Double:
                case StorageType.String:
                    return GetPropertyDefinition(parametersMap, parameterId);
                case StorageType.ElementId:
                case StorageType.None:
                default:
                    break;
            }

            return PropertyDefinition.Invalid;
        }
    }
}
