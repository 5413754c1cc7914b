/*
 * Groups the sub-bubble resource nodes collected in the context by the directory of their bubble
 * path. It then sends one DSM_DocumentResource_GROUP message per directory, the same message
 * ReportResourceGroupChangeMessage builds from files on disk. The task is always enabled and does
 * nothing when no nodes were collected.
 */
using Autodesk.ExtractorUtility;
using ExtractorToolkitInterop;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Autodesk.RevitExtractor.Task
{
    public class CreateSubBubbleTask : AbstractTask
    {
        public CreateSubBubbleTask(TaskContext context) : base(context, "Create sub-bubble json files")
        {
        }

        public override bool IsEnabled()
        {
            return true;
        }

        public override void Run()
        {
            if (!Context.SubBubbleResourceNodes.Any())
            {
                return;
            }

            Dictionary<string, IList<ResourceNodeInfomation>> resourceSubBubbleDict = new Dictionary<string, IList<ResourceNodeInfomation>>();
            foreach (var resourceNodeInfomation in Context.SubBubbleResourceNodes)
            {
                var bubbleURN = resourceNodeInfomation.BubbleURN;
                // Nodes with no bubble path, or with a path starting with "urn:", are skipped, so
                // only file-style paths are grouped.
                if (string.IsNullOrEmpty(bubbleURN) || bubbleURN.StartsWith("urn:"))
                {
                    continue;
                }
                // Nodes in the same folder share a key, for example "out/sub/one.json" and
                // "out/sub/two.json". GetDirectoryName returns null for a root path, and such
                // nodes are skipped.
                bubbleURN = Path.GetDirectoryName(resourceNodeInfomation.BubbleURN);
                if (bubbleURN == null)
                {
                    continue;
                }
                // Within each group, nodes keep the order in which they were collected.
                if (resourceSubBubbleDict.TryGetValue(bubbleURN, out var resourceSubBubbleList))
                {
                    resourceSubBubbleList.Add(resourceNodeInfomation);
                }
                else
                {
                    resourceSubBubbleDict.Add(bubbleURN, new List<ResourceNodeInfomation> {resourceNodeInfomation});
                }
            }
            foreach (var pair in resourceSubBubbleDict)
            {
                // InfoList is set to the grouped list itself, not a copy of it.
                var resourceNodeInformationGroup = new ResourceNodeInformationGroup
                {
                    DirectoryPath = pair.Key,
                    InfoList = pair.Value
                };
                var statusReportMsg = new StatusReportMsg
                {
                    Message = "DSM_DocumentResource_GROUP",
                    FileProps = new Dictionary<string, string>
                    {
                        ["value"] = JsonSerializer.Stringify(resourceNodeInformationGroup)
                    },
                };
                ReportPartStatusChanged(statusReportMsg);
            }
        }
    }
}
