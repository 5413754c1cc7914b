using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System.Diagnostics;

namespace Autodesk.RevitExtractor.Artifact.Levels
{
    /// <summary>
    ///     The class that handles the XYZ property of the Revit element 
    /// </summary>
    [DebuggerDisplay("{X}/{Y}/{Z}")]
    public class Coordinate
    {
        /// <summary>
        /// property to get and set X
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public double X { get; private set; }

        /// <summary>
        /// property to get and set Y
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public double Y { get; private set; }

        /// <summary>
        /// property to get and set Z
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public double Z { get; private set; }

        /// <summary>
        /// There is no null check, so a null xyz throws. The components are copied as they are,
        /// with no unit conversion.
        /// </summary>
        public static Coordinate Get(XYZ xyz)
        {
            return new Coordinate
            {
                X = xyz.X,
                Y = xyz.Y,
                Z = xyz.Z
            };
        }
    }
}
