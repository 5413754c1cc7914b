/*
 * Checks the view exports end to end, each run through Run.Start on a fresh copy of the sample:
 * SVF of the 3D view, DWFX, PDF and DWG of the 2D views, and IFC of the whole model. Each test
 * reads the reported messages, such as PartComplete, ViewInformation and DocumentResource groups,
 * and then opens the files those messages point at. It also ties geometry back to the property
 * database. SVF dbIds must be positions in objects_ids.json.gz, and ViewableIn queries model.sdb
 * for an element's viewable_in values. A failure is forced by placing a file where an output
 * folder has to be created.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ExtractorUtility;
using ExtractorToolkitInterop;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitExtractor.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Common prefix of the sample's external ids. Tests append a two-character suffix such as
        /// "14" to name one element.
        /// </summary>
        private const string Uid = "6f1c3e1a-2b4d-4c8e-9a7f-0d5e2b3c4a10-000000";

        [Fact]
        public void SvfOfTheThreeDViewHoldsTheDbIdsOfWhatItShows()
        {
            var run = Run.Start(Run.Model(), 1, "--svf", "--propdb");

            // The id list exists only because --propdb is passed; it is compared with the SVF
            // dbIds below.
            var ids = StartTests.ReadGzJson(Path.Combine(run.Output, "Resource", "objects_ids.json.gz")).Select(t => t.ToString()).ToList();
            var info = run.ViewInformation()["{3D}"];
            Assert.Equal((int)GeometryNodeStatus.Success, (int)info["Status"]);
            var svf = JObject.Parse(File.ReadAllText((string)info["FilePath"]));
            // Stripping the prefix leaves the suffixes of the four elements that the 3D view
            // shows. Sorting makes the comparison independent of export order.
            Assert.Equal(new[] { "14", "15", "16", "1e" }, svf["objects"].Select(o => ((string)o["externalId"]).Substring(Uid.Length)).OrderBy(id => id));
            // Each SVF object's dbId must equal the position of its external id in
            // objects_ids.json.gz. IndexOf gives -1 for an id missing from the list, so a missing
            // id also fails here.
            Assert.All(svf["objects"], o => Assert.Equal(ids.IndexOf((string)o["externalId"]), (int)o["dbId"]));
            // Exactly one PartComplete names the 3D SVF, and its path must match the FilePath in
            // the view information.
            Assert.Single(run.Of("DSM_PartComplete"), m => (string)m["FileProps"]["Svf"] == "3D" && (string)m["FileProps"]["path"] == (string)info["FilePath"]);
            Assert.Contains(run.Of("DSM_Progress"), m => (string)m["FileProps"]["receiver"] == "SVFTask");
        }

        [Fact]
        public void SvfExportThatFailsGivesTheViewErrorAndStatusFailed()
        {
            var model = Run.Model();
            // a file where the staging folders of the 3D views would be
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(model), "output", "Resource"));
            // Because a file now takes that name under Resource, the 3D view's staging folder
            // cannot be created, and the export of that view fails.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(model), "output", "Resource", "ThreeD"), "");

            var run = Run.Start(model, 1, "--svf", "--propdb");

            Assert.Equal((int)GeometryNodeStatus.Failed, (int)run.ViewInformation()["{3D}"]["Status"]);
            Assert.Contains(run.Of("DSM_InternalErrorMessage"), m => (int)JObject.Parse((string)m["FileProps"]["value"])["Code"] == (int)ErrorCodes.EXPORTER_EXPORT_3DVIEW_ERROR);
            // No SVF part may be reported for a view that failed.
            Assert.DoesNotContain(run.Of("DSM_PartComplete"), m => m["FileProps"]["Svf"] != null);
        }

        [Fact]
        public void DwfxOfEachTwoDViewGivesItsViewableIds()
        {
            // Asking for Low raster quality makes the log record the change from High, which is
            // checked at the end.
            var run = Run.Start(Run.Model(), 1, "--dwfx", "--propdb", "--rasterImageType", "Low");

            // In a DWFX run, only the two 2D views report view information; the 3D view does not.
            Assert.Equal(new[] { "Level 1", "A101 - Plan" }, run.ViewInformation().Keys);
            var files = Parts(run, "DWFX");
            // Each view gets its own folder under Resource, named by view type and view name, with
            // a dwfx subfolder inside.
            Assert.Equal(new[] { Path.Combine(run.Output, "Resource", "FloorPlan", "Level 1", "dwfx", "Level 1.dwfx"), Path.Combine(run.Output, "Resource", "DrawingSheet", "A101 - Plan", "dwfx", "A101 - Plan.dwfx") }, files);
            Assert.All(files, file => Assert.True(File.Exists(file)));
            // Element 14 is viewable in two ids, sorted by the ORDER BY in ViewableIn. Element 16
            // appears in neither 2D view, so its list is empty.
            Assert.Equal(new[] { Uid + "3d", Uid + "46" }, ViewableIn(run, "14"));
            Assert.Empty(ViewableIn(run, "16"));
            Assert.Contains("Raster quality changed from High to Low", run.Log);
        }

        [Fact]
        public void PdfOfEachTwoDViewGivesItsViewableIds()
        {
            // Only F2D is set in this index, to false, and the format comes from --pdf.
            var run = Run.Start(Run.Model(index: new { F2D = false }), 1, "--pdf", "--propdb");

            var files = Parts(run, "PDF");
            Assert.Equal(new[] { "Level 1.pdf", "A101 - Plan.pdf" }, files.Select(Path.GetFileName));
            // In this verbatim pattern, \\\( matches a backslash followed by a parenthesis, as
            // escaped in PDF text. The check runs on the sheet's file, files[1], which must carry
            // region 0 of Level 1 with its units and transform.
            Assert.Matches(@"Region 0 of view Level 1 \\\(viewport 71\\\): .* UNITS=mm, VP=\[0.01 0 0 0 0.01 0 0 0 0.01 1.25 0.85 0\]", File.ReadAllText(files[1]));
            Assert.Equal(new[] { Uid + "3d", Uid + "46" }, ViewableIn(run, "14"));
        }

        [Theory]
        [InlineData("Fine", "Fine")]
        [InlineData("Nope", "Standard")]
        public void DwgOfEachTwoDViewWithTheNamedOrActiveSettings(string asked, string used)
        {
            // Adds a second, inactive DWG setting named Fine. Asking for Fine uses it by name.
            // Asking for Nope matches nothing, so the active Standard setting is used.
            var model = Run.Model(m => ((JArray)m["dwgExportSettings"]).Add(JObject.Parse("{'name':'Fine','active':false}")),
                new { ExportFormats = new { dwg = true }, ExportOptions = new { DWGExportOption = asked } });

            var run = Run.Start(model, 1);

            // DWG parts are picked by file extension rather than by a FileProps key.
            var files = run.Of("DSM_PartComplete").Select(m => (string)m["FileProps"]["path"]).Where(p => p.EndsWith(".dwg")).ToList();
            Assert.Equal(new[] { "Level 1.dwg", "A101 - Plan.dwg" }, files.Select(Path.GetFileName));
            // Each written DWG is read as JSON, and its settings field must name the settings that
            // were used.
            Assert.All(files, file => Assert.Equal(used, (string)JObject.Parse(File.ReadAllText(file))["settings"]));
            // Each DWG's folder must be reported as a document resource group, in the same order
            // as the parts.
            Assert.Equal(files.Select(Path.GetDirectoryName), run.Of("DSM_DocumentResource_GROUP").Select(m => (string)JObject.Parse((string)m["FileProps"]["value"])["DirectoryPath"]));
            // The log mentions the missing settings only when the asked name was not found.
            Assert.Equal(asked != used, run.Log.Contains("Cannot find the DWG export settings: Nope"));
        }

        [Fact]
        public void IfcOfTheModelIsWrittenAndReported()
        {
            // IFC is switched on through ExportFormats in the index, not by a command-line option.
            var run = Run.Start(Run.Model(index: new { ExportFormats = new { ifc = true } }), 1);

            var ifc = Path.Combine(run.Output, "ifc", "model.ifc");
            // The IFC file is read as JSON and must list the external id of element 14 among its
            // elements.
            Assert.Contains(Uid + "14", JObject.Parse(File.ReadAllText(ifc))["elements"].Select(e => (string)e));
            // This passes when exactly one IFC part has that path.
            Assert.Single(Parts(run, "IFC"), ifc);
            // The IFC folder must be the run's only document resource group.
            Assert.Equal(Path.GetDirectoryName(ifc), (string)JObject.Parse((string)Assert.Single(run.Of("DSM_DocumentResource_GROUP"))["FileProps"]["value"])["DirectoryPath"]);
        }

        /// <summary>
        /// Paths of the PartComplete messages whose FileProps carry the given kind key, such as
        /// DWFX or PDF, in arrival order.
        /// </summary>
        private static List<string> Parts(Run run, string kind)
        {
            return run.Of("DSM_PartComplete").Where(m => m["FileProps"][kind] != null).Select(m => (string)m["FileProps"]["path"]).ToList();
        }

        /// <summary>The views an element of the sample is viewable in, from the property database.</summary>
        private static List<string> ViewableIn(Run run, string element)
        {
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(run.Output, "Resource", "model.sdb")))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // Joins the entity-attribute-value rows to the id, attribute and value tables to
                // get each viewable_in value of the element. ORDER BY makes the list order stable
                // for comparison.
                command.CommandText = "SELECT v.value FROM _objects_eav e JOIN _objects_id i ON i.id = e.entity_id JOIN _objects_attr a ON a.id = e.attribute_id " +
                    "JOIN _objects_val v ON v.id = e.value_id WHERE i.external_id = $id AND a.name = 'viewable_in' ORDER BY v.value";
                command.Parameters.AddWithValue("$id", Uid + element);
                var result = new List<string>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(reader.GetString(0));
                    }
                }
                // An element with no viewable_in rows gives an empty list, not an error, which the
                // check on element 16 relies on.
                return result;
            }
        }
    }
}
