/*
 * Checks the property database that one client writes with --propdb: the gzip JSON files and
 * model.sdb under Resource, and the type, unit context, flags and precision stored for the wall's
 * attributes. It also covers values resolved from external servers and the messages sent along the
 * way. Other tests cover a category left out for some saved versions, and the extended and post
 * property databases, each reported as a resource group. Properties reads one entity's attributes
 * from a SQLite database through the entity-attribute-value tables; LinkTests reuses it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ExtractorUtility;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitExtractor.Tests
{
    public class PropertyDbTests
    {
        /// <summary>
        /// External id of element 20; the suffix 14 is 20 in hexadecimal.
        /// </summary>
        private const string Wall20 = "6f1c3e1a-2b4d-4c8e-9a7f-0d5e2b3c4a10-00000014";
        /// <summary>
        /// Id of an external server that the test registers in the model; the Elbow's parameter
        /// refers to it.
        /// </summary>
        private const string Server = "5c0ad4b9-8d33-4a5e-9f2c-1a2b3c4d5e6f";

        [Fact]
        public void PropertyDatabaseHoldsWhatThePropertyProviderMakes()
        {
            var model = Run.Model(m =>
            {
                // Registers the server under its service name, so the Elbow's pressure drop value
                // can be resolved to the server's name.
                m["externalServers"] = JObject.Parse("{'DuctFittingAndAccessoryPressureDropService':[{'id':'" + Server + "','name':'Coefficient'}]}");
                // Adds two duct fittings and a link. Elbow names the registered server and has a
                // <None> note. Broken elbow names no server. The link type has a relative path
                // with one instance.
                Run.Add(m,
                    "{'id':31,'class':'FamilyInstance','name':'Elbow','category':-2008010,'levelId':1,'parameters':[{'builtIn':'DUCT_FITTING_AND_ACCESSORY_PRESSURE_DROP','value':'" + Server + "'},{'name':'Note','value':'<None>'}]}",
                    "{'id':32,'class':'FamilyInstance','name':'Broken elbow','category':-2008010,'levelId':1,'parameters':[{'builtIn':'DUCT_FITTING_AND_ACCESSORY_PRESSURE_DROP','value':'no server'}]}",
                    "{'id':95,'class':'RevitLinkType','name':'link.rvt','path':'link.rvt','pathType':'Relative'}",
                    "{'id':96,'class':'RevitLinkInstance','name':'link.rvt','typeId':95}");
            });
            var link = Path.Combine(Path.GetDirectoryName(model), "link.rvt");
            // A copy of the sample sits at the link's relative saved path, so the link loads and
            // is reported.
            File.Copy(Path.Combine(Run.Sample, "sample.rvt"), link);

            var run = Run.Start(model, 1, "--propdb");

            Assert.Equal(0, run.ExitCode);
            var resource = Path.Combine(run.Output, "Resource");
            // Each of the five gzip JSON files must exist; the file name is the assertion message
            // on failure.
            foreach (var file in new[] { "objects_ids", "objects_attrs", "objects_vals", "objects_avs", "objects_offs" })
            {
                Assert.True(File.Exists(Path.Combine(resource, file + ".json.gz")), file);
            }
            var wall = Properties(Path.Combine(resource, "model.sdb"), Wall20);
            // A tuple checks the height's data type, unit context, precision and flags in one
            // assertion.
            Assert.Equal((3L, "autodesk.unit.unit:millimeters-1.0.1", 1L, 0L), (wall["Unconnected Height"].Type, wall["Unconnected Height"].Context, wall["Unconnected Height"].Precision, wall["Unconnected Height"].Flags));
            Assert.Equal(3048.0, (double)wall["Unconnected Height"].Value);
            Assert.Equal((1L, 1L), (wall["Room Bounding"].Type, (long)wall["Room Bounding"].Value));
            Assert.Equal("hyperlink", wall["Product Page"].Context);
            Assert.Equal("Generic - 200mm", wall["Family Name"].Value);
            // Only bit 1 of the flags is checked for Type Mark and Description, and bit 8 for
            // Length, so other bits may vary.
            Assert.Equal(("W1", 1L), (wall["Type Mark"].Value, wall["Type Mark"].Flags & 1));
            Assert.Equal(("Generic wall, 200 mm", 1L), (wall["Description"].Value, wall["Description"].Flags & 1));
            Assert.Equal(8L, wall["Length"].Flags & 8);
            // The suffix 1f is 31 in hexadecimal, the Elbow added above.
            var elbow = Properties(Path.Combine(resource, "model.sdb"), "6f1c3e1a-2b4d-4c8e-9a7f-0d5e2b3c4a10-0000001f");
            // The pressure drop shows the server's name, not the server id stored in the
            // parameter.
            Assert.Equal("Coefficient", elbow["Pressure Drop"].Value);
            // A parameter value of <None> is stored as an empty string.
            Assert.Equal("", elbow["Note"].Value);

            // At least one message carries, as its Message text, a JSON object with an elements
            // field.
            Assert.Contains(run.Messages, m => (string)m["Message"] != null && ((string)m["Message"]).StartsWith("{") && JObject.Parse((string)m["Message"])["elements"] != null);
            Assert.Contains(run.Messages, m => m.SelectToken("ComplexFieldProps.pdb-ExportMetrics") != null);
            // Broken elbow names no registered server, so it gives exactly one export error, and
            // that message starts with its id, 32.
            var failure = Assert.Single(run.Messages, m => (int?)m["ErrorCode"] == (int)ErrorCodes.ExportInfomation_Failed);
            Assert.StartsWith("32: ", (string)failure["Message"]);
            // A FileReadyMessage lists objects_ids.json.gz as its first file.
            Assert.Contains(run.Messages, m => (string)m["MessageType"] == "FileReadyMessage" && (string)m["Files"][0] == Path.Combine(resource, "objects_ids.json.gz"));
            var linked = Assert.Single(run.Messages, m => m.SelectToken("ComplexFieldProps.rvt-LinkedModelData") != null).SelectToken("ComplexFieldProps.rvt-LinkedModelData");
            // The linked model's data gives its file name and its size in bytes, as a string.
            Assert.Equal(("link.rvt", new FileInfo(link).Length.ToString()), ((string)linked["rvt-ModelName"], (string)linked["rvt-ModelSize"]));
        }

        [Theory]
        [InlineData("2024", false)]
        [InlineData("2026", true)]
        public void ExcludedCategoriesAreLeftOutForTheVersionsConfigured(string savedVersion, bool kept)
        {
            // Element 33, in a category that is left out only for some saved versions.
            var model = Run.Model(m => Run.Add(m, "{'id':33,'class':'Element','name':'Excluded','category':-2009663,'levelId':1}"));

            // The saved version decides the outcome: with 2024 the element is left out, and with
            // 2026 it is kept.
            var run = Run.Start(model, 1, "--propdb", "--fileSavedVersion", savedVersion);

            var ids = StartTests.ReadGzJson(Path.Combine(run.Output, "Resource", "objects_ids.json.gz")).Select(t => t.ToString()).ToList();
            Assert.Contains(Wall20, ids);
            // The suffix 21 is 33 in hexadecimal, the element added above.
            Assert.Equal(kept, ids.Contains("6f1c3e1a-2b4d-4c8e-9a7f-0d5e2b3c4a10-00000021"));
        }

        [Fact]
        public void ExtendedPropertyDatabaseIsASubBubbleResource()
        {
            var model = Run.Model(index: new { GenerateExtendedPropertyDB = true });

            var run = Run.Start(model, 1, "--propdb");

            var extended = Path.Combine(run.Output, "Extended");
            Assert.True(File.Exists(Path.Combine(extended, "extended_properties.sdb")));
            // The extended database has the same tables, so Properties can read it; it holds a
            // name of Basic Wall for the wall.
            Assert.Equal("Basic Wall", Properties(Path.Combine(extended, "extended_properties.sdb"), Wall20)["name"].Value);
            // The extended folder is the only resource group, and it holds a single info entry
            // with the extended database role.
            var group = Assert.Single(ResourceGroups(run));
            Assert.Equal(extended, (string)group["DirectoryPath"]);
            Assert.Equal("Autodesk.AEC.ExtendedPropertyDatabase", (string)Assert.Single(group["InfoList"])["Role"]);
        }

        [Fact]
        public void PostPropertyDatabaseRewritesTheFilesAndIsASubBubbleResource()
        {
            var run = Run.Start(Run.Model(), 1, "--propdb", "--postpropdb");

            var resource = Path.Combine(run.Output, "Resource");
            Assert.Contains("Export property database for viewable ids.", run.TaskTimings());
            // The post step removes its temp_pdb_files staging folder after rewriting the files.
            Assert.False(Directory.Exists(Path.Combine(resource, "temp_pdb_files")));
            Assert.Contains(Wall20, StartTests.ReadGzJson(Path.Combine(resource, "objects_ids.json.gz")).Select(t => t.ToString()));
            Assert.True(File.Exists(Path.Combine(resource, "objects_vals.json.gz")));
            // Here the only group points at Resource itself, with the property database role.
            var group = Assert.Single(ResourceGroups(run));
            Assert.Equal(resource, (string)group["DirectoryPath"]);
            Assert.Equal("Autodesk.CloudPlatform.PropertyDatabase", (string)Assert.Single(group["InfoList"])["Role"]);
        }

        private static List<JObject> ResourceGroups(Run run)
        {
            // Each group's value is a JSON string, parsed here into an object.
            return run.Of("DSM_DocumentResource_GROUP").Select(m => JObject.Parse((string)m["FileProps"]["value"])).ToList();
        }

        /// <summary>
        /// One row of the joined tables: the value and its attribute's data type, type context,
        /// flags and display precision.
        /// </summary>
        internal record Property(object Value, long Type, string Context, long Flags, long Precision);

        /// <summary>The properties of an entity of a property database, by attribute name.</summary>
        internal static Dictionary<string, Property> Properties(string database, string externalId)
        {
            using (var connection = new SqliteConnection("Data Source=" + database))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // Joins the entity-attribute-value rows to the id, attribute and value tables for
                // the one external id given.
                command.CommandText = "SELECT a.name, v.value, a.data_type, a.data_type_context, a.flags, a.display_precision FROM _objects_eav e " +
                    "JOIN _objects_id i ON i.id = e.entity_id JOIN _objects_attr a ON a.id = e.attribute_id JOIN _objects_val v ON v.id = e.value_id WHERE i.external_id = $id";
                command.Parameters.AddWithValue("$id", externalId);
                var result = new Dictionary<string, Property>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A later row with the same attribute name overwrites the earlier one.
                        // Only the context may be NULL, which is kept as null; the other columns
                        // are read as non-null.
                        result[reader.GetString(0)] = new Property(reader.GetValue(1), reader.GetInt64(2), reader.IsDBNull(3) ? null : reader.GetString(3), reader.GetInt64(4), reader.GetInt64(5));
                    }
                }
                // An unknown external id gives an empty dictionary, so indexing a missing
                // attribute then throws KeyNotFoundException.
                return result;
            }
        }
    }
}
