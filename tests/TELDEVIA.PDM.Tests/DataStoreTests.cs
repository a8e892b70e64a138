/*
 * Tests the DataStore without a server. The PDM graph is fed hand-built pwbResponse XML, Settings
 * are read from the shipped file, and Item, Relation and link behaviours are checked. Obj,
 * PwbInfo, Rel and Response build that XML: "o" elements are objects, "r" elements relations, "a"
 * attributes and "v" entries inside the PwbInfo attribute. Most tests share the graph singleton
 * and Clear it before loading. The last test also opens real NX parts and must unregister and
 * close them in finally.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.DataStore.CacheImpl;
using Xunit;

namespace TELDEVIA.PDM.Tests
{
    /// <summary>
    /// Message and settings initialised as Starter.Startup does
    /// </summary>
    public class DataStoreFixture
    {
        /// <summary>
        /// Static, so a second fixture instance skips the set-up already done in this process.
        /// </summary>
        private static bool _initialized;

        public DataStoreFixture()
        {
            if (!_initialized)
            {
                Message.Initialize(string.Empty);
                Settings.Instance.LoadSchemaFile();
                Settings.Instance.InitializeSettings();
                _initialized = true;
            }
        }
    }

    public class DataStoreTests : IClassFixture<DataStoreFixture>
    {
        /// <summary>
        /// Fixed OBIDs reused across tests; the graph keys objects by these strings, as GetPdmKey
        /// returning Parent shows.
        /// </summary>
        private const string Parent = "0F9E8D7C6B5A49382716051423324150", Child1 = "A1B2C3D4E5F60718293A4B5C6D7E8F90", Child2 = "B2C3D4E5F60718293A4B5C6D7E8F90A1";

        /// <summary>
        /// A current /CAD/Mechanical/Part object whose native_file is the number plus ".prt"; extra
        /// elements are appended after the five fixed attributes.
        /// </summary>
        private static XElement Obj(string obid, string number, params XElement[] more)
        {
            return new XElement("o", new XElement("a", new XAttribute("name", "OBID"), obid),
                new XElement("a", new XAttribute("name", "Class"), "/CAD/Mechanical/Part"),
                new XElement("a", new XAttribute("name", "item_number"), number),
                new XElement("a", new XAttribute("name", "native_file"), number + ".prt"),
                new XElement("a", new XAttribute("name", "is_current"), "1"), more);
        }

        private static XElement PwbInfo(params (string, string)[] values)
        {
            // One "v" per pair, named by Item1 with Item2 as text.
            return new XElement("a", new XAttribute("name", "PwbInfo"), values.Select(v => new XElement("v", new XAttribute("name", v.Item1), v.Item2)));
        }

        /// <summary>
        /// Structure relation; translations[i] = (x, y, z) of instance i
        /// </summary>
        private static XElement Rel(string obid, string left, string right, string[] names, (string, string, string)[] translations)
        {
            var info = new List<(string, string)>();
            // Wraps each instance's value in braces and joins them: names BRACKET_1 and BRACKET_2
            // give "{BRACKET_1}{BRACKET_2}".
            string Join(System.Func<int, string> f) => string.Concat(names.Select((n, i) => "{" + f(i) + "}"));
            info.Add(("PwbExpandMode", "Current"));
            info.Add(("CadInstanceNames", Join(i => names[i])));
            info.Add(("OrigCadInstanceNames", Join(i => names[i])));
            // Writes CadMatrix11 to CadMatrix44 as identity except row 4, columns 1 to 3, which
            // hold the translation. For instances (0,0,0) and (100.5,0,20), CadMatrix41 is
            // "{0}{100.5}", CadMatrix43 "{0}{20}" and CadMatrix44 "{1}{1}".
            for (int r = 1; r <= 4; r++)
            {
                for (int c = 1; c <= 4; c++)
                {
                    int row = r, col = c;
                    info.Add(("CadMatrix" + r + c, Join(i => row == 4 && col < 4 ? new[] { translations[i].Item1, translations[i].Item2, translations[i].Item3 }[col - 1] : (row == col ? "1" : "0"))));
                }
            }
            return new XElement("r", new XElement("a", new XAttribute("name", "OBID"), obid),
                new XElement("a", new XAttribute("name", "Class"), "/CAD Structure/Structure"),
                new XElement("a", new XAttribute("name", "classification"), "Structure"),
                new XElement("a", new XAttribute("name", "Left"), left), new XElement("a", new XAttribute("name", "Right"), right),
                PwbInfo(info.ToArray()));
        }

        private static XElement Response(string function, params XElement[] content)
        {
            // Every built answer reports status Succeeded.
            return new XElement("pwbResponse", new XElement("function", new XAttribute("name", function), new XAttribute("status", "Succeeded"), content));
        }

        [Fact]
        public void ServerAnswersMergeIntoItemsWithAttributesChildrenAndInstances()
        {
            IPdmGraph graph = PdmGraphFactory.GetPdmGraph();
            // Clears the shared singleton so objects from other tests cannot leak in.
            graph.Clear();
            XElement query = Response("query",
                Obj(Child1, "100-0001", new XElement("a", new XAttribute("name", "state"), "Preliminary"), new XElement("a", new XAttribute("name", "generation"), "2"),
                    PwbInfo(("CadPartNumber", "100-0001"), ("CadUDPValues", "{steel}{12.5}"))),
                Obj(Parent, "100-0100", new XElement("a", new XAttribute("name", "state"), "Released"),
                    PwbInfo(("CadPartNumber", "100-0100"), ("PwbIsCheckedOutBy", "jdoe"))));
            graph.UpdateFromResponseXml(query);
            // Items are built straight from the "o" elements and read back the attributes parsed
            // from them.
            List<Item> items = query.Descendants("o").Select(o => new Item(o)).ToList();

            Assert.Equal(new[] { "100-0001", "100-0100" }, items.Select(i => i.ItemNumber));
            Assert.Equal("Preliminary", items[0].GetPdmAttribute("state"));
            Assert.Equal("2", items[0].Generation);
            // "{steel}{12.5}" at index 2 gives "12.5", so the index counts from 1.
            Assert.Equal("12.5", items[0].GetPwbInfoAttribute("CadUDPValues", 2, ""));
            Assert.Equal("jdoe", items[1].GetPwbInfoAttribute("PwbIsCheckedOutBy"));
            Assert.Equal(PDMBaseObject.ServerStateType.Existing, items[1].ServerState);
            Assert.Equal(Parent, items[1].GetPdmKey());

            // The expand answer adds Child2 and two structure relations: two instances of Child1
            // and one of Child2.
            graph.UpdateFromResponseXml(Response("expand",
                Obj(Parent, "100-0100", PwbInfo(("CadPartNumber", "100-0100"))),
                Obj(Child1, "100-0001", PwbInfo(("CadPartNumber", "100-0001"))),
                Obj(Child2, "100-0002", PwbInfo(("CadPartNumber", "100-0002"))),
                Rel("11111111111111111111111111111111", Parent, Child1, new[] { "BRACKET_1", "BRACKET_2" }, new[] { ("0", "0", "0"), ("100.5", "0", "20") }),
                Rel("22222222222222222222222222222222", Parent, Child2, new[] { "SHAFT_1" }, new[] { ("5", "6", "7") })));
            Item parent = new Item(correspondingPdmObject: graph.GetObjectFromKey(Parent));
            // Children are keyed by the right item's number.
            Dictionary<string, Relation> children = parent.GetDirectPdmChildNodes("", ExpandMode.Current);

            Assert.Equal(new[] { "100-0001", "100-0002" }, children.Keys.OrderBy(k => k));
            Assert.Equal("100-0100", children["100-0001"].LeftItem.ItemNumber);
            // Child1 had state Preliminary from the query, yet after this expand answer without a
            // state attribute it reads empty.
            Assert.Equal("", children["100-0001"].RightItem.GetPdmAttribute("state"));
            Dictionary<string, IPdmInstance> instances = children["100-0001"].GetPdmChildInstances();
            Assert.Equal(new[] { "BRACKET_1", "BRACKET_2" }, instances.Keys.OrderBy(k => k));
            // BRACKET_2 was placed at (100.5, 0, 20).
            TransformationMatrix matrix = instances["BRACKET_2"].GetTrafoMatrix();
            // GetValue indexes from 0: (3,0) is row 4, column 1, the x translation; (3,2) is z;
            // (1,1) is on the diagonal.
            Assert.Equal(100.5, matrix.GetValue(3, 0));
            Assert.Equal(20, matrix.GetValue(3, 2));
            Assert.Equal(1, matrix.GetValue(1, 1));
            Assert.Single(children["100-0002"].GetPdmChildInstances());

            // Deleting from the graph marks the Item the relation already holds as Deleted.
            graph.DeleteObject(Child2);
            Assert.Equal(PDMBaseObject.ServerStateType.Deleted, children["100-0002"].RightItem.ServerState);
        }

        [Fact]
        public void SettingsFromShippedFileAnswerTheJobs()
        {
            Settings settings = Settings.Instance;

            // Class lists come back in the order the shipped file gives them.
            Assert.Equal(new[] { "/CAD/Mechanical/Part", "/CAD/Mechanical/Partfamily" }, settings.CadClasses);
            Assert.Equal(new[] { "/Part/Assembly", "/Part/Standard" }, settings.PartClasses);
            Assert.Equal("/Part/Assembly", Settings.GetNameByDisplayName(settings.ItemTypes, "Part"));
            Assert.Equal("CAD Document", Settings.GetDisplayNameByName(settings.ItemTypes, "/CAD/Mechanical/Part"));
            Assert.Equal("PwbGetDynDialog", settings.DynDialogServerMethod);
            Assert.Equal("stp", settings.ImportExternalCadFormat);

            List<FormAttribute> register = settings.GetFormAttributes("Register", "CAD Document");
            Assert.Contains(register, fa => fa.Name == "PwbCorrespondingPart" && fa.DataSource.Entries.Count == 2);
            // Changes a returned copy; the next call must still give an empty value, so each call
            // hands out fresh FormAttribute objects.
            register[0].Value = "changed";
            Assert.Equal("", settings.GetFormAttributes("Register", "CAD Document")[0].Value);
            // The same form name gives different attributes per item type.
            Assert.Equal("Part Number", settings.GetFormAttributes("Register", "Part")[0].DisplayName);
            Assert.Equal(FormAttributeMode.ReadOnly, settings.GetFormAttributes("Properties", "Standard Part")[0].Mode);
            Assert.Contains(settings.GetFormAttributes("SetSessionConfig"), fa => fa.Name == "pwbAutonameRule");

            Assert.Contains(settings.GetContextActions("/CAD/Mechanical/Part"), me => me.Name == "LoadStructure");
            Assert.DoesNotContain(settings.GetContextActions("/Part/Assembly"), me => me.Name == "LoadStructure");
            // Context actions are checked per action, dialog and class.
            Assert.True(settings.IsConfiguredContextAction("Claim", "AssemblyDialog", "/Part/Assembly"));
            Assert.False(settings.IsConfiguredContextAction("Load", "AssemblyDialog", "/CAD/Mechanical/Part"));
            MenuEntry custom = settings.GetCustomContextActionsFromButtonName("/CAD/Mechanical/Part", "PDM_WORKBENCH_DYN_DIALOG_PROMOTE");
            Assert.Equal("PWB_Sample_ContextPromoteDlg", custom.Dialog);
            // Returns null when the button is not configured for the class.
            Assert.Null(settings.GetCustomContextActionsFromButtonName("/Part/Assembly", "PDM_WORKBENCH_DYN_DIALOG_PROMOTE"));

            Assert.False(settings.RemoveAction("OpenInAras"));
            Assert.False(settings.RemoveAction("Lock"));
            Assert.Equal("The item has to be claimed first.", Settings.GetUsrMsg(Settings.UserMsgKey.FileToLock));
            Assert.Equal("rw|PdmToCad", settings.GetSetting("MATERIAL"));
            // An unknown setting name throws ClientConfigError instead of returning a default.
            Assert.Throws<ClientConfigError>(() => settings.GetSetting("NoSuchSetting"));
        }

        [Fact]
        public void RelationWithoutObidIsRefused()
        {
            IPdmGraph graph = PdmGraphFactory.GetPdmGraph();
            graph.Clear();
            // A structure relation with Left and Right but no OBID attribute.
            XElement answer = Response("expand", Obj(Parent, "100-0100", PwbInfo(("CadPartNumber", "100-0100"))),
                new XElement("r", new XElement("a", new XAttribute("name", "Class"), "/CAD Structure/Structure"),
                    new XElement("a", new XAttribute("name", "Left"), Parent), new XElement("a", new XAttribute("name", "Right"), Parent)));

            Assert.Throws<PwbException>(() => graph.UpdateFromResponseXml(answer));
        }

        [Fact]
        public void RelationToRightObjectWithAsSavedIdIsCreated()
        {
            // Uses GetPdmGraph(true) and does not call Clear.
            IPdmGraph graph = PdmGraphFactory.GetPdmGraph(true);
            // Child1's PwbAsSavedID is its own OBID.
            graph.UpdateFromResponseXml(Response("query", Obj(Parent, "100-0100"), Obj(Child1, "100-0001", PwbInfo(("PwbAsSavedID", Child1)))));
            IPdmObj child = graph.GetObjectFromKey(Child1);

            IPdmRel relation = graph.CreateNewRelation("/CAD Structure/Structure", graph.GetObjectFromKey(Parent), child);

            // The asOpenedinCAD right object must be the very child object, not a copy.
            Assert.Same(child, relation.GetRightObject(ExpandMode.asOpenedinCAD));
        }

        [Fact]
        public void SupersedingRelationTakesOverTheLinkOfTheOldOne()
        {
            const string OldRel = "33333333333333333333333333333333", NewRel = "44444444444444444444444444444444";
            IPdmGraph graph = PdmGraphFactory.GetPdmGraph();
            graph.Clear();
            // Links map a (parent number, child number) pair to a PDM relation.
            CadPdmLinkContainer links = CadPdmLinkContainerFactory.GetCadPdmLinkContainer();
            graph.UpdateFromResponseXml(Response("expand", Obj(Parent, "100-0100"), Obj(Child1, "100-0001"),
                Rel(OldRel, Parent, Child1, new[] { "BRACKET_1" }, new[] { ("0", "0", "0") })));
            links.SetLinkToPdmRelation("100-0100", "100-0001", graph.GetRelationFromKey(OldRel));
            XElement newRel = Rel(NewRel, Parent, Child1, new[] { "BRACKET_1" }, new[] { ("0", "0", "0") });
            // The last "a" from Rel is PwbInfo; adding PwbSupersedes there names the old relation.
            newRel.Elements("a").Last().Add(new XElement("v", new XAttribute("name", "PwbSupersedes"), OldRel));

            graph.UpdateFromResponseXml(Response("checkIn", Obj(Parent, "100-0100"), Obj(Child1, "100-0001"), newRel));

            // After the checkIn answer, the link for the same pair points at the superseding
            // relation.
            Assert.Equal(NewRel, links.GetPdmRelation("100-0100", "100-0001").GetKey());
        }

        [Fact]
        public void ChildRelationsKeepReleaseStateNewestVersionAndOtherInstanceNames()
        {
            IPdmGraph graph = PdmGraphFactory.GetPdmGraph();
            graph.Clear();
            XElement withoutMode = Rel("11111111111111111111111111111111", Parent, Child1, new[] { "BOLT", "BOLT_2" }, new[] { ("0", "0", "0"), ("1", "0", "0") });
            // Without PwbExpandMode the relation must still serve Current expansion.
            withoutMode.Descendants("v").Single(v => (string)v.Attribute("name") == "PwbExpandMode").Remove();
            graph.UpdateFromResponseXml(Response("expand", Obj(Parent, "100-0100", PwbInfo(("CadPartNumber", "100-0100"))),
                Obj(Child1, "100-0001", new XElement("a", new XAttribute("name", "is_released"), "0"), PwbInfo(("CadPartNumber", "100-0001"))), withoutMode));
            Item parent = new Item(correspondingPdmObject: graph.GetObjectFromKey(Parent));

            // The child has is_released 0, so Released expansion yields nothing.
            Assert.Empty(parent.GetDirectPdmChildNodes("", ExpandMode.Released));
            Relation bolts = parent.GetDirectPdmChildNodes("", ExpandMode.Current)["100-0001"];
            // Renaming re-keys the instance dictionary: BOLT becomes NUT, giving keys BOLT_2 and
            // NUT.
            bolts.GetPdmChildInstances()["BOLT"].SetName("NUT");
            Assert.Equal(new[] { "BOLT_2", "NUT" }, bolts.GetPdmChildInstances().Keys.OrderBy(k => k));

            // Two versions of 100-0001 with PwbVersion "9" and "10"; Current must pick Child2,
            // although an ordinal string comparison would rank "9" higher.
            graph.Clear();
            graph.UpdateFromResponseXml(Response("expand", Obj(Parent, "100-0100", PwbInfo(("CadPartNumber", "100-0100"))),
                Obj(Child1, "100-0001", PwbInfo(("CadPartNumber", "100-0001"), ("PwbVersion", "9"))),
                Obj(Child2, "100-0001", PwbInfo(("CadPartNumber", "100-0001"), ("PwbVersion", "10"))),
                Rel("11111111111111111111111111111111", Parent, Child1, new[] { "BOLT" }, new[] { ("0", "0", "0") }),
                Rel("22222222222222222222222222222222", Parent, Child2, new[] { "BOLT" }, new[] { ("0", "0", "0") })));
            parent = new Item(correspondingPdmObject: graph.GetObjectFromKey(Parent));

            Assert.Equal(Child2, parent.GetDirectPdmChildNodes("", ExpandMode.Current)["100-0001"].RightItem.OBID);
        }

        [Fact]
        public void ItemCopyKeepsPwbInfoAndRemoveDropsThePartLink()
        {
            Item template = new Item("100-0200");
            template.SetPwbInfoAttribute("CadUDPValues", "{steel}");
            // The copy constructor keeps PwbInfo values.
            Assert.Equal("{steel}", new Item(template).GetPwbInfoAttribute("CadUDPValues"));

            IPdmGraph graph = PdmGraphFactory.GetPdmGraph();
            graph.Clear();
            // A /Part/Assembly object linked to the document by a "Part CAD" relation, part on the
            // left.
            graph.UpdateFromResponseXml(Response("expand", Obj(Child1, "100-0001", PwbInfo(("CadPartNumber", "100-0001"))),
                new XElement("o", new XElement("a", new XAttribute("name", "OBID"), Parent), new XElement("a", new XAttribute("name", "Class"), "/Part/Assembly"),
                    new XElement("a", new XAttribute("name", "item_number"), "P-0001"), new XElement("a", new XAttribute("name", "is_current"), "1"), PwbInfo(("CadPartNumber", "P-0001"))),
                new XElement("r", new XElement("a", new XAttribute("name", "OBID"), "33333333333333333333333333333333"), new XElement("a", new XAttribute("name", "Class"), "Part CAD"),
                    new XElement("a", new XAttribute("name", "Left"), Parent), new XElement("a", new XAttribute("name", "Right"), Child1))));
            Item document = new Item(correspondingPdmObject: graph.GetObjectFromKey(Child1));
            Assert.Equal("P-0001", document.CorrespondingPart().ItemNumber);

            // Remove drops the link on both sides: the document has no part and the part no
            // relations.
            document.Remove();
            Assert.Null(document.CorrespondingPart());
            Assert.Empty(new Item(correspondingPdmObject: graph.GetObjectFromKey(Parent)).PartRelations);
        }

        [Fact]
        public void ReferenceNodeOfAnotherPartIsRefused()
        {
            // Creates two real NX parts in XmapDir so each has its own reference node.
            List<NXOpen.BasePart> parts = new[] { "DS-REF-A", "DS-REF-B" }.Select(name =>
            {
                NXOpen.FileNew fileNew = NXOpen.Session.GetSession().Parts.FileNew();
                fileNew.NewFileName = System.IO.Path.Combine(Settings.Instance.XmapDir, name + ".prt");
                return (NXOpen.BasePart)fileNew.Commit();
            }).ToList();
            try
            {
                // Registers the parts in the NX data cache so GlobalData can find their reference
                // nodes by part number.
                parts.ForEach(part => TELDEVIA.PDM.NXCoreConnector.CadInfoCache.CachedNxData.AddBasePartToDictionaries(part, true));
                Item item = new Item(null, null, null, null, "/CAD/Mechanical/Part", "DS-REF-A");
                item.CorrespondingCadRefNode = GlobalData.GetCadRefInSessionForPartNumber("DS-REF-A");

                // Assigning another part's node must throw and leave the DS-REF-A node in place.
                Assert.Throws<PwbException>(() => item.CorrespondingCadRefNode = GlobalData.GetCadRefInSessionForPartNumber("DS-REF-B"));
                Assert.Equal("DS-REF-A", item.CorrespondingCadRefNode.GetName());
            }
            finally
            {
                // Unregisters the parts before closing them so the cache holds no closed parts.
                parts.ForEach(part => TELDEVIA.PDM.NXCoreConnector.CadInfoCache.CachedNxData.RemoveBasePartFromDictionaries(part));
                parts.ForEach(part => part.Close(NXOpen.BasePart.CloseWholeTree.True, NXOpen.BasePart.CloseModified.CloseModified, null));
            }
        }
    }
}
