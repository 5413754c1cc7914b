/*
 * Flattens a Revit transform into twelve doubles and can optionally zero out values within
 * DOUBLE_EPS of zero.
 */
using Autodesk.Revit.DB;
using System;

namespace Autodesk.RevitExtractor.Artifact
{
    public class RevitTransformToJson
    {
        public static double DOUBLE_EPS = 1e-9;

        /// <summary>
        /// Get Flat 4x3 Matrix
        /// </summary>
        public static double[] To4x3Matrix(Transform transform, bool roundIfAlmostZero = false)
        {
            // Order is BasisX, BasisY, BasisZ, then Origin, so the identity transform gives 1,0,0,
            // 0,1,0, 0,0,1, 0,0,0.
            double[] matrix = new double[] {
                transform.BasisX.X, transform.BasisX.Y, transform.BasisX.Z,
                transform.BasisY.X, transform.BasisY.Y, transform.BasisY.Z,
                transform.BasisZ.X, transform.BasisZ.Y, transform.BasisZ.Z,
                transform.Origin.X, transform.Origin.Y, transform.Origin.Z
                };
            if (roundIfAlmostZero)
            {
                RoundIfAlmostZero(ref matrix);
            }
            return matrix;
        }

        public static bool AlmostZero(double dd)
        {
            // Inclusive bound: with DOUBLE_EPS at 1e-9, the value 1e-9 counts as zero but 2e-9
            // does not.
            return Math.Abs(dd) <= DOUBLE_EPS;
        }

        public static double RoundIfAlmostZero(double value)
        {
            return AlmostZero(value) ? 0.0 : value;
        }

        public static void RoundIfAlmostZero(ref double[] values)
        {
            // Replaces each element in place, so -3e-12 becomes 0.0 and 0.5 stays 0.5.
            for (var i = 0; i < values.Length; i++)
            {
                values[i] = RoundIfAlmostZero(values[i]);
            }
        }
    }
}
