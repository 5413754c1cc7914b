// Replaces the maker's library ExtractorToolkitInterop: the information on each exported view (geometry node) that goes
// into the bubble, serialized with Newtonsoft as the properties are.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ExtractorToolkitInterop
{
    public enum GeometryNodeStatus
    {
        Pending,    // not exported yet
        Ok,
        Success,
        Failed,
    }

    public class GeometryNodeInformation
    {
        private List<GeometryNodeMessage> messages = new List<GeometryNodeMessage>();

        public GeometryNodeInformation()
        {
        }

        protected GeometryNodeInformation(string displayName, string title, string displayStyle, long id, string uniqueId,
            List<string> phaseNames, List<string> phaseIds, List<string> viewSets)
        {
            ViewName = displayName;
            Title = title;
            DisplayStyle = displayStyle;
            Id = id;
            UniqueId = uniqueId;
            PhaseNames = phaseNames;
            PhaseIds = phaseIds;
            ViewSets = viewSets;
        }

        public long Id { get; set; }
        public string UniqueId { get; set; }
        public string ViewName { get; set; }        // display name
        public string Title { get; set; }
        public string DisplayStyle { get; set; }
        public List<string> PhaseNames { get; set; }
        public List<string> PhaseIds { get; set; }
        public List<string> ViewSets { get; set; }
        public string CategoryName { get; set; }
        public string TypeName { get; set; }
        public string ViewType { get; set; }
        public string FilePath { get; set; }
        public GeometryNodeStatus Status { get; set; }
        public long ExposedTime { get; set; }       // milliseconds spent exporting
        public IList<GeometryNodeMessage> Messages => messages;

        // The view's thumbnail sits beside its exported file: FilePath with the extension replaced by ".png"
        // (x.svf -> x.png, x.dwfx -> x.png, preview.png -> preview.png); null while FilePath is null.
        public string ThumbnailFile => FilePath == null ? null : Path.ChangeExtension(FilePath, ".png");

        public static string JSONStringify(GeometryNodeInformation info)
        {
            return JsonConvert.SerializeObject(info);
        }

        // A copy of the same class with its own lists.
        public GeometryNodeInformation Clone()
        {
            var copy = (GeometryNodeInformation)MemberwiseClone();
            copy.messages = new List<GeometryNodeMessage>(messages);
            copy.PhaseNames = PhaseNames == null ? null : new List<string>(PhaseNames);
            copy.PhaseIds = PhaseIds == null ? null : new List<string>(PhaseIds);
            copy.ViewSets = ViewSets == null ? null : new List<string>(ViewSets);
            copy.CopyLists();
            return copy;
        }

        protected virtual void CopyLists()
        {
        }
    }

    public class View2DInformation : GeometryNodeInformation
    {
        public View2DInformation()
        {
        }

        public View2DInformation(string displayName, string title, string displayStyle, long id, string uniqueId,
            List<string> phaseNames, List<string> phaseIds, List<string> viewSets)
            : base(displayName, title, displayStyle, id, uniqueId, phaseNames, phaseIds, viewSets)
        {
        }

        public string LevelName { get; set; }
        public int LevelNumber { get; set; }
        public double[] Placement { get; set; }     // view-to-model transform, 16 numbers

        protected override void CopyLists()
        {
            Placement = (double[])Placement?.Clone();
        }
    }

    public class View3DInformation : GeometryNodeInformation
    {
        private List<CameraInformation> cameras = new List<CameraInformation>();

        public View3DInformation()
        {
        }

        // uniqueId: the view's guid key (its unique id, or the generated guid of a created / master view).
        public View3DInformation(string displayName, string title, string displayStyle, long id, string uniqueId,
            List<string> phaseNames, List<string> phaseIds, List<string> viewSets)
            : base(displayName, title, displayStyle, id, uniqueId, phaseNames, phaseIds, viewSets)
        {
        }

        public IList<CameraInformation> Cameras => cameras;
        public bool IsMasterView { get; set; }
        public bool IsSimplified { get; set; }
        public List<double> SectionBox { get; set; }            // min xyz, max xyz
        public List<double> SectionBoxTransform { get; set; }   // 16 numbers, column by column
        public string SubFolderName { get; set; }

        protected override void CopyLists()
        {
            cameras = new List<CameraInformation>(cameras);
            SectionBox = SectionBox == null ? null : new List<double>(SectionBox);
            SectionBoxTransform = SectionBoxTransform == null ? null : new List<double>(SectionBoxTransform);
        }
    }

    // A node of the AEC data model bubble.
    public class AECDMBubbleNodeInfo : GeometryNodeInformation
    {
    }

    public class CameraInformation
    {
    }
}
