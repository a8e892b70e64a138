/*
 * Exercises the Engine's expand, download, structure-load, replace and add-component handlers
 * against the shared server fixture, then checks the results both in the PDM graph and in the open
 * NX session. Each test builds event args around items found through the fixture and calls an
 * Engine handler with a null sender. It then reads back SuccessfullyHandled, ResultItems or the
 * items' child relations. NxChildren and ChildGeneration let the tests compare the NX assembly
 * with the PDM relation tree by sorted component names and by the generation of an only child.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NXOpen;
using NXOpen.Assemblies;
using TELDEVIA.PDM.BL;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.NXCoreConnector;
using Xunit;
using static TELDEVIA.PDM.Tests.ServerFixture;

namespace TELDEVIA.PDM.Tests
{
    /// <summary>
    /// Expand, download, load structure, replace and add component (items LD-* of ServerData/Load.xml)
    /// </summary>
    [Collection("Server")]
    public class LoadTests
    {
        /// <summary>
        /// Relation class path used to read CAD structure children; the BOM check passes its own
        /// class name "Part BOM" instead.
        /// </summary>
        private const string Structure = "/CAD Structure/Structure";

        /// <summary>
        /// xUnit builds a new instance for every test, so this login runs before each test in the
        /// "Server" collection.
        /// </summary>
        public LoadTests(ServerFixture server)
        {
            server.Login();
        }

        /// <summary>
        /// Wraps a single item in the array the args expect. The context defaults to Other, and
        /// only the not-expandable test passes Load.
        /// </summary>
        private static NXCoreConnectorEventArgs Args(EventType type, Item item, EventContext context = EventContext.Other)
        {
            return new NXCoreConnectorEventArgs(type, new[] { item }, context);
        }

        /// <summary>
        /// Single() throws unless the parent has exactly one Structure relation in the given mode,
        /// so this helper only suits one-child assemblies such as LD-0100.
        /// </summary>
        private static string ChildGeneration(Item parent, ExpandMode mode)
        {
            return parent.GetDirectPdmChildNodes(Structure, mode).Values.Single().RightItem.Generation;
        }

        private static List<string> NxChildren(string leaf)
        {
            // Single throws if no open part, or more than one, has this leaf name. Duplicate names
            // are kept and sorted, so two instances of LD-0201 appear twice, matching the PDM list
            // built the same way.
            Part part = Session.GetSession().Parts.Cast<Part>().Single(p => p.Leaf == leaf);
            return part.ComponentAssembly.RootComponent.GetChildren().Select(c => c.DisplayName).OrderBy(n => n).ToList();
        }

        [Fact]
        public void ExpandModesGiveCurrentAsSavedAndReleasedChildAfterTheChildIsRevised()
        {
            Item child = Find("LD-0001");
            // Revising the child through the backend makes generation 2 current, while the
            // assembly still records generation 1. The three expansions then show that Current
            // picks 2, and that AsSaved and Released stay on 1.
            Backend.Instance.Execute("revise", new[] { new XElement("o", new XElement("a", new XAttribute("name", "OBID"), child.OBID)) });
            Item assembly = Find("LD-0100");

            NXCoreConnectorEventArgs current = Args(EventType.ExpandCurrent, assembly);
            // Only the Current args are kept: the handler must report success and return the
            // assembly itself as its single result.
            Engine.ExpandCurrent(null, current);
            Engine.ExpandAsSaved(null, Args(EventType.ExpandAsSaved, assembly));
            Engine.ExpandReleased(null, Args(EventType.ExpandReleased, assembly));

            Assert.True(current.SuccessfullyHandled);
            Assert.Equal(new[] { assembly }, current.ResultItems);
            Assert.Equal("2", ChildGeneration(assembly, ExpandMode.Current));
            Assert.Equal("1", ChildGeneration(assembly, ExpandMode.AsSaved));
            Assert.Equal("1", ChildGeneration(assembly, ExpandMode.Released));
        }

        [Fact]
        public void ExpandFindsCadDocumentsBomAndRelatedPartOfPartsAndFamilyMembers()
        {
            Item part = Find("LD-P300", "/Part");
            // The event type, not the Engine method, selects what is expanded. ExpandCurrent is
            // reused here for NX data, the BOM and the part parent.
            Engine.ExpandCurrent(null, Args(EventType.ExpandNXData, part));
            Assert.Equal("LD-0300", part.CorrespondingCADDocument().ItemNumber);

            Engine.ExpandCurrent(null, Args(EventType.ExpandAsBOM, part));
            // The BOM children are keyed by item number, so this indexer throws if LD-P301 was not
            // expanded.
            Item bomChild = part.GetDirectPdmChildNodes("Part BOM", ExpandMode.Current)["LD-P301"].RightItem;
            Assert.Equal("LD-0301", bomChild.CorrespondingCADDocument().ItemNumber);

            Item document = Find("LD-0300");
            Engine.ExpandCurrent(null, Args(EventType.ExpandPartParent, document));
            Assert.Equal("LD-P300", document.CorrespondingPart().ItemNumber);

            Item template = Find("LD-0400");
            // Family members are expanded through the AsSaved handler and then read from the
            // PDM-related CAD items list.
            Engine.ExpandAsSaved(null, Args(EventType.ExpandFamilyMembers, template));
            Assert.Contains("LD-0401", template.GetListOfRelatedCADItemsFromPDM(false, true).Select(it => it.ItemNumber));
        }

        [Fact]
        public void LoadStructureDownloadsAndOpensTheAssemblyInNxEqualToPdm()
        {
            Item root = LoadStructure("LD-0200");

            foreach (string file in new[] { "LD-0200.prt", "LD-0201.prt", "LD-0202.prt" })
            {
                // The second argument is the assertion message, so a failure names the missing
                // file.
                Assert.True(File.Exists(Path.Combine(Settings.Instance.XmapDir, file)), file);
            }
            Assert.Equal("LD-0200", Session.GetSession().Parts.Display.Leaf);

            // Each relation becomes its item number repeated by its instance count. A relation
            // with count 2 to LD-0201 gives two entries, just as NX shows two components.
            List<string> pdmChildren = root.GetDirectPdmChildNodes(Structure, ExpandMode.Current).Values
                .SelectMany(rel => Enumerable.Repeat(rel.RightItem.ItemNumber, rel.GetInstanceCount())).OrderBy(n => n).ToList();
            Assert.Equal(new[] { "LD-0201", "LD-0201", "LD-0202" }, pdmChildren);
            Assert.Equal(pdmChildren, NxChildren("LD-0200"));
            // X coordinate of each LD-0201 instance, sorted. The values 0 and 5 show that the two
            // instances received distinct positions in NX.
            List<double> positions = Session.GetSession().Parts.Display.ComponentAssembly.RootComponent.GetChildren()
                .Where(c => c.DisplayName == "LD-0201").Select(c => { c.GetPosition(out Point3d position, out Matrix3x3 _); return position.X; }).OrderBy(x => x).ToList();
            Assert.Equal(new[] { 0.0, 5.0 }, positions);
        }

        [Fact]
        public void ReplaceSwapsTheComponentForTheOtherItemsPart()
        {
            Item assembly = LoadStructure("LD-0500");
            // Single() relies on LD-0500 having exactly one component.
            Component component = Session.GetSession().Parts.Display.ComponentAssembly.RootComponent.GetChildren().Single();

            // The component is identified by its NX tag cast to int, together with the owning
            // assembly and the replacing item.
            Engine.Replace(null, new NXCoreConnectorReplaceEventArgs(EventType.Replace, (int)component.Tag, assembly, Find("LD-0502")));

            Assert.Equal(new[] { "LD-0502" }, NxChildren("LD-0500"));
            Assert.True(File.Exists(Path.Combine(Settings.Instance.XmapDir, "LD-0502.prt")));
            // The component handle taken before the replace now resolves to LD-0502.
            Assert.Equal(new[] { "LD-0502" }, SelectedItems(component));
        }

        [Fact]
        public void AddComponentAddsTheItemsPartUnderTheSelectedComponent()
        {
            Item assembly = LoadStructure("LD-0600");
            Component root = Session.GetSession().Parts.Display.ComponentAssembly.RootComponent;
            Item added = Find("LD-0201");

            // The root component's tag names the parent. Adding under it places LD-0201 beside the
            // existing LD-0202.
            NXCoreConnectorAddComponentEventArgs args = new NXCoreConnectorAddComponentEventArgs(EventType.AddComponent, (int)root.Tag, assembly, added);
            Engine.AddComponent(null, args);

            Assert.True(args.SuccessfullyHandled);
            Assert.Equal(new[] { "LD-0201", "LD-0202" }, NxChildren("LD-0600"));
            Assert.NotNull(added.CorrespondingCadOccNode);
            Assert.Equal(new[] { "LD-0201" }, SelectedItems(root.GetChildren().Single(c => c.DisplayName == "LD-0201")));
        }

        [Fact]
        public void NothingToExpandThrowsOnlyWhenLoadingAStructureAndDownloadFindsTemplatesAndReportsMissingFiles()
        {
            Item leaf = Find("LD-0202");
            // In the Load context, a leaf with nothing to expand throws. The same call in the
            // default Other context succeeds and returns the leaf itself.
            Assert.Throws<ExceptionItemNotExpandable>(() => Engine.ExpandCurrent(null, Args(EventType.ExpandCurrent, leaf, EventContext.Load)));
            NXCoreConnectorEventArgs followUp = Args(EventType.ExpandCurrent, leaf);
            Engine.ExpandCurrent(null, followUp);
            Assert.Equal(new[] { leaf }, followUp.ResultItems);

            // Built locally from a class path and a number only, without a server lookup. The
            // download still has to put LD-0800.prt into the exchange folder.
            Item template = new Item(null, null, null, null, "/CAD/Mechanical/Part") { ItemNumber = "LD-0800" };
            Engine.DownLoad(null, template, false);
            Assert.True(File.Exists(Path.Combine(Settings.Instance.XmapDir, "LD-0800.prt")));

            // ThrowsAny also accepts subclasses of MyException. The message must name the item
            // whose file is missing.
            MyException ex = Assert.ThrowsAny<MyException>(() => Engine.DownLoad(null, Find("LD-0700"), false));
            Assert.Contains("LD-0700", ex.Message);
        }
    }
}
