/*
 * Exports each 2D view of the Revit document as a DWG file and reports each result. Run builds the
 * export options once through GetDWGExportOptions, then for every view ensures a dwg folder under
 * the view's path exists, calls Document.Export, and on success reports the part and the folder's
 * resource group. An exception on one view is reported as a part error and the loop moves on to
 * the next view.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.ExtractorUtility;
using Autodesk.Revit.DB;
using Autodesk.RevitExtractor.Utility;
using ExtractorToolkitInterop;
using RVT2LMV;

namespace Autodesk.RevitExtractor.Task
{
    /// <summary>
    /// Export DWGs for 2D views.
    /// </summary>
    public class DWGTask : AbstractTask
    {
        public const string DWGFormat = "dwg";
        public const string DWGOption = "DWGExportOption";

        public DWGTask(TaskContext context)
            : base(context, "Export DWGs for views.")
        {
        }

        public override bool IsEnabled()
        {
            // The task is enabled when ProcessNum is 1 or the client is standalone, and index.json
            // must also enable the dwg format.
            if (Options.ProcessNum != 1 && Options.ClientType != ClientType.Standalone)
                return false;

            return this.IndexJSON != null && this.IndexJSON.IsExportFormatEnabled(DWGFormat);
        }

        public override void Run()
        {
            DWGExportOptions dwgExportOptions = GetDWGExportOptions();
            var views = Context.Get2DViews();
            foreach (var view in views)
            {
                var ids = new ElementId[] { RevitIdUtils.Int64ToElementId(view.Id) };

                // This folder is the target given to Document.Export, and the out value
                // viewDirectoryPath is passed to Export as the name.
                string filePath = Path.Combine(view.FilePath, DWGFormat);
                string exportFilePath, viewDirectoryPath;
                exportFilePath = FileUtility.GetFullFilePath(filePath, Utility.encodeFileName(view.ViewName), DWGFormat, out viewDirectoryPath);

                try
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(filePath);
                    if (!dirInfo.Exists)
                        dirInfo.Create();

                    if (Document.Export(filePath, viewDirectoryPath, ids, dwgExportOptions))
                    {
                        this.Log.InfoFormat("Exported DWG for view {0}", view.ViewName);
                        ReportPartComplete(exportFilePath);
                        // The resource group is reported only if the file exists at the path
                        // computed before the export.
                        if (File.Exists(exportFilePath))
                        {
                            var filenames = new List<string>();

                            // Keys carry the leading dot and map file extensions in the folder to
                            // format names.
                            var formatDict = new Dictionary<string, string>();
                            formatDict.Add(".dwg", "dwg");
                            formatDict.Add(".pcp", "pcp");
                            formatDict.Add(".png", "png");
                            formatDict.Add(".jpg", "jpg");
                               
                            ReportResourceGroupChangeMessage(dirInfo.FullName, filenames, formatDict);
                        }

                    }
                }
                catch (System.Exception ex)
                {
                    // OutOfMemoryException gets its own error code and every other exception gets
                    // the generic 2D view code.
                    ReportPartError("Error exporting DWG: " + ex, ex is System.OutOfMemoryException ? ErrorCodes.DWG_OUT_OF_MEMORY : ErrorCodes.EXPORTER_EXPORT_2DVIEW_ERROR);
                }
            }
        }

        private DWGExportOptions GetDWGExportOptions()
        {
            var optionName = this.IndexJSON?.ExportOption(DWGOption);

            var settings = ExportDWGSettingsHelper.GetActivePredefinedSettings(this.Document);

            // A settings name from index.json replaces the active predefined settings only when
            // FindByName finds it, so an unknown name falls back to the active settings.
            if (!string.IsNullOrEmpty(optionName))
            {
                this.Log.InfoFormat("Export DWG settings specified in index.json: {0}", optionName);
                var settingsOption = ExportDWGSettingsHelper.FindByName(this.Document, optionName);
                if (settingsOption == null)
                    this.Log.InfoFormat("Cannot find the DWG export settings: {0}", optionName);
                else
                        settings = settingsOption;
            }

            this.Log.InfoFormat("Export DWG using settings: {0}", settings == null ? @"(default)" : settings.Name);
            // The result is null when no settings exist, and Run passes that null to Export
            // unchanged.
            return settings?.GetDWGExportOptions();
        }
    }
}
