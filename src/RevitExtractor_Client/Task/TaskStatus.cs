namespace Autodesk.RevitExtractor.Task
{
    /// <summary>
    /// used to decide whether the background process successfully completed, failed, or is canceled by the user
    /// </summary>
    public enum TaskStatus
    {
        /// <summary>
        /// Declared first, so zero and default(TaskStatus) mean Completed.
        /// </summary>
        Completed,
        Error,
        Canceled
    }
}
