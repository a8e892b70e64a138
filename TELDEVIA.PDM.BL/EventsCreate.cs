/*
 * Creates items on the PDM server, sends attribute changes and checks in native files. Create
 * registers the item on the server through CreateOnServer, which also sends a new Part and their
 * Part CAD relation when needed. For a CAD document it then replaces the local native file with a
 * new one, checks it in and links it to NX. CheckIn saves the part if it is open, uploads its
 * file, sends its attributes and changed instances, and binds the item to the object the server
 * returns. Other handlers fetch dynamic dialog layouts, run a named server method on items and set
 * the session's autoname rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.DataStore.CacheImpl;
using TELDEVIA.PDM.NXCoreConnector;

namespace TELDEVIA.PDM.BL
{
    /// <summary>
    /// Create, file attributes, check-in, dynamic dialogs and the session configuration.
    /// </summary>
    public static partial class Events
    {
        private const string NoTemplate = "no template";

        #region registration
        private static void RegisterCreate()
        {
            Engine.DoCreate += Create;
            Engine.DoUpdateFileAttributes += UpdateFileAttributes;
            Engine.DoUpdate += Update;
            Engine.DoGetDynDialogFromServer += GetDynDialogFromServer;
            Engine.DoSetConfig += SetConfig;
        }
        #endregion

        #region create
        /// <summary>
        /// The existing-file check runs before any server call. The local file is touched only
        /// after the server create succeeds, since Execute throws on failure.
        /// </summary>
        private static Response Create(object sender, Item item, string template, bool showInNX, ref bool overwriteExisting)
        {
            Message.Log("Events.Create -> " + item.Class + " '" + item.PDMItemNumber + "', template '" + template + "'");
            bool isCadDocument = item.IsCADDocument();
            if (isCadDocument && item.NativeFileInfo.Exists && !overwriteExisting)
            {
                throw new ExceptionFileAlreadyExists();
            }
            Response response = CreateOnServer(item);
            if (isCadDocument)
            {
                // The file is closed in NX before it is deleted, then written again below.
                if (item.NativeFileInfo.Exists)
                {
                    NXUtilities.CloseFile(item);
                    item.NativeFileInfo.Delete();
                }
                // A null or empty template, or the "no template" entry, gives a plain new file.
                if (String.IsNullOrEmpty(template) || template.Equals(NoTemplate))
                {
                    NXUtilities.CreateFile(item, showInNX, false);
                }
                else
                {
                    NXUtilities.CreateFileFromTemplate(item, template, showInNX);
                }
                // The check-in messages are added to the create response, so the caller sees both.
                response.PdmMessages.AddRange(CheckIn(item, false).PdmMessages);
                LinkToCad(item);
            }
            return response;
        }

        // creates the item (item number from the autoname rule when none is given) with its Part and their Part CAD relation
        private static Response CreateOnServer(Item item)
        {
            // The OBID is saved before the call. The server marks the created object with a
            // PwbSupersedes value equal to this old OBID; for example, a local "tmp1" is matched
            // by the returned item whose PwbSupersedes is tmp1. First throws when no returned item
            // matches.
            string key = item.OBID;
            List<XElement> content = new List<XElement>() { NewObjectXml(item) };
            content.AddRange(PartXml(item));
            Response response = Backend.Instance.Execute("create", content);
            item.SetCorrespondingPdmObject(response.Items.First(created => created.GetPwbInfoAttribute("PwbSupersedes") == key).CorrespondingPdmObject);
            Message.Log("Events.CreateOnServer -> created '" + item.PDMItemNumber + "' (" + item.OBID + ")");
            return response;
        }

        // the item's Part CAD relation not yet on the server and its Part when that is new
        private static List<XElement> PartXml(Item item)
        {
            List<XElement> content = new List<XElement>();
            // Applies only to a CAD document that has a corresponding Part. It takes the first
            // Part CAD relation, seen from the document's side, that has not yet come from the
            // server.
            IPdmRel partRel = item.IsCADDocument() && item.CorrespondingPart() != null ? item.CorrespondingPdmObject.GetLeftRelations("Part CAD").FirstOrDefault(rel => !rel.IsRetrievedFromPdm()) : null;
            if (partRel != null)
            {
                IPdmObj part = partRel.GetLeftObject();
                if (!part.IsRetrievedFromPdm())
                {
                    // The Part object is sent only when it has not yet come from the server. The
                    // relation itself is always sent once it is found.
                    content.Add(NewObjectXml(new Item(correspondingPdmObject: part)));
                }
                // The relation names the Part as Left and this document as Right, by their keys.
                content.Add(new XElement("r", Backend.NewA("OBID", partRel.GetKey()), Backend.NewA("Class", "Part CAD"), Backend.NewA("Left", part.GetKey()), Backend.NewA("Right", item.OBID)));
            }
            return content;
        }

        private static XElement NewObjectXml(Item item)
        {
            XElement o = Backend.ToXml(item);
            // Removes the PwbCorrespondingPart, form and key attributes, which are not sent to the
            // server.
            o.Elements("a").Where(a => new[] { "PwbCorrespondingPart", "form", "key" }.Contains((string)a.Attribute("name"))).Remove();
            // An item number of "default" is sent as empty text, so the server treats it as not
            // given.
            foreach (XElement number in o.Elements("a").Where(a => (string)a.Attribute("name") == "item_number" && a.Value == "default"))
            {
                number.Value = "";
            }
            return o;
        }
        #endregion

        #region update file attributes
        /// <summary>
        /// CAD documents first have their NX file updated and their user attributes synced. Only
        /// items that already exist on the server are sent to it; new items are only reported. Each
        /// handled item gets a success result. A failing call throws out of the loop, and the
        /// remaining items get no result.
        /// </summary>
        private static void UpdateFileAttributes(object sender, NXCoreConnectorEventArgs args)
        {
            foreach (Item inputItem in args.InputItems)
            {
                Item item = inputItem;
                Message.Log("Events.UpdateFileAttributes -> '" + item.PDMItemNumber + "'");
                if (item.IsCADDocument())
                {
                    NXUtilities.UpdateFile(item);
                    // Called with ref, so the sync may replace the item used for the server calls
                    // that follow.
                    NXUtilities.SyncUserDefAttrToCAD(ref item);
                }
                if (item.ServerState == PDMBaseObject.ServerStateType.Existing)
                {
                    Backend.Instance.Execute("updateAttributes", new[] { NewObjectXml(item) });
                    // A Part CAD relation not yet on the server is sent in a separate create call
                    // after the attribute update.
                    List<XElement> part = PartXml(item);
                    if (part.Count > 0)
                    {
                        Backend.Instance.Execute("create", part);
                    }
                }
                args.Results.Add(new EventResult(item, true, ""));
            }
            args.SuccessfullyHandled = true;
        }
        #endregion

        #region update (check-in)
        private static void Update(object sender, IEnumerable<Item> items)
        {
            // The items are copied to a list, so the source is enumerated once before any server
            // call.
            foreach (Item item in items.ToList())
            {
                item.CorrespondingCadRefNode?.IsModified(true);
                item.UpdateModifyState();
                item.UpdateOperationState(true);
                Message.Log("Events.Update -> '" + item.ItemNumber + "': " + item.OperationState);
                // Create registers the item and checks it in without a new generation. Update
                // checks in as a new generation. Any other state is skipped.
                switch (item.OperationState)
                {
                    case PDMBaseObject.OperationStateType.Create:
                        CreateOnServer(item);
                        CheckIn(item, false);
                        break;
                    case PDMBaseObject.OperationStateType.Update:
                        CheckIn(item, true);
                        item.NewVersionCreated = true;
                        break;
                }
            }
        }

        // saves and uploads the NX file, sends attributes and changed instances; the answer is the checked-in generation
        private static Response CheckIn(Item item, bool newGeneration)
        {
            List<XElement> content = new List<XElement>();
            if (item.IsCADDocument())
            {
                if (NXUtilities.OpenedInNX(item))
                {
                    NXUtilities.SyncUserDefAttrToPlm(item);
                    // The part is saved before the upload, so the uploaded file holds the state of
                    // the part in NX.
                    NXUtilities.GetPartInNX(item).Save(NXOpen.BasePart.SaveComponents.False, NXOpen.BasePart.CloseAfterSave.False);
                }
                Backend.Instance.UploadFile(item.GetFullLocalFileName(), item.Filename);
                content.AddRange(item.GetModifiedChildInstanceXml());
            }
            // The OBID is saved first because a new generation may come back under another OBID.
            // The checked-in item is matched either by the same OBID or by a PwbSupersedes value
            // equal to the old one.
            string obid = item.OBID;
            // The item's own object goes first, followed by the changed child instances.
            content.Insert(0, Backend.ToXml(item));
            Response response = Backend.Instance.Execute("checkIn", content, ("newGeneration", newGeneration ? "true" : "false"));
            Item checkedIn = response.Items.FirstOrDefault(i => i.OBID == obid || i.GetPwbInfoAttribute("PwbSupersedes") == obid);
            if (checkedIn != null)
            {
                item.SetCorrespondingPdmObject(checkedIn.CorrespondingPdmObject);
                PdmGraphFactory.GetPdmGraph().UpgradeRelations(checkedIn.CorrespondingPdmObject);
            }
            // OperationState is reset even when no matching item came back.
            item.OperationState = PDMBaseObject.OperationStateType.NONE;
            return response;
        }
        #endregion

        #region dynamic dialogs and server methods
        private static void GetDynDialogFromServer(object sender, NXCoreConnectorGetDynDialogEventArgs args)
        {
            Message.Log("Events.GetDynDialogFromServer -> form '" + args.Form + "', context " + args.Context);
            XElement o = Backend.ToXml(args.DialogItem);
            // When the first input item exists on the server, its OBID replaces the dialog item's
            // OBID. First throws if the dialog item has no OBID attribute.
            if (args.InputItems.Count > 0 && args.InputItems[0].ServerState == PDMBaseObject.ServerStateType.Existing)
            {
                o.Elements("a").First(a => (string)a.Attribute("name") == "OBID").Value = args.InputItems[0].OBID;
            }
            Response response = Backend.Instance.Execute(Settings.Instance.DynDialogServerMethod, new[] { o }, ("methodType", args.MethodType));
            // The server method is named in Settings. The first dialog is required; a second one
            // fills the second dialog's attributes, and otherwise that stays null.
            args.FormAttributes = response.Dialogs[0].FormAttributes;
            args.FormAttributesSecondDialog = response.Dialogs.Count > 1 ? response.Dialogs[1].FormAttributes : null;
            args.SuccessfullyHandled = true;
        }

        /// <summary>
        /// OK of a custom context action's dialog: runs the server method named by its MenuEntry on the items,
        /// with the dialog's values
        /// </summary>
        public static NXCoreConnectorEventArgs ExecuteServerMethod(string serverMethod, Item dialogItem, IEnumerable<Item> items)
        {
            Message.Log("Events.ExecuteServerMethod -> " + serverMethod);
            NXCoreConnectorEventArgs args = new NXCoreConnectorEventArgs(EventType.ExecuteServerMethod, items);
            string[] dialogKeys = { "OBID", "Class", "form", "key" };
            // The dialog's own keys are left out, and the same values go to every item. LINQ to
            // XML copies an element that already has a parent, so each o element gets its own
            // copies.
            List<XElement> values = dialogItem.PDMAttributes.Where(attr => !dialogKeys.Contains(attr.Key)).Select(attr => Backend.NewA(attr.Key, attr.Value)).ToList();
            Response response = Backend.Instance.Execute(serverMethod, args.InputItems.Select(item => new XElement("o", Backend.NewA("OBID", item.OBID), values)));
            foreach (Item item in response.Items)
            {
                args.Results.Add(new EventResult(item, true, ""));
            }
            // Items the server refused arrive as Error messages carrying an item_number. They are
            // reported by number with the message text. A Failed status would already have thrown
            // in Execute.
            foreach (XElement refused in Backend.Instance.LastAnswer.Elements("message").Where(m => (string)m.Attribute("type") == "Error"))
            {
                args.Results.Add(new EventResult((string)refused.Attribute("item_number"), false, refused.Value));
            }
            args.SuccessfullyHandled = true;
            return args;
        }
        #endregion

        #region session configuration
        private static void SetConfig(object sender, IEnumerable<Item> items)
        {
            // Only the first item is read. First throws when there are no items.
            string autonameRule = items.First().GetPdmAttribute("pwbAutonameRule");
            Message.Log("Events.SetConfig -> autoname rule '" + autonameRule + "'");
            Backend.Instance.Execute("setConfig", null, ("autonameRule", autonameRule));
            // Stores the rule from the server's answer, which may differ from the one requested.
            Settings.Instance.AutoNameRule = (string)Backend.Instance.LastAnswer.Element("session").Attribute("autonameRule");
        }
        #endregion
    }
}
