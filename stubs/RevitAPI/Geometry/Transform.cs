// Stand-in for Revit's geometry types (Autodesk.Revit.DB): Transform (3x4 affine map) and TransformWithBoundary.
using System;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    // p' = Origin + p.X * BasisX + p.Y * BasisY + p.Z * BasisZ (the basis vectors are the columns of the linear part).
    public class Transform
    {
        public Transform()
        {
            BasisX = XYZ.BasisX;
            BasisY = XYZ.BasisY;
            BasisZ = XYZ.BasisZ;
            Origin = XYZ.Zero;
        }

        public Transform(Transform source)
        {
            BasisX = source.BasisX;
            BasisY = source.BasisY;
            BasisZ = source.BasisZ;
            Origin = source.Origin;
        }

        private Transform(XYZ basisX, XYZ basisY, XYZ basisZ, XYZ origin)
        {
            BasisX = basisX;
            BasisY = basisY;
            BasisZ = basisZ;
            Origin = origin;
        }

        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public XYZ Origin { get; set; }

        public double Scale => BasisX.GetLength();

        // A new instance each time: callers modify what they get.
        public static Transform Identity => new Transform();

        public static Transform CreateTranslation(XYZ vector)
        {
            return new Transform { Origin = vector };
        }

        // Right-handed rotation by angle (radians) about an axis through the origin (Rodrigues' formula).
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            var k = axis.Normalize();
            if (k.GetLength() == 0)
            {
                throw new ArgumentException("The rotation axis has zero length.", nameof(axis));
            }
            XYZ Rotate(XYZ v)
            {
                return v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            }
            return new Transform(Rotate(XYZ.BasisX), Rotate(XYZ.BasisY), Rotate(XYZ.BasisZ), XYZ.Zero);
        }

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            return CreateTranslation(origin) * CreateRotation(axis, angle) * CreateTranslation(-origin);
        }

        public XYZ OfPoint(XYZ point)
        {
            return Origin + OfVector(point);
        }

        public XYZ OfVector(XYZ vector)
        {
            return BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;
        }

        // (a.Multiply(b)).OfPoint(p) == a.OfPoint(b.OfPoint(p)).
        public Transform Multiply(Transform right)
        {
            return new Transform(OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ), OfPoint(right.Origin));
        }

        public static Transform operator *(Transform left, Transform right)
        {
            return left.Multiply(right);
        }

        public Transform ScaleBasisAndOrigin(double scale)
        {
            return new Transform(BasisX * scale, BasisY * scale, BasisZ * scale, Origin * scale);
        }

        // Not serialized: each call builds a new transform, so a serializer walking it would never stop.
        [JsonIgnore]
        public Transform Inverse
        {
            get
            {
                XYZ a = BasisX, b = BasisY, c = BasisZ;
                var det = a.DotProduct(b.CrossProduct(c));
                if (Math.Abs(det) < 1e-12)
                {
                    throw new InvalidOperationException("The transform is not invertible.");
                }
                // Rows of the inverse of the matrix [a b c] (columns) are (b x c, c x a, a x b) / det.
                var r0 = b.CrossProduct(c) / det;
                var r1 = c.CrossProduct(a) / det;
                var r2 = a.CrossProduct(b) / det;
                var inverse = new Transform(
                    new XYZ(r0.X, r1.X, r2.X),
                    new XYZ(r0.Y, r1.Y, r2.Y),
                    new XYZ(r0.Z, r1.Z, r2.Z),
                    XYZ.Zero);
                inverse.Origin = -inverse.OfVector(Origin);
                return inverse;
            }
        }
    }

    /// <summary>
    /// Holds only the model-to-projection transform: this stub has no GetBoundary, unlike Revit's
    /// TransformWithBoundary, which also gives the boundary curve loop.
    /// </summary>
    public class TransformWithBoundary
    {
        private readonly Transform modelToProjection;

        public TransformWithBoundary(Transform modelToProjection)
        {
            this.modelToProjection = modelToProjection;
        }

        public Transform GetModelToProjectionTransform()
        {
            return modelToProjection == null ? null : new Transform(modelToProjection);
        }
    }
}
