/*
 * Connects the engine's claim, unclaim, revise, promote, delete, newest-generation delete, part
 * BOM sync and CAD-to-part relate events to server functions. Most handlers map an event to a
 * function name and an item list and go through ExecuteForItems, which feeds the result of Send
 * into AddResults. RelateActiveFileToPart calls Send and AddResults itself and runs the
 * CAD-document steps between them. Send returns null when the server refused items one by one, and
 * rethrows any other server error. AddResults turns the reply into one EventResult per item,
 * updates the shared PDM graph with superseding and deleted objects, removes local files of
 * deleted generations and marks the event handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.DataStore.CacheImpl;
using TELDEVIA.PDM.NXCoreConnector;

namespace TELDEVIA.PDM.BL
{
    /// <summary>
    /// Claim, unclaim, revise, promote, delete, sync structure to part and relate active file to part.
    /// </summary>
    public static partial class Events
    {
        #region registration
        /// <summary>
        /// Subscribes with +=, so this is meant to run once; a second call would attach every
        /// handler again, and each engine event would then send its server function twice.
        /// </summary>
        internal static void RegisterLock()
        {
            Message.Log("Events.RegisterLock -> registering lock, unlock, revise, promote, delete, sync and relate", 1);
            Engine.DoLock += Lock;
            Engine.DoUnlock += Unlock;
            Engine.DoRevise += Revise;
            Engine.DoPromote += Promote;
            Engine.DoDelete += Delete;
            Engine.DoDeleteNewestVersion += DeleteNewestVersion;
            Engine.DoSyncStructureToPart += SyncStructureToPart;
            Engine.DoRelateActiveFileToPart += RelateActiveFileToPart;
        }
        #endregion

        #region handlers
        private static void Lock(object sender, NXCoreConnectorEventArgs args)
        {
            // Claim and unclaim also take the substructure; revise and promote below send only the
            // input items as given.
            ExecuteForItems("claim", WithSubstructure(args), args, "locked");
        }

        private static void Unlock(object sender, NXCoreConnectorEventArgs args)
        {
            ExecuteForItems("unclaim", WithSubstructure(args), args, "unlocked");
        }

        private static void Revise(object sender, NXCoreConnectorEventArgs args)
        {
            ExecuteForItems("revise", args.InputItems, args, "revised");
        }

        private static void Promote(object sender, NXCoreConnectorEventArgs args)
        {
            ExecuteForItems("promote", args.InputItems, args, "promoted");
        }

        private static void Delete(object sender, ref IEnumerable<Item> itemsToDelete, NXCoreConnectorEventArgs args)
        {
            // The ref list is only read, never reassigned, so the caller keeps its own sequence;
            // ToList evaluates it once, so the count, the request and the result matching all see
            // the same items.
            ExecuteForItems("delete", itemsToDelete.ToList(), args, "deleted");
        }

        private static void DeleteNewestVersion(object sender, ref IEnumerable<Item> itemsToDelete, NXCoreConnectorEventArgs args)
        {
            ExecuteForItems("deleteNewestGeneration", itemsToDelete.ToList(), args, "newest generation deleted");
        }

        private static void SyncStructureToPart(object sender, NXCoreConnectorEventArgs args)
        {
            // Each input item goes out in its own request, so every AddResults call sees a
            // one-item list and can fall back to an Error message without obid, and a refusal of
            // one item does not fail the others.
            foreach (Item item in args.InputItems)
            {
                ExecuteForItems("syncPartBom", new List<Item> { item }, args, "Part BOM synchronized");
            }
        }

        private static void RelateActiveFileToPart(object sender, NXCoreConnectorRelateActiveFileToPartEventArgs args)
        {
            Item cadDocument = args.CADDocItem;
            string key = cadDocument.OBID;
            // The engine's info messages, joined one per line, replace the default success text; a
            // message the server returns for the document still wins in AddResults.
            string message = args.InfoMessages != null && args.InfoMessages.Count > 0 ? String.Join(Environment.NewLine, args.InfoMessages) : "related to the Part";
            // The document and the part go out in one request, document first; a refusal gives
            // null here and is recorded below as a failed result.
            Response response = Send("relateCadToPart", new List<Item> { cadDocument, args.PartItem });
            if (response != null && cadDocument.ServerState == PDMBaseObject.ServerStateType.New)
            {
                // the server created the CAD document: the item now stands for it and its NX file goes up as create does
                Item created = response.Items.Find(it => it.GetPwbInfoAttribute("PwbSupersedes") == key);
                if (created != null)
                {
                    cadDocument.SetCorrespondingPdmObject(created.CorrespondingPdmObject);
                    CheckIn(cadDocument, false);
                }
            }
            if (response != null)
            {
                // Runs only when the server accepted the relation; a refused request leaves the
                // CAD link untouched.
                LinkToCad(cadDocument);
            }
            AddResults(response, new List<Item> { cadDocument }, args, message);
        }
        #endregion

        #region helpers
        // the input items and, for the "…_ALL" variant, their PDM children as the query window collects them
        private static List<Item> WithSubstructure(NXCoreConnectorEventArgs args)
        {
            List<Item> items = new List<Item>(args.InputItems);
            if (args.WitbSubstructure == true)
            {
                foreach (Item item in args.InputItems)
                {
                    // Loaded children come first; only when none are loaded does the not-loaded
                    // variant fill the same dictionary through ref.
                    Dictionary<string, Item> children = item.GetAllPdmChildItems();
                    if (children.Count == 0)
                    {
                        item.GetAllPdmChildItemsWithSubstructureNotLoaded(ref children);
                    }
                    // Children already in the list, compared by OBID, are skipped, so an input
                    // that is also another input's child, or a child shared by two inputs, is sent
                    // once. Example: inputs A and B that both have child C give A, B, C.
                    items.AddRange(children.Values.Where(child => !items.Any(it => it.OBID == child.OBID)));
                }
            }
            return items;
        }

        private static void ExecuteForItems(string function, List<Item> items, NXCoreConnectorEventArgs args, string successMessage)
        {
            Message.Log("Events.ExecuteForItems -> " + function + " of " + items.Count + " item(s)", 1);
            AddResults(Send(function, items), items, args, successMessage);
        }

        // sends the items; null when the server refused every one of them (the reasons stay in LastAnswer)
        private static Response Send(string function, List<Item> items)
        {
            try
            {
                // Each item is turned into XML with Backend.ToXml, and all of them go out in one
                // Execute call.
                return Backend.Instance.Execute(function, items.Select(Backend.ToXml));
            }
            catch (ExceptionServerError)
            {
                // The error becomes a per-item refusal only when the last answer holds at least
                // one message that names an item by obid; with no answer, or only general
                // messages, it reaches the engine. Example: a message with obid X makes Send
                // return null, while messages without any obid rethrow.
                if (Backend.Instance.LastAnswer == null || !Backend.Instance.LastAnswer.Elements("message").Any(m => !String.IsNullOrEmpty((string)m.Attribute("obid"))))
                {
                    throw;
                }
                return null;
            }
        }

        // one EventResult per item; drops what the server deleted from the graph
        private static void AddResults(Response response, List<Item> items, NXCoreConnectorEventArgs args, string successMessage)
        {
            // Messages come from Backend.Instance.LastAnswer, not from the response, so they
            // belong to the last backend call made before this method.
            List<XElement> messages = Backend.Instance.LastAnswer.Elements("message").ToList();
            IPdmGraph graph = PdmGraphFactory.GetPdmGraph();
            foreach (Item item in items)
            {
                // A message is matched by obid; only when there is a single item does an Error
                // message without a matching obid apply to it. With two items and one unmatched
                // Error, neither item gets it.
                XElement message = messages.Find(m => (string)m.Attribute("obid") == item.OBID)
                    ?? (items.Count == 1 ? messages.Find(m => (string)m.Attribute("type") == "Error") : null);
                Settings.UserMsgKey key;
                // A missing message, a missing key or a key that is not a member of
                // Settings.UserMsgKey all fall back to DummyKeyWhenNoDefaultIsGiven.
                if (message == null || !Enum.TryParse((string)message.Attribute("key"), out key))
                {
                    key = Settings.UserMsgKey.DummyKeyWhenNoDefaultIsGiven;
                }
                // A null response fails every item, even one whose message is not an Error; the
                // text is the server message, or "refused" when there is none.
                if (response == null || (message != null && (string)message.Attribute("type") == "Error"))
                {
                    args.Results.Add(new EventResult(item, false, message != null ? message.Value : "refused", key));
                    continue;
                }
                // The result is the object that names this item in PwbSupersedes under another
                // OBID, such as a new generation after revise; it replaces the item in the
                // EventResult, and without one the item itself is reported.
                Item result = response.Items.Find(it => it.GetPwbInfoAttribute("PwbSupersedes") == item.OBID && it.OBID != item.OBID);
                if (result != null)
                {
                    graph.UpgradeRelations(result.CorrespondingPdmObject);
                }
                args.Results.Add(new EventResult(result ?? item, true, message != null ? message.Value : successMessage, key));
            }
            // Graph deletions and file removals happen only when the server accepted the request.
            if (response != null)
            {
                foreach (string obid in response.RelationObidsToDelete)
                {
                    graph.DeleteRelation(obid);
                }
                foreach (string obid in response.ItemObidsToDelete)
                {
                    graph.DeleteObject(obid);
                    // DeletedOBIDs tells the caller which objects left the graph.
                    args.DeletedOBIDs.Add(obid);
                }
                // the local copies of deleted generations, unless NX has them open
                foreach (string file in (response.FilesToDelete ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Where(f => !NXUtilities.OpenedInNX(Path.GetFileNameWithoutExtension(f))))
                {
                    File.Delete(Path.Combine(Settings.Instance.XmapDir, file));
                }
            }
            // Set even when every item was refused, since each item's outcome is in args.Results;
            // it stays unset only if Send threw before this method ran.
            args.SuccessfullyHandled = true;
        }
        #endregion
    }
}
