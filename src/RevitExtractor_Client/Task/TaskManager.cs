/*
 * Builds the ordered list of extraction tasks for this process from the conversion options, runs
 * them, and forwards their completion and status events to its own subscribers. Callers use
 * BuildTasks, then Run, then Dispose. Run executes the link-resolution task outside any
 * transaction, then runs all other tasks inside one TransactionGroup that is always rolled back,
 * so document changes made by tasks are discarded. After each task that runs, a metrics message
 * with its timing, memory and status is raised through OnPartStatusChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.ExtractorUtility;
using log4net;
using Autodesk.Revit.DB;
using ExtractorToolkitInterop;

namespace Autodesk.RevitExtractor.Task
{
    /// <summary>
    /// Manages all the task of extraction.
    /// </summary>
    internal sealed class TaskManager : IDisposable
    {
        private readonly List<ITask> m_Tasks = new List<ITask>();
        /// <summary>
        /// Tasks that run before the transaction group is opened.
        /// </summary>
        private readonly List<ITask> m_Tasks_WithoutTransaction = new List<ITask>();
        TaskContext m_Context;

        public event PartCompleteDelegate OnPartComplete;
        public event PartStatusChanged OnPartStatusChanged;


        private static readonly ILog log = LogManager.GetLogger(typeof(TaskManager));

        /// <summary>
        /// Construct the instance.
        /// </summary>
        /// <param name="context"></param>
        public TaskManager(TaskContext context)
        {
            m_Context = context;
        }


        /// <summary>
        /// Disposes the tasks that implement IDisposable, the pre-transaction ones first.
        /// </summary>
        public void Dispose()
        {
            foreach (var t in m_Tasks_WithoutTransaction)
            {
                (t as IDisposable)?.Dispose();
            }
            foreach (var t in m_Tasks)
            {
                (t as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Every task's events are wired to the forwarders, so subscribers see one stream from all
        /// tasks.
        /// </summary>
        private void AddTask(ITask task)
        {
            task.OnPartComplete += task_OnPartComplete;
            task.OnPartStatusChanged += task_OnPartStatusChanged;
            m_Tasks.Add(task);
        }

        private void AddTask_WithoutTransaction(ITask task)
        {
            task.OnPartComplete += task_OnPartComplete;
            task.OnPartStatusChanged += task_OnPartStatusChanged;
            m_Tasks_WithoutTransaction.Add(task);
        }

        void task_OnPartStatusChanged(StatusReportMsg msg)
        {
            OnPartStatusChanged?.Invoke(msg);
        }

        void task_OnPartComplete(string path, Dictionary<string, string> fileProps)
        {
            OnPartComplete?.Invoke(path, fileProps);
        }


        /// <summary>
        /// Based on the conversion options, build task list.
        /// </summary>
        public void BuildTasks()
        {
            // Link resolution is always built and, being in the separate list, always runs first.
            AddTask_WithoutTransaction(new ResolveLinkfileTask(m_Context));

            // SQLite_SVF2 outside local-file runs builds only the AIM-related tasks and returns
            // early, skipping DWG, IFC and the post tasks. A multi-process client that is not the
            // translator gets nothing here beyond link resolution.
            if (m_Context.IndexJSON.PropertyDbStorageType == PropertyDbStorageType.SQLite_SVF2 && m_Context.Options.CurrentEnv != EnvironmentCode.LocalFile)
            {
                if (m_Context.Options.ProcessNum != 1 && m_Context.Options.ClientType == ClientTypes.Translator)
                {
                    AddTask(new AimTask(m_Context));
                }
                else if (m_Context.Options.ProcessNum == 1)
                {
                    AddTask(new AimTask(m_Context));
                    AddTask(new CreateAECDMBubbleTask(m_Context));
                }
                return;
            }

            // Multi-process runs split the work. The translator client builds the bubble, property
            // databases, model data and SVF. Other clients map 2D views, gather view info, and
            // export 2D as DWFx when IndexJSON.F2D is set, otherwise as PDF.
            if (m_Context.Options.ProcessNum != 1)
            {
                if (m_Context.Options.ClientType == ClientTypes.Translator)
                {
                    AddTask(new CreateInitialBubbleTask(m_Context));
                    AddTask(new Map2dViewListTask(m_Context));
                    AddTask(new PropDbTask(m_Context));
                    AddTask(new ExtendedPropDbTask(m_Context));
                    AddTask(new AECModelDataTask(m_Context));
                    AddTask(new SVFTask(m_Context));
                }
                else
                {
                    AddTask(new Map2dViewListTask(m_Context));
                    AddTask(new ViewInfoTask(m_Context));

                    if (m_Context.IndexJSON.F2D)
                        AddTask(new DWFxTask(m_Context));
                    else
                        AddTask(new PDFTask(m_Context));
                }
            }
            else //single run option
            {
                // A single process builds the full list. List order is run order, so the property
                // databases come before SVF and the 2D export.
                AddTask(new CreateInitialBubbleTask(m_Context));
                AddTask(new PropDbTask(m_Context));
                AddTask(new ExtendedPropDbTask(m_Context));
                AddTask(new AECModelDataTask(m_Context));
                AddTask(new ViewInfoTask(m_Context));
                AddTask(new SVFTask(m_Context));

                if (m_Context.IndexJSON.F2D)
                    AddTask(new DWFxTask(m_Context));
                else
                    AddTask(new PDFTask(m_Context));
            }

            // DWG and IFC are added for every client; whether they run depends on their IsEnabled,
            // which RunTasks checks.
            AddTask(new DWGTask(m_Context));
            AddTask(new IFCTask(m_Context));

            // Same condition as ResolveLinkfileTask.ShouldReportMessage: only a single process or
            // the translator client finalizes property data and creates sub-bubbles.
            if (m_Context.Options.ProcessNum == 1 || m_Context.Options.ClientType == ClientTypes.Translator)
            {
                AddTask(new PostPropDbTask(m_Context));
                AddTask(new CreateSubBubbleTask(m_Context));
            }
        }

        /// <summary>
        /// Run every enabled tasks.
        /// </summary>
        public void Run()
        {
            RunTasks(m_Tasks_WithoutTransaction);

            // Transactions that tasks commit, such as SVFTask's, sit inside this group and are
            // undone by the rollback below.
            using (TransactionGroup tGroup = new TransactionGroup(m_Context.Document, "TemporaryTransactionGroup"))
            {
                tGroup.Start();
                RunTasks(m_Tasks);

                //In model.svf.zip within a faulty RVT file (FAULTY DATA!!!), it has information for both 2D and 3D views, 
                //and the information of 2D view, the value of "viewableID" equal to view guid which is different from the one in 3D view.
                //If we call txGroup.Commit() here, all uncommitted transactions will be committed, and it will create a new lmv view with derived.json. 
                //If we call txGroup.RollBack() here, all uncommitted transactions will be rollbacked and it will not create a new lmv view. 

                try
                {
                    // A rollback failure is logged and ignored; the run still counts as complete.
                    tGroup.RollBack();

                }
                catch (Exception e)
                {
                    log.Error("Final rollback of transaction group crashes, ignore as we were able to extract", e);
                }
            }
        }

        private void RunTasks(List<ITask> tasks)
        {
            foreach (var task in tasks)
            {
                // Disabled tasks are logged and skipped, with no metrics message.
                if (task.IsEnabled() == false)
                {
                    log.InfoFormat("Skipped Task: {0}", task.Description);
                    continue;
                }
                log.InfoFormat("Start Task: {0}", task.Description);
                var description = task.Description;
                Stopwatch watch = Stopwatch.StartNew();
                TaskStatus status = TaskStatus.Completed;

                try
                {
                    task.Run();
                }
                catch
                {
                    status = TaskStatus.Error;
                    // The exception is rethrown after recording Error, so later tasks in the list
                    // do not run; the finally block still reports this task's metrics.
                    throw;
                }
                finally
                {
                    log.InfoFormat("End Task: {0}", task.Description);

                    // Get Task timings
                    var timingInfo = new ComplexFieldsStatusReportMsg
                    {
                        IsCollecToBDP = true,
                        BDPMessageType = "[[extractor-metrics]]:",
                        Message = "DSM_GenericInformation",
                        ComplexFieldProps = new Dictionary<string, object>()
                    };

                    var taskData = new Dictionary<string, string>();

                    // Requires every task to derive from AbstractTask; any other ITask would make
                    // this cast throw inside finally.
                    var at = (AbstractTask)task;
                    taskData["rvt-ClientIndex"] = at.Context.Options.ClientType.ToString();

                    // View counts are appended for the SVF and PDF tasks, for example "Export SVF
                    // For 3D Views. Views Count: 3".
                    if (task is SVFTask)
                    {
                        description += $" Views Count: {at.Context.Get3DViews().Count}";
                    }
                    else if (task is PDFTask)
                    {
                        description += $" Views Count: {at.Context.Get2DViews().Count}";
                    }

                    taskData["rvt-TaskName"] = description;
                    // The elapsed time is read here, in milliseconds, after the task has finished
                    // and the end line has been logged.
                    taskData["rvt-ElapsedTime"] = watch.ElapsedMilliseconds.ToString();
                    using (Process process = Process.GetCurrentProcess())
                    {
                        taskData["rvt-PeakPhysicalMemoryUsage"] = MemoryUtility.PeakMemoryUsageString(process);
                    }
                    // Status is sent as "completed" or "error" in lower case.
                    taskData["rvt-Status"] = status.ToString().ToLower();

                    timingInfo.ComplexFieldProps["rvt-TaskData"] = taskData;

                    task_OnPartStatusChanged(timingInfo);
                }
            }
        }
    }
}
