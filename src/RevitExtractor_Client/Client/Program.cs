/*
 * Runs one extraction client process. It reads the command line, sets up logging, connects to the
 * main process over a named pipe, starts the Revit core engine, exports the RVT file, and sends
 * progress, part results and errors back as JSON messages. Several clients can run side by side,
 * told apart by ClientType, and each waits for the previous client's marker file before it starts
 * its engine. Static fields hold the options, the pipe client and the status object that all
 * handlers share, so the setup steps in Run must happen in order. FailuresProcessor is one shared
 * handler that Revit calls when a transaction raises warnings or errors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Diagnostics;
 
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

using Autodesk.Revit;
using Autodesk.ExtractorUtility;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Reflection;
using Newtonsoft.Json;
using ExtractorToolkitInterop;
using Autodesk.ExtractorUtility.Progress;
using RVT2LMV;
using RevitAssemblyResolver;
using System.Linq;

namespace Autodesk.RevitExtractor
{
    static class Program
    {
        private static log4net.ILog log;

        public const string MatLibRootEnvVarName = "MatLibRoot";
        public const string ProteinLibMatFileName = "assetlibrary_base.adsklib";
        public const string ProteinLibTextureFolderName = "assetlibrary_base.fbm";

        /// <summary>
        /// Set once by Run from the command line and read by most methods below, so nothing else
        /// may run before Run assigns it.
        /// </summary>
        static ConvertionOptions options;
        /// <summary>
        /// Null until ConnectPipeToMainProcess runs. Report dereferences it, so a report sent
        /// before that step throws, while Cleanup allows null.
        /// </summary>
        static IPCClient ipcClient = null;

        static ExtractionStatus extractionStatus;

        /// <summary>
        /// Get a configuration path from Revit.ini.
        /// </summary>
        /// <param name="lpAppName">section name</param>
        /// <param name="lpKeyName">key name</param>
        /// <param name="lpDefault">default value</param>
        /// <param name="lpReturnedString">returned configuration value</param>
        /// <param name="nSize">size of lpReturnedString</param>
        /// <param name="lpFileName">path of Revit.ini</param>
        /// <returns></returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern uint GetPrivateProfileString(
           string lpAppName,
           string lpKeyName,
           string lpDefault,
           StringBuilder lpReturnedString,
           uint nSize,
           string lpFileName);

        [STAThread]
        static int Main(string[] args)
        {
            // This engine version is used for the default install-path lookup in InitAndRunRevit.
            var code = Run(args, "2026");

            log?.Debug($"Run() has been finished, exit code {code}.");

            return code;
        }

        [SecurityCritical]
        static int Run(string[] args, string rvtVersion)
        {
            // With no arguments at all, the process ends at once with -2, before any logging or
            // pipe setup.
            if (args.Length == 0)
            {
                // no argument is number of processors, returning 0, stand for skip this process.
                return -2;
            }

            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var cleanOutputDir = false;

            //the first 2 arguments are: %filename% and %number_of_processors%, this is why i= 2.
            for (int i = 2; i < args.Length; i++)
            {
                // Flags are matched case-insensitively. ConvertionOptions.BuildFrom still receives
                // the full argument list, including these flags.
                string arg = args[i].ToLower();
                if (arg == "--debugclient")
                {
                    DebugConfig.DebugClient = true;
                }
                else if (arg == "--cleanoutput")
                {
                    cleanOutputDir = true;
                }
            }
            options = ConvertionOptions.BuildFrom(args);

            // The output folder is cleared outside the try block, so a failure here skips the
            // fatal log and Cleanup.
            if (cleanOutputDir)
            {
                FileSystem.CleanDir(options.outdir);
            }

            // The order of these steps matters. The log file path needs options, the pipe must
            // exist before handlers that call Report are attached, and the engine starts last.
            // Cleanup disposes the pipe whatever the outcome, and any exception is rethrown after
            // it is logged.
            try
            {
                ConfigureLogger();

                ConnectPipeToMainProcess();

                AttachEventHandlers();

                return InitAndRunRevit(rvtVersion, options.RCEPath);
            }
            catch (Exception ex)
            {
                // log is still null if ConfigureLogger itself failed, hence the null-conditional
                // call.
                log?.Fatal("Unhandled exception occurred.", ex);

                throw;
            }
            finally
            {
                Cleanup();
            }
        }

        /// <summary>
        /// Logs to the console and to a log file beside the journal.
        /// </summary>
        private static void ConfigureLogger()
        {
            // The console and file appenders share one pattern layout, and each must be activated
            // before use. The file goes into the journal folder, or into the RVT file's folder
            // when no journal path is given. It is named per client, e.g. ClientType 1 gives
            // RevitExtractor_Client_1.log, and is overwritten on each run.
            var layout = new log4net.Layout.PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();
            var console = new log4net.Appender.ConsoleAppender { Layout = layout };
            console.ActivateOptions();
            var file = new log4net.Appender.FileAppender
            {
                Layout = layout,
                File = Path.Combine(options.JournalPath ?? Path.GetDirectoryName(options.RvtPath), $"RevitExtractor_Client_{options.ClientType}.log"),
                AppendToFile = false
            };
            file.ActivateOptions();
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(Assembly.GetExecutingAssembly()), console, file);
            log = log4net.LogManager.GetLogger(typeof(Program));
        }

        private static void Cleanup()
        {
            ipcClient?.Dispose();
        }

       
        private static void ConnectPipeToMainProcess()
        {
            // The client type is stored on MessageFactory before any message is built, and it is
            // formatted into IPC_PIPE_TEMPLATE, so each client uses its own pipe name.
            MessageFactory.ClientType = options.ClientType;
            ipcClient = new IPCClient(string.Format(ConvertionOptions.IPC_PIPE_TEMPLATE, options.ClientType));

            extractionStatus = new ExtractionStatus(options, ipcClient);
        }

        private static void AttachEventHandlers()
        {
            // All four handlers end in Report, which needs the pipe client created in the previous
            // step.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            ProgressReporter.ProgressReported += ProgressReporter_OnProgressReported;

            MessageReporter.MessageReported += MessageReporter_MessageReported;
            AppWatcher.GetInstance().OnTimeout += Program_OnTimeout;
        }

        private static int InitAndRunRevit(string rvtVersion, string rcePath = null)
        {
            int? exitCode;
            // An engine path given in the options takes precedence; otherwise the install path is
            // looked up for the given version.
            string revitCorePath = rcePath ?? Config.GetDynamoInstallationPath(rvtVersion);

            if (!Directory.Exists(revitCorePath))
            {
                // A missing engine folder is reported without a stack-trace hash and gives exit
                // code -3, and the engine is never started.
                ReportError(new MissingRevitCoreEngineException(new DirectoryInfo(revitCorePath)), false);
                exitCode = -3;
            }
            else
            {
                options.RCEPath = Path.GetFullPath(revitCorePath);
                // The finally block that calls ExitRevit is nested inside this using block, so
                // Revit exits before the resolver is disposed.
                using (var _ = new Resolver(revitCorePath))
                {
                    try
                    {
                        using (var materialLibraryManager = new MaterialLibraryManager())
                        {
                            // The material library is set up before the engine starts. A null from
                            // the lookup means no override folder was found.
                            materialLibraryManager.Initialize(GetOverridePath4MaterialLibraryFolder());

                            InitRevit(rvtVersion);

                            options.TempRoot = Path.GetTempPath();
                            if (!Directory.Exists(options.TempRoot))
                            {
                                Directory.CreateDirectory(options.TempRoot);
                            }

                            // Any exception from InitRevit or from the export is turned into an
                            // exit code by ReportError. On success, the code is ErrorCodes.Success
                            // cast to int.
                            exitCode = (int)RunInCommandLineModel();
                        }   // materialLibraryManager
                    }
                    catch (Exception ex)
                    {
                        exitCode = ReportError(ex);
                    }
                    finally
                    {
                        try
                        {
                            // ExitRevit runs whether or not start-up succeeded, and it does
                            // nothing if no product was recorded. Its own errors are reported but
                            // do not change the exit code.
                            ExitRevit();
                        }
                        catch (Exception ex)
                        {
                            ReportError(ex);
                        }
                    }
                }
            }
            log.DebugFormat("RevitExtractor_Client is exiting with exit code {0}", exitCode);
            return exitCode ?? -1;
        }

        /// <summary>
        /// Get a configuration path from Revit.ini.
        /// </summary>
        /// <returns></returns>
        private static string GetOverridePath4MaterialLibraryFolder()
        {
            // Needs options.RCEPath, which InitAndRunRevit has already set to a full path. Returns
            // a render library folder only when Revit.ini names a MaterialLibraryVersion and a
            // candidate folder holds both the library file and the texture folder; otherwise it
            // returns null.
            string revitCorePath = options.RCEPath;
            var revitIniFileName = "Revit.ini";
            string iniPath = Path.Combine(revitCorePath, revitIniFileName); // {RCE}\Revit.ini
            if (!File.Exists(iniPath))
            {
                log.InfoFormat("Cannot find {0}", iniPath);   
                return null;
            }

            // find MaterialLibraryVersion from Revit.ini
            string MaterialLibraryVersion = null;
            using (StreamReader sr = new StreamReader(iniPath))
            {
                string patternMaterialLibraryVersion = "MaterialLibraryVersion=";
                string line = sr.ReadLine();
                // The whole file is scanned and section headers are ignored, so if the key appears
                // more than once, the last value wins.
                while (line != null)
                {
                    line = line.Trim();
                    if (line.StartsWith(patternMaterialLibraryVersion))
                    {
                        MaterialLibraryVersion = line.Substring(patternMaterialLibraryVersion.Length);
                    }
                    line = sr.ReadLine();
                }
            }
            if (string.IsNullOrEmpty(MaterialLibraryVersion))
            {
                log.InfoFormat("Cannot find or empty value for the option Graphics.MaterialLibraryVersion in {0}", iniPath);   
                return null;
            }

            // find RenderLibrary Folder
            // Step 1: get SI's directory:
            // 1.1 environment variable "MatLibRoot"
            // 1.2 SI-specified directory C:\RevitRender
            // 1.3 relative to RCE directory  : <RCE>/../../RevitRender    
            var directoryCandidates = new List<string>();
            // Candidates are tried in this order: the MatLibRoot folder when the variable is set
            // and the folder exists, then C:\RevitRender, then two levels above the engine folder,
            // e.g. D:\A\B\RCE gives D:\A\RevitRender.
            if (Environment.GetEnvironmentVariable(MatLibRootEnvVarName) != null && Directory.Exists(Environment.GetEnvironmentVariable(MatLibRootEnvVarName)))
            {
                log.InfoFormat("Environment variable {0} = {1}, and directory exists", MatLibRootEnvVarName, Environment.GetEnvironmentVariable(MatLibRootEnvVarName));
                directoryCandidates.Add(Path.GetFullPath(Environment.GetEnvironmentVariable(MatLibRootEnvVarName)));
            }
            directoryCandidates.Add(@"C:\RevitRender");
            directoryCandidates.Add(Path.GetFullPath(Path.Combine(revitCorePath, @"..\..\RevitRender")));

            // With version V, the first candidate C whose folder C\V holds
            // assetlibrary_base.adsklib and an assetlibrary_base.fbm folder is returned.
            // Candidates that do not match are only logged.
            foreach (var directory in directoryCandidates)
            {
                // Step 2: combine - new method
                string renderLibraryFolder = Path.Combine(directory, MaterialLibraryVersion);
                // Step 3: check if exists
                if (Directory.Exists(renderLibraryFolder)
                    && File.Exists(Path.Combine(renderLibraryFolder, ProteinLibMatFileName))
                    && Directory.Exists(Path.Combine(renderLibraryFolder, ProteinLibTextureFolderName)))
                {
                    return renderLibraryFolder;
                }
                else 
                {
                    log.InfoFormat("Check {0}, {1}, and {2}", renderLibraryFolder, Path.Combine(renderLibraryFolder, ProteinLibMatFileName), Path.Combine(renderLibraryFolder, ProteinLibTextureFolderName));   
                }
            }
            
            return null;
        }

        private static void MessageReporter_MessageReported(string message)
        {
            Report(message);
        }

        private static void ProgressReporter_OnProgressReported(string statusMessage)
        {
            Report(statusMessage);
        }

        private static void Program_OnTimeout(TimeBomb bomb)
        {
            // The timeout is wrapped as a GeometryNodeMessage, serialized into the "value" entry
            // of FileProps, and then wrapped again in a status report.
            var message = new GeometryNodeMessage(GeometryNodeMessageType.Error, ErrorCodes.Timeout, bomb.Type, bomb.Desc);
            // Passes false for asAsync, unlike the other reports, which use the default of true.
            Report(MessageFactory.ToJson(new StatusReportMsg()
            {
                Message = "DSM_ErrorMessage",
                Code = "TIMEOUT",
                ErrorCode = ErrorCodes.Timeout,
                FileProps = new Dictionary<string, string>() {  { "value", GeometryNodeMessage.JSONStringify(message)} }
            }), false);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The as cast yields null when the thrown object is not an Exception, and that null is
            // passed on to ReportError.
            ReportError(e.ExceptionObject as Exception);
        }

        private static ErrorCodes RunInCommandLineModel()
        {
            // A missing RVT file throws here, and InitAndRunRevit turns that into an error exit
            // code.
            if (!File.Exists(options.RvtPath))
            {
                throw new MissingSeedRVTFileException(new FileInfo(options.RvtPath));
            }

            // This value stays Success; failures leave the method as exceptions instead.
            var code = ErrorCodes.Success;

            var exporter = new RvtExporter(options, extractionStatus);
            exporter.OnPartComplete += exporter_OnPartComplete;
            exporter.OnPartStatusChanged += exporter_OnPartStatusChanged;

            // Writing the Xref description and converting are independent. The conversion below
            // runs only when no Xref is defined or Xref is suppressed, whether or not this client
            // wrote the description.
            if (RvtExporter.IndexJson.GenerateXref)
            {
                // A ProcessNum of 1 means a single client, which always leads. With any other
                // count, only ClientType 0 writes the Xref description, so it is written once.
                bool isPlatformTaskMode = options.ProcessNum != 1;
                bool isLeadingCient = (isPlatformTaskMode && options.ClientType == 0) ||
                    !isPlatformTaskMode;

                if (isLeadingCient)
                {
                    exporter.ExportDesignXREFDescription();
                }
            }

            // does not have any Xref or included in Xref list
            if (!RvtExporter.IndexJson.DefinedXref || RvtExporter.IndexJson.SuppressedXref)
                exporter.Convert();
         
            return code;
        }

        private static void exporter_OnPartStatusChanged(StatusReportMsg msg)
        {
            Report(MessageFactory.ToJson(msg));
        }

        private static void exporter_OnPartComplete(string path, Dictionary<string, string> fileProps)
        {
            // Part completions go through the same path as status changes, sent as a PartComplete
            // message.
            exporter_OnPartStatusChanged(MessageFactory.PartComplete(path, fileProps));
        }

        private static int ReportError(Exception ex, bool withStackTraceHashCode = true)
        {
            // Maps the exception to an exit code: an AbstractException carries its own code,
            // out-of-memory has its own code, and anything else becomes NotImplementedError.
            var code = ErrorCodes.NotImplementedError;
            if (ex is AbstractException)
            {
                code = (ex as AbstractException).Code;
            }
            else if (ex is System.OutOfMemoryException)
            {
                code = ErrorCodes.OutOfMemoryException;
            }

            Message msg;
            // The stack-trace-hash variant is the default; only the missing-engine case passes
            // false.
            if (withStackTraceHashCode)
            {
                msg = MessageFactory.ErrorWithStackTraceHashCode(ex, code);
            }
            else
            {
                msg = MessageFactory.Error(ex, code);
            }

            var message = MessageFactory.ToJson(msg);

            // The message is logged as fatal and sent to the main process before the numeric code
            // is returned for use as the exit code.
            log.Fatal(message, ex);

            Report(message);

            return (int)code;
        }

        private static void Report(string msg, bool asAsync = true)
        {
            ipcClient.SendMessage(msg, asAsync);
        }

        private static void InitRevit(string rvtVersion)
        {
            log.Info("Initialize RCE...");
            // Clients start their engines one after another. Client N polls once a second for
            // client N-1's marker file and gives up after N times ten minutes, e.g. client 2 waits
            // for 1.RenderInitialized.txt for up to 1,200,000 ms. A timeout is only logged, and
            // start-up continues.
            if (options.ClientType != 0)
            {
                string filename = $"{options.ClientType - 1}.RenderInitialized.txt";
                filename = Path.Combine(options.TempRoot, filename);
                int waittime = 0;
                int waitbound = options.ClientType * 1000 * 60 * 10;  // 10 min wait per client
                for(; !File.Exists(filename) && waittime < waitbound; waittime += 1000)
                {
                    log.Info($"Sleep {1} sec. - waiting for RCE initialization");
                    Thread.Sleep(1000);
                }
                if(waittime >= waitbound)
                {
                    log.InfoFormat("Failed to initialize RCE & Rendering Material Library, clientType: {0}, wait times: {1}", options.ClientType, waittime);  
                }
                
            }

            // The product is stored on RvtExporter right away, so ExitRevit can close it even if a
            // later step throws.
            var rceProduct = Product.GetInstalledProduct();
            if (rceProduct == null)
            {
                throw new Exception("Cannot find installed RCE");
            }
            RvtExporter.RevitProduct = rceProduct;

            string journalPath = options.JournalPath ?? Path.GetDirectoryName(options.RvtPath);

            // Set journal location
            {
                // Uses the engine's non-public SetJournalOutputPath when it exists and falls back
                // to Task.Utility.SwitchJournalFolder otherwise. Journals go to JournalPath, or to
                // the RVT file's folder when no journal path is given.
                var method = rceProduct.GetType().GetMethod("SetJournalOutputPath", BindingFlags.Instance | BindingFlags.NonPublic);
                if (method != null)
                {
                    method.Invoke(rceProduct, new object[] { journalPath } );
                }
                else
                {
                    Task.Utility.SwitchJournalFolder(rceProduct, journalPath);
                }
            }

            // The language the file was saved in is mapped to LanguageType, and a name that does
            // not parse gives -1.
            rceProduct.SetPreferredLanguage(ConvertTo(options.rvtLanguageWhenSaved));

            ClientApplicationId clientApplicationId = new ClientApplicationId(new Guid(ExtractorConstants.ClientApplicationGUID), ExtractorConstants.ClientApplicationName, ExtractorConstants.ClientApplicationVendorID);
            clientApplicationId.SetClientApplicationVer(rvtVersion);

            // Enable IFC classification
            rceProduct.EnableIFC(true);

            // Load IFC customized library
            string ifcCustomizedLibraryFolderPath = Config.GetIfcConfigPath();
            if (ifcCustomizedLibraryFolderPath != null)
            {
                rceProduct.AddCustomAddinFolderPath(ifcCustomizedLibraryFolderPath);
            }

            const string key_to_key_code0 = "I am an Autodesk Product authorized to use this UI-less functionality. Unauthorized use is a violation of the Autodesk Terms of Service.";
            // Language, IFC and the custom add-in folder are all set before this call, which
            // starts the engine.
            rceProduct.Initialize_ForAutodeskInternalUseOnly(clientApplicationId, key_to_key_code0);

            Autodesk.Revit.ApplicationServices.Application rceApp = rceProduct.Application;
            // Registers the shared FailuresProcessor instance with the application, so failure
            // handling during the export goes through it.
            Autodesk.Revit.ApplicationServices.Application.RegisterFailuresProcessor(FailuresProcessor.Instance);

            if (rceApp == null)
            {
                throw new Exception("Failed to launch RCE");
            }

            var fileVer = FileVersionInfo.GetVersionInfo(rceProduct.GetType().Assembly.Location);
            log.Info($"Launched RCE {rceApp.VersionName}_{rceApp.VersionBuild}, file version {fileVer.FileVersion}, product version {fileVer.ProductVersion}, " +
                $"Recording journal path {rceApp.RecordingJournalFilename}");
            RvtExporter.RevitApplication = rceApp;

            // The index JSON is loaded here because RunInCommandLineModel reads its Xref flags
            // next.
            RvtExporter.IndexJson = IndexJson.LoadFrom(options.indexJsonFile);

            // If rendering is not supported, the run aborts before the marker file is written, so
            // later clients wait until their time limit runs out.
            if (!CustomExporter.IsRenderingSupported())
            {
                throw new Exception("Failed to initialize the Rendering Material Library.");
            }

            Directory.CreateDirectory(options.TempRoot);
            // Writes this client's marker, e.g. 0.RenderInitialized.txt for client 0, which
            // releases the client with the next ClientType from its wait loop. The file is created
            // empty and closed at once.
            File.Create(Path.Combine(options.TempRoot, $"{options.ClientType}.RenderInitialized.txt")).Dispose();
        }

        private static void ExitRevit()
        {
            // A second call does nothing, because the finally block clears RevitProduct even when
            // Exit throws. Errors from Exit are only logged.
            if (RvtExporter.RevitProduct != null)
            {
                log.Debug("Revit is exiting");

                try
                {
                    RvtExporter.RevitProduct.Exit();
                }
                catch (Exception ex)
                {
                    log.Warn("Fail to close Revit, ignored", ex);
                }
                finally
                {
                    RvtExporter.RevitProduct = null;
                    log.Debug("Revit is exited");
                }
            }
        }

        private static LanguageType ConvertTo(string language)
        {
            
            LanguageType outValue;
            // Enum.TryParse is case-sensitive here and also accepts numeric strings. A failed
            // parse yields -1.
            if (!Enum.TryParse<LanguageType>(language, out outValue))
                return (LanguageType)(-1);  //using -1 to indicate this is an invalid languageType
            return outValue;
        }

    }

    /// <summary>
    /// One shared instance keeps state across all calls for the life of the process: the last error
    /// code, the messages, and the ids of elements it chose to delete. Nothing here clears them, so
    /// the getters return accumulated lists, and GetLastError keeps the last failure code even
    /// after later calls return Continue.
    /// </summary>
    public class FailuresProcessor : IFailuresProcessor
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(FailuresProcessor));

#region Singleton Pattern
        private static readonly FailuresProcessor m_Instance = new FailuresProcessor();

        public static FailuresProcessor Instance
        {
            get
            {
                return m_Instance;
            }
        }

        private FailuresProcessor()
        {
            _errorMessages = new List<string>();
            _deletedElementIds = new List<ElementId>();
        }
#endregion
        public ErrorCodes GetLastError()
        {
            return _lastError;
        }

        public IList<string> GetErrorMessages()
        {
            return _errorMessages;
        }

        public IList<ElementId> GetDeletedElementIds()
        {
            return _deletedElementIds;
        }

        /// <summary>
        /// Called each time a document is closed.
        /// </summary>
        /// <param name="document">The Dismissed document.</param>
        public void Dismiss(Document document)
        {
            log.Debug("Document Dismissed");
        }

        /// <summary>
        /// Decides for each transaction: document corruption rolls it back, warnings are deleted,
        /// and each error is handled according to how many resolutions Revit has already tried for
        /// it.
        /// </summary>
        public FailureProcessingResult ProcessFailures(FailuresAccessor data)
        {
            var doc = data.GetDocument();
            IList<FailureMessageAccessor> warnings
                = data.GetFailureMessages(FailureSeverity.Warning);
            IList<FailureMessageAccessor> errors
                = data.GetFailureMessages(FailureSeverity.Error);
            IList<FailureMessageAccessor> fatalErrors
                = data.GetFailureMessages(FailureSeverity.DocumentCorruption);

            string message = "";
            // Only the first fatal description is logged, and nothing else is processed before the
            // rollback.
            if (0 < fatalErrors.Count)
            {
                // We must not allow fatal failures.
                log.Error(fatalErrors[0].GetDescriptionText());
                _lastError = ErrorCodes.FailureProcessingErrors;
                return FailureProcessingResult.ProceedWithRollBack;
            }

            if (0 < warnings.Count)
            {
                // All warnings are dropped at once, before any errors are looked at.
                data.DeleteAllWarnings();
            }

            if (0 < errors.Count)
            {
                IList<FailureMessageAccessor> filteredFailures = new List<FailureMessageAccessor>();
                IList<ElementId> idsDeletedBySelf = new List<ElementId>();
                // For each error: no attempt yet means it is queued for Revit to resolve; one
                // attempt means its failing elements are deleted by this processor; two or more
                // means the whole transaction rolls back at once, skipping the remaining errors.
                foreach (FailureMessageAccessor errFailure in errors)
                {
                    IList<FailureResolutionType> resolutionTypes = data.GetAttemptedResolutionTypes(errFailure);
                    ICollection<ElementId> idsForError = errFailure.GetFailingElementIds();
                    StringBuilder errorString = new StringBuilder();
                    errorString.Append(errFailure.GetDescriptionText());
                    if (resolutionTypes.Count == 0)
                    {
                        // Failure hasn't been resolved by Revit yet.
                        filteredFailures.Add(errFailure);
                        errorString.Append("Related elements: ");
                        foreach (var id in idsForError)
                        {
                            errorString.AppendFormat("{0} ", (id.Value()).ToString());
                        }
                        message = errorString.ToString();
                        _errorMessages.Add(message);
                    }
                    else if (resolutionTypes.Count == 1)
                    {
                        // If we've already attempted to resolve it by deleting elements, go on to the next one
                        errorString.Append("Delete the related elements: ");
                        foreach (var id in idsForError)
                        {
                            // An id deleted in any earlier call, or no longer in the document, is
                            // skipped, so this processor deletes each element at most once.
                            if (!_deletedElementIds.Contains(id))
                            {
                                if (doc.GetElement(id) != null)
                                {
                                    _deletedElementIds.Add(id);
                                    idsDeletedBySelf.Add(id);
                                    errorString.Append(id.ToString());
                                }
                            }
                        }
                        message = errorString.ToString();
                        _errorMessages.Add(message);
                    }
                    else if (resolutionTypes.Count >= 2)
                    {
                        // If we failed again with a different resolution then we need to roll back
                        log.Error("Cannot resolve failures - transaction will be rolled back.");
                        _lastError = ErrorCodes.FailedToResolveFailure;
                        return FailureProcessingResult.ProceedWithRollBack;
                    }
                }
                if (0 < filteredFailures.Count)
                {
                    // Let Revit attempt to resolve the permitted failures.
                    try
                    {
                        // Only failures that Revit permits to be resolved are passed on, and the
                        // rest stay unresolved. Errors from resolving are logged and reported, not
                        // rethrown.
                        var permittedFilteredFailures = filteredFailures.Where<FailureMessageAccessor>(fma => data.IsFailureResolutionPermitted(fma));
                        data.ResolveFailures(permittedFilteredFailures.ToList<FailureMessageAccessor>());
                    }
                    catch (Exception ex)
                    {
                        var msg = "Failed to resolve failures";
                        ExceptionReporter.Report(msg, ex);
                        log.Warn(msg, ex);
                    }
                }
                if (0 < idsDeletedBySelf.Count)
                {
                    try
                    {
                        // Deletion happens after resolution, in one call for all ids gathered in
                        // this pass.
                        data.DeleteElements(idsDeletedBySelf);
                    }
                    catch (Exception ex)
                    {
                        var msg = "Failed to resolve failures by deleting corresponding elements";
                        ExceptionReporter.Report(msg, ex);
                        log.Warn(msg, ex);
                    }
                }
            }
            // Continue is returned even when resolving or deleting failed above.
            return FailureProcessingResult.Continue;
        }

        private ErrorCodes _lastError = ErrorCodes.Success; // stores the last error code issued during the failure processing.

        private readonly IList<string> _errorMessages; //stores the list of error message during the failure processing.

        private readonly List<ElementId> _deletedElementIds; //stores the elements deleted during the failure processing.
    }
}
