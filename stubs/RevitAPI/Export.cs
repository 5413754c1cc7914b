// Stand-in for Revit's exporters (Document.Export for DWG, DWFx and IFC, Document.ExportImage, DWGExportOptions, DWFXExportOptions,
// IFCExportOptions, ImageExportOptions, CustomExporter): Revit's renderers are not rebuilt; an export writes a small JSON file that lists what was
// exported (views and the unique ids of the elements they show), an image export a blank PNG of the asked size.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// This stub has none of the public settings of Revit's DWGExportOptions. SettingsName is
    /// internal, so code outside this assembly cannot set it, and Export then records null.
    /// </summary>
    public class DWGExportOptions
    {
        internal string SettingsName { get; set; }
    }

    public class DWFXExportOptions
    {
        public bool ExportingAreas { get; set; }
        public bool ExportObjectData { get; set; } = true;
        public DWFImageFormat ImageFormat { get; set; } = DWFImageFormat.Lossless;
        public DWFImageQuality ImageQuality { get; set; } = DWFImageQuality.Default;
        public bool MergedViews { get; set; }
        public bool PortraitLayout { get; set; }
        public bool StopOnError { get; set; } = true;
    }

    /// <summary>
    /// This is empty here, unlike Revit's IFCExportOptions, which carries settings such as
    /// FileVersion. Export reads nothing from it.
    /// </summary>
    public class IFCExportOptions
    {
    }

    public class ImageExportOptions
    {
        private readonly List<ElementId> _viewIds = new List<ElementId>();

        public string FilePath { get; set; }
        public int PixelSize { get; set; } = 512;
        /// <summary>
        /// ExportImage ignores ExportRange and HLRandWFViewsFileType here: it always uses the views
        /// given to SetViewsAndSheets and always writes PNG. In Revit, VisibleRegionOfCurrentView
        /// exports the current view, and the views set here are used only with
        /// ExportRange.SetOfViews.
        /// </summary>
        public ExportRange ExportRange { get; set; } = ExportRange.VisibleRegionOfCurrentView;
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;

        public void SetViewsAndSheets(IList<ElementId> viewIds)
        {
            if (viewIds == null)
            {
                throw new ArgumentNullException(nameof(viewIds));
            }
            _viewIds.Clear();
            _viewIds.AddRange(viewIds);
        }

        internal IList<ElementId> ViewIds => _viewIds;
    }

    public static class CustomExporter
    {
        // Rendering needs a running Revit Core Engine (Product initialised).
        public static bool IsRenderingSupported()
        {
            return Autodesk.Revit.Product.GetInstalledProduct().Application != null;
        }
    }

    public partial class Document
    {
        // DWG: "<folder>/<name>.dwg" listing each view and the unique ids of the elements it shows.
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            if (views == null)
            {
                throw new ArgumentNullException(nameof(views));
            }
            var exported = ExportableViews(views.Select(id => GetElement(id) as View));
            if (exported.Count == 0)
            {
                return false;
            }
            var content = ExportContent("DWG", exported, out _);
            content["settings"] = options?.SettingsName;
            WriteExport(folder, name, ".dwg", content);
            return true;
        }

        // DWFx: "<folder>/<name>.dwfx" likewise; elemUniqueIds receives the unique ids of the elements visible in the views.
        public bool Export(string folder, string name, ViewSet views, DWFXExportOptions options, ref IList<string> elemUniqueIds)
        {
            if (views == null)
            {
                throw new ArgumentNullException(nameof(views));
            }
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            var exported = ExportableViews(views.Cast<View>());
            if (exported.Count == 0)
            {
                return false;
            }
            var content = ExportContent("DWFx", exported, out var uniqueIds);
            content["options"] = JObject.FromObject(options);
            WriteExport(folder, name, ".dwfx", content);
            elemUniqueIds = uniqueIds;
            return true;
        }

        // IFC: "<folder>/<name>.ifc" listing the unique ids of the model elements (no view: the whole model).
        public bool Export(string folder, string name, IFCExportOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            var elements = Elements.Where(View.IsModelElement).Select(e => e.UniqueId).ToList();
            WriteExport(folder, name, ".ifc", new JObject { ["format"] = "IFC", ["document"] = Title, ["elements"] = new JArray(elements) });
            return true;
        }

        // A blank (white) PNG of PixelSize x PixelSize pixels at FilePath (".png" appended when it has no extension).
        public void ExportImage(ImageExportOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            if (string.IsNullOrEmpty(options.FilePath))
            {
                throw new ArgumentException("The image file path is empty.", nameof(options));
            }
            if (options.PixelSize < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(options), "The pixel size must be positive.");
            }
            var views = ExportableViews(options.ViewIds.Select(id => GetElement(id) as View));
            if (views.Count == 0)
            {
                throw new ArgumentException("No printable view is set to export.", nameof(options));
            }
            var path = Path.HasExtension(options.FilePath) ? options.FilePath : options.FilePath + ".png";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The image is always square here. Revit's ImageExportOptions also has FitDirection
            // and keeps the view's proportions, so there PixelSize sets only one side of the
            // image.
            File.WriteAllBytes(path, Png.Blank(options.PixelSize, options.PixelSize));
        }

        private static List<View> ExportableViews(IEnumerable<View> views)
        {
            return views.Where(v => v != null && v.CanBePrinted).Distinct().ToList();
        }

        private JObject ExportContent(string format, IList<View> views, out IList<string> uniqueIds)
        {
            var ids = new List<string>();
            var viewArray = new JArray();
            foreach (var view in views)
            {
                var elements = view.ExportedElements().Select(e => e.UniqueId).ToList();
                ids.AddRange(elements.Where(id => !ids.Contains(id)));
                viewArray.Add(new JObject
                {
                    ["id"] = view.Id.Value,
                    ["uniqueId"] = view.UniqueId,
                    ["name"] = view.Name,
                    ["title"] = view.Title,
                    ["viewType"] = view.ViewType.ToString(),
                    ["elements"] = new JArray(elements),
                });
            }
            uniqueIds = ids;
            return new JObject { ["format"] = format, ["document"] = Title, ["views"] = viewArray };
        }

        private static void WriteExport(string folder, string name, string extension, JObject content)
        {
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("The export folder or file name is empty.");
            }
            var fileName = name.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? name : name + extension;
            var path = Path.Combine(folder, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, content.ToString(), new UTF8Encoding(false));
        }
    }

    internal static class Png
    {
        private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
        {
            var c = (uint)n;
            for (var k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            return c;
        }).ToArray();

        // An 8-bit RGB image, every pixel white.
        public static byte[] Blank(int width, int height)
        {
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = 2;
            byte[] data;
            using (var compressed = new MemoryStream())
            {
                using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                {
                    var row = new byte[1 + width * 3];
                    for (var i = 1; i < row.Length; i++)
                    {
                        row[i] = 0xFF;
                    }
                    for (var y = 0; y < height; y++)
                    {
                        zlib.Write(row, 0, row.Length);
                    }
                }
                data = compressed.ToArray();
            }
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                WriteChunk(png, "IHDR", header);
                WriteChunk(png, "IDAT", data);
                WriteChunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var typeBytes = Encoding.ASCII.GetBytes(type);
            var buffer = new byte[4];
            WriteBigEndian(buffer, 0, (uint)data.Length);
            stream.Write(buffer, 0, 4);
            stream.Write(typeBytes, 0, 4);
            stream.Write(data, 0, data.Length);
            var crc = 0xFFFFFFFFu;
            foreach (var b in typeBytes.Concat(data))
            {
                crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            WriteBigEndian(buffer, 0, crc ^ 0xFFFFFFFFu);
            stream.Write(buffer, 0, 4);
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }
}
