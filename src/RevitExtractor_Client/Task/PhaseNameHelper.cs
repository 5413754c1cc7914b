/*
 * Collects phase names or phase element UniqueIds for a view by reading its VIEW_PHASE parameter.
 * For a sheet, the values come from the views placed in each of its viewports, with duplicates and
 * blank values dropped. For any other view, the result is a one-item list whose entry may be null.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.RevitExtractor.Task
{
    public class PhaseNameHelper
    {
        private readonly Autodesk.Revit.DB.Document document;

        public PhaseNameHelper(Autodesk.Revit.DB.Document document)
        {
            this.document = document;
        }       

        /// <summary>
        /// Returns list of phase names
        /// </summary>
        public List<string> GetPhaseNames(Autodesk.Revit.DB.View view)
        {
            return GetPhaseInfo(view , v => v?.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsValueString());
        }

        /// <summary>
        /// Returns list of phase Id
        /// </summary>
        public List<string> GetPhaseIds(Autodesk.Revit.DB.View view)
        {
            // Null results along the chain fall back to ElementId.InvalidElementId before the
            // phase element is looked up for its UniqueId.
            return GetPhaseInfo(view, v => document.GetElement(v?.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId() ?? ElementId.InvalidElementId)?.UniqueId);
        }

        private List<string> GetPhaseInfo(Autodesk.Revit.DB.View view, System.Func<Autodesk.Revit.DB.View, string> phaseInfoGetter)
        {
            var phaseInfos = new List<string>();
            if (view is ViewSheet)
            {
                var sheet = view as ViewSheet;
                var sheetId = view.Id.Value();
                // For example, a sheet whose viewports show views in phases New, New and Existing
                // yields [New, Existing]. A viewport that does not resolve to a view gives a null
                // value, which the whitespace filter removes.
                phaseInfos = sheet.GetAllViewports()
                  .Select(vid => document.GetElement(vid) as Viewport)
                  .Select(viewport => GetView(viewport))
                  .Select(phaseInfoGetter)
                  .Distinct()
                  .Where(name => !string.IsNullOrWhiteSpace(name))
                  .ToList();
            }
            else
            {
                // This entry is not filtered, so a view without a phase adds a null or empty
                // value.
                phaseInfos.Add(phaseInfoGetter.Invoke(view));
            }
            return phaseInfos;
        }

        private View GetView(Viewport viewport)
        {
            return document.GetElement(viewport?.ViewId ?? ElementId.InvalidElementId) as View;
        }
    }
}
