using System;


namespace Autodesk.RevitExtractor
{
    /// <summary>
    /// Indicates what to export from a Revit 2D/3D view:
    /// EXPORT_DWFX_2D, EXPORT_PNG, EXPORT_DWG, EXPORT_SVF_3D.
    /// </summary>
    [Flags]
    public enum VIEW_EXPORT_OPTION
    {
        /// <summary>
        /// Export Nothing
        /// </summary>
        EXPORT_NOTHING  = 0,
        /// <summary>
        /// Export DWFX 2D
        /// </summary>
        EXPORT_DWFX_2D  = 1 << 0,
        /// <summary>
        /// Export PNG
        /// </summary>
        EXPORT_PNG      = 1 << 1,
        /// <summary>
        /// Export DWG
        /// </summary>
        EXPORT_DWG      = 1 << 2,
        /// <summary>
        /// Export SVF 3D
        /// </summary>
        EXPORT_SVF_3D = 1 << 3,
    }
}
