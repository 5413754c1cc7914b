// Replaces the maker's library ExtractorUtility (Autodesk.ExtractorUtility.Progress): progress and message reporting.
// Everything is turned into message JSON and raised through static events; Program sends it over the pipe.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.ExtractorUtility.Progress
{
    // Marks a task whose progress is reported (its type name goes into the progress message).
    public interface IProgressReceiver
    {
    }

    public static class ProgressReporter
    {
        public static event Action<string> ProgressReported;

        public static void ReportMessage(Message message)
        {
            ProgressReported?.Invoke(MessageFactory.ToJson(message));
        }

        // A log-like line for the main process: StatusReportMsg "DSM_ProgressMessage" with FileProps level and text.
        public static void ReportMessage(string level, string text)
        {
            ReportMessage(new StatusReportMsg
            {
                Message = "DSM_ProgressMessage",
                FileProps = new Dictionary<string, string> { ["level"] = level, ["text"] = text },
            });
        }
    }

    // Progress of one piece of work of a receiver: Set(fraction 0..1) reports StatusReportMsg "DSM_Progress" with FileProps
    // percent (0..100) and receiver (the receiver's type name).
    public class Progress
    {
        private readonly IProgressReceiver receiver;

        public Progress(IProgressReceiver receiver)
        {
            this.receiver = receiver;
        }

        public void Set(double fraction)
        {
            var percent = Math.Max(0.0, Math.Min(1.0, fraction)) * 100.0;
            ProgressReporter.ReportMessage(new StatusReportMsg
            {
                Message = "DSM_Progress",
                FileProps = new Dictionary<string, string>
                {
                    ["percent"] = percent.ToString("0.#", CultureInfo.InvariantCulture),
                    ["receiver"] = receiver?.GetType().Name,
                },
            });
        }
    }

    public static class MessageReporter
    {
        public static event Action<string> MessageReported;

        internal static void Report(string json)
        {
            MessageReported?.Invoke(json);
        }
    }
}
