// Stand-in for the model-derivative service's main process: serves one named pipe per RevitExtractor_Client, starts the
// clients, prints their messages as JSON lines, writes bubble.json and relays the messages the clients exchange. A worker
// (client index > 0) that ends without its 2D result is reported to client 0 as timed out (it reported TIMEOUT) or failed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Autodesk.ExtractorUtility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MainProcess
{
    static class Program
    {
        static readonly object stdoutLock = new object();
        static readonly object stderrLock = new object();
        static NamedPipeServerStream[] servers;
        static StreamWriter[] writers;
        static object[] writeLocks;
        static TaskCompletionSource<bool>[] connected;
        static bool[] sent2DResult;
        static bool[] timedOut;
        static string outdir;

        static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[1], out var count) || count < 1)
            {
                Console.Error.WriteLine("usage: MainProcess <model> <processCount> [client options]");
                return -2;
            }
            var modelFolder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
            outdir = Path.GetFullPath(OptionValue(args, "--outdir") ?? Path.Combine(modelFolder, "output"));
            var clientDll = Environment.GetEnvironmentVariable("EXTRACTOR_ClientPath")
                ?? Path.Combine(AppContext.BaseDirectory, "RevitExtractor_Client.dll");
            var scope = Environment.ProcessId + "_";

            servers = new NamedPipeServerStream[count];
            writers = new StreamWriter[count];
            writeLocks = new object[count];
            connected = new TaskCompletionSource<bool>[count];
            sent2DResult = new bool[count];
            timedOut = new bool[count];
            var clients = new Process[count];
            var servings = new Task[count];
            for (int i = 0; i < count; i++)
            {
                var pipeName = scope + string.Format(ConvertionOptions.IPC_PIPE_TEMPLATE, i);
                servers[i] = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                writeLocks[i] = new object();
                connected[i] = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            for (int i = 0; i < count; i++)
            {
                clients[i] = StartClient(clientDll, args, i, scope);
                var index = i;
                servings[i] = Task.Run(() =>
                {
                    Serve(index, clients[index]);
                    if (index != 0 && !sent2DResult[index])
                    {
                        Log($"client {index} ended without its 2D result");
                        Send(0, MessageFactory.ToJson(timedOut[index] ? new Export2DTimeoutNotification() : new Export2DFailedNotification()));
                    }
                });
            }
            foreach (var client in clients)
            {
                client.WaitForExit();
            }
            Task.WaitAll(servings);
            return clients[0].ExitCode;
        }

        static string OptionValue(string[] args, string name)
        {
            for (int i = 2; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        static Process StartClient(string clientDll, string[] args, int index, string scope)
        {
            var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(clientDll);
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.ArgumentList.Add("--clientType");
            info.ArgumentList.Add(index.ToString());
            info.Environment["EXTRACTOR_IpcPipeScope"] = scope;
            var process = new Process { StartInfo = info };
            DataReceivedEventHandler forward = (s, e) =>
            {
                if (e.Data != null)
                {
                    lock (stderrLock)
                    {
                        Console.Error.WriteLine($"[client {index}] {e.Data}");
                    }
                }
            };
            process.OutputDataReceived += forward;
            process.ErrorDataReceived += forward;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        static void Serve(int index, Process client)
        {
            var server = servers[index];
            var connection = server.WaitForConnectionAsync();
            Task.WaitAny(connection, client.WaitForExitAsync());
            Task.WaitAny(new Task[] { connection }, 1000);
            if (connection.Status != TaskStatus.RanToCompletion)
            {
                connected[index].TrySetResult(false);
                Log($"client {index} exited without connecting to its pipe");
                server.Dispose();
                return;
            }
            writers[index] = new StreamWriter(server, new UTF8Encoding(false)) { NewLine = "\n" };
            connected[index].TrySetResult(true);
            try
            {
                using (var reader = new StreamReader(server, new UTF8Encoding(false)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        try
                        {
                            Handle(index, line);
                        }
                        catch (Exception ex) when (!(ex is IOException))
                        {
                            Log($"could not handle a message of client {index}: {ex.Message}");
                        }
                    }
                }
            }
            catch (IOException)
            {
                // the client closed its end
            }
            lock (writeLocks[index])
            {
                writers[index] = null;
            }
        }

        static void Log(string text)
        {
            lock (stderrLock)
            {
                Console.Error.WriteLine("[MainProcess] " + text);
            }
        }

        static void Handle(int index, string line)
        {
            if (line.Length == 0)
            {
                return;
            }
            JToken message;
            try
            {
                message = JObject.Parse(line);
            }
            catch (JsonException)
            {
                message = new JValue(line);
            }
            var output = new JObject { ["client"] = index, ["message"] = message };
            lock (stdoutLock)
            {
                Console.Out.WriteLine(output.ToString(Formatting.None));
                Console.Out.Flush();
            }

            var msg = MessageFactory.FromJson(line);
            if (msg is StatusReportMsg status && status.Message == "DSM_InitialBubbleInformation")
            {
                var bubble = JObject.FromObject(status.FileProps ?? new Dictionary<string, string>());
                try
                {
                    Directory.CreateDirectory(outdir);
                    File.WriteAllText(Path.Combine(outdir, "bubble.json"), bubble.ToString(Formatting.Indented));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Log("cannot write bubble.json: " + ex.Message);
                }
            }
            else if (msg is DBTaskObjectIDsMsg && index == 0)
            {
                for (int i = 1; i < servers.Length; i++)
                {
                    Send(i, line);
                }
            }
            else if ((msg is ViewableIdMsg || msg is Export2DFailedNotification || msg is Export2DTimeoutNotification) && index != 0)
            {
                sent2DResult[index] = true;
                Send(0, line);
            }
            if (msg is StatusReportMsg error && error.Message == "DSM_ErrorMessage" && error.ErrorCode == ErrorCodes.Timeout)
            {
                timedOut[index] = true;
            }
        }

        static void Send(int index, string line)
        {
            if (!connected[index].Task.Result)
            {
                return;
            }
            lock (writeLocks[index])
            {
                try
                {
                    writers[index]?.Write(line + "\n");
                    writers[index]?.Flush();
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    Log($"could not relay to client {index}: {ex.Message}");
                }
            }
        }
    }
}
