using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor
{
    /// <summary>
    /// Finds the views to export and the view sheet sets they belong to.
    /// </summary>
    public static class ViewResolver
    {
        /// <summary>
        /// The name a view is shown under: its title without the view type prefix ("Floor Plan: Level 1" → "Level 1").
        /// </summary>
        public static string GetViewDisplayName(View view)
        {
            var title = view.Title ?? view.Name;
            var separator = title.IndexOf(": ");
            return separator >= 0 ? title.Substring(separator + 2) : title;
        }

        /// <summary>
        /// The printable views that the export option asks for: 3D views for SVF, 2D views and sheets for DWFx/DWG, all for PNG.
        /// </summary>
        public static ViewSet GetViews(Document document, VIEW_EXPORT_OPTION option)
        {
            bool want3D = (option & (VIEW_EXPORT_OPTION.EXPORT_SVF_3D | VIEW_EXPORT_OPTION.EXPORT_PNG)) != 0;
            bool want2D = (option & (VIEW_EXPORT_OPTION.EXPORT_DWFX_2D | VIEW_EXPORT_OPTION.EXPORT_DWG | VIEW_EXPORT_OPTION.EXPORT_PNG)) != 0;
            var views = new ViewSet();
            foreach (View view in new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>())
            {
                if (view.CanBePrinted && (view is View3D ? want3D : want2D))
                {
                    views.Insert(view);
                }
            }
            return views;
        }

        public static Dictionary<string, ViewSet> GetViewSheetSets(Document document)
        {
            return new FilteredElementCollector(document).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>()
                .ToDictionary(set => set.Name, set => set.Views);
        }

        /// <summary>
        /// Names of the exported view sheet sets that hold the view.
        /// </summary>
        public static List<string> GetViewSetsForView(View view, Dictionary<string, ViewSet> viewSheetSets, HashSet<string> exportedViewSets)
        {
            return viewSheetSets
                .Where(set => exportedViewSets.Contains(set.Key) && set.Value.Cast<View>().Any(v => v.Id == view.Id))
                .Select(set => set.Key)
                .ToList();
        }
    }
}
