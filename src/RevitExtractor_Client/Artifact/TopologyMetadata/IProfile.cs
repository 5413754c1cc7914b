using Newtonsoft.Json;

namespace Autodesk.RevitExtractor.Artifact.TopologyMetadata
{
    /// <summary>
    /// Enum in charge of defining the different types of profiles.
    /// </summary>
    public enum ProfileType
    {
        /// <summary>
        /// Undefined profile type
        /// </summary>
        Undefined = 0,
        /// <summary>
        /// Point profile type
        /// </summary>
        Point = 1,
        /// <summary>
        /// Line profile type
        /// </summary>
        Line = 2,
        /// <summary>
        /// Arc profile type
        /// </summary>
        Arc = 3,
        /// <summary>
        /// Elipse profile type
        /// </summary>
        Ellipse = 4,
        /// <summary>
        /// NurbSpline profile type
        /// </summary>
        NurbSpline = 5,
        /// <summary>
        /// HermiteSpline profile type
        /// </summary>
        HermiteSpline = 6,
        /// <summary>
        /// PolyCurve profile type
        /// </summary>
        PolyCurve = 7,
        /// <summary>
        /// PolyCurveArray profile type
        /// </summary>
        PolyCurveArray = 8
    }

    /// <summary>
    /// Interface defining the different profiles.
    /// </summary>
    public interface IProfile
    {
        /// <summary>
        /// Specifies the profile's type
        /// </summary>
        ProfileType Type { get; set; }
    }

}
