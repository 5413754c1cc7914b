// Replaces the maker's library ExtractorUtility (Autodesk.ExtractorUtility): small helpers (client roles, constants,
// file system, MIME types, memory, JSON).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.ExtractorUtility
{
    // Client roles compared with ConvertionOptions.ClientType, the client index (0 = the leader). Standalone = 0: in a
    // multi-process run the leader, which lists every 2D view, exports the DWGs. WebClient and Post4Server are roles
    // of other hosts that no client index of this program takes: every client stages per format, every worker notifies
    // client 0 of a failed 2D export and sends it its viewable ids.
    public static class ClientType
    {
        public const int Standalone = 0;
        public const int WebClient = -1;
        public const int Post4Server = -2;
    }

    public static class ClientTypes
    {
        public const int Translator = 0;   // the leading client: bubble, property database, SVF
    }

    public static class ExtractorConstants
    {
        public const string ClientApplicationGUID = "5f0c2a3e-7b1d-4c8e-9a46-2d3b8e61f0a7";
        public const string ClientApplicationName = "RevitExtractor_Client";
        public const string ClientApplicationVendorID = "ADSK";
        public const string ObjectIdsJsonGz = "objects_ids.json.gz";
        public const string AimTokenScope = "data:read data:write";
    }

    public static class FileSystem
    {
        // Empties the folder (files and sub-folders); creates it when missing.
        public static void CleanDir(string path)
        {
            var dir = new DirectoryInfo(path);
            if (!dir.Exists)
            {
                dir.Create();
                return;
            }
            foreach (var file in dir.GetFiles())
            {
                file.Attributes = FileAttributes.Normal;
                file.Delete();
            }
            foreach (var sub in dir.GetDirectories())
            {
                sub.Delete(true);
            }
        }

        // The files directly in the folder (sorted) whose extension is not in excludedExtensions (case-insensitive, with or without the dot).
        public static IEnumerable<string> FilterFiles(string directory, IList<string> excludedExtensions)
        {
            var excluded = new HashSet<string>(
                (excludedExtensions ?? new List<string>()).Where(e => !string.IsNullOrEmpty(e)).Select(e => e.StartsWith(".") ? e : "." + e),
                StringComparer.OrdinalIgnoreCase);
            return Directory.GetFiles(directory)
                .Where(f => !excluded.Contains(Path.GetExtension(f)))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();
        }
    }

    public static class MIMEHelper
    {
        private static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".svf"] = "application/autodesk-svf",
            [".sdb"] = "application/autodesk-db",
            [".json"] = "application/json",
            [".gz"] = "application/gzip",
            [".png"] = "image/png",
            [".jpg"] = "image/jpeg",
            [".dwfx"] = "model/vnd.dwfx+xps",
            [".pdf"] = "application/pdf",
            [".dwg"] = "application/acad",
            [".ifc"] = "application/x-step",
            [".zip"] = "application/zip",
        };

        // MIME type of a file extension (with or without the dot); application/octet-stream when unknown.
        public static string GetMIME(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return "application/octet-stream";
            }
            var key = extension.StartsWith(".") ? extension : "." + extension;
            return types.TryGetValue(key, out var mime) ? mime : "application/octet-stream";
        }
    }

    public static class MemoryUtility
    {
        // Peak working set of the process, e.g. "123.4 MB".
        public static string PeakMemoryUsageString(Process process)
        {
            process.Refresh();
            return (process.PeakWorkingSet64 / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }
    }

    public static class JsonSerializer
    {
        // Newtonsoft serialization of the object as it is (its runtime type's public properties).
        public static string Stringify(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
