/*
 * Opens the model named by the options through the static RevitApplication and either runs the
 * task pipeline or reports the model's external references. In both cases the document is closed
 * without saving. RevitApplication must be set before either method is called, and Convert also
 * reads the static IndexJson. Convert packs the document, options, model name, IndexJson and
 * status into a TaskContext for TaskManager. TaskManager's events are re-raised through this
 * exporter's own OnPartComplete and OnPartStatusChanged, so listeners subscribe here.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ExtractorUtility;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.RevitExtractor.Task;
using log4net;

namespace Autodesk.RevitExtractor
{
    /// <summary>
    /// Opens the model in the Revit Core Engine and runs the extraction tasks on it.
    /// </summary>
    public class RvtExporter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RvtExporter));

        private readonly ConvertionOptions m_options;
        private readonly ExtractionStatus m_extractionStatus;

        public RvtExporter(ConvertionOptions options, ExtractionStatus extractionStatus)
        {
            m_options = options;
            m_extractionStatus = extractionStatus;
        }

        public static IndexJson IndexJson { get; set; }

        public static Autodesk.Revit.ApplicationServices.Application RevitApplication { get; set; }

        public static Product RevitProduct { get; set; }

        public event PartCompleteDelegate OnPartComplete;

        public event PartStatusChanged OnPartStatusChanged;

        public void Convert()
        {
            // The document is opened before the try, so if opening throws there is nothing to
            // close.
            Document document = RevitApplication.OpenDocumentFile(m_options.RvtPath);
            try
            {
                var context = new TaskContext(document, m_options, Path.GetFileNameWithoutExtension(m_options.RvtPath), IndexJson, m_extractionStatus);
                using (var taskManager = new TaskManager(context))
                {
                    // The lambdas read this exporter's events only when TaskManager raises its
                    // own, so a handler added to the exporter after BuildTasks still receives the
                    // reports. With no listener, ?. skips the call.
                    taskManager.OnPartComplete += (path, fileProps) => OnPartComplete?.Invoke(path, fileProps);
                    taskManager.OnPartStatusChanged += msg => OnPartStatusChanged?.Invoke(msg);
                    // Tasks are built before Run. The using block disposes the manager when Run
                    // returns or throws, and that happens before the finally closes the document.
                    taskManager.BuildTasks();
                    taskManager.Run();
                }
            }
            finally
            {
                // Passing false closes without saving, so the model file is left unchanged. This
                // runs even when a task throws.
                document.Close(false);
            }
        }

        /// <summary>
        /// Reports the external references of the model (name, type, saved path, status) to the main process.
        /// </summary>
        public void ExportDesignXREFDescription()
        {
            Document document = RevitApplication.OpenDocumentFile(m_options.RvtPath);
            try
            {
                var xrefs = new List<Dictionary<string, string>>();
                foreach (var id in ExternalFileUtils.GetAllExternalFileReferences(document))
                {
                    var reference = ExternalFileUtils.GetExternalFileReference(document, id);
                    // GetAbsolutePath gives a ModelPath, which is turned into a user-visible
                    // string; its last segment becomes the name, so C:\Links\Site.rvt gives
                    // Site.rvt.
                    var path = ModelPathUtils.ConvertModelPathToUserVisiblePath(reference.GetAbsolutePath());
                    xrefs.Add(new Dictionary<string, string>
                    {
                        ["name"] = Path.GetFileName(path),
                        ["type"] = reference.ExternalFileReferenceType.ToString(),
                        ["path"] = path,
                        ["status"] = reference.GetLinkedFileStatus().ToString(),
                    });
                }
                Log.InfoFormat("Design xrefs: {0}", xrefs.Count);
                // All references go out in one status message whose value is the serialized list.
                // A model with no references still sends the message, with an empty list.
                OnPartStatusChanged?.Invoke(new StatusReportMsg
                {
                    Message = "DSM_DesignXREFDescription",
                    FileProps = new Dictionary<string, string> { ["value"] = JsonSerializer.Stringify(xrefs) },
                });
            }
            finally
            {
                document.Close(false);
            }
        }
    }
}
