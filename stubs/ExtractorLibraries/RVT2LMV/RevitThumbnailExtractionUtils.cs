// Replaces the maker's thumbnail reader kept with its RVT2LMV library (Autodesk.RevitExtractor.ToolkitUtility.RevitThumbnailExtractionUtils):
// takes the preview image stored in the model file (a stand-in model file is JSON; its optional top-level "preview" is base64 PNG bytes).
using System;
using System.IO;
using Newtonsoft.Json;

namespace Autodesk.RevitExtractor.ToolkitUtility
{
    public static class RevitThumbnailExtractionUtils
    {
        // Writes the preview to pngPath; writes nothing when the model has none; throws on an unreadable model or bad base64.
        public static void ExtractThumbnailFromRvtFile(string rvtPath, string pngPath)
        {
            string preview = null;
            using (var reader = new JsonTextReader(new StreamReader(rvtPath)))
            {
                if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                {
                    throw new InvalidDataException($"Model file {rvtPath} is not a JSON object.");
                }
                while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
                {
                    var name = (string)reader.Value;
                    reader.Read();
                    if (name == "preview" && reader.TokenType == JsonToken.String)
                    {
                        preview = (string)reader.Value;
                        break;
                    }
                    reader.Skip();
                }
            }
            if (string.IsNullOrEmpty(preview))
            {
                return;
            }
            var bytes = Convert.FromBase64String(preview);
            var folder = Path.GetDirectoryName(Path.GetFullPath(pngPath));
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(pngPath, bytes);
        }
    }
}
