/*
 * Builds the extended property database into Folders.ExtendedFolder and registers the saved file
 * as a JSON resource node in Context.SubBubbleResourceNodes. It runs only when the index JSON
 * requests an extended database. Any failure is logged, reported as a database export error and
 * rethrown.
 */
using Autodesk.ExtractorUtility;
using Autodesk.RevitExtractor.Data;
using ExtractorToolkitInterop;
using RVT2LMV;
using System;
using System.IO;

namespace Autodesk.RevitExtractor.Task
{
    class ExtendedPropDbTask : AbstractTask
    {
        public ExtendedPropDbTask(TaskContext context) : base(context, "Export extended property database.")
        {
        }

        public override bool IsEnabled()
        {
            return IndexJSON != null && IndexJSON.GenerateExtendedPropertyDB;
        }

        public override void Run()
        {
            try
            {
                ParamDefManager paramDefManager = new ParamDefManager();
                IDbManager dbManager = null;
                // Elements in excluded categories are filtered out only for saved-file versions
                // where Config enables that; otherwise all elements are included.
                var filter = Config.ShouldExcludeElementsForGivenCategoriesOn(Options.fileSavedVersion) ? RevitExtractorElementFilter.FilterForElementsExcludingCategories : RevitExtractorElementFilter.FilterWithAllElements;
                dbManager = new DbManager(Document, Folders.ExtendedFolder, Options.RvtPath, Options.indexJsonFile, Options.exportInstanceofAttribute, true, paramDefManager, new PropertyProvider(paramDefManager, Document.GetUnits()),  customElementFilter: filter);
                // The database is constructed before it is saved, so SaveProperties writes the
                // finished content into the folder of DBPath.
                dbManager.ConstructPropertyDB();
                dbManager.SaveProperties(false, Path.GetDirectoryName(dbManager.DBPath));
                ReportFileCreation(dbManager.DBPath);
                // Manually recycle some memory.
                dbManager.FreeUnmanagedMemory();
                GC.Collect();
                GC.WaitForPendingFinalizers(); 
            }
            catch (Exception e)
            {
                Log.Fatal("Fatal error in ExtendedPropDbTask", e);
                ReportPartError($"Error happening when run {nameof(ExtendedPropDbTask)}: {e}", ErrorCodes.Export_Database_Failed);
                // After reporting, the exception is rethrown so the caller still sees the failure.
                throw;
            }
        }

        private void ReportFileCreation(string extendedDbDataPath)
        {
            ResourceNodeInfomation resourceNode = new ResourceNodeInfomation(Path.GetFileNameWithoutExtension(extendedDbDataPath), extendedDbDataPath,
                "Autodesk.AEC.ExtendedPropertyDatabase", "application/json", true);
            resourceNode.Status = "success";
            Context.SubBubbleResourceNodes.Add(resourceNode);
        }
    }
}
