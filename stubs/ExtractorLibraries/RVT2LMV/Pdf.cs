// Replaces the PDF export part of the maker's RVT2LMV library: the parameter types an IPDFParametersProvider returns and
// a stand-in for Revit's PDF renderer (PdfExporter) that drives the provider the way the renderer does and writes a
// small valid PDF listing the view and the parameters it got (the drawing itself is the renderer's business).
// Call order: a sheet gets OnPageSize(sheet, outline), one element call per element the sheet itself shows, then per
// viewport OnPageSize(placed view, sheet outline), one region call per region of the placed view (index 0, 1 ... for a
// view split into several crop regions) with the viewport's projection-to-sheet transform, then one element call per
// element the placed view shows. Another view gets OnPageSize(view, crop box / view scale) and its element calls.
// Elements of a shown link instance are passed with the id of that instance (the local ones with InvalidElementId).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace RVT2LMV
{
    public interface IPDFParametersProvider
    {
        void OnPageSize(ElementId viewId, BoundingBoxUV mediaBox);
        PDFParameter ProvideParameter(Document document, ElementId viewId, int viewRegionIndex, ElementId viewportId, Transform viewRegionTransform);
        PDFParameter ProvideParameter(Document document, ElementId elemId, ElementId linkInstanceId, ElementId viewId);
    }

    public class PDFParameterDictionary
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public IReadOnlyDictionary<string, object> Values => _values;

        public void SetValue(string key, object value)
        {
            _values[key] = value;
        }
    }

    public class PDFParameter
    {
        public PDFParameter(string value) : this(value, null)
        {
        }

        public PDFParameter(string value, PDFParameterDictionary parameters)
        {
            Value = value;
            Parameters = parameters;
        }

        public string Value { get; }
        public PDFParameterDictionary Parameters { get; }
    }

    public static class PdfExporter
    {
        private const double PointsPerFoot = 72 * 12;

        // Writes <folder>/<fileName> (".pdf" added when it has no extension) and returns its path.
        public static string Export(Document doc, View view, string folder, string fileName, IPDFParametersProvider provider)
        {
            if (doc == null || view == null)
            {
                throw new ArgumentNullException(doc == null ? nameof(doc) : nameof(view));
            }
            Directory.CreateDirectory(folder);
            if (string.IsNullOrEmpty(Path.GetExtension(fileName)))
            {
                fileName += ".pdf";
            }
            var path = Path.Combine(folder, fileName);
            var lines = new List<string> { $"View: {view.Name}", $"Unique id: {view.UniqueId}" };
            BoundingBoxUV page;
            if (view is ViewSheet sheet)
            {
                page = sheet.Outline ?? DefaultPage();
                provider?.OnPageSize(sheet.Id, page);
                lines.Add("Page: " + Describe(page));
                ExportElements(doc, sheet.Id, provider, lines);
                foreach (var viewportId in sheet.GetAllViewports())
                {
                    if (!(doc.GetElement(viewportId) is Viewport viewport))
                    {
                        continue;
                    }
                    var placed = doc.GetElement(viewport.ViewId) as View;
                    provider?.OnPageSize(viewport.ViewId, page);
                    var transform = viewport.GetProjectionToSheetTransform();
                    var regions = placed != null && placed.HasViewTransforms() ? Math.Max(1, placed.GetModelToProjectionTransforms().Count) : 1;
                    for (var index = 0; index < regions; index++)
                    {
                        var parameter = provider?.ProvideParameter(doc, viewport.ViewId, index, viewportId, transform);
                        lines.Add($"Region {index} of view {placed?.Name} (viewport {viewportId.Value}): {Describe(parameter)}");
                    }
                    ExportElements(doc, viewport.ViewId, provider, lines);
                }
            }
            else
            {
                page = CropPage(view);
                provider?.OnPageSize(view.Id, page);
                lines.Add("Page: " + Describe(page));
                ExportElements(doc, view.Id, provider, lines);
            }
            WritePdf(path, (page.Max.U - page.Min.U) * PointsPerFoot, (page.Max.V - page.Min.V) * PointsPerFoot, lines);
            return path;
        }

        private static void ExportElements(Document doc, ElementId viewId, IPDFParametersProvider provider, List<string> lines)
        {
            foreach (var element in new FilteredElementCollector(doc, viewId).ToList())
            {
                lines.Add($"Element {element.Id.Value} {element.UniqueId}: {Describe(provider?.ProvideParameter(doc, element.Id, ElementId.InvalidElementId, viewId))}");
                var linkDoc = (element as RevitLinkInstance)?.GetLinkDocument();
                if (linkDoc == null)
                {
                    continue;
                }
                foreach (var linked in new FilteredElementCollector(linkDoc).WhereElementIsNotElementType().ToList())
                {
                    var parameter = provider?.ProvideParameter(doc, linked.Id, element.Id, viewId);
                    lines.Add($"Linked element {RevitIdUtils.GenerateGlobalUniqueId((RevitLinkInstance)element, linked)}: {Describe(parameter)}");
                }
            }
        }

        private static BoundingBoxUV DefaultPage()
        {
            return new BoundingBoxUV(0, 0, 11.0 / 12, 8.5 / 12);
        }

        private static BoundingBoxUV CropPage(View view)
        {
            var crop = view.CropBox;
            if (crop?.Min == null || crop.Max == null)
            {
                return DefaultPage();
            }
            var scale = Math.Max(1, view.Scale);
            var width = Math.Abs(crop.Max.X - crop.Min.X) / scale;
            var height = Math.Abs(crop.Max.Y - crop.Min.Y) / scale;
            return width > 0 && height > 0 ? new BoundingBoxUV(0, 0, width, height) : DefaultPage();
        }

        private static string Describe(BoundingBoxUV box)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.####}, {1:0.####}) - ({2:0.####}, {3:0.####}) ft", box.Min.U, box.Min.V, box.Max.U, box.Max.V);
        }

        private static string Describe(PDFParameter parameter)
        {
            if (parameter == null)
            {
                return "(no parameter)";
            }
            var text = $"\"{parameter.Value}\"";
            if (parameter.Parameters != null)
            {
                text += " " + string.Join(", ", parameter.Parameters.Values.Select(p => p.Key + "=" + Describe(p.Value)));
            }
            return text;
        }

        private static string Describe(object value)
        {
            if (value is Transform t)
            {
                var numbers = new[] { t.BasisX, t.BasisY, t.BasisZ, t.Origin }.SelectMany(v => new[] { v.X, v.Y, v.Z });
                return "[" + string.Join(" ", numbers.Select(n => n.ToString("0.####", CultureInfo.InvariantCulture))) + "]";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static void WritePdf(string path, double width, double height, List<string> lines)
        {
            const double fontSize = 8, leading = 10, margin = 36;
            width = Math.Min(14400, Math.Max(200, width));
            height = Math.Min(14400, Math.Max(200, height));
            var perPage = Math.Max(1, (int)((height - 2 * margin) / leading));
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<int>();
            for (var start = 0; start == 0 || start < lines.Count; start += perPage)
            {
                var content = new StringBuilder(string.Format(CultureInfo.InvariantCulture, "BT /F1 {0} Tf {1} TL {2} {3:0.##} Td\n", fontSize, leading, margin, height - margin));
                foreach (var line in lines.Skip(start).Take(perPage))
                {
                    content.Append('(').Append(Escape(line)).Append(") Tj T*\n");
                }
                content.Append("ET");
                objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
                objects.Add(string.Format(CultureInfo.InvariantCulture,
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>",
                    width, height, objects.Count));
                kids.Add(objects.Count);
            }
            objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => k + " 0 R"))}] /Count {kids.Count} >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
            {
                pdf.Append($"{offset:D10} 00000 n \n");
            }
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(pdf.ToString()));
        }

        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (var c in text ?? string.Empty)
            {
                if (c == '\\' || c == '(' || c == ')')
                {
                    sb.Append('\\').Append(c);
                }
                else
                {
                    sb.Append(c >= 32 && c < 127 ? c : '?');
                }
            }
            return sb.ToString();
        }
    }
}
