using Autodesk.ExtractorUtility;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.RevitExtractor.Artifact.Levels
{
    public static class LevelsProvider
    {
        /// <summary>
        /// GetLevels
        /// </summary>
        /// <param name="document"></param>
        /// <param name="errorReporter"></param>
        /// <returns>IEnumerable of Level</returns>
        public static IEnumerable<Level> GetLevels(Document document, Action<string, ErrorCodes> errorReporter)
        {
            // Sorting by elevation makes each list neighbour the next level up. The pairing loop
            // below depends on this order.
            var levels = new FilteredElementCollector(document)
                .OfClass(typeof(Autodesk.Revit.DB.Level))
                .Cast<Autodesk.Revit.DB.Level>()
                .OrderBy(lv => lv.Elevation)
                .ToList();

            List<Level> layers = new List<Level>();
            // Not using Select, because the list elements have to be processed as pair with previous/next.
            for (int i = 0; i < levels.Count; i++)
            {
                // next level above (or null for highest level)
                var level = levels[i];
                // The highest level gets null as its upper neighbour.
                Autodesk.Revit.DB.Level nextLevel = i + 1 < levels.Count ? levels[i + 1] : null;
                layers.Add(Level.Get(level, nextLevel));
            }

            // Convert the ViewPlans to ViewPlanCarriers once to improve performance (convert once for all levels)
            // Convert uses ViewPlan.Get(viewPlan, errorReporter) and may also add 
            // Error code -1073742523 ("The file is corrupted") to the Report.
            var viewPlanCarriers = ViewPlan.GetViewPlans(document, errorReporter).ToList();

            // viewPlanCarriers is a list because GetViewPlans is lazy. Without ToList, every Any()
            // below would query the plans again and report corrupted ones again.
            foreach (var layer in layers)
            {
                // In the flags below, a missing parameter gives null != 0, which is true. These
                // flags are therefore never null, always added, and read as true when absent.
                var level = layer.Element;

                // building story - level is mere storey when this flag is TRUE
                layer.Extension.AddIfNotNull("buildingStory", level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY)?.AsInteger() != 0);

                // structural level / structural storey
                layer.Extension.AddIfNotNull("structure", level.get_Parameter(BuiltInParameter.LEVEL_IS_STRUCTURAL)?.AsInteger() != 0);

                // computation height
                layer.Extension.AddIfNotNull("computationHeight", level.GetLengthPropertyValue(BuiltInParameter.ROOM_COMPUTATION_HEIGHT));

                // ground plane
                layer.Extension.AddIfNotNull("groundPlane", level.get_Parameter(BuiltInParameter.LEVEL_IS_DATUM_DISABLED)?.AsInteger() != 0);

                // storey above
                layer.Extension.AddIfNotNull("storyAbove", level.get_Parameter(BuiltInParameter.LEVEL_HOST)?.AsString());

                // scope box
                layer.Extension.AddIfNotNull("scopeBox", Level.GetScopeBoxReference(level));

                // associated view plans
                layer.Extension.Add("hasAssociatedViewPlans", layer.GetAssociatedViewPlansReferences(viewPlanCarriers).Any());
            }

            // Every level is returned, including those without associated plans.
            return layers;
        }
    }
}
