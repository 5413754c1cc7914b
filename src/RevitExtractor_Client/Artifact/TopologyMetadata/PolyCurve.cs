/*
 * Wraps a Revit CurveArray as a list of curve profiles, converting each curve through
 * ProfileCurveFactory.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor.Artifact.TopologyMetadata
{

    public class PolyCurve : IProfile
    {
        public PolyCurve(CurveArray curveArray)
        {
            Curves = new List<CurveProfile>();
            // The list keeps the array's order and holds one entry per curve, whatever the factory
            // returns for it.
            foreach (Curve curve in curveArray)
            {
                var curveElement = ProfileCurveFactory.GetCurveProfile(curve);
                Curves.Add(curveElement);
            }
        }

        public List<CurveProfile> Curves { get; private set; }
        public ProfileType Type { get; set; } = ProfileType.PolyCurve;
    }
}
