using System.Diagnostics;
using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor.Artifact.Levels
{
    /// <summary>
    ///     Class that handles the ViewPlan Element.
    /// </summary>
    [DebuggerDisplay("{Id}: {Name}")]
    public class ViewPlanReference : ElementReference<Autodesk.Revit.DB.ViewPlan>
    {
        /// <summary>
        /// Keeps only the base element reference data, without the range, boxes or names that
        /// ViewPlan adds.
        /// </summary>
        public ViewPlanReference(Autodesk.Revit.DB.ViewPlan viewPlan) : base(viewPlan)
        {
        }

        /// <summary>
        ///     The ViewPlanReference Factory method
        /// </summary>
        /// <param name="viewPlan"></param>
        /// <returns>ViewPlanReference</returns>
        public new static ViewPlanReference Get(Autodesk.Revit.DB.ViewPlan viewPlan)
        {
            // The new keyword hides the base Get. A call written as ElementReference<ViewPlan>.Get
            // binds at compile time and does not reach this one.
            return new ViewPlanReference(viewPlan);
        }
    }
}
