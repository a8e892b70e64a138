/*
 * Wraps one CAD part interface as a reference node and builds PDM relation dictionaries from it.
 * Most queries are passed straight to the wrapped part. Child instances are read from the part's
 * component assembly root, or from its session component if there is no assembly, and grouped by
 * display name. Direct child relations, interpart parent links, family member relations and the
 * family template are each cached on first request and rebuilt only when
 * alwaysRetrieveCurrentValue is true; CacheAllValues refreshes the three relation caches in one
 * go. Operation state, previous operation state, modify state and modified-on are kept in this
 * node and are not forwarded to the part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TELDEVIA.PDM.DataStore;


namespace TELDEVIA.PDM.NXCoreConnector.CadInfoCache
{
    public class OriginalCadReferenceNode : ICadReferenceNode
    {
        /// <summary>
        /// The part every forwarded call goes to; it is readonly, so a node stays bound to the one
        /// part it was built for.
        /// </summary>
        readonly IBasePart _basePartItf;
        /// <summary>
        /// Cache for GetDirectChildReferenceNodes, keyed by child display name; null means it has
        /// not been built yet.
        /// </summary>
        Dictionary<string, Relation> _cachedDirectChildReferenceNodes;
        /// <summary>
        /// Cache for GetInterpartParentLinks, keyed by the name of each interpart parent.
        /// </summary>
        Dictionary<string, Relation> _cachedLinksReferenceNodes;
        /// <summary>
        /// Cache for GetFamilyPartMembers, keyed by member name; it is set back to null when
        /// reading the members fails, so the next call reads them again.
        /// </summary>
        Dictionary<string, Relation> _cachedFamilyMemberNodes;
        /// <summary>
        /// An empty string means the part is not in a family; null means the template has not been
        /// read yet or the last read failed.
        /// </summary>
        string _cachedFamilyTemplate;
        PDMBaseObject.OperationStateType _operationState = PDMBaseObject.OperationStateType.NONE;
        /// <summary>
        /// Changes only when SetOperationState receives a value different from the current one.
        /// </summary>
        PDMBaseObject.OperationStateType _previousOperationState = PDMBaseObject.OperationStateType.NONE;
        PDMBaseObject.ModifyStateType _modifyState = PDMBaseObject.ModifyStateType.UNMODIFIED;
        /// <summary>
        /// Empty until SetModifiedOn is called.
        /// </summary>
        string _modifiedOn = "";

        /// <summary>
        /// A part that already reports itself as modified when wrapped is marked NEW; otherwise the
        /// modify state stays UNMODIFIED.
        /// </summary>
        public OriginalCadReferenceNode(IBasePart basePartItf)
        {
            _basePartItf = basePartItf;

            if (basePartItf.IsModified())
            {
                SetModifyState(PDMBaseObject.ModifyStateType.NEW);
            }
        }

        public string GetInternalKey(bool alwaysRetrieveCurrentValue = false)
        {
            return _basePartItf.GetInternalKey(alwaysRetrieveCurrentValue);
        }

        public string GetName(bool alwaysRetrieveCurrentValue = false)
        {
            return _basePartItf.GetName(alwaysRetrieveCurrentValue);
        }

        /// <summary>
        /// When the link is to be updated, the old name is read before the part is renamed so the
        /// link container can map the old name to the new one. Reading it after UpdateCachedName
        /// would return the new name.
        /// </summary>
        public void UpdateCachedName(string name, bool updateCorrespondingLinkToPDM = false)
        {
            if (updateCorrespondingLinkToPDM)
            {
                string oldFileName = _basePartItf.GetName(false);
                CadPdmLinkContainer cadPdmLinkContainer = CadPdmLinkContainerFactory.GetCadPdmLinkContainer(false);
                cadPdmLinkContainer.AdaptCadItemName(oldFileName, name);
            }
            _basePartItf.UpdateCachedName(name, false);
        }

        /// <summary>
        /// Builds text only when verbose tracing is on and returns a single space otherwise. The
        /// child transforms are written to the log, not to the returned string. The PDM object is
        /// looked up by CAD name in the "/CAD" context, and one relation line is added per child
        /// part name only when that object is found.
        /// </summary>
        public string InternalInfoToString(bool includeDirectLinks = false, bool alwaysRetrieveCurrentValue = false)
        {
            if (Settings.Instance.TraceLevel.TraceVerbose)
            {
                string cadName = GetName();
                // The placeholder replaces the name in the text and is also used as the lookup
                // name for the PDM object below.
                if (string.IsNullOrEmpty(cadName)) cadName = "<null>";

                StringBuilder strBuilder = new StringBuilder();
                strBuilder.Append("\nCAD ('" + cadName + "'):" + _basePartItf.InternalInfoToString(includeDirectLinks, alwaysRetrieveCurrentValue));

                Dictionary<string, Dictionary<string, ICadInstanceNode>> childNodeInstancesDict = GetChildInstanceNodes();
                foreach (KeyValuePair<string, Dictionary<string, ICadInstanceNode>> parent in childNodeInstancesDict)
                {
                    foreach (KeyValuePair<string, ICadInstanceNode> child in parent.Value)
                    {
                        Message.Log(parent.Key + "/" + child.Key + ":", 1);
                        Message.Log(child.Value.GetTrafoMatrix().ToString(), 1);
                    }
                }

                strBuilder.Append("\nPDM:");
                CadPdmLinkContainer cadPdmLinkContainer = cadPdmLinkContainer = CadPdmLinkContainerFactory.GetCadPdmLinkContainer(false);
                IPdmObj obj = cadPdmLinkContainer.GetPdmObject(cadName, "/CAD");
                string pdmInternalInfo = obj != null ? obj.ToString(false) : "<null>";
                strBuilder.Append(" " + pdmInternalInfo + "\n");

                if (obj != null)
                {
                    foreach (string parent in childNodeInstancesDict.Keys)
                    {
                        IPdmRel rel = null;
                        // The relation type follows the same setting that
                        // GetDirectChildReferenceNodes uses to choose between BOM and CAD
                        // structure.
                        if (Settings.Instance.UseBomPartStructure)
                        {
                            rel = cadPdmLinkContainer.GetPdmRelation(cadName, parent, "Part BOM");
                        }
                        else
                        {
                            rel = cadPdmLinkContainer.GetPdmRelation(cadName, parent, "Structure");
                        }

                        string data = rel != null ? rel.ToString(true, true) : "<null>";

                        strBuilder.Append("\t'" + parent + "' -> '" + data + "'\n");
                    }
                }
                return strBuilder.ToString();
            }
            return " ";
        }

        /// <summary>
        /// Each relation cache is rebuilt by passing true. The family template cache is not touched
        /// here.
        /// </summary>
        public void CacheAllValues()
        {
            _basePartItf.CacheAllValues();
            GetDirectChildReferenceNodes("", true);
            GetFamilyPartMembers(true);
            GetInterpartParentLinks(true);
        }

        /// <summary>
        /// Uses the same source as GetChildInstanceNodes: the assembly root component if an
        /// assembly exists, otherwise the part's session component. If neither is present, nothing
        /// is cleared.
        /// </summary>
        public void RemoveChildComponentsFromCache()
        {
            IComponentAssembly componentAssemblyItf = _basePartItf.ComponentAssembly();

            if (componentAssemblyItf != null)
            {
                IComponent rootComponentItf = componentAssemblyItf.RootComponent();
                if (rootComponentItf != null)
                {
                    rootComponentItf.RemoveCachedChildStructure();
                }
            }
            else
            {
                IComponent partComponentItf = _basePartItf.GetComponentInSession();

                if (partComponentItf != null)
                {
                    partComponentItf.RemoveCachedChildStructure();
                }
            }
        }

        public bool IsValid()
        {
            return _basePartItf.IsValid();
        }

        public bool IsFullyLoaded(bool alwaysRetrieveCurrentValue = false)
        {
            return _basePartItf.IsFullyLoaded(alwaysRetrieveCurrentValue);
        }

        public void LoadFully()
        {
            _basePartItf.LoadFully();
        }

        public bool IsModified(bool alwaysRetrieveCurrentValue = false)
        {
            return _basePartItf.IsModified(alwaysRetrieveCurrentValue);
        }

        /// <summary>
        /// Builds the full child instance dictionary on every call and reports true when it holds
        /// at least one part name.
        /// </summary>
        public bool IsAssembly(bool alwaysRetrieveCurrentValue = false)
        {
            return GetChildInstanceNodes("", alwaysRetrieveCurrentValue).Count > 0;
        }

        public bool Has3D(bool alwaysRetrieveCurrentValue = false)
        {
            return _basePartItf.Has3D(alwaysRetrieveCurrentValue);
        }

        public bool HasDrawing(bool alwaysRetrieveCurrentValue = false)
        {
            return _basePartItf.HasDrawing(alwaysRetrieveCurrentValue);
        }

        public string HasDrawingStr(bool alwaysRetrieveCurrentValue = false)
        {
            return _basePartItf.HasDrawingStr(alwaysRetrieveCurrentValue);
        }

        public string FullPath(bool alwaysRetrieveCurrentValue = false)
        {
            return _basePartItf.FullPath(alwaysRetrieveCurrentValue);
        }

        /// <summary>
        /// This result is not cached. The outer key is the child's display name and the inner key
        /// is the key from GetChildComponents. An empty dictionary comes back when there is neither
        /// an assembly root nor a session component.
        /// </summary>
        public Dictionary<string, Dictionary<string, ICadInstanceNode>> GetChildInstanceNodes(string filterForRefChildPartNumber = "", bool alwaysRetrieveCurrentValue = false)
        {
            Dictionary<string, Dictionary<string, ICadInstanceNode>> childInstanceCadNodesDict = new Dictionary<string, Dictionary<string, ICadInstanceNode>>();
            IComponentAssembly componentAssemblyItf = _basePartItf.ComponentAssembly();

            if (componentAssemblyItf != null)
            {
                IComponent rootComponentItf = componentAssemblyItf.RootComponent(alwaysRetrieveCurrentValue);

                if (rootComponentItf != null)
                {
                    Dictionary<string, IComponent> childCompItfDict = rootComponentItf.GetChildComponents(alwaysRetrieveCurrentValue);
                    childInstanceCadNodesDict = CompItfDictToDictInstance(childCompItfDict, filterForRefChildPartNumber);
                }
            }
            else
            {
                IComponent partComponentItf = _basePartItf.GetComponentInSession();

                if (partComponentItf != null)
                {
                    Dictionary<string, IComponent> childCompItfDict = partComponentItf.GetChildComponents(alwaysRetrieveCurrentValue);
                    childInstanceCadNodesDict = CompItfDictToDictInstance(childCompItfDict, filterForRefChildPartNumber);
                }
            }

            return childInstanceCadNodesDict;
        }

        /// <summary>
        /// The cache does not record which filter built it. Whatever result was stored first is
        /// returned to later calls, filtered or not, unless alwaysRetrieveCurrentValue is true.
        /// </summary>
        public Dictionary<string, Relation> GetDirectChildReferenceNodes(string filterForRefChildPartNumber = "",
              bool alwaysRetrieveCurrentValue = false, bool loadFullyIfNeededForChildNodes = false)
        {
            if (_cachedDirectChildReferenceNodes == null | alwaysRetrieveCurrentValue)
            {
                _cachedDirectChildReferenceNodes = new Dictionary<string, Relation>();

                // Child display names are looked up in this dictionary, so only children loaded in
                // the session get a relation.
                Dictionary<string, IBasePart> basePartsInSessionDict = CachedNxData.GetBasePartItfsInSessionDict();

                // set the pdm context
                string linkToParentName = "/CAD/Mechanical/Part";
                string relationName = "/CAD Structure/Structure";
                // Context selection, for example: with the BOM setting on and IsFamilyTemplate
                // returning "false", the result is "/Part/Assembly" with "Part BOM". A template
                // returning "true" gets the Partfamily context but keeps the CAD structure
                // relation name. Any other string leaves both defaults in place.
                if (Settings.Instance.UseBomPartStructure && IsFamilyTemplate(alwaysRetrieveCurrentValue).Equals("false"))
                {
                    linkToParentName = "/Part/Assembly";
                    relationName = "Part BOM";
                }

                if (IsFamilyTemplate(alwaysRetrieveCurrentValue).Equals("true")) linkToParentName = "/CAD/Mechanical/Partfamily";
                // One parent item wrapping this node is shared by every relation built below.
                Item parentItem = new Item(null, null, this, null, linkToParentName, null);

                Dictionary<string, Dictionary<string, ICadInstanceNode>> childInstanceCadNodesDict = GetChildInstanceNodes(filterForRefChildPartNumber, alwaysRetrieveCurrentValue);

                foreach (KeyValuePair<string, Dictionary<string, ICadInstanceNode>> entry in childInstanceCadNodesDict)
                {
                    // Skipped children leave no entry, so the result can hold fewer names than
                    // GetChildInstanceNodes returned.
                    if (!basePartsInSessionDict.ContainsKey(entry.Key))
                    {
                        Message.Log("The part '" + entry.Key + "' is not loaded in the session, continue !");
                        continue;
                    }

                    IBasePart basePart = basePartsInSessionDict[entry.Key];

                    Item childItem;
                    // An occurrence node is preferred. If none comes from the base part, the first
                    // instance's component is tried, and only after that does the child fall back
                    // to a plain reference node.
                    ICadOccurrenceNode cadOcurrenceNode = CadInfoUtil.ToICadOccurrenceNode(basePart, loadFullyIfNeededForChildNodes, alwaysRetrieveCurrentValue);

                    if (cadOcurrenceNode == null)
                    {
                        Dictionary<string, ICadInstanceNode> compItfDict = entry.Value;
                        if (compItfDict.Values.Count > 0)
                        {
                            cadOcurrenceNode = CadInfoUtil.ToICadOccurrenceNode(compItfDict.Values.ElementAt(0).GetNxComponentItf());
                        }
                    }

                    if (cadOcurrenceNode != null)
                    {
                        childItem = new Item(null, cadOcurrenceNode, null, null, linkToParentName, null);
                    }
                    else
                    {
                        ICadReferenceNode cadReferenceNode = CadInfoUtil.ToICadReferenceNode(basePart);
                        childItem = new Item(null, null, cadReferenceNode, null, linkToParentName, null);
                    }

                    if (_cachedDirectChildReferenceNodes.ContainsKey(entry.Key))
                    {
                        Message.Log("The key '" + entry.Key + "' is already contained in the dictionary, continue !");
                        continue;
                    }
                    else
                    {
                        // Each relation points from this node as parent to the child item, under
                        // the relation name chosen above.
                        _cachedDirectChildReferenceNodes.Add(entry.Key, new Relation(parentItem, null, childItem, relationName, null));
                    }
                }
            }
            return _cachedDirectChildReferenceNodes;
        }

        public void AddChildNode(ICadReferenceNode nodeToAddAsNewInstance, IPdmInstance pdmInstanceToAdd)
        {
            // Without an assembly the request is only logged and dropped, so the caller gets no
            // sign that nothing was added.
            IComponentAssembly componentAssemblyItf = _basePartItf.ComponentAssembly(false, false);

            if (componentAssemblyItf == null)
            {
                Message.Log("OriginalCadReferenceNode.AddChildNode -> compAssyItf == null !");
                return;
            }
            componentAssemblyItf.AddComponent(nodeToAddAsNewInstance.GetNxBasePartItf(), pdmInstanceToAdd);
        }

        /// <summary>
        /// Removes the instance node from the CAD structure
        /// </summary>
        /// <param name="instanceToRemove">The instance to remove</param>
        public void RemoveChildInstance(ICadInstanceNode instanceToRemove)
        {
            // Unlike AddChildNode, a missing assembly is an error here and throws instead of being
            // logged.
            IComponentAssembly componentAssemblyItf = _basePartItf.ComponentAssembly(false, false);

            if (componentAssemblyItf == null)
            {
                throw new PwbException("OriginalCadReferenceNode.AddChildNode -> compAssyItf == null !");
            }

            componentAssemblyItf.RemoveComponent(instanceToRemove.GetNxComponentItf());
        }

        public IBasePart GetNxBasePartItf()
        {
            return _basePartItf;
        }

        /// <summary>
        /// Groups components by display name. For example, components with keys t1, t2 and t3 named
        /// A, A and B give {A: {t1, t2}, B: {t3}}. An empty filter keeps every component; otherwise
        /// only exact display-name matches are kept. Source keys are unique and each one goes into
        /// a single inner dictionary, so the inner Add cannot collide.
        /// </summary>
        static Dictionary<string, Dictionary<string, ICadInstanceNode>> CompItfDictToDictInstance(Dictionary<string, IComponent> childCompItfDict, string filterForRefChildPartNumber = "")
        {
            Dictionary<string, Dictionary<string, ICadInstanceNode>> childInstanceCadNodesDict = new Dictionary<string, Dictionary<string, ICadInstanceNode>>();

            foreach (KeyValuePair<string, IComponent> entry in childCompItfDict)
            {
                IComponent compItf = entry.Value;
                string partName = compItf.GetDisplayName(false);

                if (string.IsNullOrEmpty(filterForRefChildPartNumber) ||
                    partName == filterForRefChildPartNumber)
                {

                    Dictionary<string, ICadInstanceNode> subDictByPartNumber = null;
                    if (!childInstanceCadNodesDict.ContainsKey(partName))
                    {
                        subDictByPartNumber = new Dictionary<string, ICadInstanceNode>();
                        childInstanceCadNodesDict.Add(partName, subDictByPartNumber);
                    }
                    else
                    {
                        subDictByPartNumber = childInstanceCadNodesDict[partName];
                    }

                    subDictByPartNumber.Add(entry.Key /*compTagStr*/, new OriginalCadInstanceNode(compItf));
                }
            }

            return childInstanceCadNodesDict;
        }

        /// <summary>
        /// This node is the child item and each interpart parent becomes the parent item of a "/CAD
        /// Structure/Reference" relation. A null parent dictionary from the part leaves the result
        /// empty.
        /// </summary>
        public Dictionary<string, Relation> GetInterpartParentLinks(bool alwaysRetrieveCurrentValue = false)
        {
            if (_cachedLinksReferenceNodes == null | alwaysRetrieveCurrentValue)
            {
                _cachedLinksReferenceNodes = new Dictionary<string, Relation>();

                string contextName = "/CAD/Mechanical/Part";
                // A family template uses the Partfamily context for this node, while its parents
                // always use the part context below.
                if (IsFamilyTemplate(alwaysRetrieveCurrentValue).Equals("true")) contextName = "/CAD/Mechanical/Partfamily";
                Item childItem = new Item(null, null, this, null, contextName, null);

                Dictionary<string, IBasePart> interpartParentsDict = _basePartItf.GetInterpartParents(alwaysRetrieveCurrentValue);

                if (interpartParentsDict != null)
                {
                    foreach (IBasePart interpartParentBasePart in interpartParentsDict.Values)
                    {
                        ICadReferenceNode interpartParentNode = CadInfoUtil.ToICadReferenceNode(interpartParentBasePart);
                        Item parentItem = new Item(null, null, interpartParentNode, null, "/CAD/Mechanical/Part", null);   // interparts always belong to cad part library
                        _cachedLinksReferenceNodes.Add(interpartParentBasePart.GetName(false), new Relation(childItem, null, parentItem, "/CAD Structure/Reference", null));
                    }
                }
            }

            return _cachedLinksReferenceNodes;
        }

        /// <summary>
        /// Fills the cache only for a family template; any other part gets an empty dictionary.
        /// Each member name is matched against the existing family relations in PDM, or a new part
        /// item flagged as a family part is created for it. Every relation points from member to
        /// template.
        /// </summary>
        public Dictionary<string, Relation> GetFamilyPartMembers(bool alwaysRetrieveCurrentValue = false)
        {
            try
            {
                if (_cachedFamilyMemberNodes == null | alwaysRetrieveCurrentValue)
                {
                    _cachedFamilyMemberNodes = new Dictionary<string, Relation>();

                    // This check is made without the refresh flag, unlike IsFamilyTemplate calls
                    // elsewhere in this class.
                    if (_basePartItf.IsFamilyTemplate().Equals("true"))
                    {
                        Item parentItem = new Item(null, null, this, null, "/CAD/Mechanical/Partfamily", null);
                        List<Relation> plmStructure = parentItem.GetPdmParents("/CAD Structure/Family");
                        string[] famMembersStrList = _basePartItf.GetFamilyPartMembers();
                        foreach (string famMember in famMembersStrList)
                        {
                            // Takes the first existing relation whose LeftID equals the member
                            // name; null means PDM has no relation for it yet.
                            Relation famMemberRelation = plmStructure.FirstOrDefault(rel => rel.LeftID.Equals(famMember));
                            Item childItem = null;

                            // relation to family member already exists in PDM
                            if (famMemberRelation != null)
                            {
                                childItem = famMemberRelation.LeftItem;
                            }
                            else // relation to family member does not exist in PDM yet
                            {
                                childItem = new Item(null, null, null, null, "/CAD/Mechanical/Part", famMember);
                                childItem.SetPwbInfoAttribute("PwbIsFamilyPart", "true");
                            }

                            // in any case update PDM object from PDM
                            if (childItem != null)
                            {
                                childItem.UpdatePdmObjectFromPdmGraph();
                                childItem.CorrespondingFamilyTemplateRefNode = this;

                                // take over operation state
                                childItem.OperationState = childItem.CorrespondingFamilyTemplateRefNode.GetOperationState();

                                _cachedFamilyMemberNodes.Add(famMember, new Relation(childItem, null, parentItem, "/CAD Structure/Family", null));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Message.Log("TELDEVIA.PDM.BL.Backend.NX.GetFamilyPartMembers -> caught exception '" + e.Message + "'", 1);
                Message.Log(e.StackTrace, 1);
                // the members read so far are returned, but not kept as if they were complete
                Dictionary<string, Relation> readFamilyMemberNodes = _cachedFamilyMemberNodes;
                _cachedFamilyMemberNodes = null;
                return readFamilyMemberNodes;
            }

            return _cachedFamilyMemberNodes;
        }

        /// <summary>
        /// Returns an empty string for a part outside any family. On an exception it logs, returns
        /// null and leaves the cache unset, so the next call tries again.
        /// </summary>
        public string GetFamilyTemplate(bool alwaysRetrieveCurrentValue = false)
        {
            try
            {
                if (_cachedFamilyTemplate == null | alwaysRetrieveCurrentValue)
                {
                    _cachedFamilyTemplate = "";
                    if (_basePartItf.BelongsToPartFamily(alwaysRetrieveCurrentValue).Equals("true"))
                    {
                        _cachedFamilyTemplate = _basePartItf.GetFamilyTemplate(alwaysRetrieveCurrentValue);
                    }
                }
            }
            catch (Exception e)
            {
                Message.Log("TELDEVIA.PDM.BL.Backend.NX.GetFamilyPartMembers -> caught exception '" + e.Message + "'", 1);
                Message.Log(e.StackTrace, 1);
                _cachedFamilyTemplate = null;
            }

            return _cachedFamilyTemplate;
        }

        /// <summary>
        /// Returns the part's string flag; callers in this class compare it with "true" and "false"
        /// and treat any other value as neither.
        /// </summary>
        public string IsFamilyTemplate(bool alwaysRetrieveCurrentValue = false)
        {
            return _basePartItf.IsFamilyTemplate(alwaysRetrieveCurrentValue);
        }

        public string BelongsToPartFamily(bool alwaysRetrieveCurrentValue = false)
        {
            return _basePartItf.BelongsToPartFamily(alwaysRetrieveCurrentValue);
        }

        public PDMBaseObject.OperationStateType GetOperationState()
        {
            return _operationState;
        }

        /// <summary>
        /// Setting the current state again leaves both fields unchanged. For example, from NONE,
        /// setting A gives previous NONE and current A; setting A again changes nothing; setting B
        /// then gives previous A.
        /// </summary>
        public void SetOperationState(PDMBaseObject.OperationStateType operationState)
        {
            if (!operationState.Equals(_operationState))
            {
                _previousOperationState = _operationState;

                _operationState = operationState;
            }
        }

        public PDMBaseObject.OperationStateType GetPreviousOperationState()
        {
            return _previousOperationState;
        }

        public PDMBaseObject.ModifyStateType GetModifyState()
        {
            return _modifyState;
        }

        /// <summary>
        /// Unlike SetOperationState, this overwrites the value every time and keeps no earlier
        /// state.
        /// </summary>
        public void SetModifyState(PDMBaseObject.ModifyStateType modifyState)
        {
            _modifyState = modifyState;
        }

        public string GetModifiedOn()
        {
            return _modifiedOn;
        }

        public void SetModifiedOn(string modifiedOn)
        {
            _modifiedOn = modifiedOn;
        }

        public bool ExistsInSession()
        {
            return _basePartItf.ExistsInSession();
        }
    }
}
