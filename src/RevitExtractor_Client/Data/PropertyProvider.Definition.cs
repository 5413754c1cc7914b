using System.Collections.Generic;
using Autodesk.Revit.DB;
using RVT2LMV;

namespace Autodesk.RevitExtractor.Data
{
    public partial class PropertyProvider
    {
        /// <summary>
        /// The property definition of a parameter of the map: its name, group label as category, data type, unit
        /// and the read-only flag; null when the map does not hold the parameter or it has no definition.
        /// </summary>
        private PropertyDefinition GetPropertyDefinition(IDictionary<ElementId, Parameter> parametersMap, ElementId parameterId)
        {
            if (!parametersMap.TryGetValue(parameterId, out var parameter))
            {
                return null;
            }
            var definition = _paramDefManager.GetParamDef(parameter);
            // A parameter the definition manager cannot resolve yields null, so callers must
            // handle null.
            if (definition == null)
            {
                return null;
            }
            // Only Double storage carries a unit; integer, string and other parameters get an
            // empty unit.
            var unit = parameter.StorageType == StorageType.Double ? parameter.GetUnitTypeId().TypeId : string.Empty;
            return new PropertyDefinition(
                definition.Name,
                LabelUtils.GetLabelForGroup(definition.GetGroupTypeId()),
                definition.GetDataType().TypeId,
                unit,
                parameter.IsReadOnly ? afReadOnly : 0);
        }
    }
}
