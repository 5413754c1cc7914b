/*
 * Turns one plane of a plan view's view range into a serializable pair of level name and offset,
 * or null when that plane's level id is not positive.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System.Diagnostics;

namespace Autodesk.RevitExtractor.Artifact.Levels
{
    /// <summary>
    ///     Class that contains the information of the Plane Element
    /// </summary>
    [DebuggerDisplay("{LevelName}, offset: {Offset}")]
    public class ClipPlane
    {
        [JsonProperty(Required = Required.Always)]
        public string LevelName { get; private set; }

        [JsonProperty(Required = Required.Always)]
        public double Offset { get; private set; }

        public static ClipPlane Get(Autodesk.Revit.DB.ViewPlan viewPlan, PlanViewPlane plane)
        {
            var viewRange = viewPlan.GetViewRange();
            var levelId = viewRange.GetLevelId(plane);

            // A level id value of zero or less has no level element to name, so the plane is
            // skipped and the caller stores null.
            if (levelId.Value() <= 0)
            {
                return null;
            }

            double offset = viewRange.GetOffset(plane);

            // The level is fetched only to read its name, and it is disposed when the block exits.
            using (var level = viewPlan.Document.GetElement(levelId))
            {
                return new ClipPlane
                {
                    LevelName = level.Name,
                    Offset = offset
                };
            }
        }
    }
}
