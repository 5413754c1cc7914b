using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Autodesk.RevitExtractor.Artifact.Levels
{
    /// <summary>
    ///     Class that contains the information of the Level Element
    /// </summary>
    [DebuggerDisplay("{Id}: {Name}")]
    public class Level : ElementReference<Autodesk.Revit.DB.Level>
    {
        /// <summary>
        /// Constructor of the class that creates a Level element
        /// </summary>
        /// <param name="level"></param>
        private Level(Autodesk.Revit.DB.Level level)
            : base(level)
        {
        }

        /// <summary>
        ///     The elevation of the level
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public double Elevation { get; private set; }

        /// <summary>
        ///     The height of the level
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public double Height { get; private set; }

        /// <summary>
        /// Always created empty by Get. Unlike the other properties, it has no Required attribute.
        /// </summary>
        public IDictionary<string, object> Extension { get; private set; }

        /// <summary>
        /// Height is the difference of the Elevation values: a level at 3.0 with the next at 13.0
        /// gets 10.0. Nothing checks the order, so a nextLevel lying lower gives a negative height.
        /// The top level gets the fixed sentinel instead.
        /// </summary>
        public static Level Get(Autodesk.Revit.DB.Level level, Autodesk.Revit.DB.Level nextLevel)
        {
            // nextLevel is the level ABOVE this level (by convention; level option). 
            // If it is null, no level is above, so this level is the highest.
            var lv = new Level(level)
            {
                Elevation = level.ProjectElevation,

                // This level is the highest (no level above):
                // the actual level height (from/to) is replaced with 2.147483647E+09
                Height = nextLevel != null ? nextLevel.Elevation - level.Elevation : 2.147483647E+09,

                Extension = new Dictionary<string, object>()
            };

            return lv;
        }

        /// <summary>
        /// Returns null both when no scope box is assigned (invalid id) and when the id no longer
        /// resolves to an element.
        /// </summary>
        public static ElementReference<Element> GetScopeBoxReference(Autodesk.Revit.DB.Level level)
        {
            var scopeBoxElementId = level.get_Parameter(BuiltInParameter.DATUM_VOLUME_OF_INTEREST).AsElementId();

            if (scopeBoxElementId.IsValid())
            {
                // Element, therefore .Dispose() not needed.
                var element = level.Document.GetElement(scopeBoxElementId);
                if (element != null)
                {
                    return ElementReference<Element>.Get(element);
                }

                return null;
            }

            return null;
        }

        /// <summary>
        ///     Returns Plan View References for all matching Plan Views on this level
        /// </summary>
        /// <param name="viewPlans">Collection of Plan Views</param>
        /// <returns>Collection of Plan View References</returns>
        public IEnumerable<ViewPlanReference> GetAssociatedViewPlansReferences(IEnumerable<ViewPlan> viewPlans)
        {
            // Plans are matched to this level by name, ignoring case. The query is lazy, so
            // viewPlans is read only when the result is enumerated, and again on each enumeration.
            return viewPlans
                .Where(vpc => string.Equals(vpc.AssociatedLevelName, Name, System.StringComparison.OrdinalIgnoreCase))
                .Select(vpc => ViewPlanReference.Get(vpc.Element));
        }
    }
}
