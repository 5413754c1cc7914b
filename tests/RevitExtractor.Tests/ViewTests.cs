/*
 * Checks which 3D and 2D views the extractor exports and what it records for them in the bubble,
 * the view information and the typed messages. Tests edit the sample model through Run.Model
 * callbacks: they remove, add or change elements, store a view selection or pass an index object.
 * Then they run with export switches and read results through helpers such as BubbleViews, Of and
 * ViewInformation. ShownWalls opens a view's exported file and returns which of the wall elements
 * 20 to 22 it holds. External ids are the SampleGuid, a dash and the element id as eight hex
 * digits.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitExtractor.Tests
{
    public class ViewTests
    {
        private const string SampleGuid = "6f1c3e1a-2b4d-4c8e-9a7f-0d5e2b3c4a10";

        [Fact]
        public void ThreeDViewIsCreatedWhenTheModelHasNone()
        {
            var model = Run.Model(m =>
            {
                // Element 60 is the model's own {3D} view. Removing it leaves no 3D view, and the
                // added View3D named 3D takes that name, so the created view is expected as 3D 1.
                Run.Element(m, 60).Remove();
                Run.Add(m, "{'id':62,'class':'View3D','name':'3D','typeId':50}");
            });

            var run = Run.Start(model, 1, "--svf", "--dwfx", "--propdb", "--aecModelData");

            Assert.Equal(0, run.ExitCode);
            var view3d = Assert.Single(run.BubbleViews("view3ds"));
            Assert.Equal("3D 1", (string)view3d["ViewName"]);
            // exported in the Realistic style that the new view was given: with appearance materials
            Assert.True((bool)JObject.Parse(File.ReadAllText((string)view3d["FilePath"]))["appearanceMaterials"]);
            Assert.Equal(new[] { "Level 1", "A101 - Plan" }, run.BubbleViews("view2ds").Select(v => (string)v["ViewName"]));
            var bubble = run.Bubble;
            Assert.Equal(Path.Combine(run.Output, "preview.png"), (string)bubble["modelThumbnailPath"]);
            Assert.Equal(Path.Combine(run.Output, "Resource", "model.sdb"), (string)bubble["databasePath"]);
            Assert.Equal(Path.Combine(run.Output, "Resource", "AECModelData.json"), (string)bubble["aecModelDataPath"]);
            // selfDocumentIdentity is a JSON string inside the bubble, so it is parsed again
            // before reading the save count.
            Assert.Equal(7, (int)JObject.Parse((string)bubble["selfDocumentIdentity"])["RevitNumberOfSaves"]);
            // Among the GenericInformation messages, only the one whose FileProps carries
            // rvt-ExportedSheets holds the export counts: one 3D view, two 2D views and one sheet.
            var counts = run.Of("DSM_GenericInformation").Select(m => m["FileProps"]).Single(p => p.HasValues && p["rvt-ExportedSheets"] != null);
            Assert.Equal(new[] { "1", "2", "1" }, new[] { "rvt-Exported3DView", "rvt-Exported2DViews", "rvt-ExportedSheets" }.Select(k => (string)counts[k]));
        }

        [Fact]
        public void ExistingThreeDViewIsUsedWithItsActiveSectionBox()
        {
            var model = Run.Model(m =>
            {
                Run.Element(m, 60)["sectionBoxActive"] = true;
                Run.Element(m, 60)["sectionBox"] = JObject.Parse("{'min':[0,0,0],'max':[10,20,30],'transform':{'origin':[1,2,3]}}");
            });

            var run = Run.Start(model, 1, "--svf");

            var view3d = Assert.Single(run.BubbleViews("view3ds"));
            Assert.Equal("{3D}", (string)view3d["ViewName"]);
            // The section box comes out as min then max, flattened to six numbers.
            Assert.Equal(new[] { 0.0, 0, 0, 10, 20, 30 }, view3d["SectionBox"].ToObject<double[]>());
            // The transform is a 16-value matrix with the translation in positions 12 to 14. The
            // origin 1, 2, 3 set above lands there, and the rest is identity.
            Assert.Equal(new[] { 1.0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 1, 2, 3, 1 }, view3d["SectionBoxTransform"].ToObject<double[]>());
        }

        [Fact]
        public void StoredSelectionGivesOnlyTheSelectedViewsWithTheirSets()
        {
            // The stored selection names the {3D} view (60), the plan (70) and view sheet set 90.
            // The sheet set is expected to show up as All Sheets on the 2D view only.
            var model = Run.Model(m => m["exportViewSelection"] = JObject.Parse("{'majorVersion':1,'viewIds':[60,70],'viewSheetSets':[90]}"));

            var run = Run.Start(model, 1, "--svf", "--dwfx");

            var view3d = Assert.Single(run.BubbleViews("view3ds"));
            Assert.Equal("{3D}", (string)view3d["ViewName"]);
            Assert.Empty(view3d["ViewSets"]);
            var view2d = Assert.Single(run.BubbleViews("view2ds"));
            Assert.Equal("A101 - Plan", (string)view2d["ViewName"]);
            Assert.Equal(new[] { "All Sheets" }, view2d["ViewSets"].ToObject<string[]>());
        }

        [Fact]
        public void IndexJsonSelectsViewsByUniqueIdAndById()
        {
            // 0x3c is 60, so the first entry picks the {3D} view by unique id. The id 999 matches
            // no view and must only be logged.
            var model = Run.Model(index: new { Selected3DViewIdsToExport = new object[] { SampleGuid + "-0000003c", 999 }, Selected2DViewIdsToExport = new object[] { 70 } });

            var run = Run.Start(model, 1, "--svf", "--dwfx");

            Assert.Equal("{3D}", (string)Assert.Single(run.BubbleViews("view3ds"))["ViewName"]);
            Assert.Equal("A101 - Plan", (string)Assert.Single(run.BubbleViews("view2ds"))["ViewName"]);
            Assert.Contains("Invalid 3D view ID 999", run.Log);
        }

        [Fact]
        public void MasterViewsShowWhatTheirPhaseHolds()
        {
            var model = Run.Model(m =>
            {
                // Phase 39 is added but nothing is created in it, so no master view is expected
                // for it.
                m["phases"] = new JArray(39, 40, 41);
                Run.Add(m, "{'id':39,'class':'Phase','name':'Survey'}", "{'id':63,'class':'View3D','name':'Existing','typeId':50}");
                Run.Element(m, 41)["name"] = "New: Construction";
                // Element 22 sits in the closed workset, which is why the construction master view
                // is expected to leave it out while {3D} still shows it.
                m["worksets"] = JArray.Parse("[{'id':0,'name':'Workset1','open':true},{'id':1,'name':'Closed','open':false}]");
                Run.Element(m, 22)["worksetId"] = 1;
                foreach (var id in new[] { 20, 21, 22, 30 })
                {
                    // The ??= operator creates the parameters array on elements that have none, so
                    // PHASE_CREATED can be appended. Element 20 is put in phase 40, and the others
                    // in phase 41.
                    var parameters = (JArray)(Run.Element(m, id)["parameters"] ??= new JArray());
                    parameters.Add(JObject.FromObject(new { builtIn = "PHASE_CREATED", storage = "ElementId", value = id == 20 ? 40 : 41 }));
                }
            }, new { Has3DViewing = true, GenerateMaster3DViews = true });

            var run = Run.Start(model, 1, "--svf", "--propdb");

            var masters = run.BubbleViews("view3ds").Where(v => (bool)v["IsMasterView"]).ToList();
            // The added view named Existing makes the first master take Existing_1. The colon in
            // New: Construction is expected as an underscore.
            Assert.Equal(new[] { "Existing_1", "New_ Construction" }, masters.Select(v => (string)v["ViewName"]));
            Assert.All(masters, v => Assert.Contains("08f99ae5-b8be-4f8d-881b-128675723c10", (string)v["FilePath"]));
            Assert.Equal(new[] { 0x14 }, ShownWalls(masters[0]));
            Assert.Equal(new[] { 0x14, 0x15 }, ShownWalls(masters[1]));
            Assert.Equal(new[] { 0x14, 0x15, 0x16 }, ShownWalls(run.BubbleViews("view3ds").Single(v => (string)v["ViewName"] == "{3D}")));
        }

        private static int[] ShownWalls(JObject view)
        {
            var svf = JObject.Parse(File.ReadAllText((string)view["FilePath"]));
            // Drops the GUID and its dash from each external id and reads the rest as hex; for
            // example -00000015 gives 21. Only ids 0x14 to 0x16 are kept, sorted.
            return svf["objects"].Select(o => Convert.ToInt32(((string)o["externalId"]).Substring(SampleGuid.Length + 1), 16)).Where(id => id >= 0x14 && id <= 0x16).OrderBy(id => id).ToArray();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ThumbnailsOfTheModelAndOfEachView(bool modelHasPreview)
        {
            string preview = null;
            var model = Run.Model(m =>
            {
                preview = (string)m["preview"];
                if (!modelHasPreview)
                {
                    m.Remove("preview");
                }
            });

            var run = Run.Start(model, 1, "--svf", "--dwfx", "--propdb");

            var png = File.ReadAllBytes(Path.Combine(run.Output, "preview.png"));
            if (modelHasPreview)
            {
                Assert.Equal(Convert.FromBase64String(preview), png);
            }
            else
            {
                // In a PNG the IHDR width is a big-endian 32-bit value at bytes 16 to 19, so bytes
                // 18 and 19 hold a width of 400.
                Assert.Equal(400, (png[18] << 8) | png[19]);
            }
            Assert.Equal(new[] { "60", "61", "70" }, run.Of("DSM_ThumbnailInformation").Select(m => (string)m["FileProps"]["id"]).Distinct());
            Assert.All(run.Of("DSM_ThumbnailInformation"), m => Assert.True(File.Exists((string)m["FileProps"]["thumbnailFile"])));
            // Views 60, 61 and 70 each give one Png part. The test expects one more when the model
            // has no stored preview.
            Assert.Equal(modelHasPreview ? 3 : 4, run.Of("DSM_PartComplete").Count(m => m["FileProps"]["Png"] != null));
        }

        [Fact]
        public void ViewInformationHoldsPlacementAndLevel()
        {
            var model = Run.Model(m =>
            {
                // Moves element 80 up to a height of 1.5 before the view placements are read.
                Run.Element(m, 80)["location"]["point"] = new JArray(0, 0, 1.5);
                Run.Add(m, "{'id':64,'class':'ViewPlan','name':'Level 2','levelId':2,'typeId':51}",
                    "{'id':72,'class':'ViewSheet','name':'Empty','sheetNumber':'A102','typeId':52,'viewportIds':[]}");
            });

            var run = Run.Start(model, 1, "--dwfx", "--propdb");

            var views = run.ViewInformation();
            // Position 14 of the 16-value placement is the height. The plan of Level 1 is expected
            // at 2.5, and Level 2 at 12.5.
            Assert.Equal(new[] { 1.0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, -100, -200, 2.5, 1 }, views["Level 1"]["Placement"].ToObject<double[]>());
            Assert.Equal(12.5, (double)views["Level 2"]["Placement"][14]);
            Assert.Equal((1, "Level 1"), ((int)views["Level 1"]["LevelNumber"], (string)views["Level 1"]["LevelName"]));
            Assert.Equal((2, "Level 2"), ((int)views["Level 2"]["LevelNumber"], (string)views["Level 2"]["LevelName"]));
            Assert.Equal(new[] { 1.0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, -100, -200, 0, 1 }, views["A101 - Plan"]["Placement"].ToObject<double[]>());
            Assert.Equal((1, "Level 1"), ((int)views["A101 - Plan"]["LevelNumber"], (string)views["A101 - Plan"]["LevelName"]));
            // Sheet A102 has no viewports, so its placement is expected as JSON null.
            Assert.Equal(JTokenType.Null, views["A102 - Empty"]["Placement"].Type);
        }
    }
}
