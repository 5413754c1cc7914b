/*
 * Collects the five view-range planes of a plan view as ClipPlane values, each looked up on its
 * own through ClipPlane.Get, and returns null instead of an object when none of them resolves to a
 * level.
 */
using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor.Artifact.Levels
{
    public class Range
    {
        /// <summary>
        /// Get never assigns this property, so it stays null for ranges built there.
        /// </summary>
        public ViewPlan ViewPlan { get; private set; }

        public ClipPlane TopClipPlane { get; private set; }

        public ClipPlane BottomClipPlane { get; private set; }

        public ClipPlane ViewDepthPlane { get; private set; }

        public ClipPlane UnderlayBottom { get; private set; }

        public ClipPlane CutPlane { get; private set; }

        private bool IsEmpty()
        {
            return ViewPlan == null &&
                TopClipPlane == null &&
                BottomClipPlane == null &&
                ViewDepthPlane == null &&
                UnderlayBottom == null &&
                CutPlane == null;
        }

        /// <summary>
        /// Returns null only if all five ClipPlane.Get calls return null; one plane with a level is
        /// enough to keep the Range, and the other planes are left null.
        /// </summary>
        public static Range Get(Autodesk.Revit.DB.ViewPlan viewPlan)
        {
            var vp = new Range
            {
                TopClipPlane = ClipPlane.Get(viewPlan, PlanViewPlane.TopClipPlane),
                BottomClipPlane = ClipPlane.Get(viewPlan, PlanViewPlane.BottomClipPlane),
                ViewDepthPlane = ClipPlane.Get(viewPlan, PlanViewPlane.ViewDepthPlane),
                UnderlayBottom = ClipPlane.Get(viewPlan, PlanViewPlane.UnderlayBottom),
                CutPlane = ClipPlane.Get(viewPlan, PlanViewPlane.CutPlane)
            };

            if (vp.IsEmpty())
            {
                return null;
            }

            return vp;
        }
    }
}
