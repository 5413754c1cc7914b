/*
 * Supplies per-view and per-element PDF export parameters to an exporter through
 * IPDFParametersProvider. OnPageSize first records each view's media box. The region overload of
 * ProvideParameter then uses that page size to compute a model-to-page transform, stores it in
 * PageTransformMap, and remembers the viewport. The element overload resolves an element, which
 * may sit in a linked document, to a global unique id. It records that id under the sheet or view
 * the current viewport belongs to, and looks the id up through the database manager. The two
 * overloads share _currentViewportId, so element calls depend on the most recent region call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RVT2LMV;

namespace Autodesk.RevitExtractor
{
    class PdfExportParametersProvider : IPDFParametersProvider
    {
        private const string ImperialUnit = "inches";
        private const string MetricUnit = "mm";
        private const string ViewRegionPropertyUnitKey = "UNITS";
        private const string ViewRegionPropertyTransformKey = "VP";
        private const double DefaultPdfDpi = 72;
        private const double MillimeterPerInch = 25.4;
        private const double InchPerFoot = 12;
        /// <summary>
        /// 200 inches expressed in feet; pages whose larger side exceeds this get a reduced PDF
        /// scale factor.
        /// </summary>
        private const double DefaultMaxPdfLength = 200.0/12;

        /// <summary>
        /// Set by the region overload and read by the element overload to find the sheet or view
        /// the exported elements belong to.
        /// </summary>
        private ElementId _currentViewportId = ElementId.InvalidElementId;
        private RVT2LMV.IDbManagerBase _dbManager;
        public Dictionary<string, HashSet<string>> ViewUniqId2ElemUniqIdsMap { get; }
        public Dictionary<long, double[]> PageSizeMap { get; } = new Dictionary<long, double[]>();
        public Dictionary<long, double[]> PageTransformMap { get; } = new Dictionary<long, double[]>();

        /// <summary>
        /// Views reported with a region index above zero, meaning views exported as more than one
        /// region; each view id appears at most once.
        /// </summary>
        public List <long> BrokenViews = new List<long>();

        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(PdfExportParametersProvider));

        public PdfExportParametersProvider(RVT2LMV.IDbManagerBase db) {
            ViewUniqId2ElemUniqIdsMap = new Dictionary<string, HashSet<string>>();
            _dbManager = db;
        }

        /// <summary>
        /// Without a database manager, the element overload of ProvideParameter always returns
        /// null.
        /// </summary>
        public PdfExportParametersProvider()
        {
            ViewUniqId2ElemUniqIdsMap = new Dictionary<string, HashSet<string>>();
            _dbManager = null;
        }
        /// <summary>
        /// Creates the set for a view on first use, then adds the element id; duplicate element ids
        /// collapse in the HashSet.
        /// </summary>
        private void RecordToViewElementMap(string viewUniqId, string elemUniqId)
        {
            if (!ViewUniqId2ElemUniqIdsMap.ContainsKey(viewUniqId))
            {
                var hash = new HashSet<string>();
                ViewUniqId2ElemUniqIdsMap.Add(viewUniqId, hash);
            }
            ViewUniqId2ElemUniqIdsMap[viewUniqId].Add(elemUniqId);
        }

        /// <summary>
        /// Stored as [minU, minV, maxU, maxV] under the view's 64-bit id, and a later call for the
        /// same view overwrites it. The region overload reads indices 2 and 3 and fails if no entry
        /// exists, so this must run first for each view.
        /// </summary>
        public void OnPageSize(ElementId viewId, BoundingBoxUV mediaBox)
        {
            var sizeArr = new double[] { mediaBox.Min.U, mediaBox.Min.V, mediaBox.Max.U, mediaBox.Max.V };
            PageSizeMap[RevitIdUtils.ElementIdToInt64(viewId)] = sizeArr;
        }

        /// <summary>
        /// Generates the pdf parameters for the view region and exporting the pdf for the given revit id.
        /// </summary>
        /// <param name="document">The current revit document</param>
        /// <param name="viewId">The view region id</param>
        /// <param name="viewRegionIndex">The index of the view region in the current view</param>
        /// <param name="viewportId">The viewport id for this view region</param>
        /// <param name="viewRegionTransform">The transformation from model units to the unit used in the region</param>
        /// <returns>The pdf parameters containing the view region id and the unit.</returns>
        public PDFParameter ProvideParameter(Document document, ElementId viewId, int viewRegionIndex, ElementId viewportId,
            Transform viewRegionTransform)
        {
            if (document == null || viewId is null || viewId.IsInvalid() || viewportId is null || viewportId.IsInvalid())
            {
                _log.Error("Cannot get view region/viewport from the document.");
                return null;
            }

            // Stored before the validity checks below, so a later element call uses this viewport
            // even if this call returns null.
            _currentViewportId = viewportId;

            if (viewRegionIndex > 0 && !BrokenViews.Contains(RevitIdUtils.ElementIdToInt64(viewId)))
            {
                BrokenViews.Add(RevitIdUtils.ElementIdToInt64(viewId));
            }

            var realViewRegionTransform = viewRegionTransform ?? Transform.Identity;
            // Stays 1 for imperial and unknown unit systems; metric uses 25.4 so that inch values
            // become millimetres.
            var scale = 1.0; // [inch]->[target unit].
            var viewRegionUnits = ImperialUnit;
            switch (document.DisplayUnitSystem)
            {
                case DisplayUnit.METRIC:
                    viewRegionUnits = MetricUnit;
                    scale = MillimeterPerInch;
                    break;
                case DisplayUnit.IMPERIAL:
                    viewRegionUnits = ImperialUnit;
                    break;
                default:
                    _log.Warn($"Unknown document display unit system {document.DisplayUnitSystem}. Use imperial instead.");
                    break;
            }

            var paramDict = new PDFParameterDictionary();
            paramDict.SetValue(ViewRegionPropertyUnitKey, viewRegionUnits);
            paramDict.SetValue(ViewRegionPropertyTransformKey, realViewRegionTransform);

            var viewport = document.GetElement(_currentViewportId);
            if (viewport is null)
            {
                _log.Error($"viewport({_currentViewportId}) not found in document.");
                return null;
            }

            if (!PageSizeMap.TryGetValue(RevitIdUtils.ElementIdToInt64(viewId), out var pageSize))
            {
                _log.Error("Cannot get page size.");
                return null;
            }

            // The page size is multiplied by InchPerFoot below, so it is taken to be in feet. For
            // a 3×2 page the larger side, 3, is under 200/12 ≈ 16.67, so Math.Max yields 1 and the
            // factor is 72. For a 33.33-foot side, the ratio is 2 and the factor is 36.
            var pdfScaleFactor =  DefaultPdfDpi / Math.Max(1, Math.Max(pageSize[2], pageSize[3]) / DefaultMaxPdfLength);

            var paperCoordinatesTransformed = new Transform();
            // Moves the origin by half the page width to the left and half the height up, in
            // inches. For a 3×2 page that is (-18, 12, 0).
            paperCoordinatesTransformed.Origin = new XYZ(-pageSize[2] / 2 * InchPerFoot, pageSize[3] / 2 * InchPerFoot, 0);
            // Wraps the region transform between inch-to-foot and foot-to-inch scalings, so it
            // takes and returns inch coordinates while keeping its foot-based behaviour.
            var modelToPdfPointTransform  = 
                new Transform().ScaleBasisAndOrigin(InchPerFoot)
                * realViewRegionTransform 
                * new Transform().ScaleBasisAndOrigin(1.0/InchPerFoot);
            // Read right to left: model point to inches, divide by the PDF scale factor, then
            // shift by the page offset.
            var paperCoordinatesTransform = paperCoordinatesTransformed * new Transform().ScaleBasisAndOrigin(1.0 / pdfScaleFactor) * modelToPdfPointTransform;
            // The same wrapping as above, applied again with the target-unit scale, so the
            // resulting transform works in millimetres for metric documents. For imperial
            // documents, scale is 1 and the transform is unchanged.
            var outputUnitCoordinatesTransform =
                new Transform().ScaleBasisAndOrigin(scale) * paperCoordinatesTransform * new Transform().ScaleBasisAndOrigin(1.0 / scale);

            // Laid out as sixteen values: each basis vector is followed by 0 and the origin is
            // followed by 1, the shape of a 4×4 homogeneous matrix.
            PageTransformMap[RevitIdUtils.ElementIdToInt64(viewId)] = new double[] {
                outputUnitCoordinatesTransform.BasisX.X, outputUnitCoordinatesTransform.BasisX.Y, outputUnitCoordinatesTransform.BasisX.Z, 0,
                outputUnitCoordinatesTransform.BasisY.X, outputUnitCoordinatesTransform.BasisY.Y, outputUnitCoordinatesTransform.BasisY.Z, 0,
                outputUnitCoordinatesTransform.BasisZ.X, outputUnitCoordinatesTransform.BasisZ.Y, outputUnitCoordinatesTransform.BasisZ.Z, 0,
                outputUnitCoordinatesTransform.Origin.X, outputUnitCoordinatesTransform.Origin.Y, outputUnitCoordinatesTransform.Origin.Z, 1 };

            // Keyed by the viewport's unique id, with the unit name under UNITS and the unscaled
            // region transform under VP.
            return new PDFParameter(viewport.UniqueId, paramDict);
        }

        /// <summary>
        /// Generates the pdf parameters for an external element and exporting the pdf for the given revit id.
        /// </summary>
        /// <param name="document">The current revit document</param>
        /// <param name="elemId">The external element id</param>
        /// <param name="linkInstanceId">The link instance id for the external element.
        /// It is needed to locate the link document. It may be null if the element is local.</param>
        /// <param name="viewId">The view region id containing the link instance</param>
        /// <returns>The pdf parameters containing elemId as local element unique id</returns>
        /// <remarks>
        /// This method will put the mapping from each view (including sheet) to the hosting element id in the ViewUniqId2ElemUniqIdsMap property.
        /// </remarks>
        public PDFParameter ProvideParameter(Document document, ElementId elemId, ElementId linkInstanceId,
            ElementId viewId)
        {
            // Only the constructor that takes a database manager can produce element parameters.
            if (_dbManager == null)
                return null;

            if (document == null || elemId is null || elemId.IsInvalid())
            {
                _log.Error("Cannot get element from document.");
                return null;
            }

            Element elem = null;
            RevitLinkInstance linkInstance = null;
            // With a valid link instance id, elemId is looked up in the linked document; otherwise
            // it is looked up in the host document.
            if (linkInstanceId != null && linkInstanceId.IsValid())
            {
                linkInstance = document.GetElement(linkInstanceId) as RevitLinkInstance;
                if (linkInstance == null)
                {
                    _log.Error("Cannot get link element from document.");
                    return null;
                }

                var linkDoc = linkInstance.GetLinkDocument();
                if (linkDoc == null)
                {
                    _log.Error("Cannot get link document.");
                    return null;
                }

                elem = linkDoc.GetElement(elemId);
            }
            else
            {
                elem = document.GetElement(elemId);
            }

            if (elem == null)
            {
                _log.Error("Cannot get element from document.");
                return null;
            }

            // The link instance is passed as well, so the same element id in different links can
            // yield different global ids.
            var uniqId = RevitIdUtils.GenerateGlobalUniqueId(linkInstance, elem);

            if (uniqId == null)
            {
                _log.Error($"Cannot get element {elemId.Value()} (for link instance {linkInstanceId?.Value()}) in the document.");
                return null;
            }

            Element hostView = null;

            // the var viewId doesn't specify the viewId (including sheet) where the exported pdf is from.
            var viewport = document.GetElement(_currentViewportId) as Viewport;
            // Prefers the sheet that holds the most recent viewport, then that viewport's own
            // view. The passed viewId is used only when _currentViewportId does not resolve to a
            // Viewport, for instance before any region call.
            if (viewport != null)
            {
                if (viewport.SheetId.IsValid())
                {
                    hostView = document.GetElement(viewport.SheetId);
                }
                else
                {
                    hostView = document.GetElement(viewport.ViewId);
                }
            }
            else
            {
                hostView = document.GetElement(viewId);
            }

            // The mapping is recorded even if the database lookup below fails.
            if(hostView != null)
                RecordToViewElementMap(hostView.UniqueId, uniqId);

            // A found entity id is returned as its string form; a missing one produces a parameter
            // with an empty string rather than null.
            var dbId = _dbManager.FindEntityId(uniqId);

            if(dbId != RVT2LMV.IDbManagerBase.InvalidEntityId)
                return new PDFParameter(dbId.ToString());

            _log.Debug($"Can not find an entity with key {uniqId}, element:{elemId.Value()}, linkInstanceId:{linkInstanceId?.Value()}!");

            return new PDFParameter(string.Empty);
        }
    }
}
