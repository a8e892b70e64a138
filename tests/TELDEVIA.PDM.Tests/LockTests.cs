/*
 * Drives the Engine's lock, unlock, revise, promote, delete, structure-to-part sync and
 * relate-file handlers, with the test as sender. The tests then check the per-item Results, the
 * items' PDM and PwbInfo attributes, and the exchange folder. A refused item is reported in
 * args.Results with Success false and a user-message key. Only the test that points Settings at a
 * failing address expects an exception. Expansions a handler depends on are requested directly
 * from Backend before the handler runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NXOpen;
using TELDEVIA.PDM.BL;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.DataStore.CacheImpl;
using TELDEVIA.PDM.NXCoreConnector;
using Xunit;
using static TELDEVIA.PDM.Tests.ServerFixture;

namespace TELDEVIA.PDM.Tests
{
    /// <summary>
    /// Lock, unlock, revise, promote, delete, sync structure to part and relate active file to part through Engine
    /// </summary>
    [Collection("Server")]
    public class LockTests
    {
        /// <summary>
        /// Logs in before every test, because xUnit creates a new instance per test.
        /// </summary>
        public LockTests(ServerFixture server)
        {
            server.Login();
        }

        /// <summary>
        /// params lets one call carry several items, as the promote-refusal test does, or none at
        /// all, as the delete args do.
        /// </summary>
        private static NXCoreConnectorEventArgs Args(EventType type, params Item[] items)
        {
            return new NXCoreConnectorEventArgs(type, items);
        }

        [Fact]
        public void LockAllClaimsTheItemAndItsPdmChildren()
        {
            Item assembly = Find("LK-0100");
            // A full-depth expand (depth -1) puts LK-0101 and LK-0102 into the graph, so Lock with
            // the extra true argument reports all three items.
            Backend.Instance.Execute("expand", new[] { Backend.ToXml(assembly) }, ("depth", "-1"));
            NXCoreConnectorEventArgs args = new NXCoreConnectorEventArgs(EventType.Lock, new[] { assembly }, true);
            Engine.Lock(this, args);

            Assert.True(args.SuccessfullyHandled);
            Assert.Equal(new[] { "LK-0100", "LK-0101", "LK-0102" }, args.Results.Select(r => r.ItemNumber).OrderBy(n => n));
            Assert.All(args.Results, r => Assert.True(r.Success));
            // Both the PwbInfo checked-out user and the PDM locked_by_id are checked, so the claim
            // must show on both sides.
            Assert.All(args.Results, r => Assert.Equal(ServerFixture.User, r.Item.GetPwbInfoAttribute("PwbIsCheckedOutBy")));
            Assert.All(args.Results, r => Assert.NotEqual("", r.Item.GetPdmAttribute("locked_by_id")));
        }

        [Fact]
        public void AFailedCallAfterARefusedOneIsReportedAsTheFailure()
        {
            Item other = Find("LK-0001");
            // LK-0001 is the item the promote test expects to be refused with FileIsAlreadyLocked.
            // The unlock that follows then fails at the server and must throw
            // ExceptionServerError.
            Engine.Lock(this, Args(EventType.Lock, other));
            string url = Settings.Instance.Server;
            Settings.Instance.Server = url + "files/"; // an address the server answers with an HTTP error
            try
            {
                Assert.Throws<ExceptionServerError>(() => Engine.Unlock(this, Args(EventType.Unlock, other)));
            }
            finally
            {
                // Restored in finally, so later tests in the shared collection reach the real
                // server even when the assertion fails.
                Settings.Instance.Server = url;
            }
        }

        [Fact]
        public void UnlockReleasesTheClaim()
        {
            Item item = Find("LK-0002");
            Engine.Lock(this, Args(EventType.Lock, item));
            Assert.Equal(ServerFixture.User, item.GetPwbInfoAttribute("PwbIsCheckedOutBy"));

            NXCoreConnectorEventArgs args = Args(EventType.Unlock, item);
            Engine.Unlock(this, args);

            Assert.True(args.SuccessfullyHandled);
            Assert.True(args.Results.Single().Success);
            // After unlocking, both attributes read as the empty string.
            Assert.Equal("", item.GetPwbInfoAttribute("PwbIsCheckedOutBy"));
            Assert.Equal("", item.GetPdmAttribute("locked_by_id"));
        }

        [Fact]
        public void ReviseMakesANewGenerationOfAReleasedItem()
        {
            Item released = Find("LK-0008");
            NXCoreConnectorEventArgs args = Args(EventType.Revise, released);
            Engine.Revise(this, args);

            // The revision is a separate object with its own OBID, generation 2 and state
            // Preliminary. The released input keeps its OBID.
            Item revision = args.ResultItems.Single();
            Assert.True(args.Results[0].Success);
            Assert.NotEqual(released.OBID, revision.OBID);
            Assert.Equal("LK-0008", revision.ItemNumber);
            Assert.Equal("2", revision.Generation);
            Assert.Equal("Preliminary", revision.GetPdmAttribute("state"));
        }

        [Fact]
        public void PromoteAdvancesTheState()
        {
            Item item = Find("LK-0004");
            NXCoreConnectorEventArgs args = Args(EventType.Promote, item);
            Engine.Promote(this, args);

            Assert.True(args.Results.Single().Success);
            Assert.Equal("In Review", item.GetPdmAttribute("state"));
        }

        [Fact]
        public void PromoteOfALockedOrReleasedItemIsRefusedWithItsReason()
        {
            Item other = Find("LK-0001"), locked = Find("LK-0005"), released = Find("LK-0003");
            // Results follow the input order, and each refused item gets its own key. The released
            // item must keep its Released state.
            NXCoreConnectorEventArgs args = Args(EventType.Promote, other, locked, released);
            Engine.Promote(this, args);

            Assert.Equal(new[] { false, false, false }, args.Results.Select(r => r.Success));
            Assert.Equal(new[] { Settings.UserMsgKey.FileIsAlreadyLocked, Settings.UserMsgKey.FileIsAlreadyLockedByUser, Settings.UserMsgKey.FileIsAlreadyReleased },
                args.Results.Select(r => r.UserMessageKey));
            Assert.Equal("Released", released.GetPdmAttribute("state"));
        }

        [Fact]
        public void DeleteRemovesAllOrTheNewestGeneration()
        {
            IPdmGraph graph = PdmGraphFactory.GetPdmGraph();
            Item newest = Find("LK-0006"), all = Find("LK-0007");
            // The two items are downloaded with different flags. LK-0006.prt must survive the
            // newest-generation delete, and LK-0007.prt must be gone after the full delete.
            Engine.DownLoad(this, newest, true);
            Engine.DownLoad(this, all, false);
            NXCoreConnectorEventArgs args = Args(EventType.DeleteNewestGeneration);
            // Only the newest generation goes: one OBID is deleted, and a fresh lookup finds
            // generation 1 again.
            Engine.DeleteNewestVersion(this, new[] { newest }, args);

            Assert.Equal(PDMBaseObject.ServerStateType.Deleted, args.ResultItems.Single().ServerState);
            Assert.Equal(new[] { newest.OBID }, args.DeletedOBIDs);
            Assert.Equal("1", Find("LK-0006").Generation);
            Assert.True(File.Exists(Path.Combine(Settings.Instance.XmapDir, "LK-0006.prt")));

            args = Args(EventType.Delete);
            // Deleting all generations removes two OBIDs from the graph, and the item number can
            // no longer be found.
            Engine.Delete(this, new[] { all }, args);

            Assert.Equal(PDMBaseObject.ServerStateType.Deleted, args.ResultItems.Single().ServerState);
            Assert.Equal(2, args.DeletedOBIDs.Count);
            Assert.All(args.DeletedOBIDs, obid => Assert.Null(graph.GetObjectFromKey(obid)));
            Assert.Null(Find("LK-0007"));
            Assert.False(File.Exists(Path.Combine(Settings.Instance.XmapDir, "LK-0007.prt")));
            // The LK-0006 part is open in the session at this point and is closed, so later tests
            // in the shared session start without it.
            Session.GetSession().Parts.Cast<Part>().Single(p => p.Leaf == "LK-0006").Close(BasePart.CloseWholeTree.True, BasePart.CloseModified.CloseModified, null);
        }

        [Fact]
        public void SyncStructureToPartMakesThePartBomMirrorTheCadStructure()
        {
            Item assembly = Find("LK-0300"), part = Find("LK-0300", "/Part");
            NXCoreConnectorEventArgs args = Args(EventType.SyncStructureToPart, assembly);
            Engine.SyncStructureToPart(this, args);

            Assert.True(args.Results.Single().Success);
            // The Part BOM is expanded explicitly so the graph holds the relations written by the
            // sync before they are read.
            Backend.Instance.Execute("expand", new[] { Backend.ToXml(part) }, ("relationClass", "Part BOM"));
            Dictionary<string, Relation> bom = part.GetDirectPdmChildNodes("Part BOM", ExpandMode.Current);
            Assert.Equal(new[] { "LK-0301", "LK-0302" }, bom.Values.Select(r => r.RightItem.ItemNumber).OrderBy(n => n));
            // LK-0301 is held as one BOM relation with instance count 2, not as two relations.
            Assert.Equal(2, bom.Values.Single(r => r.RightItem.ItemNumber == "LK-0301").GetInstanceCount());
        }

        [Fact]
        public void RelateActiveFileToPartCreatesTheNewCadDocumentAndRelatesIt()
        {
            // A new LK-0201.prt in the exchange folder becomes the displayed part, which
            // GetDisplayedItemInNX then turns into an Item.
            FileNew fileNew = Session.GetSession().Parts.FileNew();
            fileNew.NewFileName = Path.Combine(Settings.Instance.XmapDir, "LK-0201.prt");
            fileNew.MakeDisplayedPart = true;
            BasePart part = (BasePart)fileNew.Commit();
            try
            {
                Item cadDocument = NXUtilities.GetDisplayedItemInNX();
                // The item is flagged NEWST before the call. Afterwards it must be Existing on the
                // server, and its OBID must match a fresh lookup of LK-0201.
                cadDocument.OperationState = PDMBaseObject.OperationStateType.NEWST;
                Item partItem = Find("LK-0200", "/Part");
                NXCoreConnectorRelateActiveFileToPartEventArgs args = new NXCoreConnectorRelateActiveFileToPartEventArgs(
                    EventType.RelateActiveFileToPart, partItem, cadDocument, new List<string> { "Creating new CAD and relating it to the Part" });
                Engine.RelateActiveFileToPart(this, args);

                Assert.True(args.Results.Single().Success);
                Assert.Equal(PDMBaseObject.ServerStateType.Existing, cadDocument.ServerState);
                Assert.Equal(cadDocument.OBID, Find("LK-0201").OBID);
                Assert.Equal("LK-0201", partItem.CorrespondingCADDocument().ItemNumber);
                Assert.True(Find("LK-0201").FileExistsOnServer());
                Assert.Equal(new[] { "LK-0201" }, SelectedItems());
            }
            finally
            {
                // Closed in finally, so a failed assertion does not leave LK-0201 displayed for
                // later tests.
                part.Close(BasePart.CloseWholeTree.True, BasePart.CloseModified.CloseModified, null);
            }
        }
    }
}
