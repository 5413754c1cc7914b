// Replaces REUtils of the maker's RVT2LMV library (namespace RVT2LMV.RvtExtractorUtils): the loaded linked documents of a document.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RVT2LMV.RvtExtractorUtils
{
    public class REUtils
    {
        private static readonly REUtils _instance = new REUtils();

        public static REUtils Instance()
        {
            return _instance;
        }

        // One entry per loaded document, in link instance order (several instances of one link give it once).
        public IEnumerable<Document> GetLinkedDocuments(Document document)
        {
            if (document == null)
            {
                return Enumerable.Empty<Document>();
            }
            return new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).OfType<RevitLinkInstance>()
                .Select(link => link.GetLinkDocument()).Where(doc => doc != null).Distinct().ToList();
        }
    }
}
