// Replaces the maker's library ExtractorUtility (Autodesk.ExtractorUtility): IndexJson, the job description index.json.
// JSON property names are the C# property names; every property is optional. Example:
//   {
//     "F2D": true, "GeneratePropertyDB": true, "GenerateExtendedPropertyDB": false,
//     "Has3DViewing": true, "GenerateMaster3DViews": false, "PropertyDbStorageType": "AddOutput",
//     "GenerateXref": false, "DefinedXref": false, "SuppressedXref": false,
//     "Selected2DViewIdsToExport": [312, "a1b2c3d4-...-0004e2f1"],      (numbers = element ids, strings = unique ids)
//     "Selected3DViewIdsToExport": ["..."],
//     "ExportFormats": { "dwg": true, "ifc": false },                 (IsExportFormatEnabled(format), names case-insensitive)
//     "ExportOptions": { "DWGExportOption": "Setting 1" },           (ExportOption(name), names case-insensitive)
//     "ModelIds": { "Production": "...", "Staging": "..." },        (GetModelId(EnvironmentCode), by environment name)
//     "HubId": "...", "ProjectId": "...", "UserId": "...", "ServiceId": "...", "Region": "US",
//     "LineageUrn": "...", "VersionUrn": "...", "ExtractAECDMGeometry": false, "ExtractAECDMGeometryIfc": false
//   }
// A null path or a missing file gives the defaults written beside each property.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.ExtractorUtility
{
    public enum PropertyDbStorageType
    {
        AddOutput,      // model.sdb written beside the other outputs
        Core1104,       // in-memory database, no file path
        SQLite_SVF2,    // properties go to the AEC data model (AimTask) instead
    }

    public class IndexJson
    {
        public bool F2D { get; set; } = true;                                   // 2D views as DWFx (else PDF)
        public bool GeneratePropertyDB { get; set; } = true;
        public bool GenerateExtendedPropertyDB { get; set; }                    // false
        public bool Has3DViewing { get; set; } = true;
        public bool GenerateMaster3DViews { get; set; }                         // false
        public PropertyDbStorageType PropertyDbStorageType { get; set; } = PropertyDbStorageType.AddOutput;
        public bool GenerateXref { get; set; }                                  // false
        public bool DefinedXref { get; set; }                                   // false
        public bool SuppressedXref { get; set; }                                // false
        public IEnumerable<ElementIdOrUniqueId> Selected2DViewIdsToExport { get; set; }   // null = no selection requested
        public IEnumerable<ElementIdOrUniqueId> Selected3DViewIdsToExport { get; set; }   // null = no selection requested
        public Dictionary<string, bool> ExportFormats { get; set; } = NewMap<bool>();     // empty: no extra format
        public Dictionary<string, string> ExportOptions { get; set; } = NewMap<string>(); // empty: no option
        public Dictionary<string, string> ModelIds { get; set; } = NewMap<string>();      // empty: no model id
        public string HubId { get; set; }                                       // null
        public string ProjectId { get; set; }                                   // null
        public string UserId { get; set; }                                      // null
        public string ServiceId { get; set; }                                   // null
        public string Region { get; set; }                                      // null
        public string LineageUrn { get; set; }                                  // null
        public string VersionUrn { get; set; }                                  // null
        public bool ExtractAECDMGeometry { get; set; }                          // false
        public bool ExtractAECDMGeometryIfc { get; set; }                       // false

        public static IndexJson LoadFrom(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new IndexJson();
            }
            return JsonConvert.DeserializeObject<IndexJson>(File.ReadAllText(path)) ?? new IndexJson();
        }

        public bool IsExportFormatEnabled(string format)
        {
            return format != null && ExportFormats != null && ExportFormats.TryGetValue(format, out var enabled) && enabled;
        }

        // Value of an export option, null when not given.
        public string ExportOption(string name)
        {
            return name != null && ExportOptions != null && ExportOptions.TryGetValue(name, out var value) ? value : null;
        }

        // Model id for the environment, null when not given.
        public string GetModelId(EnvironmentCode env)
        {
            return ModelIds != null && ModelIds.TryGetValue(env.ToString(), out var id) ? id : null;
        }

        // Deserialization fills these existing case-insensitive dictionaries.
        private static Dictionary<string, T> NewMap<T>()
        {
            return new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        }
    }

    // A view given either by element id (Id is a boxed long) or by unique id (Id is a string); in JSON a number or a string.
    [JsonConverter(typeof(ElementIdOrUniqueIdConverter))]
    public class ElementIdOrUniqueId
    {
        public ElementIdOrUniqueId(long elementId)
        {
            Id = elementId;
        }

        public ElementIdOrUniqueId(string uniqueId)
        {
            Id = uniqueId ?? throw new ArgumentNullException(nameof(uniqueId));
        }

        public object Id { get; }

        public override string ToString()
        {
            return Id.ToString();
        }
    }

    internal class ElementIdOrUniqueIdConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ElementIdOrUniqueId);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            switch (token.Type)
            {
                case JTokenType.Null:
                    return null;
                case JTokenType.Integer:
                    return new ElementIdOrUniqueId(token.Value<long>());
                case JTokenType.String:
                    return new ElementIdOrUniqueId(token.Value<string>());
                default:
                    throw new JsonSerializationException($"A view id must be a number or a string, not {token}");
            }
        }

        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            writer.WriteValue(((ElementIdOrUniqueId)value).Id);
        }
    }
}
