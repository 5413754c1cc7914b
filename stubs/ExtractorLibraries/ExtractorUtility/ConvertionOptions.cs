// Replaces the maker's library ExtractorUtility (Autodesk.ExtractorUtility): ConvertionOptions, the client's command line.
//   RevitExtractor_Client <model> <processCount> [options]      (option names are case-insensitive)
//   --outdir P (default <model folder>/output)   --outdirRoot P (default outdir)   --rce P   --journal P
//   --language L   --index P (default <model folder>/index.json)   --clientType N (client index, default 0)
//   --env LocalFile|Development|Staging|Production (default LocalFile)   --fileSavedVersion V   --rasterImageType T
//   --svfGeometryPackSize N (default 0 = the exporter's own)   flags: --svf --dwfx --pdf --propdb --postpropdb
//   --aecModelData --cloudModel --exportInstanceofAttribute.  --debugclient and --cleanoutput belong to Program.
using System;
using System.Globalization;
using System.IO;

namespace Autodesk.ExtractorUtility
{
    public class ConvertionOptions
    {
        public const string IPC_PIPE_TEMPLATE = "RevitExtractor_Client_{0}";
        // Folder (relative to the working folder) where diagnostic dumps go.
        public const string DEFAULT_LOG_PATH = "RevitExtractorLogs";

        public string RvtPath { get; set; }
        public int ProcessNum { get; set; } = 1;
        public int ClientType { get; set; }
        public string outdir { get; set; }
        public string outdirRoot { get; set; }
        public string RCEPath { get; set; }
        public string JournalPath { get; set; }
        public string rvtLanguageWhenSaved { get; set; }
        public string indexJsonFile { get; set; }
        public string TempRoot { get; set; }
        public EnvironmentCode CurrentEnv { get; set; } = EnvironmentCode.LocalFile;
        public bool svf { get; set; }
        public bool dwfx { get; set; }
        public bool pdf { get; set; }
        public bool propDb { get; set; }
        public bool postPropDb { get; set; }
        public bool aecModelData { get; set; }
        public bool isCloudModel { get; set; }
        public bool exportInstanceofAttribute { get; set; }
        public string fileSavedVersion { get; set; }
        public string rasterImageType { get; set; } = string.Empty;
        public int svfGeometryPackSize { get; set; }

        public static ConvertionOptions BuildFrom(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                throw new ArgumentException("Usage: RevitExtractor_Client <model> <processCount> [options]");
            }
            var o = new ConvertionOptions { RvtPath = Path.GetFullPath(args[0]) };
            if (args.Length > 1)
            {
                o.ProcessNum = ParseInt(args[1], "processCount");
            }
            var modelFolder = Path.GetDirectoryName(o.RvtPath);
            for (int i = 2; i < args.Length; i++)
            {
                var name = args[i].ToLowerInvariant();
                switch (name)
                {
                    case "--debugclient":
                    case "--cleanoutput":
                        break;
                    case "--svf": o.svf = true; break;
                    case "--dwfx": o.dwfx = true; break;
                    case "--pdf": o.pdf = true; break;
                    case "--propdb": o.propDb = true; break;
                    case "--postpropdb": o.postPropDb = true; break;
                    case "--aecmodeldata": o.aecModelData = true; break;
                    case "--cloudmodel": o.isCloudModel = true; break;
                    case "--exportinstanceofattribute": o.exportInstanceofAttribute = true; break;
                    case "--outdir": o.outdir = Path.GetFullPath(Value(args, ref i)); break;
                    case "--outdirroot": o.outdirRoot = Path.GetFullPath(Value(args, ref i)); break;
                    case "--rce": o.RCEPath = Value(args, ref i); break;
                    case "--journal": o.JournalPath = Value(args, ref i); break;
                    case "--language": o.rvtLanguageWhenSaved = Value(args, ref i); break;
                    case "--index": o.indexJsonFile = Path.GetFullPath(Value(args, ref i)); break;
                    case "--clienttype": o.ClientType = ParseInt(Value(args, ref i), name); break;
                    case "--env":
                        var env = Value(args, ref i);
                        if (!Enum.TryParse(env, true, out EnvironmentCode code) || !Enum.IsDefined(typeof(EnvironmentCode), code))
                        {
                            throw new ArgumentException($"Unknown environment '{env}'");
                        }
                        o.CurrentEnv = code;
                        break;
                    case "--filesavedversion": o.fileSavedVersion = Value(args, ref i); break;
                    case "--rasterimagetype": o.rasterImageType = Value(args, ref i); break;
                    case "--svfgeometrypacksize": o.svfGeometryPackSize = ParseInt(Value(args, ref i), name); break;
                    default:
                        throw new ArgumentException($"Unknown option '{args[i]}'");
                }
            }
            o.outdir = o.outdir ?? Path.Combine(modelFolder, "output");
            o.outdirRoot = o.outdirRoot ?? o.outdir;
            o.indexJsonFile = o.indexJsonFile ?? Path.Combine(modelFolder, "index.json");
            // where the clients leave their "<client>.RenderInitialized.txt" marks
            o.TempRoot = Path.GetTempPath();
            return o;
        }

        private static string Value(string[] args, ref int i)
        {
            if (i + 1 >= args.Length)
            {
                throw new ArgumentException($"Option '{args[i]}' needs a value");
            }
            return args[++i];
        }

        private static int ParseInt(string text, string what)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                throw new ArgumentException($"'{text}' is not a number ({what})");
            }
            return value;
        }
    }
}
