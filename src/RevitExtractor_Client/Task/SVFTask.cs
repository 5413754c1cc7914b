/*
 * Exports each 3D view held in TaskContext.ViewsInformation to an SVF file inside one document
 * transaction, reporting progress, status and completion for every view. For each view it renames
 * an over-long view name, arms a timeout watcher and calls the native export. It then checks that
 * the output file exists, sets the view's status, generates a thumbnail and reports the view's
 * information as JSON. Get3DViewGuid is a separate static helper that builds lower-case view guids
 * from fixed templates and the view id.
 */
using System;
using System.Diagnostics;
using System.IO;
using Autodesk.ExtractorUtility;
using Autodesk.ExtractorUtility.Progress;
using Autodesk.Revit.DB;
using RVT2LMV;
using ExtractorToolkitInterop;
using System.Collections.Generic;

namespace Autodesk.RevitExtractor.Task
{
    class SVFTask : AbstractTask, IProgressReceiver
    {
        public SVFTask(TaskContext context)
            : base(context, "Export SVF For 3D Views.")
        {

        }

        public override bool IsEnabled()
        {
            // Enabled only when the svf conversion option is set.
            return Options.svf;
        }

        public override void Run()
        {
            // The transaction allows the temporary view renames. Exceptions from the export loop
            // are reported as part errors, and the transaction is still committed; under
            // TaskManager the surrounding group is rolled back afterwards.
            using (Transaction t = new Transaction(Document, "Export SVF for 3D Views"))
            {
                t.Start("Export SVF for 3D Views");
                try
                {
                    ExportSVFForViews();
                }
                catch (Exception e)
                {
                    ReportPartError(e.ToString(), ErrorCodes.RevitSdk_Abort_Exception);
                }
                t.Commit();
            }
        }

        /// <summary>
        /// Export svf for 3Dview.
        /// </summary>
        public void ExportSVFForViews()
        {
            // One Progress instance is reused for all views and is set from 0.1 up to 1 within
            // each view.
            Progress _viewProgress = new Progress(this);
            foreach (View3DInformation view3DInfo in Context.Get3DViews())
            {
                mView3DInfo = view3DInfo;
                Stopwatch watch = Stopwatch.StartNew();
                bool succeeded = true;
                // The view is looked up by converting the stored Int64 id back to an ElementId.
                View curview = Document.GetElement(RevitIdUtils.Int64ToElementId(view3DInfo.Id)) as View;
                mCurrentView = curview;

                string friendlyViewName = ViewResolver.GetViewDisplayName(curview); // can't use curview.Name as it might have incorrect view name ending character
                using (Process process = Process.GetCurrentProcess())
                {
                    Log.DebugFormat("Start View: {0}, {1}", curview.Name, MemoryUtility.PeakMemoryUsageString(process));
                }
                _viewProgress.Set(0.1);

                CameraInformation camera = new CameraInformation();
                string oldViewName = null;
                // The replacement name is the time of day in ticks as lower-case hex. That is at
                // most 10 characters, since a day has fewer than 2^40 ticks. The original name is
                // kept in oldViewName and restored in the finally block.
                if ((curview.Name).Length >= 255) //This part of the code will change the name of the view if view name is 255 or more in length.
                {
                    oldViewName = curview.Name;
                    curview.Name = string.Format("{0:x}", DateTime.Now.TimeOfDay.Ticks);
                }

                _viewProgress.Set(0.35);

                try
                {
                    if (succeeded) //The actual 3Dview svf file is generated and placed in the output folder here
                    {

                        int nodeLimit = Context.Options.svfGeometryPackSize;
                        // The time bomb limits this export to Config.ExportSvfTimeout.
                        // SVFTask_OnTimeout is attached only for this export and detached in
                        // finally, and it ignores any bomb other than _currentBomb.
                        _currentBomb = AppWatcher.GetInstance().NewBomb("Svf_Export_Timeout", Config.ExportSvfTimeout, "Export Svf for " + friendlyViewName);
                        AppWatcher.GetInstance().OnTimeout += SVFTask_OnTimeout;
                        try
                        {
                            string outfolder = Path.GetDirectoryName(Options.RvtPath);
                            IDbManager dbManager = PropDbHospice.Instance().GetDbManager(Document);
                            bool useAppearanceMaterial = this.useAppearanceMaterial(curview);
                            using (new Utility.LogDurationAndPeakMemory("Exported 3D view " + view3DInfo.ViewName))
                            {
                                _viewProgress.Set(0.4);
                                // The last argument is the negation of useAppearanceMaterial:
                                // FlatColors, Shading and Realistic views pass false, and all
                                // other display styles pass true.
                                RevitExportUtils.Export(Document, dbManager, curview.Id, outfolder, view3DInfo.FilePath, view3DInfo, nodeLimit, useAppearanceMaterial == false);
                                _viewProgress.Set(0.8);
                            }
                            succeeded = true;
                        }
                        catch (Exception e)
                        {
                            Save3DViewError(view3DInfo, string.Format("Exception detected when exporting Svf for View [{0}]: {1}", friendlyViewName, e), friendlyViewName);
                            succeeded = false;
                        }
                        finally
                        {
                            AppWatcher.GetInstance().StopBomb(_currentBomb);
                            _currentBomb = null;
                            AppWatcher.GetInstance().OnTimeout -= SVFTask_OnTimeout;
                            _viewProgress.Set(0.81);
                            // Forces a full collection after each view, so garbage from one export
                            // does not pile up across views.
                            GC.Collect();
                            _viewProgress.Set(0.85);
                        }
                    }
                    _viewProgress.Set(0.9);

                    // report ExportViewExceptionMsg msgs if any
                    ReportExportExceptionMsg(view3DInfo);

                    if (succeeded && !File.Exists(view3DInfo.FilePath))
                    {
                        // try to figure out the possible cause of the missing file
                        // it is a just in case check for unknown exceptions are thrown from the C++ code

                        Save3DViewError(view3DInfo, string.Format("Error detected when exporting svf for View [{0}]: exported svf file \"{1}\" missing.", friendlyViewName, view3DInfo.FilePath), friendlyViewName);
                        view3DInfo.Status = GeometryNodeStatus.Failed;
                        succeeded = false;
                    }

                    if (succeeded) //If 3Dview is exported successfully
                    {
                        // The empty CameraInformation and the Success status are recorded only
                        // when the context has a view list; ReportPartComplete, tagged Svf=3D, is
                        // sent either way.
                        if (Context.ViewsInformation != null)
                        {
                            view3DInfo.Cameras.Add(camera);
                            view3DInfo.Status = GeometryNodeStatus.Success;
                        }
                        ReportPartComplete(view3DInfo.FilePath, new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("Svf", "3D") });
                    }
                    else
                    {
                        // This message is saved for every failure, including those already saved
                        // by the catch or the missing-file check, so a failed view can carry two
                        // error entries.
                        Save3DViewError(view3DInfo, "Error detected when exporting svf for View [" + friendlyViewName + "]: failed to export the svf file for this view.", friendlyViewName);
                        view3DInfo.Status = GeometryNodeStatus.Failed;
                    }

                    _viewProgress.Set(0.97);

                    // A thumbnail is attempted whether or not the export succeeded.
                    GenerateThumbnail(view3DInfo);

                    _viewProgress.Set(0.98);
                }
                finally
                {
                    //Reset the name if truncated so that the stacktrace wouldn't have the truncated name
                    if (oldViewName != null)
                    {
                        curview.Name = oldViewName;
                    }
                }

                // The elapsed time covers the whole view, from lookup through thumbnail; the view
                // information is then reported as DSM_ViewInformation JSON.
                view3DInfo.ExposedTime = watch.ElapsedMilliseconds;
                StatusReportMsg msg = new StatusReportMsg
                {
                    Message = "DSM_ViewInformation",
                    FileProps = new Dictionary<string, string>
                    {
                        { "value", GeometryNodeInformation.JSONStringify(view3DInfo) }
                    }
                };

                ReportPartStatusChanged(msg);
                _viewProgress.Set(1);
            }

        }

