using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor.Task
{
    /// <summary>
    /// Helper class for ExportDWGSettings, used in DWGTask.cs.
    /// This class decouples DWGTask from the ExportDWGSettings API.
    /// </summary>
    internal static class ExportDWGSettingsHelper
    {
        /// <summary>
        /// Gets the active predefined settings.
        /// </summary>
        public static ExportDWGSettings GetActivePredefinedSettings(Document document)
        {
            // A null document fails here with an argument error before any Revit API call.
            if (document == null)
                throw new System.ArgumentNullException(nameof(document));

            return ExportDWGSettings.GetActivePredefinedSettings(document);
        }

        /// <summary>
        /// Finds export DWG settings by name
        /// </summary>
        /// <param name="document">The Revit document</param>
        /// <param name="name">The name of the settings</param>
        public static ExportDWGSettings FindByName(Document document, string name)
        {
            if (document == null)
                throw new System.ArgumentNullException(nameof(document));

            // An empty name is rejected too, with the same exception type as null; DWGTask checks
            // for empty before calling.
            if (string.IsNullOrEmpty(name))
                throw new System.ArgumentNullException(nameof(name));

            return ExportDWGSettings.FindByName(document, name);
        }

    }
}
