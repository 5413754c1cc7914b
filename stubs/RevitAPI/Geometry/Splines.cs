// Stand-in for Revit's geometry types (Autodesk.Revit.DB): HermiteSpline, NurbSpline and DoubleArray.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    // Cubic Hermite interpolation of the control points with uniform parameters: control point i sits at parameter i,
    // so the range is [0, n - 1] ([0, n] when periodic: the last segment closes back to the first point).
    // Tangents are finite differences of the control points: (P[i+1] - P[i-1]) / 2 inside (Catmull-Rom),
    // one-sided differences at the ends of an open spline, wrapped around for a periodic one.
    public class HermiteSpline : Curve
    {
        private readonly List<XYZ> points;
        private readonly List<XYZ> tangents;

        private HermiteSpline(List<XYZ> points, bool periodic)
            : base(0, periodic ? points.Count : points.Count - 1, true)
        {
            this.points = points;
            IsPeriodic = periodic;
            var n = points.Count;
            tangents = new List<XYZ>(n);
            for (var i = 0; i < n; i++)
            {
                if (periodic)
                {
                    tangents.Add((points[(i + 1) % n] - points[(i + n - 1) % n]) / 2);
                }
                else if (i == 0)
                {
                    tangents.Add(points[1] - points[0]);
                }
                else if (i == n - 1)
                {
                    tangents.Add(points[n - 1] - points[n - 2]);
                }
                else
                {
                    tangents.Add((points[i + 1] - points[i - 1]) / 2);
                }
            }
        }

        public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic)
        {
            if (controlPoints == null || controlPoints.Count < (periodic ? 3 : 2) || controlPoints.Any(p => p == null))
            {
                throw new ArgumentException("A hermite spline needs at least two control points (three when periodic).", nameof(controlPoints));
            }
            return new HermiteSpline(controlPoints.ToList(), periodic);
        }

        public IList<XYZ> ControlPoints => points.ToList();
        public IList<XYZ> Tangents => tangents.ToList();
        public bool IsPeriodic { get; }

        // A periodic spline repeats after its whole parameter range.
        public override bool IsCyclic => IsPeriodic;
        public override double Period => IsPeriodic ? points.Count : 0;

        // Polyline through 128 points per segment.
        public override double ApproximateLength => PolylineLength(128 * (int)GetEndParameter(1));

        internal override XYZ PointAt(double parameter)
        {
            var n = points.Count;
            var segments = IsPeriodic ? n : n - 1;
            if (IsPeriodic)
            {
                parameter -= Math.Floor(parameter / segments) * segments;
            }
            var i = (int)Math.Floor(parameter);
            i = Math.Max(0, Math.Min(segments - 1, i));
            var t = parameter - i;
            var j = (i + 1) % n;
            double t2 = t * t, t3 = t2 * t;
            return points[i] * (2 * t3 - 3 * t2 + 1) + tangents[i] * (t3 - 2 * t2 + t)
                + points[j] * (-2 * t3 + 3 * t2) + tangents[j] * (t3 - t2);
        }

        internal override Curve Transformed(Transform transform)
        {
            return new HermiteSpline(points.Select(transform.OfPoint).ToList(), IsPeriodic);
        }
    }

    // Rational B-spline: range [Knots[Degree], Knots[n]] for n control points, evaluated with de Boor's algorithm
    // on the weighted (homogeneous) control points. Weights holds what the curve was created with (empty when none
    // were given, meaning all weights are 1).
    public class NurbSpline : Curve
    {
        private readonly List<XYZ> points;
        private readonly List<double> knots;
        private readonly List<double> weights;

        private NurbSpline(int degree, List<double> knots, List<XYZ> points, List<double> weights)
            : base(knots[degree], knots[points.Count], true)
        {
            Degree = degree;
            this.knots = knots;
            this.points = points;
            this.weights = weights;
        }

        public static NurbSpline CreateCurve(int degree, IList<double> knots, IList<XYZ> controlPoints, IList<double> weights)
        {
            if (degree < 1)
            {
                throw new ArgumentException("The degree must be at least 1.", nameof(degree));
            }
            if (controlPoints == null || controlPoints.Count < degree + 1 || controlPoints.Any(p => p == null))
            {
                throw new ArgumentException("A NURBS curve needs at least degree + 1 control points.", nameof(controlPoints));
            }
            if (knots == null || knots.Count != controlPoints.Count + degree + 1)
            {
                throw new ArgumentException("A NURBS curve needs (control points + degree + 1) knots.", nameof(knots));
            }
            for (var i = 1; i < knots.Count; i++)
            {
                if (knots[i] < knots[i - 1])
                {
                    throw new ArgumentException("The knots must not decrease.", nameof(knots));
                }
            }
            if (knots[degree] >= knots[controlPoints.Count])
            {
                throw new ArgumentException("The knots leave an empty parameter range.", nameof(knots));
            }
            var weightList = weights == null ? new List<double>() : weights.ToList();
            if (weightList.Count != 0 && (weightList.Count != controlPoints.Count || weightList.Any(w => w <= 0)))
            {
                throw new ArgumentException("There must be one positive weight per control point.", nameof(weights));
            }
            return new NurbSpline(degree, knots.ToList(), controlPoints.ToList(), weightList);
        }

        public int Degree { get; }
        public IList<XYZ> CtrlPoints => points.ToList();
        public DoubleArray Knots => new DoubleArray(knots);
        public DoubleArray Weights => new DoubleArray(weights);

        // Polyline through 128 points per knot span.
        public override double ApproximateLength => PolylineLength(128 * (points.Count - Degree));

        internal override XYZ PointAt(double parameter)
        {
            var p = Degree;
            var n = points.Count;
            var u = Math.Max(knots[p], Math.Min(knots[n], parameter));
            // Knot span k with knots[k] <= u < knots[k + 1], kept inside [p, n - 1].
            var k = p;
            while (k < n - 1 && u >= knots[k + 1])
            {
                k++;
            }
            // Homogeneous points (w * P, w) of the span, then de Boor's triangle.
            var hx = new double[p + 1];
            var hy = new double[p + 1];
            var hz = new double[p + 1];
            var hw = new double[p + 1];
            for (var j = 0; j <= p; j++)
            {
                var w = weights.Count == 0 ? 1.0 : weights[j + k - p];
                var point = points[j + k - p];
                hx[j] = point.X * w;
                hy[j] = point.Y * w;
                hz[j] = point.Z * w;
                hw[j] = w;
            }
            for (var r = 1; r <= p; r++)
            {
                for (var j = p; j >= r; j--)
                {
                    var i = j + k - p;
                    var span = knots[i + p - r + 1] - knots[i];
                    var a = span == 0 ? 0 : (u - knots[i]) / span;
                    hx[j] = (1 - a) * hx[j - 1] + a * hx[j];
                    hy[j] = (1 - a) * hy[j - 1] + a * hy[j];
                    hz[j] = (1 - a) * hz[j - 1] + a * hz[j];
                    hw[j] = (1 - a) * hw[j - 1] + a * hw[j];
                }
            }
            return new XYZ(hx[p] / hw[p], hy[p] / hw[p], hz[p] / hw[p]);
        }

        // Affine maps move a NURBS curve by moving its control points.
        internal override Curve Transformed(Transform transform)
        {
            return new NurbSpline(Degree, knots.ToList(), points.Select(transform.OfPoint).ToList(), weights.ToList());
        }
    }

    public class DoubleArray : IEnumerable
    {
        private readonly List<double> values;

        public DoubleArray()
        {
            values = new List<double>();
        }

        internal DoubleArray(IEnumerable<double> values)
        {
            this.values = new List<double>(values);
        }

        public int Size => values.Count;

        public void Append(double value)
        {
            values.Add(value);
        }

        public double get_Item(int index)
        {
            return values[index];
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }
}
