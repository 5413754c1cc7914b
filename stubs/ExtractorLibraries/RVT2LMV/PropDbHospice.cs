// Replaces PropDbHospice of the maker's RVT2LMV library: keeps the property database manager built for each open document
// so that later tasks (DWFx, SVF, post property db, AEC model data) reach it.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RVT2LMV
{
    public class PropDbHospice
    {
        private static readonly PropDbHospice _instance = new PropDbHospice();
        private readonly Dictionary<Document, IDbManager> _managers = new Dictionary<Document, IDbManager>(ReferenceEqualityComparer.Instance);

        private PropDbHospice()
        {
        }

        public static PropDbHospice Instance()
        {
            return _instance;
        }

        public void AddDbManager(Document document, IDbManager dbManager)
        {
            lock (_managers)
            {
                _managers[document] = dbManager;
            }
        }

        public IDbManager GetDbManager(Document document)
        {
            lock (_managers)
            {
                return document != null && _managers.TryGetValue(document, out var dbManager) ? dbManager : null;
            }
        }
    }
}
