/*
 * Builds the main property database into Folders.ResourceFolder and registers its manager in
 * PropDbHospice, so the DWFx and post-processing tasks can reuse it for the same document. Along
 * the way it reports metrics, failed elements and linked model data as status messages, and
 * announces the object ids file when it exists. In multi-process runs it always sends the other
 * processes a done message carrying success or failure, including when an exception occurs, so
 * they do not wait forever.
 */
using Autodesk.ExtractorUtility;
using Autodesk.ExtractorUtility.Progress;
using Autodesk.Revit.DB;
using Autodesk.RevitExtractor.Data;
using ExtractorToolkitInterop;
using RVT2LMV;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.RevitExtractor.Task
{
    class PropDbTask : AbstractTask
    {
        private List<long> m_elemIdsFromSpecial3DView = null;

        private List<long> GetElementIdInDoc()
        {
            // Returns the integer values of every element id in the document that passes the
            // all-elements filter.
            return new FilteredElementCollector(Document).WherePasses(RevitExtractorElementFilter.FilterWithAllElements).ToElementIds().Select(elemId => elemId.Value()).ToList();
        }

        private void CalculateSpecialIds()
        {
            List<long> oldIds = new List<long>(m_elemIdsFromSpecial3DView);
            m_elemIdsFromSpecial3DView.Clear();
            m_elemIdsFromSpecial3DView = GetElementIdInDoc().Where(newId => !oldIds.Contains(newId)).ToList();
        }
        public PropDbTask(TaskContext context) : base(context, "Export property database.")
        {
        }

        public override bool IsEnabled()
        {
            return Options.propDb && IndexJSON.GeneratePropertyDB;
        }

        public override void Run()
        {
            try
            {
                ParamDefManager paramDefManager = new ParamDefManager();
                IDbManager dbManager = null;
                var filter = Config.ShouldExcludeElementsForGivenCategoriesOn(Options.fileSavedVersion) ? RevitExtractorElementFilter.FilterForElementsExcludingCategories : RevitExtractorElementFilter.FilterWithAllElements;
                dbManager = new DbManager(Document, Folders.ResourceFolder, Options.RvtPath, Options.indexJsonFile, Options.exportInstanceofAttribute, false, paramDefManager, new PropertyProvider(paramDefManager, Document.GetUnits()), customElementFilter: filter);

                // Properties are saved with the true flag before the database is constructed.
                dbManager.SaveProperties(true, Path.GetDirectoryName(dbManager.DBPath));
                dbManager.ConstructPropertyDB();

                var tempMsg = new StatusReportMsg { Message = dbManager.GetMetricsReport() };
                ReportPartStatusChanged(tempMsg);
                tempMsg = new ComplexFieldsStatusReportMsg()
                {
                    IsCollecToBDP = true,
                    BDPMessageType = "[[extractor-metrics]]:",
                    Message = "DSM_GenericInformation",
                    ComplexFieldProps = new Dictionary<string, object>()
                    {
                        { "pdb-ExportMetrics", dbManager.AnalyticalMetrics }
                    }
                };
                ReportPartStatusChanged(tempMsg);
                // Elements that could not be exported are joined into one status message with an
                // informational error code. The task itself does not fail because of them.
                if (dbManager.FailedElementInfo.Count > 0)
                {
                    var failItem = new StatusReportMsg();
                    failItem.ErrorCode = ErrorCodes.ExportInfomation_Failed;
                    failItem.Message = string.Join("\n\r", dbManager.FailedElementInfo.ToArray());
                    ReportPartStatusChanged(failItem);
                }

                // When 2D views exist, properties are saved again with the false flag after
                // construction.
                if (Context.Get2DViews().Count > 0)
                {
                    dbManager.SaveProperties(false, Path.GetDirectoryName(dbManager.DBPath));
                }

                dbManager.FreeUnmanagedMemory();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                                
                // This registration must happen before the DWFx and post-processing tasks call
                // GetDbManager for this document.
                PropDbHospice.Instance().AddDbManager(Document, dbManager);

                // Each linked model gets its own metrics message with its name and size.
                foreach (var link in dbManager.LinkedDocInfo)
                {
                    var item = new ComplexFieldsStatusReportMsg()
                    {
                        IsCollecToBDP = true,
                        BDPMessageType = "[[extractor-metrics]]:",
                        Message = "DSM_GenericInformation",
                        ComplexFieldProps = new Dictionary<string, object>()
                        {
                            { "rvt-LinkedModelData", new Dictionary<string, string>
                                {
                                    { "rvt-ModelName", link.ModelName },
                                    { "rvt-ModelSize", link.ModelSize.ToString() }
                                }
                            }
                        }
                    };
                    ReportPartStatusChanged(item);
                }

                // The ready message is sent only if the object ids file was actually written to
                // the resource folder.
                var objectIdsJsonPath = Path.Combine(Folders.ResourceFolder, ExtractorConstants.ObjectIdsJsonGz);
                if (File.Exists(objectIdsJsonPath))
                {
                    ProgressReporter.ReportMessage(new FileReadyMessage { Files = { objectIdsJsonPath } });
                }

                // notify the other parallel process that the work is done
                if (Context.Options.ProcessNum != 1) // No need to report alive for single process
                {
                    // A true result tells the server the database export is done. The DWFx task
                    // waits on this result through PropertyDBReady before reporting its views.
                    var doneMsg = new DBTaskObjectIDsMsg(true);
                    var strMsg = MessageFactory.ToJson(doneMsg);
                    Context.IPCClient.SendMessage(strMsg);
                }
            }
            catch (Exception e)
            {
                Log.Fatal("Fatal error in PropDbTask", e);
                // since we don't know what can cause this exception, don't let the other process to wait for the result of exporting DB. 
                if (Context.Options.ProcessNum != 1)
                {
                    // Do not run post4Server if the propery db export failed
                    Context.Options.postPropDb = false;
                    // Turning off postPropDb keeps the post-processing step from running on a
                    // failed database, and the false result is still sent so the other processes
                    // stop waiting.
                    var doneMsg = new DBTaskObjectIDsMsg(false);
                    var strMsg = MessageFactory.ToJson(doneMsg);
                    Context.IPCClient.SendMessage(strMsg);
                }

                ReportPartError($"Error happening when run {nameof(PropDbTask)}: {e}", ErrorCodes.Export_Database_Failed);
                throw;
            }
        }
    }
}
