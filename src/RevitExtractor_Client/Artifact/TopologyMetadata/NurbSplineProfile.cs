/*
 * Converts a Revit NURBS spline into a profile with its degree, knot vector, control points as XYZ
 * triples, and weights.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor.Artifact.TopologyMetadata
{
    public class NurbSplineProfile : CurveProfile
    {
        public NurbSplineProfile(NurbSpline spline) : base(spline)
        {
            Type = ProfileType.NurbSpline;
            Degree = spline.Degree;
            Knots = new List<double>();
            ControlPoints = new List<double[]>();
            Weights = new List<double>();

            // Knots are copied in order with no deduplication, so repeated knot values stay
            // repeated.
            foreach (double knot in spline.Knots)
                Knots.Add(knot);

            foreach (var point in spline.CtrlPoints)
                ControlPoints.Add(new[] { point.X, point.Y, point.Z });

            // When the spline has no weights, Weights stays an empty list rather than null.
            if (spline.Weights != null && spline.Weights.Size > 0)
            {
                foreach (double weight in spline.Weights)
                    Weights.Add(weight);
            }
        }
        public int Degree { get; private set; }
        public List<double> Knots { get; private set; }
        public List<double[]> ControlPoints { get; private set; }
        public List<double> Weights { get; private set; }
    }
}
