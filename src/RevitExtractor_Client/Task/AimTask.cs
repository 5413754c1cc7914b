/*
 * Publishes the properties of the open Revit document to an AECDM model through the shared SDK,
 * and then records the outcome as a JSON report and a metrics status message. Run reads the target
 * hub, project, model, region and lineage from IndexJSON and builds the export configuration. It
 * gets a model from ModelFactory, writes it, and maps the SDK report into Data.AimReport through
 * ConvertAimReport. A watchdog time bomb covers the whole export. The finally block always stops
 * that bomb, writes the report file together with its resource node, and sends the metrics,
 * whether the export succeeded, failed or threw.
 */
using Autodesk.AECDMSharedComponent.UtilityData;
using Autodesk.AECDMSharedComponentFactory;
using Autodesk.ExtractorUtility;
using Autodesk.Revit.DB;
using ExtractorToolkitInterop;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using AecdmErrorCode = Autodesk.AECDMSharedComponent.UtilityData.Error;


namespace Autodesk.RevitExtractor.Task
{
    /// <summary>
    /// This task exports the model's properties to an AIM model and writes a report about the export
    /// </summary>
    class AimTask : AbstractTask
    {
        /// <summary>
        /// Passed to the SDK as the workflow name in every export configuration built by Run.
        /// </summary>
        private const string WORKFLOW_NAME = "revit-aecdmextractor-publish";
        /// <summary>
        /// The SDK assembly is looked up in the directory of the entry assembly, and only its file
        /// version is read for the agent string.
        /// </summary>
        private static readonly string AECDMSDKAssemblyName = "AECDataSDK_shared.dll";

        /// <summary>
        /// Task constructor
        /// </summary>
        /// <param name="context">holds the documentPath to the main document</param>
        public AimTask(TaskContext context) : base(context, "Export properties to AIM.")
        { }

        /// <summary>
        /// Every read recombines the resource folder with a fixed file name. ReportAimCreation and
        /// ReportPartComplete therefore always refer to the same file.
        /// </summary>
        public string AimReportPath
        {
            get
            {
                return Path.Combine(Folders.ResourceFolder, "aimReport.json");
            }
        }

        /// <summary>
        /// Task is enabled when AIM publishing is necessary
        /// </summary>
        /// <returns>flag showing if the AIM is to be exported</returns>
        public override bool IsEnabled()
        {
            // Enabled unconditionally; no option or index value is checked.
            return true;
        }

