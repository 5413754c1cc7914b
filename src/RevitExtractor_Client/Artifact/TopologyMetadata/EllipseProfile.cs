/*
 * Converts a Revit ellipse into a profile with its center, normal, both in-plane axis directions
 * and its two radii, all as plain arrays.
 */
using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor.Artifact.TopologyMetadata
{
    public class EllipseProfile : CurveProfile
    {
        public EllipseProfile(Ellipse ellipse) : base(ellipse)
        {
            Type = ProfileType.Ellipse;
            Origin = new[] { ellipse.Center.X, ellipse.Center.Y, ellipse.Center.Z };
            Normal = new[] { ellipse.Normal.X, ellipse.Normal.Y, ellipse.Normal.Z };
            XDirection = new[] { ellipse.XDirection.X, ellipse.XDirection.Y, ellipse.XDirection.Z };
            YDirection = new[] { ellipse.YDirection.X, ellipse.YDirection.Y, ellipse.YDirection.Z };
            // RadiusX, measured along XDirection, is stored as MajorRadius and RadiusY as
            // MinorRadius, copied as given without comparing them.
            MajorRadius = ellipse.RadiusX;
            MinorRadius = ellipse.RadiusY;
        }

        public double MinorRadius { get; private set; }
        public double MajorRadius { get; private set; }
        public double[] Origin { get; private set; }
        public double[] Normal { get; private set; }
        public double[] XDirection { get; private set; }
        public double[] YDirection { get; private set; }
    }
}
