using System.Collections.Generic;

using TELDEVIA.PDM.DataStore;

namespace TELDEVIA.PDM.NXCoreConnector
{
    public class NXCoreConnectorPartClosedEventArgs : NXCoreConnectorEventArgs
    {
        public NXCoreConnectorPartClosedEventArgs(EventType type, IEnumerable<Item> itemsToHandle) : base(type, itemsToHandle) { }
    }

    public class NXCoreConnectorRelateActiveFileToPartEventArgs : NXCoreConnectorEventArgs
    {
        public Item ItemToLinkTo { get; set; }

        public NXCoreConnectorRelateActiveFileToPartEventArgs(EventType type, IEnumerable<Item> itemsToHandle) : base(type, itemsToHandle) { }

    }

    public class NXCoreConnectorGetDynDialogEventArgs : NXCoreConnectorEventArgs
    {
        public TELDEVIAUserData DynamicDialog { get; set; }

        public NXCoreConnectorGetDynDialogEventArgs(EventType type, IEnumerable<Item> itemsToHandle) : base(type, itemsToHandle) { }
    }

    public class NXCoreConnectorUpdateRelationEventArgs : NXCoreConnectorEventArgs
    {
        public bool NewRelationShip { get; set; }
        public bool Replace { get; set; }
        public bool Remove { get; set; }
        public Relationship Relation { get; set; }
        public bool ForcePartlistUpdate { get; set; }

        public NXCoreConnectorUpdateRelationEventArgs(EventType type, IEnumerable<Item> itemsToHandle) : base(type, itemsToHandle) { }
    }

    public class NXCoreConnectorUpdateAttributeEventArgs : NXCoreConnectorEventArgs
    {
        public bool All { get; set; }
        public bool ForceUpdate { get; set; }
        public bool Get_Other_Attributes { get; set; }
        public NXCoreConnectorUpdateAttributeEventArgs(EventType type, IEnumerable<Item> itemsToHandle) : base(type, itemsToHandle) { }
    }

    public class NXCoreConnectorLoginEventArgs : NXCoreConnectorEventArgs
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string WindowsUserName { get; set; } = "";
        public string WindowsDomain { get; set; } = "";
        public bool LoginAutomatically { get; set; }
        public string UserdataFolder { get; set; } = "";
        public NXCoreConnectorLoginEventArgs(EventType type, IEnumerable<Item> itemsToHandle) : base(type, itemsToHandle) { }
    }

    public class NXCoreConnectorEventArgs
    {
        public EventType EventType { get; }
        public IEnumerable<Item> ItemsToHandle { get; }
        public EventContext Context { get; set; }
        public TELDEVIAUserData UserData { get; set; }

        public NXCoreConnectorEventArgs(EventType type, IEnumerable<Item> itemsToHandle)
        {
            EventType = type;
            ItemsToHandle = itemsToHandle;
            Context = EventContext.Other;
        }
    }
    public class NXCoreConnectorReplaceEventArgs : NXCoreConnectorEventArgs
    {
        public TELDEVIAUserData UserData { get; set; }
        public NXCoreConnectorReplaceEventArgs(EventType type, IEnumerable<Item> itemsToHandle) : base(type, itemsToHandle) { }
    }

    public class NXCoreConnectorSetPDMTypeEventArgs : NXCoreConnectorEventArgs
    {
        public NXCoreConnectorSetPDMTypeEventArgs(EventType type, IEnumerable<Item> itemsToHandle) : base(type, itemsToHandle) { }
    }

    public class NXCoreConnectorAddComponentEventArgs : NXCoreConnectorEventArgs
    {
        public Item ItemToAdd { get; set; }
        public TELDEVIAUserData UserData { get; set; }
        public NXCoreConnectorAddComponentEventArgs(EventType type, IEnumerable<Item> itemsToHandle) : base(type, itemsToHandle) { }
    }
}
