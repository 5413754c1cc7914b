/*
 * Builds, for one Revit element, a geometric profile and a dictionary of extra metadata, keyed by
 * the element's unique id. The profile comes from the first source that yields something: a wall
 * elevation profile, then the top faces of a host object, then a point location, then a curve
 * location through ProfileCurveFactory. The metadata then adds family instance details, the
 * level's unique id, and wall flip and orientation. Failures are logged as warnings and keep
 * whatever was already collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using log4net;
using RevitAssemblyResolver;

namespace Autodesk.RevitExtractor.Artifact.TopologyMetadata
{

    public class ElementMetadata
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ElementMetadata));

        public ElementMetadata(Element element)
        {
            MetaData = new Dictionary<string, object>();
            Initialize(element);
        }

        public string ElementId { get; set; }
        public IProfile Profile { get; set; }
        public Dictionary<string, object> MetaData { get; set; }

        /// <summary>
        /// One try covers both steps, so an exception while finding the profile also skips the
        /// metadata collection.
        /// </summary>
        private void Initialize(Element element)
        {
            try
            {
                ElementId = element.UniqueId;
                CollectElementLocation(element);
                CollectElementMetaData(element);
            }
            catch (Exception e)
            {
                log.Warn("Element metadata collection exception", e);
            }
        }

        private void CollectElementLocation(Element element)
        {
            // Walls are tried as elevation profiles first. A wall without one falls through to the
            // host object path, since Wall is itself a HostObject.
            if (element is Wall wall && ExtractWallElevationProfile(wall))
                return;
            if (element is HostObject hostObject && GetHosObjectProfile(hostObject))
                return;

            if (element.Location is LocationPoint point)
            {
                Profile = new LocationPointProfile(point);
                return;
            }

            if (element.Location is LocationCurve curveLocation && curveLocation.Curve != null)
                Profile = ProfileCurveFactory.GetCurveProfile(curveLocation.Curve);
        }

        private void CollectElementMetaData(Element element)
        {
            try
            {
                var familyInstance = element as FamilyInstance;
                if (familyInstance != null)
                    MetaData.Add("familyInstance", new FamilyInstanceMetadata(familyInstance));

                // The level is recorded only when LevelId resolves to a Level, so elements with no
                // level get no levelId key.
                using (var level = element.Document.GetElement(element.LevelId))
                    if (level is Level lvl)
                        MetaData.Add("levelId", lvl.UniqueId);

                if (element is Wall wall)
                {
                    MetaData.Add("wallFlipped", wall.Flipped);
                    if (wall.Orientation != null)
                        MetaData.Add("wallExteriorSide",
                            new []{wall.Orientation.X, wall.Orientation.Y, wall.Orientation.Z});
                }
            }
            catch (Exception e)
            {
                log.Warn($"Can't extract additional metadata for element: {element.Id}", e);
            }
        }

        /// <summary>
        /// Called only for walls, so isElevationProfile is set for walls and never for other
        /// elements. It is true only when at least one curve loop was turned into a PolyCurve.
        /// </summary>
        private bool ExtractWallElevationProfile(Wall wall)
        {
            if (wall == null)
            {
                MetaData.Add("isElevationProfile", false);
                return false;
            }
            
            if (ExporterIFCUtils.HasElevationProfile(wall))
            {
                var polyCurveArray = new PolyCurveArray();
                // Each curve loop of the IFC elevation profile becomes one PolyCurve in the array.
                foreach (var curveLoop in ExporterIFCUtils.GetElevationProfile(wall))
                {
                    var curveArray = new CurveArray();
                    foreach (var curve in curveLoop)
                    {
                        curveArray.Append(curve);
                    }
                    polyCurveArray.Curves.Add(new PolyCurve(curveArray));
                }

                if (polyCurveArray.Curves.Any())
                {
                    Profile = polyCurveArray;
                    MetaData.Add("isElevationProfile", true);
                    return true;
                }
            }

            MetaData.Add("isElevationProfile", false);
            return false;
        }

        /// <summary>
        /// Collects every edge loop of each top face as a PolyCurve. Any exception drops all loops
        /// gathered so far and reports no profile.
        /// </summary>
        private bool GetHosObjectProfile(HostObject element)
        {
            var polyCurveArray = new PolyCurveArray();
            try
            {
                var references = HostObjectUtils.GetTopFaces(element);

                foreach (var reference in references)
                {
                    // A reference that does not resolve to a Face is skipped.
                    using (var face = element.Document.GetElement(reference).GetGeometryObjectFromReference(reference) as Face)
                    {
                        if (face != null)
                        {
                            foreach (var curveLoop in face.GetEdgesAsCurveLoops())
                            {
                                var curveArray = new CurveArray();
                                foreach (var curve in curveLoop)
                                {
                                    curveArray.Append(curve);
                                }
                                polyCurveArray.Curves.Add(new PolyCurve(curveArray));
                            }
                        }
                    }
                }
            }
            catch
            {
                return false;
            }

            if (polyCurveArray.Curves.Any())
            {
                Profile = polyCurveArray;
                return true;
            }

            return false;
        }



    }
}
