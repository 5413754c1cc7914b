/*
 * Runs after the per-client work to finish the shared property database. In multi-process runs it
 * first waits until all other extractor clients are done, then writes their view-to-element maps
 * into the database in one transaction. It then re-saves the database files through a temporary
 * folder, replacing the existing ones, and registers the database as a resource node. It uses the
 * database manager that PropDbTask registered in PropDbHospice for this document.
 */
using Autodesk.ExtractorUtility;
using Autodesk.ExtractorUtility.Progress;
using ExtractorToolkitInterop;
using Newtonsoft.Json;
using RVT2LMV;
using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.RevitExtractor.Task
{
    class PostPropDbTask : AbstractTask
    {
        public PostPropDbTask(TaskContext context) : base(context, "Export property database for viewable ids.")
        {
        }

        public override bool IsEnabled()
        {
            return Options.propDb && Options.postPropDb && IndexJSON.GeneratePropertyDB;
        }

        public override void Run()
        {   
            // The wait and merge are skipped for single-process runs and when the client is being
            // debugged.
            if (!DebugConfig.DebugClient && Options.ProcessNum > 1)
            {
                var msg = "Waiting for other Revit Extractor clients to complete...";
                Log.Info(msg);
                Context.IPCClient.SendMessage(MessageFactory.ToJson(new StatusReportMsg() { Message = msg }));
                // Blocks until the server signals that the other clients have completed. The
                // result carries the view maps they sent.
                Context.ExtractionStatus.AdditionalClientsCompleted.Wait();
                var result = Context.ExtractionStatus.AdditionalClientsCompleted.Result;
                msg = $"All other Revit Extractor clients did complete their work. Result: {result}";
                Log.Info(msg);
                Context.IPCClient.SendMessage(MessageFactory.ToJson(new StatusReportMsg() { Message = msg }));
                SaveToDB(result.ListOfViewableMaps);
            }
            updatePropertyDatabaseFiles();
            Report();
        }

        private void updatePropertyDatabaseFiles()
        {
            IDbManager dbManager = PropDbHospice.Instance().GetDbManager(Document);
            string dir = Path.GetDirectoryName(dbManager.DBPath);
            string tempDir = Path.Combine(dir, "temp_pdb_files");
            // Files left in the temporary folder by an earlier run are removed first so that only
            // freshly saved files are moved.
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            Directory.CreateDirectory(tempDir);
            dbManager.SaveProperties(false, directory: tempDir);
            DirectoryInfo d = new DirectoryInfo(tempDir);
            foreach (FileInfo tempFile in d.GetFiles("*", SearchOption.AllDirectories))
            {
                string pdbFilePath = Path.Combine(dir, tempFile.Name);
                bool existsInTarget = File.Exists(pdbFilePath);
                // An existing object ids file is kept as is, and its new copy stays in the
                // temporary folder until the folder is deleted.
                if (existsInTarget && String.Compare(tempFile.Name, ExtractorConstants.ObjectIdsJsonGz, true) == 0) continue; // file exists already
                if (existsInTarget) File.Delete(pdbFilePath); // schemas json can be overwritten
                // For a .gz file, the uncompressed file of the same name without .gz is deleted.
                // For example, saving x.json.gz removes x.json.
                if (pdbFilePath.EndsWith(".gz")) File.Delete(pdbFilePath.Substring(0, pdbFilePath.Length - 3));
                File.Move(tempFile.FullName, Path.Combine(dir, tempFile.Name));
            }
            Directory.Delete(tempDir, true);
        }

        /// <summary>
        /// Each map links a view UniqueId to element UniqueIds. Every pair is written inside one
        /// transaction, and elements repeated across clients are written again.
        /// </summary>
        public void SaveToDB(IList<Dictionary<string, List<string>>> listOfViewableMaps)
        {
            Log.Debug("Saving viewable ids into db...");
            IDbManager dbManager = PropDbHospice.Instance().GetDbManager(Document);
            dbManager.BeginTransaction();
            foreach (var dic in listOfViewableMaps)
            {
                foreach (var viewableId in dic.Keys)
                {
                    foreach(var eid in dic[viewableId])
                    {
                        dbManager.OnExportViewableIdToDb(eid, viewableId);
                    }
                }
            }
            dbManager.CommitTransaction();
            Log.Debug("Saved viewable ids into db.");
        }

        private void Report()
        {
            IDbManager dbManager = PropDbHospice.Instance().GetDbManager(Document);
            ResourceNodeInfomation resourceNode = new ResourceNodeInfomation(Path.GetFileNameWithoutExtension(dbManager.DBPath), dbManager.DBPath,
                "Autodesk.CloudPlatform.PropertyDatabase", "application/autodesk-db", true);
            resourceNode.Status = "success";
            Context.SubBubbleResourceNodes.Add(resourceNode);
        }
    }
}
