/*
 * Gathers from one sheet viewport the data needed to place its view on the sheet: sheet, viewport
 * and view ids, scale, type, rotation, crop and section boxes, camera orientation, viewport box
 * and a combined model-to-sheet transform. The constructor does all the work through
 * CollectViewportData. That method reads the sheet first, because both the viewport position and
 * the transform are measured from the sheet outline's minimum corner. View-specific extras go into
 * the Extensions dictionary, and any exception is logged and keeps what was collected up to that
 * point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAssemblyResolver;
using Autodesk.RevitExtractor.Artifact.Levels;
using Level = Autodesk.Revit.DB.Level;
using ViewPlan = Autodesk.Revit.DB.ViewPlan;

namespace Autodesk.RevitExtractor.Artifact.Viewports
{
    using log4net;
    using ExtractorToolkitInterop;
    using Newtonsoft.Json;

    public class Viewport
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Viewport));
        /// <summary>
        /// Extra view-dependent values keyed by name and filled during construction. Each key is
        /// added at most once per viewport.
        /// </summary>
        public IDictionary<string, object> Extensions { get; } = new Dictionary<string, object>();

        public Viewport(Revit.DB.Viewport viewport)
        {
            SheetViewport = viewport;
            CollectViewportData();
        }

        public bool IsCropBoxActive { get; private set; }
        public bool HasBreaks { get; private set; }
        public string SheetGuid { get; private set; }
        public string ViewportGuid { get; private set; }
        public string ViewGuid { get; private set; }
        public string ViewType { get; private set; }
        public int ViewportRotation { get; private set; }
        public int Scale { get; private set; }

        public BoundingBox SectionBox { get; private set; }

        public double[] CameraOrientation { get; private set; }

        public double[] ViewportPosition { get; private set; }
        public double[] GeometryViewportRegion { get; private set; }
        public double[] ModelToSheetTransform { get; set; }
        [JsonIgnore]
        public Revit.DB.Viewport SheetViewport { get; }
        [JsonIgnore]
        internal BoundingBoxUV SheetOutline { get; private set; }

        private void CollectViewportData()
        {
            try
            {
                if (SheetViewport == null) return;
                ViewportGuid = SheetViewport.UniqueId;
                var document = SheetViewport.Document;
                // SheetOutline stays null when SheetId does not resolve to a ViewSheet.
                using (var sheetElement = document.GetElement(SheetViewport.SheetId))
                    if (sheetElement is ViewSheet sheet)
                    {
                        SheetGuid = sheet.UniqueId;
                        SheetOutline = sheet.Outline;
                    }

                using (var viewElement = document.GetElement(SheetViewport.ViewId))
                {
                    // Without a resolvable View, only the viewport and sheet ids are collected.
                    if (!(viewElement is View view)) return;

                    Scale = view.Scale;
                    ViewGuid = view.UniqueId;
                    ViewType = view.ViewType.ToString();
                    IsCropBoxActive = view.CropBoxActive;
                    // The Revit rotation enum is stored as its underlying integer value.
                    ViewportRotation = (int)SheetViewport.Rotation;
                    SectionBox = BoundingBox.GetWithTransform(GetGeometrySectionBox(view));
                    ViewportPosition = GetViewportPosition();

                    if (view is View3D view3D && view3D.CropBoxActive)
                        Extensions.AddIfNotNull("cropBox", BoundingBox.GetWithTransform(view3D.CropBox));

                    var viewRegionShape = view.GetCropRegionShapeManager();
                    if (viewRegionShape != null)
                        HasBreaks = viewRegionShape.Split || viewRegionShape.NumberOfSplitRegions != 1;

                    CameraOrientation = GetCameraOrientation(view);
                    CollectExtensions(view);
                    // Runs last and reads SheetOutline.Min, so it depends on the sheet lookup
                    // above having set SheetOutline.
                    ModelToSheetTransform = GetModelToSheetTransform(SheetViewport, SheetOutline.Min, view);
                }
            }
            catch (Exception e)
            {
                var message = ExceptionMessageBuilder.CreateMessage("Error during collecting viewport data", e);
                log.Error(message, e);
            }
        }

        /// <summary>
        /// Builds one transform that takes model coordinates to sheet coordinates relative to the
        /// sheet outline's minimum corner. It returns null when the view or the viewport has no
        /// transforms, when the view has more than one projection transform, and when any piece is
        /// null.
        /// </summary>
        private static double[] GetModelToSheetTransform(Revit.DB.Viewport viewport, UV sheetOutlineMinPoint, View view)
        {
            if (!view.HasViewTransforms() || !viewport.HasViewportTransforms()) return null;

            Transform modelToView = null;
            Transform viewToSheet;

            var projectionTransforms =  view.GetModelToProjectionTransforms();
            if (projectionTransforms == null || projectionTransforms.Count == 0)
            {
                log.Warn("Revit.DB.View.GetModelToProjectionTransforms should not return null or an empty result");
                return null;
            }

            // With more than one projection transform there is no single transform to return, so
            // the result is null.
            if (projectionTransforms.Count > 1)
                return null;

            var transformWithBoundary = projectionTransforms.First();
            if (transformWithBoundary != null)
                modelToView = transformWithBoundary.GetModelToProjectionTransform();
            
            if (modelToView == null)
            {
                log.Warn("Unexpected: GetModelToProjectionTransforms() returned an array with a null transform");
                return null;
            }

            viewToSheet = viewport.GetProjectionToSheetTransform();
            if (viewToSheet == null)
            {
                log.Warn("Revit.DB.Viewport should not return null");
                return null;
            }

            // group all transforms together forming one
            viewToSheet =
                Revit.DB.Transform.CreateTranslation(-new XYZ(sheetOutlineMinPoint.U, sheetOutlineMinPoint.V, 0))
                .Multiply(viewToSheet);

            // The product applies from right to left: model to view projection, then projection to
            // sheet, then the shift by minus the sheet minimum. Example: a point that lands at
            // sheet (0.5, 0.7) with a sheet minimum of (0.1, 0.2) ends at (0.4, 0.5).
            viewToSheet = viewToSheet.Multiply(modelToView);

            return RevitTransformToJson.To4x3Matrix(viewToSheet, true);
        }

        /// <summary>
        /// 3D views return their section box. Other views return the crop box, and plan views first
        /// adjust its Z range from their view range.
        /// </summary>
        private static BoundingBoxXYZ GetGeometrySectionBox(View view)
        {
            if (view == null) return null;
            var sectionBox = view.CropBox;

            if (view is View3D view3D)
                return view3D.GetSectionBox();

            if (view is ViewPlan viewPlan)
            {
                var viewRange = viewPlan.GetViewRange();
                if (viewRange != null)
                {
                    var topLevel =
                        viewPlan.Document.GetElement(viewRange.GetLevelId(PlanViewPlane.TopClipPlane)) as Level;

                    if (topLevel != null)
                    {
                        // Min.Z becomes the smaller of two values: the top level's elevation
                        // relative to the crop box origin, and the top clip plane offset. Example:
                        // elevation 10, origin Z 2 and offset 3 give min(8, 3) = 3.
                        var newElevation = Math.Min(topLevel.Elevation - sectionBox.Transform.Origin.Z,
                            viewRange.GetOffset(PlanViewPlane.TopClipPlane));
                        sectionBox.Min = new XYZ(sectionBox.Min.X, sectionBox.Min.Y, newElevation);
                    }

                    var cutLevel = viewPlan.Document.GetElement(
                        viewRange.GetLevelId(PlanViewPlane.CutPlane)) as Level;
                    if (cutLevel != null)
                    {
                        // Max.Z becomes the larger of two values: the cut level's elevation
                        // relative to the crop box origin, and the cut plane offset. Example:
                        // elevation 4, origin Z 0 and offset 1.2 give 4.
                        var newElevation = Math.Max(cutLevel.Elevation - sectionBox.Transform.Origin.Z,
                            viewRange.GetOffset(PlanViewPlane.CutPlane));
                        sectionBox.Max = new XYZ(sectionBox.Max.X, sectionBox.Max.Y, newElevation);
                    }
                }
            }

            return sectionBox;
        }

        /// <summary>
        /// Returns nine numbers: forward direction, up direction and eye position. Non-3D views use
        /// the negated ViewDirection as forward and the view origin as the eye.
        /// </summary>
        private static double[] GetCameraOrientation(View view)
        {
            if (view == null) return null;

            if (view is View3D view3D)
            {
                var orientation = view3D.GetOrientation();
                return new double[]
                {
                    orientation.ForwardDirection.X,
                    orientation.ForwardDirection.Y,
                    orientation.ForwardDirection.Z,
                    orientation.UpDirection.X,
                    orientation.UpDirection.Y,
                    orientation.UpDirection.Z,
                    orientation.EyePosition.X,
                    orientation.EyePosition.Y,
                    orientation.EyePosition.Z
                };
            }

            return new double[]
            {
                -view.ViewDirection.X, -view.ViewDirection.Y, -view.ViewDirection.Z,
                view.UpDirection.X, view.UpDirection.Y, view.UpDirection.Z,
                view.Origin.X, view.Origin.Y, view.Origin.Z
            };
        }

        /// <summary>
        /// Returns the viewport box as min XYZ then max XYZ, with X and Y shifted by the sheet
        /// outline's minimum so they are relative to that corner; Z is copied unchanged. Example: a
        /// box min X of 0.6 on a sheet whose minimum U is 0.1 gives 0.5. Returns null when the
        /// sheet outline is unknown.
        /// </summary>
        private double[] GetViewportPosition()
        {
            if (SheetViewport == null || SheetOutline == null) return null;

            var vpOutline = SheetViewport.GetBoxOutline();

            return new[]
            {
                vpOutline.MinimumPoint.X - SheetOutline.Min.U,
                vpOutline.MinimumPoint.Y - SheetOutline.Min.V,
                vpOutline.MinimumPoint.Z,
                vpOutline.MaximumPoint.X - SheetOutline.Min.U,
                vpOutline.MaximumPoint.Y - SheetOutline.Min.V,
                vpOutline.MaximumPoint.Z
            };
        }

        /// <summary>
        /// Public step for callers to fill GeometryViewportRegion. Viewports with crop region
        /// breaks keep it null.
        /// </summary>
        public void UpdateGeometryRegionOfViewport()
        {
            if (HasBreaks)
                return;

            GeometryViewportRegion = GetViewportPosition();
        }

        private void CollectExtensions(View view)
        {
            if (view == null) return;

            // Plan views add their per-plane view range settings and whether any plan region
            // belongs to the view.
            if (view is ViewPlan planView)
            {
                var viewRange = GetViewRangeSettings(planView);
                Extensions.AddIfNotNull("viewRange", viewRange);
                Extensions.AddIfNotNull("hasRegions", HasRegions(planView));
            }

            if (view.ViewType == Revit.DB.ViewType.Elevation)
            {
                // Elevation views record their origin as the elevation marker position.
                double[] elevationMarker = {view.Origin.X, view.Origin.Y, view.Origin.Z};
                Extensions.Add("elevationMarker", elevationMarker);
            }

            if (view is ViewSection section)
                Extensions.Add("isSplitSection", section.IsSplitSection());

            CollectOffsets(view);
        }

        /// <summary>
        /// Scans every plan region element in the document and returns true when one is owned by
        /// this view. Any failure is logged and reported as false.
        /// </summary>
        private static bool HasRegions(ViewPlan view)
        {
            if (view == null) return false;
            try
            {
                var regions = new FilteredElementCollector(view.Document)
                    .OfCategory(BuiltInCategory.OST_PlanRegion).ToList();

                return regions.Any(region => region.OwnerViewId.Value() == view.Id.Value());
            }
            catch (Exception e)
            {
                log.Warn("Cannot determine whether plan view has different regions or not.", e);
            }

            return false;
        }

        /// <summary>
        /// Reads the far clipping setting as an integer and the far clip offset as a double when
        /// those parameters exist.
        /// </summary>
        private void CollectOffsets(View view)
        {
            if (view == null) return;
            var farClippingParam = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING);
            if (farClippingParam != null)
                Extensions.AddIfNotNull("farClipping", farClippingParam.AsInteger());

            var farClipOffsetActiveParam = view.get_Parameter(BuiltInParameter.VIEWER_CROP_REGION);
            // farClipOffsetActive is always added. It is true only when the crop region parameter
            // exists and equals 1, and false otherwise, including when the parameter is missing.
            if (farClipOffsetActiveParam != null && farClipOffsetActiveParam.AsInteger() == 1)
                Extensions.AddIfNotNull("farClipOffsetActive", true);
            else
                Extensions.AddIfNotNull("farClipOffsetActive", false);

            var farClipOffsetParam = view.get_Parameter(BuiltInParameter.VIEWER_CROP_REGION_OFFSET);
            if (farClipOffsetParam != null)
                Extensions.AddIfNotNull("farClipOffset", farClipOffsetParam.AsDouble());
        }

        /// <summary>
        /// Builds one ViewRange per plan view plane, keyed by the plane's enum name and holding the
        /// level's unique id and the plane offset. Planes with an invalid or unresolved level are
        /// skipped, and a plane that throws is logged at debug level and skipped. The result may be
        /// empty, and it is null only when the view or its view range is null.
        /// </summary>
        private Dictionary<string, object> GetViewRangeSettings(ViewPlan view)
        {
            var viewRange = view?.GetViewRange();
            if (viewRange == null) return null;

            var viewRangeSettingsExtension = new Dictionary<string, object>();
            foreach (PlanViewPlane planeType in Enum.GetValues(typeof(PlanViewPlane)))
            {

                try
                {
                    var levelId = viewRange.GetLevelId(planeType);
                    if (levelId.IsInvalid()) continue;

                    using (var levelElement = view.Document.GetElement(levelId))
                    {
                        if (levelElement == null) continue;
                        var offset = viewRange.GetOffset(planeType);
                        viewRangeSettingsExtension.Add(planeType.ToString(), new ViewRange(levelElement.UniqueId, offset));
                    }
                }
                catch
                {
                    log.Debug("Failed to read view range parameter");
                }
            }

            return viewRangeSettingsExtension;
        }
    }
}
