/*
 * Repairs broken external references in the open host document so later tasks see working links.
 * ResolveLinkFiles walks every external file reference; for a missing or invalid one it searches
 * disk for a file of the same name and passes any hit to one of the two ReloadLinkFromFoundFile
 * overloads. A second pass finds Revit link types that have no file reference and are not loaded,
 * and reloads them the same way. Failures become status messages through ReportPartStatusChanged,
 * gated by ShouldReportMessage. Search and reload exceptions are caught inside the loops, so one
 * bad link does not stop the others.
 */
using Autodesk.ExtractorUtility;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using System.IO;
using ExtractorToolkitInterop;


namespace Autodesk.RevitExtractor.Task
{
    /// <summary>
    /// TaskManager puts this task in the list that runs before the transaction group opens, so
    /// reloaded links are in place before any export task in the same run reads the document.
    /// </summary>
    class ResolveLinkfileTask : AbstractTask
    {
        public ResolveLinkfileTask(TaskContext context)
            : base(context, "Resolve the link files.")
        {

        }

        public override bool IsEnabled()
        {
            // Always enabled: link resolution does not depend on any conversion option, unlike
            // SVFTask, which depends on Options.svf.
            return true;
        }

        public override void Run()
        {
            ResolveLinkFiles();
        }

        /// <summary>
        /// Resolve the reloadable link file.
        /// </summary>
        public void ResolveLinkFiles()
        {
            // Returns the element ids that carry external file references; each id is looked up
            // again below to read its type, status and saved path.
            var allFileLinks = Autodesk.Revit.DB.ExternalFileUtils.GetAllExternalFileReferences(Document);
            if (allFileLinks != null)
            {
                foreach (var linkid in allFileLinks)
                {
                    var externalFileReference = Autodesk.Revit.DB.ExternalFileUtils.GetExternalFileReference(Document, linkid);
                    if (externalFileReference == null )
                        continue;
                    // Only the listed reference types are examined. Decals, and any type not named
                    // in this switch, fall through with no action.
                    switch (externalFileReference.ExternalFileReferenceType)
                    {
                        case ExternalFileReferenceType.Decal:
                            break;
                        case ExternalFileReferenceType.RasterImage:
                        case ExternalFileReferenceType.RevitLink:
                        case ExternalFileReferenceType.AcDwgLink:
                        case ExternalFileReferenceType.CADLink:
                        case ExternalFileReferenceType.ReservedPointCloudLink:
                            // Links that still resolve (Valid) are left alone; only Missing and
                            // Invalid ones are searched for on disk.
                            switch (externalFileReference.GetLinkedFileStatus())
                            {
                                case LinkedFileStatus.Valid: break;
                                case LinkedFileStatus.Missing:
                                case LinkedFileStatus.Invalid:
                                    try
                                    {
                                        // Both searches start from the folder of the host RVT, so
                                        // a link file placed in the host's folder tree can be
                                        // found even when its saved path points elsewhere.
                                        var hostfilefolder = Path.GetDirectoryName(Options.RvtPath);//the folder path of host file
                                        // The saved absolute path is used for its file name and,
                                        // for relative links, as the first name tried; a saved
                                        // path ending in Tower.rvt gives linkfilename Tower.rvt.
                                        var linkfileabsolutepath = ModelPathUtils.ConvertModelPathToUserVisiblePath(externalFileReference.GetAbsolutePath());//the absolute path when the host file was last saved with the link file
                                        string linkfilename = Path.GetFileName(linkfileabsolutepath);//file name of the link file
                                        String foundfilepath = "";
                                        switch (externalFileReference.PathType)
                                        {
                                            case PathType.Relative:
                                                // Searches the host folder tree first and falls back
                                                // to Options.outdirRoot. The first match wins, so a
                                                // same-named file anywhere under the host folder
                                                // beats one under the output root.
                                                foundfilepath = FindRelativePathByDepthfirstTraversal(linkfileabsolutepath, linkfilename, hostfilefolder, Options.outdirRoot); //do depth - first traversal
                                                if (string.IsNullOrEmpty(foundfilepath))
                                                {
                                                    // When nothing is found the link stays broken, and a
                                                    // DSM_ErrorMessage is reported. It carries a
                                                    // link-missing GeometryNodeMessage serialized to
                                                    // JSON under the key "value" and names only the
                                                    // file, not its path.
                                                    if (ShouldReportMessage())
                                                    {
                                                        Autodesk.ExtractorUtility.StatusReportMsg msg = new Autodesk.ExtractorUtility.StatusReportMsg();
                                                        GeometryNodeMessage geometryNodeMessage = new GeometryNodeMessage(GeometryNodeMessageType.Error, ErrorCodes.RevitSdk_Linkmissing_Exception, linkfilename);
                                                        msg.Message = "DSM_ErrorMessage";
                                                        msg.FileProps = new Dictionary<string, string>();
                                                        msg.FileProps["value"] = GeometryNodeMessage.JSONStringify(geometryNodeMessage);
                                                        ReportPartStatusChanged(msg);//Add message if link is broken.
                                                    }
                                                    break;
                                                }
                                                ReloadLinkFromFoundFile(foundfilepath, externalFileReference);
                                                break;
                                            case PathType.NoPath:
                                            case PathType.Absolute:
                                                // For absolute and no-path links only the host
                                                // folder tree is searched; outdirRoot is not. This
                                                // search also accepts names with extra characters
                                                // before the extension.
                                                foundfilepath = FindFileNameInFolderWithoutSubDir(hostfilefolder, linkfilename);//do not do depth-first traversal, just search files in the folder of host file
                                                if (string.IsNullOrEmpty(foundfilepath))
                                                {
                                                    if (ShouldReportMessage())
                                                    {
                                                        Autodesk.ExtractorUtility.StatusReportMsg msg = new Autodesk.ExtractorUtility.StatusReportMsg();
                                                        GeometryNodeMessage geometryNodeMessage = new GeometryNodeMessage(GeometryNodeMessageType.Error, ErrorCodes.RevitSdk_Linkmissing_Exception, linkfilename);
                                                        msg.Message = "DSM_ErrorMessage";
                                                        msg.FileProps = new Dictionary<string, string>();
                                                        msg.FileProps["value"] = GeometryNodeMessage.JSONStringify(geometryNodeMessage);
                                                        ReportPartStatusChanged(msg);//Add message if link is broken.
                                                    }
                                                    break;
                                                }
                                                ReloadLinkFromFoundFile(foundfilepath, externalFileReference);
                                                break;
                                            case PathType.Worksharing:
                                                //Skip it.
                                                break;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // Any exception from path conversion, searching or
                                        // reloading this link is reported as a part error with the
                                        // abort code, and the loop moves on to the next reference.
                                        ReportPartError(e.ToString(), ErrorCodes.RevitSdk_Abort_Exception);
                                    }

                                    break;
                            }
                            break;
                    }
                }

            }

            // Process links which are not referenced by RevitLinkType
            //RevitLinks/RevitLinkType without any valid references should be reloaded  
            var allRevitLinks = ExternalResourceUtils.GetAllExternalResourceReferences(this.Document, ExternalResourceTypes.BuiltInExternalResourceTypes.RevitLink);
            // Set difference by element id: the Revit link resources whose ids are not among the
            // file-reference ids. For example, link ids {10, 11, 12} against file-reference ids
            // {10, 12} leave {11}.
            var revitLinksWithoutRefs = allRevitLinks.Except(allFileLinks).ToList();
            if(revitLinksWithoutRefs.Count > 0)
            {
                var hostfilefolder = Path.GetDirectoryName(Options.RvtPath);//the folder path of host file
                foreach (ElementId revitLinkId in revitLinksWithoutRefs)
                {
                    // Link types that are already loaded need nothing; only unloaded ones are
                    // searched for.
                    bool isLoaded = RevitLinkType.IsLoaded(this.Document, revitLinkId);
                    if (isLoaded)
                    {
                        continue;
                    }

                    RevitLinkType revitLinkType = this.Document.GetElement(revitLinkId) as RevitLinkType;
                    if (revitLinkType != null)
                    {
                        // The link type's name is used as the file pattern. It is searched in the
                        // host folder tree with the same exact-then-wildcard rule used for
                        // absolute links, and exceptions from this search are not caught in this
                        // pass.
                        var foundfilepath = FindFileNameInFolderWithoutSubDir(hostfilefolder, revitLinkType.Name);
                        if (!string.IsNullOrEmpty(foundfilepath))
                        {
                            // Builds a new local resource reference to the found file with a
                            // relative path type; the ExternalResourceReference overload of
                            // ReloadLinkFromFoundFile then loads the link type from it.
                            ExternalResourceReference extRef = ExternalResourceReference.CreateLocalResource(this.Document, ExternalResourceTypes.BuiltInExternalResourceTypes.RevitLink,
                                new FilePath(foundfilepath), PathType.Relative);

                            ReloadLinkFromFoundFile(foundfilepath, revitLinkType, extRef);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Find file with relative path by linkfileabsolutepath and linkfilename
        /// Try to find the link file with the linkfileabsoluePath first. If linkfileabsoluePath not found the link file, will try to find the link file with the linkfilename.
        /// </summary>
        /// <param name="linkfileabsolutepath">Absolute path of linkfile in absolute path of host file folder.</param>
        /// <param name="linkfilename">Filename of linkfile.</param>
        /// <param name="searchDirectories">list of search directories, the first item has the highest priority</param>
        /// <returns>File path with exact found match</returns>
        private string FindRelativePathByDepthfirstTraversal(string linkfileabsolutepath, string linkfilename, params string[] searchDirectories)
        {
            // Stays null if the saved path cannot be turned into a FileInfo; the search then
            // relies on linkfilename alone.
            FileInfo linkFileInfo = null;
            try
            {
                linkFileInfo = new FileInfo(linkfileabsolutepath);
            }
            catch (Exception e)
            {
                // This is probably because of not enough permission to access the directory
                Log.Warn("Error when getting file info: " + linkfileabsolutepath, e);
            }
            
            // Directories are tried in argument order. Within each one, the saved file's name is
            // tried before linkfilename, and the first file found anywhere in that directory's
            // tree is returned.
            foreach (string dir in searchDirectories)
            {
                DirectoryInfo dirInfo = null;
                try
                {
                    // A missing or unreadable directory throws here or during enumeration; the
                    // warning is logged and the next directory is tried.
                    dirInfo = new DirectoryInfo(dir);

                    FileInfo foundFileInfo = null;
                    if (linkFileInfo != null)
                    {
                        // Only the Name of the saved path is matched, inside dir and all its
                        // subfolders, so the saved folder itself is not consulted. FirstOrDefault
                        // stops the lazy enumeration at the first hit.
                        foundFileInfo = dirInfo.EnumerateFiles(linkFileInfo.Name, System.IO.SearchOption.AllDirectories).FirstOrDefault();
                        if (foundFileInfo != null)
                        {
                            return foundFileInfo.FullName;
                        }
                    }
                    if (!String.IsNullOrEmpty(linkfilename))
                    {
                        foundFileInfo = dirInfo.EnumerateFiles(linkfilename, System.IO.SearchOption.AllDirectories).FirstOrDefault();
                        if (foundFileInfo != null)
                        {
                            return foundFileInfo.FullName;
                        }
                    }
                }
                catch (Exception e)
                {
                    // This is probably because of not enough permission to access the directory
                    Log.Warn("Error when enumerating files in " + dir, e);
                }
            }

            Log.Warn($"Can not locate link file with given linkfileabsolutepath[{linkfileabsolutepath}] and linkfilename[{linkfilename}]");
            // The empty string, not null, signals no match; callers test the result with
            // string.IsNullOrEmpty.
            return "";
        }


        /// <summary>
        /// Find a file with given file name(with or without extension) in the given folder and the file name suffix by *.
        /// </summary>
        /// <param name="hostfilefolder">Folder of the host file.</param>
        /// <param name="linkfilename">Name of the link file.</param>
        /// <returns>File path with exact found match.</returns>
        private string FindFileNameInFolderWithoutSubDir(string hostfilefolder, string linkfilename)
        {
            // Enumerates hostfilefolder and all its subfolders, and exceptions from enumeration
            // are not caught here. The exact name is tried first, so a wildcard hit never replaces
            // an exact match.
            DirectoryInfo dirInfo = new DirectoryInfo(hostfilefolder);
            FileInfo foundFileInfo = dirInfo.EnumerateFiles(linkfilename, System.IO.SearchOption.AllDirectories).FirstOrDefault();
            if (foundFileInfo != null)
            {
                return foundFileInfo.FullName;
            }

            // Inserts a wildcard before the extension: Tower.rvt becomes Tower*.rvt, which also
            // matches a name such as Tower-copy.rvt. A name without an extension, such as Tower,
            // becomes Tower*.
            string Re_linkfilename = Path.GetFileNameWithoutExtension(linkfilename) + "*" + Path.GetExtension(linkfilename);
            foundFileInfo = dirInfo.EnumerateFiles(Re_linkfilename, System.IO.SearchOption.AllDirectories).FirstOrDefault();
            if (foundFileInfo != null)
            {
                return foundFileInfo.FullName;
            }
            // Returns null here, unlike the empty string from
            // FindRelativePathByDepthfirstTraversal; the callers' IsNullOrEmpty checks handle
            // both.
            return null;
        }

        /// <summary>
        /// Reload link file.
        /// </summary>
        /// <param name="foundfilepath">File path.</param>
        /// <param name="rlt">RevitLinkType.</param>
        /// <param name="extRef">ExternalResourceReference.</param>
        private void ReloadLinkFromFoundFile(string foundfilepath, RevitLinkType rlt, ExternalResourceReference extRef)
        {
            try
            {
                // Loads the link type from the new resource reference with no extra load
                // configuration; the load result is disposed once its status has been read.
                using (var loadResult = rlt.LoadFrom(extRef, null) as LinkLoadResult)
                {
                    LinkLoadResultType result = loadResult.LoadResult;
                    // Any result other than LinkLoaded is reported as failed-to-reload under the
                    // link type's name.
                    if (result != LinkLoadResultType.LinkLoaded && ShouldReportMessage())
                    {
                        GeometryNodeMessage geometryNodeMessage = new GeometryNodeMessage(GeometryNodeMessageType.Error, ErrorCodes.RevitSdk_Linkfailedtoreload_Exception, rlt.Name);
                        ReportPartStatusChanged(new Autodesk.ExtractorUtility.StatusReportMsg { Message = "DSM_ErrorMessage", FileProps = new Dictionary<string, string> { ["value"] = GeometryNodeMessage.JSONStringify(geometryNodeMessage) } });
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are reported and logged but not rethrown, so the caller's loop over
                // unloaded links continues.
                string errorMsg = $"Error detected when reloading the link {rlt.Name} from {foundfilepath}.";
                ExceptionReporter.Report(errorMsg, e);
                Log.Warn(errorMsg, e);
            }
        }

        /// <summary>
        /// Reload link file.
        /// </summary>
        /// <param name="foundfilepath">File path.</param>
        /// <param name="extRef">ExternalFileReference.</param>
        private void ReloadLinkFromFoundFile(string foundfilepath, ExternalFileReference extRef)
        {
            // The referencing element decides what happens. Only a RevitLinkType is reloaded; any
            // other kind of referencing element goes straight to the failure report in the else
            // branch.
            using (Element refElement = Document.GetElement(extRef.GetReferencingId()))
            {
                RevitLinkType rlt = refElement as RevitLinkType;
                if (rlt != null)
                {
                    using (ModelPath newModelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(foundfilepath))
                    {
                        // Starts as a failure value, so an exception from LoadFrom also ends in
                        // the failure report below.
                        LinkLoadResultType result = LinkLoadResultType.InvalidExtRefLinkCouldNotReload;
                        try
                        {
                            OpenOptions linkOpenOptions = new OpenOptions();
                            //If ignoreSchemasConflicts is set to true, the link/part will be reloaded without any warning. 
                            linkOpenOptions.IgnoreExtensibleStorageSchemaConflict = true;
                            using (var loadResult = rlt.LoadFrom(newModelPath, linkOpenOptions, null) as LinkLoadResult)
                            {
                                result = loadResult.LoadResult;
                            }

                        }
                        catch (Exception e)
                        {

                            // The message names the link by the file name of its saved path, not
                            // by the file that was found.
                            FileInfo newLinkFileInfo = new FileInfo(ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetAbsolutePath()));
                            string errorMsg = $"Error detected when reloading the link {newLinkFileInfo.Name} from {foundfilepath}.";
                            ExceptionReporter.Report(errorMsg, e);
                            Log.Warn(errorMsg, e);
                        }

                        // Reached both after a load result other than LinkLoaded and after a
                        // caught exception.
                        if (result != LinkLoadResultType.LinkLoaded)
                        {
                            FileInfo newLinkFileInfo = new FileInfo(ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetAbsolutePath()));
                            if (ShouldReportMessage())
                            {
                                Autodesk.ExtractorUtility.StatusReportMsg msg = new Autodesk.ExtractorUtility.StatusReportMsg();
                                GeometryNodeMessage geometryNodeMessage = new GeometryNodeMessage(GeometryNodeMessageType.Error, ErrorCodes.RevitSdk_Linkfailedtoreload_Exception, newLinkFileInfo.Name);
                                msg.Message = "DSM_ErrorMessage";
                                msg.FileProps = new Dictionary<string, string>();
                                msg.FileProps["value"] = GeometryNodeMessage.JSONStringify(geometryNodeMessage);
                                ReportPartStatusChanged(msg);//Add message if link is broken.
                            }
                        }

                    }
                }
                else//Not in Project
                {
                    // In this branch the warning is logged only when messages are reported.
                    FileInfo newLinkFileInfo = new FileInfo(ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetAbsolutePath()));
                    if (ShouldReportMessage())
                    {
                        Autodesk.ExtractorUtility.StatusReportMsg msg = new Autodesk.ExtractorUtility.StatusReportMsg();
                        GeometryNodeMessage geometryNodeMessage = new GeometryNodeMessage(GeometryNodeMessageType.Error, ErrorCodes.RevitSdk_Linkfailedtoreload_Exception, newLinkFileInfo.Name);
                        msg.Message = "DSM_ErrorMessage";
                        msg.FileProps = new Dictionary<string, string>();
                        msg.FileProps["value"] = GeometryNodeMessage.JSONStringify(geometryNodeMessage);
                        ReportPartStatusChanged(msg);//Add message if link is broken.
                        Log.WarnFormat("Invalid link when reloading the link {0} from {1}.", newLinkFileInfo.Name, foundfilepath);
                    }
                }
            }
        }

        /// <summary>
        /// Decide whether to report messages. If we are running in a single process or in the translator client, we should report messages.
        /// </summary>
        /// <returns></returns>
        private bool ShouldReportMessage()
        {
            // True in a single-process run or in the translator client; other clients of a
            // multi-process run send no status messages from this task.
            return Options.ProcessNum == 1 || Options.ClientType == ClientTypes.Translator;
        }
    }
}
