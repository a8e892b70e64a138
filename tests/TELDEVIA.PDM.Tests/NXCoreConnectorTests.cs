/*
 * Tests the NX side of the connector: menu actions behind the licence check, part callbacks that
 * keep the CAD cache in step with the session, and selection and context menus of loaded
 * components. It also covers worker-thread reads of a partly loaded part, attribute sync to CAD,
 * the shell-based URL opener and ShowInNX. Helpers create parts and assemblies in fresh subfolders
 * of the exchange folder. PdmItem injects a synthetic query response into the PDM graph, so items
 * exist without a server call. All tests share the single NX session and UI held in static fields,
 * so each test closes the parts it opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using NXOpen;
using NXOpen.Assemblies;
using NXOpen.MenuBar;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.DataStore.CacheImpl;
using TELDEVIA.PDM.NXCoreConnector;
using TELDEVIA.PDM.NXCoreConnector.CadInfoCache;
using Xunit;

namespace TELDEVIA.PDM.Tests
{
    [Collection("Server")]
    public class NXCoreConnectorTests
    {
        /// <summary>
        /// One session and UI for the whole class, matching NX's single session.
        /// </summary>
        private static readonly Session session = Session.GetSession();
        private static readonly UI ui = UI.GetUI();
        /// <summary>
        /// Kept so that only the tests that need a login perform one. The menu test starts logged
        /// out.
        /// </summary>
        private readonly ServerFixture server;

        public NXCoreConnectorTests(ServerFixture server)
        {
            this.server = server;
        }

        private static string NewFolder(string name)
        {
            // The GUID in "N" format adds 32 hex digits without dashes, so each call gets a new
            // folder and part names from earlier runs do not clash.
            string dir = Path.Combine(Settings.Instance.XmapDir, name + "_" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static Part NewPart(string path)
        {
            FileNew fileNew = session.Parts.FileNew();
            fileNew.NewFileName = path;
            fileNew.MakeDisplayedPart = true;
            // MakeDisplayedPart makes the new file the displayed part. The cast assumes Commit
            // returns a Part.
            return (Part)fileNew.Commit();
        }

        /// <summary>
        /// Assembly file with one component per child file, all saved; the parts stay open
        /// </summary>
        private static Part NewAssembly(string dir, string name, params string[] children)
        {
            Part assembly = NewPart(Path.Combine(dir, name + ".prt"));
            foreach (string child in children)
            {
                Part part = NewPart(Path.Combine(dir, child + ".prt"));
                // Each child is saved before it is added, so the assembly refers to a file on
                // disk. Every child is placed at the origin with an identity orientation.
                part.Save(BasePart.SaveComponents.False, BasePart.CloseAfterSave.False);
                assembly.ComponentAssembly.AddComponent(part, "MODEL", child, new Point3d(), new Matrix3x3 { Xx = 1, Yy = 1, Zz = 1 }, -1, out _);
            }
            assembly.Save(BasePart.SaveComponents.False, BasePart.CloseAfterSave.False);
            return assembly;
        }

        private static Item PdmItem(string obid, string number, string lockedBy, string state, params XElement[] more)
        {
            // Local helper that builds an <a name="..."> attribute element.
            XElement Attr(string name, string value) => new XElement("a", new XAttribute("name", name), value);
            // The synthetic response reports a succeeded query for one current
            // /CAD/Mechanical/Part object whose native file is number.prt. Extra elements, such as
            // a PwbInfo block, go into the same object.
            PdmGraphFactory.GetPdmGraph().UpdateFromResponseXml(new XElement("pwbResponse", new XElement("function", new XAttribute("name", "query"), new XAttribute("status", "Succeeded"),
                new XElement("o", Attr("OBID", obid), Attr("Class", "/CAD/Mechanical/Part"), Attr("item_number", number), Attr("native_file", number + ".prt"),
                    Attr("is_current", "1"), Attr("locked_by_id", lockedBy), Attr("state", state), more))));
            // Wraps the graph object just stored under this OBID.
            return new Item(correspondingPdmObject: PdmGraphFactory.GetPdmGraph().GetObjectFromKey(obid));
        }

        [Fact]
        public void StartRegistersTheMenuActionsBehindTheLicenceAndThePartCallbacksOnce()
        {
            // Press first shows an empty message, so LastMessage afterwards holds only what the
            // pressed action wrote. Menu ids are the action name with a BL_ prefix.
            string Press(string action)
            {
                ui.NXMessageBox.Show("", NXMessageBox.DialogType.Information, "");
                ui.MenuBarManager.Press("BL_" + action);
                return ui.NXMessageBox.LastMessage;
            }
            // Select() with no components clears the selection.
            ui.SelectionManager.Select();
            foreach (string action in new[] { "login", "query", "showattributes", "openinaras", "createfile", "update", "setsessionconfig",
                "lock", "unlock", "revise", "promote", "replace", "addcomponent", "syncstructuretopart" })
            {
                // Before any login, every listed action stops at the same check and reports the
                // same message.
                Assert.Equal("PDM Workbench NX: MnWrapper not available.", Press(action));
            }
            // dyndialog checks the selection first, so with nothing selected it asks for exactly
            // one item instead.
            Assert.Equal("Please select exactly one Item to perform this action.", Press("dyndialog"));
            server.Login();
            ServerFixture.LoadStructure("LD-0900");
            ui.SelectionManager.Select(session.Parts.Display.ComponentAssembly.RootComponent.GetChildren().Single());
            ui.NXMessageBox.Show("", NXMessageBox.DialogType.Information, "");
            // The second argument names the promote entry of the dynamic dialog. With no window
            // handler attached, the action reports that it is not initialized, and the message is
            // read after the loaded part is closed.
            ui.MenuBarManager.Press("BL_dyndialog", "PDM_WORKBENCH_DYN_DIALOG_PROMOTE");
            ui.SelectionManager.Select();
            session.Parts.Display.Close(BasePart.CloseWholeTree.True, BasePart.CloseModified.CloseModified, null);
            Assert.Equal("DoOpenShowDynDialogWindow has not been initialized", ui.NXMessageBox.LastMessage);
            bool about = false;
            ShowAboutItemsHandler show = sender => about = true;
            Engine.DoShowAbout += show;
            Press("about");
            Engine.DoShowAbout -= show;
            Assert.True(about);
            server.Login();
            // Logging out must clear the stored credentials.
            Press("logout");
            Assert.Null(GlobalData.CredentialsOfCurrentUser);

            // With registration done and a login, closing one new part must raise DoNXPartClosed
            // exactly once, so handlers are not stacked.
            PartCallbacks.Register();
            server.Login();
            int closed = 0;
            NXCoreConnectorPartClosedEventHandler count = (sender, args) => closed++;
            Engine.DoNXPartClosed += count;
            NewPart(Path.Combine(NewFolder("once"), "ONCE1.prt")).Close(BasePart.CloseWholeTree.True, BasePart.CloseModified.CloseModified, null);
            Engine.DoNXPartClosed -= count;
            Assert.Equal(1, closed);
        }

        [Fact]
        public void PartCallbacksKeepTheCadCachesWhileLoggedIn()
        {
            server.Login();
            string dir = NewFolder("callbacks");
            // Once the assembly and its child are closed, neither name may remain in the cache.
            NewAssembly(dir, "ASM3", "CHILD3").Close(BasePart.CloseWholeTree.True, BasePart.CloseModified.CloseModified, null);
            Assert.False(CachedNxData.IsPartInSession("ASM3"));
            Assert.False(CachedNxData.IsPartInSession("CHILD3"));

            // Loading all components brings CHILD3 into the session, and therefore into the cache,
            // along with ASM3.
            session.Parts.LoadOptions.ComponentsToLoad = NXOpen.LoadOptions.LoadComponents.All;
            Part assembly = (Part)session.Parts.Open(Path.Combine(dir, "ASM3.prt"), out _);
            Assert.True(CachedNxData.IsPartInSession("ASM3"));
            Assert.True(CachedNxData.IsPartInSession("CHILD3"));

            // Changing a user attribute must mark the cached ASM3 entry as Modified.
            assembly.SetUserAttribute(new NXObject.AttributeInformation { Title = "MATERIAL", Type = NXObject.AttributeType.String, StringValue = "steel" }, Update.Option.Now);
            Assert.Equal(PDMBaseObject.ModifyStateType.Modified, CachedNxData.GetRefItfFromItemNumber("ASM3").GetModifyState());

            // Renaming the part must make the cache know it under its new leaf name ASM3B.
            assembly.AssignPermanentName(Path.Combine(dir, "ASM3B.prt"));
            Assert.True(CachedNxData.IsPartInSession("ASM3B"));

            // Closing the whole tree removes both the renamed assembly and its child from the
            // cache.
            assembly.Close(BasePart.CloseWholeTree.True, BasePart.CloseModified.CloseModified, null);
            Assert.False(CachedNxData.IsPartInSession("ASM3B"));
            Assert.False(CachedNxData.IsPartInSession("CHILD3"));
        }

        [Fact]
        public void LoadedChildIsSelectedAsItsItemAndItsContextMenuOffersWhatTheLockAndReleaseStateAllow()
        {
            server.Login();
            ServerFixture.LoadStructure("LD-0900");
            Part assembly = session.Parts.Display;
            // LD-0900 has one child, which itself has one child. The two are named after the lock
            // state their menus are expected to show.
            Component free = assembly.ComponentAssembly.RootComponent.GetChildren().Single(), mine = free.GetChildren().Single();

            // Selects the component, opens its context menu, and clears the selection before
            // reading the button names of the "PDM Integration" submenu.
            string[] Entries(Component selected)
            {
                ui.SelectionManager.Select(selected);
                ContextMenu menu = ui.MenuBarManager.OpenContextMenu("Assemblies.Component");
                ui.SelectionManager.Select();
                return menu.Submenus.Single(m => m.Name == "PDM Integration").Buttons.Select(b => b.ButtonName).ToArray();
            }
            // Everything is read before the assembly is closed, so the assertions below work on
            // captured arrays.
            string[] items = ServerFixture.SelectedItems(free, mine), freeEntries = Entries(free), mineEntries = Entries(mine);
            assembly.Close(BasePart.CloseWholeTree.True, BasePart.CloseModified.CloseModified, null);

            Assert.Equal(new[] { "LD-0901", "LD-0902" }, items);
            // Assert.Subset takes the superset first, so the free component's menu must contain
            // all five listed entries and may contain more.
            Assert.Subset(freeEntries.ToHashSet(), new[] { "PDM_WORKBENCH_LOCK", "PDM_WORKBENCH_LOCK_ALL", "PDM_WORKBENCH_PROMOTE", "PDM_WORKBENCH_DYN_DIALOG_PROMOTE", "PDM_WORKBENCH_OPENINARAS" }.ToHashSet());
            Assert.DoesNotContain("PDM_WORKBENCH_UNLOCK", freeEntries);
            Assert.DoesNotContain("PDM_WORKBENCH_REVISE", freeEntries);
            Assert.Subset(mineEntries.ToHashSet(), new[] { "PDM_WORKBENCH_UNLOCK", "PDM_WORKBENCH_UNLOCK_ALL" }.ToHashSet());
            Assert.DoesNotContain("PDM_WORKBENCH_LOCK", mineEntries);
            Assert.DoesNotContain("PDM_WORKBENCH_DYN_DIALOG_PROMOTE", mineEntries);
        }

        [Fact]
        public void PartlyLoadedPartValuesAreReadOnAWorkerThreadBeforeTheyAreCachedAndItsNameIsUpdated()
        {
            string dir = NewFolder("worker");
            NewAssembly(dir, "WORKER1", "WORKER2").Close(BasePart.CloseWholeTree.True, BasePart.CloseModified.CloseModified, null);
            // Opening with no components leaves WORKER1 partly loaded. The option is set back to
            // All straight away so later opens load fully.
            session.Parts.LoadOptions.ComponentsToLoad = NXOpen.LoadOptions.LoadComponents.None;
            Part part = (Part)session.Parts.Open(Path.Combine(dir, "WORKER1.prt"), out _);
            session.Parts.LoadOptions.ComponentsToLoad = NXOpen.LoadOptions.LoadComponents.All;
            // LongRunning gives the read a dedicated thread off the test thread, and Result blocks
            // until it finishes. For this partly loaded part, both values must come back false.
            var values = System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                OriginalBasePart wrapper = new OriginalBasePart(part);
                return (wrapper.IsFullyLoaded(), wrapper.HasDrawing());
            }, System.Threading.Tasks.TaskCreationOptions.LongRunning).Result;
            // A second wrapper on the test thread. After UpdateCachedName, GetName must still
            // return WORKER1 once the part is closed.
            OriginalBasePart named = new OriginalBasePart(part);
            named.UpdateCachedName("WORKER1");
            part.Close(BasePart.CloseWholeTree.True, BasePart.CloseModified.CloseModified, null);

            Assert.Equal((false, false), values);
            Assert.Equal("WORKER1", named.GetName());
        }

        [Fact]
        public void SyncToCadWritesTheItemsStoredAttributesAndNoneLeftOverToANewItem()
        {
            string dir = NewFolder("udp");
            Part stored = NewPart(Path.Combine(dir, "UDP1.prt")), fresh = NewPart(Path.Combine(dir, "UDP2.prt"));
            // Weight starts at 1, so the sync has to overwrite an existing value with 40000.
            stored.SetUserAttribute(new NXObject.AttributeInformation { Title = "Weight", Type = NXObject.AttributeType.Integer, IntegerValue = 1 }, Update.Option.Now);
            XElement V(string name, string value) => new XElement("v", new XAttribute("name", name), value);
            // PwbInfo holds parallel brace-delimited lists of names, display names, values and
            // directions. Both entries are PdmToCad, and the part attributes end up titled by the
            // display names, Material and Weight.
            Item item = PdmItem("5B000000000000000000000000000001", "UDP1", "", "In Work", new XElement("a", new XAttribute("name", "PwbInfo"),
                V("CadUDPNames", "{MATERIAL}{WEIGHT}"), V("CadUDPDisplayNames", "{Material}{Weight}"), V("CadUDPValues", "{steel}{40000}"), V("CadUDPDirections", "{PdmToCad}{PdmToCad}")));
            // Built from a number only, with no stored attributes. After the sync, UDP2 must not
            // carry the Material attribute written to UDP1.
            Item newItem = new Item("UDP2");

            NXUtilities.SyncUserDefAttrToCAD(ref item);
            NXUtilities.SyncUserDefAttrToCAD(ref newItem);
            var attributes = stored.GetUserAttributes().ToDictionary(a => a.Title);
            bool leftOver = fresh.GetUserAttributes().Any(a => a.Title == "Material");
            // The attributes are read before closing, because the parts are gone afterwards.
            stored.Close(BasePart.CloseWholeTree.True, BasePart.CloseModified.CloseModified, null);
            fresh.Close(BasePart.CloseWholeTree.True, BasePart.CloseModified.CloseModified, null);

            Assert.Equal("steel", attributes["Material"].StringValue);
            Assert.Equal(40000, attributes["Weight"].IntegerValue);
            Assert.False(leftOver);
        }

        [Fact]
        public void OpenInArasWithoutBrowserSetOpensTheItemsUrlThroughTheShell()
        {
            server.Login();
            Item item = ServerFixture.Find("BL-0001");
            // The fake opener writes its first argument to a temporary file and then renames it,
            // so the test never reads a half-written file.
            string dir = NewFolder("opener"), opener = Path.Combine(dir, "xdg-open"), received = Path.Combine(dir, "url.txt"), path = Environment.GetEnvironmentVariable("PATH");
            File.WriteAllText(opener, "#!/bin/sh\nprintf %s \"$1\" > \"" + received + ".tmp\" && mv \"" + received + ".tmp\" \"" + received + "\"\n");
            File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            // Putting the folder first on PATH makes the fake xdg-open the one that is found. PATH
            // is restored in finally.
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
            try
            {
                NXUtilities.DoOpenInAras(new List<Item> { item });
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            // The opener runs as a separate process, so the test waits up to 10 seconds for the
            // result file.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(received), 10000));
            // The expected URL is the server address, then "/?StartItem=CAD:", then the item's
            // OBID.
            Assert.Equal(server.Url + "/?StartItem=CAD:" + item.OBID, File.ReadAllText(received));
        }

        [Fact]
        public void ShowInNXOpensTheFileFromTheExchangeFolder()
        {
            // The number takes the first six GUID hex digits in upper case. The file is saved and
            // closed, so it exists on disk but is not open in NX.
            string number = "SHOW5" + System.Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            NewPart(Path.Combine(Settings.Instance.XmapDir, number + ".prt")).Save(BasePart.SaveComponents.False, BasePart.CloseAfterSave.True);
            Assert.False(NXUtilities.OpenedInNX(number));

            // ShowInNX must open the file named by the item's native_file from the exchange folder
            // and display it.
            Engine.ShowInNX(null, PdmItem("5A000000000000000000000000000001", number, "", "In Work"));
            Assert.Equal(number, session.Parts.Display.Leaf);

            // An item whose file is not in the folder throws MyException with "not existing" in
            // its message.
            MyException missing = Assert.Throws<MyException>(() => Engine.ShowInNX(null, PdmItem("5A000000000000000000000000000002", "MISSING5", "", "In Work")));
            Assert.Contains("not existing", missing.Message);
            session.Parts.Display.Close(BasePart.CloseWholeTree.True, BasePart.CloseModified.CloseModified, null);
        }
    }
}
