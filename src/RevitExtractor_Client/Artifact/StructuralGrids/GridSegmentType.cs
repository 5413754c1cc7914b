using Newtonsoft.Json;

namespace Autodesk.RevitExtractor.Artifact.StructuralGrids
{
    /// <summary>
    /// The GridSegmentType enumerable defines the types of grid segments
    /// </summary>
    public enum GridSegmentType
    {
        /// <summary>
        /// Line segment type
        /// </summary>
        Line = 1,
        /// <summary>
        /// Arc segment type
        /// </summary>
        Arc = 2
    }
}
