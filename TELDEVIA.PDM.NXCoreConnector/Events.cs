/*
 * Defines the argument and result types that carry items, outcomes and context through connector
 * events, and hooks two connector handlers onto the engine. A handler reads the input items from
 * an args object, appends EventResult entries to Results, and sets Message or SuccessfullyHandled.
 * ResultItems is derived from those results, so CreateFollowUpArguments can feed one event's
 * output into the next event as its input. Events.Register subscribes ShowInNX and SaveLoginData
 * to Engine.DoShowInNX and Engine.AfterLogin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELDEVIA.PDM.DataStore;

namespace TELDEVIA.PDM.NXCoreConnector
{
    /// <summary>
    /// Outcome of handling one item. In every constructor, a UserMessageKey other than the dummy
    /// default replaces the passed message with the text from Settings.GetUsrMsg, so the message
    /// argument only counts when no key is given.
    /// </summary>
    public struct EventResult
    {
        public string ItemNumber;
        public Item Item;
        public bool Success;
        public string Message;
        public Settings.UserMsgKey UserMessageKey;

        public EventResult(Item item, bool success, string message, Settings.UserMsgKey userMessageKey = Settings.UserMsgKey.DummyKeyWhenNoDefaultIsGiven)
        {
            // ItemNumber is taken from the item only when its PDM attributes contain
            // "item_number"; a null item or a missing attribute gives "".
            if (item != null && item.PDMAttributes.ContainsKey("item_number"))
                ItemNumber = item.PDMItemNumber;
            else
                ItemNumber = "";

            Item = item;
            Success = success;
            Message = message;
            UserMessageKey = userMessageKey;
            if (UserMessageKey != Settings.UserMsgKey.DummyKeyWhenNoDefaultIsGiven)
                Message = Settings.GetUsrMsg(UserMessageKey);
        }

        /// <summary>
        /// Item-number-only result: Item stays null, so ResultItems on the owning args holds a null
        /// entry at this result's position.
        /// </summary>
        public EventResult(string itemnumber, bool success, string message, Settings.UserMsgKey userMessageKey = Settings.UserMsgKey.DummyKeyWhenNoDefaultIsGiven)
        {
            ItemNumber = itemnumber;
            Item = null;
            Success = success;
            Message = message;
            UserMessageKey = userMessageKey;
            if (UserMessageKey != Settings.UserMsgKey.DummyKeyWhenNoDefaultIsGiven)
                Message = Settings.GetUsrMsg(UserMessageKey);
        }

        public EventResult(string itemnumber, Item item, bool success, string message, Settings.UserMsgKey userMessageKey = Settings.UserMsgKey.DummyKeyWhenNoDefaultIsGiven)
        {
            ItemNumber = itemnumber;
            Item = item;
            Success = success;
            Message = message;
            UserMessageKey = userMessageKey;
            if (UserMessageKey != Settings.UserMsgKey.DummyKeyWhenNoDefaultIsGiven)
                Message = Settings.GetUsrMsg(UserMessageKey);
        }
    }

    public class NXCoreConnectorEventArgs : EventArgs
    {
        public List<Item> InputItems { get; private set; }
        /// <summary>
        /// Rebuilt from Results on every read as a new list, one entry per result in the same
        /// order, including null items. Adding to the returned list does not change Results.
        /// </summary>
        public List<Item> ResultItems => Results.ConvertAll(res => res.Item);
        public List<EventResult> Results { get; private set; }
        public List<string> DeletedOBIDs { get; private set; }
        public string Message { get; set; }
        /// <summary>
        /// Nullable so that "not set by any handler" differs from false; SaveLoginData treats null
        /// as false through GetValueOrDefault.
        /// </summary>
        public bool? SuccessfullyHandled { get; set; }
        public bool? WitbSubstructure { get; set; }
        public EventType Type { get; set; }
        public EventContext Context { get; set; }
        
        /// <summary>
        /// A null affectedItems leaves InputItems as the empty list created by the chained
        /// constructor.
        /// </summary>
        public NXCoreConnectorEventArgs(EventType type, IEnumerable<Item> affectedItems)
            : this(type)
        {
            if (affectedItems != null)
                InputItems = affectedItems.ToList();
            Context = EventContext.Other;
        }

        public NXCoreConnectorEventArgs(EventType type, IEnumerable<Item> affectedItems,bool WithSubstructure)
            : this(type)
        {
            if (affectedItems != null)
                InputItems = affectedItems.ToList();
            Context = EventContext.Other;
            WitbSubstructure = WithSubstructure;
        }

        /// <summary>
        /// Base constructor that every other overload chains to. It creates Results, InputItems and
        /// DeletedOBIDs, so none of them is null afterwards.
        /// </summary>
        public NXCoreConnectorEventArgs(EventType type)
        {
            Type = type;
            Results = new List<EventResult>();
            InputItems = new List<Item>();
            DeletedOBIDs = new List<string>();
            Context = EventContext.Other;
        }

        /// <summary>
        /// Unlike the other overloads, this one calls ToList without a null check, so affectedItems
        /// must not be null here.
        /// </summary>
        public NXCoreConnectorEventArgs(EventType type, IEnumerable<Item> affectedItems, EventContext context)
            : this(type)
        {
            InputItems = affectedItems.ToList();
            Context = context;
        }

        /// <summary>
        /// Builds the arguments for a follow-up event whose inputs are this event's result items.
        /// Context goes back to Other, Results starts empty, and null items from item-number-only
        /// results are carried over. For example, two results with items A and B give a new args
        /// object with InputItems [A, B].
        /// </summary>
        public NXCoreConnectorEventArgs CreateFollowUpArguments(EventType type)
        {
            return new NXCoreConnectorEventArgs(type, ResultItems);
        }
    }

    public class NXCoreConnectorUpdateRelationEventArgs : NXCoreConnectorEventArgs
    {
        public List<string> Generations { get; private set; }
        /// <summary>
        /// Hides the base InputItems. Code that holds this object as NXCoreConnectorEventArgs sees
        /// the base list, and code that holds the derived type sees this one. Both lists start with
        /// the same items, but they are separate lists.
        /// </summary>
        public new List<Item> InputItems { get; private set; }

        public NXCoreConnectorUpdateRelationEventArgs(EventType type, IEnumerable<Item> affectedItems, List<string> generations)
            : base(type, affectedItems)
        {
            Generations = generations;
            // affectedItems is enumerated a second time here, and a null value throws, although
            // the base constructor accepts null.
            InputItems = affectedItems.ToList();
        }
    }

    public class NXCoreConnectorUpdateAttributeEventArgs : NXCoreConnectorEventArgs
    {
        public string KeyName { get; private set; }
        public new List<Item> InputItems { get; private set; }

        public NXCoreConnectorUpdateAttributeEventArgs(EventType type, IEnumerable<Item> affectedItems, string keyName)
            : base(type, affectedItems)
        {
            KeyName = keyName;
            // Same hiding as in the relation args: a separate list from the same items, and
            // affectedItems must be non-null.
            InputItems = affectedItems.ToList();
        }
    }

    public class NXCoreConnectorSyncStructureToPartEventArgs : NXCoreConnectorEventArgs
    {
        public List<string> Generations { get; private set; }
        public new List<Item> InputItems { get; private set; }

        public NXCoreConnectorSyncStructureToPartEventArgs(EventType type, IEnumerable<Item> affectedItems, List<string> generations)
            : base(type, affectedItems)
        {
            Generations = generations;
            // Same hiding and non-null requirement as the other derived args.
            InputItems = affectedItems.ToList();
        }
    }

    public class NXCoreConnectorLoginEventArgs : NXCoreConnectorEventArgs
    {
        public Credentials Credentials { get; private set; }
        /// <summary>
        /// Settable so that a login handler can report the rule; SaveLoginData copies it into
        /// Settings after a successful login.
        /// </summary>
        public string AutonameRule { get; set; }

        public NXCoreConnectorLoginEventArgs(EventType type, Credentials cred, string autonameRule = null)
            : base(type)
        {
            Credentials = cred;
            AutonameRule = autonameRule;
        }
    }

    public class NXCoreConnectorReplaceEventArgs : NXCoreConnectorEventArgs
    {
        public Item ReplaceItem { get; private set; }
        public Item ComponentFatherItem { get; private set; }
        public int ComponentToReplace { get; private set; }

        /// <summary>
        /// The int argument is stored as ComponentToReplace, next to the father item and the item
        /// to put in its place.
        /// </summary>
        public NXCoreConnectorReplaceEventArgs(EventType type, int comp_to_replace_tag, Item itemcompFather, Item replace_item)
            : base(type)
        {
            ReplaceItem = replace_item;
            ComponentToReplace = comp_to_replace_tag;
            ComponentFatherItem = itemcompFather;
        }
    }

    public class NXCoreConnectorAddComponentEventArgs : NXCoreConnectorEventArgs
    {
        public Item ComponentToAdd { get; private set; }
        public Item ComponentFather_Item { get; private set; }
        public int ComponentFather_Tag { get; private set; }

        public NXCoreConnectorAddComponentEventArgs(EventType type, int tagCompFather, Item itemcompFather, Item comp_to_add)
            : base(type)
        {
            ComponentToAdd = comp_to_add;
            ComponentFather_Tag = tagCompFather;
            ComponentFather_Item = itemcompFather;
        }
    }

    public class NXCoreConnectorSetPDMTypeEventArgs : NXCoreConnectorEventArgs
    {
        public Item PartItem { get; private set; }
        public Item CADDocItem { get; private set; }
        public bool PDMType { get; private set; }

        public NXCoreConnectorSetPDMTypeEventArgs(EventType type, Item partItem_Inp, Item cadDocItem_Inp, bool pdmPartMode)
            : base(type)
        {
            PartItem = partItem_Inp;
            CADDocItem = cadDocItem_Inp;
            PDMType = pdmPartMode;
        }
    }

    public class NXCoreConnectorRelateActiveFileToPartEventArgs : NXCoreConnectorEventArgs
    {
        public Item PartItem { get; private set; }
        public Item CADDocItem { get; private set; }
        public List<string> InfoMessages { get; private set; }

        public NXCoreConnectorRelateActiveFileToPartEventArgs(EventType type, Item partItem_Inp, Item cadDocItem_Inp, List<string> messages_Inp)
            : base(type)
        {
            PartItem = partItem_Inp;
            CADDocItem = cadDocItem_Inp;
            InfoMessages = messages_Inp;
        }
    }

    public class NXCoreConnectorGetDynDialogEventArgs : NXCoreConnectorEventArgs
    {
        public Item DialogItem { get; private set; }
        public string Form { get; private set; }
        public string MethodType { get; private set; }
        public string DialogName { get; private set; }
        public MenuEntry MenEntry { get; private set; }
        public List<FormAttribute> FormAttributes { get; set; }
        public List<FormAttribute> FormAttributesSecondDialog { get; set; }
        


        /// <summary>
        /// A null InputItems reaches the base constructor, which then keeps an empty list. The
        /// given context replaces the Other set by the base constructor.
        /// </summary>
        public NXCoreConnectorGetDynDialogEventArgs(EventType type, Item item, EventContext context, String form, String methodType, List<Item> InputItems = null, string nameDialog = "", MenuEntry entry = null)
            : base(type, InputItems)
        {
            DialogItem = item;
            Context = context;
            // Starts out null; handlers fill FormAttributes and FormAttributesSecondDialog as
            // needed.
            FormAttributes = null;
            Form = form;
            MethodType = methodType;
            DialogName = nameDialog;
            MenEntry = entry;
        }
    }

    /// <summary>
    /// Derives straight from EventArgs, so it carries none of the item lists or result fields of
    /// the other args.
    /// </summary>
    public class NXCoreConnectorPartClosedEventArgs : EventArgs
    {
        public string ClosedPart { get; private set; }

        public NXCoreConnectorPartClosedEventArgs(string partName)
        {
            ClosedPart = partName;
        }
    }

    public static class Events
    {
        /// <summary>
        /// Subscribes with +=, so each extra call adds another subscription, and both handlers then
        /// run that many times per event.
        /// </summary>
        public static void Register()
        {
            Message.Log("Registering ShowInNX", 1);
            Engine.DoShowInNX += ShowInNX;
            Message.Log("Registering SaveLoginData", 1);
            Engine.AfterLogin += SaveLoginData;
        }

        private static void SaveLoginData(object sender, NXCoreConnectorLoginEventArgs args)
        {
            // The AutoNameRule setting is only overwritten when a handler marked the login as
            // successful; a null or false result leaves it unchanged.
            if (args.SuccessfullyHandled.GetValueOrDefault())
            {
                Settings.Instance.AutoNameRule = args.AutonameRule;
            }
        }

        /// <summary>
        /// CAD documents are opened directly. Other items are opened through the right item of
        /// their first part-child relation when they have a corresponding CAD document, and any
        /// remaining items are skipped without a message.
        /// </summary>
        private static void ShowInNX(object sender, IEnumerable<Item> items, bool display_in_nx = true, bool loadWithLinks = false)
        {
            foreach (var item in items)
            {
                if (item.IsCADDocument())
                { NXUtilities.OpenFileInNX(item, display_in_nx, false, loadWithLinks); }
                else if (item.HasCorrespondingCADDocument)
                { NXUtilities.OpenFileInNX(item.PartChildren[0].RightItem, display_in_nx, false, loadWithLinks); }
            }
        }
    }
}
