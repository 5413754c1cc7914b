/*
 * Runs the extractor end to end through Run.Start, with sign-in credentials as environment
 * variables and an index.json built by Index, and checks the AIM export path. With the Production
 * environment and one process, the client resolves links, exports properties to AIM, and writes
 * aimReport.json and an AECDM bubble message that points at it. A null project id makes the report
 * and the metrics show failure. The LocalFile environment falls back to the normal bubble tasks.
 * With three processes, only client 0 does the AIM export.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ExtractorUtility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitExtractor.Tests
{
    public class AimTests
    {
        // The sign-in needs a client id and secret; any will do.
        private static readonly Dictionary<string, string> Credentials = new Dictionary<string, string> { ["EXTRACTOR_CredentialKey"] = "client", ["EXTRACTOR_CredentialSecret"] = "secret" };

        /// <summary>
        /// Builds the anonymous object that Run.Model serializes into index.json. Only the project
        /// id varies between tests, and null is how AimServiceErrorIsReported gets a failed export.
        /// </summary>
        private static object Index(string projectId = "proj1")
        {
            return new { PropertyDbStorageType = "SQLite_SVF2", HubId = "hub1", ProjectId = projectId, ModelIds = new { Production = "model1" }, LineageUrn = "urn:lineage", VersionUrn = "urn:version:1", Region = "EMEA" };
        }

        [Fact]
        public void AimExportWritesTheReportAndTheAecdmBubble()
        {
            // With one process, a single client runs every task, including the AIM export and the
            // AECDM bubble.
            var run = Run.Start(Run.Model(index: Index()), 1, Credentials, "--env", "Production");

            Assert.Equal(0, run.ExitCode);
            // The AIM path replaces the normal bubble tasks; compare the task list checked in
            // LocalFileRunsTheNormalTasks.
            Assert.Equal(new[] { "Resolve the link files.", "Export properties to AIM.", "Create AECDM bubble json files" }, run.TaskTimings());
            var path = Path.Combine(run.Output, "Resource", "aimReport.json");
            var report = JObject.Parse(File.ReadAllText(path));
            // A tuple checks several report fields in one assertion, and a failure shows all of
            // them at once.
            Assert.Equal((true, "proj1", "model1", 0), ((bool)report["success"], (string)report["projectId"], (string)report["modelId"], (int)report["errorCode"]));
            // The sample model gives 3 walls and 1 door in the report's per-category counts.
            Assert.Equal((3, 1), ((int)report["aimExportMetrics"]["rvtMetrics"]["genericComponentMetrics"]["Walls"], (int)report["aimExportMetrics"]["rvtMetrics"]["genericComponentMetrics"]["Doors"]));
            Assert.Contains(run.Of("DSM_PartComplete"), m => (string)m["FileProps"]["path"] == path);
            // Single with a predicate fails if more than one message carries AIM export metrics,
            // so the metrics must be sent exactly once.
            var metrics = run.Messages.Select(m => m.SelectToken("ComplexFieldProps.aim-ExportMetrics")).Single(t => t != null);
            // The metrics repeat HubId, Region and LineageUrn from the index, and their snapshot
            // id must match the one written in the report.
            Assert.Equal(("Success", "hub1", "EMEA", "urn:lineage", (string)report["snapshotId"]), ((string)metrics["aim-Result"], (string)metrics["aim-AccountId"], (string)metrics["aim-Region"], (string)metrics["aim-UrnLineage"], (string)metrics["aim-SnapshotId"]));
            // Counts in the metrics are strings, unlike the integer counts in the report.
            Assert.Equal("3", (string)metrics["aim-RvtWallsCount"]);
            var bubble = (JObject)Assert.Single(run.Of("DSM__AECDMBubbleInformation"))["FileProps"];
            // AECDM-Resource is itself a JSON string. Its single InfoList entry names the report
            // file as BubbleURN.
            Assert.Equal(path, (string)JObject.Parse((string)bubble["AECDM-Resource"])["InfoList"].Single()["BubbleURN"]);
        }

        [Fact]
        public void AimServiceErrorIsReported()
        {
            // JObject.FromObject writes the null ProjectId into index.json as a JSON null.
            var run = Run.Start(Run.Model(index: Index(projectId: null)), 1, Credentials, "--env", "Production");

            var report = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Resource", "aimReport.json")));
            Assert.False((bool)report["success"]);
            Assert.NotEqual(0, (int)report["errorCode"]);
            Assert.Contains(run.Messages, m => (int?)m["ErrorCode"] == (int)ErrorCodes.InvalidResult);
            // A failed export still sends exactly one metrics message, with the result Failure.
            Assert.Equal("Failure", (string)run.Messages.Select(m => m.SelectToken("ComplexFieldProps.aim-ExportMetrics.aim-Result")).Single(t => t != null));
        }

        [Fact]
        public void LocalFileRunsTheNormalTasks()
        {
            // No credentials are passed here. LocalFile runs the same index through the normal
            // bubble tasks instead of AIM.
            var run = Run.Start(Run.Model(index: Index()), 1, "--env", "LocalFile");

            Assert.Equal(new[] { "Resolve the link files.", "Create initial bubble json file.", "Create sub-bubble json files" }, run.TaskTimings());
        }

        [Fact]
        public void SeveralProcessesLeaveTheAimExportToTheTranslator()
        {
            var run = Run.Start(Run.Model(index: Index()), 3, Credentials, "--env", "Production");

            Assert.Equal(0, run.ExitCode);
            // Groups the task timing messages by the Client number that Run.Start copies into each
            // message. Each client keeps its task names in arrival order.
            var timings = run.Messages.Where(m => m.SelectToken("ComplexFieldProps.rvt-TaskData") != null).GroupBy(m => (int)m["Client"])
                .ToDictionary(g => g.Key, g => g.Select(m => (string)m.SelectToken("ComplexFieldProps.rvt-TaskData.rvt-TaskName")).ToArray());
            // Only client 0 exports to AIM; clients 1 and 2 only resolve links.
            Assert.Equal(new[] { "Resolve the link files.", "Export properties to AIM." }, timings[0]);
            Assert.Equal(new[] { "Resolve the link files." }, timings[1]);
            Assert.Equal(new[] { "Resolve the link files." }, timings[2]);
        }
    }
}
