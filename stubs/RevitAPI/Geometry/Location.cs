// Stand-in for Revit's geometry types (Autodesk.Revit.DB): Location and its kinds LocationPoint and LocationCurve.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Empty in this stub, unlike Revit's Location, which also offers Move and Rotate.
    /// </summary>
    public class Location
    {
    }

    // Rotation: angle in radians about the Z axis through Point.
    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point, double rotation)
        {
            Point = point;
            Rotation = rotation;
        }

        public XYZ Point { get; }
        public double Rotation { get; }
    }

    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve)
        {
            Curve = curve;
        }

        public Curve Curve { get; }
    }
}
