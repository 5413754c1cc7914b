using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

// One job at a time, as on a service machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RevitExtractor.Tests
{
    /// <summary>
    /// One run of the main-process stand-in, and so of the clients, as the service starts them: the messages it
    /// printed, its exit code and the client's log.
    /// </summary>
    public sealed class Run
    {
        /// <summary>
        /// MainProcess.dll and the client are expected beside the test assembly.
        /// </summary>
        public static readonly string Bin = AppContext.BaseDirectory;
        /// <summary>
        /// Resolved against the build output folder, so it depends on how deep that folder sits
        /// below the stubs folder.
        /// </summary>
        public static readonly string Sample = Path.GetFullPath(Path.Combine(Bin, "../../../../../stubs/sample"));
        public static readonly string SampleRce = Path.Combine(Sample, "RCE");

        public List<JObject> Messages { get; } = new List<JObject>();
        public int ExitCode { get; private set; }
        public string Folder { get; private set; }

        /// <summary>A new folder holding the sample model (as "model.rvt", changed by edit) and an index.json.</summary>
        public static string Model(Action<JObject> edit = null, object index = null)
        {
            // Each run gets its own temporary folder, so the outputs and logs of different runs
            // never mix.
            var folder = Directory.CreateTempSubdirectory("rvtx").FullName;
            // The sample .rvt is JSON, so edits are changes to a JObject.
            var model = JObject.Parse(File.ReadAllText(Path.Combine(Sample, "sample.rvt")));
            edit?.Invoke(model);
            File.WriteAllText(Path.Combine(folder, "model.rvt"), model.ToString());
            // A given index replaces the sample's index.json entirely instead of merging with it.
            File.WriteAllText(Path.Combine(folder, "index.json"), index == null ? File.ReadAllText(Path.Combine(Sample, "index.json")) : JObject.FromObject(index).ToString());
            return Path.Combine(folder, "model.rvt");
        }

        public static Run Start(string model, int processes, params string[] options)
        {
            return Start(model, processes, new Dictionary<string, string>(), options);
        }

        public static Run Start(string model, int processes, IDictionary<string, string> environment, params string[] options)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(Bin, "MainProcess.dll"));
            start.ArgumentList.Add(model);
            start.ArgumentList.Add(processes.ToString());
            // The sample engine folder is added unless the caller names its own --rce.
            foreach (var option in options.Contains("--rce") ? options : options.Concat(new[] { "--rce", SampleRce }))
            {
                start.ArgumentList.Add(option);
            }
            foreach (var pair in environment)
            {
                start.Environment[pair.Key] = pair.Value;
            }
            var run = new Run { Folder = Path.GetDirectoryName(model) };
            using (var process = Process.Start(start))
            {
                // Standard error is read and dropped so the process cannot stall on a full error
                // pipe.
                process.ErrorDataReceived += (sender, e) => { };
                process.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        // Every stdout line must be JSON with "message" and "client". Any other
                        // line throws inside the handler.
                        var printed = JObject.Parse(e.Data);
                        var message = (JObject)printed["message"];
                        // The sender's client number goes into the message so tests can filter by
                        // process.
                        message["Client"] = printed["client"];
                        run.Messages.Add(message);
                    }
                };
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                // Two minutes. A hung run is killed along with its child processes before the
                // assertion fails.
                var ended = process.WaitForExit(120000);
                if (!ended)
                {
                    process.Kill(true);
                }
                Assert.True(ended, "the main process did not end");
                // The wait without a timeout also lets the asynchronous output handlers finish, so
                // Messages is complete on return.
                process.WaitForExit();
                // Exit codes are read as signed bytes: 254 becomes -2 and 253 becomes -3.
                run.ExitCode = unchecked((sbyte)process.ExitCode);
            }
            return run;
        }

        public string Output => Path.Combine(Folder, "output");

        public string Log => LogOf(0);

        public string LogOf(int client)
        {
            // Clients are numbered from 0, and Log is client 0's file.
            return File.ReadAllText(Path.Combine(Folder, $"RevitExtractor_Client_{client}.log"));
        }

        /// <summary>The element of a model file with that id.</summary>
        public static JObject Element(JObject model, int id)
        {
            // First throws if no element has that id.
            return (JObject)model["elements"].First(e => (int)e["id"] == id);
        }

        /// <summary>Adds elements, given as JSON, to a model file.</summary>
        public static void Add(JObject model, params string[] elements)
        {
            foreach (var element in elements)
            {
                ((JArray)model["elements"]).Add(JObject.Parse(element));
            }
        }

        /// <summary>
        /// Fails unless exactly one initial bubble message was sent.
        /// </summary>
        public JObject Bubble => (JObject)Assert.Single(Of("DSM_InitialBubbleInformation"))["FileProps"];

        /// <summary>The view information of the initial bubble ("view3ds" or "view2ds").</summary>
        public List<JObject> BubbleViews(string key)
        {
            return JArray.Parse((string)Bubble[key]).Cast<JObject>().ToList();
        }

        /// <summary>The view information that the tasks reported, by view name.</summary>
        public Dictionary<string, JObject> ViewInformation()
        {
            // ToDictionary throws if two reported views share a name.
            return Of("DSM_ViewInformation").Select(m => JObject.Parse((string)m["FileProps"]["value"])).ToDictionary(v => (string)v["ViewName"]);
        }

        /// <summary>The messages whose "Message" is the given one.</summary>
        public List<JObject> Of(string message)
        {
            return Messages.Where(m => (string)m["Message"] == message).ToList();
        }

        /// <summary>The names of the tasks whose [[extractor-metrics]] timing arrived, in order.</summary>
        public List<string> TaskTimings()
        {
            // Messages without task data are skipped, and the order is the order of arrival.
            return Messages.Select(m => m.SelectToken("ComplexFieldProps.rvt-TaskData.rvt-TaskName")).Where(t => t != null).Select(t => (string)t).ToList();
        }
    }
}
