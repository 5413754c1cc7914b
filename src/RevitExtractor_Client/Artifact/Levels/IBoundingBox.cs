using Newtonsoft.Json;

namespace Autodesk.RevitExtractor.Artifact.Levels
{
    /// <summary>
    /// Interface defining the bounding box information.
    /// </summary>
    public interface IBoundingBox
    {
        /// <summary>
        /// Get the bounding box' maximum coordinates
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        Coordinate Max { get; }

        /// <summary>
        /// Get the bounding box' minimum coordinates
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        Coordinate Min { get; }
    }

}
