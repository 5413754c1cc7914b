// Replaces the maker's library ExtractorUtility (Autodesk.ExtractorUtility): ExceptionReporter, which tells the main
// process about an exception that the client handled and went on from.
using System;
using System.Collections.Generic;
using Autodesk.ExtractorUtility.Progress;

namespace Autodesk.ExtractorUtility
{
    public static class ExceptionReporter
    {
        // Raises MessageReporter.MessageReported with StatusReportMsg "DSM_ExceptionMessage", FileProps message,
        // exceptionType and exception (the exception's full text).
        public static void Report(string message, Exception ex)
        {
            MessageReporter.Report(MessageFactory.ToJson(new StatusReportMsg
            {
                Message = "DSM_ExceptionMessage",
                FileProps = new Dictionary<string, string>
                {
                    ["message"] = message,
                    ["exceptionType"] = ex?.GetType().FullName,
                    ["exception"] = ex?.ToString(),
                },
            }));
        }
    }
}
