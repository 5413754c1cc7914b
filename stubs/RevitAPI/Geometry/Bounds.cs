// Stand-in for Revit's geometry types (Autodesk.Revit.DB): BoundingBoxXYZ, BoundingBoxUV and Outline.
using System;

namespace Autodesk.Revit.DB
{
    // Min/Max are in the box's own coordinates; Transform maps them to model coordinates.
    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV);
            Max = new UV(maxU, maxV);
        }

        public UV Min { get; }
        public UV Max { get; }
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            MinimumPoint = minimumPoint;
            MaximumPoint = maximumPoint;
        }

        public Outline(Outline source)
        {
            MinimumPoint = source.MinimumPoint;
            MaximumPoint = source.MaximumPoint;
        }

        public XYZ MinimumPoint { get; private set; }
        public XYZ MaximumPoint { get; private set; }

        // Grows the box so that it contains the point.
        public void AddPoint(XYZ point)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
        }
    }
}
