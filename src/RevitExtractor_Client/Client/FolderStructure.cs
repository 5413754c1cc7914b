using System;
using System.IO;
using Autodesk.Revit.DB;
using log4net;

namespace Autodesk.RevitExtractor
{
    /// <summary>
    /// The output folders, created: the root, its Resource and Extended folders and one staging folder per view below Resource.
    /// </summary>
    public class FolderStructure
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FolderStructure));

        public FolderStructure(string outdir, string outdirRoot)
        {
            Root = outdir;
            Directory.CreateDirectory(ResourceFolder);
            Directory.CreateDirectory(ExtendedFolder);
        }

        public string Root { get; }

        public string ResourceFolder => Path.Combine(Root, "Resource");

        public string ExtendedFolder => Path.Combine(Root, "Extended");

        /// <summary>
        /// The staging folder of a view: Resource/[subFolderName/]&lt;view type&gt;/&lt;view name&gt;; created when
        /// createFolder is set. Null when it cannot be created.
        /// </summary>
        public string getStagingFolder(View view, bool isNewlyCreated, bool createFolder, string subFolderName = null, bool masterView = false)
        {
            var parent = masterView && !string.IsNullOrEmpty(subFolderName) ? Path.Combine(ResourceFolder, subFolderName) : ResourceFolder;
            var folder = Path.Combine(parent, Task.Utility.encodeFileName(view.ViewType.ToString()), Task.Utility.encodeFileName(ViewResolver.GetViewDisplayName(view)));
            if (createFolder)
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception ex)
                {
                    Log.Error($"Cannot create the staging folder {folder}", ex);
                    return null;
                }
            }
            return folder;
        }
    }
}
