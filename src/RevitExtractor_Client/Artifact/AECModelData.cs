/*
 * Collects project-level data from a Revit document into one object that Json.NET serializes. The
 * data covers levels, floor, ceiling and roof ids, phases, the project-location transform, sheet
 * viewports, structural grids, linked documents and the site place name. Get is the only way to
 * build an instance: the constructor is private and every property is filled once, in
 * object-initializer order. The collector that changes views does its work inside a transaction
 * group that is rolled back at the end, so the model is left unchanged. The caller must call
 * Dispose afterwards to release each viewport's sheet viewport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExtractorToolkitInterop;

using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using RVT2LMV;
using RVT2LMV.RvtExtractorUtils;
using Autodesk.ExtractorUtility;
using Autodesk.ExtractorUtility.Progress;
using Autodesk.RevitExtractor.Artifact.Levels;
using Autodesk.RevitExtractor.Artifact.Viewports;
using Autodesk.RevitExtractor.Artifact.StructuralGrids;
using Autodesk.RevitExtractor.Task;
using Autodesk.RevitExtractor.Utility;

using Level = Autodesk.RevitExtractor.Artifact.Levels.Level;
using Viewport = Autodesk.RevitExtractor.Artifact.Viewports.Viewport;

namespace Autodesk.RevitExtractor.Artifact
{
    public sealed class AECModelData : IDisposable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AECModelData));

        /// <summary>
        /// Stores only the document; all other properties are assigned by the initializer in Get.
        /// </summary>
        private AECModelData(Document document)
        {
            Document = document;
        }

        [JsonIgnore]
        public Document Document { get; }
        /// <summary>
        /// A fixed value that is written with the serialized data.
        /// </summary>
        public string Version => "1.0.0";
        public string DocumentId { get; private set; }
        public IEnumerable<JObject> Phases { get; private set; }
        public IEnumerable<Level> Levels { get; private set; }
        public IEnumerable<ScopeBox> ScopeBoxes { get; private set; }
        /// <summary>
        /// Twelve values from To4x3Matrix, or null when the document has no active project
        /// location.
        /// </summary>
        public IEnumerable<double> RefPointTransformation { get; private set; }
        /// <summary>
        /// Deferred sequence: the collectors run and the ids are looked up only when it is
        /// enumerated, for example during serialization.
        /// </summary>
        public IEnumerable<long> LevelOccluderIds { get; private set; }
        public IEnumerable<Viewport> Viewports { get; private set; }
        public IEnumerable<StructuralGridInfo> Grids { get; private set; }
        public IEnumerable<LinkedDocument> LinkedDocuments { get; private set; }
        public IDictionary<string, object> LocationParameters { get; private set; }

        /// <summary>
        /// errorReporter is passed only to LevelsProvider; the other collectors log their own
        /// errors or return empty results.
        /// </summary>
        public static AECModelData Get(Document document, TaskContext context, Action<String, Autodesk.ExtractorUtility.ErrorCodes> errorReporter)
        {            
            return new AECModelData(document)
            {
                Levels = LevelsProvider.GetLevels(document, errorReporter),
                LevelOccluderIds = GetLevelOccluderIds(document),
                ScopeBoxes = ScopeBox.GetScopeBoxes(document),
                Phases = GetPhasesOrdered(document),
                RefPointTransformation = GetRefPointTransform(document),
                Viewports = GetViewports(document, context),
                Grids = GetGrids(document),
                DocumentId = GetDocumentId(document),
                LinkedDocuments = GetLinkedDocumentsData(document),
                LocationParameters = GetLocationParameters(document)
            };
        }

        /// <summary>
        /// Viewports is never null here, because GetViewports always returns a list, possibly
        /// empty. The null-conditional call skips entries with no sheet viewport.
        /// </summary>
        public void Dispose()
        {
            foreach(var viewport in Viewports)
            {
                viewport.SheetViewport?.Dispose();
            }
        }

        /// <summary>
        /// Any exception from the id lookup yields null, so DocumentId is serialized as null rather
        /// than stopping the extraction.
        /// </summary>
        private static string GetDocumentId(Document document)
        {
            try
            {
                return (ExportUtils.GetGBXMLDocumentId(document)).ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when there is no active location or it gives no transform.
        /// </summary>
        private static IEnumerable<double> GetRefPointTransform(Document document)
        {
            var projectLocation = document.ActiveProjectLocation;
            var refPoint = projectLocation?.GetTransform();
            if (refPoint is null)
            {
                return null;
            }

            // Stores the inverse of the location transform: if GetTransform translates by (10, 0,
            // 0), the stored origin is (-10, 0, 0).
            refPoint = refPoint.Inverse;

            // Near-zero values are kept as they are, because rounding is not requested.
            return RevitTransformToJson.To4x3Matrix(refPoint);
        }
        
        /// <summary>
        /// Keeps the order of document.Phases and writes only each phase's name.
        /// </summary>
        private static IEnumerable<JObject> GetPhasesOrdered(Document document)
        {
            return from p in document.Phases.Cast<Phase>()
                   select new JObject
                   {
                       { "name", p.Name }
                   };
        }

        private static IEnumerable<long> GetLevelOccluderIds(Document document)
        {
            var dbManager = PropDbHospice.Instance().GetDbManager(document);
            // Without a db manager, element ids cannot be mapped to entity ids, so an empty
            // sequence is returned instead.
            if (dbManager == null)
            {
                log.Warn("DbManager instance is not set. " +
                    "Therefore no Floor, Ceiling and Roof db Ids will be extracted.");
                return Enumerable.Empty<long>();
            }

            // Two class filters plus three categories given by raw numeric values; an element
            // passes if it matches any of them.
            var floorCeilingRootElementsFilter = new List<ElementFilter>() 
            { 
                new ElementClassFilter(typeof(CeilingAndFloor)), 
                new ElementClassFilter(typeof(RoofBase)), 

                new ElementCategoryFilter((BuiltInCategory)(-2001393)), 
                new ElementCategoryFilter((BuiltInCategory)(-2001390)),
                new ElementCategoryFilter((BuiltInCategory)(-2001391)),
            };
            // Element types are excluded, so only placed instances are matched.
            var floorCeilingRootElementsFastFilter = new FilteredElementCollector(document)
                .WherePasses(new LogicalOrFilter(floorCeilingRootElementsFilter))
                .WhereElementIsNotElementType();

            var instanceFilter = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Ceilings,
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_Roofs,
            };
            // A second query finds family instances in the ceiling, floor and roof categories,
            // which the class filters above do not cover.
            var floorCeilingRootElementsFilterFastFilter = new LogicalAndFilter(
                new ElementClassFilter(typeof(FamilyInstance))
                , new ElementMulticategoryFilter(instanceFilter)
            );
            var genericModelFilterFastFilter = new FilteredElementCollector(document)
                .WherePasses(floorCeilingRootElementsFilterFastFilter);

            // Results from both collectors are mapped through UniqueId to entity ids; an id of 0
            // is treated as having no entity and is dropped.
            var dbIdsFloorCeilingRootElements = floorCeilingRootElementsFastFilter.Concat(genericModelFilterFastFilter)
                .Select(element => dbManager.FindEntityId(element.UniqueId))
                .Where(id => id != 0);

            return dbIdsFloorCeilingRootElements;
        }

        /// <summary>
        /// The timeout, in seconds, is checked only after a whole sheet is done, so one slow sheet
        /// can run past it. Exceptions are logged and the viewports gathered so far are returned.
        /// </summary>
        private static List<Viewport> GetViewports(Document document, TaskContext context)
        {
            var aecViewportsData = new List<Viewport>();
            int totalSeconds = Autodesk.ExtractorUtility.Config.ExportViewportTimeout;
            var stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();

            // Everything committed inside this group, including the temporary element hiding, is
            // undone by the rollback in finally.
            using (var transactionGroup = new TransactionGroup(document, "Export viewport data"))
            {
                transactionGroup.Start();
                try
                {
                    var viewFromSheets = context.Get2DViews();
                    foreach (var viewFromSheet in viewFromSheets)
                    {
                        // Only sheets are processed; other 2D views from the context are skipped.
                        using (var element = document.GetElement(viewFromSheet.UniqueId))
                        {
                            var sheet = element as ViewSheet;
                            if (sheet is null)
                            {
                                continue;
                            }

                            // Hiding elements happens inside this per-sheet transaction, which is
                            // committed into the group and later undone by the group's rollback.
                            using (var trans = new Transaction(document, "Hide view elements"))
                            {
                                trans.Start();

                                // Viewports must be built before their views are hidden and their
                                // geometry regions updated.
                                var sheetViewports = ExportSheetViewports(sheet);
                                UpdateViewportGeometryRegion(document, sheetViewports);
                                aecViewportsData.AddRange(sheetViewports);

                                // Commits only if the transaction is still started, so nothing is
                                // committed after it has already ended.
                                if (trans.HasStarted())
                                {
                                    trans.Commit();
                                }
                            }
                        }
                        // Example: with a 60-second timeout and 61 seconds elapsed after the fifth
                        // sheet, the loop stops and keeps the viewports from those five sheets.
                        if (stopWatch.Elapsed.TotalSeconds > totalSeconds)
                        {
                            string msg = "Collecting of viewports data was terminated due to timeout exception.";
                            ProgressReporter.ReportMessage("Debug", msg);
                            log.Warn(msg);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    var message = ExceptionMessageBuilder.CreateMessage("Error during collecting viewport data", ex);
                    log.Error(message, ex);
                }
                finally
                {
                    stopWatch.Stop();
                    if (transactionGroup.HasStarted())
                    {
                        transactionGroup.RollBack();
                    }
                }
            }

            return aecViewportsData;
        }

        /// <summary>
        /// A null or empty viewport list gives an empty result. Ids that do not resolve to a Revit
        /// viewport, or whose view fails CanExportViewportData, are skipped.
        /// </summary>
        private static List<Viewport> ExportSheetViewports(ViewSheet sheet)
        {
            var aecViewports = new List<Viewport>();
            var viewportsIds = sheet.GetAllViewports();
            if (viewportsIds is null || viewportsIds.Count == 0)
            {
                return aecViewports;
            }

            foreach (var viewportId in viewportsIds)
            {
                var doc = sheet.Document;
                var viewport = doc.GetElement(viewportId) as Autodesk.Revit.DB.Viewport;
                if (viewport is null) { continue; }

                if (CanExportViewportData(doc, viewport.ViewId))
                {
                    aecViewports.Add(new Viewport(viewport));
                }
            }

            return aecViewports;
        }

        /// <summary>
        /// Hiding is done for every qualifying viewport before any geometry region is updated. The
        /// region update then runs on all viewports, including those skipped for hiding.
        /// </summary>
        private static void UpdateViewportGeometryRegion(Document document, List<Viewport> viewports)
        {
            foreach(var layout in viewports)
            {
                using (var element = document.GetElement(layout.SheetViewport.ViewId))
                {
                    var view = element as View;
                    // Only views with an active crop box and no breaks have their elements hidden.
                    if (view is null || !layout.IsCropBoxActive || layout.HasBreaks) { continue; }

                    using (var elementCollector = new FilteredElementCollector(document, view.Id))
                    {
                        // The collector scoped to the view returns the elements visible in it; the
                        // hide call is skipped when there are none.
                        var elementIds = elementCollector.ToElementIds();
                        if (elementIds.Any())
                        {
                            view.HideElementsTemporary(elementIds);
                        }
                    }
                }
            }

            viewports.ForEach(v => v.UpdateGeometryRegionOfViewport());
        }
        
        /// <summary>
        /// Returns false when the id is not a view, or when the view is a drafting view, legend,
        /// rendering or schedule.
        /// </summary>
        private static bool CanExportViewportData(Document document, ElementId viewId)
        {
            using (var element = document.GetElement(viewId))
            {
                var view = element as Autodesk.Revit.DB.View;
                return view != null &&
                    view.ViewType != ViewType.DraftingView &&
                    view.ViewType != ViewType.Legend &&
                    view.ViewType != ViewType.Rendering &&
                    view.ViewType != ViewType.Schedule;
            }
        }

        /// <summary>
        /// Host grids come first, then the grids of each linked document. A linked file that
        /// appears more than once, by PathName, adds its grids only once. An exception keeps the
        /// grids collected so far.
        /// </summary>
        private static List<StructuralGridInfo> GetGrids(Document document)
        {
            var structuralGrids = new List<StructuralGridInfo>();

            if (document is null) { return structuralGrids; }

            try
            {
                structuralGrids = GetDocumentGrids(document);
                var addedGrids = new List<string>();
                var revitLinkedDocuments = REUtils.Instance().GetLinkedDocuments(document);

                foreach (var doc in revitLinkedDocuments)
                {
                    if (!addedGrids.Contains(doc.PathName))
                    {
                        structuralGrids.AddRange(GetDocumentGrids(doc));
                        addedGrids.Add(doc.PathName);
                    }
                }
            }
            catch (Exception ex)
            {
                var message = ExceptionMessageBuilder.CreateMessage("Error during collecting structural grid data", ex);
                log.Error(message, ex);
            }
            return structuralGrids;
        }

        /// <summary>
        /// Multi-segment grids are added first, and the Guids of their segments are recorded. Plain
        /// grids whose UniqueId matches a recorded segment are then skipped. Example: a
        /// multi-segment grid made of A and B, plus a standalone grid C, gives two entries.
        /// </summary>
        private static List<StructuralGridInfo> GetDocumentGrids(Document document)
        {
            var structuralGrids = new List<StructuralGridInfo>();

            try
            {
                if (document is null) { return structuralGrids; }

                var addedGrids = new List<string>();
                var multiSegmentGrids = new FilteredElementCollector(document).OfClass(typeof(MultiSegmentGrid)).OfType<MultiSegmentGrid>().ToList();
                foreach (var multiSegment in multiSegmentGrids)
                {
                    var multiSegmentGrid = new StructuralGridInfo(multiSegment);
                    structuralGrids.Add(multiSegmentGrid);
                    addedGrids.AddRange(multiSegmentGrid.Segments.Select(g => g.Guid));
                }

                var grids = new FilteredElementCollector(document).OfClass(typeof(Grid)).OfType<Grid>().ToList();
                foreach (var g in grids)
                {
                    if (!addedGrids.Contains(g.UniqueId))
                    {
                        structuralGrids.Add(new StructuralGridInfo(g));
                    }
                }
            }
            catch (Exception ex)
            {
                var message = ExceptionMessageBuilder.CreateMessage("Error during collecting structural grid data", ex);
                log.Error(message, ex);
            }
            return structuralGrids;
        }

        /// <summary>
        /// One entry per link instance whose GetLinkDocument is not null. Unlike the grids, several
        /// instances of the same linked file each add an entry.
        /// </summary>
        private static List<LinkedDocument> GetLinkedDocumentsData(Document document)
        {
            var linkedDocuments = new List<LinkedDocument>();

            try
            {
                if (document is null) { return linkedDocuments; }

                var revitLinkedInstances = new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).OfType<RevitLinkInstance>().ToList();
                if (!revitLinkedInstances.Any()) { return linkedDocuments; }

                foreach (var instance in revitLinkedInstances)
                {
                    if (instance.GetLinkDocument() is null)
                    {
                        continue;
                    }

                    linkedDocuments.Add(new LinkedDocument(instance));
                }               
            }
            catch (Exception ex)
            {
                var message = ExceptionMessageBuilder.CreateMessage("Error during collecting linked documents data", ex);
                log.Error(message, ex);
            }

            return linkedDocuments;
        }

        /// <summary>
        /// Contains only "placeName", and only when the document has a site location; otherwise the
        /// dictionary is empty.
        /// </summary>
        private static Dictionary<string, object> GetLocationParameters(Document document)
        {
            var locationParameters = new Dictionary<string, object>();

            if (document is null) { return locationParameters; }

            if (document.SiteLocation != null)
            {
                locationParameters.Add("placeName", document.SiteLocation.PlaceName);
            }

            return locationParameters;
        }
    }
}
