/*
 * Summarizes a structural grid for export: its unique id, its label, the file name of its
 * document, one GridSegment per curve and a six-value bounding box. A plain Grid gives one segment
 * and uses its own extents. A MultiSegmentGrid gives one segment per child that resolves to a
 * Grid, and an outline grown to cover all of them. Each Initialize overload logs and swallows
 * exceptions, so properties set before a failure remain and later ones stay at their defaults.
 */
using Autodesk.Revit.DB;
using ExtractorToolkitInterop;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.RevitExtractor.Artifact.StructuralGrids
{
    public class StructuralGridInfo
    {
        private static readonly ILog log =
            LogManager.GetLogger(typeof(StructuralGridInfo));

        public List<GridSegment> Segments { get; private set; } = new List<GridSegment>();

        public StructuralGridInfo(Grid grid)
        {
            Initialize(grid);
        }

        public StructuralGridInfo(MultiSegmentGrid grid)
        {
            Initialize(grid);
        }

        public string Id { get; private set; }

        public string Label { get; private set; }

        public string Document { get; private set; }

        /// <summary>
        /// Layout is minimum X, Y, Z followed by maximum X, Y, Z; null when no extents were found.
        /// </summary>
        public double[] BoundingBox { get; private set; }

        private void Initialize(Grid grid)
        {
            try
            {
                if (grid == null)
                {
                    return;
                }

                Id = grid.UniqueId;
                Label = grid.Name;
                // Only the file name part of the document path is kept, not the folder.
                Document = Path.GetFileName(grid.Document.PathName);

                Segments.Add(new GridSegment(grid));
                UpdateBoundingBox(grid.GetExtents());
            }
            catch (Exception ex)
            {
                var msg = ExceptionMessageBuilder.CreateMessage("Error during collection of structural grid data", ex);
                log.Error(msg, ex);
            }
        }

        private void Initialize(MultiSegmentGrid grid)
        {
            try
            {
                if (grid == null)
                {
                    return;
                }

                Id = grid.UniqueId;
                Label = grid.Text;
                Document = Path.GetFileName(grid.Document.PathName);

                Outline outline = null;
                foreach (var segmentId in grid.GetGridIds())
                {
                    // Ids that do not resolve to a Grid are skipped and add neither a segment nor
                    // extents.
                    var segment = grid.Document.GetElement(segmentId) as Grid;
                    if (segment != null)
                    {
                        Segments.Add(new GridSegment(segment));

                        // Starts from the first segment's extents, then adds each later segment's
                        // corners; for example, extents (0,0,0)-(10,0,5) and (10,0,0)-(10,20,5)
                        // give [0,0,0,10,20,5].
                        if (outline == null)
                        {
                            outline = new Outline(segment.GetExtents());
                        }
                        else
                        {
                            var bbox = segment.GetExtents();
                            outline.AddPoint(bbox.MinimumPoint);
                            outline.AddPoint(bbox.MaximumPoint);
                        }
                    }
                }

                // If no child resolved to a Grid, outline is still null and BoundingBox is left
                // null.
                UpdateBoundingBox(outline);
            }
            catch (Exception ex)
            {
                var msg = ExceptionMessageBuilder.CreateMessage("Error during collection of structural grid data", ex);
                log.Error(msg, ex);
            }
        }

        private void UpdateBoundingBox(Outline bbox)
        {
            if (bbox == null)
            {
                return;
            }

            BoundingBox = new double[6]
            {
                bbox.MinimumPoint.X,
                bbox.MinimumPoint.Y,
                bbox.MinimumPoint.Z,
                bbox.MaximumPoint.X,
                bbox.MaximumPoint.Y,
                bbox.MaximumPoint.Z,
            };
        }
    }
}
