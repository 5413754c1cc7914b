/*
 * Captures the flip and mirror state, host id, a flattened placement transform and the host face
 * normal of a family instance. All values are read in the constructor. An exception is logged as
 * an error; properties read before it stay set and the rest keep their defaults.
 */
using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor.Artifact.TopologyMetadata
{
    using log4net;

    public class FamilyInstanceMetadata
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(FamilyInstanceMetadata));

        public FamilyInstanceMetadata(FamilyInstance instance)
        {
            Initialize(instance);
        }
        public bool FacingFlipped { get; private set; }
        public bool HandFlipped { get; private set; }
        public bool Mirrored { get; private set; }
        public bool IsWorkPlaneFlipped { get; private set; }
        public string HostId { get; private set; }
        public double[] HostFaceNormal { get; private set; }
        public double[] Transform { get; private set; }

        private void Initialize(FamilyInstance instance)
        {
            try
            {
                // Each flip flag is read only when the instance supports that flip, so otherwise
                // it stays false.
                if (instance.CanFlipWorkPlane)
                {
                    IsWorkPlaneFlipped = instance.IsWorkPlaneFlipped;
                }
                if (instance.Host != null)
                {
                    HostId = instance.Host.UniqueId;
                }
                if (instance.CanFlipFacing)
                {
                    FacingFlipped = instance.FacingFlipped;
                }
                if (instance.CanFlipHand)
                {
                    HandFlipped = instance.HandFlipped;
                }
                // Mirrored is read unconditionally, unlike the flip flags.
                Mirrored = instance.Mirrored;
                ExportTransform(instance);
                ExportHostFaceNormal(instance);
            }
            catch (System.Exception ex)
            {
                log.Error("Error during collection of family instance metadata.", ex);
            }
        }

        /// <summary>
        /// Flattens the instance transform into 12 numbers: BasisX, BasisY, BasisZ and then Origin,
        /// three components each.
        /// </summary>
        private void ExportTransform(FamilyInstance instance)
        {
            var transform = instance.GetTransform();
            if (transform != null)
            {
                Transform = new double[] {
                    transform.BasisX.X,
                    transform.BasisX.Y,
                    transform.BasisX.Z,

                    transform.BasisY.X,
                    transform.BasisY.Y,
                    transform.BasisY.Z,

                    transform.BasisZ.X,
                    transform.BasisZ.Y,
                    transform.BasisZ.Z,

                    transform.Origin.X,
                    transform.Origin.Y,
                    transform.Origin.Z,
                };
            }
        }

        /// <summary>
        /// Finds the host face normal at the instance: the location point is projected onto the
        /// referenced host face, and the normal is computed at the projected UV point.
        /// HostFaceNormal stays null when the instance is not point-located or has no host face,
        /// and when the face or the projection cannot be resolved.
        /// </summary>
        private void ExportHostFaceNormal(FamilyInstance instance)
        {
            if (instance.HostFace == null)
                return;

            var locationPoint = instance.Location as LocationPoint;
            using (var element = instance.Document.GetElement(instance.HostFace.ElementId))
            {
                if (element == null || locationPoint == null)
                    return;

                var hostFace = element.GetGeometryObjectFromReference(instance.HostFace) as Face;
                if (hostFace != null)
                {
                    var projectionResult = hostFace.Project(locationPoint.Point);
                    if (projectionResult != null)
                    {
                        var normalAtNearestPoint = hostFace.ComputeNormal(projectionResult.UVPoint);
                        if (normalAtNearestPoint != null)
                            HostFaceNormal = new[] { normalAtNearestPoint.X, normalAtNearestPoint.Y, normalAtNearestPoint.Z };
                    }
                }
            }
        }
    }
}
