using System.IO;

namespace Autodesk.RevitExtractor.Utility
{
    public static class FileUtility
    {
        private const int MaxPathLength = 259;

        /// <summary>
        /// Gives the full path of "folder/fileName.extension", the file name shortened so that the path stays within
        /// the path length limit; fileNameInFolder receives that (shortened) name without its extension.
        /// </summary>
        public static string GetFullFilePath(string folder, string fileName, string extension, out string fileNameInFolder)
        {
            var room = MaxPathLength - Path.GetFullPath(folder).Length - extension.Length - 2;
            fileNameInFolder = fileName.Length > room && room > 0 ? fileName.Substring(0, room) : fileName;
            return Path.Combine(folder, fileNameInFolder + "." + extension);
        }
    }
}
