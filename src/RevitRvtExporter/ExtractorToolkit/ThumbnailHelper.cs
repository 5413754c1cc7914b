/*
 * Writes PNG images of one view, the view picked by the Id in GeometryNodeInformation, through
 * Revit's ExportImage. It first writes ThumbnailFile at 400 pixels, then writes size-suffixed
 * copies beside it. ProgressReport fires after the main image and again after the smaller ones.
 * Any exception stops the remaining exports and is turned into one ErrorReport message instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using ExtractorToolkitInterop;
using RVT2LMV;

namespace RevitRvtExporter.ExtractorToolkit
{
    /// <summary>
    /// Exports the thumbnail of a view (ThumbnailFile, 400 px) and its smaller sizes beside it ("_200", "_100").
    /// </summary>
    public class ThumbnailHelper
    {
        public enum ThumbnailProgressReport
        {
            ExportedImage,
            ResizedImages
        }

        private const int ThumbnailSize = 400;
        /// <summary>
        /// These sizes are exported in this order after the main image. Each entry is a separate
        /// export of the view, not a rescale of the 400 pixel file, and each adds one _size file.
        /// </summary>
        private static readonly int[] ResizedSizes = { 200, 100 };

        private readonly GeometryNodeInformation m_info;
        private readonly Document m_document;

        public ThumbnailHelper(GeometryNodeInformation info, Document document)
        {
            m_info = info;
            m_document = document;
        }

        public event EventHandler<string> ErrorReport;

        public event EventHandler<ThumbnailProgressReport> ProgressReport;

        public void GenerateThumbnail()
        {
            var thumbnail = m_info.ThumbnailFile;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(thumbnail));
                Export(thumbnail, ThumbnailSize);
                ProgressReport?.Invoke(this, ThumbnailProgressReport.ExportedImage);

                // The extension is dropped here, so a ThumbnailFile of out\thumb.png yields
                // out\thumb_200.png and out\thumb_100.png.
                var baseName = Path.Combine(Path.GetDirectoryName(thumbnail), Path.GetFileNameWithoutExtension(thumbnail));
                foreach (var size in ResizedSizes)
                {
                    Export($"{baseName}_{size}.png", size);
                }
                ProgressReport?.Invoke(this, ThumbnailProgressReport.ResizedImages);
            }
            catch (Exception ex)
            {
                // The message carries only the view name and ex.Message. If the 400 pixel export
                // fails, neither progress event is raised.
                ErrorReport?.Invoke(this, $"Failed to generate the thumbnail of view [{m_info.ViewName}]: {ex.Message}");
            }
        }

        private void Export(string path, int size)
        {
            // SetOfViews limits the export to the view ids set on the options below. Those ids
            // hold only this view.
            var options = new ImageExportOptions
            {
                FilePath = path,
                PixelSize = size,
                ExportRange = ExportRange.SetOfViews,
                HLRandWFViewsFileType = ImageFileType.PNG,
            };
            options.SetViewsAndSheets(new List<ElementId> { RevitIdUtils.Int64ToElementId(m_info.Id) });
            m_document.ExportImage(options);
        }
    }
}
