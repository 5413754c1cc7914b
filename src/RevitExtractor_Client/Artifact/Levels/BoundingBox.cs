using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System.Diagnostics;

namespace Autodesk.RevitExtractor.Artifact.Levels
{
    /// <summary>
    ///     Class that contains the information of the BB of Revit element
    /// </summary>
    [DebuggerDisplay("{Min.X}/{Min.Y}/{Min.Z} -> {Max.X}/{Max.Y}/{Max.Z}")]
    public class BoundingBox : IBoundingBox
    {
        /// <summary>
        /// property to get and set min
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public Coordinate Min { get; protected set; }

        /// <summary>
        /// property to get and set max
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public Coordinate Max { get; protected set; }

        /// <summary>
        /// property to get and set transform
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double[] Transform { get; protected set; }

        /// <summary>
        /// method to create BoundingBox from bounding box
        /// </summary>
        /// <param name="boundingBox"></param>
        /// <returns></returns>
        public static BoundingBox Get(BoundingBoxXYZ boundingBox)
        {
            // A null input gives null, not an empty box, so callers must check the result.
            if (boundingBox == null)
                return null;

            // Only Min and Max are copied here. Transform stays null, and NullValueHandling.Ignore
            // then leaves it out of the JSON.
            return new BoundingBox
            {
                Min = Coordinate.Get(boundingBox.Min),
                Max = Coordinate.Get(boundingBox.Max)
            };
        }

        /// <summary>
        /// method to create BoundingBox (with Transform) from bounding box
        /// </summary>
        /// <param name="boundingBox"></param>
        /// <returns></returns>
        public static BoundingBox GetWithTransform(BoundingBoxXYZ boundingBox)
        {
            // Going through Get means a null box returns before boundingBox.Transform is read.
            var bbox = Get(boundingBox);
            if (bbox == null)
            {
                return null;
            }

            // Only this path fills Transform; boxes made by Get never carry one.
            bbox.Transform = RevitTransformToJson.To4x3Matrix(boundingBox.Transform, false);
            return bbox;
        }
    }
}
