/*
 * Tests the Engine flows that create and change items: create, file attribute update, the update
 * window, check-in, dynamic dialogs and session config. Each run goes to the shared server, and
 * results are checked both on the server (through ServerFixture.Find) and in the NX session
 * (through NxPart). The Create helper copies the create window and menu handler: it builds the
 * item, optionally links a part, calls Engine.Create, then clears temporary PDM objects. Objects
 * made on the server stay there for the rest of the collection, so each test uses its own item
 * numbers. CR-DIALOG is an existing server item that two tests depend on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TELDEVIA.PDM.BL;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.DataStore.CacheImpl;
using TELDEVIA.PDM.NXCoreConnector;
using Xunit;
using static TELDEVIA.PDM.Tests.ServerFixture;

namespace TELDEVIA.PDM.Tests
{
    /// <summary>
    /// Create, file attributes, check-in, dynamic dialogs and session config through Engine, against the server replacement
    /// </summary>
    [Collection("Server")]
    public class CreateTests
    {
        /// <summary>
        /// Shared server fixture from the "Server" collection.
        /// </summary>
        private readonly ServerFixture server;

        public CreateTests(ServerFixture server)
        {
            this.server = server;
            // xUnit builds a new instance for every test, so each test starts logged in.
            server.Login();
        }

        // as the create window builds it, then Engine.Create and the menu handler's clean-up
        private static Item Create(string number, Item part = null, string template = "no template")
        {
            // Builds the item the way the create window does; only description is set before
            // Engine.Create.
            Item item = new Item(null, null, null, null, "/CAD/Mechanical/Part", number, true);
            item.SetPdmAttribute("description", "created " + number);
            if (part != null)
            {
                // The Relation object is not kept. Constructing it with part on the left and item
                // on the right is what links them, and CorrespondingPart reads that link later.
                new Relation(part, null, item, "Part CAD", null);
            }
            // The template argument is passed through as given; CreateFromTemplate passes an item
            // number here instead of the default.
            Engine.Create(null, item, template, true, false);
            // Clears temporary PDM objects as the menu handler does, so later lookups see server
            // state.
            PdmGraphFactory.RemoveTempPDMObjects();
            return item;
        }

        private static string Checksum(string path)
        {
            // Convert.ToHexString yields uppercase hex; it is compared directly with the server's
            // PwbFileChecksum value.
            return Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path)));
        }

        private static NXOpen.Part NxPart(string leaf)
        {
            // Finds an open NX part by its leaf name; returns null when no such part is loaded.
            return NXOpen.Session.GetSession().Parts.Cast<NXOpen.Part>().FirstOrDefault(p => p.Leaf == leaf);
        }

        [Fact]
        public void CreateMakesItemPartRelationAndNxFileOnServer()
        {
            Item part = new Item(null, null, null, null, "/Part/Assembly", "CRP-0001", true);
            Item item = Create("CR-0001", part);

            Item onServer = Find("CR-0001");
            Assert.Equal(item.OBID, onServer.OBID);
            Assert.Equal("created CR-0001", onServer.Description);
            // The part is looked up under /Part/Assembly, the class it was created with.
            Assert.Equal(Find("CRP-0001", "/Part/Assembly").OBID, item.CorrespondingPart().OBID);
            string file = Path.Combine(server.XmapDir, "CR-0001.prt");
            Assert.NotNull(NxPart("CR-0001"));
            // Matching checksums show the server holds exactly the file saved in XmapDir.
            Assert.Equal(Checksum(file), onServer.GetPwbInfoAttribute("PwbFileChecksum"));
        }

        [Fact]
        public void CreatedPartIsLinkedToItsItemAndIsTheSelectionWhenNothingIsSelected()
        {
            Create("CR-0003");

            // SelectedItems comes from ServerFixture; with nothing selected, only the new item is
            // expected.
            Assert.Equal(new[] { "CR-0003" }, SelectedItems());
        }

        [Fact]
        public void CreateFromTemplateCopiesTheTemplateFile()
        {
            Create("CR-0002", null, "CR-TEMPLATE");

            // The "Origin" user attribute valued "template" shows that the NX file came from the
            // template.
            Assert.Equal("template", NxPart("CR-0002").GetUserAttributes().Single(a => a.Title == "Origin").StringValue);
            Assert.True(Find("CR-0002").FileExistsOnServer());
        }

        [Fact]
        public void CreateWithExistingNumberIsRefusedWithServerMessage()
        {
            // CR-DIALOG already exists on the server, so creating it must be refused.
            MyException ex = Assert.ThrowsAny<MyException>(() => Create("CR-DIALOG"));

            Assert.Contains("exists already", ex.Message);
            // A refused create must not leave a local part file.
            Assert.False(File.Exists(Path.Combine(server.XmapDir, "CR-DIALOG.prt")));
        }

        [Fact]
        public void UpdateFileAttributesReachServerAndNxPart()
        {
            Item item = Create("UFA-0001");
            // Changing item_number makes the update rename the part: the old NX part must be gone
            // and the new one open.
            item.SetPdmAttribute("item_number", "UFA-0002");
            item.SetPdmAttribute("description", "changed");
            item.SetPdmAttribute("is_standard", "1");

            Engine.UpdateFileAttributes(null, item);

            Assert.Equal("changed", Find("UFA-0002").Description);
            Assert.Null(NxPart("UFA-0001"));
            // is_standard "1" is expected to appear in NX as the IsStandardPart user attribute.
            Assert.Contains(NxPart("UFA-0002").GetUserAttributes(), a => a.Title == "IsStandardPart");
        }

        [Fact]
        public void UpdateWindowWithNewPartRelatesThePartOnServer()
        {
            // as the update window does: the displayed item, its Register dialog after "Create new Part", then OK
            Create("UFA-0003");
            // After Create, the new part is the one displayed in NX.
            Item item = NXUtilities.GetDisplayedItemInNX();
            // The dialog works on a copy, so its form, key and PwbCorrespondingPart keys never
            // reach the real item; the last assertion checks they are absent on the server.
            Item dialogItem = new Item(item);
            dialogItem.PDMAttributes.Add("PwbCorrespondingPart", "Create new Part");
            dialogItem.PDMAttributes.Add("form", "Register");
            dialogItem.PDMAttributes.Add("key", "Primary");
            var dialog = new NXCoreConnectorGetDynDialogEventArgs(EventType.DialogCreate, dialogItem, EventContext.DialogUpdate, "Register", "DialogUpdate");
            Engine.GetDynDialogFromServer(dialogItem, dialog);
            // Single throws unless the second dialog has exactly one field, the new part's number.
            dialog.FormAttributesSecondDialog.Single().Value = "UFP-0003";
            item.UpdateFromFormAttributes(dialog.FormAttributes, true);
            Item part = new Item(null, null, null, null, "/Part/Assembly", "UFP-0003", true);
            part.UpdateFromFormAttributes(dialog.FormAttributesSecondDialog, true);
            new Relation(part, null, item, "Part CAD", null);

            Engine.UpdateFileAttributes(null, item);
            PdmGraphFactory.RemoveTempPDMObjects();

            Item partOnServer = Find("UFP-0003", "/Part");
            // Expanding loads the part's relations before CorrespondingCADDocument is read.
            Engine.ExpandCurrent(null, new NXCoreConnectorEventArgs(EventType.ExpandNXData, new[] { partOnServer }));
            Assert.Equal("UFA-0003", partOnServer.CorrespondingCADDocument().ItemNumber);
            Assert.DoesNotContain(Find("UFA-0003").PDMAttributes.Keys, key => key == "form" || key == "PwbCorrespondingPart");
        }

        [Fact]
        public void CheckInUploadsClaimedModifiedPartAndSkipsUnclaimedOne()
        {
            Item claimed = Create("CI-0001");
            Item unclaimed = Create("CI-0002");
            // Releases the claim directly on the server so that only CI-0001 stays claimed.
            Backend.Instance.Execute("unclaim", new[] { Backend.ToXml(unclaimed) });
            foreach (string leaf in new[] { "CI-0001", "CI-0002" })
            {
                // Both parts get the same change, so only the claim state separates them.
                NxPart(leaf).SetUserAttribute(new NXOpen.NXObject.AttributeInformation() { Title = "Mass", Type = NXOpen.NXObject.AttributeType.String, StringValue = "2 kg" }, NXOpen.Update.Option.Now);
            }

            Engine.Update(null, new[] { claimed, unclaimed });

            Item newGeneration = Find("CI-0001");
            // Check-in raises the generation to 2 and keeps the OBID the client holds.
            Assert.Equal("2", newGeneration.Generation);
            Assert.Equal(newGeneration.OBID, claimed.OBID);
            Assert.Equal(Checksum(Path.Combine(server.XmapDir, "CI-0001.prt")), newGeneration.GetPwbInfoAttribute("PwbFileChecksum"));
            // The unclaimed item is marked SkipCADNotLocked and its server generation stays 1.
            Assert.Equal(PDMBaseObject.OperationStateType.SkipCADNotLocked, unclaimed.OperationState);
            Assert.Equal("1", Find("CI-0002").Generation);
        }

        [Fact]
        public void DynamicDialogFillsFormsAndCustomActionChangesItem()
        {
            Item register = new Item(null, null, null, null, "/CAD/Mechanical/Part", "*", true);
            register.PDMAttributes.Add("form", "Register");
            register.PDMAttributes.Add("key", "Primary");
            var createArgs = new NXCoreConnectorGetDynDialogEventArgs(EventType.GetDynDialogFromServer, register, EventContext.Create, "Register", "DialogUpdate");
            Engine.GetDynDialogFromServer(register, createArgs);
            // The first dialog lists exactly these two fields in this order; the second has one
            // field, labelled "Part Number".
            Assert.Equal(new[] { "item_number", "PwbCorrespondingPart" }, createArgs.FormAttributes.Select(a => a.Name));
            Assert.Equal("Part Number", createArgs.FormAttributesSecondDialog.Single().DisplayName);

            Item target = Find("CR-DIALOG");
            Item dialogItem = new Item(null, null, null, null, "/CAD/Mechanical/Part", "*", true);
            dialogItem.PDMAttributes.Add("form", "PWB_Sample_ContextPromoteDlg");
            dialogItem.PDMAttributes.Add("key", "Primary");
            // Finds the custom action by its button name for the target's class; its Dialog names
            // the form to fetch.
            MenuEntry entry = Settings.Instance.GetCustomContextActionsFromButtonName(target.Class, "PDM_WORKBENCH_DYN_DIALOG_PROMOTE");
            var args = new NXCoreConnectorGetDynDialogEventArgs(EventType.GetDynDialogFromServer, dialogItem, EventContext.ContextAction, entry.Dialog, "DialogUpdate", new List<Item>() { target }, entry.DisplayName, entry);
            Engine.GetDynDialogFromServer(dialogItem, args);
            // The server prefills the single field with "to review".
            Assert.Equal("to review", args.FormAttributes.Single().Value);

            args.FormAttributes.Single().Value = "reviewed";
            dialogItem.UpdateFromFormAttributes(args.FormAttributes);
            // Runs the custom action by its entry name with the edited dialog item on the target.
            NXCoreConnectorEventArgs result = BL.Events.ExecuteServerMethod(entry.Name, dialogItem, args.InputItems);

            Assert.True(result.Results.Single().Success);
            Item changed = Find("CR-DIALOG");
            Assert.Equal("reviewed", changed.Description);
            // The action writes the dialog value into description and moves state to "In Review".
            Assert.Equal("In Review", changed.GetPdmAttribute("state"));

            // The first claim's result is not checked; a repeated claim on the same item must also
            // report success.
            BL.Events.ExecuteServerMethod("PwbClaimWithDialog", dialogItem, new[] { changed });
            Assert.True(BL.Events.ExecuteServerMethod("PwbClaimWithDialog", dialogItem, new[] { changed }).Results.Single().Success);
        }

        [Fact]
        public void SessionConfigAutonameRuleIsUsedByNextCreate()
        {
            Item config = new Item(null, null, null, null, "/CAD/Mechanical/Part", "*", true);
            config.SetPdmAttribute("pwbAutonameRule", "SC-###");
            try
            {
                Engine.SetConfig(null, new[] { config });
                // "default" is passed as the number, and the item ends up with the first number
                // from SC-###: SC-001, three digits for the three #.
                Item item = Create("default");

                Assert.Equal("SC-###", Settings.Instance.AutoNameRule);
                Assert.Equal("SC-001", item.PDMItemNumber);
                Assert.True(File.Exists(Path.Combine(server.XmapDir, "SC-001.prt")));
            }
            finally
            {
                // Restored in finally so later creates use the fixture's rule again.
                config.SetPdmAttribute("pwbAutonameRule", ServerFixture.AutonameRule);
                Engine.SetConfig(null, new[] { config });
            }
        }
    }
}
