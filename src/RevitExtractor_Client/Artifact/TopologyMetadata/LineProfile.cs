/*
 * Converts a Revit line into a profile with its two end points as XYZ triples. An end point that
 * comes back null leaves that array null.
 */
using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor.Artifact.TopologyMetadata
{
    public class LineProfile : CurveProfile
    {
        public LineProfile(Line line) : base(line)
        {
            Type = ProfileType.Line;
            var start = line.GetEndPoint(0);
            if (start != null)
                Start = new[] { start.X, start.Y, start.Z };

            var end = line.GetEndPoint(1);
            if (end != null)
                End = new[] { end.X, end.Y, end.Z };
        }

        public double[] Start { get; private set; }
        public double[] End { get; private set; }
    }
}
