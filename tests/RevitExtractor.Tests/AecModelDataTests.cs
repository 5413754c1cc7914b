using System;
using System.IO;
using System.Linq;
using Autodesk.ExtractorUtility;
using Autodesk.Revit;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.RevitExtractor;
using Autodesk.RevitExtractor.Artifact.TopologyMetadata;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitExtractor.Tests
{
    public class AecModelDataTests
    {
        private const string Uid = "6f1c3e1a-2b4d-4c8e-9a7f-0d5e2b3c4a10-000000";

        /// <summary>The sample with grids, a scope box, floor, ceiling, roof, a corrupted plan on a sheet, a plan template, a detail item and a link.</summary>
        private static string Model()
        {
            var model = Run.Model(m =>
            {
                Run.Add(m,
                    "{'id':100,'class':'Element','name':'Scope Box 1','category':'OST_VolumeOfInterest','boundingBox':{'min':[-10,-10,-1],'max':[30,30,25]}}",
                    "{'id':101,'class':'Grid','name':'A','category':'OST_Grids','curve':{'type':'Line','start':[0,-5,0],'end':[0,25,0]}}",
                    "{'id':102,'class':'Grid','name':'B','category':'OST_Grids','curve':{'type':'Arc','center':[0,0,0],'radius':30,'startAngle':0,'endAngle':1.5707963267948966,'xAxis':[1,0,0],'yAxis':[0,1,0]}}",
                    "{'id':103,'class':'Grid','name':'C1','category':'OST_Grids','curve':{'type':'Line','start':[40,0,0],'end':[40,10,0]}}",
                    "{'id':104,'class':'Grid','name':'C2','category':'OST_Grids','curve':{'type':'Line','start':[40,10,0],'end':[50,20,0]}}",
                    "{'id':105,'class':'MultiSegmentGrid','name':'C','category':'OST_Grids','text':'C','gridIds':[103,104]}",
                    "{'id':110,'class':'Floor','name':'Floor','category':'OST_Floors','levelId':1}",
                    "{'id':111,'class':'Ceiling','name':'Ceiling','category':'OST_Ceilings','levelId':1}",
                    "{'id':112,'class':'FootPrintRoof','name':'Roof','category':'OST_Roofs','levelId':2}",
                    "{'id':65,'class':'ViewPlan','name':'Level 2','levelId':2,'typeId':51,'corrupted':true}",
                    "{'id':66,'class':'ViewPlan','name':'Plan Template','typeId':51,'isTemplate':true}",
                    "{'id':67,'class':'Element','name':'Detail','category':'OST_DetailComponents','ownerViewId':61}",
                    "{'id':73,'class':'ViewSheet','name':'Upper','sheetNumber':'A102','typeId':52,'viewportIds':[74]}",
                    "{'id':74,'class':'Viewport','sheetId':73,'viewId':65,'boxOutline':{'min':[1,1,0],'max':[2,2,0]}}",
                    "{'id':95,'class':'RevitLinkType','name':'link.rvt','path':'link.rvt','pathType':'Relative'}",
                    "{'id':96,'class':'RevitLinkInstance','name':'link.rvt','typeId':95,'transform':{'origin':[100,0,0]}}");
                // The assignment returns the new array, so level 1 gets a parameters list attached
                // when it has none and the same array is filled either way.
                var level1 = (JArray)Run.Element(m, 1)["parameters"] ?? (JArray)(Run.Element(m, 1)["parameters"] = new JArray());
                // Points level 1 at element 100, which the data must report as its scope box by
                // name.
                level1.Add(JObject.Parse("{'builtIn':'DATUM_VOLUME_OF_INTEREST','storage':'ElementId','value':100}"));
                // The story above is read from this parameter's text, so it must match a level
                // name exactly.
                level1.Add(JObject.Parse("{'builtIn':'LEVEL_HOST','value':'Level 2'}"));
            });
            // The link is a copy of the sample with its own creation GUID, so its unique ids and
            // document id differ from the host's. It is written beside the model because the link
            // type's path is relative.
            var link = JObject.Parse(File.ReadAllText(Path.Combine(Run.Sample, "sample.rvt")));
            link["creationGuid"] = "11111111-2222-3333-4444-555555555555";
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(model), "link.rvt"), link.ToString());
            return model;
        }

        [Fact]
        public void AecModelDataDescribesLevelsGridsViewportsAndLinks()
        {
            // One extraction process with AEC model data, property database and DWFx output all
            // on; the AEC data is read from the file it writes, not from messages.
            var run = Run.Start(Model(), 1, "--aecModelData", "--propdb", "--dwfx");

            var path = Path.Combine(run.Output, "Resource", "AECModelData.json");
            // The JSON must be announced as a completed part under its full output path.
            Assert.Contains(run.Of("DSM_PartComplete"), m => (string)m["FileProps"]["path"] == path);
            var data = JObject.Parse(File.ReadAllText(path));
            var level1 = data["Levels"][0];
            Assert.Equal(("Level 1", 0.0, 10.0), ((string)level1["Name"], (double)level1["Elevation"], (double)level1["Height"]));
            Assert.Equal("Level 2", (string)level1["Extension"]["storyAbove"]);
            Assert.Equal("Scope Box 1", (string)level1["Extension"]["scopeBox"]["Name"]);
            Assert.True((bool)level1["Extension"]["hasAssociatedViewPlans"]);
            // Level 2's only added plan is marked corrupted, so it does not count as an associated
            // plan.
            Assert.False((bool)data["Levels"][1]["Extension"]["hasAssociatedViewPlans"]);
            Assert.Equal(new[] { -10.0, -10, -1 }, new[] { "X", "Y", "Z" }.Select(c => (double)data["ScopeBoxes"][0]["Min"][c]));
            Assert.Equal(new[] { "Existing", "New Construction" }, data["Phases"].Select(p => (string)p["name"]));
            Assert.Equal(new[] { 1.0, 0, 0, 0, 1, 0, 0, 0, 1, -100, -200, 0 }, data["RefPointTransformation"].ToObject<double[]>());
            var ids = StartTests.ReadGzJson(Path.Combine(run.Output, "Resource", "objects_ids.json.gz")).Select(t => t.ToString()).ToList();
            // Occluder ids are positions in objects_ids.json.gz, not unique ids. Unique ids end in
            // the element id in hex, so 6e, 6f and 70 are the floor, ceiling and roof (110, 111,
            // 112).
            Assert.Equal(new[] { "6e", "6f", "70" }.Select(id => (long)ids.IndexOf(Uid + id)), data["LevelOccluderIds"].ToObject<long[]>());
            var viewport = data["Viewports"].Single(v => (string)v["ViewGuid"] == Uid + "3d");
            Assert.Equal((Uid + "46", "FloorPlan", 100), ((string)viewport["SheetGuid"], (string)viewport["ViewType"], (int)viewport["Scale"]));
            // A scale of 100 gives a model-to-sheet factor of 0.01. Rounding to 9 places absorbs
            // floating-point error.
            Assert.Equal(new[] { 0.01, 0, 0, 0, 0.01, 0, 0, 0, 0.01, 1.25, 0.85, 0 }, viewport["ModelToSheetTransform"].Select(v => Math.Round((double)v, 9)));
            Assert.Equal(4.0, (double)viewport["Extensions"]["viewRange"]["CutPlane"]["Offset"]);
            Assert.False((bool)viewport["Extensions"]["hasRegions"]);
            var grids = data["Grids"].ToDictionary(g => (string)g["Label"]);
            Assert.Equal(new[] { "A", "B", "C" }, grids.Keys.OrderBy(k => k));
            // Grid B is a quarter arc of radius 30 from 0 to 90 degrees, so its midpoint is at 45
            // degrees: 30 × cos 45° ≈ 21.2132 on both X and Y.
            Assert.Equal(new[] { 21.2132, 21.2132, 0 }, grids["B"]["Segments"][0]["Points"]["midPoint"].Select(v => Math.Round((double)v, 4)));
            Assert.Equal(2, grids["C"]["Segments"].Count());
            // The multi-segment grid's box spans both member lines: X from 40 to 50 and Y from 0
            // to 20.
            Assert.Equal(new[] { 40.0, 0, 0, 50, 20, 10 }, grids["C"]["BoundingBox"].ToObject<double[]>());
            var linked = Assert.Single(data["LinkedDocuments"]);
            Assert.Equal("11111111-2222-3333-4444-555555555555", (string)linked["DocumentId"]);
            // Index 9 is the X translation; it comes from the link instance origin [100,0,0].
            Assert.Equal(100.0, (double)linked["Transform"][9]);
            // The document id is Uid without its "-000000" element suffix.
            Assert.Equal(("6f1c3e1a-2b4d-4c8e-9a7f-0d5e2b3c4a10", "Boston, MA"), ((string)data["DocumentId"], (string)data["LocationParameters"]["placeName"]));
            // The corrupted plan placed on sheet 73 must yield exactly one FILE_IS_BROKEN error
            // while the rest of the data is still written.
            var broken = Assert.Single(run.Of("DSM_ErrorMessage"));
            Assert.Equal(ErrorCodes.FILE_IS_BROKEN.ToString(), (string)broken["Code"]);
        }

        [Fact]
        public void TopologyListsEachElementWithItsProfileAndMetadata()
        {
            var model = Run.Model(m =>
            {
                Run.Element(m, 22)["elevationProfile"] = JArray.Parse("[[{'type':'Line','start':[0,0,10],'end':[20,0,10]},{'type':'Line','start':[20,0,10],'end':[20,0,20]},{'type':'Line','start':[20,0,20],'end':[0,0,10]}]]");
                Run.Element(m, 21)["flipped"] = true;
                Run.Element(m, 21)["orientation"] = new JArray(1, 0, 0);
                Run.Element(m, 30)["location"]["rotation"] = 1.5;
                Run.Element(m, 30)["facingFlipped"] = true;
                Run.Add(m,
                    "{'id':120,'class':'Element','category':'OST_GenericModel','location':{'curve':{'type':'Arc','start':[0,0,0],'end':[2,0,0],'pointOnArc':[1,1,0]}}}",
                    "{'id':121,'class':'Element','category':'OST_GenericModel','location':{'curve':{'type':'Ellipse','center':[0,0,0],'radiusX':2,'radiusY':1,'xDirection':[1,0,0],'yDirection':[0,1,0],'startParameter':0,'endParameter':3}}}",
                    "{'id':122,'class':'Element','category':'OST_GenericModel','location':{'curve':{'type':'HermiteSpline','controlPoints':[[0,0,0],[1,1,0],[2,0,0]]}}}",
                    "{'id':123,'class':'Element','category':'OST_GenericModel','location':{'curve':{'type':'NurbSpline','degree':2,'knots':[0,0,0,1,1,1],'controlPoints':[[0,0,0],[1,1,0],[2,0,0]],'weights':[1,0.7,1]}}}",
                    "{'id':124,'class':'Element','category':'OST_GenericModel','location':{'curve':{'type':'Line','start':[0,0,0],'end':[0,3,0]}}}",
                    "{'id':95,'class':'RevitLinkType','name':'link.rvt','path':'link.rvt','pathType':'Relative'}",
                    "{'id':96,'class':'RevitLinkInstance','name':'link.rvt','typeId':95}");
                ((JArray)m["categories"]).Add(JObject.Parse("{'category':'OST_GenericModel','name':'Generic Models','type':'Model'}"));
            });
            var link = JObject.Parse(File.ReadAllText(Path.Combine(Run.Sample, "sample.rvt")));
            link["creationGuid"] = "11111111-2222-3333-4444-555555555555";
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(model), "link.rvt"), link.ToString());

            // The document is opened in-process instead of through Run.Start, so the topology
            // objects can be inspected directly.
            var topology = new TopologyMetadata(Open(model)).Topology.ToDictionary(e => e.ElementId);

            // The suffixes are elements 122, 123, 124, 120 and 121 in hex, one per curve type
            // added above.
            Assert.Equal(new[] { "HermiteSplineProfile", "NurbSplineProfile", "LineProfile", "ArcProfile", "EllipseProfile" },
                new[] { "7a", "7b", "7c", "78", "79" }.Select(id => topology[Uid + id].Profile.GetType().Name));
            // radiusX (2) exceeds radiusY (1), so radiusX becomes the major radius.
            Assert.Equal(2.0, ((EllipseProfile)topology[Uid + "79"].Profile).MajorRadius);
            Assert.Equal(true, topology[Uid + "16"].MetaData["isElevationProfile"]);
            // Element 22's elevation profile is one closed loop of three lines, so it yields a
            // single curve loop.
            Assert.Single(((PolyCurveArray)topology[Uid + "16"].Profile).Curves);
            // Wall 20 has no elevation profile, yet its profile is still a curve array.
            Assert.Equal(false, topology[Uid + "14"].MetaData["isElevationProfile"]);
            Assert.IsType<PolyCurveArray>(topology[Uid + "14"].Profile);
            Assert.True((bool)topology[Uid + "15"].MetaData["wallFlipped"]);
            // Adding 0.0 turns a -0.0 component into 0.0.
            Assert.Equal(new[] { -1.0, 0, 0 }, ((double[])topology[Uid + "15"].MetaData["wallExteriorSide"]).Select(v => v + 0.0));
            var door = topology[Uid + "1e"];
            Assert.Equal(1.5, ((LocationPointProfile)door.Profile).Rotation);
            var family = (FamilyInstanceMetadata)door.MetaData["familyInstance"];
            Assert.Equal((true, Uid + "14"), (family.FacingFlipped, family.HostId));
            Assert.Equal(new[] { 0.0, 1, 0 }, family.HostFaceNormal);
            Assert.Equal(Uid + "01", door.MetaData["levelId"]);
            // Elements of the linked document are listed too, keyed by the link's creation GUID
            // plus the element id (0x14 = 20).
            Assert.Contains("11111111-2222-3333-4444-555555555555-00000014", topology.Keys);
        }

        [Fact]
        public void FolderAttributesAreReadAndSavedBack()
        {
            var folder = Directory.CreateTempSubdirectory("attrs").FullName;
            File.WriteAllText(Path.Combine(folder, ".properties"), "Category = Model\nType = rvt\n");

            using (var attributes = FolderAttributes.Create(folder))
            {
                Assert.Equal(("Model", "rvt", null), (attributes.AttrCategory, attributes.AttrType, attributes.AttrName));
                // The value contains '=', so reading it back works only if a line is split at its
                // first separator.
                attributes.AttrName = "Level=1 copy";
                attributes.AttrType = "rvt2";
                attributes.Save();
            }

            // Existing keys keep their order; a key that was absent is appended.
            Assert.Equal(new[] { "Category = Model", "Type = rvt2", "Name = Level=1 copy" }, File.ReadAllLines(Path.Combine(folder, ".properties")));
            Assert.Equal("Level=1 copy", FolderAttributes.Create(folder).AttrName);
            // A missing folder throws instead of returning empty attributes.
            Assert.Throws<FileNotFoundException>(() => FolderAttributes.Create(Path.Combine(folder, "missing")));
        }

        /// <summary>Opens a model in the Revit stand-in, started as Program starts it.</summary>
        private static Document Open(string model)
        {
            var product = Product.GetInstalledProduct();
            // The product can be initialized only once per process, so later calls reuse the
            // existing application.
            if (product.Application == null)
            {
                product.Initialize_ForAutodeskInternalUseOnly(new ClientApplicationId(new Guid(ExtractorConstants.ClientApplicationGUID), ExtractorConstants.ClientApplicationName, ExtractorConstants.ClientApplicationVendorID),
                    "I am an Autodesk Product authorized to use this UI-less functionality. Unauthorized use is a violation of the Autodesk Terms of Service.");
            }
            return product.Application.OpenDocumentFile(model);
        }
    }
}
