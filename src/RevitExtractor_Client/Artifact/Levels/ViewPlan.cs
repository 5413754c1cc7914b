/*
 * Builds a serializable record for each plan view: its level name, parent view name, view range,
 * bounding box and scope box reference. Get fills all of these from Revit parameters and the
 * helper factories. GetViewPlans runs Get over every ViewPlan the collector finds and drops views
 * for which Get returned null. A view that throws an InternalException while being read is
 * reported through the supplied error callback instead of stopping the whole collection.
 */
using Autodesk.ExtractorUtility;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using ExtractorToolkitInterop;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Autodesk.RevitExtractor.Artifact.Levels
{
    /// <summary>
    ///     The class that handles the <see cref="Autodesk.Revit.DB.ViewPlan"/>
    /// </summary>
    [DebuggerDisplay("{Id}: {Name}")]
    public class ViewPlan : ViewPlanReference
    {
        /// <summary>
        /// Constructor of the class that handles the ViewPlan
        /// </summary>
        /// <param name="viewPlan"></param>
        public ViewPlan(Autodesk.Revit.DB.ViewPlan viewPlan)
            : base(viewPlan)
        {
        }

        /// <summary>
        /// AssociatedLevelName
        /// </summary>
        [JsonIgnore]
        public string AssociatedLevelName { get; private set; } = null;

        /// <summary>
        /// ParentViewName
        /// </summary>
        public string ParentViewPlanName { get; private set; } = null;

        /// <summary>
        /// Bounding box of the ViewPlan
        /// The BoundingBox property can be null
        /// </summary>
        public BoundingBox BoundingBox { get; private set; }

        /// <summary>
        /// Null when the view's scope box parameter is missing or invalid, or when it points to no
        /// element.
        /// </summary>
        public ElementReference<Element> ScopeBox { get; private set; } = null;

        /// <summary>
        /// Null when none of the view-range planes refers to a level; see Range.Get.
        /// </summary>
        public Range Range { get; private set; }

        /// <summary>
        /// The ViewPlan factory method
        /// </summary>
        /// <param name="viewPlan"></param>
        /// <param name="errorReporter"></param>
        public static ViewPlan Get(Autodesk.Revit.DB.ViewPlan viewPlan, Action<string, ErrorCodes> errorReporter)
        {
            // Only InternalException is caught; any other exception thrown while reading the view
            // propagates out of this method.
            try
            {
                var vpc = new ViewPlan(viewPlan)
                {
                    AssociatedLevelName = GetAssociatedLevelName(viewPlan),
                    ParentViewPlanName = GetParentViewName(viewPlan),
                    Range = Range.Get(viewPlan),
                    BoundingBox = BoundingBox.Get(viewPlan.get_BoundingBox(null)),
                    ScopeBox = GetScopeBoxReference(viewPlan)
                };
                return vpc;
            }
            catch (InternalException ex)
            {
                // The message carries the element id and title so the broken view can be found;
                // Get then returns null, which GetViewPlans filters out.
                var msg = $"The ViewPlan is corrupted. ElementId: {viewPlan.Id}, Title: {viewPlan.Title}.";
                // Error code -1073742523 is "The file is corrupted"
                errorReporter(ExceptionMessageBuilder.CreateMessage(msg, ex), ErrorCodes.FILE_IS_BROKEN);
                return null;
            }
        }

        private static string GetAssociatedLevelName(Autodesk.Revit.DB.ViewPlan viewPlan)
        {
            // Returns null when the view has no level parameter.
            // Level.GetAssociatedViewPlansReferences compares this text to level names without
            // regard to case.
            return viewPlan.get_Parameter(BuiltInParameter.PLAN_VIEW_LEVEL)?.AsString();
        }

        private static string GetParentViewName(Autodesk.Revit.DB.ViewPlan viewPlan)
        {
            var parameter = viewPlan.get_Parameter(BuiltInParameter.VIEW_PARENT_VIEW_NAME);
            if (parameter != null)
            {
                // AsValueString returns the parameter's display text rather than a raw stored
                // value.
                return parameter.AsValueString();
            }

            return null;
        }

        public static ElementReference<Element> GetScopeBoxReference(Autodesk.Revit.DB.ViewPlan viewPlan)
        {
            var scopeBoxParameter = viewPlan.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP)?.AsElementId();
            if (scopeBoxParameter.IsValid())
            {
                // GET ELEMENT (Element can be a heavy element: .Dispose() is called after Element is sent to ElementReference)
                var scopeBoxElement = viewPlan.Document.GetElement(scopeBoxParameter);
                if (scopeBoxElement != null)
                {
                    return ElementReference<Element>.Get(scopeBoxElement);
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Lazy: every enumeration runs Get again for each view and can report the same corrupted
        /// view more than once, so LevelsProvider turns the result into a list once.
        /// </summary>
        public static IEnumerable<ViewPlan> GetViewPlans(Document document, Action<string, ErrorCodes> errorReporter)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(Autodesk.Revit.DB.ViewPlan))
                .OfType<Autodesk.Revit.DB.ViewPlan>()
                .Select(el => Get(el, errorReporter))
                .Where(el => el != null);
        }
    }
}
