// Stand-in for Revit's links and external files (Autodesk.Revit.DB.RevitLinkType, ExternalFileUtils, ExternalFileReference,
// ModelPath, FilePath, ModelPathUtils, ExternalResource*, LinkLoadResult, OpenOptions): a link's status follows from whether
// its saved file exists; loading a link opens that model file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class RevitLinkType : Element
    {
        internal string _path;
        internal PathType _pathType = PathType.Absolute;
        internal bool _isExternalResource;
        internal bool _unloaded;
        internal Document _linkDocument;

        public static bool IsLoaded(Document document, ElementId typeId)
        {
            return document?.GetElement(typeId) is RevitLinkType type && type._linkDocument != null;
        }

        /// <summary>
        /// The workset configuration is not used here, whereas Revit uses it to choose which
        /// worksets of the linked model open.
        /// </summary>
        public LinkLoadResult LoadFrom(ExternalResourceReference resourceReference, WorksetConfiguration config)
        {
            if (resourceReference == null)
            {
                throw new ArgumentNullException(nameof(resourceReference));
            }
            return Load(resourceReference.Path, resourceReference.PathType);
        }

        /// <summary>
        /// The options and the workset configuration are not used here, and the link keeps its
        /// saved path type; Revit applies the workset configuration to the worksets it opens.
        /// </summary>
        public LinkLoadResult LoadFrom(ModelPath path, OpenOptions options, WorksetConfiguration config)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            return Load(path.Path, _pathType);
        }

        // The saved path made absolute (a relative one is relative to the folder of the document that links it).
        internal string AbsolutePath
        {
            get
            {
                if (string.IsNullOrEmpty(_path))
                {
                    return string.Empty;
                }
                if (Path.IsPathRooted(_path) || string.IsNullOrEmpty(_document.PathName))
                {
                    return _path;
                }
                return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_document.PathName), _path));
            }
        }

        internal void LoadSaved()
        {
            var path = AbsolutePath;
            if (path.Length > 0 && File.Exists(path) && _document._application != null)
            {
                try
                {
                    _linkDocument = _document._application.OpenLink(_document, path);
                }
                catch (Exception)
                {
                    _linkDocument = null;
                }
            }
        }

        private LinkLoadResult Load(string path, PathType pathType)
        {
            if (_document._openTransaction != null)
            {
                throw new InvalidOperationException("Links cannot be loaded while a transaction is open.");
            }
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new LinkLoadResult(LinkLoadResultType.InvalidExtRefLinkCouldNotReload);
            }
            try
            {
                _linkDocument = _document._application.OpenLink(_document, Path.GetFullPath(path));
            }
            catch (Exception)
            {
                return new LinkLoadResult(LinkLoadResultType.InvalidExtRefLinkCouldNotReload);
            }
            _path = Path.GetFullPath(path);
            _pathType = pathType;
            return new LinkLoadResult(LinkLoadResultType.LinkLoaded);
        }
    }

    public class LinkLoadResult : IDisposable
    {
        internal LinkLoadResult(LinkLoadResultType result)
        {
            LoadResult = result;
        }

        public LinkLoadResultType LoadResult { get; }

        public void Dispose()
        {
        }
    }

    public class OpenOptions
    {
        public bool IgnoreExtensibleStorageSchemaConflict { get; set; }
    }

    public class ModelPath : IDisposable
    {
        internal ModelPath(string path)
        {
            Path = path ?? string.Empty;
        }

        internal string Path { get; }

        public void Dispose()
        {
        }
    }

    public class FilePath : ModelPath
    {
        public FilePath(string path)
            : base(path)
        {
        }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            return path.Path;
        }

        public static ModelPath ConvertUserVisiblePathToModelPath(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            return new FilePath(path);
        }
    }

    public class ExternalFileReference
    {
        private readonly string _absolutePath;
        private readonly ElementId _referencingId;

        internal ExternalFileReference(ExternalFileReferenceType type, PathType pathType, string absolutePath, ElementId referencingId)
        {
            ExternalFileReferenceType = type;
            PathType = pathType;
            _absolutePath = absolutePath;
            _referencingId = referencingId;
        }

        public ExternalFileReferenceType ExternalFileReferenceType { get; }
        public PathType PathType { get; }

        public ModelPath GetAbsolutePath()
        {
            return new FilePath(_absolutePath);
        }

        public LinkedFileStatus GetLinkedFileStatus()
        {
            // The status here follows only from whether a file exists at the saved path, not from
            // whether the link is loaded or unloaded, which Revit's status also reports.
            if (string.IsNullOrEmpty(_absolutePath))
            {
                return LinkedFileStatus.Invalid;
            }
            return File.Exists(_absolutePath) ? LinkedFileStatus.Valid : LinkedFileStatus.Missing;
        }

        public ElementId GetReferencingId()
        {
            return _referencingId;
        }
    }

    public static class ExternalFileUtils
    {
        // The Revit links saved with a file path (not as an external resource).
        public static ICollection<ElementId> GetAllExternalFileReferences(Document document)
        {
            // Only Revit link types are returned here, whereas Revit also reports other external
            // files, such as CAD links and keynote tables, as external file references.
            return document.Elements.OfType<RevitLinkType>().Where(t => !t._isExternalResource).Select(t => t.Id).ToList();
        }

        public static ExternalFileReference GetExternalFileReference(Document document, ElementId elementId)
        {
            if (!(document.GetElement(elementId) is RevitLinkType type) || type._isExternalResource)
            {
                return null;
            }
            return new ExternalFileReference(ExternalFileReferenceType.RevitLink, type._pathType, type.AbsolutePath, type.Id);
        }
    }

    public class ExternalResourceType
    {
        internal ExternalResourceType(Guid id)
        {
            Id = id;
        }

        internal Guid Id { get; }
    }

    public static class ExternalResourceTypes
    {
        public static class BuiltInExternalResourceTypes
        {
            public static ExternalResourceType RevitLink { get; } = new ExternalResourceType(new Guid("d4e5f6a7-0000-4000-8000-00000000004c"));
        }
    }

    public class ExternalResourceReference
    {
        private ExternalResourceReference(ExternalResourceType type, string path, PathType pathType)
        {
            Type = type;
            Path = path;
            PathType = pathType;
        }

        internal ExternalResourceType Type { get; }
        internal string Path { get; }
        internal PathType PathType { get; }

        public static ExternalResourceReference CreateLocalResource(Document document, ExternalResourceType resourceType, ModelPath path, PathType pathType)
        {
            if (document == null || resourceType == null || path == null)
            {
                throw new ArgumentNullException(document == null ? nameof(document) : resourceType == null ? nameof(resourceType) : nameof(path));
            }
            return new ExternalResourceReference(resourceType, path.Path, pathType);
        }
    }

    public static class ExternalResourceUtils
    {
        // Every Revit link type refers to its model as an external resource.
        public static ICollection<ElementId> GetAllExternalResourceReferences(Document document, ExternalResourceType resourceType)
        {
            // RevitLink is the only resource type known here, so any other type gives an empty
            // list, whereas in Revit other types, such as keynote tables, can have references too.
            if (resourceType != ExternalResourceTypes.BuiltInExternalResourceTypes.RevitLink)
            {
                return new List<ElementId>();
            }
            return document.Elements.OfType<RevitLinkType>().Select(t => t.Id).ToList();
        }
    }
}
