// Stand-in for Revit's geometry types (Autodesk.Revit.DB): CurveArray and CurveLoop (ordered lists of curves).
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CurveArray : IEnumerable
    {
        private readonly List<Curve> curves = new List<Curve>();

        public void Append(Curve curve)
        {
            curves.Add(curve);
        }

        public IEnumerator GetEnumerator()
        {
            return curves.GetEnumerator();
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();

        /// <summary>
        /// This appends without Revit's check that the curve starts where the loop's last curve
        /// ends.
        /// </summary>
        public void Append(Curve curve)
        {
            curves.Add(curve);
        }

        public IEnumerator<Curve> GetEnumerator()
        {
            return curves.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
