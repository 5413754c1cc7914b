using Autodesk.Revit.DB;
using ExtractorToolkitInterop;
using System;
using System.Linq;
using System.Reflection;


namespace Autodesk.RevitExtractor.Task
{
    /// <summary>
    /// On client side, selecting subset of 2D Views collected in the preceding ExportTask step.
    /// </summary>
    sealed class Map2dViewListTask : AbstractTask
    {
        public Map2dViewListTask(TaskContext context) : base(context, "Distribute 2D sheets workload between worker processes.")
        {
            // With one process there is nothing to split, so the constructor rejects that case
            // outright.
            if (Context.Options.ProcessNum == 1)
                throw new InvalidOperationException("This task can only be created when more than one child process is running.");
        }

        public override bool IsEnabled()
        {
            return true;
        }

        /// <summary>
        /// $Context.ViewsInformation is list of all the views in the master doc
        /// Each worker client will pick up a subset of this list
        /// </summary>
        public override void Run()
        {
            var taskName = MethodBase.GetCurrentMethod().DeclaringType.Name;
            // Client 0 takes no share. The other ProcessNum - 1 clients, numbered from 1, take
            // views in turn by position. With ProcessNum 4, client 2 takes positions 1, 4, 7 and
            // so on.
            if (Context.Options.ProcessNum == 1 || Context.Options.ClientType == 0)
            {
                Log.Info($"Skip {taskName} for client #{Context.Options.ClientType} of {Context.Options.ProcessNum}");
                return;
            }

            // Cleared first so that only this client's share remains in the context.
            Context.ViewsInformation.Clear();
            foreach (var pair in List2DViewIdsForPublish((id, index) => index % (Context.Options.ProcessNum - 1) == Context.Options.ClientType - 1))
            {
                Add2DViewInformation(Document.GetElement(pair.Key) as View, pair.Value);
            }
            // Don't log all the data because it's confidental and too voluminous.
            // Log only the first 100 IDs.
            string idsList = string.Join(", ", Context.Get2DViews().Select(vi2d => vi2d.Id.ToString()).Where((id, index) => index < 100));
            Log.Info($"2D view IDs to be exported by client #{Context.Options.ClientType} (limited to the first 100): {idsList}");
        }
    }
}
