using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.ExtractorUtility;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using log4net;

namespace Autodesk.RevitExtractor.Task
{
    /// <summary>
    /// Helpers shared by the extraction tasks.
    /// </summary>
    public static class Utility
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Utility));

        /// <summary>
        /// Joins the platform's invalid file-name characters with the Windows reserved ones, so
        /// names are cleaned the same way on every platform.
        /// </summary>
        private static readonly char[] ProhibitedFileNameChars = Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").Distinct().ToArray();

        // Characters that Revit does not accept in element names.
        private static readonly char[] ProhibitedNameChars = "\\:{}[]|;<>?`~".ToCharArray();

        /// <summary>
        /// Converts a Revit view type to the view type name written in the view information.
        /// </summary>
        public static string ConverTo(this ViewType viewType)
        {
            switch (viewType)
            {
                case ViewType.ThreeD:
                    return "3D";
                case ViewType.DrawingSheet:
                    return "Sheet";
                default:
                    return viewType.ToString();
            }
        }

        /// <summary>
        /// Makes a view name usable as a file name.
        /// </summary>
        public static string encodeFileName(string name)
        {
            // For example, "A/B: C." becomes "A_B_ C". A name made only of dots and spaces gives
            // an empty string.
            var chars = name.Select(c => ProhibitedFileNameChars.Contains(c) ? '_' : c).ToArray();
            return new string(chars).TrimEnd('.', ' ');
        }

        /// <summary>
        /// Returns the file name, suffixed with _1, _2 ... when a file or folder of that name already exists in the folder.
        /// </summary>
        public static string tryParseFilePath(string fileName, string folder)
        {
            var result = fileName;
            // Matches any extension, so an existing "Plan.pdf" makes "Plan" become "Plan_1", then
            // "Plan_2". Suffixes are never chained. The folder must exist, or the enumeration
            // throws.
            for (int i = 1; Directory.EnumerateFileSystemEntries(folder, result + ".*").Any(); i++)
            {
                result = $"{fileName}_{i}";
            }
            return result;
        }

        public static string ReplaceProhibitedChars(this string name)
        {
            // A different set from the file-name one: braces, brackets, ';', '`' and '~' are
            // replaced, while '/' and '*' are kept.
            return new string(name.Select(c => ProhibitedNameChars.Contains(c) ? '_' : c).ToArray());
        }

        public static void ForceToExportWithImageQuality(Document document, RasterQualityType quality, out string oldValue)
        {
            var printParameters = document.PrintManager.PrintSetup.CurrentPrintSetting.PrintParameters;
            // The enum name as text, so the caller can parse it back to restore the setting.
            oldValue = printParameters.RasterQuality.ToString();
            printParameters.RasterQuality = quality;
            Log.InfoFormat("Raster quality changed from {0} to {1}", oldValue, quality);
        }

        public static void SetObjectIdFlagOfDwfExportOptions(DWFXExportOptions options, bool exportObjectIds)
        {
            options.ExportObjectData = exportObjectIds;
        }

        public static void SwitchJournalFolder(Product product, string journalFolder)
        {
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(journalFolder);
            product.SetJournalFolder(journalFolder);
        }

        /// <summary>
        /// Logs how long a block took and the peak memory after it.
        /// </summary>
        public sealed class LogDurationAndPeakMemory : IDisposable
        {
            private readonly string m_description;
            /// <summary>
            /// The timer starts at construction, so the logged time covers construction to Dispose;
            /// intended for a using block.
            /// </summary>
            private readonly Stopwatch m_watch = Stopwatch.StartNew();

            public LogDurationAndPeakMemory(string description)
            {
                m_description = description;
            }

            public void Dispose()
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    Log.InfoFormat("{0}: {1} ms, peak memory {2}", m_description, m_watch.ElapsedMilliseconds, MemoryUtility.PeakMemoryUsageString(process));
                }
            }
        }
    }
}
