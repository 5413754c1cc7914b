/*
 * Covers linked models and 2D views split across several clients. The first tests run on models
 * whose RevitLinkType elements point to missing places, and check which links are found, reloaded
 * or reported as errors; DefinedXref only describes the references. The multi-process tests check
 * that client 0 builds the property database and tells the other clients when it is ready. Clients
 * 1 and 2 each export one 2D view and send back its viewable ids, and further tests cover a client
 * with no result and a database that fails. The last test drives ExtractionStatus directly over a
 * named pipe.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.ExtractorUtility;
using Autodesk.RevitExtractor;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitExtractor.Tests
{
    public class LinkTests
    {
        [Fact]
        public void LinksNotAtTheirSavedPathAreFoundAndReloaded()
        {
            var model = Run.Model(m =>
            {
                // Each entry is a link type id, a saved path and a path type. Relative paths point
                // under a missing folder, and absolute ones point to a nonexistent root.
                var links = new[] { ("91", "missing/linkA.rvt", "Relative"), ("92", "missing/linkB.rvt", "Relative"), ("93", "/nonexistent/linkC.rvt", "Absolute"),
                    ("94", "missing/linkD.rvt", "Relative"), ("97", "/nonexistent/linkE.rvt", "Absolute") };
                foreach (var (id, path, type) in links)
                {
                    // The instance id is the type id with 1 in front, so type 91 gets instance
                    // 191.
                    Run.Add(m, $"{{'id':{id},'class':'RevitLinkType','name':'{Path.GetFileName(path)}','path':'{path}','pathType':'{type}'}}", $"{{'id':1{id},'class':'RevitLinkInstance','typeId':{id}}}");
                }
                // linkF is an unloaded external resource with no saved path, yet it must still
                // load from the copy beside the host.
                Run.Add(m, "{'id':98,'class':'RevitLinkType','name':'linkF.rvt','externalResource':true,'unloaded':true}", "{'id':198,'class':'RevitLinkInstance','typeId':98}");
            });
            var host = Path.GetDirectoryName(model);
            var root = Directory.CreateTempSubdirectory("root").FullName;
            // Places copies away from their saved paths. linkA goes in a host subfolder, linkB
            // under the root passed as --outdirRoot, a renamed linkC_old beside the host, and
            // linkF beside the host. linkD gets no copy at all.
            foreach (var link in new[] { Path.Combine(host, "sub", "linkA.rvt"), Path.Combine(root, "deep", "linkB.rvt"), Path.Combine(host, "linkC_old.rvt"), Path.Combine(host, "linkF.rvt") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(link));
                File.Copy(Path.Combine(Run.Sample, "sample.rvt"), link);
            }
            // linkE exists under its name but is not a model, so it is found and then fails to
            // reload.
            File.WriteAllText(Path.Combine(host, "linkE.rvt"), "not a model");

            var run = Run.Start(model, 1, "--propdb", "--outdirRoot", root);

            Assert.Equal(0, run.ExitCode);
            var loaded = run.Messages.Select(m => m.SelectToken("ComplexFieldProps.rvt-LinkedModelData.rvt-ModelName")).Where(t => t != null).Select(t => (string)t);
            // Sorting makes the check independent of load order. The third link is reported under
            // the name of the file that was found, linkC_old.rvt.
            Assert.Equal(new[] { "linkA.rvt", "linkB.rvt", "linkC_old.rvt", "linkF.rvt" }, loaded.OrderBy(n => n));
            var errors = run.Of("DSM_ErrorMessage").Select(m => JObject.Parse((string)m["FileProps"]["value"])).ToList();
            // Exactly these two errors, in this order: linkD is missing and linkE fails to reload.
            // Each error carries the file name as its first argument.
            Assert.Equal(new[] { ((int)ErrorCodes.RevitSdk_Linkmissing_Exception, "linkD.rvt"), ((int)ErrorCodes.RevitSdk_Linkfailedtoreload_Exception, "linkE.rvt") },
                errors.Select(e => ((int)e["Code"], (string)e["Args"][0])));
        }

        [Fact]
        public void DefinedXrefReportsTheReferencesWithoutConverting()
        {
            var model = Run.Model(m => Run.Add(m, "{'id':91,'class':'RevitLinkType','name':'linkA.rvt','path':'linkA.rvt','pathType':'Relative'}"),
                new { GenerateXref = true, DefinedXref = true });

            var run = Run.Start(model, 1);

            Assert.Equal(0, run.ExitCode);
            // The description is a JSON array string with a single entry. The link has no copy, so
            // its status is Missing.
            var xref = (JObject)JArray.Parse((string)Assert.Single(run.Of("DSM_DesignXREFDescription"))["FileProps"]["value"]).Single();
            Assert.Equal(("linkA.rvt", "RevitLink", "Missing"), ((string)xref["name"], (string)xref["type"], (string)xref["status"]));
            // In this mode no task sends a timing, because nothing is converted.
            Assert.Empty(run.TaskTimings());
        }

        [Theory]
        [InlineData("--dwfx", true)]
        [InlineData("--pdf", false)]
        public void TwoDClientsShareTheViewsAndTheTranslatorSavesTheirViewableIds(string format, bool f2d)
        {
            // Three processes: client 0 writes the bubble and the property database, and clients 1
            // and 2 take the 2D views.
            var run = Run.Start(Run.Model(index: new { F2D = f2d }), 3, format, "--propdb", "--postpropdb", "--svf");

            Assert.Equal(0, run.ExitCode);
            Assert.Single(run.Of("DSM_InitialBubbleInformation"), m => (int)m["Client"] == 0);
            // Client 0 announces the object ids of the property database with ready set to true.
            Assert.Contains(run.Messages, m => (int)m["Client"] == 0 && (string)m["MessageType"] == "DBTaskObjectIDsMsg" && (bool)m["ready"]);
            // ToDictionary throws if a view is reported twice, so this also checks that no two
            // clients export the same view.
            var parts = run.Of("DSM_PartComplete").Where(m => m["FileProps"][f2d ? "DWFX" : "PDF"] != null).ToDictionary(m => Path.GetFileNameWithoutExtension((string)m["FileProps"]["path"]), m => (int)m["Client"]);
            // Level 1 goes to client 1 and the sheet to client 2.
            Assert.Equal(new Dictionary<string, int> { ["Level 1"] = 1, ["A101 - Plan"] = 2 }, parts);
            Assert.Equal(new[] { 1, 2 }, run.Messages.Where(m => (string)m["MessageType"] == "ViewableIdMsg").Select(m => (int)m["Client"]).OrderBy(c => c));
            // The client 0 log sums up what came back from clients 1 and 2: two viewable id
            // messages, and no timeouts or exceptions.
            Assert.Contains("Result: ViewableIdMsgCnt = 2; TimeoutMsgCnt = 0; ExceptionMsgCnt = 0", run.Log);
            // The wall's properties must include viewable_in, which the post property database
            // step adds from the returned ids.
            var wall = PropertyDbTests.Properties(Path.Combine(run.Output, "Resource", "model.sdb"), "6f1c3e1a-2b4d-4c8e-9a7f-0d5e2b3c4a10-00000014");
            Assert.Contains("viewable_in", wall.Keys);
            if (!f2d)
            {
                var pdf = run.Of("DSM_PartComplete").Select(m => (string)m["FileProps"]["path"]).First(p => p.EndsWith("Level 1.pdf"));
                // In the PDF, element 20 must carry a positive number in quotes. [1-9][0-9]*
                // excludes 0 and leading zeros.
                Assert.Matches("Element 20 \\S+: \"[1-9][0-9]*\"", File.ReadAllText(pdf));
            }
        }

        [Fact]
        public void WorkerWithoutTwoDResultLetsTheTranslatorFinish()
        {
            // With two processes and no 2D format, client 1 has no view result. Its exception
            // message still counts, so client 0 can finish.
            var run = Run.Start(Run.Model(), 2, "--propdb", "--postpropdb");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Result: ViewableIdMsgCnt = 0; TimeoutMsgCnt = 0; ExceptionMsgCnt = 1", run.Log);
        }

        [Fact]
        public void PropertyDatabaseThatFailsStopsTheTwoDClients()
        {
            var model = Run.Model();
            // a folder where the database file would be
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(model), "output", "Resource", "model.sdb"));

            // Three processes, so two 2D clients are waiting on the database.
            var run = Run.Start(model, 3, "--dwfx", "--propdb", "--postpropdb");

            // Because the database cannot be written, client 0 announces it with ready set to
            // false.
            Assert.Contains(run.Messages, m => (int)m["Client"] == 0 && (string)m["MessageType"] == "DBTaskObjectIDsMsg" && !(bool)m["ready"]);
            Assert.Contains(run.Messages, m => (int?)m["ErrorCode"] == (int)ErrorCodes.Export_Database_Failed);
            // Both 2D clients log that they abort, and no DWFX part is reported.
            Assert.All(new[] { 1, 2 }, client => Assert.Contains("Property DB not ready, abort 2D view extraction", run.LogOf(client)));
            Assert.DoesNotContain(run.Of("DSM_PartComplete"), m => m["FileProps"]["DWFX"] != null);
        }

        [Fact]
        public async System.Threading.Tasks.Task TranslatorCountsFailedAndTimedOutClientsAsDone()
        {
            // Options for three processes, built as from a command line naming the sample model;
            // this means two other clients are expected.
            var options = ConvertionOptions.BuildFrom(new[] { Path.Combine(Run.Sample, "sample.rvt"), "3" });
            var name = "RevitExtractor.Tests." + Path.GetRandomFileName();
            // The test plays the other end of the pipe. The server's name is Config.IpcPipeScope
            // plus the name given to IPCClient.
            using (var server = new NamedPipeServerStream(Config.IpcPipeScope + name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                // The wait for a connection starts before the client is created, so that the
                // client's connect is not missed.
                var connected = server.WaitForConnectionAsync();
                using (var client = new IPCClient(name))
                {
                    await connected;
                    var status = new ExtractionStatus(options, client);
                    // Each notification is written as one "\n"-ended line and flushed at once, so
                    // the client reads it straight away.
                    var writer = new StreamWriter(server) { AutoFlush = true, NewLine = "\n" };
                    writer.WriteLine(MessageFactory.ToJson(new Export2DFailedNotification()));
                    var completed = status.AdditionalClientsCompleted;
                    // After one failure notification, AdditionalClientsCompleted must still be
                    // pending after 500 ms, since one of the two other clients has not answered.
                    Assert.NotSame(completed, await System.Threading.Tasks.Task.WhenAny(completed, System.Threading.Tasks.Task.Delay(500)));
                    writer.WriteLine(MessageFactory.ToJson(new Export2DTimeoutNotification()));

                    // A timeout notification from the second client completes it within 5 seconds.
                    Assert.Same(completed, await System.Threading.Tasks.Task.WhenAny(completed, System.Threading.Tasks.Task.Delay(5000)));
                    // The summary counts the timeout and the failure separately.
                    Assert.Equal("ViewableIdMsgCnt = 0; TimeoutMsgCnt = 1; ExceptionMsgCnt = 1", (await completed).ToString());
                    // Neither notification marks the property database as ready.
                    Assert.False(status.PropertyDBReady.IsCompleted);
                }
            }
        }
    }
}
