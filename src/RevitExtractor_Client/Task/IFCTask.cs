/*
 * Task that exports the opened document to IFC in a folder named "ifc" under the output root, then
 * reports the file and a resource group for that folder. IsEnabled checks the process number, the
 * client type and index.json. Exceptions are caught and reported as part errors, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.ExtractorUtility;
using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor.Task
{
    /// <summary>
    /// Exports the model to IFC when index.json enables the "ifc" format.
    /// </summary>
    public class IFCTask : AbstractTask
    {
        public const string IFCFormat = "ifc";

        public IFCTask(TaskContext context)
            : base(context, "Export IFC for the model.")
        {
        }

        public override bool IsEnabled()
        {
            // Only process 1 may export IFC, unless the client is Standalone, in which case any
            // process number passes. For example, ProcessNum 2 with a non-Standalone client
            // returns false.
            if (Options.ProcessNum != 1 && Options.ClientType != ClientType.Standalone)
                return false;

            return this.IndexJSON != null && this.IndexJSON.IsExportFormatEnabled(IFCFormat);
        }

        public override void Run()
        {
            string folder = Path.Combine(Folders.Root, IFCFormat);
            // The file name is the model file name run through encodeFileName, the same helper
            // that names the staging folders.
            string name = Utility.encodeFileName(Path.GetFileNameWithoutExtension(Options.RvtPath));
            try
            {
                Directory.CreateDirectory(folder);
                // When Export returns false, nothing is reported and no error is raised. The file
                // reported on success is name plus ".ifc" in that folder.
                if (Document.Export(folder, name, new IFCExportOptions()))
                {
                    this.Log.InfoFormat("Exported IFC {0}", name);
                    ReportPartComplete(Path.Combine(folder, name + "." + IFCFormat), new KeyValuePair<string, string>("IFC", "3D"));
                    ReportResourceGroupChangeMessage(folder, new List<string>(), new Dictionary<string, string> { { ".ifc", IFCFormat } });
                }
            }
            catch (Exception ex)
            {
                // This also catches a failure to create the folder, and reports it with the abort
                // error code.
                ReportPartError("Error exporting IFC: " + ex, ErrorCodes.RevitSdk_Abort_Exception);
            }
        }
    }
}
