/*
 * Base class for extraction tasks. It holds a shared TaskContext and turns export results into
 * events for listeners. Subclasses supply IsEnabled and Run. The helpers here send finished parts
 * through OnPartComplete and status or error messages through OnPartStatusChanged. Each view error
 * is sent at once as an internal-error message and also stored in the view's Messages list, which
 * ReportExportExceptionMsg later replays and trims. Other helpers add 2D view records to
 * Context.ViewsInformation, choose which 2D views to publish, group resource files for the client
 * and drive thumbnail generation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ExtractorUtility;
using Autodesk.Revit.Addin.ExportViewSelector;
using Autodesk.Revit.DB;
using ExtractorToolkitInterop;
using log4net;
using RevitRvtExporter.ExtractorToolkit;
using RVT2LMV;
using System.Collections;
using JsonSerializer = Autodesk.ExtractorUtility.JsonSerializer;
using Document = Autodesk.Revit.DB.Document;
using View = Autodesk.Revit.DB.View;

namespace Autodesk.RevitExtractor.Task
{
    public abstract class AbstractTask : ITask
    {
        protected AbstractTask(TaskContext context, string desc)
        {
            Log = LogManager.GetLogger(GetType());
            Context = context ;
            Description = desc;
            // Document reads through Context, so Context must be assigned before this line; built
            // earlier, Document would throw NullReferenceException.
            phaseNameHelper = new PhaseNameHelper(Document);
        }

        public string Description { get; }
        public ConvertionOptions Options => Context.Options;
        public Document Document => Context.Document;
        public IndexJson IndexJSON => Context.IndexJSON;
        public FolderStructure Folders => Context.StagingFolders;
        public TaskContext Context { get; }
        public abstract bool IsEnabled();
        public abstract void Run();
        protected readonly ILog Log;
        protected readonly PhaseNameHelper phaseNameHelper;
        protected string m_taskId;

        public void ReportPartComplete(string partName, Dictionary<string, string> fileProps)
        {
            // An empty part name is rejected before any handler runs, while a null fileProps is
            // passed through unchanged.
            if (String.IsNullOrEmpty(partName))
            {
                throw new InvalidOperationException("The part is null or empty.");
            }

            // With no subscriber the event is null, so the null-conditional call makes the report
            // a no-op.
            this.OnPartComplete?.Invoke(partName, fileProps);
        }

        public void ReportPartStatusChanged(StatusReportMsg msg)
        {
            this.OnPartStatusChanged?.Invoke(msg);
        }


        public event PartCompleteDelegate OnPartComplete;

        public event PartStatusChanged OnPartStatusChanged;

        /// <summary>
        /// filePath becomes the part name, so an empty path throws here too; a repeated key in
        /// fileProps makes Dictionary.Add throw ArgumentException, so each key may appear once.
        /// </summary>
        public void ReportPartComplete(string filePath, params KeyValuePair<string, string>[] fileProps)
        {
            Dictionary<string, string> fileDict = new Dictionary<string, string>();
            foreach (var p in fileProps)
            {
                fileDict.Add(p.Key, p.Value);
            }

            ReportPartComplete(filePath, fileDict);
        }

        public void ReportPartComplete(string filePath)
        {
            // An empty dictionary rather than null, so handlers always receive a collection.
            ReportPartComplete(filePath, new Dictionary<string, string>());
        }

        public void ReportPartError(string message, ErrorCodes code)
        {
            ReportPartStatusChanged(MessageFactory.Error(message, code));
        }

        protected void Save3DViewError(View3DInformation vi, string msg, string viewDisplayName)
        {
            SaveError(vi, ErrorCodes.EXPORTER_EXPORT_3DVIEW_ERROR, msg, viewDisplayName);
        }

        protected void Save2DViewError(View2DInformation vi, string msg, string viewDisplayName)
        {
            SaveError(vi, ErrorCodes.EXPORTER_EXPORT_2DVIEW_ERROR, msg, viewDisplayName);
        }

        public void SaveError(GeometryNodeInformation vi, ErrorCodes errorCode, string msg, string viewDisplayName)
        {
            Save(vi, GeometryNodeMessageType.Error, errorCode, msg, viewDisplayName);
        }

        /// <summary>
        /// The detailed msg is sent to listeners immediately, but the copy kept in vi.Messages
        /// carries only the view display name as its text, so the stored list holds the code plus
        /// the view name.
        /// </summary>
        private void Save(GeometryNodeInformation vi, GeometryNodeMessageType msgType, ErrorCodes errorCode, string msg, string viewDisplayName)
        {
            GeometryNodeMessage exportMessage = new GeometryNodeMessage(msgType, errorCode, msg);
            StatusReportMsg statusReportMsg = new StatusReportMsg
            {
                Message = "DSM_InternalErrorMessage",
                FileProps = new Dictionary<string, string> { ["value"] = GeometryNodeMessage.JSONStringify(exportMessage) },
            };
            ReportPartStatusChanged(statusReportMsg);
            vi.Messages.Add(new GeometryNodeMessage(msgType, errorCode, viewDisplayName));
        }

        /// <summary>
        /// 1. start from end of list to report message to client.
        /// 2. delete message display in thumbnail.json with start of list.
        /// </summary>
        protected void ReportExportExceptionMsg(GeometryNodeInformation vi)
        {
            // Walking backwards lets RemoveAt(i) drop an entry without shifting indexes still to
            // visit. Every message, thumbnail-export errors included, is reported once; then
            // thumbnail-export errors are removed from the stored list.
            for (int i = vi.Messages.Count - 1; i >= 0; i--)
            {
                var message = vi.Messages[i];

                StatusReportMsg statusReportMsg = new StatusReportMsg
                {
                    Message = "DSM_InternalErrorMessage",
                    FileProps = new Dictionary<string, string> { ["value"] = GeometryNodeMessage.JSONStringify(message) },
                };
                ReportPartStatusChanged(statusReportMsg);

                if (message.Code == ErrorCodes.EXPORTER_THUMBNAIL_EXPORT_ERROR)
                {
                    vi.Messages.RemoveAt(i);
                }
            }

            // Keeps one message per error code; because the walk starts at the end, the last
            // occurrence survives. Example: codes [A, B, A] give i=2 A kept, i=1 B kept, i=0 A
            // removed, leaving [B, A].
            var errorCodes = new HashSet<ErrorCodes>();
            for (int i = vi.Messages.Count - 1; i >= 0; i--)
            {
                var message = vi.Messages[i];
                if (errorCodes.Contains(message.Code))
                {
                    vi.Messages.RemoveAt(i);
                }
                else
                {
                    errorCodes.Add(message.Code);
                }
            }
        }

        /// <summary>
        /// Report DSM_DocumentResource_GROUP to client.
        /// Client has operation on this message. Exporter2 report ResourceNodeInformation to client.
        /// Client is group the resourceItems which in same DirectoryPath.
        /// </summary>
        /// <param name="excludedExtensions">if file ext in extensionRoleMap, this param need add ext.</param>
        public void ReportResourceGroupChangeMessage(string directoryPath, IList<string> excludedExtensions, IDictionary<string,string> extensionRoleMap)
        {
            // A missing or nonexistent directory sends no message at all.
            if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
            {
                return;
            }

            ResourceNodeInformationGroup resourceNodeInformationGroup = new ResourceNodeInformationGroup();
            resourceNodeInformationGroup.DirectoryPath = directoryPath;

            // Each remaining file becomes an entry with status "success" and role "unknown" unless
            // the map supplies one.
            foreach (var item in FileSystem.FilterFiles(directoryPath, excludedExtensions))
            {
                var fileInfo = new FileInfo(item);
                var name = System.IO.Path.GetFileName(item);
                var path = item;
                var mimeType = MIMEHelper.GetMIME(fileInfo.Extension);
                var status = "success";
                var role = "unknown";
                if (extensionRoleMap != null)
                {
                    string fileExt = fileInfo.Extension.ToLower();  // Extension All is lower
                    // Both sides are lowered, so matching ignores case; FileInfo.Extension
                    // includes the dot, so map keys need it too (".json"). If several keys differ
                    // only in case, the first in enumeration order wins.
                    List<KeyValuePair<string, string>> fileRoleMapList = extensionRoleMap.Where(kvp => kvp.Key.ToLower() == fileExt)
                                                                        .Select(kvp => kvp)
                                                                        .ToList();
                    if (fileRoleMapList.Count > 0)
                    {
                        role = fileRoleMapList[0].Value;
                    }
                }
                var info = new ResourceNodeInfomation(name, path, role, mimeType, false) { Status = status };
                resourceNodeInformationGroup.InfoList.Add(info);
            }

            var statusReportMsg = new StatusReportMsg
            {
                Message = "DSM_DocumentResource_GROUP",
                FileProps = new Dictionary<string, string> { ["value"] = JsonSerializer.Stringify(resourceNodeInformationGroup) },
            };

            ReportPartStatusChanged(statusReportMsg);
        }

        protected void Add2DViewInfo(View view, View2DInformation vi2d, string folder, string view2dDisplayName)
        {
            // A view without a category leaves CategoryName unset.
            if (view.Category != null)
            {
                vi2d.CategoryName = view.Category.Name;
            }
            // The element type is disposed after its name is read; a missing type leaves TypeName
            // unset.
            using (var viewType = Document.GetElement(view.GetTypeId()))
            {
                if (viewType != null)
                {
                    vi2d.TypeName = viewType.Name;
                }
            }
            vi2d.ViewType = view.ViewType.ConverTo();

            // Without a staging folder the view gets an error and is not added to
            // ViewsInformation, so it is left out of the exported views.
            if (folder == null)
            {
                Save2DViewError(vi2d, "Error detected when exporting DWFx for View [" + view2dDisplayName + "]: staging folder for this view doesn't exist.", view2dDisplayName);

                return;
            }

            vi2d.FilePath = folder;
            Context.ViewsInformation.Add(vi2d);
        }

        protected void Add2DViewInformation(View view, List<string> viewSets)
        {
            if (view == null)
            {
                return;
            }

            string view2dDisplayName = ViewResolver.GetViewDisplayName(view);
            // Multi-format means a web client that asked for DWFx or PDF; it changes which staging
            // folder is returned.
            bool isMultiFormatExportTask = Context.Options.ClientType == ClientType.WebClient 
                                            && (Context.Options.dwfx || Context.Options.pdf);

            string folder = Folders.getStagingFolder(view, false, isMultiFormatExportTask);
            string name = view.Title;  // Called when after accessing the view.Document property
            var vi2d = new View2DInformation(
                view2dDisplayName,
                name,
                view.DisplayStyle.ToString(),
                view.Id.Value(),
                view.UniqueId,
                phaseNameHelper.GetPhaseNames(view),
                phaseNameHelper.GetPhaseIds(view),
                viewSets
            );

            Add2DViewInfo(view, vi2d, folder, view2dDisplayName);
        }


        /// <summary>
        /// List view ids for publish lmv/viewers/thumbnail
        /// </summary>
        protected IDictionary<ElementId, List<string>> List2DViewIdsForPublish(Func<ElementId, int, bool> filter = null)
        {
            // The default filter accepts every id; the filter also receives each id's position,
            // through the indexed Where overload.
            if (filter == null)
            {
                filter = (id, index1)=>true;
            }
            var exportViewData = ExportViewOptionHelper.GetExportViewData(Document);
            // A MajorVersion above zero is taken to mean export options were saved in the
            // document.
            var isOptionComplete = exportViewData.MajorVersion > 0;
            var exportViews = exportViewData.ExportViews;
            var exportedViewSets = new HashSet<string>(exportViewData.ExportViewSets.Select(x => x.Name));
            var viewSheets = ViewResolver.GetViewSheetSets(Document);

            IEnumerable<ElementId> view2dIds = Enumerable.Empty<ElementId>();
            var has3dViewInJSON = (Context.IndexJSON.Selected3DViewIdsToExport != null);
            var has2dViewInJSON = (Context.IndexJSON.Selected2DViewIdsToExport != null);
            // Precedence: if the index JSON lists 3D or 2D selections, only the 2D list is used,
            // so a 3D-only selection yields no 2D views. Otherwise, missing options or an empty
            // export list give all printable 2D views for non-cloud models and none for cloud
            // models. Otherwise, the saved export views minus 3D views are used.
            if (has2dViewInJSON || has3dViewInJSON)
            {
                if (has2dViewInJSON)
                {
                    // Each Id is either a unique-id string or a numeric id cast to long; entries
                    // that do not resolve to a printable, non-3D View are dropped.
                    view2dIds = Context.IndexJSON.Selected2DViewIdsToExport.Select(idOrUniqueId => idOrUniqueId.Id is string? Document.GetElement(idOrUniqueId.Id as string) as View : Document.GetElement(RevitIdUtils.Int64ToElementId((long)idOrUniqueId.Id)) as View)
                                    .Where(view2d => view2d != null && view2d.CanBePrinted && !(view2d is View3D))
                                    .Select(view2d => view2d.Id);
                }
            } 
            else if (!isOptionComplete || exportViews.Count == 0)
            {
                // Non-Cloudmodel fallback to view exporter exports all printable 2d-views
                if (!Context.Options.isCloudModel)
                    view2dIds = ViewResolver.GetViews(Document, VIEW_EXPORT_OPTION.EXPORT_DWFX_2D).Cast<View>().Select(view2d => view2d.Id);
            }
            else if (isOptionComplete)
            {
                // An id whose element is not found gives null, which is not View3D, so such ids
                // are kept.
                view2dIds = exportViews.Where(view => !(Document.GetElement(view.Id) is View3D)).Select(view => view.Id);
            }
            // view2dIds is lazy, so the lookups above run here, after filtering; each kept id maps
            // to the names of the exported view sets that contain it.
            return view2dIds.Where(filter).ToDictionary(id => id, id => ViewResolver.GetViewSetsForView(Document.GetElement(id) as View, viewSheets, exportedViewSets));
        }

        protected void On2DExportFailed()
        {
            // Web clients get no notification; other clients get a synchronous IPC message.
            if (Context.Options.ClientType != ClientType.WebClient)
            {
                var msg = MessageFactory.ToJson(new Autodesk.ExtractorUtility.Export2DFailedNotification());
                Context.IPCClient.SendMessageSync(msg);
            }
        }

        protected void GenerateThumbnail(GeometryNodeInformation vi)
        {
            // Only 2D and 3D view records get thumbnails; anything else returns silently.
            if(Document == null || vi == null || !(vi is View2DInformation || vi is View3DInformation))
            {
                return;
            }
            ThumbnailHelper thumbnailHelper = new ThumbnailHelper(vi, Document);

            // Handlers must be attached before GenerateThumbnail, which raises these events.
            // Generation errors go through SaveError, so they are both sent and stored in
            // vi.Messages.
            thumbnailHelper.ErrorReport += ((object sender, string message) => {
                SaveError(vi, ErrorCodes.EXPORTER_THUMBNAIL_GENERATION_ERROR, message, vi.ViewName);
            });
            thumbnailHelper.ProgressReport += ((object sender, ThumbnailHelper.ThumbnailProgressReport thumbnailProgress) => {
                switch (thumbnailProgress)
                {
                    // The exported image is reported as a finished part; after resizing, the view
                    // id and thumbnail path are sent as DSM_ThumbnailInformation.
                    case ThumbnailHelper.ThumbnailProgressReport.ExportedImage:
                        ReportPartComplete(vi.ThumbnailFile, new KeyValuePair<string, string>("Png", "2D and 3D"));
                        break;
                    case ThumbnailHelper.ThumbnailProgressReport.ResizedImages:
                        {
                            var statusReportMsg = new StatusReportMsg
                            {
                                Message = "DSM_ThumbnailInformation",
                                FileProps = new Dictionary<string, string>
                                {
                                    ["id"] = vi.Id.ToString(),
                                    ["thumbnailFile"] = vi.ThumbnailFile,
                                },
                            };
                            ReportPartStatusChanged(statusReportMsg);
                            break;
                        }
                }

            });
            thumbnailHelper.GenerateThumbnail();
        }
    }
}
