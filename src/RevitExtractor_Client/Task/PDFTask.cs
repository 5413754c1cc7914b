/*
 * Exports each 2D view listed by the task context to a PDF file, one view at a time, inside a
 * Revit transaction that is rolled back at the end. When a property database is generated, the
 * database manager comes from this process or, with several processes, from the object-ids file
 * once the property database is reported ready. Each view gets its own export-parameters provider,
 * and the providers' maps of view unique id to element unique ids are merged. The merged map is
 * then written to the property database or sent to the server process. Per view, status,
 * completion and a view-information message are reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.ExtractorUtility;
using Autodesk.ExtractorUtility.Progress;
using Autodesk.Revit.DB;
using Autodesk.RevitExtractor.Data;
using ExtractorToolkitInterop;
using RVT2LMV;

namespace Autodesk.RevitExtractor.Task
{
    /// <summary>
    /// Exports the 2D views to PDF (used instead of DWFxTask when index.json's F2D is false).
    /// </summary>
    class PDFTask : AbstractTask, IProgressReceiver
    {
        public PDFTask(TaskContext context) : base(context, "Export PDF For 2D Views.")
        {
        }

        public override bool IsEnabled()
        {
            return Options.pdf;
        }

        public override void Run()
        {
            // The transaction lets ExportView rename views. The rollback in the finally block
            // undoes such edits on every exit path, including the early return when the property
            // DB is not ready.
            using (Transaction transaction = new Transaction(Document))
            {
                transaction.Start("Export PDF for Views");
                try
                {
                    IDbManagerBase dbManager = null;
                    if (IndexJSON.GeneratePropertyDB)
                    {
                        // With one process the property DB is built in this process, so its
                        // manager is taken directly. Otherwise the task blocks until the property
                        // DB export signals its result.
                        if (Options.ProcessNum == 1)
                        {
                            dbManager = PropDbHospice.Instance().GetDbManager(Document);
                        }
                        else if (WaitForPropertyDatabase())
                        {
                            dbManager = new EntityIdDbManager(Path.Combine(Folders.ResourceFolder, ExtractorConstants.ObjectIdsJsonGz));
                        }
                        else
                        {
                            // When the wait reports failure, no view is exported and no viewable
                            // ids are saved. dbManager stays null only when GeneratePropertyDB is
                            // false.
                            Log.Error("Property DB not ready, abort 2D view extraction");
                            return;
                        }
                    }

                    // one provider per view: a provider remembers the last viewport it was given
                    var viewElements = new Dictionary<string, HashSet<string>>();
                    foreach (View2DInformation info in Context.Get2DViews())
                    {
                        var provider = new PdfExportParametersProvider(dbManager);
                        ExportView(info, provider);
                        foreach (var pair in provider.ViewUniqId2ElemUniqIdsMap)
                        {
                            // TryAdd fails when an earlier provider already reported the same
                            // view, and the sets are then merged. For example, {A:{1,2}} followed
                            // by {A:{2,3}} gives A:{1,2,3}.
                            if (!viewElements.TryAdd(pair.Key, pair.Value))
                            {
                                viewElements[pair.Key].UnionWith(pair.Value);
                            }
                        }
                    }
                    SaveViewableIds(viewElements);
                }
                catch (Exception e)
                {
                    // ExportView catches its own export errors. An exception reaching here stops
                    // the remaining views and skips SaveViewableIds.
                    ReportPartError(e.ToString(), ErrorCodes.EXPORTER_EXPORT_2DVIEW_ERROR);
                    On2DExportFailed();
                }
                finally
                {
                    transaction.RollBack();
                }
            }
        }

        private bool WaitForPropertyDatabase()
        {
            Log.Info("Waiting for Property DB to be exported...");
            // Blocks until the ready signal is set. Result tells whether the property DB export
            // succeeded.
            Context.ExtractionStatus.PropertyDBReady.Wait();
            Log.Info($"Property DB completely exported event received. Result: {Context.ExtractionStatus.PropertyDBReady.Result}");
            return Context.ExtractionStatus.PropertyDBReady.Result;
        }

        private void ExportView(View2DInformation info, PdfExportParametersProvider provider)
        {
            Stopwatch timer = Stopwatch.StartNew();
            string origFolder = info.FilePath;
            View view = (View)Document.GetElement(RevitIdUtils.Int64ToElementId(info.Id));
            Progress progress = new Progress(this);
            string viewName = ViewResolver.GetViewDisplayName(view);
            bool success = true;

            string restoreName = null;
            // A name of 255 characters or more is swapped for the hex form of the current
            // time-of-day ticks, so ticks 1234567 give "12d687". The finally block restores the
            // original name.
            if (view.Name.Length >= 255)
            {
                restoreName = view.Name;
                view.Name = string.Format("{0:x}", DateTime.Now.TimeOfDay.Ticks);
            }
            progress.Set(0.3);
            // The watch is stopped in the finally block whether or not the export throws.
            var bomb = AppWatcher.GetInstance().NewBomb("View2D_Export_Timeout", Config.Export2DViewTimeout, $"Export PDF for {viewName}");
            try
            {
                string folder = Path.Combine(info.FilePath, "pdf");
                Directory.CreateDirectory(folder);
                // tryParseFilePath appends _1, _2 and so on while an entry with the same base name
                // exists in the pdf folder. If "Level 1.pdf" is already there, the next view shown
                // as "Level 1" becomes "Level 1_1.pdf".
                string fileName = Utility.tryParseFilePath(Utility.encodeFileName(viewName), folder) + ".pdf";
                // info.FilePath temporarily holds the exported PDF path. GenerateThumbnail, the
                // completion report and the JSON view information read it from there, and it is
                // reset to the view folder at the end.
                info.FilePath = PdfExporter.Export(Document, view, folder, fileName, provider);
                GenerateThumbnail(info);
            }
            catch (Exception e)
            {
                // The failure is recorded for this view only, and the loop in Run carries on with
                // the next view.
                Save2DViewError(info, $"Exception detected when exporting the pdf for View [{viewName}]: {e}", viewName);
                success = false;
            }
            finally
            {
                AppWatcher.GetInstance().StopBomb(bomb);
                if (restoreName != null)
                {
                    view.Name = restoreName;
                }
            }

            info.Status = success ? GeometryNodeStatus.Ok : GeometryNodeStatus.Failed;
            // The elapsed time covers the rename, the export and the thumbnail.
            info.ExposedTime = timer.ElapsedMilliseconds;
            ReportExportExceptionMsg(info);
            if (success)
            {
                ReportPartComplete(info.FilePath, new KeyValuePair<string, string>("PDF", "2D"));
            }
            // The view-information message is sent for failed views too, carrying the Failed
            // status.
            ReportPartStatusChanged(new StatusReportMsg
            {
                Message = "DSM_ViewInformation",
                FileProps = new Dictionary<string, string> { { "value", GeometryNodeInformation.JSONStringify(info) } }
            });
            progress.Set(1.0);
            // Restores the view folder so that any later use of info sees its original path rather
            // than the PDF path.
            info.FilePath = origFolder;
        }

        private void SaveViewableIds(Dictionary<string, HashSet<string>> viewElements)
        {
            if (!IndexJSON.GeneratePropertyDB)
            {
                return;
            }
            // A single process writes every pair directly inside one database transaction.
            if (Options.ProcessNum == 1)
            {
                IDbManager dbManager = PropDbHospice.Instance().GetDbManager(Document);
                dbManager.BeginTransaction();
                foreach (var pair in viewElements)
                {
                    foreach (var elemUniqueId in pair.Value)
                    {
                        dbManager.OnExportViewableIdToDb(elemUniqueId, pair.Key);
                    }
                }
                dbManager.CommitTransaction();
            }
            else if (Options.ClientType != ClientType.Post4Server)
            {
                var map = viewElements.ToDictionary(pair => pair.Key, pair => pair.Value.ToList());
                Context.IPCClient.SendMessageSync(MessageFactory.ToJson(new ViewableIdMsg { ViewUniqueIdElemUniqueIdsMap = map }));
            }
        }
    }
}
