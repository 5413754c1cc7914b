/*
 * Converts a Revit Hermite spline into a profile listing its periodic flag, tangents and control
 * points, each as an XYZ triple in the order the spline returns them.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor.Artifact.TopologyMetadata
{
    public class HermiteSplineProfile : CurveProfile
    {
        public HermiteSplineProfile(HermiteSpline spline) : base(spline)
        {
            Type = ProfileType.HermiteSpline;
            IsPeriodic = spline.IsPeriodic;
            Tangents = new List<double[]>();
            ControlPoints = new List<double[]>();

            foreach (var tangent in spline.Tangents)
                Tangents.Add(new[] {tangent.X, tangent.Y, tangent.Z});

            foreach (var point in spline.ControlPoints)
                ControlPoints.Add(new[] {point.X, point.Y, point.Z});
        }

        public bool IsPeriodic { get; private set; }
        public List<double[]> Tangents { get; private set; }
        public List<double[]> ControlPoints { get; private set; }
    }
}
