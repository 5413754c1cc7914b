/*
 * Runs the extractor client as a separate process, mostly through the Run helper, and checks its
 * exit codes, the typed messages it emits, its task timings and the files left in the output
 * folder. Each test builds a model with Run.Model, may change the model folder or pass switches
 * and environment values to Run.Start, then inspects the returned run. Error exits are compared
 * with ErrorCodes values cast to a signed byte. ReadGzJson decodes the gzipped object id list that
 * --propdb runs write.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.ExtractorUtility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitExtractor.Tests
{
    public class StartTests
    {
        [Fact]
        public void NoArgumentEndsWithMinusTwoAndDoesNothing()
        {
            // Starts the client with dotnet directly instead of Run.Start, so that no model or
            // switches are passed at all.
            var start = new ProcessStartInfo("dotnet", Path.Combine(Run.Bin, "RevitExtractor_Client.dll")) { RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                // Both redirected streams are read to the end before waiting, so the test sees
                // everything the process printed; the empty result shows nothing is printed on
                // either stream.
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // The exit code is cast to sbyte because a negative exit can come back as its
                // unsigned byte value: 254 becomes -2.
                Assert.Equal(-2, unchecked((sbyte)process.ExitCode));
                Assert.Equal("", output);
            }
        }

        [Fact]
        public void MissingRevitCoreEngineIsReportedWithMinusThree()
        {
            // The --rce path points at a folder that does not exist, so the engine cannot be
            // found.
            var run = Run.Start(Run.Model(), 1, "--rce", "/nonexistent/RCE");

            Assert.Equal(-3, run.ExitCode);
            var error = Assert.Single(run.Of("DSM_ErrorMessage"));
            Assert.Equal("MissingRevitCoreEngine", (string)error["Code"]);
        }

        [Fact]
        public void MissingModelIsReportedWithItsCode()
        {
            // Uses a file name that is never created in the prepared model's folder, so the seed
            // model is missing.
            var model = Path.Combine(Path.GetDirectoryName(Run.Model()), "missing.rvt");
            var run = Run.Start(model, 1);

            Assert.Equal((sbyte)ErrorCodes.MissingSeedRVTFile, run.ExitCode);
            Assert.Equal("MissingSeedRVTFile", (string)Assert.Single(run.Of("DSM_ErrorMessage"))["Code"]);
        }

        [Fact]
        public void SampleRunsTheBubbleTasksAfterCleaningTheOutput()
        {
            var model = Run.Model();
            // A stale file left in the output folder lets the test show that --cleanoutput empties
            // the folder before the run.
            var stale = Path.Combine(Path.GetDirectoryName(model), "output", "stale.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(stale));
            File.WriteAllText(stale, "from an earlier run");

            var run = Run.Start(model, 1, "--cleanoutput");

            Assert.Equal(0, run.ExitCode);
            // Timings must appear in exactly this order: links are resolved before the initial
            // bubble, and sub-bubbles come last.
            Assert.Equal(new[] { "Resolve the link files.", "Create initial bubble json file.", "Create sub-bubble json files" }, run.TaskTimings());
            Assert.Single(run.Of("DSM_InitialBubbleInformation"));
            Assert.True(File.Exists(Path.Combine(run.Output, "bubble.json")));
            Assert.False(File.Exists(stale));
        }

        [Fact]
        public void DebugClientDoesNotWaitForTheBubble()
        {
            var model = Run.Model();
            // a folder where bubble.json would be: the main process cannot write it
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(model), "output", "bubble.json"));

            var run = Run.Start(model, 1, "--debugclient");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Create sub-bubble json files", run.TaskTimings());
        }

        [Fact]
        public void BubbleNotWrittenInTimeEndsWithTimeout()
        {
            var model = Run.Model();
            // A directory named bubble.json blocks the bubble file, and a timeout value of 1 ends
            // the wait early.
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(model), "output", "bubble.json"));

            var run = Run.Start(model, 1, new Dictionary<string, string> { ["EXTRACTOR_CreateInitialBubbleTimeout"] = "1" });

            Assert.Equal((sbyte)ErrorCodes.Timeout, run.ExitCode);
            var error = Assert.Single(run.Of("DSM_ErrorMessage"));
            Assert.Equal("TIMEOUT", (string)error["Code"]);
            // A timeout stops the run before the sub-bubble task, so that timing must be absent.
            Assert.DoesNotContain("Create sub-bubble json files", run.TaskTimings());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MaterialLibraryFolderComesFromRevitIni(bool complete)
        {
            var model = Run.Model();
            var folder = Path.GetDirectoryName(model);
            var rce = Directory.CreateDirectory(Path.Combine(folder, "RCE")).FullName;
            // Revit.ini names the library version Lib1, which is looked up as a folder under the
            // MatLibRoot given below.
            File.WriteAllText(Path.Combine(rce, "Revit.ini"), "[Graphics]\nMaterialLibraryVersion=Lib1\n");
            var library = Directory.CreateDirectory(Path.Combine(folder, "matlib", "Lib1")).FullName;
            File.WriteAllText(Path.Combine(library, "assetlibrary_base.adsklib"), "");
            // The library counts as complete only when the .fbm folder sits beside the .adsklib
            // file; otherwise the log should say none.
            if (complete)
            {
                Directory.CreateDirectory(Path.Combine(library, "assetlibrary_base.fbm"));
            }

            var run = Run.Start(model, 1, new Dictionary<string, string> { ["MatLibRoot"] = Path.Combine(folder, "matlib") }, "--rce", rce);

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Material library: " + (complete ? library : "none"), run.Log);
        }
    
        [Fact]
        public void FailuresOfTheFirstCommitAreProcessedAndTheRunGoesOn()
        {
            // Element 20 gets a warning and element 21 a resolvable error, both raised by the
            // model's first commit.
            var model = Run.Model(m => m["failures"] = JArray.FromObject(new object[]
            {
                new { severity = "Warning", description = "Walls overlap", elementIds = new[] { 20 } },
                new { severity = "Error", description = "Wall cannot be joined", elementIds = new[] { 21 }, resolvable = true },
            }));

            var run = Run.Start(model, 1, "--propdb");

            Assert.Equal(0, run.ExitCode);
            var ids = ReadGzJson(Path.Combine(run.Output, "Resource", "objects_ids.json.gz")).Select(t => t.ToString()).ToList();
            // External ids end in the element id as eight hex digits: 0x14 is 20, which stays, and
            // 0x15 is 21, which is expected to be gone.
            Assert.Contains(ids, id => id.EndsWith("-00000014"));
            Assert.DoesNotContain(ids, id => id.EndsWith("-00000015"));
        }

        [Fact]
        public void DocumentCorruptionRollsTheTransactionBack()
        {
            // A DocumentCorruption failure on element 22 (0x16) should be logged and rolled back,
            // not abort the run.
            var model = Run.Model(m => m["failures"] = JArray.FromObject(new[]
            {
                new { severity = "DocumentCorruption", description = "Corrupt wall geometry", elementIds = new[] { 22 } },
            }));

            var run = Run.Start(model, 1, "--propdb");

            Assert.Equal(0, run.ExitCode);
            Assert.Matches("ERROR .*FailuresProcessor - Corrupt wall geometry", run.Log);
            Assert.Contains(ReadGzJson(Path.Combine(run.Output, "Resource", "objects_ids.json.gz")), t => t.ToString().EndsWith("-00000016"));
            Assert.True(File.Exists(Path.Combine(run.Output, "bubble.json")));
        }

        /// <summary>
        /// Opens a gzip file, decompresses it and parses the whole text as one JSON array.
        /// Disposing the reader also closes the underlying streams.
        /// </summary>
        internal static JArray ReadGzJson(string path)
        {
            using (var reader = new StreamReader(new GZipStream(File.OpenRead(path), CompressionMode.Decompress)))
            {
                return JArray.Parse(reader.ReadToEnd());
            }
        }
    }
}
