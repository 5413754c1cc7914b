// Stand-in for Revit's geometry types (Autodesk.Revit.DB): Curve and its analytic kinds Line, Arc and Ellipse.
using System;

namespace Autodesk.Revit.DB
{
    // A curve is a point function of a parameter; a bound curve uses [GetEndParameter(0), GetEndParameter(1)] of it.
    // Normalized parameters map [0, 1] onto that range (onto [0, Period] for unbound cyclic curves).
    public abstract class Curve : GeometryObject
    {
        private readonly double startParameter;
        private readonly double endParameter;

        internal Curve(double startParameter, double endParameter, bool isBound)
        {
            this.startParameter = startParameter;
            this.endParameter = endParameter;
            IsBound = isBound;
        }

        public bool IsBound { get; }
        public virtual bool IsCyclic => false;
        public virtual double Period => 0;
        /// <summary>
        /// Revit's Curve also offers an exact Length, Tessellate, Project, Intersect and MakeBound.
        /// This stub offers only this approximation.
        /// </summary>
        public abstract double ApproximateLength { get; }

        public double GetEndParameter(int index)
        {
            CheckBound();
            return index switch
            {
                0 => startParameter,
                1 => endParameter,
                _ => throw new ArgumentOutOfRangeException(nameof(index), "The end index must be 0 or 1."),
            };
        }

        public XYZ GetEndPoint(int index)
        {
            return PointAt(GetEndParameter(index));
        }

        public XYZ Evaluate(double parameter, bool normalized)
        {
            if (!normalized)
            {
                return PointAt(parameter);
            }
            if (IsBound)
            {
                return PointAt(startParameter + parameter * (endParameter - startParameter));
            }
            if (IsCyclic)
            {
                return PointAt(parameter * Period);
            }
            throw new InvalidOperationException("An unbound curve has no normalized parameter.");
        }

        public Curve CreateTransformed(Transform transform)
        {
            return Transformed(transform);
        }

        internal abstract XYZ PointAt(double parameter);
        internal abstract Curve Transformed(Transform transform);

        // Length of a polyline through `segments` + 1 evenly spaced parameters of the bound range.
        internal double PolylineLength(int segments)
        {
            var length = 0.0;
            var previous = PointAt(startParameter);
            for (var i = 1; i <= segments; i++)
            {
                var next = PointAt(startParameter + (endParameter - startParameter) * i / segments);
                length += next.DistanceTo(previous);
                previous = next;
            }
            return length;
        }

        private void CheckBound()
        {
            if (!IsBound)
            {
                throw new InvalidOperationException("The curve is unbound.");
            }
        }

        // Orthonormal pair (x, y) spanning the plane of the given axes: x along xAxis, y the part of yAxis orthogonal to x.
        internal static (XYZ X, XYZ Y) Orthonormalize(XYZ xAxis, XYZ yAxis)
        {
            var x = xAxis.Normalize();
            var y = (yAxis - x * x.DotProduct(yAxis)).Normalize();
            if (x.GetLength() == 0 || y.GetLength() == 0)
            {
                throw new ArgumentException("The axes must be non-zero and not parallel.");
            }
            return (x, y);
        }

        internal static bool IsFullTurn(double startAngle, double endAngle)
        {
            return endAngle - startAngle >= 2 * Math.PI - 1e-9;
        }
    }

    // Parameter = signed distance from the origin along the unit direction; a bound line runs over [0, length].
    public class Line : Curve
    {
        private readonly XYZ origin;
        private readonly XYZ direction;

