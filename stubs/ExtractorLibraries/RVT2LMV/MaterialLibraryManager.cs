// Replaces MaterialLibraryManager of the maker's RVT2LMV library: records the material library folder (from Revit.ini)
// that the renderers would load materials from, and logs it.
using System;
using System.IO;
using log4net;

namespace RVT2LMV
{
    public class MaterialLibraryManager : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MaterialLibraryManager));
        private string _folder;

        public void Initialize(string folder)
        {
            _folder = string.IsNullOrEmpty(folder) ? null : folder;
            Log.Info("Material library: " + (_folder ?? "none"));
            if (_folder != null && !Directory.Exists(_folder))
            {
                Log.Warn("Material library folder does not exist: " + _folder);
            }
        }

        public void Dispose()
        {
            if (_folder != null)
            {
                Log.Debug("Material library released: " + _folder);
                _folder = null;
            }
        }
    }
}
