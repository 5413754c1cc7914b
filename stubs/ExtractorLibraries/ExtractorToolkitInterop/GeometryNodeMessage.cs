// Replaces the maker's library ExtractorToolkitInterop: the error messages attached to views and sent to the main process,
// and ExceptionMessageBuilder.
using System;
using System.Text;
using Autodesk.ExtractorUtility;
using Newtonsoft.Json;

namespace ExtractorToolkitInterop
{
    public enum GeometryNodeMessageType
    {
        Error,
    }

    // Type and code of a message, with its arguments (view name, file name, description ...).
    public class GeometryNodeMessage
    {
        public GeometryNodeMessage(GeometryNodeMessageType type, ErrorCodes code, params string[] args)
        {
            Type = type;
            Code = code;
            Args = args ?? new string[0];
        }

        public GeometryNodeMessageType Type { get; set; }
        public ErrorCodes Code { get; set; }
        public string[] Args { get; set; }

        public static string JSONStringify(GeometryNodeMessage message)
        {
            return JsonConvert.SerializeObject(message);
        }
    }

    public static class ExceptionMessageBuilder
    {
        // "<text>: <ExceptionType>: <message>", followed by " ---> <InnerType>: <message>" for each inner exception.
        public static string CreateMessage(string text, Exception ex)
        {
            var sb = new StringBuilder(text ?? string.Empty);
            for (var e = ex; e != null; e = e.InnerException)
            {
                sb.Append(e == ex ? ": " : " ---> ").Append(e.GetType().Name).Append(": ").Append(e.Message);
            }
            return sb.ToString();
        }
    }
}
