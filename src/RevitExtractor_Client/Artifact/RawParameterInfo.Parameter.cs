/*
 * Builds a RawParameterInfo snapshot from a Revit parameter and the element that owns it, keeping
 * both objects alongside the copied name, id, definition group, data type, storage type, unit
 * string and the shared and read-only flags.
 */
using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor.Artifact
{
    public partial class RawParameterInfo<T> where T : Element
    {
        public static RawParameterInfo<T> Get(Parameter p, T e)
        {
            // String parameters keep their raw AsString text; every other storage type takes
            // AsValueString, the display string Revit formats, so numbers arrive as formatted text
            // rather than raw values.
            return new RawParameterInfo<T>
            {
                Name = p.Definition.Name,
                ID = p.Id.Value().ToString(),
                Value = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString(),
                GroupTypeId = p.Definition.GetGroupTypeId(),
                Type = p.Definition.GetDataType(),
                Storage = p.StorageType,
                Unit = RawGetDUTString(p),
                Shared = p.IsShared,
                ReadOnly = p.IsReadOnly,
                Parameter = p,
                Element = e
            };
        }
    }
}
