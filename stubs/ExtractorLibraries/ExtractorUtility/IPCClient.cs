// Replaces the maker's library ExtractorUtility (Autodesk.ExtractorUtility): IPCClient, the client end of the main
// process's named pipe. Pipe name = Config.IpcPipeScope + the given name; UTF-8 text, one JSON message per line both ways.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using log4net;

namespace Autodesk.ExtractorUtility
{
    public class IPCClient : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(IPCClient));

        private readonly NamedPipeClientStream pipe;
        private readonly StreamWriter writer;
        private readonly StreamReader reader;
        private readonly BlockingCollection<Outgoing> queue = new BlockingCollection<Outgoing>();
        private readonly Thread writerThread;
        private readonly Thread readerThread;
        private readonly object sendLock = new object();
        private bool disposed;

        private sealed class Outgoing
        {
            public string Line;
            public ManualResetEventSlim Written;   // set once written (sync sends only)
        }

        // Connects at once; throws (TimeoutException, IOException) when the server is not there within Config.IpcConnectTimeout seconds.
        public IPCClient(string pipeName)
        {
            var fullName = Config.IpcPipeScope + pipeName;
            pipe = new NamedPipeClientStream(".", fullName, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(Config.IpcConnectTimeout * 1000);
            var utf8 = new UTF8Encoding(false);
            writer = new StreamWriter(pipe, utf8) { NewLine = "\n", AutoFlush = false };
            reader = new StreamReader(pipe, utf8);
            writerThread = new Thread(WriteLoop) { IsBackground = true, Name = "IPCClient writer" };
            readerThread = new Thread(ReadLoop) { IsBackground = true, Name = "IPCClient reader" };
            writerThread.Start();
            readerThread.Start();
            log.DebugFormat("Connected to pipe {0}", fullName);
        }

        // Raised on the reader thread for each line the server sends.
        public event EventHandler<string> OnMessageReceived;

        // Queues the message (asAsync) or writes and flushes it before returning; either way after the messages queued before.
        public void SendMessage(string json, bool asAsync = true)
        {
            if (asAsync)
            {
                Enqueue(new Outgoing { Line = OneLine(json) });
            }
            else
            {
                SendMessageSync(json);
            }
        }

        public void SendMessageSync(string json)
        {
            using (var written = new ManualResetEventSlim(false))
            {
                if (Enqueue(new Outgoing { Line = OneLine(json), Written = written }))
                {
                    written.Wait();
                }
            }
        }

        // Writes out what is queued, then closes the pipe.
        public void Dispose()
        {
            lock (sendLock)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                queue.CompleteAdding();
            }
            writerThread.Join();
            try
            {
                pipe.Dispose();
            }
            catch (Exception ex)
            {
                log.Warn("Error closing the pipe", ex);
            }
        }

        private bool Enqueue(Outgoing item)
        {
            lock (sendLock)
            {
                if (disposed)
                {
                    log.WarnFormat("Message dropped, the pipe is closed: {0}", item.Line);
                    return false;
                }
                queue.Add(item);
                return true;
            }
        }

        private static string OneLine(string json)
        {
            return (json ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        }

        private void WriteLoop()
        {
            var broken = false;
            foreach (var item in queue.GetConsumingEnumerable())
            {
                if (!broken)
                {
                    try
                    {
                        writer.WriteLine(item.Line);
                        if (item.Written != null || queue.Count == 0)
                        {
                            writer.Flush();
                        }
                    }
                    catch (Exception ex)
                    {
                        broken = true;
                        log.Error("Failed to write to the pipe; further messages are dropped", ex);
                    }
                }
                item.Written?.Set();
            }
            if (!broken)
            {
                try
                {
                    writer.Flush();
                }
                catch (Exception ex)
                {
                    log.Warn("Failed to flush the pipe", ex);
                }
            }
        }

        private void ReadLoop()
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    try
                    {
                        OnMessageReceived?.Invoke(this, line);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error handling a message from the main process: " + line, ex);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                log.Debug("Pipe reader stopped: " + ex.Message);
            }
        }
    }
}
