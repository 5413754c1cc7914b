using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor
{
    public static class ElementIdExtensions
    {
        /// <summary>
        /// Checks whether this is an invalid id.
        /// </summary>
        public static bool IsInvalid(this ElementId id)
        {
            // Null counts as invalid, so this is safe to call on a null reference.
            return id == null || ElementId.InvalidElementId == id;
        }

        /// <summary>
        /// Checks whether this is a valid id.
        /// </summary>
        public static bool IsValid(this ElementId id)
        {
            // Because IsInvalid accepts null, a null id reports false here.
            return !id.IsInvalid();
        }

        /// <summary>
        /// Returns the value of the element id.
        /// Please use this method instead of accessing the Value property directly.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static long Value(this ElementId id)
        {
            // The instance property takes precedence over this extension, so this reads the
            // property and does not recurse; a null id throws NullReferenceException.
            return id.Value;
        }
    }
}
