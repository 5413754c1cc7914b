/*
 * Fills placement and level data into each 2D view record the task context provides, and runs only
 * when DWFx or PDF output is requested. Run walks the records, and ExtractViewInfo resolves each
 * one to a Revit View. GetTransformMatrix then computes a 16-value matrix and GetLevelInfo
 * computes a level number and name, with fallbacks set when either throws. The level ranking and
 * the project base point elevation are computed lazily on first use and shared by every view in
 * the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ExtractorToolkitInterop;
using log4net;

namespace Autodesk.RevitExtractor.Task
{
    public class ViewInfoTask : AbstractTask
    {
        public ViewInfoTask(TaskContext context)
            : base(context, "Extract view information")
        {
            // Lazy, so the scan over all plan views runs at most once and only when some view has
            // a generating level to rank.
            LevelMap = new Lazy<IReadOnlyDictionary<long, int>>(() => GetLevelMap());
            // Read only when a plan view yields a cut height.
            ProjectBasePointElevationHeight = new Lazy<double>(() => GetProjectBasePointElevationHeight());
        }

        public override bool IsEnabled()
        {
            return Options.dwfx || Options.pdf;
        }

        public override void Run()
        {
            // Null records are skipped; an ArgumentException from ExtractViewInfo for an element
            // that is not a View is not caught here and ends Run.
            foreach (var obj in Context.Get2DViews())
            {
                if (obj != null)
                {
                    ExtractViewInfo(obj);
                }
            }
        }

        private void ExtractViewInfo(View2DInformation vi2d)
        {
            if (vi2d == null)
            {
                throw new ArgumentNullException(nameof(vi2d));
            }
            // The element is looked up by UniqueId and disposed at the end of the block.
            using (var element = Document.GetElement(vi2d.UniqueId))
            {
                var view2d = element as View;
                if (view2d == null)
                {
                    throw new ArgumentException($"Invalid view ID {vi2d.Id}");
                }
                // Placement and level are extracted in separate try blocks, so a failure in one
                // still lets the other be filled.
                try
                {
                    vi2d.Placement = GetTransformMatrix(view2d);
                }
                catch (Exception e)
                {
                    Log.Warn($"Error occurs while extracting placement matrix for view {view2d.Name}", e);
                    vi2d.Placement = null;
                }
                try
                {
                    var levelInfo = GetLevelInfo(view2d);
                    vi2d.LevelNumber = levelInfo.Key;
                    vi2d.LevelName = levelInfo.Value;
                    return;
                }
                catch (Exception e)
                {
                    Log.Warn($"Error occurs while extracting level name and level number for view {view2d.Name}", e);
                    vi2d.LevelName = null;
                    // This 0 differs from the -1 that GetLevelInfo returns when no level applies,
                    // so 0 marks an extraction failure.
                    vi2d.LevelNumber = 0;
                    return;
                }
            }
        }

        private KeyValuePair<int, string> GetLevelInfo(View view)
        {
            if (view == null)
            {
                throw new ArgumentNullException(nameof(view));
            }
            // -1 with a null name is returned for views that are neither plans nor sheets, for
            // sheets without exactly one qualifying placed view, and for plans with no generating
            // level.
            var result = new KeyValuePair<int, string>(-1, null);
            if (!(view is ViewPlan) && !(view is ViewSheet))
            {
                return result;
            }
            ViewPlan viewPlan = null;
            if (view is ViewPlan)
            {
                viewPlan = view as ViewPlan;
            }
            else if (view is ViewSheet)
            {
                var viewSheet = view as ViewSheet;
                var views = new List<View>();
                // Legends and schedules are skipped; for example, a sheet with one floor plan and
                // one legend qualifies, while a sheet with two plans does not.
                foreach (var viewId in viewSheet.GetAllPlacedViews())
                {
                    var v = viewSheet.Document.GetElement(viewId) as View;
                    if (v != null && v.ViewType != ViewType.Legend
                        && !(v is ViewSchedule))
                    {
                        views.Add(v);
                    }
                }
                if (views.Count == 1)
                {
                    // The cast yields null when the single view is not a plan, for example a
                    // section, which then falls back to the -1 result.
                    viewPlan = views[0] as ViewPlan;
                }
            }

            if (viewPlan == null)
            {
                return result;
            }
            var level = viewPlan.GenLevel;
            if (level == null)
            {
                return result;
            }
            // The number is the level's 1-based rank from LevelMap, or -1 when the level is not in
            // it; the name is returned either way.
            return new KeyValuePair<int, string>(
                LevelMap.Value.ContainsKey(level.Id.Value()) ?
                    LevelMap.Value[level.Id.Value()] : -1,
                level.Name);
        }

        /// <summary>
        /// Gets transform matrix of view
        /// </summary>
        /// <param name="view">Revit view entity</param>
        /// <returns>Transform matrix of view</returns>
        private double[] GetTransformMatrix(View view)
        {
            if (view == null)
            {
                throw new ArgumentNullException(nameof(view));
            }

            //create a base to calculation
            var baseTransForm = Transform.CreateTranslation(XYZ.Zero);
            // The view's right, up and view directions become the basis and its origin the
            // translation; this composed frame is inverted further down.
            baseTransForm.BasisX = view.RightDirection;
            baseTransForm.BasisY = view.UpDirection;
            baseTransForm.BasisZ = view.ViewDirection;
            baseTransForm.Origin = view.Origin;
            // For a sheet, the frame of its single placed non-legend, non-schedule view is
            // composed in, but only for plans, drafting views and elevations; any other sheet gets
            // a null placement.
            if (view is ViewSheet)
            {
                var viewSheet = view as ViewSheet;
                var views = new List<View>();
                foreach (var viewId in viewSheet.GetAllPlacedViews())
                {
                    var v = viewSheet.Document.GetElement(viewId) as View;
                    if (v != null && v.ViewType != ViewType.Legend
                        && !(v is ViewSchedule))
                    {
                        views.Add(v);
                    }
                }
                View placedView = views.Count == 1 ? views[0] : null;
                if (placedView != null
                    && (placedView is ViewPlan || placedView is ViewDrafting || placedView.ViewType == ViewType.Elevation))
                {
                    var transForm = Transform.CreateTranslation(XYZ.Zero);
                    transForm.BasisX = placedView.RightDirection;
                    transForm.BasisY = placedView.UpDirection;
                    transForm.BasisZ = placedView.ViewDirection;
                    transForm.Origin = placedView.Origin;
                    // Multiply puts the placed view's frame on the right, so it is applied to a
                    // point before the sheet's frame.
                    baseTransForm = baseTransForm.Multiply(transForm);
                }
                else
                {
                    return null;
                }
            }

            var local2World = baseTransForm.Inverse;
            //If the project has a real location set we need to project onto the XY plane of the project location (the XY plane of project with the offset applied)
            if (Document.ActiveProjectLocation != null
                && Document.ActiveProjectLocation.GetTransform() != null)
            {
                // The inverse of the active project location's transform is composed on the right,
                // so it is applied to a point before the view inverse.
                local2World = local2World.Multiply(Document.ActiveProjectLocation.GetTransform().Inverse);
            }
            // Only plan views have a cut height; sheets and other views pass null and keep the
            // computed Z.
            var cutHeight = GetCutHeight(view as ViewPlan);
            if (cutHeight != null)
            {
                // The Z translation is replaced, not offset, by the cut height minus the base
                // point elevation; for example, level elevation 10 plus cut offset 4 with base
                // point elevation 2 gives Z = 12.
                local2World.Origin = new XYZ(
                    local2World.Origin.X,
                    local2World.Origin.Y,
                    (double)cutHeight - ProjectBasePointElevationHeight.Value);
            }

            // Each basis vector is followed by a 0 and the origin by a 1, giving 16 values.
            return new double[] {
                local2World.BasisX.X, local2World.BasisX.Y, local2World.BasisX.Z, 0,
                local2World.BasisY.X, local2World.BasisY.Y, local2World.BasisY.Z, 0,
                local2World.BasisZ.X, local2World.BasisZ.Y, local2World.BasisZ.Z, 0,
                local2World.Origin.X, local2World.Origin.Y, local2World.Origin.Z, 1};
        }

        /// <summary>
        /// Gets cut height of view plan
        /// </summary>
        /// <param name="viewPlan">view plan entity</param>
        private double? GetCutHeight(ViewPlan viewPlan)
        {
            if (viewPlan == null)
            {
                return null;
            }
            var pvr = viewPlan.GetViewRange();
            if (pvr == null)
            {
                return null;
            }
            // The cut plane can be tied to a level other than the view's generating level, so that
            // level is fetched by its own ID.
            var levelId = pvr.GetLevelId(PlanViewPlane.CutPlane);
            var offset = pvr.GetOffset(PlanViewPlane.CutPlane);
            using (var elem = viewPlan.Document.GetElement(levelId))
            {
                var level = elem as Level;
                // Any element that is not a Level gives null, so the caller leaves Z unchanged.
                return elem is Level ? level.Elevation + offset : (double?)null;
            }
        }

        /// <summary>
        /// Gets map from level to order number
        /// </summary>
        /// <returns>Map from level ID to level order number</returns>
        private IReadOnlyDictionary<long, int> GetLevelMap()
        {
            if (Document == null)
            {
                return null;
            }
            var levels = new List<Level>();
            foreach (var viewPlan in new FilteredElementCollector(Document).OfClass(typeof(ViewPlan))
                .OfType<ViewPlan>())
            {
                var level = viewPlan.GenLevel;
                // Only levels that generate at least one plan view are ranked, and the Where check
                // drops levels already collected, matched by element ID.
                if (level == null || levels.Where(lvl => lvl.Id == level.Id).Count() != 0)
                {
                    continue;
                }
                levels.Add(level);
            }
            var index = 0;
            // Levels are ranked by ascending elevation starting at 1; for example, elevations 0,
            // 3.5 and -2 get ranks 2, 3 and 1, and equal elevations keep collector order because
            // OrderBy is stable.
            return levels
                .OrderBy(level => level.Elevation)
                .Select(level => level.Id.Value())
                .ToDictionary(
                    id => id,
                    id => ++index);
        }

        /// <summary>
        /// Gets the elevation height of the project base point
        /// </summary>
        /// <returns>The elevation height of the project base point</returns>
        private double GetProjectBasePointElevationHeight()
        {
            // Stays 0 when there is no document, no base point, no elevation parameter, or any
            // exception, which leaves the cut-height Z unshifted.
            var result = 0.0;
            if (Document == null)
            {
                return result;
            }
            try
            {
                var projectBasePoint = BasePoint.GetProjectBasePoint(Document);
                if (projectBasePoint != null)
                {
                    var ebaseElevation = projectBasePoint.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM);
                    if (ebaseElevation != null)
                    {
                        result = ebaseElevation.AsDouble();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to get the project base point elevation height.", e);
                result = 0.0;
            }
            return result;
        }

        /// <summary>
        /// Both fields are created in the constructor; each value is computed on its first Value
        /// access and cached for the task's lifetime.
        /// </summary>
        private readonly Lazy<IReadOnlyDictionary<long, int>> LevelMap;
        private readonly Lazy<double> ProjectBasePointElevationHeight;
    }
}
