/*
 * Exports each 2D view returned by Context.Get2DViews to its own DWFx file and thumbnail, then
 * reports the results to the server. Export runs everything inside a Revit transaction that is
 * always rolled back, so the raster quality change and any temporary view renames never persist in
 * the document. Per-view results are buffered in exportedDwfxFiles and flushed by ReportDwfxReady.
 * In multi-process runs they are held until the property database task signals PropertyDBReady.
 * Element-to-view links go straight into the shared database manager with a single process;
 * otherwise they are collected in a map and sent to the server once every view is done.
 */
using Autodesk.ExtractorUtility;
using Autodesk.ExtractorUtility.Progress;
using Autodesk.Revit.DB;
using ExtractorToolkitInterop;
using RVT2LMV;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Autodesk.RevitExtractor.Task
{
    class DWFxTask : AbstractTask, IProgressReceiver
    {
        /// <summary>
        /// Points at the view being exported in the current loop iteration of ExportDWFxForViews.
        /// </summary>
        private View mCurrentView;
        /// <summary>
        /// Maps a view UniqueId to the UniqueIds of the elements exported in it. It is filled only
        /// in multi-process runs by clients other than Post4Server, and sent once after all views
        /// are exported. Repeated element ids are appended again rather than merged.
        /// </summary>
        private readonly Dictionary<string, List<string>> m_viewUniqueIdElemUniqueIdsMap = new Dictionary<string, List<string>>();

        /// <summary>
        /// Holds exported views waiting to be reported. ReportDwfxReady empties it after each
        /// flush.
        /// </summary>
        private readonly IList<ExportedDwfx> exportedDwfxFiles = new List<ExportedDwfx>();


        public DWFxTask(TaskContext context) : base(context, "Export DWFx For 2D Views.")
        {
        }

        public override bool IsEnabled()
        {
            return Options.dwfx;
        }

        public override void Run()
        {
            Export();
        }

        private bool WaitForPropertyDatabase()
        {
            // A single process writes viewable ids straight into its own database. When no
            // property database is generated there is nothing to wait for, so both cases count as
            // ready.
            if (Options.ProcessNum == 1 || !IndexJSON.GeneratePropertyDB)
            {
                // no need to wait if only one client or no property database generated
                return true;
            }
            var msg = "Waiting for Property DB to be exported...";
            Log.Info(msg);
            Context.IPCClient.SendMessage(MessageFactory.ToJson(new StatusReportMsg() { Message = msg }));
            // Blocks this thread until the property database task signals completion. Its boolean
            // result decides whether buffered DWFx results are ever reported.
            Context.ExtractionStatus.PropertyDBReady.Wait();
            bool result = Context.ExtractionStatus.PropertyDBReady.Result;
            msg = $"Property DB completely exported event received. Result: {result}";
            Log.Info(msg);
            Context.IPCClient.SendMessage(MessageFactory.ToJson(new StatusReportMsg() { Message = msg }));
            return result;
        }

        private void ReportDwfxReady(ExportedDwfx exportedDwfx)
        {
            if (exportedDwfx != null)
            {
                exportedDwfxFiles.Add(exportedDwfx);
            }
            // Reporting is immediate with one process. Otherwise it waits until the database task
            // has finished successfully and something is buffered. For example, with three
            // processes and the database still running, each view is only added to the buffer. The
            // later ReportDwfxReady(null) call from Export then flushes them all at once.
            bool canReport = Context.Options.ProcessNum == 1 || (Context.ExtractionStatus.PropertyDBReady.IsCompleted && Context.ExtractionStatus.PropertyDBReady.Result && exportedDwfxFiles.Count > 0);
            if (!canReport)
            {
                return;
            }

            // Every buffered item gets a view-information status message, whether or not it
            // failed. Only successful items also get a part-complete report.
            foreach (ExportedDwfx item in exportedDwfxFiles)
            {
                // Only report export part completed for successfully exported DWFx
                // Failed DWFx has been reported ReportPartError event in ExportCurrentView function
                if (item.NoError)
                {
                    ReportPartComplete( item.FilePath , new KeyValuePair<string, string>("DWFX", "2D"));
                }
                ReportPartStatusChanged(new StatusReportMsg() 
                { 
                    Message = "DSM_ViewInformation", 
                    FileProps = new Dictionary<string,string>() 
                    { { "value",  item.Json } }
                });      
            }
            // Simply do not wait the slow clients. The server will wait each tool client process over.
            exportedDwfxFiles.Clear();
        }

        private void Export()
        {
            // The transaction lets the raster quality and view name changes below be made on the
            // document. The finally block discards them all with RollBack.
            using (Transaction transaction = new Transaction(Document))
            {
                transaction.Start("Export DWFx for Views");
                try
                {
                    RasterQualityType current = Document.PrintManager.PrintSetup.CurrentPrintSetting.PrintParameters.RasterQuality;
                    RasterQualityType rasterQualityType_from_cmd;
                    // Both checks must pass: the option must name a defined RasterQualityType
                    // member and parse to it. Any other value leaves the current print setting
                    // untouched.
                    if (Enum.IsDefined(typeof(RasterQualityType), Context.Options.rasterImageType) && Enum.TryParse<RasterQualityType>(Context.Options.rasterImageType, out rasterQualityType_from_cmd))
                    {
                        if (current != rasterQualityType_from_cmd)
                        {
                            current = rasterQualityType_from_cmd;
                            string oldValue;
                            // The previous quality returned in oldValue is not kept, because the
                            // transaction rollback restores the document anyway.
                            Utility.ForceToExportWithImageQuality(Document, current, out oldValue);
                        }
                    }   
                }
                catch (Exception)
                {
                    // do not hurt
                }
                try
                {
                    // All views are exported before waiting for the property database. This lets
                    // DWFx export overlap with database generation in another process.
                    ExportDWFxForViews();
                    bool isReady = WaitForPropertyDatabase();
                    if (!isReady)
                    {
                        Log.Error("Property DB not ready, abort 2D view extraction");
                        // Returning here still runs the finally rollback. Results buffered in
                        // exportedDwfxFiles are then never reported.
                        return;
                    }
                    // Passing null adds nothing and only flushes whatever was buffered while the
                    // database was not yet ready.
                    ReportDwfxReady(null);

                    // Only multi-process clients that are not Post4Server send their collected
                    // view-to-element map, and only when a property database is being generated.
                    if (Context.Options.ProcessNum > 1
                        && Context.Options.ClientType != ClientType.Post4Server
                        && IndexJSON.GeneratePropertyDB) // post4server does not export its dwfx
                    {
                        var msg = MessageFactory.ToJson(new ViewableIdMsg() { ViewUniqueIdElemUniqueIdsMap = m_viewUniqueIdElemUniqueIdsMap });
                        SendViewableId(msg);
                    }
                }
                catch (Exception e)
                {
                    // Reached only for exceptions that escape the per-view handling, such as a
                    // failure in the wait or the send. The whole 2D export is then reported as
                    // failed.
                    ReportPartError(e.ToString(), ErrorCodes.ExportDwfxFailed);
                    On2DExportFailed();
                }
                finally
                {
                    // Always undoes the document changes made for export, on success, early return
                    // or failure.
                    transaction.RollBack();
                }
            }
        }

        private void ExportDWFxForViews()
        {
            IDbManager dbManager = null;
            // A single process owns the database manager registered by PropDbTask. It wraps all
            // viewable-id writes for every view in one transaction, which is committed after the
            // loop.
            if (Context.Options.ProcessNum == 1 && IndexJSON.GeneratePropertyDB)
            {
                dbManager = PropDbHospice.Instance().GetDbManager(Document);
                dbManager.BeginTransaction();
            }
            // For hdm,dwf, the dwfx would be exported when exporting im36o, since the exported propery is 
            //the column "viewableID", so need to export the dwfx ignoring whether need to export property database.
            foreach (View2DInformation info in Context.Get2DViews())
            {
                Stopwatch timer = Stopwatch.StartNew();
                string origFpath = info.FilePath;
                // The view is looked up from its Int64 id in the view information.
                View view = (View)Context.Document.GetElement(RevitIdUtils.Int64ToElementId(info.Id));

                Progress singleProgress = new Progress(this);
                mCurrentView = view;
                var success = true;
                // The Process handle is disposed right after logging peak memory.
                using (Process process = Process.GetCurrentProcess())
                {
                    Log.DebugFormat("Start View: {0}, {1}", view.Name, Autodesk.ExtractorUtility.MemoryUtility.PeakMemoryUsageString(process));
                }

                // Fresh export options are built for each view.
                DWFXExportOptions dwfxOpts = GetDWFExportOptions();
                string origViewName = ViewResolver.GetViewDisplayName(view);
                string finalDwfxFileName = Path.GetFileName(info.FilePath);
                string finalDwfxFilePath = Path.GetDirectoryName(info.FilePath);
                // Create a sub folder to export dwfx.
                try
                {
                    // The original info.FilePath is used as a folder, and the DWFx goes into a
                    // "dwfx" subfolder inside it. For example, out/v1 becomes out/v1/dwfx.
                    finalDwfxFilePath = Path.Combine(info.FilePath, "dwfx");
                    if (!Directory.Exists(finalDwfxFilePath))
                        Directory.CreateDirectory(finalDwfxFilePath);
                    // The file name comes from the encoded display name. tryParseFilePath receives
                    // the target folder before the extension is appended.
                    finalDwfxFileName = Utility.encodeFileName(origViewName);
                    finalDwfxFileName = Utility.tryParseFilePath(finalDwfxFileName, finalDwfxFilePath);
                    finalDwfxFileName += ".dwfx";
                    // info.FilePath is switched to the DWFx path for the file check, thumbnail and
                    // report below. It is put back to origFpath at the end of the iteration.
                    info.FilePath = Path.Combine(finalDwfxFilePath, finalDwfxFileName);
                }
                catch (Exception ex)
                {
                    // A failure here sets success to false, which skips the export. The view still
                    // goes through status reporting as Failed.
                    Save2DViewError(info, $"Error detected while creating sub folder for DWFx for View [{origViewName}]: {ex}", origViewName);
                    success = false;
                }

                string restoreName = null;
                // If view name is too long, restore name.
                if (view.Name.Length >= 255)
                {
                    restoreName = view.Name;
                    // The temporary name is the current time-of-day tick count written in
                    // hexadecimal.
                    view.Name = string.Format("{0:x}", DateTime.Now.TimeOfDay.Ticks);
                }

                singleProgress.Set(0.3);
                try
                {
                    if (success)
                    {
                        var views = new ViewSet();
                        views.Insert(view);
                        // The watchdog bomb limits how long this single view export may take,
                        // using Config.Export2DViewTimeout. It is always stopped in the finally
                        // block.
                        var bomb = AppWatcher.GetInstance().NewBomb("View2D_Export_Timeout", Config.Export2DViewTimeout, $"Export DWFx for {origViewName}");
                        try
                        {
                            var viewUniqueId = view.UniqueId;
                            IList<string> elemUniqueIds = new List<string>();
                            // The export fills elemUniqueIds with the UniqueIds of the elements it
                            // wrote for this view.
                            Document.Export(finalDwfxFilePath, finalDwfxFileName, views, dwfxOpts, ref elemUniqueIds);
                            if (IndexJSON.GeneratePropertyDB)
                            {
                                foreach (var elemUniqueId in elemUniqueIds)
                                {
                                    OnExportViewableIdToDb(elemUniqueId, viewUniqueId);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Save2DViewError(info, $"Exception detected when exporting the dwfx for View [{origViewName}]: {e}", origViewName);
                            success = false;
                        }
                        finally
                        {
                            AppWatcher.GetInstance().StopBomb(bomb);
                        }
                        try
                        {
                            // The thumbnail is attempted even when the export above threw, because
                            // success is only checked before the export starts.
                            GenerateThumbnail(info);
                        }
                        catch (Exception e)
                        {
                            Save2DViewError(info, $"Exception detected when exporting the thumbnail for View [{origViewName}]: {e}", origViewName);
                            success = false;
                        }
                    }
                }
                finally
                {
                    if (restoreName != null)
                    {
                        view.Name = restoreName;
                    }
                }

                // Even a call that raised no exception counts as a failure if the expected DWFx
                // file is not on disk.
                if (success && !File.Exists(info.FilePath))
                {
                    Save2DViewError(info, $"Error detected when exporting the dwfx for View [{origViewName}]: exported dwfx file \"{info.FilePath}\" missing.", origViewName);
                    success = false;
                }

                if (success)
                {
                    info.Status = GeometryNodeStatus.Ok;
                }
                else
                {
                    info.Status = GeometryNodeStatus.Failed;
                    // Every failed view gets this summary error in addition to any specific error
                    // recorded earlier.
                    Save2DViewError(info, "Error detected when exporting dwfx for View [" + origViewName + "]: failed to export dwfx for this view.", origViewName);
                }
                info.ExposedTime = timer.ElapsedMilliseconds;
                ReportExportExceptionMsg(info);
                // The JSON is produced while info.FilePath still holds the DWFx path and the final
                // status. The file path and the success flag go into the buffer for
                // ReportDwfxReady.
                ReportDwfxReady(new ExportedDwfx(info.FilePath, GeometryNodeInformation.JSONStringify(info), success));
                singleProgress.Set(1.0);
                info.FilePath = origFpath;
            }
            if (IndexJSON.GeneratePropertyDB && dbManager != null)
            {
                dbManager.CommitTransaction();
            }
        }

        /// <summary>
        /// With one process the link is written immediately into the database manager's open
        /// transaction. With several, clients other than Post4Server store it in the map instead,
        /// and Post4Server does nothing here.
        /// </summary>
        public void OnExportViewableIdToDb(string elemUniqueId, string viewUniqueId)
        {
            if (Context.Options.ProcessNum == 1)
            {
                // directly save to db
                PropDbHospice.Instance().GetDbManager(Document).OnExportViewableIdToDb(elemUniqueId, viewUniqueId);
            }
            else
            {
                // save to db in post processor, when all of extraction of 2d views have been finished
                if (Context.Options.ClientType != ClientType.Post4Server)
                {
                    if (!m_viewUniqueIdElemUniqueIdsMap.ContainsKey(viewUniqueId))
                    {
                        List<string> elemUniqueIds = new List<string>();
                        m_viewUniqueIdElemUniqueIdsMap.Add(viewUniqueId, elemUniqueIds);
                    }
                    m_viewUniqueIdElemUniqueIdsMap[viewUniqueId].Add(elemUniqueId);
                }
            }
        }

        private void SendViewableId(string message)
        {
            // Sent synchronously, so Export does not return before the map has been handed over.
            Context.IPCClient.SendMessageSync(message);
        }

        private DWFXExportOptions GetDWFExportOptions()
        {
            // Areas are not exported, object data is, and lossless graphics-quality images are
            // used. StopOnError is false so a problem does not halt the export.
            var opts = new DWFXExportOptions
            {
                ExportObjectData = true,
                ExportingAreas = false,
                MergedViews = true,
                ImageFormat = DWFImageFormat.Lossless,
                ImageQuality = DWFImageQuality.Graphics,
                StopOnError = false,
                PortraitLayout = false
            };

            // Turns on the object id flag so exported elements carry ids, which the elemUniqueIds
            // list relies on.
            Utility.SetObjectIdFlagOfDwfExportOptions(opts, true);
            return opts;
        }

        /// <summary>
        /// A read-only record of one exported view: its DWFx path, its serialized view information,
        /// and whether it succeeded.
        /// </summary>
        private class ExportedDwfx
        {
            public readonly string FilePath;
            public readonly string Json;
            public readonly bool NoError;

            public ExportedDwfx(string filePath, string json, bool noError)
            {
                this.FilePath = filePath;
                this.Json = json;
                this.NoError = noError;
            }
        }
    }
}
