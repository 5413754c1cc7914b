/*
 * Wraps an element reference together with the corners of that element's bounding box, and lists
 * such wrappers for the scope-box category of a document.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.RevitExtractor.Artifact.Levels
{
    public class ScopeBox : ElementReference<Element>, IBoundingBox
    {
        /// <summary>
        /// bbox must be non-null, because both corners are read from it; Get checks this before
        /// calling.
        /// </summary>
        public ScopeBox(Element element, BoundingBoxXYZ bbox) : base(element)
        {
            Max = Coordinate.Get(bbox.Max);
            Min = Coordinate.Get(bbox.Min);
        }

        [JsonProperty(Required = Required.Always)]
        public Coordinate Max { get; }

        [JsonProperty(Required = Required.Always)]
        public Coordinate Min { get; }

        public static ScopeBox Get(Element element)
        {
            // Passing null asks for the model bounding box; a null element or an element without
            // one yields null.
            var bbox = element?.get_BoundingBox(null);
            if (bbox != null && element != null)
            {
                return new ScopeBox(element, bbox);
            }

            return null;
        }

        /// <summary>
        /// The query is lazy and unfiltered, so elements without a bounding box appear as null
        /// entries.
        /// </summary>
        public static IEnumerable<ScopeBox> GetScopeBoxes(Document document) => new FilteredElementCollector(document)
            .OfCategory(BuiltInCategory.OST_VolumeOfInterest)
            .Select(Get);
    }
}
