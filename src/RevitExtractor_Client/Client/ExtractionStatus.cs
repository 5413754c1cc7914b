/*
 * Tracks the messages the main process sends to this client over IPC and turns them into two
 * awaitable results. Each incoming JSON message is parsed and then dispatched. An object-ids
 * message completes PropertyDBReady with its ready flag. Viewable-id, timeout and failure
 * notifications from the other export processes are counted in one shared AdditionalClientsResult.
 * Once those counts reach one less than the configured process count, AdditionalClientsCompleted
 * is completed with that result. Callers await the two Task properties, and the handler is
 * attached in the constructor, so messages are handled from construction onward.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.ExtractorUtility;
using log4net;

namespace Autodesk.RevitExtractor
{
    public class ExtractionStatus
    {

        /// <summary>
        /// Accumulates the replies from the other export processes: one counter per message kind,
        /// plus the viewable maps carried by the viewable-id messages.
        /// </summary>
        public class AdditionalClientsResult
        {
            public int ViewableIdMsgCnt { get; set; }
            public int TimeoutMsgCnt { get; set; }
            public int ExceptionMsgCnt { get; set; }
            public IList<Dictionary<string,List<string>>> ListOfViewableMaps 
            { 
                get
                {
                    // The map list is added to and read under the same lock, because messages may
                    // arrive on a different thread from the reader.
                    lock (listOfViewableMapsLock)
                        return listOfViewableMaps.AsReadOnly();
                }
            }

            internal void AddViewableMaps(Dictionary<string, List<string>> map)
            {
                lock (listOfViewableMapsLock)
                    listOfViewableMaps.Add(map);
            }
            public override string ToString()
            {
                return $"ViewableIdMsgCnt = {ViewableIdMsgCnt}; TimeoutMsgCnt = {TimeoutMsgCnt}; ExceptionMsgCnt = {ExceptionMsgCnt}";
            }
            /// <summary>
            /// Guards listOfViewableMaps only; the counters are plain properties.
            /// </summary>
            readonly object listOfViewableMapsLock = new object();

            //list items - maps for each command context
            readonly List<Dictionary<string, List<string>>> listOfViewableMaps = new List<Dictionary<string, List<string>>>();
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(ExtractionStatus));
        private readonly Autodesk.ExtractorUtility.ConvertionOptions options;
        private readonly ExtractionStatus.AdditionalClientsResult additionalClientsResult = new ExtractionStatus.AdditionalClientsResult();

        /// <summary>
        /// Each completion source can complete only once, and TrySetResult returns false on any
        /// later attempt, which the handler logs as an error.
        /// </summary>
        private readonly TaskCompletionSource<bool> promisePropertyDBReady = new TaskCompletionSource<bool>();
        private readonly TaskCompletionSource<ExtractionStatus.AdditionalClientsResult> promiseAdditionalClientsCompleted = new TaskCompletionSource<ExtractionStatus.AdditionalClientsResult>();


        public ExtractionStatus(Autodesk.ExtractorUtility.ConvertionOptions options, Autodesk.ExtractorUtility.IPCClient ipcClient)
        {
            this.options = options;
            IPCClient = ipcClient;
            PropertyDBReady = promisePropertyDBReady.Task;
            AdditionalClientsCompleted = promiseAdditionalClientsCompleted.Task;
            // Subscribing here routes every later IPC message through
            // OnMainProcessMessageReceived.
            ipcClient.OnMessageReceived += OnMainProcessMessageReceived;
        }

        public IPCClient IPCClient { get; }
        public Task<bool> PropertyDBReady { get; }
        public Task<AdditionalClientsResult> AdditionalClientsCompleted { get; }

        private void OnMainProcessMessageReceived(object sender, string jsonMsg)
        {
            var message = MessageFactory.FromJson(jsonMsg);

            if (message is null)
            {
                Log.Error("Failed to process message from main process. Can't convert to a known format. JSON message: " + jsonMsg);
                return;
            }

            //Handle and ignore unknown messages
            var handled = ProcessObjectIdsMessage(message);

            if (!handled)
            {
                //Process additional client messages
                handled = ProcessViewableIdMessage(message);
                // The short-circuit || stops at the first handler that accepts the message, so
                // each message is counted under at most one kind.
                handled = handled || ProcessExport2DTimeoutNotification(message);
                handled = handled || ProcessExport2DFailedNotification(message);

                //check if completed
                var addClnRes = additionalClientsResult;
                // The check runs after every other message, handled or not. With ProcessNum = 4,
                // it fires once three replies of any mix have arrived, for example two viewable-id
                // messages and one timeout. Any further message repeats the check and logs the
                // failed TrySetResult.
                if ((addClnRes.ViewableIdMsgCnt + addClnRes.TimeoutMsgCnt + addClnRes.ExceptionMsgCnt) >= (options.ProcessNum - 1))
                {
                    // The result is the live shared object, so counts and maps that arrive after
                    // completion still show up in it.
                    if (!promiseAdditionalClientsCompleted.TrySetResult(addClnRes))
                        Log.Error($"Failed to set internal flag after '{message.GetType()}' message received.");
                }
            }

            if (!handled)
                Log.Warn("Unhandled message from main client: '$" + jsonMsg + "'");

        }

        private bool ProcessObjectIdsMessage(Message message)
        {
            if (message is DBTaskObjectIDsMsg objectIdsMessage)
            {
                Log.Debug("Process object ids message");

                // A second object-ids message cannot change the result; its ready value is ignored
                // and an error is logged.
                if (!promisePropertyDBReady.TrySetResult(objectIdsMessage.ready))
                    Log.Error($"Failed to set internal flag after '{message.GetType()}' message received.");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts a timeout reported by another export process toward the completion threshold.
        /// </summary>
        public bool ProcessExport2DTimeoutNotification(Message message)
        {
            if (message is Export2DTimeoutNotification)
            {
                Log.Debug("Process timeout message");
                additionalClientsResult.TimeoutMsgCnt++;
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Counts a failure reported by another export process toward the completion threshold.
        /// </summary>
        public bool ProcessExport2DFailedNotification(Message message)
        {
            if (message is Export2DFailedNotification)
            {
                Log.Debug("Process exception message");
                additionalClientsResult.ExceptionMsgCnt++;
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Counts the reply and keeps its map from view unique ids to element unique ids.
        /// </summary>
        public bool ProcessViewableIdMessage(Message message)
        {
            if (message is ViewableIdMsg viewableIdMsg)
            {
                Log.Debug("Process viewable id message");
                additionalClientsResult.ViewableIdMsgCnt++;
                additionalClientsResult.AddViewableMaps(viewableIdMsg.ViewUniqueIdElemUniqueIdsMap);
                return true;
            }

            return false;
        }
    }
}
