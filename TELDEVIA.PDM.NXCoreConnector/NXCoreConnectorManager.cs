/*
 * Declares the shared vocabulary for talking to NX and the PDM data store: enums naming the
 * context of an event, the event itself and a work-part status; delegate signatures for handlers
 * that pass items or event-argument objects; and interfaces that hand back NXOpen assembly
 * objects. Several enum names are aliases of other members, so different names can carry the same
 * numeric value.
 */
using NXOpen;
using NXOpen.Assemblies;

using System.Collections.Generic;

using TELDEVIA.PDM.DataStore;

namespace TELDEVIA.PDM.NXCoreConnector
{
    #region Enums
    /// <summary>
    /// Values run Query = 0 through LoadWithLinks = 5. Other takes the value after the last alias
    /// CONTEXT_BOTH (5), so Other = 6, NONE = 6 and Form = 7.
    /// </summary>
    public enum EventContext
    {
        Query,
        Create,
        PdmUpdate,
        ContextAction,
        Load,
        LoadWithLinks,
        /// <summary>
        /// Each alias shares its target's number, so a switch cannot list both names as separate
        /// cases. ToString on a shared value may return either name.
        /// </summary>
        NONE = Other, DialogCreate = Create, DialogUpdate = PdmUpdate, CONTEXT_PRIMARY = ContextAction, CONTEXT_CHILDREN = Load, Form = Other + 1, CONTEXT_BOTH = LoadWithLinks,
        Other
    }

    /// <summary>
    /// Values count from ExpandAsSaved = 0 up to GetDynDialogFromServer = 32. OnPartClosed follows
    /// the alias DialogCreate (32), so it is 33.
    /// </summary>
    public enum EventType
    {
        ExpandAsSaved,
        ExpandCurrent,
        ExpandReleased,
        ExpandNXData,
        ExpandPartParent,
        ExpandAsBOM,
        ExpandFamilyMembers,

        OpenCreateWindow,

        Lock,
        LockAll,
        Unlock,
        UnlockAll,

        Login,
        Logout,

        Promote,
        Revise,
        Replace,
        AddComponent,
        RelateActiveFileToPart,
        SetPDMType,
        NewGeneration,
        SyncStructureToPart,
        UpdatePDMattributes,
        OpenUpdateStructureRelation,
        DeleteAllGeneration,
        DeleteNewestGeneration,
        DeleteAllGenerationWithSubstructure,
        DeleteNewestGenerationWithSubstructure,
        UpdateFileAttributes,
        ExecuteServerMethod,
        Delete,
        Query,

        GetDynDialogFromServer,
        CLAIM = Lock, UNCLAIM = Unlock, PROMOTE = Promote, REVISE = Revise, REPLACE = Replace, ADD_COMPONENT = AddComponent, RELATE = RelateActiveFileToPart, SET_PDM_TYPE = SetPDMType, SYNCSTRUCTURETOPART = SyncStructureToPart, QUERY = Query,
        LOAD_TYPE_EXPAND_ASAVED = ExpandAsSaved, LOAD_TYPE_EXPAND_CURRENT = ExpandCurrent, LOAD_TYPE_EXPAND_RELEASED = ExpandReleased, LOAD_TYPE_TCVIS = ExpandNXData, SEND_RC_ATTS = ExpandPartParent, LOAD_TYPE_PART_BOM = ExpandAsBOM, LOAD_TYPE_FAMILY_EXPAND = ExpandFamilyMembers,
        /// <summary>
        /// GetDynDialog, DYN_DIALOG_RECEIVED_PRIMARY_FORM and DialogCreate all equal
        /// GetDynDialogFromServer. This DialogCreate is separate from EventContext.DialogCreate.
        /// </summary>
        DELETE = DeleteAllGeneration, DELETE_NEWESTVERSION = DeleteNewestGeneration, AFTER_DELETE = Delete, GetDynDialog = GetDynDialogFromServer, DYN_DIALOG_RECEIVED_PRIMARY_FORM = GetDynDialogFromServer, DialogCreate = GetDynDialogFromServer,

        OnPartClosed
    }