        private void SVFTask_OnTimeout(TimeBomb bomb)
        {
            // Only the current view's bomb flushes the accumulated log timer, which is stopped,
            // reported and reset in that order.
            if (bomb == _currentBomb)
            { 
                Autodesk.ExtractorUtility.Log.AccumulativeLogTimer.Stop();
                Autodesk.ExtractorUtility.Log.AccumulativeLogTimer.Report();
                Autodesk.ExtractorUtility.Log.AccumulativeLogTimer.Reset();
            }
        }

        private TimeBomb _currentBomb;
        /// <summary>
        /// Both fields are set to the view being processed at the start of each loop iteration.
        /// </summary>
        View mCurrentView;
        View3DInformation mView3DInfo;

        private bool useAppearanceMaterial(View view)
        {
            DisplayStyle style = view.DisplayStyle;
            // Realistic, FlatColors, Shading
            switch(style)
            {
                // These three shaded styles count as using appearance materials; every other
                // display style returns false.
                case DisplayStyle.FlatColors:
                case DisplayStyle.Shading:
                case DisplayStyle.Realistic:
                    return true;
                default:break;
            }
            return false;
        }

        static private string Created3DViewGuid
        {
            get { return "92B5DEC7-790A-45B0-A5E8-CD9F76058C3A-{0:X8}"; }
        }


        //The master views are only used for exporting lmv geometry that show only the ElementsExcludedVisibleInMasterView
        static private string MasterViewGuid
        {
            get { return "c884ae1b-61e7-4f9d-{0:x4}-719e20b22d0b-{1:X8}"; }
        }

        /// <summary>
        /// Shared by all calls in the process. Each master-view guid takes the current value and
        /// then increments it, so the first one gets 0001.
        /// </summary>
        static ushort MasterViewCount = 1;

        /// <summary>
        /// Get 3d view guid,
        /// </summary>
        /// <param name="viewGuid"></param>
        /// <param name="viewId"></param>
        /// <param name="isNewlyCreated"> true if the view is newly created internally in Extractor </param>
        /// <param name="isMasterView"></param>
        /// <returns></returns>
        static public string Get3DViewGuid(string viewGuid, ElementId viewId, bool isNewlyCreated, bool isMasterView)
        {
            // A null or empty viewGuid yields an empty string, whatever the other flags are.
            if (string.IsNullOrEmpty(viewGuid))
                return string.Empty;

            // Master views take precedence over newly created ones. For example, counter 1 and
            // view id 305 give c884ae1b-61e7-4f9d-0001-719e20b22d0b-00000131.
            if (isMasterView)
                return string.Format(MasterViewGuid, MasterViewCount++, viewId.Value()).ToLower();

            // A newly created view gets a guid from its view id alone; id 305 gives
            // 92b5dec7-790a-45b0-a5e8-cd9f76058c3a-00000131. Existing views keep viewGuid
            // unchanged.
            if (isNewlyCreated)
                return string.Format(Created3DViewGuid, viewId.Value()).ToLower();
            return viewGuid;
        }

    }

}
