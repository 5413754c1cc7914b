// Stand-in for Revit's geometry types (Autodesk.Revit.DB): XYZ (immutable 3D point/vector) and UV (2D point).
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Unlike Revit's XYZ, this stub has no indexer and no Divide, AngleTo, IsZeroLength or
    /// IsUnitLength. Division is available only through operator /.
    /// </summary>
    public class XYZ
    {
        private const double DefaultTolerance = 1e-9;

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public double GetLength()
        {
            return Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        // A zero-length vector stays zero.
        public XYZ Normalize()
        {
            var length = GetLength();
            return length == 0 ? Zero : new XYZ(X / length, Y / length, Z / length);
        }

        public XYZ Add(XYZ source) => this + source;
        public XYZ Subtract(XYZ source) => this - source;
        public XYZ Negate() => -this;
        public XYZ Multiply(double value) => this * value;

        public double DotProduct(XYZ source)
        {
            return X * source.X + Y * source.Y + Z * source.Z;
        }

        public XYZ CrossProduct(XYZ source)
        {
            return new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        }

        public double DistanceTo(XYZ source)
        {
            return (this - source).GetLength();
        }

        public bool IsAlmostEqualTo(XYZ source)
        {
            return IsAlmostEqualTo(source, DefaultTolerance);
        }

        public bool IsAlmostEqualTo(XYZ source, double tolerance)
        {
            return source != null && DistanceTo(source) <= tolerance;
        }

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double value) => new XYZ(a.X * value, a.Y * value, a.Z * value);
        public static XYZ operator *(double value, XYZ a) => a * value;
        public static XYZ operator /(XYZ a, double value) => new XYZ(a.X / value, a.Y / value, a.Z / value);

        public override string ToString()
        {
            return FormattableString.Invariant($"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})");
        }
    }

    public class UV
    {
        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }
        public double V { get; }

        public override string ToString()
        {
            return FormattableString.Invariant($"({U:0.000000000}, {V:0.000000000})");
        }
    }
}
