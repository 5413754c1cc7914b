// Replaces the maker's library ExtractorToolkitInterop: the resource files (property database, reports, per-view files)
// that go into the bubble, alone or grouped by folder.
using System.Collections.Generic;

namespace ExtractorToolkitInterop
{
    public class ResourceNodeInfomation
    {
        // isSubBubble: the resource gets a sub-bubble of its own folder (CreateSubBubbleTask groups those by folder).
        public ResourceNodeInfomation(string name, string path, string role, string mimeType, bool isSubBubble)
        {
            Name = name;
            BubbleURN = path;
            Role = role;
            MimeType = mimeType;
            IsSubBubble = isSubBubble;
        }

        public string Name { get; set; }
        public string BubbleURN { get; set; }   // the file's path (or an urn: for a cloud resource)
        public string Role { get; set; }
        public string MimeType { get; set; }
        public bool IsSubBubble { get; set; }
        public string Status { get; set; }
    }

    public class ResourceNodeInformationGroup
    {
        public string DirectoryPath { get; set; }
        public IList<ResourceNodeInfomation> InfoList { get; set; } = new List<ResourceNodeInfomation>();
    }
}
