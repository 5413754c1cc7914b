// Replaces RevitIdUtils of the maker's RVT2LMV library: element id <-> long conversions and the global unique id of an
// element seen through a link instance.
using Autodesk.Revit.DB;

namespace RVT2LMV
{
    public static class RevitIdUtils
    {
        public static ElementId Int64ToElementId(this long id)
        {
            return new ElementId(id);
        }

        public static long ElementIdToInt64(ElementId id)
        {
            return (id ?? ElementId.InvalidElementId).Value;
        }

        // The key of an element in the property database: its UniqueId, or "<link instance UniqueId>/<element UniqueId>"
        // for an element of a linked document (link given); null without element.
        public static string GenerateGlobalUniqueId(RevitLinkInstance link, Element element)
        {
            if (element == null)
            {
                return null;
            }
            return link == null ? element.UniqueId : link.UniqueId + "/" + element.UniqueId;
        }
    }
}
