// Stand-in for Revit's model file format (.rvt/.rfa): the reader behind Application.OpenDocumentFile.
//
// A model file is JSON whatever its extension. Lengths are in feet, angles in radians (Revit's internal units); ids are
// element ids (numbers). Only what the stand-in reads:
//
// {
//   "title": "Sample",                     document title (default: the file name without extension)
//   "creationGuid": "GUID",                 Document.CreationGUID (default: a GUID made from the title)
//   "versionGuid": "GUID",                  DocumentVersion.VersionGUID (default: a GUID made from the file's text)
//   "numberOfSaves": 3,                     DocumentVersion.NumberOfSaves (default 0)
//   "displayUnitSystem": "METRIC",          or "IMPERIAL" (default)
//   "units": { SPEC: { "unit": UNIT, "accuracy": 0.001 } },   display units per spec (default: by the unit system, accuracy 0.01)
//   "phases": [id, ...],                    the phases in order (default: the Phase elements by id)
//   "siteLocation": { "placeName": "Boston, MA" },
//   "projectLocation": { "name": "Internal", "transform": T },   made a ProjectLocation element when the model has none
//   "activeProjectLocationId": id,          (default: the first ProjectLocation element)
//   "worksets": [ { "id": 0, "name": "Workset1", "open": true } ],
//   "exportViewSelection": { "majorVersion": 1, "viewIds": [id, ...],
//                            "viewSheetSets": [ id | { "name": "Set 1", "viewIds": [id, ...] } ] },   (none: MajorVersion 0)
//   "dwgExportSettings": [ { "name": "Standard", "active": true } ],   made ExportDWGSettings elements
//   "rasterQuality": "High",                print setting (Low, Medium, High, Presentation; default High)
//   "failures": [ { "severity": "Warning" | "Error" | "DocumentCorruption", "description": "...",
//                   "elementIds": [id, ...], "resolvable": true } ],   raised once, at the first Transaction.Commit
//   "categories": [ { "category": CAT, "name": "Walls", "type": "Model" | "Annotation" | "Internal" | "AnalyticalModel" } ],
//   "externalServers": { SERVICE: [ { "id": "GUID", "name": "..." } ] },   SERVICE: built-in service name or GUID
//   "preview": "base64 PNG",                read by RevitThumbnailExtractionUtils, not here
//   "elements": [ ELEMENT, ... ]
// }
//
// ELEMENT: { "id": 100 (required, unique), "uniqueId": "..." (default "<creationGuid>-<id as 8 hex digits>"),
//   "class": "Wall" (Element subclass: View3D ViewPlan ViewSheet ViewDrafting ViewSection ViewSchedule View Viewport Level Grid
//            MultiSegmentGrid Wall HostObject CeilingAndFloor (also Floor, Ceiling) RoofBase (also FootPrintRoof, ExtrusionRoof)
//            FamilyInstance Phase PhaseFilter ViewFamilyType DesignOption BasePoint ProjectLocation ExportDWGSettings
//            ViewSheetSet RevitLinkType RevitLinkInstance; a name ending in "Type" or "FamilySymbol" is an element type;
//            anything else Element),
//   "name": "...", "category": CAT (default by class), "levelId": id, "ownerViewId": id, "typeId": id, "designOptionId": id,
//   "worksetId": 0, "isType": false, "corrupted": false (its box / view range throw InternalException),
//   "location": { "point": XYZ, "rotation": 0.0 } | { "curve": CURVE },
//   "boundingBox": BOX, "faces": [ { "origin": XYZ, "normal": XYZ, "loops": [[CURVE, ...], ...] } ],
//   "parameters": [ { "builtIn": "ELEM_TYPE_PARAM" | "id": -1002051 | "name": "Fire Rating", "guid": "GUID",
//                     "storage": "Double" | "Integer" | "String" | "ElementId" | "None" (default: from the value),
//                     "value": ..., "spec": SPEC, "unit": UNIT, "group": GROUP, "readOnly": false, "valueString": "as shown" } ],
//   and per class:
//   views: "viewType" (ViewType name; default by class), "viewDirection", "upDirection", "rightDirection", "origin" (XYZ),
//          "scale", "displayStyle", "detailLevel", "isTemplate", "viewTemplateId", "canBePrinted", "title",
//          "cropBox": BOX, "cropBoxActive", "splitRegions", "showsElementIds": [id, ...] (what the view shows, when given)
//   View3D: "sectionBox": BOX, "sectionBoxActive"      ViewPlan: its levelId is its GenLevel;
//          "viewRange": { PLANE: { "levelId": id, "offset": 4.0 } } (PLANE: TopClipPlane CutPlane BottomClipPlane UnderlayBottom ViewDepthPlane)
//   ViewSection: "splitSection"      ViewSheet: "sheetNumber", "outline": [minU, minV, maxU, maxV], "viewportIds": [id, ...]
//   Viewport: "sheetId", "viewId", "boxOutline": { "min": XYZ, "max": XYZ }, "rotation": "None" | "Clockwise" | "Counterclockwise",
//          "projectionToSheet": T
//   Level: "elevation", "projectElevation"      Grid: "curve": CURVE, "extents": { "min": XYZ, "max": XYZ }
//   MultiSegmentGrid: "text", "gridIds"      Wall: "flipped", "orientation": XYZ, "elevationProfile": [[CURVE, ...], ...]
//   FamilyInstance: "hostId", "hostFace": { "elementId": id, "faceIndex": 0 }, "transform": T, "facingFlipped", "handFlipped",
//          "mirrored", "workPlaneFlipped", "canFlipFacing", "canFlipHand", "canFlipWorkPlane"
//   PhaseFilter: "isDefault", "presentation": { "New": "ShowByCategory", "Existing": ..., "Demolished": "DontShow", ... }
//   ViewFamilyType: "viewFamily": "ThreeDimensional", "defaultTemplateId"      DesignOption: "isPrimary"
//   BasePoint: "shared" (survey point)      ProjectLocation: "transform": T      ExportDWGSettings: "active"
//   ViewSheetSet: "viewIds"      RevitLinkType: "path" (relative to this file's folder unless rooted),
//          "pathType": "Absolute" | "Relative" | "Worksharing" | "NoPath", "externalResource", "unloaded"
//   RevitLinkInstance: its typeId is the RevitLinkType; "transform": T
// }
// CAT: BuiltInCategory name ("OST_Walls") or number.   SPEC / UNIT: type id ("autodesk.spec.aec:length-2.0.0",
// "autodesk.unit.unit:millimeters-1.0.1") or short name ("length", "yesno", "url", "millimeters").   GROUP: parameter group type id
// ("autodesk.parameter.group:identityData-1.0.0") or short name ("identityData"; default: by built-in parameter, else Other).
// XYZ: [x, y, z].   BOX: { "min": XYZ, "max": XYZ, "transform": T }.   T: { "origin": XYZ, "basisX": XYZ, "basisY": XYZ, "basisZ": XYZ }.
// CURVE: { "type": "Line", "start": XYZ, "end": XYZ } | { "type": "Line", "origin": XYZ, "direction": XYZ } (unbound)
//   | { "type": "Arc", "center": XYZ, "radius": r, "startAngle": a, "endAngle": b, "xAxis": XYZ, "yAxis": XYZ }
//   | { "type": "Arc", "start": XYZ, "end": XYZ, "pointOnArc": XYZ }
//   | { "type": "Ellipse", "center": XYZ, "radiusX": rx, "radiusY": ry, "xDirection": XYZ, "yDirection": XYZ, "startParameter": s, "endParameter": e }
//   | { "type": "HermiteSpline", "controlPoints": [XYZ, ...], "periodic": false }
//   | { "type": "NurbSpline", "degree": 3, "knots": [...], "controlPoints": [XYZ, ...], "weights": [...] }
// Derived when the model does not give them: ELEM_TYPE_PARAM (elements with a type); Level: LEVEL_ELEV, LEVEL_IS_BUILDING_STORY,
// LEVEL_IS_STRUCTURAL, LEVEL_IS_DATUM_DISABLED, DATUM_VOLUME_OF_INTEREST, ROOM_COMPUTATION_HEIGHT; ViewPlan: PLAN_VIEW_LEVEL (not templates),
// VIEWER_VOLUME_OF_INTEREST_CROP; views with a projection: VIEWER_CROP_REGION, and when the model has phases VIEW_PHASE (last
// phase) and VIEW_PHASE_FILTER (the default phase filter); BasePoint: BASEPOINT_ELEVATION_PARAM.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    internal static class ModelFile
    {
        private static readonly Dictionary<BuiltInParameter, string> BuiltInNames = new Dictionary<BuiltInParameter, string>
        {
            [BuiltInParameter.ALL_MODEL_MARK] = "Mark",
            [BuiltInParameter.ALL_MODEL_TYPE_MARK] = "Type Mark",
            [BuiltInParameter.ALL_MODEL_TYPE_DESCRIPTION] = "Description",
            [BuiltInParameter.ALL_MODEL_URL] = "URL",
            [BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS] = "Comments",
            [BuiltInParameter.BASEPOINT_ELEVATION_PARAM] = "Elev",
            [BuiltInParameter.SYMBOL_NAME_PARAM] = "Type Name",
            [BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM] = "Family Name",
            [BuiltInParameter.ELEM_TYPE_PARAM] = "Type",
            [BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM] = "Family and Type",
            [BuiltInParameter.ELEM_FAMILY_PARAM] = "Family",
            [BuiltInParameter.PLAN_VIEW_LEVEL] = "Associated Level",
            [BuiltInParameter.LEVEL_ELEV] = "Elevation",
            [BuiltInParameter.LEVEL_IS_BUILDING_STORY] = "Building Story",
            [BuiltInParameter.LEVEL_IS_STRUCTURAL] = "Structural",
            [BuiltInParameter.LEVEL_IS_DATUM_DISABLED] = "Ground Plane",
            [BuiltInParameter.LEVEL_HOST] = "Story Above",
            [BuiltInParameter.ROOM_COMPUTATION_HEIGHT] = "Computation Height",
            [BuiltInParameter.VIEWER_CROP_REGION] = "Crop View",
            [BuiltInParameter.VIEWER_CROP_REGION_VISIBLE] = "Crop Region Visible",
            [BuiltInParameter.DATUM_VOLUME_OF_INTEREST] = "Scope Box",
            [BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP] = "Scope Box",
            [BuiltInParameter.VIEW_PHASE] = "Phase",
            [BuiltInParameter.VIEW_PHASE_FILTER] = "Phase Filter",
            [BuiltInParameter.PHASE_CREATED] = "Phase Created",
            [BuiltInParameter.DUCT_FITTING_AND_ACCESSORY_PRESSURE_DROP] = "Pressure Drop",
            [BuiltInParameter.PIPE_FITTING_AND_ACCESSORY_PRESSURE_DROP] = "Pressure Drop",
            [BuiltInParameter.VIEW_PARENT_VIEW_NAME] = "Parent View",
            [BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING] = "Far Clipping",
            [BuiltInParameter.VIEWER_CROP_REGION_OFFSET] = "Crop Region Offset",
        };

        // Opens the model file at path (a full path); ancestors: the files that link it (a link to one of them is circular).
        public static Document Read(Autodesk.Revit.ApplicationServices.Application application, string path, ISet<string> ancestors)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"The model file '{path}' does not exist.", path);
            }
            if (ancestors.Contains(path))
            {
                throw new InvalidOperationException($"The model file '{path}' links itself.");
            }
            var text = File.ReadAllText(path);
            JObject root;
            try
            {
                root = JObject.Parse(text);
            }
            catch (JsonReaderException ex)
            {
                // A binary .rvt or .rfa saved by Revit is not JSON, so this reader rejects it here
                // with InvalidDataException, whereas Revit's Application.OpenDocumentFile opens
                // such files.
                throw new InvalidDataException($"The model file '{path}' is not valid JSON (a model file is a JSON object): {ex.Message}", ex);
            }
            var document = new Document(application, path) { _ancestors = new HashSet<string>(ancestors, StringComparer.OrdinalIgnoreCase) };
            try
            {
                ReadDocument(document, root, text);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is ArgumentException || ex is JsonException
                || ex is InvalidDataException || ex is OverflowException)
            {
                throw new InvalidDataException($"The model file '{path}' is not a valid model: {ex.Message}", ex);
            }
            return document;
        }

        // The parameters that Revit gives an element of its kind, where the model gives none.
        internal static void AddDerivedParameters(Element element)
        {
            var doc = element.Document;
            if (element.GetTypeId() != ElementId.InvalidElementId)
            {
                AddBuiltIn(element, BuiltInParameter.ELEM_TYPE_PARAM, StorageType.ElementId, element.GetTypeId(), string.Empty, false);
            }
            switch (element)
            {
                case Level level:
                    AddBuiltIn(level, BuiltInParameter.LEVEL_ELEV, StorageType.Double, level.Elevation, Specs.Length, false);
                    AddBuiltIn(level, BuiltInParameter.LEVEL_IS_BUILDING_STORY, StorageType.Integer, 1, Specs.YesNo, false);
                    AddBuiltIn(level, BuiltInParameter.LEVEL_IS_STRUCTURAL, StorageType.Integer, 0, Specs.YesNo, false);
                    AddBuiltIn(level, BuiltInParameter.LEVEL_IS_DATUM_DISABLED, StorageType.Integer, 0, Specs.YesNo, false);
                    AddBuiltIn(level, BuiltInParameter.DATUM_VOLUME_OF_INTEREST, StorageType.ElementId, ElementId.InvalidElementId, string.Empty, false);
                    AddBuiltIn(level, BuiltInParameter.ROOM_COMPUTATION_HEIGHT, StorageType.Double, 0.0, Specs.Length, false);
                    break;
                case BasePoint basePoint when basePoint.Location is LocationPoint point:
                    AddBuiltIn(basePoint, BuiltInParameter.BASEPOINT_ELEVATION_PARAM, StorageType.Double, point.Point.Z, Specs.Length, false);
                    break;
                case View view:
                    if (view is ViewPlan plan)
                    {
                        if (!plan._isTemplate)
                        {
                            AddBuiltIn(plan, BuiltInParameter.PLAN_VIEW_LEVEL, StorageType.String, plan.GenLevel?.Name, Specs.Text, true);
                        }
                        AddBuiltIn(plan, BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP, StorageType.ElementId, ElementId.InvalidElementId, string.Empty, false);
                    }
                    if (view.HasViewTransforms())
                    {
                        AddBuiltIn(view, BuiltInParameter.VIEWER_CROP_REGION, StorageType.Integer, view.CropBoxActive ? 1 : 0, Specs.YesNo, false);
                        var phase = doc.Phases.Cast<Phase>().LastOrDefault();
                        if (phase != null && !view._isTemplate && view.ViewType != ViewType.DraftingView)
                        {
                            var filter = doc.Elements.OfType<PhaseFilter>().FirstOrDefault(f => f.IsDefault);
                            AddBuiltIn(view, BuiltInParameter.VIEW_PHASE, StorageType.ElementId, phase.Id, string.Empty, false);
                            AddBuiltIn(view, BuiltInParameter.VIEW_PHASE_FILTER, StorageType.ElementId, filter?.Id ?? ElementId.InvalidElementId, string.Empty, false);
                        }
                    }
                    break;
            }
        }

        private static void AddBuiltIn(Element element, BuiltInParameter parameter, StorageType storage, object value, string spec, bool readOnly)
        {
            if (element.get_Parameter(parameter) != null)
            {
                return;
            }
            element.AddParameter(new Parameter(element, new Definition(BuiltInName(parameter), new ForgeTypeId(spec), BuiltInGroup(parameter)),
                new ElementId(parameter), Guid.Empty, storage, value, null, readOnly, null));
        }

        private static string BuiltInName(BuiltInParameter parameter)
        {
            return BuiltInNames.TryGetValue(parameter, out var name) ? name : parameter.ToString();
        }

        // Revit's parameter group of a built-in parameter (user parameters: the model's "group", else Other).
        private static ForgeTypeId BuiltInGroup(BuiltInParameter? parameter)
        {
            var name = parameter?.ToString() ?? string.Empty;
            string group;
            if (name.StartsWith("ALL_MODEL_", StringComparison.Ordinal) || name == nameof(BuiltInParameter.PLAN_VIEW_LEVEL)
                || name == nameof(BuiltInParameter.VIEW_PARENT_VIEW_NAME))
            {
                group = "identityData";
            }
            else if (name.StartsWith("LEVEL_", StringComparison.Ordinal) || name == nameof(BuiltInParameter.BASEPOINT_ELEVATION_PARAM))
            {
                group = "constraints";
            }
            else if (name.StartsWith("VIEW_PHASE", StringComparison.Ordinal))
            {
                group = "phasing";
            }
            else if (name.StartsWith("VIEWER_", StringComparison.Ordinal) || name == nameof(BuiltInParameter.DATUM_VOLUME_OF_INTEREST))
            {
                group = "extents";
            }
            else if (name == nameof(BuiltInParameter.ROOM_COMPUTATION_HEIGHT))
            {
                group = "dimensions";
            }
            else if (name.EndsWith("PRESSURE_DROP", StringComparison.Ordinal))
            {
                group = "mechanical";
            }
            else
            {
                group = string.Empty;
            }
            return new ForgeTypeId(Specs.Group(group));
        }

        private static void ReadDocument(Document doc, JObject root, string text)
        {
            doc._title = Str(root["title"]) ?? Path.GetFileNameWithoutExtension(doc.PathName);
            doc._creationGuid = Str(root["creationGuid"]) is string creation ? Guid.Parse(creation) : HashGuid("creation:" + doc._title);
            doc._versionGuid = Str(root["versionGuid"]) is string version ? Guid.Parse(version) : HashGuid(text);
            doc._numberOfSaves = (int?)root["numberOfSaves"] ?? 0;
            doc._displayUnitSystem = Enum<DisplayUnit>(root["displayUnitSystem"], DisplayUnit.IMPERIAL);
            var formats = new Dictionary<string, FormatOptions>();
            foreach (var unit in (root["units"] as JObject ?? new JObject()).Properties())
            {
                formats[Specs.Resolve(unit.Name)] = new FormatOptions(new ForgeTypeId(Specs.Unit(Str(unit.Value["unit"]) ?? "general")),
                    (double?)unit.Value["accuracy"] ?? Units.DefaultAccuracy);
            }
            doc._units = new Units(doc._displayUnitSystem, formats);
            doc._placeName = Str(root["siteLocation"]?["placeName"]);
            doc._printParameters.RasterQuality = Enum<RasterQualityType>(root["rasterQuality"], RasterQualityType.High);

            foreach (var category in Array(root["categories"]))
            {
                var id = CategoryId(category["category"]);
                doc._categories[id.Value] = Category.Create(id, Str(category["name"]), category["type"] != null ? Enum<CategoryType>(category["type"], CategoryType.Model) : (CategoryType?)null);
            }

            var elements = Array(root["elements"]).Cast<JObject>().ToList();
            var ids = new HashSet<long>();
            foreach (var e in elements)
            {
                var id = (long?)e["id"] ?? throw new InvalidDataException("An element has no \"id\".");
                if (!ids.Add(id))
                {
                    throw new InvalidDataException($"Element id {id} is given twice.");
                }
            }
            doc._nextId = ids.Count > 0 ? Math.Max(1, ids.Max() + 1) : 1;
            foreach (var e in elements)
            {
                doc.AddElement(ReadElement(doc, e));
            }

            doc._phaseOrder = root["phases"] != null ? Ids(root["phases"]) : null;
            foreach (var workset in Array(root["worksets"]))
            {
                doc._worksets.Add(new Workset(new WorksetId((int)workset["id"]), Str(workset["name"]), Bool(workset["open"], true)));
            }
            foreach (var failure in Array(root["failures"]))
            {
                doc._failures.Add(new ModelFailure
                {
                    Severity = Enum<FailureSeverity>(failure["severity"], FailureSeverity.Warning),
                    Description = Str(failure["description"]) ?? string.Empty,
                    ElementIds = Ids(failure["elementIds"]),
                    Resolvable = Bool(failure["resolvable"], true),
                });
            }
            foreach (var server in (root["externalServers"] as JObject ?? new JObject()).Properties())
            {
                foreach (var entry in Array(server.Value))
                {
                    ExternalService.ExternalServiceRegistry.Register(server.Name, Guid.Parse(Str(entry["id"])), Str(entry["name"]));
                }
            }
            foreach (var setting in Array(root["dwgExportSettings"]))
            {
                var name = Str(setting["name"]);
                var element = ExportDWGSettings.FindByName(doc, name);
                if (element == null)
                {
                    element = new ExportDWGSettings { _name = name };
                    doc.AddNewElement(element);
                }
                element._isActive = Bool(setting["active"], element._isActive);
            }
            if (root["exportViewSelection"] is JObject selection)
            {
                doc._exportMajorVersion = (int?)selection["majorVersion"] ?? 0;
                doc._exportViewIds = Ids(selection["viewIds"]);
                foreach (var set in Array(selection["viewSheetSets"]))
                {
                    doc._exportSheetSetIds.Add(set.Type == JTokenType.Object ? SheetSet(doc, (JObject)set) : new ElementId((long)set));
                }
            }
            if (!doc.Elements.OfType<ProjectLocation>().Any())
            {
                var location = root["projectLocation"];
                doc.AddNewElement(new ProjectLocation { _name = Str(location?["name"]) ?? "Internal", _transform = Transform(location?["transform"]) });
            }
            doc._activeProjectLocationId = Id(root["activeProjectLocationId"]);

            foreach (var category in new[] { BuiltInCategory.OST_CropBoundaries, BuiltInCategory.OST_PointClouds })
            {
                doc.GetCategory(new ElementId(category));
            }
            foreach (var element in doc.Elements.ToList())
            {
                if (element is ViewPlan plan && plan._origin == null && plan.GenLevel != null)
                {
                    plan._origin = new XYZ(0, 0, plan.GenLevel.Elevation);
                }
                AddDerivedParameters(element);
            }
            foreach (var link in doc.Elements.OfType<RevitLinkType>().Where(t => !t._unloaded).ToList())
            {
                link.LoadSaved();
            }
        }

        private static ElementId SheetSet(Document doc, JObject set)
        {
            var name = Str(set["name"]);
            var existing = doc.Elements.OfType<ViewSheetSet>().FirstOrDefault(s => s.Name == name);
            if (existing != null)
            {
                return existing.Id;
            }
            var created = new ViewSheetSet { _name = name, _viewIds = Ids(set["viewIds"]) };
            doc.AddNewElement(created);
            return created.Id;
        }

        private static Element ReadElement(Document doc, JObject e)
        {
            var className = Str(e["class"]) ?? "Element";
            var element = Create(className);
            element._document = doc;
            element._id = new ElementId((long)e["id"]);
            element._uniqueId = Str(e["uniqueId"]) ?? $"{doc._creationGuid}-{element._id.Value:x8}";
            element._name = Str(e["name"]) ?? string.Empty;
            element._categoryId = e["category"] != null ? CategoryId(e["category"]) : DefaultCategory(element, className);
            if (element._categoryId != ElementId.InvalidElementId && doc.GetCategory(element._categoryId) == null)
            {
                doc._categories[element._categoryId.Value] = Category.Create(element._categoryId);
            }
            element._levelId = Id(e["levelId"]);
            element._ownerViewId = Id(e["ownerViewId"]);
            element._typeId = Id(e["typeId"]);
            element._designOptionId = Id(e["designOptionId"]);
            element._worksetId = (int?)e["worksetId"] ?? -1;
            element._isElementType = Bool(e["isType"], className.EndsWith("Type", StringComparison.Ordinal) || className == "FamilySymbol");
            element._corrupted = Bool(e["corrupted"], false);
            element._location = Location(e["location"]);
            element._boundingBox = Box(e["boundingBox"]);
            element._faces = Array(e["faces"]).Select(f => new Face(Xyz(f["origin"]), Xyz(f["normal"]), Loops(f["loops"]))).ToList();
            foreach (JObject parameter in Array(e["parameters"]))
            {
                element.AddParameter(ReadParameter(element, parameter));
            }
            ReadClassData(element, e);
            return element;
        }

        private static Element Create(string className)
        {
            switch (className)
            {
                case "View3D": return new View3D { _viewType = ViewType.ThreeD };
                case "ViewPlan": return new ViewPlan { _viewType = ViewType.FloorPlan };
                case "ViewSheet": return new ViewSheet { _viewType = ViewType.DrawingSheet, _scale = 1 };
                case "ViewDrafting": return new ViewDrafting { _viewType = ViewType.DraftingView };
                case "ViewSection": return new ViewSection { _viewType = ViewType.Section };
                case "ViewSchedule": return new ViewSchedule { _viewType = ViewType.Schedule };
                case "View": return new View();
                case "Viewport": return new Viewport();
                case "Level": return new Level();
                case "Grid": return new Grid();
                case "MultiSegmentGrid": return new MultiSegmentGrid();
                case "Wall": return new Wall();
                case "HostObject": return new HostObject();
                case "CeilingAndFloor":
                case "Floor":
                case "Ceiling":
                    return new CeilingAndFloor();
                case "RoofBase":
                case "FootPrintRoof":
                case "ExtrusionRoof":
                    return new RoofBase();
                case "FamilyInstance": return new FamilyInstance();
                case "Phase": return new Phase();
                case "PhaseFilter": return new PhaseFilter();
                case "ViewFamilyType": return new ViewFamilyType();
                case "DesignOption": return new DesignOption();
                case "BasePoint": return new BasePoint();
                case "ProjectLocation": return new ProjectLocation();
                case "ExportDWGSettings": return new ExportDWGSettings();
                case "ViewSheetSet": return new ViewSheetSet();
                case "RevitLinkType": return new RevitLinkType();
                case "RevitLinkInstance": return new RevitLinkInstance();
            }
            return new Element();
        }

        private static ElementId DefaultCategory(Element element, string className)
        {
            BuiltInCategory? category = null;
            switch (element)
            {
                case ViewSheet _:
                    category = BuiltInCategory.OST_Sheets;
                    break;
                case ViewSchedule _:
                    category = BuiltInCategory.OST_Schedules;
                    break;
                case View _:
                    category = BuiltInCategory.OST_Views;
                    break;
                case Viewport _:
                    category = BuiltInCategory.OST_Viewports;
                    break;
                case Level _:
                    category = BuiltInCategory.OST_Levels;
                    break;
                case Grid _:
                case MultiSegmentGrid _:
                    category = BuiltInCategory.OST_Grids;
                    break;
                case Wall _:
                    category = BuiltInCategory.OST_Walls;
                    break;
                case CeilingAndFloor _:
                    category = className == "Ceiling" ? BuiltInCategory.OST_Ceilings : BuiltInCategory.OST_Floors;
                    break;
                case RoofBase _:
                    category = BuiltInCategory.OST_Roofs;
                    break;
                case RevitLinkType _:
                case RevitLinkInstance _:
                    category = BuiltInCategory.OST_RvtLinks;
                    break;
            }
            return category.HasValue ? new ElementId(category.Value) : ElementId.InvalidElementId;
        }

        private static void ReadClassData(Element element, JObject e)
        {
            switch (element)
            {
                case View view:
                    view._viewType = Enum(e["viewType"], view._viewType);
                    view._viewDirection = Xyz(e["viewDirection"]);
                    view._upDirection = Xyz(e["upDirection"]);
                    view._rightDirection = Xyz(e["rightDirection"]);
                    view._origin = Xyz(e["origin"]);
                    view._scale = (int?)e["scale"] ?? view._scale;
                    view._displayStyle = Enum(e["displayStyle"], view._displayStyle);
                    view._detailLevel = Enum(e["detailLevel"], view._detailLevel);
                    view._isTemplate = Bool(e["isTemplate"], false);
                    view._viewTemplateId = Id(e["viewTemplateId"]);
                    view._canBePrinted = (bool?)e["canBePrinted"];
                    view._title = Str(e["title"]);
                    view._cropBox = Box(e["cropBox"]);
                    view._cropBoxActive = Bool(e["cropBoxActive"], false);
                    view._splitRegions = (int?)e["splitRegions"] ?? 1;
                    view._shownIds = e["showsElementIds"] != null ? Ids(e["showsElementIds"]) : null;
                    if (view is View3D view3D)
                    {
                        if (view3D._viewDirection == null)
                        {
                            view3D.SetIsometricDirections();
                        }
                        view3D._sectionBox = Box(e["sectionBox"]);
                        view3D._sectionBoxActive = Bool(e["sectionBoxActive"], false);
                    }
                    else if (view is ViewPlan plan && e["viewRange"] is JObject range)
                    {
                        plan._viewRange = range.Properties().ToDictionary(p => Enum<PlanViewPlane>(p.Name),
                            p => new KeyValuePair<ElementId, double>(Id(p.Value["levelId"]), (double?)p.Value["offset"] ?? 0.0));
                    }
                    else if (view is ViewSection section)
                    {
                        section._isSplitSection = Bool(e["splitSection"], false);
                    }
                    else if (view is ViewSheet sheet)
                    {
                        sheet._sheetNumber = Str(e["sheetNumber"]);
                        var outline = e["outline"]?.Values<double>().ToArray();
                        sheet._outline = outline != null && outline.Length == 4 ? new BoundingBoxUV(outline[0], outline[1], outline[2], outline[3]) : null;
                        sheet._viewportIds = e["viewportIds"] != null ? Ids(e["viewportIds"]) : null;
                    }
                    break;
                case Viewport viewport:
                    viewport._sheetId = e["sheetId"] != null ? Id(e["sheetId"]) : viewport._ownerViewId;
                    if (viewport._ownerViewId == ElementId.InvalidElementId)
                    {
                        viewport._ownerViewId = viewport._sheetId;
                    }
                    viewport._viewId = Id(e["viewId"]);
                    viewport._boxOutline = e["boxOutline"] != null ? new Outline(Xyz(e["boxOutline"]["min"]), Xyz(e["boxOutline"]["max"])) : null;
                    viewport._rotation = Enum(e["rotation"], ViewportRotation.None);
                    viewport._projectionToSheet = Transform(e["projectionToSheet"]);
                    break;
                case Level level:
                    level._elevation = (double?)e["elevation"] ?? 0.0;
                    level._projectElevation = (double?)e["projectElevation"];
                    break;
                case Grid grid:
                    grid._curve = Curve(e["curve"]);
                    grid._extents = e["extents"] != null ? new Outline(Xyz(e["extents"]["min"]), Xyz(e["extents"]["max"])) : null;
                    break;
                case MultiSegmentGrid multi:
                    multi._text = Str(e["text"]);
                    multi._gridIds = Ids(e["gridIds"]);
                    break;
                case Wall wall:
                    wall._flipped = Bool(e["flipped"], false);
                    wall._orientation = Xyz(e["orientation"]);
                    wall._elevationProfile = e["elevationProfile"] != null ? Loops(e["elevationProfile"]) : null;
                    break;
                case FamilyInstance instance:
                    instance._hostId = Id(e["hostId"]);
                    if (e["hostFace"] is JObject face)
                    {
                        instance._hostFace = new Reference(Id(face["elementId"]), (int?)face["faceIndex"] ?? 0);
                    }
                    instance._transform = Transform(e["transform"]);
                    instance._facingFlipped = Bool(e["facingFlipped"], false);
                    instance._handFlipped = Bool(e["handFlipped"], false);
                    instance._mirrored = Bool(e["mirrored"], false);
                    instance._workPlaneFlipped = Bool(e["workPlaneFlipped"], false);
                    instance._canFlipFacing = Bool(e["canFlipFacing"], false);
                    instance._canFlipHand = Bool(e["canFlipHand"], false);
                    instance._canFlipWorkPlane = Bool(e["canFlipWorkPlane"], false);
                    break;
                case PhaseFilter filter:
                    filter._isDefault = Bool(e["isDefault"], false);
                    foreach (var p in (e["presentation"] as JObject ?? new JObject()).Properties())
                    {
                        filter._presentations[Enum<ElementOnPhaseStatus>(p.Name)] = Enum(p.Value, PhaseStatusPresentation.ShowByCategory);
                    }
                    break;
                case ViewFamilyType type:
                    type._viewFamily = Enum(e["viewFamily"], ViewFamily.Invalid);
                    type._defaultTemplateId = Id(e["defaultTemplateId"]);
                    break;
                case DesignOption option:
                    option._isPrimary = Bool(e["isPrimary"], false);
                    break;
                case BasePoint point:
                    point._isShared = Bool(e["shared"], false);
                    if (e["category"] == null)
                    {
                        point._categoryId = new ElementId(point._isShared ? BuiltInCategory.OST_SharedBasePoint : BuiltInCategory.OST_ProjectBasePoint);
                        point._document.GetCategory(point._categoryId);
                    }
                    break;
                case ProjectLocation location:
                    location._transform = Transform(e["transform"]);
                    break;
                case ExportDWGSettings settings:
                    settings._isActive = Bool(e["active"], false);
                    break;
                case ViewSheetSet set:
                    set._viewIds = Ids(e["viewIds"]);
                    break;
                case RevitLinkType link:
                    link._path = Str(e["path"]);
                    link._pathType = Enum(e["pathType"], PathType.Absolute);
                    link._isExternalResource = Bool(e["externalResource"], false);
                    link._unloaded = Bool(e["unloaded"], false);
                    break;
                case RevitLinkInstance instance:
                    instance._transform = Transform(e["transform"]);
                    break;
            }
        }

        private static Parameter ReadParameter(Element element, JObject p)
        {
            var doc = element.Document;
            BuiltInParameter? builtIn = null;
            if (Str(p["builtIn"]) is string builtInName)
            {
                builtIn = Enum<BuiltInParameter>(builtInName);
            }
            else if ((long?)p["id"] is long number && number < 0)
            {
                builtIn = (BuiltInParameter)(int)number;
            }
            var guid = Str(p["guid"]) is string g ? Guid.Parse(g) : Guid.Empty;
            var name = Str(p["name"]) ?? (builtIn.HasValue ? BuiltInName(builtIn.Value) : null)
                ?? throw new InvalidDataException($"A parameter of element {element.Id} has no built-in id, id or name.");
            var id = builtIn.HasValue ? new ElementId(builtIn.Value)
                : (long?)p["id"] is long userId ? new ElementId(userId)
                : doc.UserParameterId(guid != Guid.Empty ? guid.ToString() : name);

            var valueToken = p["value"];
            var unit = Str(p["unit"]) is string u ? Specs.Unit(u) : null;
            var spec = Str(p["spec"]) is string s ? Specs.Resolve(s) : unit != null ? Specs.SpecFromUnit(unit) : null;
            StorageType storage;
            if (p["storage"] != null)
            {
                storage = Enum<StorageType>(p["storage"]);
            }
            else if (valueToken == null || valueToken.Type == JTokenType.Null)
            {
                storage = StorageType.None;
            }
            else if (valueToken.Type == JTokenType.Boolean || (valueToken.Type == JTokenType.Integer && (spec == null || spec == Specs.YesNo || spec == Specs.Integer)))
            {
                storage = StorageType.Integer;
            }
            else if (valueToken.Type == JTokenType.Integer || valueToken.Type == JTokenType.Float)
            {
                storage = StorageType.Double;
            }
            else
            {
                storage = StorageType.String;
            }

            object value = null;
            if (valueToken != null && valueToken.Type != JTokenType.Null)
            {
                switch (storage)
                {
                    case StorageType.Double:
                        value = (double)valueToken;
                        break;
                    case StorageType.Integer:
                        value = valueToken.Type == JTokenType.Boolean ? ((bool)valueToken ? 1 : 0) : (int)valueToken;
                        break;
                    case StorageType.String:
                        value = (string)valueToken;
                        break;
                    case StorageType.ElementId:
                        value = new ElementId((long)valueToken);
                        break;
                }
            }
            else if (storage == StorageType.ElementId)
            {
                value = ElementId.InvalidElementId;
            }
            if (spec == null)
            {
                switch (storage)
                {
                    case StorageType.Double:
                        spec = Specs.Number;
                        break;
                    case StorageType.Integer:
                        spec = valueToken?.Type == JTokenType.Boolean ? Specs.YesNo : Specs.Integer;
                        break;
                    case StorageType.String:
                        spec = Specs.Text;
                        break;
                    default:
                        spec = string.Empty;
                        break;
                }
            }
            var group = Str(p["group"]) is string groupName ? new ForgeTypeId(Specs.Group(groupName)) : BuiltInGroup(builtIn);
            return new Parameter(element, new Definition(name, new ForgeTypeId(spec), group), id, guid, storage, value,
                unit != null ? new ForgeTypeId(unit) : null, Bool(p["readOnly"], false), Str(p["valueString"]));
        }

        private static Location Location(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            if (token["point"] != null)
            {
                return new LocationPoint(Xyz(token["point"]), (double?)token["rotation"] ?? 0.0);
            }
            return token["curve"] != null ? new LocationCurve(Curve(token["curve"])) : null;
        }

        private static Curve Curve(JToken c)
        {
            if (c == null || c.Type == JTokenType.Null)
            {
                return null;
            }
            switch (Str(c["type"]))
            {
                case "Line":
                    return c["direction"] != null ? Line.CreateUnbound(Xyz(c["origin"]), Xyz(c["direction"])) : Line.CreateBound(Xyz(c["start"]), Xyz(c["end"]));
                case "Arc":
                    return c["center"] != null
                        ? Arc.Create(Xyz(c["center"]), (double)c["radius"], (double)c["startAngle"], (double)c["endAngle"], Xyz(c["xAxis"]) ?? XYZ.BasisX, Xyz(c["yAxis"]) ?? XYZ.BasisY)
                        : Arc.Create(Xyz(c["start"]), Xyz(c["end"]), Xyz(c["pointOnArc"]));
                case "Ellipse":
                    return Ellipse.CreateCurve(Xyz(c["center"]), (double)c["radiusX"], (double)c["radiusY"], Xyz(c["xDirection"]) ?? XYZ.BasisX,
                        Xyz(c["yDirection"]) ?? XYZ.BasisY, (double)c["startParameter"], (double)c["endParameter"]);
                case "HermiteSpline":
                    return HermiteSpline.Create(Array(c["controlPoints"]).Select(Xyz).ToList(), Bool(c["periodic"], false));
                case "NurbSpline":
                    return NurbSpline.CreateCurve((int)c["degree"], c["knots"].Values<double>().ToList(), Array(c["controlPoints"]).Select(Xyz).ToList(),
                        c["weights"].Values<double>().ToList());
            }
            throw new InvalidDataException($"Unknown curve type '{Str(c["type"])}'.");
        }

        private static IList<CurveLoop> Loops(JToken loops)
        {
            var result = new List<CurveLoop>();
            foreach (var loopToken in Array(loops))
            {
                var loop = new CurveLoop();
                foreach (var curve in Array(loopToken))
                {
                    loop.Append(Curve(curve));
                }
                result.Add(loop);
            }
            return result;
        }

        private static XYZ Xyz(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            var values = token.Values<double>().ToArray();
            if (values.Length != 3)
            {
                throw new InvalidDataException($"A point must be [x, y, z]: {token.ToString(Formatting.None)}");
            }
            return new XYZ(values[0], values[1], values[2]);
        }

        private static Transform Transform(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            var t = new Transform(DB.Transform.Identity);
            t.Origin = Xyz(token["origin"]) ?? XYZ.Zero;
            t.BasisX = Xyz(token["basisX"]) ?? XYZ.BasisX;
            t.BasisY = Xyz(token["basisY"]) ?? XYZ.BasisY;
            t.BasisZ = Xyz(token["basisZ"]) ?? XYZ.BasisZ;
            return t;
        }

        private static BoundingBoxXYZ Box(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            var box = new BoundingBoxXYZ { Min = Xyz(token["min"]), Max = Xyz(token["max"]), Enabled = true };
            box.Transform = Transform(token["transform"]) ?? new Transform(DB.Transform.Identity);
            return box;
        }

        private static ElementId CategoryId(JToken token)
        {
            if (token.Type == JTokenType.Integer)
            {
                return new ElementId((long)token);
            }
            return new ElementId(Enum<BuiltInCategory>(token));
        }

        private static ElementId Id(JToken token)
        {
            return token == null || token.Type == JTokenType.Null ? ElementId.InvalidElementId : new ElementId((long)token);
        }

        private static List<ElementId> Ids(JToken token)
        {
            return Array(token).Select(Id).ToList();
        }

        private static IEnumerable<JToken> Array(JToken token)
        {
            return token is JArray array ? array : Enumerable.Empty<JToken>();
        }

        private static string Str(JToken token)
        {
            return token == null || token.Type == JTokenType.Null ? null : (string)token;
        }

        private static bool Bool(JToken token, bool defaultValue)
        {
            return token == null || token.Type == JTokenType.Null ? defaultValue : (bool)token;
        }

        private static T Enum<T>(JToken token, T defaultValue) where T : struct
        {
            return token == null || token.Type == JTokenType.Null ? defaultValue : Enum<T>(token);
        }

        private static T Enum<T>(JToken token) where T : struct
        {
            if (token.Type == JTokenType.Integer)
            {
                return (T)System.Enum.ToObject(typeof(T), (long)token);
            }
            var text = (string)token;
            if (!System.Enum.TryParse<T>(text, true, out var value) || !System.Enum.IsDefined(typeof(T), value))
            {
                throw new InvalidDataException($"'{text}' is not a {typeof(T).Name}.");
            }
            return value;
        }

        private static Guid HashGuid(string text)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }
    }
}
