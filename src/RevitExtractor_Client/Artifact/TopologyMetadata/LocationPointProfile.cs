/*
 * Stores an element's location point as a three-item list plus its rotation, with Type set to
 * Point by default.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor.Artifact.TopologyMetadata
{
    public class LocationPointProfile : IProfile
    {
        public LocationPointProfile(LocationPoint locationPoint)
        {
            Point = new List<double>
            {
                locationPoint.Point.X,
                locationPoint.Point.Y,
                locationPoint.Point.Z
            };
            // If reading Rotation throws, the profile records 0 instead of failing.
            try
            {
                Rotation = locationPoint.Rotation;
            }
            catch
            {
                Rotation = 0;
            }
        }

        public double Rotation{ get; private set; }
        public List<double> Point { get; private set; }
        public ProfileType Type { get; set; } = ProfileType.Point;
    }
}