        /// <summary>
        /// This method executes the task. It exports the model's properties to the AIM model,
        /// writes the export report and reports the export metrics
        /// </summary>
        public override void Run()
        {
            // SDK calls and success messages go through this shared logger, while failures go
            // through the task's own Log.
            var sharedLogger = new SharedComponentLogger();
            var aecdmEnvCode = Options.CurrentEnv;
            var hubId = IndexJSON.HubId;
            var projectId = IndexJSON.ProjectId;
            // The model id depends on the current environment code, so the same index can target
            // different models per environment.
            var modelId = IndexJSON.GetModelId(aecdmEnvCode);
            var aecdmLineageUrn = IndexJSON.LineageUrn;
            // Stays empty if Run throws before the region is mapped; the metrics in the finally
            // block then report an empty region.
            var aecdmRegion = string.Empty;

            // Starts as a failure. If no model can be created, this object, with only project and
            // model ids, is the one written and reported.
            var aimReport = new Data.AimReport
            {
                Success = false,
                ProjectId = projectId,
                ModelId = modelId
            };
            // Called before the try block, so if reading the SDK file version throws, Run exits
            // before any bomb, report file or metrics exist.
            var exportingAgentInfo = GetPublishAgentInfo();
            var timeLimit = Config.ExportToAimTimeout;
            // The bomb covers everything up to the finally block, which stops it on every path
            // through the try.
            var publishTimeBomb = AppWatcher.GetInstance().NewBomb(
                "PropertyDb_To_Urn_Export_Timeout",
                timeLimit,
                $"Exporting properties to AIM model {modelId} in project {projectId} and hub {hubId} with time limit in {timeLimit} seconds.");

            sharedLogger.Log($"Start AECDM Exporting with {exportingAgentInfo}", LogLevel.Info);

            // Declared outside the try so that both the failure branch and the catch block can
            // print its code and context.
            AecdmErrorCode shardSdkReportError = null;

            try
            {
                var rvtFileName = Path.GetFileName(Context.Options.RvtPath);
                // Builds an OAuth2 token provider from the worker's credentials and a fallback
                // secret, using the base URL for the current environment and the AIM token scope.
                var sharedSdkTokenProvider = new ForgeOAuth2TokenProvider(new ForgeOAuth2TokenProviderOptions(Config.ForgeOAuthBaseUrl(WorkerEnvironment.CurrentEnvironmentCode), WorkerEnvironment.CredentialKey, WorkerEnvironment.CredentialSecret, WorkerEnvironment.CredentialSecretFallback, ExtractorConstants.AimTokenScope, sharedLogger));

                // Maps the index region to the SDK's region value. That value goes into the
                // configuration and into the metrics.
                aecdmRegion = AECDMRegion.ToAECDMRegion(IndexJSON.Region);
                Log.Info($"Exporting properties from region \"{IndexJSON.Region}\" with serviceId:{IndexJSON.ServiceId} to AIM model in region \"{aecdmRegion}\".");

                // When DumpExportingDataToLocalJson is set, the SDK also dumps the exported data
                // under the default log path.
                var aecdmConfigs = new AECDMExportingConfigs
                {
                    Environment = Options.CurrentEnv,
                    HubId = hubId,
                    ProjectId = projectId,
                    ModelId = modelId,
                    UserId = IndexJSON.UserId,
                    ServiceId = IndexJSON.ServiceId,
                    WorkflowName = WORKFLOW_NAME,
                    PermissionContext = aecdmLineageUrn,
                    DumpExportingDataToLocalJson = Config.AimDataToLocalJson,
                    DumpPath = ConvertionOptions.DEFAULT_LOG_PATH,
                    Region = aecdmRegion,
                    ExtractGeometry = IndexJSON.ExtractAECDMGeometry,
                    ExtractGeometryIfc = IndexJSON.ExtractAECDMGeometryIfc
                };

                // Times only model creation and write. The inner finally stops it even when they
                // throw, although the catch message does not print the elapsed time.
                var stopWatch = Stopwatch.StartNew();
                try
                {
                    // Descriptive text stored with the written version. It combines the document
                    // version with the agent string from GetPublishAgentInfo.
                    var rvtDocumentVersion = $"Revit model document version {Document.GetDocumentVersion(Document)} exported by {exportingAgentInfo}";
                    // A null model means creation failed. The SDK then reports why through the out
                    // parameter.
                    var exportingModel = ModelFactory.GetOrCreate(sharedLogger, sharedSdkTokenProvider, Document, aecdmConfigs, out  shardSdkReportError);

                    if (exportingModel == null)
                    {
                        // Only the error code is copied, so Success stays false from the initial
                        // report.
                        aimReport.ErrorCode = (int)shardSdkReportError.ErrorCode;
                    }
                    else
                    {
                        // Writes the properties against the index's version URN.
                        var sdkExporingReport = exportingModel.Write(IndexJSON.VersionUrn, rvtDocumentVersion);
                        // Replaces the initial report completely, so ProjectId and ModelId now
                        // come from the SDK report.
                        aimReport = ConvertAimReport(sdkExporingReport);
                        // The write's error replaces any error from creation, so messages below
                        // use the latest SDK error.
                        shardSdkReportError = sdkExporingReport.Error;
                    }
                }
                finally
                {
                    stopWatch.Stop();
                }

                // Success comes from the SDK report, or stays false from initialization when no
                // model was returned.
                if (!aimReport.Success)
                {
                    // report error
                    var errMsg = $"Error exporting properties to AIM model {modelId} in project {projectId} and hub {hubId}, AecdmErrorCode: {(long)((int?)shardSdkReportError?.ErrorCode ?? -1)}, context:{shardSdkReportError?.ErrorContext} in {stopWatch.Elapsed}.";
                    Log.Error($"{errMsg}");

                    // A failed export is reported as a part error but does not throw, so Run
                    // returns normally after the finally block.
                    ReportPartError($"{errMsg}", ErrorCodes.InvalidResult);
                }
                else
                {
                    sharedLogger.Log($"AIM model {modelId} in project {projectId} and hub {hubId} has successfully been exported in snapshot {aimReport.SnapshotId} in {stopWatch.Elapsed}", LogLevel.Info);
                    // Reports the report path as the completed part. The file itself is written
                    // afterwards, by ReportAimCreation in the finally block.
                    ReportPartComplete(AimReportPath); // mark this task complete
                }
            }
            catch (Exception ex)
            {
                // Built from whatever error the SDK had set before the exception, or -1 if none
                // was set.
                var errMsg = $"Error exporting properties to AIM model {modelId} in project {projectId} and hub {hubId}, AecdmErrorCode:{(long)((int?)shardSdkReportError?.ErrorCode ?? -1)}, context:{shardSdkReportError?.ErrorContext}.";
                Log.Error($"{errMsg}", ex);

                // The full exception text goes into the part error and the log. The rethrown
                // ConversionException carries only the message.
                ReportPartError($"{errMsg}: {ex}", ErrorCodes.InvalidResult);
                throw new ConversionException(errMsg);
            }
            finally
            {
                // Stopped first, so that writing the report and sending the metrics are not
                // counted against the export time limit.
                AppWatcher.GetInstance().StopBomb(publishTimeBomb);

                // Runs on success, failure and exception alike, so a report file and a resource
                // node always exist after Run.
                ReportAimCreation(aimReport);

                // Metric collection
                var statusMsg = new ComplexFieldsStatusReportMsg();
                // Marks the message for metrics collection under the given prefix.
                statusMsg.IsCollecToBDP = true;
                statusMsg.BDPMessageType = "[[extractor-metrics]]:";
                statusMsg.Message = "DSM_GenericInformation";
                statusMsg.ComplexFieldProps = new Dictionary<string, object>();

                // Flat string map. Indexer assignment means any repeated key keeps the last value
                // written.
                var aimFileProps = new Dictionary<string, string>();
                var aimMetrics = aimReport.AimExportMetrics;

                // basic info
                aimFileProps["aim-Result"] = aimReport.Success ? "Success" : "Failure";
                aimFileProps["aim-AccountId"] = hubId;
                aimFileProps["aim-ProjectId"] = projectId;
                aimFileProps["aim-SnapshotId"] = aimReport.SnapshotId ?? string.Empty;
                aimFileProps["aim-CollectionId"] = aimReport.CollectionId ?? string.Empty;
                aimFileProps["aim-ModelSpaceId"] = aimReport.ModelId ?? string.Empty;
                aimFileProps["aim-UrnLineage"] = aecdmLineageUrn;
                aimFileProps["aim-Region"] = aecdmRegion;
                aimFileProps["aim-ErrorCode"] = aimReport.ErrorCode.ToString();

                // Null only for the initial report. ConvertAimReport always creates the metrics
                // objects, although their dictionaries may still be null.
                if (aimMetrics != null)
                {
                    // metrics across modules
                    if (aimMetrics.TotalDurationForTask != null)
                    {
                        foreach (var taskName in aimMetrics.TotalDurationForTask.Keys)
                        {
                            // One key per SDK task. For example, a task named X gives the key
                            // "aim-DurationFor$X".
                            aimFileProps["aim-DurationFor$" + taskName] = aimMetrics.TotalDurationForTask[taskName].ToString();
                        }
                    }

                    // A null flag becomes an empty string rather than "False".
                    aimFileProps["aim-IsUpdateJob"] = aimMetrics.IsUpdateJob?.ToString() ?? string.Empty;

                    // Rvt model metrics
                    if (aimMetrics.RvtMetrics != null)
                    {
                        aimFileProps["aim-RvtExportedElemCount"] = aimMetrics.RvtMetrics.ExportedElemCount.ToString() ?? string.Empty;
                        aimFileProps["aim-RvtCreatedElemCount"] = aimMetrics.RvtMetrics.CreatedElemCount.ToString() ?? string.Empty;
                        aimFileProps["aim-RvtRestoredElemCount"] = aimMetrics.RvtMetrics.RestoredElemCount.ToString() ?? string.Empty;
                        aimFileProps["aim-RvtUpdatedElemCount"] = aimMetrics.RvtMetrics.UpdatedElemCount.ToString() ?? string.Empty;
                        aimFileProps["aim-RvtDeletedElemCount"] = aimMetrics.RvtMetrics.DeletedElemCount.ToString() ?? string.Empty;
                        aimFileProps["aim-RvtExportedParamCount"] = aimMetrics.RvtMetrics.ExportedParamCount.ToString() ?? string.Empty;
                        aimFileProps["aim-RvtExportedReferenceCount"] = aimMetrics.RvtMetrics.ExportedReferenceCount.ToString() ?? string.Empty;

                        // Rvt generic component counts
                        if (aimMetrics.RvtMetrics.GenericComponentMetrics != null)
                        {
                            foreach (var categoryName in aimMetrics.RvtMetrics.GenericComponentMetrics.Keys)
                            {
                                // The category name is embedded in the key. For example, "Walls"
                                // becomes "aim-RvtWallsCount".
                                aimFileProps["aim-Rvt" + categoryName + "Count"] = aimMetrics.RvtMetrics.GenericComponentMetrics[categoryName].ToString();
                            }
                        }
                    }

                    // Rvt param export metric
                    if (aimMetrics.RvtParamMetrics != null)
                    {
                        aimFileProps["aim-RvtUniqueBuiltinParams"] = aimMetrics.RvtParamMetrics.UniqueBuiltinParamsCount.ToString();
                        aimFileProps["aim-RvtCustomLocalParams"] = aimMetrics.RvtParamMetrics.CustomLocalParamsCount.ToString();
                        aimFileProps["aim-RvtCustomForgeParams"] = aimMetrics.RvtParamMetrics.CustomForgeParamsCount.ToString();
                        aimFileProps["aim-RvtNewlyRegisteredParams"] = aimMetrics.RvtParamMetrics.NewlyRegisteredParamsCount.ToString();
                        aimFileProps["aim-RvtErrorRegisteredParams"] = aimMetrics.RvtParamMetrics.ErrorRegisteredParamsCount.ToString();
                        aimFileProps["aim-RvtDuplicatedInHubParams"] = aimMetrics.RvtParamMetrics.DuplicatedInHubParamsCount.ToString();
                        aimFileProps["aim-RvtRegisterNewParamsTime"] = aimMetrics.RvtParamMetrics.RegisterParamTime.ToString() ?? string.Empty;
                    }
                }

                // The whole map is nested as one complex field of the status message.
                statusMsg.ComplexFieldProps["aim-ExportMetrics"] = aimFileProps;

                // The metrics are reported even when the export failed or threw, and then carry
                // the "Failure" result.
                ReportPartStatusChanged(statusMsg);
            }
        }

