/*
 * Converts a Revit arc into a profile holding its radius and center and, for bound arcs, its
 * start, middle and end points as XYZ triples. The bound and cyclic flags come from the
 * CurveProfile base.
 */
using System;
using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor.Artifact.TopologyMetadata
{
    public class ArcProfile : CurveProfile
    {
        public ArcProfile(Arc arc) : base(arc)
        {
            Type = ProfileType.Arc;
            Radius = arc.Radius;
            if (arc.Center != null)
                Center = new[] {arc.Center.X, arc.Center.Y, arc.Center.Z};

            // Unbound arcs have no end points, so Start, Middle and End stay null for them.
            if (IsBound)
            {
                var start = arc.GetEndPoint(0);
                if (start != null)
                    Start = new[] {start.X, start.Y, start.Z};

                var middle = GetArcMidPoint(arc);
                if (middle != null)
                    Middle = new[] {middle.X, middle.Y, middle.Z};

                var end = arc.GetEndPoint(1);
                if (end != null)
                    End = new[] {end.X, end.Y, end.Z};
            }
        }

        public double Radius { get; private set; }
        public double[] Start { get; private set; }
        public double[] End { get; private set; }
        public double[] Middle { get; private set; }
        public double[] Center { get; private set; }

        /// <summary>
        /// Finds the arc midpoint from its chord. The sagitta h = r - sqrt(r² - (c/2)²) is laid off
        /// from the chord midpoint along the chord direction turned 90° about the arc normal. Arcs
        /// longer than half a circle use 2r - h instead. Example: r = 1, start (1,0,0), end
        /// (0,1,0), normal +Z gives h ≈ 0.293 and a midpoint of about (0.707, 0.707, 0).
        /// </summary>
        private XYZ GetArcMidPoint(Arc arc)
        {
            var radius = arc.Radius;
            var halfCircleLength = Math.PI * radius;

            var start = arc.GetEndPoint(0);
            var end = arc.GetEndPoint(1);
            // Math.Abs keeps the square root defined when rounding makes the half chord slightly
            // larger than the radius.
            var midPointHeight = radius - Math.Sqrt(Math.Abs(Math.Pow(radius, 2) - Math.Pow((end - start).GetLength() / 2, 2)));
            var baseMidPoint = (start + end) / 2;
            if (arc.ApproximateLength < halfCircleLength)
                return baseMidPoint + Transform.CreateRotation(arc.Normal, Math.PI / 2)
                           .OfVector(((start - end).Normalize()).Multiply(midPointHeight));

            return  baseMidPoint + Transform.CreateRotation(arc.Normal, Math.PI / 2)
                       .OfVector(((start - end).Normalize()).Multiply(2 * radius - midPointHeight));
        }
    }
}
