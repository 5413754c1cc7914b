// Stand-in for Revit's geometry types (Autodesk.Revit.DB): GeometryObject, GeometryElement, Face, IntersectionResult, Options and Reference.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject : IDisposable
    {
        public void Dispose()
        {
        }
    }

    // An element's geometry; nothing in it is read, only whether an element has one.
    public class GeometryElement : GeometryObject
    {
    }

    // A planar face: the plane through Origin with a unit normal, bounded by its edge loops.
    // UV coordinates: u along the world X axis projected into the plane (the world Y axis when the normal is
    // nearly parallel to X), v = normal x u; (0, 0) is the origin given to the constructor.
    public class Face : GeometryObject
    {
        private readonly XYZ origin;
        private readonly XYZ normal;
        private readonly XYZ uAxis;
        private readonly XYZ vAxis;
        private readonly List<CurveLoop> edgeLoops;

        public Face(XYZ origin, XYZ normal, IList<CurveLoop> edgeLoops)
        {
            this.origin = origin ?? throw new ArgumentNullException(nameof(origin));
            this.normal = (normal ?? throw new ArgumentNullException(nameof(normal))).Normalize();
            if (this.normal.GetLength() == 0)
            {
                throw new ArgumentException("The normal of a face must be non-zero.", nameof(normal));
            }
            var reference = Math.Abs(this.normal.X) < 0.9 ? XYZ.BasisX : XYZ.BasisY;
            uAxis = (reference - this.normal * this.normal.DotProduct(reference)).Normalize();
            vAxis = this.normal.CrossProduct(uAxis);
            this.edgeLoops = edgeLoops == null ? new List<CurveLoop>() : edgeLoops.ToList();
        }

        // The foot of the perpendicular from the point to the face's plane, in the face's UV coordinates.
        public IntersectionResult Project(XYZ point)
        {
            var offset = point - origin;
            return new IntersectionResult(new UV(offset.DotProduct(uAxis), offset.DotProduct(vAxis)));
        }

        // The same normal everywhere on a plane.
        public XYZ ComputeNormal(UV point)
        {
            return normal;
        }

        public IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            return edgeLoops.ToList();
        }
    }

    public class IntersectionResult
    {
        internal IntersectionResult(UV uvPoint)
        {
            UVPoint = uvPoint;
        }

        public UV UVPoint { get; }
    }

    public class Options
    {
        public bool IncludeNonVisibleObjects { get; set; }
    }

    // A reference to an element, or to one of its faces (FaceIndex indexes the element's faces; -1 = the element itself).
    public class Reference
    {
        public Reference(ElementId elementId) : this(elementId, -1)
        {
        }

        public Reference(ElementId elementId, int faceIndex)
        {
            ElementId = elementId;
            FaceIndex = faceIndex;
        }

        public ElementId ElementId { get; }
        public int FaceIndex { get; }
    }
}