        /// <summary>
        /// This method write report json file and add it to output directory
        /// </summary>
        /// <param name="report">Report class that contains report info</param>
        private void ReportAimCreation(Data.AimReport report)
        {
            // Create AIM results in geometry node for bubble generation
            var aimBubbleInfo = new ResourceNodeInfomation(Path.GetFileNameWithoutExtension(AimReportPath), AimReportPath, "report", "application/json", true);
            // The node status is "success" regardless of the export outcome; the outcome is
            // recorded inside the JSON file.
            aimBubbleInfo.Status = "success";
            // CreateAECDMBubbleTask serializes this list into its resource entry. A node added
            // here means that task no longer returns early for lack of data.
            Context.SubBubbleResourceNodes.Add(aimBubbleInfo);

            // Write result as json file
            if (report != null)
            {
                // File.CreateText replaces any existing report at this path.
                using (StreamWriter file = File.CreateText(this.AimReportPath))
                {
                    string json = JsonConvert.SerializeObject(report, Newtonsoft.Json.Formatting.Indented);

                    file.Write(json);
                    file.Close();
                }
            }
        }

        /// <summary>
        /// Helper method for containing all data for AIM export
        /// </summary>
        /// <returns>AIM export report</returns>
        private Data.AimReport ConvertAimReport(AECDMExportReport sharedComponentReport)
        {
            // Copies the SDK report field by field into the extractor's report type, which is the
            // shape that is written to JSON and read by the metrics code.
            var report = new Data.AimReport();
            report.Success = sharedComponentReport.Success;
            report.CollectionId = sharedComponentReport.CollectionId;
            report.ProjectId = sharedComponentReport.ProjectId;
            report.ModelId = sharedComponentReport.ModelId;
            report.SnapshotId = sharedComponentReport.SnapshotId;
            // The error object is dereferenced here, and Run stores the same object as its latest
            // error.
            report.ErrorCode = (int)sharedComponentReport.Error.ErrorCode;

            // The metric objects are always created here, so the nested null checks in Run pass
            // for any converted report.
            report.AimExportMetrics = new Data.AimExportMetrics();
            report.AimExportMetrics.RvtMetrics = new Data.RvtModelExportMetrics();
            report.AimExportMetrics.RvtMetrics.ExportedElemCount = sharedComponentReport.AECDMModelMetrics.ExportedElemCount;
            report.AimExportMetrics.RvtMetrics.CreatedElemCount = sharedComponentReport.AECDMModelMetrics.CreatedElemCount;
            report.AimExportMetrics.RvtMetrics.RestoredElemCount = sharedComponentReport.AECDMModelMetrics.RestoredElemCount;
            report.AimExportMetrics.RvtMetrics.UpdatedElemCount = sharedComponentReport.AECDMModelMetrics.UpdatedElemCount;
            report.AimExportMetrics.RvtMetrics.DeletedElemCount = sharedComponentReport.AECDMModelMetrics.DeletedElemCount;
            report.AimExportMetrics.RvtMetrics.ExportedParamCount = sharedComponentReport.AECDMModelMetrics.ExportedParamCount;
            report.AimExportMetrics.RvtMetrics.ExportedReferenceCount = sharedComponentReport.AECDMModelMetrics.ExportedReferenceCount;
            // Component statistics become GenericComponentMetrics, which Run expands into one
            // count key per category.
            report.AimExportMetrics.RvtMetrics.GenericComponentMetrics = sharedComponentReport.AECDMModelMetrics.ComponentStatistics;

            report.AimExportMetrics.IsUpdateJob = sharedComponentReport.IsUpdateJob;
            report.AimExportMetrics.TotalDurationForTask = sharedComponentReport.AECDMPerformanceMetrics.TotalDurationForTask;


            report.AimExportMetrics.RvtParamMetrics = new Data.RvtModelParamMetrics();
            report.AimExportMetrics.RvtParamMetrics.UniqueBuiltinParamsCount = sharedComponentReport.AECDMParameterMetrics.UniqueBuiltinParamsCount;
            report.AimExportMetrics.RvtParamMetrics.CustomLocalParamsCount = sharedComponentReport.AECDMParameterMetrics.CustomLocalParamsCount;
            report.AimExportMetrics.RvtParamMetrics.CustomForgeParamsCount = sharedComponentReport.AECDMParameterMetrics.CustomForgeParamsCount;
            report.AimExportMetrics.RvtParamMetrics.NewlyRegisteredParamsCount = sharedComponentReport.AECDMParameterMetrics.NewlyRegisteredParamsCount;
            // The SDK's DuplicatedParamsCount is stored under the name DuplicatedInHubParamsCount.
            report.AimExportMetrics.RvtParamMetrics.DuplicatedInHubParamsCount = sharedComponentReport.AECDMParameterMetrics.DuplicatedParamsCount;
            report.AimExportMetrics.RvtParamMetrics.ErrorRegisteredParamsCount = sharedComponentReport.AECDMParameterMetrics.ErrorRegisteredParamsCount;
            report.AimExportMetrics.RvtParamMetrics.RegisterParamTime = sharedComponentReport.AECDMParameterMetrics.RegisterParamTime;
            return report;
        }

        #region Agent info

        /// <summary>
        /// Helper to get publish agent infomation. Concatenate the product name, version, and any other needed vendor info
        /// </summary>
        /// <returns>a string containing agent info</returns>
        private string GetPublishAgentInfo()
        {
            // use AssemblyName first, in case it is overrode by developer, then FileVersion
            var extractorNameVersion = Assembly.GetEntryAssembly().GetName();
            // Reads the SDK assembly's file version from beside the entry assembly. If that file
            // is absent, GetVersionInfo throws.
            var sdkVersionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), AECDMSDKAssemblyName));
            var exportingAgentInfo = $"{extractorNameVersion.Name} {extractorNameVersion.Version}/{Path.GetFileName(sdkVersionInfo.FileName)} {sdkVersionInfo.FileVersion}";

            return exportingAgentInfo;
        }

        #endregion
    }
}
