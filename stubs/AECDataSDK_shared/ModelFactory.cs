// Stand-in for the AECDM shared component SDK (AECDataSDK_shared): ModelFactory and the model it opens. No network: Write
// gathers from the Revit document what the cloud service would receive, reports it and can dump it as JSON.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AECDMSharedComponent.UtilityData;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.AECDMSharedComponentFactory
{
    public static class ModelFactory
    {
        public static AECDMModel GetOrCreate(SharedComponentLogger logger, ForgeOAuth2TokenProvider tokenProvider, Document document, AECDMExportingConfigs configs, out Error error)
        {
            var missing = new List<string>();
            if (tokenProvider == null)
            {
                missing.Add("token provider");
            }
            if (configs == null)
            {
                missing.Add("configs");
            }
            else
            {
                if (string.IsNullOrEmpty(configs.HubId))
                {
                    missing.Add("HubId");
                }
                if (string.IsNullOrEmpty(configs.ProjectId))
                {
                    missing.Add("ProjectId");
                }
                if (string.IsNullOrEmpty(configs.ModelId))
                {
                    missing.Add("ModelId");
                }
            }
            if (missing.Count > 0)
            {
                error = new Error(ErrorCode.MissingConfiguration, "missing " + string.Join(", ", missing));
            }
            else if (!tokenProvider.HasCredentials)
            {
                error = new Error(ErrorCode.AuthenticationFailed, "sign-in failed: no client id or secret");
            }
            else if (document == null)
            {
                error = new Error(ErrorCode.InvalidDocument, "no Revit document");
            }
            else
            {
                error = null;
            }
            if (error != null)
            {
                logger?.Log($"Cannot open the AECDM model: {error.ErrorContext}", LogLevel.Error);
                return null;
            }
            logger?.Log($"AECDM model {configs.ModelId} created in project {configs.ProjectId}, hub {configs.HubId}, region {configs.Region}.", LogLevel.Info);
            return new AECDMModel(logger, document, configs);
        }
    }

    public class AECDMModel
    {
        private const string DumpFileName = "AECDMExportingData.json";
        private readonly SharedComponentLogger logger;
        private readonly Document document;
        private readonly AECDMExportingConfigs configs;

        internal AECDMModel(SharedComponentLogger logger, Document document, AECDMExportingConfigs configs)
        {
            this.logger = logger;
            this.document = document;
            this.configs = configs;
        }

        public AECDMExportReport Write(string versionUrn, string description)
        {
            var report = new AECDMExportReport
            {
                ModelId = configs.ModelId,
                ProjectId = configs.ProjectId,
                SnapshotId = IdFrom("snapshot", versionUrn),
                CollectionId = IdFrom("collection", versionUrn),
                IsUpdateJob = false
            };
            var durations = report.AECDMPerformanceMetrics.TotalDurationForTask;
            var total = Stopwatch.StartNew();
            try
            {
                var watch = Stopwatch.StartNew();
                List<Element> elements;
                using (var collector = new FilteredElementCollector(document).WhereElementIsNotElementType())
                {
                    elements = collector.Where(e => e.Category != null).ToList();
                }
                durations["CollectElements"] = watch.Elapsed;

                watch.Restart();
                var model = report.AECDMModelMetrics;
                var parameters = new Dictionary<long, Parameter>();
                var exported = new JArray();
                foreach (var element in elements)
                {
                    var categoryName = element.Category.Name ?? string.Empty;
                    model.ComponentStatistics[categoryName] = model.ComponentStatistics.TryGetValue(categoryName, out var n) ? n + 1 : 1;
                    model.ExportedReferenceCount += (IsValid(element.GetTypeId()) ? 1 : 0) + (IsValid(element.LevelId) ? 1 : 0)
                        + ((element as FamilyInstance)?.Host != null ? 1 : 0);
                    var values = new JObject();
                    foreach (var parameter in element.Parameters.Cast<Parameter>())
                    {
                        model.ExportedParamCount++;
                        if (parameter.Id != null && !parameters.ContainsKey(parameter.Id.Value))
                        {
                            parameters[parameter.Id.Value] = parameter;
                        }
                        var name = parameter.Definition?.Name ?? parameter.Id?.ToString() ?? string.Empty;
                        values[name] = ValueString(parameter);
                    }
                    exported.Add(new JObject
                    {
                        ["id"] = element.Id.Value,
                        ["uniqueId"] = element.UniqueId,
                        ["category"] = categoryName,
                        ["name"] = element.Name,
                        ["parameters"] = values
                    });
                }
                model.ExportedElemCount = elements.Count;
                model.CreatedElemCount = elements.Count;
                durations["ExtractElementsAndParameters"] = watch.Elapsed;

                watch.Restart();
                RegisterParameters(parameters.Values, report.AECDMParameterMetrics);
                durations["RegisterParameters"] = report.AECDMParameterMetrics.RegisterParamTime = watch.Elapsed;

                if (configs.DumpExportingDataToLocalJson)
                {
                    watch.Restart();
                    Dump(versionUrn, description, exported);
                    durations["DumpExportingDataToLocalJson"] = watch.Elapsed;
                }
                report.Success = true;
                report.Error = new Error(ErrorCode.Success, string.Empty);
                logger?.Log($"AECDM model {configs.ModelId}: {model.ExportedElemCount} elements, {model.ExportedParamCount} parameters written in snapshot {report.SnapshotId}.", LogLevel.Info);
            }
            catch (Exception ex)
            {
                report.Success = false;
                report.Error = new Error(ErrorCode.WriteFailed, ex.Message);
                logger?.Log($"Writing AECDM model {configs.ModelId} failed: {ex}", LogLevel.Error);
            }
            durations["Total"] = total.Elapsed;
            return report;
        }

        // Built-in parameters have negative ids; every custom one is a project parameter of this model, registered by name once.
        private static void RegisterParameters(IEnumerable<Parameter> parameters, AECDMParameterMetrics metrics)
        {
            var registered = new HashSet<string>();
            foreach (var parameter in parameters)
            {
                if (parameter.Id.Value < 0)
                {
                    metrics.UniqueBuiltinParamsCount++;
                    continue;
                }
                metrics.CustomLocalParamsCount++;
                var name = parameter.Definition?.Name;
                if (string.IsNullOrEmpty(name))
                {
                    metrics.ErrorRegisteredParamsCount++;
                }
                else if (registered.Add(name))
                {
                    metrics.NewlyRegisteredParamsCount++;
                }
                else
                {
                    metrics.DuplicatedParamsCount++;
                }
            }
        }

        private void Dump(string versionUrn, string description, JArray elements)
        {
            var path = configs.DumpPath;
            if (string.IsNullOrEmpty(path))
            {
                path = DumpFileName;
            }
            else if (Directory.Exists(path) || string.IsNullOrEmpty(Path.GetExtension(path)))
            {
                path = Path.Combine(path, DumpFileName);
            }
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            var data = new JObject
            {
                ["hubId"] = configs.HubId,
                ["projectId"] = configs.ProjectId,
                ["modelId"] = configs.ModelId,
                ["region"] = configs.Region,
                ["environment"] = configs.Environment.ToString(),
                ["userId"] = configs.UserId,
                ["serviceId"] = configs.ServiceId,
                ["workflowName"] = configs.WorkflowName,
                ["permissionContext"] = configs.PermissionContext,
                ["extractGeometry"] = configs.ExtractGeometry,
                ["extractGeometryIfc"] = configs.ExtractGeometryIfc,
                ["versionUrn"] = versionUrn,
                ["description"] = description,
                ["elements"] = elements
            };
            File.WriteAllText(path, data.ToString(Formatting.Indented));
            logger?.Log($"AECDM exporting data written to {Path.GetFullPath(path)}.", LogLevel.Debug);
        }

        private static bool IsValid(ElementId id)
        {
            return id != null && id != ElementId.InvalidElementId;
        }

        private static string ValueString(Parameter parameter)
        {
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return parameter.AsString();
                case StorageType.Integer:
                    return parameter.AsValueString() ?? parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    return parameter.AsValueString() ?? parameter.AsDouble().ToString("R", CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    return parameter.AsValueString() ?? parameter.AsElementId()?.Value.ToString(CultureInfo.InvariantCulture);
                default:
                    return parameter.AsValueString();
            }
        }

        private static string IdFrom(string kind, string versionUrn)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(kind + ":" + (versionUrn ?? string.Empty)))).ToString();
            }
        }
    }
}
