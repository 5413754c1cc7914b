// Stand-in for the Revit Core Engine host (Autodesk.Revit.Product), its Application (Autodesk.Revit.ApplicationServices), the
// creation helper (Autodesk.Revit.Creation.Application) and Autodesk.Revit.Exceptions.InternalException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit
{
    public class Product
    {
        private const string AuthorizationText = "I am an Autodesk Product authorized to use this UI-less functionality.";
        private static readonly Product Installed = new Product();
        private readonly List<string> _addinFolders = new List<string>();

        private Product()
        {
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; private set; }

        // Where the journal of the next session is written (set before Initialize; default: the temp folder).
        internal string JournalFolder { get; private set; }

        internal bool IfcEnabled { get; private set; }
        internal LanguageType Language { get; private set; } = LanguageType.English_USA;
        internal ClientApplicationId Client { get; private set; }

        public static Product GetInstalledProduct()
        {
            return Installed;
        }

        public void SetJournalFolder(string folder)
        {
            JournalFolder = folder;
        }

        public void AddCustomAddinFolderPath(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                throw new ArgumentException("The add-in folder is empty.", nameof(folder));
            }
            _addinFolders.Add(folder);
        }

        public void EnableIFC(bool enable)
        {
            IfcEnabled = enable;
        }

        // An unknown language (e.g. (LanguageType)(-1)) keeps the current one.
        public void SetPreferredLanguage(LanguageType language)
        {
            if (Enum.IsDefined(typeof(LanguageType), language))
            {
                Language = language;
            }
        }

        public void Initialize_ForAutodeskInternalUseOnly(ClientApplicationId clientApplicationId, string key)
        {
            if (clientApplicationId == null)
            {
                throw new ArgumentNullException(nameof(clientApplicationId));
            }
            if (key == null || !key.StartsWith(AuthorizationText, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("The Revit Core Engine is not authorized for this client.");
            }
            if (Application != null)
            {
                throw new InvalidOperationException("The Revit Core Engine is already initialized.");
            }
            Client = clientApplicationId;
            var folder = string.IsNullOrEmpty(JournalFolder) ? Path.GetTempPath() : JournalFolder;
            Directory.CreateDirectory(folder);
            var journal = Path.Combine(folder, $"journal.{DateTime.Now:yyyyMMdd_HHmmss}_{Environment.ProcessId}.txt");
            Application = new Autodesk.Revit.ApplicationServices.Application(journal);
            Application.Journal($"' Journal of {Application.VersionName} {Application.VersionBuild} for {clientApplicationId.Name} {clientApplicationId.Version}, language {Language}");
        }

        public void Exit()
        {
            var application = Application;
            Application = null;
            application?.Shutdown();
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        English_USA = 0,
        German = 1,
        Spanish = 2,
        French = 3,
        Italian = 4,
        Dutch = 5,
        Chinese_Simplified = 6,
        Chinese_Traditional = 7,
        Japanese = 8,
        Korean = 9,
        Russian = 10,
        Czech = 11,
        Polish = 12,
        Hungarian = 13,
        Brazilian_Portuguese = 14,
        English_GB = 15,
    }

    public class ClientApplicationId
    {
        public ClientApplicationId(Guid id, string name, string vendorId)
        {
            Id = id;
            Name = name;
            VendorId = vendorId;
        }

        internal Guid Id { get; }
        internal string Name { get; }
        internal string VendorId { get; }
        internal string Version { get; private set; }

        public void SetClientApplicationVer(string version)
        {
            Version = version;
        }
    }

    public class Application
    {
        private readonly List<Document> _documents = new List<Document>();

        internal Application(string journalFile)
        {
            RecordingJournalFilename = journalFile;
            Create = new Autodesk.Revit.Creation.Application();
        }

        internal static IFailuresProcessor FailuresProcessor { get; private set; }

        public Autodesk.Revit.Creation.Application Create { get; }
        public string RecordingJournalFilename { get; }
        /// <summary>
        /// The stub returns fixed version strings, whereas Revit reports the version and build of
        /// the running engine.
        /// </summary>
        public string VersionBuild => "26.0.4.409";
        public string VersionName => "Autodesk Revit 2026";

        public static void RegisterFailuresProcessor(IFailuresProcessor processor)
        {
            FailuresProcessor = processor;
        }

        // Opens a model file (JSON, see ModelFile.cs) with the links it saved that can be found.
        public Document OpenDocumentFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("The model path is empty.", nameof(path));
            }
            var fullPath = Path.GetFullPath(path);
            Journal($"Jrn.Command \"OpenDocumentFile\" , \"{fullPath}\"");
            var document = ModelFile.Read(this, fullPath, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            _documents.Add(document);
            return document;
        }

        internal Document OpenLink(Document host, string path)
        {
            Journal($"Jrn.Command \"LoadLink\" , \"{path}\"");
            var opening = new HashSet<string>(host._ancestors, StringComparer.OrdinalIgnoreCase) { host.PathName };
            var link = ModelFile.Read(this, path, opening);
            link._isLinked = true;
            host._linkDocuments.Add(link);
            return link;
        }

        internal void Journal(string line)
        {
            try
            {
                File.AppendAllText(RecordingJournalFilename, line + Environment.NewLine);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        internal void Shutdown()
        {
            foreach (var document in _documents.Where(d => !d._closed).ToList())
            {
                document.CloseNow();
            }
            Journal("' Exit");
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        internal Application()
        {
        }

        public Options NewGeometryOptions()
        {
            return new Options();
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class InternalException : Exception
    {
        public InternalException(string message)
            : base(message)
        {
        }
    }
}