    /// <summary>
    /// Values are sequential, 0 to 6, with no Flags attribute. Each value is a single status and
    /// cannot be combined bitwise.
    /// </summary>
    public enum StatusModificators
    {
        WorkPartIsLockedBySomeoneElse,
        WorkPartIsUnlocked,
        WorkPartIsLockedByMe,
        WorkPartIsReleased,
        WorkPartModified,
        LoggedIn,
        WorkPartAvailable
    }

    #endregion

    #region Delegates
    public delegate void NXCoreConnectorPartClosedEventHandler(object sender, NXCoreConnectorPartClosedEventArgs args);
    public delegate void RelateActivePartHandler(object sender, NXCoreConnectorRelateActiveFileToPartEventArgs args);
    public delegate void GetDynDialogFromServerHandler(object sender, NXCoreConnectorGetDynDialogEventArgs args);
    public delegate void UpdateHandler(object sender, IEnumerable<Item> items);
    /// <summary>
    /// The defaults only apply when the delegate is invoked without those arguments; the handler
    /// cannot tell an omitted argument from one passed explicitly.
    /// </summary>
    public delegate void ShowInNXHandler(object sender, IEnumerable<Item> items, bool display_in_nx = true, bool loadWithLinks = false);
    public delegate void DownloadHandler(object sender, IEnumerable<Item> items, bool loadWithLinks);
    public delegate void ReplaceHandler(object sender, NXCoreConnectorReplaceEventArgs args);
    public delegate void SetPDMTypeHandler(object sender, NXCoreConnectorSetPDMTypeEventArgs args);
    public delegate void QueryHandler(object sender);
    public delegate void ShowAttributesHandler(object sender);
    public delegate void ShowAboutItemsHandler(object sender);
    public delegate void OpenUpdateWindowHandler(object sender);
    public delegate void SetConfigHandler(object sender, IEnumerable<Item> items);
    public delegate void OpenQueryWindowHandler(object sender);
    public delegate void OpenLoginWindowHandler(object sender);
    public delegate void OpenSetConfigWindowHandler(object sender);
    public delegate void OpenShowAttributesWindowHandler(object sender);
    public delegate void NXCoreConnectorEventHandler(object sender, NXCoreConnectorEventArgs args);
    /// <summary>
    /// When several handlers are attached, invoking the delegate returns only the last handler's
    /// Response. Through the ref flag a handler can change overwriteExisting, and the caller sees
    /// the change.
    /// </summary>
    public delegate Response CreateHandler(object sender, Item item, string template, bool showInNX, ref bool overwriteExisting);
    /// <summary>
    /// Because the sequence is passed by ref, a handler can swap in a different set of items, and
    /// the caller then works on that set.
    /// </summary>
    public delegate void DeleteItemsHandler(object sender, ref IEnumerable<Item> itemsToDelete, NXCoreConnectorEventArgs args);
    public delegate void OpenUpdateStructureRelationWindowHandler(object sender, NXCoreConnectorEventArgs args);
    public delegate void AddComponentHandler(object sender, NXCoreConnectorAddComponentEventArgs args);
    public delegate void SyncStructureToPartHandler(object sender, NXCoreConnectorEventArgs args);
    public delegate void UpdateStructureRelationHandler(object sender, NXCoreConnectorUpdateRelationEventArgs args);
    public delegate void UpdateAttributesHandler(object sender, NXCoreConnectorUpdateAttributeEventArgs args);
    public delegate void LoginHandler(object sender, NXCoreConnectorLoginEventArgs args);
    #endregion

    #region Interfaces
    /// <summary>
    /// Lets a caller get an NXOpen Component from any implementing object.
    /// </summary>
    public interface IOrigComponent
    {
        NXOpen.Assemblies.Component GetOriginalComponent();
    }

    public interface IOrigCompAssy
    {
        NXOpen.Assemblies.ComponentAssembly GetOriginalComponentAssembly();
    }

    /// <summary>
    /// Returns an NXOpen.BasePart, which covers both parts and drawings under NXOpen's BasePart
    /// type.
    /// </summary>
    public interface IOrigBasePart
    {
        NXOpen.BasePart GetOriginalBasePart();
    }
    #endregion
}
