// Stand-in for Revit's Autodesk.Revit.DB.Document (and DocumentVersion, SiteLocation, PhaseArray, the print settings chain,
// ExportUtils): a model file opened by Application.OpenDocumentFile (read by ModelFile.cs), held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        internal readonly SortedDictionary<long, Element> _elements = new SortedDictionary<long, Element>();
        internal readonly Dictionary<string, Element> _byUniqueId = new Dictionary<string, Element>();
        internal readonly Dictionary<long, Category> _categories = new Dictionary<long, Category>();
        internal readonly Dictionary<string, ElementId> _userParameterIds = new Dictionary<string, ElementId>();
        internal readonly List<Workset> _worksets = new List<Workset>();
        internal readonly List<ModelFailure> _failures = new List<ModelFailure>();
        internal readonly List<Document> _linkDocuments = new List<Document>();
        internal HashSet<string> _ancestors = new HashSet<string>();
        internal readonly PrintParameters _printParameters = new PrintParameters();
        internal Autodesk.Revit.ApplicationServices.Application _application;
        internal List<ElementId> _phaseOrder;
        internal Units _units = new Units(DisplayUnit.IMPERIAL, new Dictionary<string, FormatOptions>());
        internal DisplayUnit _displayUnitSystem = DisplayUnit.IMPERIAL;
        internal string _placeName;
        internal ElementId _activeProjectLocationId = ElementId.InvalidElementId;
        internal Guid _creationGuid;
        internal Guid _versionGuid;
        internal int _numberOfSaves;
        internal Guid _sessionGuid = Guid.NewGuid();
        internal long _nextId = 1;
        internal bool _failuresRaised;
        internal Transaction _openTransaction;
        internal bool _isLinked;
        internal bool _closed;
        internal string _title;
        internal string _pathName;
        internal int _exportMajorVersion;
        internal List<ElementId> _exportViewIds = new List<ElementId>();
        internal List<ElementId> _exportSheetSetIds = new List<ElementId>();

        internal Document(Autodesk.Revit.ApplicationServices.Application application, string pathName)
        {
            _application = application;
            _pathName = pathName;
        }

        public ProjectLocation ActiveProjectLocation => GetElement(_activeProjectLocationId) as ProjectLocation ?? Elements.OfType<ProjectLocation>().FirstOrDefault();
        public Autodesk.Revit.ApplicationServices.Application Application => _application;
        public Guid CreationGUID => _creationGuid;
        public DisplayUnit DisplayUnitSystem => _displayUnitSystem;
        public string PathName => _pathName;

        public PhaseArray Phases
        {
            get
            {
                var phases = _phaseOrder != null
                    ? _phaseOrder.Select(id => GetElement(id)).OfType<Phase>()
                    : Elements.OfType<Phase>();
                return new PhaseArray(phases);
            }
        }

        public PrintManager PrintManager => new PrintManager(this);
        public Settings Settings => new Settings(this);
        /// <summary>
        /// Each call builds a new object that holds only the place name. In Revit, SiteLocation is
        /// an element of the document that also gives latitude, longitude and time zone.
        /// </summary>
        public SiteLocation SiteLocation => new SiteLocation(_placeName ?? string.Empty);
        public string Title => _title;

        public static DocumentVersion GetDocumentVersion(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            return new DocumentVersion(document._versionGuid, document._numberOfSaves);
        }

        /// <summary>
        /// The saveModified argument is ignored, so nothing is ever written to disk. Revit saves a
        /// modified document first when it is true.
        /// </summary>
        public bool Close(bool saveModified)
        {
            if (_closed)
            {
                return false;
            }
            if (_isLinked)
            {
                throw new InvalidOperationException("A linked document is closed with the document that links it.");
            }
            if (_openTransaction != null)
            {
                throw new InvalidOperationException("The document cannot be closed while a transaction is open.");
            }
            CloseNow();
            return true;
        }

        public Element GetElement(ElementId id)
        {
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }
            return _elements.TryGetValue(id.Value, out var element) ? element : null;
        }

        public Element GetElement(Reference reference)
        {
            if (reference == null)
            {
                throw new ArgumentNullException(nameof(reference));
            }
            return GetElement(reference.ElementId);
        }

        /// <summary>
        /// A null unique id gives null in this stub, whereas Revit throws ArgumentNullException.
        /// </summary>
        public Element GetElement(string uniqueId)
        {
            return uniqueId != null && _byUniqueId.TryGetValue(uniqueId, out var element) ? element : null;
        }

        public Units GetUnits()
        {
            return _units;
        }

        internal IEnumerable<Element> Elements => _elements.Values;

        internal void CloseNow()
        {
            foreach (var link in _linkDocuments)
            {
                link.CloseNow();
            }
            _closed = true;
            Autodesk.Revit.ApplicationServices.Application.FailuresProcessor?.Dismiss(this);
        }

        internal Category GetCategory(ElementId id)
        {
            if (id == null || id == ElementId.InvalidElementId)
            {
                return null;
            }
            if (_categories.TryGetValue(id.Value, out var category))
            {
                return category;
            }
            if (id.Value < 0 && id.Value >= int.MinValue && Enum.IsDefined(typeof(BuiltInCategory), (BuiltInCategory)(int)id.Value))
            {
                category = Category.Create(id);
                _categories[id.Value] = category;
                return category;
            }
            return null;
        }

        /// <summary>
        /// Revit throws Autodesk.Revit.Exceptions.ModificationOutsideTransactionException for a
        /// change made outside a transaction. This stub throws System.InvalidOperationException
        /// instead.
        /// </summary>
        internal void CheckModifiable()
        {
            if (_openTransaction == null)
            {
                throw new InvalidOperationException("Attempt to modify the model outside of a transaction.");
            }
        }

        internal void AddElement(Element element)
        {
            element._document = this;
            _elements[element._id.Value] = element;
            _byUniqueId[element._uniqueId] = element;
            _nextId = Math.Max(_nextId, element._id.Value + 1);
        }

        // A new element: a fresh id and a unique id of this editing session (episode GUID + id, as Revit makes them).
        internal void AddNewElement(Element element)
        {
            element._id = new ElementId(_nextId);
            element._uniqueId = $"{_sessionGuid}-{_nextId:x8}";
            AddElement(element);
        }

        // Deletes the element and what depends on it: what it owns or hosts, the viewports of a view.
        internal void Delete(ElementId id)
        {
            var element = GetElement(id);
            if (element == null)
            {
                return;
            }
            _elements.Remove(id.Value);
            _byUniqueId.Remove(element._uniqueId);
            var dependents = Elements.Where(e => e._ownerViewId == id || (e is FamilyInstance fi && fi._hostId == id)
                || (e is Viewport vp && vp._viewId == id)).Select(e => e.Id).ToList();
            foreach (var dependent in dependents)
            {
                Delete(dependent);
            }
        }

        internal ElementId UserParameterId(string key)
        {
            if (!_userParameterIds.TryGetValue(key, out var id))
            {
                id = new ElementId(_nextId++);
                _userParameterIds[key] = id;
            }
            return id;
        }

        // The model's failures, handed out once: at the first commit after opening.
        internal List<ModelFailure> TakePendingFailures()
        {
            if (_failuresRaised)
            {
                return new List<ModelFailure>();
            }
            _failuresRaised = true;
            return _failures.Select(f => new ModelFailure { Severity = f.Severity, Description = f.Description, ElementIds = f.ElementIds.ToList(), Resolvable = f.Resolvable }).ToList();
        }

        internal sealed class Snapshot
        {
            public List<KeyValuePair<Element, Element>> States;
            public long NextId;
        }

        internal Snapshot TakeSnapshot()
        {
            return new Snapshot
            {
                States = _elements.Values.Select(e => new KeyValuePair<Element, Element>(e, e.SaveState())).ToList(),
                NextId = _nextId,
            };
        }

        internal void Restore(Snapshot snapshot)
        {
            _elements.Clear();
            _byUniqueId.Clear();
            foreach (var state in snapshot.States)
            {
                state.Key.RestoreState(state.Value);
                AddElement(state.Key);
            }
            _nextId = Math.Max(snapshot.NextId, _nextId);
        }
    }

    public class DocumentVersion
    {
        internal DocumentVersion(Guid versionGuid, int numberOfSaves)
        {
            VersionGUID = versionGuid;
            NumberOfSaves = numberOfSaves;
        }

        public int NumberOfSaves { get; }
        public Guid VersionGUID { get; }
    }

    public class SiteLocation
    {
        internal SiteLocation(string placeName)
        {
            PlaceName = placeName;
        }

        public string PlaceName { get; }
    }

    /// <summary>
    /// Only enumeration is offered here. Revit's PhaseArray also has Size, IsEmpty and indexed
    /// access, so code using those will not compile against this stub.
    /// </summary>
    public class PhaseArray : IEnumerable
    {
        private readonly List<Phase> _phases;

        internal PhaseArray(IEnumerable<Phase> phases)
        {
            _phases = phases.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return _phases.GetEnumerator();
        }
    }

    public class PrintManager
    {
        private readonly Document _document;

        internal PrintManager(Document document)
        {
            _document = document;
        }

        public PrintSetup PrintSetup => new PrintSetup(_document);
    }

    public class PrintSetup
    {
        private readonly Document _document;

        internal PrintSetup(Document document)
        {
            _document = document;
        }

        public IPrintSetting CurrentPrintSetting => new PrintSetting(_document._printParameters);

        private class PrintSetting : IPrintSetting
        {
            public PrintSetting(PrintParameters parameters)
            {
                PrintParameters = parameters;
            }

            public PrintParameters PrintParameters { get; }
        }
    }

    public interface IPrintSetting
    {
        PrintParameters PrintParameters { get; }
    }

    public class PrintParameters
    {
        internal PrintParameters()
        {
        }

        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
    }

    public static class ExportUtils
    {
        // The id that gbXML export writes for the document: its creation GUID.
        public static Guid GetGBXMLDocumentId(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            return document.CreationGUID;
        }
    }
}
