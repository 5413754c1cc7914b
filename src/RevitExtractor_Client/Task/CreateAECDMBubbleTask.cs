using Autodesk.ExtractorUtility;
using ExtractorToolkitInterop;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Autodesk.RevitExtractor.Task
{
    /// <summary>
    /// This task create aecdm json files for bubble creation
    /// </summary>
    public class CreateAECDMBubbleTask : AbstractTask
    {
        /// <summary>
        /// Task Constructor
        /// </summary>
        /// <param name="context"></param>
        public CreateAECDMBubbleTask(TaskContext context) : base(context, "Create AECDM bubble json files")
        { }

        /// <summary>
        /// Check if this task is enabled
        /// </summary>
        /// <returns>True if enabled, otherwise false</returns>
        public override bool IsEnabled()
        {
            return true;
        }

        /// <summary>
        /// Report the AECDM bubble node and resource information
        /// </summary>
        public override void Run()
        {
            // ViewsInformation can hold entries of other types. The cast yields null for those,
            // and the filter keeps only bubble node info.
            var bubbleNodeInfoList = Context
                .ViewsInformation
                .Select(item => item as AECDMBubbleNodeInfo)
                .Where(item => item != null)
                .ToList();

            // Create property.bubble.json and resource.bubble.json only when
            // there is bubble node info or resource node info
            if (!Context.SubBubbleResourceNodes.Any() && !bubbleNodeInfoList.Any())
            {
                // Nothing is reported when both lists are empty. If only one is empty, it is still
                // sent, as an empty list.
                return;
            }

            // The resource nodes are paired with the resource folder so the serialized group
            // carries its directory.
            var resourceGroup = new ResourceNodeInformationGroup()
            {
                DirectoryPath = Folders.ResourceFolder,
                InfoList = Context.SubBubbleResourceNodes
            };

            var statusMsg = new StatusReportMsg()
            {
                Message = "DSM__AECDMBubbleInformation",
                FileProps = new Dictionary<string, string>()
                {
                    { "AECDM-BubbleInfo", JsonSerializer.Stringify(bubbleNodeInfoList) },
                    { "AECDM-Resource", JsonSerializer.Stringify(resourceGroup) }
                }
            };

            // Both payloads go in a single status message, under separate FileProps keys.
            ReportPartStatusChanged(statusMsg);
        }
    }
}
