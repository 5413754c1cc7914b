/*
 * Abstract base for curve profiles that records whether the Revit curve is bound and cyclic.
 * Period is copied only for cyclic curves and otherwise stays 0, and each subclass sets Type.
 */
namespace Autodesk.RevitExtractor.Artifact.TopologyMetadata
{
    using System;
    using Revit.DB;

    public abstract class CurveProfile : IProfile
    {
        protected CurveProfile(Curve curve)
        {
            IsBound = curve.IsBound;
            if (curve.IsCyclic)
            {
                IsCyclic = true;
                Period = curve.Period;
            }
        }

        public bool IsBound { get; private set; }
        public bool IsCyclic { get; private set; }
        public ProfileType Type { get; set; }
        public double Period { get; private set; }
    }
}
