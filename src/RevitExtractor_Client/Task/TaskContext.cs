/*
 * Carries the per-run inputs and the shared results that extraction tasks read and fill in: the
 * document, options, index data, extraction status and result lists. ViewsInformation is the
 * shared list of view records, and Get2DViews and Get3DViews filter it by concrete type.
 */
using System.Collections.Generic;
using Autodesk.ExtractorUtility;
using Autodesk.Revit.DB;
using ExtractorToolkitInterop;

namespace Autodesk.RevitExtractor.Task
{
    /// <summary>
    /// The context class that holds all the necessary inputs to run a single task.
    /// </summary>
    public class TaskContext
    {
        public TaskContext(
            Document doc, 
            ConvertionOptions option, 
            string modelID,
            IndexJson indexJson,
            ExtractionStatus extractionStatus)
        {
            Document = doc;
            Options = option;
            ModelID = modelID;
            IndexJSON = indexJson;
            ExtractionStatus = extractionStatus;

            // Staging folders are derived once, from the output directory and the output root in
            // the options.
            StagingFolders = new FolderStructure(option.outdir, option.outdirRoot);
            ViewsInformation = new List<GeometryNodeInformation>();
            Created3DView = false;

            SubBubbleResourceNodes = new List<ResourceNodeInfomation>();
        }

        public bool Created3DView { get; set; }

        public Document Document { get; }

        public ConvertionOptions Options { get; }

        public string ModelID { get; }

        public IndexJson IndexJSON { get; }

        public ExtractionStatus ExtractionStatus { get; }

        /// <summary>
        /// Read through ExtractionStatus on every access rather than stored here.
        /// </summary>
        public IPCClient IPCClient => ExtractionStatus.IPCClient;

        public FolderStructure StagingFolders { get; }

        public IList<GeometryNodeInformation> ViewsInformation { get; }

        public IList<ResourceNodeInfomation> SubBubbleResourceNodes { get; }


        /// <summary>
        /// Returns a new list on each call, keeping the order of ViewsInformation.
        /// </summary>
        public IList<View2DInformation> Get2DViews()
        {
            List<View2DInformation> views = new List<View2DInformation>();
            foreach (GeometryNodeInformation viewinfo in ViewsInformation)
            {
                View2DInformation tempView = viewinfo as View2DInformation;
                if (tempView != null)
                {
                    views.Add(tempView);
                }
            }
            return views;
        }

        /// <summary>
        /// Get a list of 3D view information.
        /// </summary>
        public IList<View3DInformation> Get3DViews()
        {
            // The returned list is new, but its items are the same objects as in ViewsInformation,
            // so changes made to them, such as SVFTask setting Status, are visible to every later
            // reader.
            List<View3DInformation> views = new List<View3DInformation>();
            foreach (GeometryNodeInformation viewinfo in ViewsInformation)
            {
                View3DInformation tempView = viewinfo as View3DInformation;
                if (tempView != null)
                {
                    views.Add(tempView);
                }
            }
            return views;
        }
    }
}