        private Line(XYZ origin, XYZ direction, double length, bool isBound) : base(0, length, isBound)
        {
            this.origin = origin;
            this.direction = direction;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            var length = endpoint1.DistanceTo(endpoint2);
            // Only end points closer together than 1e-9 are rejected here. Revit also rejects
            // lines shorter than its short-curve tolerance (Application.ShortCurveTolerance).
            if (length < 1e-9)
            {
                throw new ArgumentException("The end points of a line must be distinct.");
            }
            return new Line(endpoint1, (endpoint2 - endpoint1) / length, length, true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            var unit = direction.Normalize();
            if (unit.GetLength() == 0)
            {
                throw new ArgumentException("The direction of a line must be non-zero.", nameof(direction));
            }
            return new Line(origin, unit, 0, false);
        }

        public override double ApproximateLength => IsBound ? GetEndParameter(1) : double.PositiveInfinity;

        internal override XYZ PointAt(double parameter)
        {
            return origin + direction * parameter;
        }

        internal override Curve Transformed(Transform transform)
        {
            return IsBound
                ? CreateBound(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)))
                : CreateUnbound(transform.OfPoint(origin), transform.OfVector(direction));
        }
    }

    // Point(angle) = Center + Radius * (cos(angle) * XDirection + sin(angle) * YDirection), Normal = XDirection x YDirection.
    // A sweep of a full turn or more makes an unbound circle.
    public class Arc : Curve
    {
        private Arc(XYZ center, double radius, XYZ xAxis, XYZ yAxis, double startAngle, double endAngle, bool isBound)
            : base(startAngle, endAngle, isBound)
        {
            Center = center;
            Radius = radius;
            XDirection = xAxis;
            YDirection = yAxis;
            Normal = xAxis.CrossProduct(yAxis);
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ Normal { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }

        public override bool IsCyclic => true;
        public override double Period => 2 * Math.PI;

        public override double ApproximateLength =>
            Radius * (IsBound ? GetEndParameter(1) - GetEndParameter(0) : 2 * Math.PI);

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (radius <= 0)
            {
                throw new ArgumentException("The radius must be positive.", nameof(radius));
            }
            if (endAngle <= startAngle)
            {
                throw new ArgumentException("The end angle must be greater than the start angle.", nameof(endAngle));
            }
            // Axes that are not unit length or not orthogonal are accepted here and
            // orthonormalized. Revit requires unit, mutually orthogonal axes and throws otherwise.
            var (x, y) = Orthonormalize(xAxis, yAxis);
            return IsFullTurn(startAngle, endAngle)
                ? new Arc(center, radius, x, y, 0, 2 * Math.PI, false)
                : new Arc(center, radius, x, y, startAngle, endAngle, true);
        }

        // The arc of the circle through the three points that starts at end0, passes pointOnArc and ends at end1.
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            var a = end0 - pointOnArc;
            var b = end1 - pointOnArc;
            var axb = a.CrossProduct(b);
            var denominator = 2 * axb.DotProduct(axb);
            if (denominator < 1e-18)
            {
                throw new ArgumentException("The three points are collinear or coincident.");
            }
            var center = pointOnArc + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(axb) / denominator;
            // Going end0 -> pointOnArc -> end1 turns counterclockwise about this normal.
            var normal = (pointOnArc - end0).CrossProduct(end1 - pointOnArc).Normalize();
            var x = (end0 - center).Normalize();
            var y = normal.CrossProduct(x);
            var radius = end0.DistanceTo(center);
            var toEnd = end1 - center;
            var endAngle = Math.Atan2(toEnd.DotProduct(y), toEnd.DotProduct(x));
            if (endAngle <= 0)
            {
                endAngle += 2 * Math.PI;
            }
            return new Arc(center, radius, x, y, 0, endAngle, true);
        }

        internal override XYZ PointAt(double parameter)
        {
            return Center + (XDirection * Math.Cos(parameter) + YDirection * Math.Sin(parameter)) * Radius;
        }

        // Exact for maps that scale both axes alike (rigid motions, uniform scaling, mirrors); any other map gives an ellipse.
        internal override Curve Transformed(Transform transform)
        {
            var x = transform.OfVector(XDirection);
            var y = transform.OfVector(YDirection);
            var center = transform.OfPoint(Center);
            double start = IsBound ? GetEndParameter(0) : 0, end = IsBound ? GetEndParameter(1) : 2 * Math.PI;
            var lx = x.GetLength();
            var ly = y.GetLength();
            if (Math.Abs(lx - ly) <= 1e-9 * Math.Max(lx, ly) && Math.Abs(x.DotProduct(y)) <= 1e-9 * lx * ly)
            {
                return Create(center, Radius * lx, start, end, x, y);
            }
            return Ellipse.CreateCurve(center, Radius * lx, Radius * ly, x, y, start, end);
        }
    }

    // Point(t) = Center + RadiusX * cos(t) * XDirection + RadiusY * sin(t) * YDirection, Normal = XDirection x YDirection.
    // A parameter range of a full turn or more makes an unbound (closed) ellipse.
    public class Ellipse : Curve
    {
        private Ellipse(XYZ center, double radiusX, double radiusY, XYZ xDirection, XYZ yDirection,
            double startParameter, double endParameter, bool isBound)
            : base(startParameter, endParameter, isBound)
        {
            Center = center;
            RadiusX = radiusX;
            RadiusY = radiusY;
            XDirection = xDirection;
            YDirection = yDirection;
            Normal = xDirection.CrossProduct(yDirection);
        }

        public XYZ Center { get; }
        public double RadiusX { get; }
        public double RadiusY { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal { get; }

        public override bool IsCyclic => true;
        public override double Period => 2 * Math.PI;

        // Polyline through 1024 points of the range (relative error well below 1e-5).
        public override double ApproximateLength => IsBound
            ? PolylineLength(1024)
            : new Ellipse(Center, RadiusX, RadiusY, XDirection, YDirection, 0, 2 * Math.PI, true).PolylineLength(1024);

        public static Ellipse CreateCurve(XYZ center, double radiusX, double radiusY, XYZ xDirection, XYZ yDirection,
            double startParameter, double endParameter)
        {
            if (radiusX <= 0 || radiusY <= 0)
            {
                throw new ArgumentException("The radii must be positive.");
            }
            if (endParameter <= startParameter)
            {
                throw new ArgumentException("The end parameter must be greater than the start parameter.", nameof(endParameter));
            }
            // As in Arc.Create, the directions are orthonormalized here, whereas Revit requires
            // unit, orthogonal directions and throws otherwise.
            var (x, y) = Orthonormalize(xDirection, yDirection);
            return IsFullTurn(startParameter, endParameter)
                ? new Ellipse(center, radiusX, radiusY, x, y, 0, 2 * Math.PI, false)
                : new Ellipse(center, radiusX, radiusY, x, y, startParameter, endParameter, true);
        }

        internal override XYZ PointAt(double parameter)
        {
            return Center + XDirection * (RadiusX * Math.Cos(parameter)) + YDirection * (RadiusY * Math.Sin(parameter));
        }

        // Exact when the map keeps the two axes orthogonal (rigid motions, uniform scaling, scaling along the axes).
        internal override Curve Transformed(Transform transform)
        {
            var x = transform.OfVector(XDirection);
            var y = transform.OfVector(YDirection);
            double start = IsBound ? GetEndParameter(0) : 0, end = IsBound ? GetEndParameter(1) : 2 * Math.PI;
            return CreateCurve(transform.OfPoint(Center), RadiusX * x.GetLength(), RadiusY * y.GetLength(), x, y, start, end);
        }
    }
}
