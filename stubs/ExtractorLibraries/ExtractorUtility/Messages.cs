// Replaces the maker's library ExtractorUtility (Autodesk.ExtractorUtility): the messages exchanged with the main process
// and MessageFactory, which writes them as one-line JSON ({...public properties, "MessageType": "<class name>",
// "ClientType": <client index>}) and reads them back into the right class.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ExtractorToolkitInterop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.ExtractorUtility
{
    public abstract class Message
    {
    }

    public class StatusReportMsg : Message
    {
        public string Message { get; set; }
        public string Code { get; set; }
        public ErrorCodes ErrorCode { get; set; }
        public Dictionary<string, string> FileProps { get; set; }
        public string BDPMessageType { get; set; }
        public bool IsCollecToBDP { get; set; }
    }

    public class ComplexFieldsStatusReportMsg : StatusReportMsg
    {
        public Dictionary<string, object> ComplexFieldProps { get; set; }
    }

    // Client 0 (the property database writer) tells the other clients whether the database is ready.
    public class DBTaskObjectIDsMsg : Message
    {
        public DBTaskObjectIDsMsg(bool ready)
        {
            this.ready = ready;
        }

        public bool ready { get; set; }
    }

    // A 2D worker's map view unique id -> unique ids of the elements the view shows, for client 0's database.
    public class ViewableIdMsg : Message
    {
        public Dictionary<string, List<string>> ViewUniqueIdElemUniqueIdsMap { get; set; }
    }

    public class Export2DFailedNotification : Message
    {
    }

    public class Export2DTimeoutNotification : Message
    {
    }

    public class FileReadyMessage : Message
    {
        public List<string> Files { get; } = new List<string>();
    }

    public static class MessageFactory
    {
        // Client index written into every message.
        public static int ClientType { get; set; }

        private static readonly Dictionary<string, Type> messageTypes = typeof(Message).Assembly.GetTypes()
            .Where(t => t.Namespace == typeof(Message).Namespace && typeof(Message).IsAssignableFrom(t) && !t.IsAbstract)
            .ToDictionary(t => t.Name);

        public static string ToJson(Message message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }
            var obj = JObject.FromObject(message);
            obj["MessageType"] = message.GetType().Name;
            obj["ClientType"] = ClientType;
            return obj.ToString(Formatting.None);
        }

        // The message of the class named by "MessageType"; null for invalid JSON or an unknown type.
        public static Message FromJson(string json)
        {
            try
            {
                var obj = JObject.Parse(json);
                var typeName = (string)obj["MessageType"];
                if (typeName == null || !messageTypes.TryGetValue(typeName, out var type))
                {
                    return null;
                }
                return (Message)obj.ToObject(type);
            }
            catch (JsonException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public static Message Error(Exception ex, ErrorCodes code)
        {
            return Error(ex?.Message, code);
        }

        public static Message ErrorWithStackTraceHashCode(Exception ex, ErrorCodes code)
        {
            var msg = Error(ex?.Message, code);
            msg.FileProps["stackTraceHashCode"] = StableHash(ex?.StackTrace ?? string.Empty).ToString();
            return msg;
        }

        public static StatusReportMsg Error(string message, ErrorCodes code)
        {
            var nodeMessage = new GeometryNodeMessage(GeometryNodeMessageType.Error, code, message);
            return new StatusReportMsg
            {
                Message = "DSM_ErrorMessage",
                Code = code.ToString(),
                ErrorCode = code,
                FileProps = new Dictionary<string, string> { ["value"] = GeometryNodeMessage.JSONStringify(nodeMessage) },
            };
        }

        public static StatusReportMsg PartComplete(string path, Dictionary<string, string> fileProps)
        {
            var props = fileProps == null ? new Dictionary<string, string>() : new Dictionary<string, string>(fileProps);
            props["path"] = path;
            return new StatusReportMsg { Message = "DSM_PartComplete", FileProps = props };
        }

        // FNV-1a over the UTF-8 bytes: the same stack trace gives the same number in every process
        // (string.GetHashCode is randomised per process).
        private static uint StableHash(string text)
        {
            uint hash = 2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(text))
            {
                hash = (hash ^ b) * 16777619;
            }
            return hash;
        }
    }
}
