// Replaces RevitExportUtils of the maker's RVT2LMV library (the SVF writer). Writing SVF geometry is a renderer's business;
// this stand-in writes the .svf as a small JSON file: the view, the export settings, every element the view shows (with
// the elements of shown link instances, keyed "<link UniqueId>/<UniqueId>") with its property database id
// (IDbManager.FindEntityId, 0 when unknown or without database), and those db ids grouped in geometry packs of packSize.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using ExtractorToolkitInterop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RVT2LMV
{
    public static class RevitExportUtils
    {
        // folder: base folder a relative fileName is resolved against (the caller passes the model folder and a full path);
        // skipAppearanceMaterials: true when the view's display style does not show appearance materials.
        public static void Export(Document doc, IDbManager dbManager, ElementId viewId, string folder, string fileName,
            View3DInformation viewInfo, int packSize, bool skipAppearanceMaterials)
        {
            if (doc == null)
            {
                throw new ArgumentNullException(nameof(doc));
            }
            if (!(doc.GetElement(viewId) is View view))
            {
                throw new ArgumentException($"View {viewId?.Value} not found in the document.", nameof(viewId));
            }
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("No svf file name.", nameof(fileName));
            }
            var path = Path.Combine(folder ?? string.Empty, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));

            var keys = new List<string>();
            foreach (var element in new FilteredElementCollector(doc, viewId).ToList())
            {
                keys.Add(RevitIdUtils.GenerateGlobalUniqueId(null, element));
                if (element is RevitLinkInstance link && link.GetLinkDocument() != null)
                {
                    keys.AddRange(new FilteredElementCollector(link.GetLinkDocument()).WhereElementIsNotElementType().ToList()
                        .Select(linked => RevitIdUtils.GenerateGlobalUniqueId(link, linked)));
                }
            }
            var objects = keys.Distinct().Select(key => new { key, dbId = dbManager?.FindEntityId(key) ?? IDbManagerBase.InvalidEntityId }).ToList();
            var dbIds = objects.Where(o => o.dbId != IDbManagerBase.InvalidEntityId).Select(o => o.dbId).ToList();
            var size = packSize > 0 ? packSize : Math.Max(1, dbIds.Count);
            var packs = new JArray();
            for (var start = 0; start < dbIds.Count; start += size)
            {
                packs.Add(new JArray(dbIds.Skip(start).Take(size)));
            }

            var svf = new JObject
            {
                ["view"] = new JObject
                {
                    ["id"] = view.Id.Value,
                    ["uniqueId"] = view.UniqueId,
                    ["name"] = viewInfo?.ViewName ?? view.Name,
                    ["guid"] = viewInfo?.UniqueId
                },
                ["appearanceMaterials"] = !skipAppearanceMaterials,
                ["geometryPackSize"] = packSize,
                ["objects"] = new JArray(objects.Select(o => new JObject { ["externalId"] = o.key, ["dbId"] = o.dbId })),
                ["packs"] = packs
            };
            File.WriteAllText(path, svf.ToString(Formatting.Indented));
        }
    }
}
