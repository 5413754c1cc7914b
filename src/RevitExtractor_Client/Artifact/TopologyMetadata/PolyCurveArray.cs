/*
 * A profile that groups other profiles in a list; it starts empty and its callers fill it.
 */
using System.Collections.Generic;

namespace Autodesk.RevitExtractor.Artifact.TopologyMetadata
{
    public class PolyCurveArray : IProfile
    {
        public PolyCurveArray()
        {
            Curves = new List<IProfile>();
        }

        public List<IProfile> Curves { get; private set; }
        public ProfileType Type { get; set; } = ProfileType.PolyCurveArray;
    }
}
