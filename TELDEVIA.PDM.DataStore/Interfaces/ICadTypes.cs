using System.Collections.Generic;

namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// Generic interface for elements added to a <see cref="ICadOccurrenceNode"/> or <see cref="ICadReferenceNode"/>
    /// </summary>
    public interface IBaseCadInfo
    {
        /// <summary>
        /// Most getters in these interfaces take alwaysRetrieveCurrentValue, which defaults to
        /// false. The interfaces also offer CacheAllValues and UpdateCachedName, so a call may
        /// return a cached value unless true is passed.
        /// </summary>
        string GetInternalKey(bool alwaysRetrieveCurrentValue = false);
        string GetName(bool alwaysRetrieveCurrentValue = false);
        void UpdateCachedName(string name, bool updateCorrespondingLinkToPDM = false); // a name is updated when synchronizing the PDM Link with the corresponding CAD item
        string InternalInfoToString(bool includeDirectLinks = false, bool alwaysRetrieveCurrentValue = false); // direct links means e.g. "GetInterpartParents", which are for example the parent faceted bodies of a solid
        bool IsValid();
    }

    /// <summary>
    /// Interface for a Part, which is basically a <see cref="NXOpen.Part"/>
    /// </summary>
    public interface IBasePart : INxObject, IBaseCadInfo
    {
        string Leaf(bool alwaysRetrieveCurrentValue = false);
        string FullPath(bool alwaysRetrieveCurrentValue = false);
        bool IsFullyLoaded(bool alwaysRetrieveCurrentValue = false);
        void LoadFully();
        void LoadThisPartFully();
        bool IsModified(bool alwaysRetrieveCurrentValue = false);
        bool Has3D(bool alwaysRetrieveCurrentValue = false);
        bool HasDrawing(bool alwaysRetrieveCurrentValue = false);
        string HasDrawingStr(bool alwaysRetrieveCurrentValue = false);
        /// <summary>
        /// With doNotRetrieveIfPartIsNotYetFullyLoaded left at its default of true, this does not
        /// retrieve the assembly of a part that is only partly loaded. Check IsFullyLoaded or call
        /// LoadFully first when the assembly is needed.
        /// </summary>
        IComponentAssembly ComponentAssembly(bool alwaysRetrieveCurrentValue = false, bool doNotRetrieveIfPartIsNotYetFullyLoaded = true);
        IComponent GetComponentInSession(bool alwaysRetrieveCurrentValue = false);
        Dictionary<string, IBasePart> GetInterpartParents(bool alwaysRetrieveCurrentValue = false);
        /// <summary>
        /// Returns plain strings here, while ICadReferenceNode.GetFamilyPartMembers returns
        /// relations keyed by string.
        /// </summary>
        string[] GetFamilyPartMembers(bool alwaysRetrieveCurrentValue = false);
        /// <summary>
        /// These family queries return strings, not bool, in the same way as HasDrawingStr, so they
        /// cannot be used as conditions directly.
        /// </summary>
        string IsFamilyTemplate(bool alwaysRetrieveCurrentValue = false);
        string BelongsToPartFamily(bool alwaysRetrieveCurrentValue = false);
        string GetFamilyTemplate(bool alwaysRetrieveCurrentValue = false);
        void CacheAllValues();
        bool ExistsInSession();
        UnitSystem GetUnits();
    }

    /// <summary>
    /// Interface for instance node, corresponding to a <see cref="NXOpen.Assemblies.Component"/>, here representing the transformation the child had within its parent
    /// </summary>
    public interface ICadInstanceNode : IBaseCadInfo
    {
        void SetTrafoMatrix(TransformationMatrix trafoMatrix); // trafo matrix of the child within the parent
        TransformationMatrix GetTrafoMatrix(bool alwaysRetrieveCurrentValue = false);
        IComponent GetNxComponentItf();
        bool HasValidID();
    }

    /// <summary>
    /// Interface for an occurrence (tree/process graph) node, corresponding to a <see cref="NXOpen.Assemblies.Component"/>
    /// </summary>
    public interface ICadOccurrenceNode : IBaseCadInfo
    {
        bool IsAssembly(bool alwaysRetrieveCurrentValue = false);
        ICadOccurrenceNode GetParentNode(bool alwaysRetrieveCurrentValue = false);
        Dictionary<string, Dictionary<string, ICadOccurrenceNode>> GetDirectChildNodes(bool alwaysRetrieveCurrentValue = false);
        Dictionary<string, ICadOccurrenceNode> GetAllNodesInStructureOnePerReference(bool alwaysRetrieveCurrentValue = false);
        /// <summary>
        /// Unlike most getters, the first bool here is loadFullyIfHasChildNodes, not
        /// alwaysRetrieveCurrentValue; pass both by name so they are not swapped.
        /// </summary>
        ICadReferenceNode GetReferenceNode(bool loadFullyIfHasChildNodes = false, bool alwaysRetrieveCurrentValue = false);
        IComponent GetNxComponentItf();
        void CacheAllValues();
    }

    /// <summary>
    /// Interface for a reference (product structure/EBOM) node, corresponding to a <see cref="NXOpen.Assemblies.Component"/>
    /// </summary>
    public interface ICadReferenceNode : IBaseCadInfo
    {
        bool IsFullyLoaded(bool alwaysRetrieveCurrentValue = false);
        void LoadFully();
        bool IsModified(bool alwaysRetrieveCurrentValue = false);
        bool IsAssembly(bool alwaysRetrieveCurrentValue = false);
        bool Has3D(bool alwaysRetrieveCurrentValue = false);
        bool HasDrawing(bool alwaysRetrieveCurrentValue = false);
        string HasDrawingStr(bool alwaysRetrieveCurrentValue = false);
        string FullPath(bool alwaysRetrieveCurrentValue = false);
        Dictionary<string, Dictionary<string, ICadInstanceNode>> GetChildInstanceNodes(string filterForRefChildPartNumber = "", bool alwaysRetrieveCurrentValue = false);
        /// <summary>
        /// The filter comes first, followed by two bools. With loadFullyIfNeededForChildNodes left
        /// false, no full load is requested, so name the arguments when setting either bool.
        /// </summary>
        Dictionary<string, Relation> GetDirectChildReferenceNodes(string filterForRefChildPartNumber = "", bool alwaysRetrieveCurrentValue = false, bool loadFullyIfNeededForChildNodes = false);
        /// <summary>
        /// Takes the PDM instance together with the node, so the new child can use IPdmInstance
        /// data such as its name and trafo matrix. IComponentAssembly.AddComponent has the same
        /// shape.
        /// </summary>
        void AddChildNode(ICadReferenceNode nodeToAddAsNewInstance, IPdmInstance pdmInstanceToAdd);
        void RemoveChildInstance(ICadInstanceNode instanceToRemove);
        void RemoveChildComponentsFromCache();
        IBasePart GetNxBasePartItf();
        Dictionary<string, Relation> GetInterpartParentLinks(bool alwaysRetrieveCurrentValue = false);
        Dictionary<string, Relation> GetFamilyPartMembers(bool alwaysRetrieveCurrentValue = false);
        string IsFamilyTemplate(bool alwaysRetrieveCurrentValue = false);
        string BelongsToPartFamily(bool alwaysRetrieveCurrentValue = false);
        string GetFamilyTemplate(bool alwaysRetrieveCurrentValue = false);
        void CacheAllValues();
        PDMBaseObject.OperationStateType GetOperationState();
        void SetOperationState(PDMBaseObject.OperationStateType operationState);
        /// <summary>
        /// Only the current state has a setter; the previous state can be read through this
        /// interface but not set.
        /// </summary>
        PDMBaseObject.OperationStateType GetPreviousOperationState();
        PDMBaseObject.ModifyStateType GetModifyState();
        void SetModifyState(PDMBaseObject.ModifyStateType modifyState);
        string GetModifiedOn();
        void SetModifiedOn(string modifiedOn);
        bool ExistsInSession();
    }

    /// <summary>
    /// Interface for a component, basically a <see cref="NXOpen.Assemblies.Component"/>
    /// </summary>
    public interface IComponent : INxObject, IBaseCadInfo
    {
        /// <summary>
        /// This is a property here, while IBasePart and ICadReferenceNode use an ExistsInSession()
        /// method.
        /// </summary>
        bool CompExistsInSession { get; }
        string GetDisplayName(bool alwaysRetrieveCurrentValue = false);
        string GetSubFileIdString(bool alwaysRetrieveCurrentValue = false);
        void SetTrafoMatrix(TransformationMatrix trafoMatrix);
        TransformationMatrix GetTrafoMatrix(bool alwaysRetrieveCurrentValue = false);
        /// <summary>
        /// Three bools in a row; refresh and includeDirectLinks come before
        /// alwaysRetrieveCurrentValue, so pass them by name.
        /// </summary>
        IBasePart GetCorrespondingPartFromSession(bool refresh = false,bool includeDirectLinks = false, bool alwaysRetrieveCurrentValue = false);
        IComponent GetParentComponent(bool alwaysRetrieveCurrentValue = false);
        Dictionary<string, IComponent> GetChildComponents(bool alwaysRetrieveCurrentValue = false);
        Dictionary<string, IComponent> GetAllChildComponents(bool alwaysRetrieveCurrentValue = false);

        // temporarily save references of child components, needed for rollback functionality
        void RemoveCachedChildStructure();

        // at request only
        string ValidForIDCalculation(bool alwaysRetrieveCurrentValue = false);
        void CacheAllValues();

        /// <summary>
        /// Tag is a property here but a method on IComponentAssembly, so call sites differ between
        /// the two.
        /// </summary>
        int Tag { get; }
    }

    /// <summary>
    /// Interface for a component assembly, basically a <see cref="NXOpen.Assemblies.ComponentAssembly"/> but with access to functions for adding and removing components
    /// </summary>
    public interface IComponentAssembly : INxObject, IBaseCadInfo
    {
        IComponent RootComponent(bool alwaysRetrieveCurrentValue = false);
        IBasePart OwningPart(bool alwaysRetrieveCurrentValue = false);
        void AddComponent(IBasePart nodeToAddAsNewInstance, IPdmInstance pdmInstanceToAdd);
        void RemoveComponent(IComponent childInstanceNodeToRemove);
        int Tag();
    }

    /// <summary>
    /// Interface for NX objects which have a Journal Identifier
    /// </summary>
    public interface INxObject : IBaseCadInfo
    {
        string JournalIdentifier(bool alwaysRetrieveCurrentValue = false);
    }
}
