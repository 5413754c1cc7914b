// Stand-in for Revit's geometry types (Autodesk.Revit.DB): HostObjectUtils and Autodesk.Revit.DB.IFC.ExporterIFCUtils.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class HostObjectUtils
    {
        // References (host id + face index) of the host's faces whose normal points up (Z > 0.5).
        public static IList<Reference> GetTopFaces(HostObject host)
        {
            var references = new List<Reference>();
            var faces = host.GetFaces();
            if (faces == null)
            {
                return references;
            }
            for (var i = 0; i < faces.Count; i++)
            {
                var normal = faces[i]?.ComputeNormal(new UV(0, 0));
                if (normal != null && normal.Z > 0.5)
                {
                    references.Add(new Reference(host.Id, i));
                }
            }
            return references;
        }
    }
}

namespace Autodesk.Revit.DB.IFC
{
    public static class ExporterIFCUtils
    {
        public static bool HasElevationProfile(Wall wall)
        {
            return wall.ElevationProfile != null && wall.ElevationProfile.Count > 0;
        }

        // The wall's elevation profile loops; empty when it has none.
        public static IList<CurveLoop> GetElevationProfile(Wall wall)
        {
            return wall.ElevationProfile == null ? new List<CurveLoop>() : wall.ElevationProfile.ToList();
        }
    }
}
