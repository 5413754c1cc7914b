// Stand-in for Revit's Autodesk.Revit.DB.Element: an element of a model file (ModelFile.cs) held by its Document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB
{
    public partial class Element : IDisposable
    {
        internal Document _document;
        internal ElementId _id = ElementId.InvalidElementId;
        internal string _uniqueId;
        internal string _name = string.Empty;
        internal ElementId _categoryId = ElementId.InvalidElementId;
        internal ElementId _levelId = ElementId.InvalidElementId;
        internal ElementId _ownerViewId = ElementId.InvalidElementId;
        internal ElementId _typeId = ElementId.InvalidElementId;
        internal ElementId _designOptionId = ElementId.InvalidElementId;
        internal int _worksetId = -1;
        internal bool _isElementType;
        internal bool _corrupted;
        internal Location _location;
        internal BoundingBoxXYZ _boundingBox;
        internal List<Face> _faces = new List<Face>();
        internal List<Parameter> _parameters = new List<Parameter>();

        public Category Category => _document.GetCategory(_categoryId);
        public DesignOption DesignOption => _document.GetElement(_designOptionId) as DesignOption;
        public Document Document => _document;
        public ElementId Id => _id;
        public ElementId LevelId => _levelId;
        public Location Location => _location;
        public ElementId OwnerViewId => _ownerViewId;
        /// <summary>
        /// Unlike Revit, where an instance's Parameters hold only its own parameters, this stub
        /// also adds its type's type mark and type description unless the instance has its own.
        /// </summary>
        public ParameterSet Parameters => new ParameterSet(AllParameters());
        public string UniqueId => _uniqueId;

        public virtual string Name
        {
            get => _name;
            set
            {
                _document.CheckModifiable();
                CheckName(value);
                _name = value;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The view argument is ignored, so the model box is always returned. In Revit a non-null
        /// view gives the element's box as shown in that view, which can differ or be null.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (_corrupted)
            {
                throw new InternalException($"Element {_id} is corrupted.");
            }
            var box = ModelBoundingBox();
            return box == null ? null : Copy(box);
        }

        public GeometryElement get_Geometry(Options options)
        {
            if (_isElementType || this is View)
            {
                return null;
            }
            return _faces.Count > 0 || _location != null || _boundingBox != null ? new GeometryElement() : null;
        }

        // The model's transform of a placed element, else the one of its location point (rotation about Z).
        internal Transform PlacementTransform(Transform transform)
        {
            if (transform != null)
            {
                return new Transform(transform);
            }
            if (_location is LocationPoint lp)
            {
                var t = Transform.CreateRotation(XYZ.BasisZ, lp.Rotation);
                t.Origin = lp.Point;
                return t;
            }
            return new Transform(Transform.Identity);
        }

        private static readonly ElementId[] TypeIdentityParameters =
        {
            new ElementId(BuiltInParameter.ALL_MODEL_TYPE_MARK), new ElementId(BuiltInParameter.ALL_MODEL_TYPE_DESCRIPTION)
        };

        // The element's parameters and, for an instance, the identity data of its type (type mark and description).
        private IEnumerable<Parameter> AllParameters()
        {
            var type = _typeId == ElementId.InvalidElementId ? null : _document.GetElement(_typeId);
            var typeIdentity = type == null ? Enumerable.Empty<Parameter>()
                : type._parameters.Where(p => TypeIdentityParameters.Contains(p.Id) && _parameters.All(own => own.Id != p.Id));
            return _parameters.Concat(typeIdentity);
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            var id = new ElementId(parameterId);
            return _parameters.FirstOrDefault(p => p.Id == id);
        }

        public Parameter get_Parameter(Guid guid)
        {
            return _parameters.FirstOrDefault(p => p.Guid == guid && guid != Guid.Empty);
        }

        // A reference to one of the element's faces gives that face; one to the element itself its geometry.
        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            if (reference == null)
            {
                throw new ArgumentNullException(nameof(reference));
            }
            if (reference.ElementId != _id)
            {
                throw new ArgumentException($"The reference is to element {reference.ElementId}, not to element {_id}.", nameof(reference));
            }
            if (reference.FaceIndex < 0)
            {
                return get_Geometry(new Options());
            }
            return reference.FaceIndex < _faces.Count ? _faces[reference.FaceIndex] : null;
        }

        public ElementId GetTypeId()
        {
            return _typeId;
        }

        // The faces that the model file gives the element (see ModelFile.cs, "faces").
        public virtual IList<Face> GetFaces()
        {
            return _faces.ToList();
        }

        // Found by reflection (ElementExtensions.cs): the values of the asked parameters that have one (all when ids is null).
        internal IReadOnlyDictionary<ElementId, object> GetAllParameterValues(IEnumerable<ElementId> paramIds)
        {
            var result = new Dictionary<ElementId, object>();
            foreach (var parameter in SelectParameters(paramIds))
            {
                var value = parameter.ValueObject();
                if (value != null)
                {
                    result[parameter.Id] = value;
                }
            }
            return result;
        }

        // Found by reflection (ElementExtensions.cs): the value strings of the asked parameters that have one.
        internal IReadOnlyDictionary<ElementId, string> GetAllParameterValueStrings(IEnumerable<ElementId> paramIds)
        {
            var result = new Dictionary<ElementId, string>();
            foreach (var parameter in SelectParameters(paramIds))
            {
                var value = parameter.AsValueString();
                if (value != null)
                {
                    result[parameter.Id] = value;
                }
            }
            return result;
        }

        private IEnumerable<Parameter> SelectParameters(IEnumerable<ElementId> paramIds)
        {
            if (paramIds == null)
            {
                return AllParameters();
            }
            return paramIds.Select(id => AllParameters().FirstOrDefault(p => p.Id == id)).Where(p => p != null).Distinct();
        }

        internal virtual void CheckName(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
        }

        // The box the model gives, else the box around the element's faces and location.
        internal virtual BoundingBoxXYZ ModelBoundingBox()
        {
            if (_boundingBox != null)
            {
                return _boundingBox;
            }
            var points = new List<XYZ>();
            foreach (var face in _faces)
            {
                foreach (var loop in face.GetEdgesAsCurveLoops())
                {
                    foreach (var curve in loop)
                    {
                        points.Add(curve.GetEndPoint(0));
                        points.Add(curve.GetEndPoint(1));
                    }
                }
            }
            if (_location is LocationCurve lc && lc.Curve != null && lc.Curve.IsBound)
            {
                points.Add(lc.Curve.GetEndPoint(0));
                points.Add(lc.Curve.GetEndPoint(1));
            }
            else if (_location is LocationPoint lp)
            {
                points.Add(lp.Point);
            }
            return BoxAround(points);
        }

        internal static BoundingBoxXYZ BoxAround(IEnumerable<XYZ> points)
        {
            var list = points.Where(p => p != null).ToList();
            if (list.Count == 0)
            {
                return null;
            }
            return new BoundingBoxXYZ
            {
                Min = new XYZ(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                Max = new XYZ(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)),
            };
        }

        internal static BoundingBoxXYZ Copy(BoundingBoxXYZ box)
        {
            var copy = new BoundingBoxXYZ { Min = box.Min, Max = box.Max, Enabled = box.Enabled };
            if (box.Transform != null)
            {
                copy.Transform = new Transform(box.Transform);
            }
            return copy;
        }

        internal Parameter AddParameter(Parameter parameter)
        {
            _parameters.RemoveAll(p => p.Id == parameter.Id);
            _parameters.Add(parameter);
            return parameter;
        }

        // Undo support (Transaction / TransactionGroup roll-back): a copy of every field, collections copied.
        internal Element SaveState()
        {
            return CopyFields(this, (Element)MemberwiseClone());
        }

        internal void RestoreState(Element saved)
        {
            CopyFields(saved, this);
        }

        private static Element CopyFields(Element from, Element to)
        {
            for (var type = from.GetType(); type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(to, CopyValue(field.GetValue(from), to));
                }
            }
            return to;
        }

        private static object CopyValue(object value, Element owner)
        {
            if (value is List<Parameter> parameters)
            {
                return parameters.Select(p => p.CopyFor(owner)).ToList();
            }
            if (value is IEnumerable && value.GetType().IsGenericType)
            {
                return Activator.CreateInstance(value.GetType(), value);
            }
            return value;
        }
    }

    public class HostObject : Element
    {
    }

    public class CeilingAndFloor : HostObject
    {
    }

    public class RoofBase : HostObject
    {
    }

    public class Wall : HostObject
    {
        internal bool _flipped;
        internal XYZ _orientation;
        internal IList<CurveLoop> _elevationProfile;

        public bool Flipped => _flipped;

        // The exterior side: what the model gives, else the left of the location line (flipped: the right).
        public XYZ Orientation
        {
            get
            {
                var orientation = _orientation;
                if (orientation == null && _location is LocationCurve lc && lc.Curve != null && lc.Curve.IsBound)
                {
                    var d = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);
                    var side = new XYZ(-d.Y, d.X, 0);
                    orientation = side.GetLength() > 0 ? side.Normalize() : null;
                }
                return orientation == null ? null : (_flipped ? -orientation : orientation);
            }
        }

        public IList<CurveLoop> ElevationProfile => _elevationProfile;
    }

    public class FamilyInstance : Element
    {
        internal ElementId _hostId = ElementId.InvalidElementId;
        internal Reference _hostFace;
        internal bool _canFlipFacing;
        internal bool _canFlipHand;
        internal bool _canFlipWorkPlane;
        internal bool _facingFlipped;
        internal bool _handFlipped;
        internal bool _workPlaneFlipped;
        internal bool _mirrored;
        internal Transform _transform;

        public bool CanFlipFacing => _canFlipFacing;
        public bool CanFlipHand => _canFlipHand;
        public bool CanFlipWorkPlane => _canFlipWorkPlane;
        public bool FacingFlipped => _facingFlipped;
        public bool HandFlipped => _handFlipped;
        public bool IsWorkPlaneFlipped => _workPlaneFlipped;
        public bool Mirrored => _mirrored;
        public Element Host => _document.GetElement(_hostId);
        public Reference HostFace => _hostFace;

        public Transform GetTransform()
        {
            return PlacementTransform(_transform);
        }
    }

    public class Level : Element
    {
        internal double _elevation;
        internal double? _projectElevation;

        public double Elevation => _elevation;
        public double ProjectElevation => _projectElevation ?? _elevation;
    }

    public class Grid : Element
    {
        internal Curve _curve;
        internal Outline _extents;

        public Curve Curve => _curve;

        // The model's extents, else the curve's box spanning the document's levels.
        public Outline GetExtents()
        {
            if (_extents != null)
            {
                return new Outline(_extents);
            }
            if (_curve == null)
            {
                return null;
            }
            var points = new List<XYZ> { _curve.GetEndPoint(0), _curve.GetEndPoint(1) };
            if (_curve is Arc arc)
            {
                points.Add(arc.Evaluate(0.5, true));
            }
            var levels = _document.Elements.OfType<Level>().Select(l => l.Elevation).ToList();
            var minZ = levels.Count > 0 ? levels.Min() : points.Min(p => p.Z);
            var maxZ = levels.Count > 0 ? levels.Max() : points.Max(p => p.Z);
            return new Outline(new XYZ(points.Min(p => p.X), points.Min(p => p.Y), minZ),
                new XYZ(points.Max(p => p.X), points.Max(p => p.Y), maxZ));
        }
    }

    public class MultiSegmentGrid : Element
    {
        internal string _text;
        internal List<ElementId> _gridIds = new List<ElementId>();

        public string Text => _text ?? _name;

        public ISet<ElementId> GetGridIds()
        {
            return new HashSet<ElementId>(_gridIds.Where(id => _document.GetElement(id) is Grid));
        }
    }

    public class Phase : Element
    {
    }

    public class PhaseFilter : Element
    {
        internal bool _isDefault;
        internal Dictionary<ElementOnPhaseStatus, PhaseStatusPresentation> _presentations = new Dictionary<ElementOnPhaseStatus, PhaseStatusPresentation>();

        public bool IsDefault => _isDefault;

        public static PhaseFilter Create(Document document, string name)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("The phase filter name is empty.", nameof(name));
            }
            document.CheckModifiable();
            if (document.Elements.OfType<PhaseFilter>().Any(f => f.Name == name))
            {
                throw new ArgumentException($"A phase filter named '{name}' already exists.", nameof(name));
            }
            var filter = new PhaseFilter { _name = name };
            foreach (ElementOnPhaseStatus status in new[] { ElementOnPhaseStatus.New, ElementOnPhaseStatus.Existing, ElementOnPhaseStatus.Demolished, ElementOnPhaseStatus.Temporary })
            {
                filter._presentations[status] = PhaseStatusPresentation.ShowByCategory;
            }
            document.AddNewElement(filter);
            return filter;
        }

        public void SetPhaseStatusPresentation(ElementOnPhaseStatus status, PhaseStatusPresentation presentation)
        {
            _document.CheckModifiable();
            _presentations[status] = presentation;
        }
    }

    public class ViewFamilyType : Element
    {
        internal ViewFamily _viewFamily;
        internal ElementId _defaultTemplateId = ElementId.InvalidElementId;

        public ViewFamily ViewFamily => _viewFamily;

        public ElementId DefaultTemplateId
        {
            get => _defaultTemplateId;
            set
            {
                _document.CheckModifiable();
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }
                // Any view passes this check here. Revit accepts only a view template, or
                // InvalidElementId, and throws ArgumentException for an ordinary view.
                if (value != ElementId.InvalidElementId && !(_document.GetElement(value) is View))
                {
                    throw new ArgumentException($"Element {value} is not a view template.", nameof(value));
                }
                _defaultTemplateId = value;
            }
        }
    }

    public class DesignOption : Element
    {
        internal bool _isPrimary;

        public bool IsPrimary => _isPrimary;
    }

    public class BasePoint : Element
    {
        internal bool _isShared;

        public static BasePoint GetProjectBasePoint(Document document)
        {
            return document.Elements.OfType<BasePoint>().FirstOrDefault(p => !p._isShared);
        }
    }

    public class ProjectLocation : Element
    {
        internal Transform _transform;

        public Transform GetTransform()
        {
            return _transform == null ? new Transform(Transform.Identity) : new Transform(_transform);
        }
    }

    public class ExportDWGSettings : Element
    {
        internal bool _isActive;

        public static ExportDWGSettings FindByName(Document document, string name)
        {
            return document.Elements.OfType<ExportDWGSettings>().FirstOrDefault(s => s.Name == name);
        }

        public static ExportDWGSettings GetActivePredefinedSettings(Document document)
        {
            return document.Elements.OfType<ExportDWGSettings>().FirstOrDefault(s => s._isActive);
        }

        public DWGExportOptions GetDWGExportOptions()
        {
            return new DWGExportOptions { SettingsName = Name };
        }
    }

    public class ViewSheetSet : Element
    {
        internal List<ElementId> _viewIds = new List<ElementId>();

        public ViewSet Views
        {
            get
            {
                var set = new ViewSet();
                foreach (var view in _viewIds.Select(id => _document.GetElement(id)).OfType<View>())
                {
                    set.Insert(view);
                }
                return set;
            }
        }
    }

    public class RevitLinkInstance : Element
    {
        internal Transform _transform;

        public Document GetLinkDocument()
        {
            return (_document.GetElement(_typeId) as RevitLinkType)?._linkDocument;
        }

        public Transform GetTotalTransform()
        {
            return PlacementTransform(_transform);
        }
    }
}
