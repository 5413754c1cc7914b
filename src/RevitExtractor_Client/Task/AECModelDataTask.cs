/*
 * Task that gathers the AEC model data, serializes it with Json.NET into AECModelData.json in the
 * Resource folder, and reports the file as complete. It is enabled only when the aecModelData
 * option is set.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.RevitExtractor.Artifact;
using Newtonsoft.Json;

namespace Autodesk.RevitExtractor.Task
{
    /// <summary>
    /// Writes the AEC model data (levels, grids, viewports, ...) as AECModelData.json in the Resource folder.
    /// </summary>
    public class AECModelDataTask : AbstractTask
    {
        public const string FileName = "AECModelData.json";

        public AECModelDataTask(TaskContext context)
            : base(context, "Extract AEC model data.")
        {
        }

        public override bool IsEnabled()
        {
            return Options.aecModelData;
        }

        public override void Run()
        {
            Directory.CreateDirectory(Folders.ResourceFolder);
            string path = Path.Combine(Folders.ResourceFolder, FileName);
            // ReportPartError is handed to the gathering step so its problems go to the part error
            // report. Serialization must stay inside the using, because the data object is
            // disposed at its end.
            using (var data = AECModelData.Get(Document, Context, ReportPartError))
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(data));
            }
            ReportPartComplete(path, new KeyValuePair<string, string>("AECModelData", "json"));
        }
    }
}
