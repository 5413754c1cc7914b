/*
 * Maps a Revit curve to the matching profile wrapper by testing its runtime type in turn: line,
 * arc, ellipse, Hermite spline, then NURBS spline.
 */
using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor.Artifact.TopologyMetadata
{
    public static class ProfileCurveFactory
    {
        /// <summary>
        /// The first matching cast wins, and each wrapper receives the already cast curve.
        /// </summary>
        public static CurveProfile GetCurveProfile(Curve curve)
        {
            var line = curve as Line;
            if (line != null)
            {
                return new LineProfile(line);
            }

            var arc = curve as Arc;
            if (arc != null)
            {
                return new ArcProfile(arc);
            }

            var ellipse = curve as Autodesk.Revit.DB.Ellipse;
            if (ellipse != null)
            {
                return new EllipseProfile(ellipse);
            }

            var hermiteSpline = curve as HermiteSpline;
            if (hermiteSpline != null)
            {
                return new HermiteSplineProfile(hermiteSpline);
            }

            var nurbSpline = curve as NurbSpline;
            if (nurbSpline != null)
            {
                return new NurbSplineProfile(nurbSpline);
            }

            // Any other curve type, and a null curve, yields null, so callers must check the
            // result.
            return null;
        }
    }
}
