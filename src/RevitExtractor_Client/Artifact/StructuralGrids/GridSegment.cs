/*
 * Records the geometry of a single grid curve as named points: start and end for a line, and
 * center and a midpoint as well for an arc. The constructor does all the work through Initialize,
 * which logs and swallows any exception. A segment may therefore come back with no Guid, the
 * default Type, and an empty or partly filled Points dictionary.
 */
using Autodesk.Revit.DB;
using ExtractorToolkitInterop;
using log4net;
using System;
using System.Collections.Generic;

namespace Autodesk.RevitExtractor.Artifact.StructuralGrids
{
    public class GridSegment
    {
        private static readonly ILog log =
            LogManager.GetLogger(typeof(GridSegment));

        private const string startPoint = "start";
        private const string endPoint = "end";
        private const string centerPoint = "center";
        private const string midPoint = "midPoint";

        /// <summary>
        /// Keys are the four constants above; each value is an {X, Y, Z} array, or null when the
        /// source point was null.
        /// </summary>
        public Dictionary<string, double[]> Points { get; private set; } = new Dictionary<string, double[]>();

        public GridSegment(Grid grid)
        {
            Initialize(grid);
        }

        public GridSegmentType Type { get; private set; }

        public string Guid { get; private set; }

        private void Initialize(Grid grid)
        {
            try
            {
                if (grid == null)
                {
                    return;
                }

                Guid = grid.UniqueId;

                // Curves that are neither Line nor Arc leave Type at its default and Points empty.
                if (grid.Curve is Line)
                {
                    Type = GridSegmentType.Line;
                    Points.Add(startPoint, GetPoint(grid.Curve.GetEndPoint(0)));
                    Points.Add(endPoint, GetPoint(grid.Curve.GetEndPoint(1)));
                }
                else if (grid.Curve is Arc)
                {
                    Type = GridSegmentType.Arc;
                    var grArc = grid.Curve as Arc;
                    Points.Add(startPoint, GetPoint(grid.Curve.GetEndPoint(0)));
                    Points.Add(endPoint, GetPoint(grid.Curve.GetEndPoint(1)));
                    Points.Add(centerPoint, GetPoint(grArc.Center));
                    var curveIsCyclic = grid.Curve.IsBound && grid.Curve.IsCyclic;
                    if (!curveIsCyclic)
                    {
                        // This is Part of the Workaround for Ticket #143626 and #145238
                        var middlePointParam = (grArc.GetEndParameter(0) + grArc.GetEndParameter(1)) / 2;
                        Points.Add(midPoint, GetPoint(grArc.Evaluate(middlePointParam, curveIsCyclic)));
                    }
                    else
                    {
                        // For closed Arcs (circles), we simply take the TAU/2 point, which is the opposite of Pt0
                        Points.Add(midPoint, GetPoint(grArc.Evaluate(0.5, curveIsCyclic)));
                    }
                    
                }
            }
            catch (Exception ex)
            {
                var msg = ExceptionMessageBuilder.CreateMessage("Error during collecting of grid segment data", ex);
                log.Error(msg, ex);
            }
        }

        private double[] GetPoint(XYZ point)
        {
            if (point == null)
            {
                return null;
            }

            return new double[] { point.X, point.Y, point.Z };
        }
    }
}
