// Stand-in for Revit's Autodesk.Revit.DB.ElementId and the enums of the Revit API that the extractor uses
// (BuiltInCategory and BuiltInParameter carry Revit's numbers: model files and the extractor compare them as numbers).
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Unlike Revit's ElementId, which also implements IComparable&lt;ElementId&gt;, this stub
    /// gives only equality and hashing, so sorting these ids with the default comparer throws
    /// instead of ordering them by Value.
    /// </summary>
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id)
        {
            Value = id;
        }

        public ElementId(BuiltInCategory category)
            : this((long)category)
        {
        }

        public ElementId(BuiltInParameter parameter)
            : this((long)parameter)
        {
        }

        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public long Value { get; }

        public bool Equals(ElementId other)
        {
            return !ReferenceEquals(other, null) && other.Value == Value;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ElementId);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool operator ==(ElementId a, ElementId b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ElementId a, ElementId b)
        {
            return !(a == b);
        }
    }

    // Revit's numbers. The extractor casts many more negative numbers to BuiltInCategory; those need no name.
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
        OST_Lines = -2000051,
        OST_Furniture = -2000080,
        OST_Columns = -2000100,
        OST_Stairs = -2000120,
        OST_StairsRailing = -2000126,
        OST_GenericAnnotation = -2000150,
        OST_GenericModel = -2000151,
        OST_Rooms = -2000160,
        OST_CurtainWallPanels = -2000170,
        OST_CurtainWallMullions = -2000171,
        OST_PlanRegion = -2000191,
        OST_Grids = -2000220,
        OST_Levels = -2000240,
        OST_Dimensions = -2000260,
        OST_Views = -2000279,
        OST_TitleBlocks = -2000280,
        OST_TextNotes = -2000300,
        OST_Cameras = -2000500,
        OST_Viewports = -2000510,
        OST_Phases = -2000520,
        OST_CropBoundaries = -2000536,
        OST_Schedules = -2000573,
        OST_Casework = -2001000,
        OST_ElectricalEquipment = -2001040,
        OST_ElectricalFixtures = -2001060,
        OST_LightingFixtures = -2001120,
        OST_MechanicalEquipment = -2001140,
        OST_PlumbingFixtures = -2001160,
        OST_Parking = -2001180,
        OST_Site = -2001260,
        OST_ProjectBasePoint = -2001271,
        OST_SharedBasePoint = -2001272,
        OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330,
        OST_Topography = -2001340,
        OST_SpecialityEquipment = -2001350,
        OST_RvtLinks = -2001352,
        OST_Planting = -2001360,
        OST_Entourage = -2001370,
        OST_DetailComponents = -2002000,
        OST_Sheets = -2003100,
        OST_ProjectInformation = -2003101,
        OST_Areas = -2003200,
        OST_Mass = -2003400,
        OST_VolumeOfInterest = -2006000,
        OST_PointClouds = -2010001,
    }

    /// <summary>
    /// Only the parameters named here exist in this stub; Revit defines many more, so another
    /// number cast to this enum has no name and ToString gives the number.
    /// </summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_MARK = -1001203,
        BASEPOINT_ELEVATION_PARAM = -1001403,
        SYMBOL_NAME_PARAM = -1002001,
        SYMBOL_FAMILY_NAME_PARAM = -1002002,
        ELEM_TYPE_PARAM = -1002051,
        ELEM_FAMILY_AND_TYPE_PARAM = -1002052,
        ELEM_FAMILY_PARAM = -1002053,
        PLAN_VIEW_LEVEL = -1005102,
        LEVEL_ELEV = -1007000,
        LEVEL_IS_BUILDING_STORY = -1007111,
        LEVEL_IS_STRUCTURAL = -1007112,
        LEVEL_IS_DATUM_DISABLED = -1007113,
        LEVEL_HOST = -1007114,
        ROOM_COMPUTATION_HEIGHT = -1007109,
        VIEWER_CROP_REGION = -1007301,
        VIEWER_CROP_REGION_VISIBLE = -1007302,
        DATUM_VOLUME_OF_INTEREST = -1007306,
        VIEWER_VOLUME_OF_INTEREST_CROP = -1007307,
        ALL_MODEL_URL = -1010105,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        ALL_MODEL_TYPE_MARK = -1010108,
        ALL_MODEL_TYPE_DESCRIPTION = -1010109,
        VIEW_PHASE = -1012101,
        VIEW_PHASE_FILTER = -1012102,
        PHASE_CREATED = -1012103,
        DUCT_FITTING_AND_ACCESSORY_PRESSURE_DROP = -1140248,
        PIPE_FITTING_AND_ACCESSORY_PRESSURE_DROP = -1140249,
        VIEW_PARENT_VIEW_NAME = -1152376,
        VIEWER_BOUND_FAR_CLIPPING = -1153117,
        VIEWER_CROP_REGION_OFFSET = -1153119,
    }

    public enum CategoryType
    {
        Invalid = 0,
        Model = 1,
        Annotation = 2,
        Internal = 3,
        AnalyticalModel = 4,
    }

    public enum StorageType
    {
        None = 0,
        Integer = 1,
        Double = 2,
        String = 3,
        ElementId = 4,
    }

    public enum ViewType
    {
        Undefined = 0,
        FloorPlan = 1,
        CeilingPlan = 2,
        Elevation = 3,
        ThreeD = 4,
        Schedule = 5,
        DrawingSheet = 6,
        ProjectBrowser = 7,
        Report = 8,
        DraftingView = 10,
        Legend = 11,
        SystemBrowser = 12,
        EngineeringPlan = 115,
        AreaPlan = 116,
        Section = 117,
        Detail = 118,
        CostReport = 119,
        LoadsReport = 120,
        PresureLossReport = 121,
        ColumnSchedule = 122,
        PanelSchedule = 123,
        Walkthrough = 124,
        Rendering = 125,
        SystemsAnalysisReport = 126,
        Internal = 214,
    }

    public enum DisplayStyle
    {
        Undefined = -1,
        Wireframe = 1,
        HLR = 2,
        Shading = 3,
        ShadingWithEdges = 4,
        Rendering = 5,
        Realistic = 6,
        FlatColors = 7,
        RealisticWithEdges = 8,
    }

    public enum ViewDetailLevel
    {
        Undefined = 0,
        Coarse = 1,
        Medium = 2,
        Fine = 3,
    }

    public enum ViewDiscipline
    {
        Architectural = 1,
        Structural = 2,
        Mechanical = 4,
        Electrical = 8,
        Plumbing = 16,
        Coordination = 4095,
    }

    public enum PartsVisibility
    {
        ShowPartsOnly = 0,
        ShowOriginalOnly = 1,
        ShowPartsAndOriginal = 2,
    }

    public enum ViewFamily
    {
        Invalid = 0,
        ThreeDimensional = 102,
        Walkthrough = 103,
        ImageView = 104,
        Schedule = 106,
        CostReport = 107,
        QuantitySurvey = 108,
        LoadsReport = 109,
        PressureLossReport = 110,
        PanelSchedule = 111,
        GraphicalColumnSchedule = 112,
        StructuralPlan = 113,
        Elevation = 114,
        Section = 115,
        Detail = 116,
        FloorPlan = 117,
        CeilingPlan = 118,
        AreaPlan = 119,
        Drafting = 120,
        Legend = 121,
        SystemsAnalysisReport = 122,
        Sheet = 123,
    }

    public enum ViewportRotation
    {
        None = 0,
        Clockwise = 1,
        Counterclockwise = 2,
    }

    public enum PlanViewPlane
    {
        TopClipPlane = 0,
        CutPlane = 1,
        BottomClipPlane = 2,
        UnderlayBottom = 3,
        ViewDepthPlane = 4,
    }

    public enum ElementOnPhaseStatus
    {
        None = 0,
        Past = 1,
        Existing = 2,
        Demolished = 3,
        New = 4,
        Future = 5,
        Temporary = 6,
    }

    public enum PhaseStatusPresentation
    {
        DontShow = 0,
        ShowByCategory = 1,
        ShowOverriden = 2,
    }

    public enum WorksetVisibility
    {
        Visible = 0,
        Hidden = 1,
        UseGlobalSetting = 2,
    }

    public enum DisplayUnit
    {
        IMPERIAL = 0,
        METRIC = 1,
    }

    public enum RasterQualityType
    {
        Low = 0,
        Medium = 1,
        High = 2,
        Presentation = 3,
    }

    public enum DWFImageFormat
    {
        Lossless = 0,
        Lossy = 1,
    }

    public enum DWFImageQuality
    {
        Default = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Graphics = 4,
    }

    public enum ExportRange
    {
        VisibleRegionOfCurrentView = 0,
        CurrentView = 1,
        SetOfViews = 2,
    }

    /// <summary>
    /// Revit defines more image file types, including further JPEG levels, TIFF and TARGA; this
    /// stub names three.
    /// </summary>
    public enum ImageFileType
    {
        PNG = 0,
        JPEGLossless = 1,
        BMP = 2,
    }

    public enum FailureSeverity
    {
        None = 0,
        Warning = 1,
        Error = 2,
        DocumentCorruption = 3,
    }

    public enum FailureProcessingResult
    {
        Continue = 0,
        ProceedWithRollBack = 1,
        ProceedWithCommit = 2,
        WaitForUserInput = 3,
    }

    public enum FailureResolutionType
    {
        Invalid = 0,
        Default = 1,
        CreateElements = 2,
        DeleteElements = 3,
        SkipElements = 4,
        MoveElements = 5,
        FixElements = 6,
        DetachElements = 7,
        QuitEditMode = 8,
        UnlockConstraints = 9,
        SetValue = 10,
        SaveDocument = 11,
        ShowElements = 12,
        Others = 13,
    }

    public enum TransactionStatus
    {
        Uninitialized = 0,
        Started = 1,
        RolledBack = 2,
        Committed = 3,
        Pending = 4,
        Error = 5,
        Proceed = 6,
    }

    public enum ExternalFileReferenceType
    {
        CADLink = 0,
        DWFMarkup = 1,
        Decal = 2,
        RevitLink = 3,
        KeynoteTable = 4,
        AssemblyCodeTable = 5,
        RasterImage = 6,
        AcDwgLink = 7,
        ReservedPointCloudLink = 8,
    }

    public enum LinkedFileStatus
    {
        Invalid = 0,
        Valid = 1,
        Missing = 2,
    }

    public enum PathType
    {
        Absolute = 0,
        Relative = 1,
        Worksharing = 2,
        NoPath = 3,
    }

    /// <summary>
    /// Revit's LinkLoadResultType names many more failure outcomes; this stub names only two.
    /// </summary>
    public enum LinkLoadResultType
    {
        LinkLoaded = 0,
        InvalidExtRefLinkCouldNotReload = 1,
    }
}
