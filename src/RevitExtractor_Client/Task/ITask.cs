using System.Collections.Generic;
using Autodesk.ExtractorUtility;

namespace Autodesk.RevitExtractor.Task
{
    public delegate void PartCompleteDelegate(string path, Dictionary<string, string> fileProps);

    public delegate void PartStatusChanged(StatusReportMsg msg);

    /// <summary>
    /// One extraction step that TaskManager runs when it is enabled.
    /// </summary>
    public interface ITask
    {
        string Description { get; }

        event PartCompleteDelegate OnPartComplete;

        event PartStatusChanged OnPartStatusChanged;

        bool IsEnabled();

        void Run();
    }
}
