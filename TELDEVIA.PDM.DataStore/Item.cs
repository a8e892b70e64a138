/*
 * Represents one object that exists both in the cached PDM graph and in the open CAD session, and
 * keeps the two sides linked: an IPdmObj plus a CAD occurrence node, a reference node and a
 * family-template node. The constructors and the node setters fill in missing links in two ways.
 * CadPdmLinkContainer maps a CAD name and class to a PDM object, and GlobalData session lookups
 * map a part number to CAD nodes. A bound reference node can only be replaced by one with the same
 * internal key. Operation and modify state are not kept on the Item but on its CAD reference node
 * or family-template node, so an item with neither node reports ValidationError. Structure
 * navigation builds Relation dictionaries keyed by item_number from PDM relations or CAD nodes,
 * and UpdateOperationState picks the check-in action from local MD5 checksums, the modify state,
 * the lock owner and server timestamps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Collections;

using System.Xml.Serialization;
using System.Runtime.ConstrainedExecution;
using System.Diagnostics;
using TELDEVIA.PDM.DataStore.CacheImpl;

namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// An item from the plm system. Consists of a set of attributes and relations.
    /// </summary>
    public class Item: PDMBaseObject
    {
        #region private data members
        /// <summary>
        /// Backing field for CorrespondingCadOccNode. The getter returns null for it when the node
        /// is invalid, or when the item is a part while UseBomPartStructure is off, even though the
        /// field may still hold a node.
        /// </summary>
        private ICadOccurrenceNode _correspondingCadOccurrenceNode = null;
        /// <summary>
        /// Backing field for CorrespondingCadRefNode. Each read re-resolves it against the session
        /// by name and may replace it. If the session lookup returns null, the field becomes null.
        /// </summary>
        private ICadReferenceNode _correspondingCadReferenceNode = null;
        /// <summary>
        /// Family-template reference node, bound separately from the regular reference node.
        /// Operation state, modify state, child queries and the 3D, drawing and assembly flags fall
        /// back to it when no regular reference node is bound.
        /// </summary>
        private ICadReferenceNode _correspondingFamilyTemplateReferenceNode = null;

        /// <summary>
        /// PDM object this item mirrors. It is written only through SetCorrespondingPdmObject,
        /// which also stores it in _correspondingPdmNode. GetDirectPdmChildNodes refreshes it in
        /// place by reference.
        /// </summary>
        private IPdmObj _correspondingPdmObject = null;

        /// <summary>
        /// Cache for FolderName. The getter overwrites it on every read with the CAD reference
        /// file's folder or the XmapDir setting.
        /// </summary>
        private string _folderName;

        /// <summary>
        /// Written as a side effect of GetDownloadStatus. The NeedDownloadStatus getter runs that
        /// evaluation first, so a read reflects the current evaluation.
        /// </summary>
        private bool _needDownloadStatus;

        /// <summary>
        /// Filled lazily by CorrespondingCADDocument and reused until alwaysRetrieveCurrentValue is
        /// passed. It may hold an item built from this item's CAD nodes rather than one backed by a
        /// PDM relation.
        /// </summary>
        private Item _correspondingCadDocument = null;

        /// <summary>
        /// Local relation list read by Parents, Children and Remove. It is kept apart from the PDM
        /// object's relations, which the PDM navigation methods query instead.
        /// </summary>
        private readonly List<Relation> relations = new List<Relation>();

        #endregion

        #region constructors
        /// <summary>
        /// The default constructor
        /// </summary>
        public Item(
            XElement o = null, 
            ICadOccurrenceNode correspondingCadOccurrenceNode = null, 
            ICadReferenceNode correspondingCadReferenceNode = null, 
            IPdmObj correspondingPdmObject = null,
            string pdmClass = "/CAD/Mechanical/Part", 
            string itemNumber = null,
            bool checkPartParentsAtUpdateOperationState = true
            )
        {
            // An XML element takes precedence. FromXML only resolves the OBID attribute through
            // the PDM graph, and the correspondingPdmObject argument is ignored in that case.
            if (o != null)
                this.FromXML(o);
            else
            {
                if (correspondingPdmObject != null)
                {
                    this.SetCorrespondingPdmObject(correspondingPdmObject);
                }
            }
            // If there is still no PDM object (no XML, no OBID in it, or the graph had no match),
            // a new object of pdmClass is created in the graph. Its caption is the reference node
            // name, else the occurrence name, else itemNumber, else null.
            if (this.CorrespondingPdmObject == null)
            {
                string caption = null;
                if (correspondingCadReferenceNode != null)
                {
                    caption = correspondingCadReferenceNode.GetName();
                }
                else if (correspondingCadOccurrenceNode != null)
                {
                    caption = correspondingCadOccurrenceNode.GetName();
                }
                else if(itemNumber != null)
                {
                    caption = itemNumber;
                }
                IPdmObj pdmObject = PdmGraphFactory.GetPdmGraph().CreateNewObject(caption, pdmClass);
                this.SetCorrespondingPdmObject(pdmObject);
            }
            // CAD links are attached after the PDM object because the node setters may swap the
            // PDM object for the one the link container holds. The occurrence setter already binds
            // its reference node. An explicit reference node is assigned afterwards, and that
            // setter throws PwbException if its internal key differs from the derived one, so both
            // arguments must describe the same part.
            if (correspondingCadOccurrenceNode != null)
            {
                this.CorrespondingCadOccNode = correspondingCadOccurrenceNode;
                this.CorrespondingCadRefNode = correspondingCadOccurrenceNode.GetReferenceNode();
            }
            if (correspondingCadReferenceNode != null)
            {
                this.CorrespondingCadRefNode = correspondingCadReferenceNode;
            }
            // The session search for missing CAD nodes runs only for items that carry an
            // item_number attribute.
            if (this.PDMAttributes.ContainsKey("item_number"))
            {
                IPdmObj cadDocument = null;
                // Name used to find the session reference node. It is this item's base file name,
                // or the CAD document's base file name when this item has a CAD document with an
                // item_number, so a part is matched by its CAD file rather than by its own number.
                string refNodeName = this.BaseFilename;
                if (this.HasCorrespondingCADDocument && this.CorrespondingCADDocument().PDMAttributes.ContainsKey("item_number"))
                {
                    refNodeName = this.CorrespondingCADDocument().BaseFilename;
                }
                if (this.PDMAttributes.ContainsKey("Class"))
                {
                    string cadPdmLinkClass = this.PDMAttributes["Class"];
                    if ((cadPdmLinkClass != null) && (cadPdmLinkClass.Length > 1))
                    {
                        // The class prefix up to the second slash selects the link container
                        // lookup. For example, "/CAD/Mechanical/Part" has its second slash at
                        // index 4, giving "/CAD". A class without a second slash skips the lookup
                        // and leaves cadDocument null.
                        int secondClassMarkPos = cadPdmLinkClass.IndexOf(@"/", 1);
                        if (secondClassMarkPos > 0)
                        {
                            IPdmObj relCadDocument = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetPdmObject(refNodeName, cadPdmLinkClass.Substring(0, secondClassMarkPos));
                            if (relCadDocument != null)
                            {
                                cadDocument = relCadDocument;
                            }
                        }
                    }
                }
                // Continues when no PDM object is linked under that name, or when the linked one
                // has this item's own OBID, so the item is itself the linked document. If another
                // object owns the name, no session nodes are bound here.
                if (cadDocument == null || (this.PDMAttributes.ContainsKey("OBID") && (cadDocument.GetKey().Equals(this.PDMAttributes["OBID"]))))
                {
                    // Name the link container stores for this item's OBID. It is the fallback key
                    // for the reference lookup and the only key for the occurrence lookup below.
                    string partNumber = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetNameForPdmObjectKey(PDMAttributes["OBID"]);
                    if(this.CorrespondingCadRefNode == null)
                    {
                        try
                        {
                            // The first lookup uses the file-based name. The linked name is tried
                            // only if that fails, an AutoNameRule is configured and the item has
                            // an OBID. Any exception leaves the reference node unbound.
                            this.CorrespondingCadRefNode = GlobalData.GetCadRefInSessionForPartNumber(refNodeName);

                            if (CorrespondingCadRefNode == null)
                            {
                                if (!String.IsNullOrEmpty(Settings.Instance.AutoNameRule))
                                {
                                    if (this.PDMAttributes.ContainsKey("OBID"))
                                    {
                                        if (partNumber != null)
                                        {
                                            this.CorrespondingCadRefNode = GlobalData.GetCadRefInSessionForPartNumber(partNumber);
                                        }
                                    }
                                }
                            }
                        }
                        catch(Exception e)
                        {

                        }
                    }
                    if (this.CorrespondingCadOccNode == null)
                    {
                        try
                        {
                            // The occurrence is looked up by the linked name only. Assigning it
                            // also binds the reference node through the occurrence setter. Any
                            // exception is swallowed and leaves the occurrence unbound.
                            this.CorrespondingCadOccNode = GlobalData.GetCadOccInSessionForPartNumber(partNumber);
                        }
                        catch (Exception e)
                        {
                        }
                    }

                }
                
            }
            // Gives the corresponding CAD document the occurrence when it has none.
            // CorrespondingCADDocument caches its result, so this assignment lands on the same
            // item that later calls return.
            if (this.CorrespondingCadOccNode != null
                && ( this.HasCorrespondingCADDocument)
                && (this.CorrespondingCADDocument().CorrespondingCadOccNode == null))
            {
                Item cadDocument = this.CorrespondingCADDocument();
                if (cadDocument != null)
                {
                    cadDocument.CorrespondingCadOccNode = this.CorrespondingCadOccNode;
                }
            }
            if (this.CorrespondingCadRefNode != null)
            {
                // Derives folder, file name, item number and default class from the bound
                // reference node. The node's IsFamilyTemplate returns a string, which is compared
                // with "true".
                this.InitializeItemFromBasePartData(CorrespondingCadRefNode.GetName(), this.CorrespondingCadRefNode.FullPath(), CorrespondingCadRefNode.IsFamilyTemplate().Equals("true"), this.CorrespondingPdmObject);
            }
            // Logs only when the item ended up linked to PDM, CAD or both.
            if ((Origin.HasFlag(BaseObjectOrigin.PDM)) || (Origin.HasFlag(BaseObjectOrigin.CAD)))
            {
                Message.Log("Item.Item -> Origin: " + this.Origin.ToString());
            }
        }

        /// <summary>
        /// Constructor for an Item with given ItemNumber
        /// </summary>
        public Item(string itemNumber)
        {
            // Sets only the item_number attribute. No PDM object or CAD node is resolved, so
            // ItemNumber and most other properties fall back to attribute values.
            // FamilyTemplateRefNode returns items built this way.
            this.ItemNumber = itemNumber;
        }

        /// <summary>  
        /// Copy constructor.  
        /// </summary> 
        /// <param name="itemToCopy">An Item to initialize the new instance with</param>
        public Item(Item itemToCopy)
            : base(itemToCopy)
        {
            // The copy is bound to the same PDM object reference as the source rather than to a
            // new graph object.
            this.SetCorrespondingPdmObject(itemToCopy.CorrespondingPdmObject);
            // The occurrence is preferred because its setter also binds the reference node. The
            // reference node is copied directly only when the source has no occurrence.
            if (itemToCopy.CorrespondingCadOccNode != null)
            {
                this.CorrespondingCadOccNode = itemToCopy.CorrespondingCadOccNode;
            }
            else if (itemToCopy.CorrespondingCadRefNode != null)
            {
                this.CorrespondingCadRefNode = itemToCopy.CorrespondingCadRefNode;
            }
            // Origin is copied after the node setters and overrides the CAD flag they set or
            // cleared, so the copy reports exactly the source's origin.
            this._origin = itemToCopy._origin;
            this.LocalModificationTime   = itemToCopy.LocalModificationTime;
            this.FolderName = itemToCopy.FolderName;
            this.SaveNeeded = itemToCopy.SaveNeeded;
            this.NewVersionCreated = itemToCopy.NewVersionCreated;
            this.StructureFullyCreated = itemToCopy.StructureFullyCreated;
            // Operation state is stored on the CAD reference or family-template node, so this
            // writes through to the node the copy is now bound to. Without such a node the
            // assignment is dropped.
            this.OperationState = itemToCopy.OperationState;
            // Reading NeedDownloadStatus on the source recomputes its download status first. That
            // checks the CAD session, the local file and its MD5 hash.
            this.NeedDownloadStatus = itemToCopy.NeedDownloadStatus;
        }

        #endregion
        
        #region public properties

        /// <summary>
        /// Returns the current CAD occurrance node, if any
        /// </summary>
        public ICadOccurrenceNode CorrespondingCadOccNode
        {
            get
            {
                // Absent nodes read as null, and so does any node for a part item while
                // UseBomPartStructure is off.
                if ( this._correspondingCadOccurrenceNode == null || (!Settings.Instance.UseBomPartStructure && IsPart()))
                {
                    return null;
                }
                else
                {
                    // An invalidated node stays in the field but reads as null until it is
                    // replaced.
                    if (this._correspondingCadOccurrenceNode.IsValid())
                    {
                        return this._correspondingCadOccurrenceNode;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            set
            {
                // Null, invalid, or a part item while UseBomPartStructure is off: the link is
                // dropped and the CAD origin flag cleared, even if a reference node is still
                // bound.
                if ((value == null) || (!value.IsValid()) || (!Settings.Instance.UseBomPartStructure && IsPart()))
                {
                    this._correspondingCadOccurrenceNode = null;
                    this._origin &= ~BaseObjectOrigin.CAD;
                }
                else
                {
                    // The field is set before UpdatePdmObjFromCadOccNode because that method reads
                    // it. Binding the reference node afterwards throws PwbException if a reference
                    // node with a different internal key is already bound.
                    this._correspondingCadOccurrenceNode = value;
                    this._origin |= BaseObjectOrigin.CAD;
                    this.UpdatePdmObjFromCadOccNode();
                    this.CorrespondingCadRefNode = _correspondingCadOccurrenceNode.GetReferenceNode();
                }
            }
        }

        /// <summary>
        /// Looks up the PDM object the link container holds for the occurrence name and ItemType; a
        /// failed lookup counts as null. The result is adopted when no object is stored and
        /// replaces a stored one whose key differs; otherwise the method only logs. A stored object
        /// is never cleared here.
        /// </summary>
        private void UpdatePdmObjFromCadOccNode()
        {
            CadPdmLinkContainer linkContainer = CadPdmLinkContainerFactory.GetCadPdmLinkContainer();
            IPdmObj pdmObjectFromLink = null;
            try
            {
                pdmObjectFromLink = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetPdmObject(_correspondingCadOccurrenceNode.GetName(), this.ItemType);
            }
            catch (Exception ex)
            {
            }

            if ((this.CorrespondingPdmObject == null) && (pdmObjectFromLink != null))
            {
                Message.Log("Item.CorrespondingCadOccNode.set -> PDM node 'null' -> '" + pdmObjectFromLink.ToString(false) + "'");
                this.SetCorrespondingPdmObject(pdmObjectFromLink);
            }
            else if ((this.CorrespondingPdmObject != null) && (pdmObjectFromLink != null))
            {
                Message.Log("Item.CorrespondingCadOccNode.set -> PDM node '" + this.CorrespondingPdmObject.ToString(false) + "' -> '" + pdmObjectFromLink.ToString(false) + "'");
                if (pdmObjectFromLink.GetKey() != this.CorrespondingPdmObject.GetKey())
                {
                    Message.Log("Item.CorrespondingCadOccNode.set -> PDM node key from link '" + pdmObjectFromLink.GetKey() + "' != stored PDM node key '" + this.CorrespondingPdmObject.GetKey() + "' !");
                    this.SetCorrespondingPdmObject(pdmObjectFromLink);
                }
                // The comparison of direct CAD children with PDM structure children is only
                // logged, as two counts. It has no effect on the item.
                Dictionary<string, Dictionary<string, ICadOccurrenceNode>> childnodes = this._correspondingCadOccurrenceNode.GetDirectChildNodes();
                string relClassName = "/CAD Structure/Structure";
                List<IPdmRel> pdmChildItems = this.CorrespondingPdmObject.GetRightRelations(relClassName, ExpandMode.asOpenedinCAD, true);
                Message.Log("Item.CorrespondingCadOccNode.set -> child node sizes: " + childnodes.Count.ToString() + " / " + pdmChildItems.Count.ToString());
            }
            else if ((this.CorrespondingPdmObject != null) && (pdmObjectFromLink == null))
            {
                Message.Log("Item.CorrespondingCadOccNode.set -> PDM node '" + this.CorrespondingPdmObject.ToString(false) + "', but no PDM node from link");
            }

        }



        /// <summary>
        /// Returns the current CAD reference or part occurrance node, if any
        /// </summary>
        public ICadReferenceNode CorrespondingCadRefNode
        {
            get
            {
                // Same rule as the occurrence getter: nothing bound, a part item without BOM
                // structure, or an invalidated node all read as null.
                if (this._correspondingCadReferenceNode == null || (!Settings.Instance.UseBomPartStructure && IsPart()))
                {
                    return null;
                }
                if (!this._correspondingCadReferenceNode.IsValid())
                {
                    return null;
                }
                if (this._correspondingCadReferenceNode != null)
                {
                    // Re-resolves the node by name in the current session and keeps whatever the
                    // session returns. If the session no longer has a part of that name, the
                    // lookup gives null, the field is set to null, and later reads return null
                    // too.
                    ICadReferenceNode uptestedRefNode = GlobalData.GetCadRefInSessionForPartNumber(this._correspondingCadReferenceNode.GetName());
                    if (!this._correspondingCadReferenceNode.Equals(uptestedRefNode))
                    {
                        this._correspondingCadReferenceNode = uptestedRefNode;
                    }
                }
                return this._correspondingCadReferenceNode;
            }
            set
            {
                // Null, invalid, or a part item while UseBomPartStructure is off: unbinds the node
                // and clears the CAD origin flag, then returns without a PDM update.
                if((value == null)|| (!value.IsValid()) || (!Settings.Instance.UseBomPartStructure && IsPart()))
                {
                    this._correspondingCadReferenceNode = null;
                    this._origin &= ~BaseObjectOrigin.CAD;
                    return;
                }

                // A bound node is first refreshed from the session, and then its internal key is
                // compared with the new node's. A different key throws PwbException, so moving the
                // item to another part requires assigning null first. Re-assigning a node of the
                // same part is allowed.
                if (this._correspondingCadReferenceNode != null)
                {
                    ICadReferenceNode uptestedRefNode = GlobalData.GetCadRefInSessionForPartNumber(this._correspondingCadReferenceNode.GetName());
                    if (uptestedRefNode != null && !this._correspondingCadReferenceNode.Equals(uptestedRefNode))
                    {
                        this._correspondingCadReferenceNode = uptestedRefNode;
                    }
                    string existingINternalKey = this._correspondingCadReferenceNode.GetInternalKey();
                    string newInternalKey = value.GetInternalKey();
                    if (newInternalKey != existingINternalKey)
                    {
                        throw new PwbException("Item.CorrespondingCadRefNode.set -> new key '" + newInternalKey + "' != existing key '" + existingINternalKey + "' !");
                    }
                }
                this._correspondingCadReferenceNode = value;
                this._origin |= BaseObjectOrigin.CAD;
                // A PDM object already retrieved from PDM is kept. Only a missing or locally
                // created object may be replaced from the link container.
                if(this.CorrespondingPdmObject == null || (!this.CorrespondingPdmObject.IsRetrievedFromPdm()))
                {
                    this.UpdatePdmObjFromCadRefNode();
                }
            }
        }

        /// <summary>
        /// Counterpart of UpdatePdmObjFromCadOccNode for the reference node. It follows the same
        /// adopt, replace or log rules but skips the child comparison. A failed lookup leaves the
        /// link result null.
        /// </summary>
        private void UpdatePdmObjFromCadRefNode()
        {
            CadPdmLinkContainer linkContainer = CadPdmLinkContainerFactory.GetCadPdmLinkContainer();
            IPdmObj pdmObjectFromLink = null;
            if (this._correspondingCadReferenceNode != null)
            {
                try
                {
                    pdmObjectFromLink = linkContainer.GetPdmObject(_correspondingCadReferenceNode.GetName(), this.ItemType);
                }
                catch (Exception ex)
                {
                }
            }
            if ((this.CorrespondingPdmObject == null) && (pdmObjectFromLink != null))
            {
                Message.Log("Item.CorrespondingCadRefNode.set -> PDM node 'null' -> '" + pdmObjectFromLink.ToString(false) + "'");
                this.SetCorrespondingPdmObject(pdmObjectFromLink);
            }
            else if ((this.CorrespondingPdmObject != null) && (pdmObjectFromLink != null))
            {
                Message.Log("Item.CorrespondingCadRefNode.set -> PDM node '" + this.CorrespondingPdmObject.ToString(false) + "' -> '" + pdmObjectFromLink.ToString(false) + "'");
                if (pdmObjectFromLink.GetKey() != this.CorrespondingPdmObject.GetKey())
                {
                    Message.Log("Item.CorrespondingCadRefNode.set -> PDM node key from link '" + pdmObjectFromLink.GetKey() + "' != stored PDM node key '" + this.CorrespondingPdmObject.GetKey() + "' !");
                    this.SetCorrespondingPdmObject(pdmObjectFromLink);
                    return;
                }
            }
            else if ((this.CorrespondingPdmObject != null) && (pdmObjectFromLink == null))
            {
                Message.Log("Item.CorrespondingCadRefNode.set -> PDM node '" + this.CorrespondingPdmObject.ToString(false) + "', but no PDM node from link");
            }

        }

        
        /// <summary>
        /// Unlike CorrespondingCadRefNode, there is no session refresh and no part-item filter. An
        /// invalid node reads as null.
        /// </summary>
        public ICadReferenceNode CorrespondingFamilyTemplateRefNode
        {
            get
            {
                if (this._correspondingFamilyTemplateReferenceNode == null)
                {
                    return null;
                }
                else
                {
                    if (this._correspondingFamilyTemplateReferenceNode.IsValid())
                    {
                        return this._correspondingFamilyTemplateReferenceNode;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            set
            {
                // Clearing removes the CAD origin flag even when an occurrence or reference node
                // is still bound.
                if ((value == null) || (!value.IsValid()))
                {
                    this._correspondingFamilyTemplateReferenceNode = null;
                    this._origin &= ~BaseObjectOrigin.CAD;
                    return;
                }

                // Same key guard as the reference node: replacing a bound family template with one
                // that has a different internal key throws PwbException.
                if (this._correspondingFamilyTemplateReferenceNode != null)
                {
                    string existingINternalKey = this._correspondingFamilyTemplateReferenceNode.GetInternalKey();
                    string newInternalKey = value.GetInternalKey();
                    if (newInternalKey != existingINternalKey)
                    {
                        throw new PwbException("Item.CorrespondingCadRefNode.set -> new key '" + newInternalKey + "' != existing key '" + existingINternalKey + "' !");
                    }
                }
                this._correspondingFamilyTemplateReferenceNode = value;
                this._origin |= BaseObjectOrigin.CAD;
            }
        }

        /// <summary>
        /// Renames the item everywhere its name is cached: the CAD occurrence node, the reference
        /// node, then native_file through the Filename setter. A missing occurrence is first looked
        /// up in the session by ItemNumber, and a missing reference node is taken from the
        /// occurrence; both are bound to the item as a side effect.
        /// </summary>
        public void UpdateCachedName(string name, bool updateCorrespondingLinkToPDM = false)
        {
            if (this.CorrespondingCadOccNode == null)
            {
                this.CorrespondingCadOccNode = GlobalData.GetCadOccInSessionForPartNumber(this.ItemNumber);
            }
            if(this.CorrespondingCadOccNode !=null)
            {
                this.CorrespondingCadOccNode.UpdateCachedName(name, updateCorrespondingLinkToPDM);
            }


            if(this.CorrespondingCadRefNode == null && this.CorrespondingCadOccNode != null)
            {
                this.CorrespondingCadRefNode = this.CorrespondingCadOccNode.GetReferenceNode();
            }
            if (this.CorrespondingCadRefNode != null)
            {
                this.CorrespondingCadRefNode.UpdateCachedName(name, updateCorrespondingLinkToPDM);
            }

            // Keeps the old extension, so Filename "bracket.prt" renamed to "housing" gives
            // "housing.prt". A file name with no dot, or with its only dot at index 0, is replaced
            // by the bare new name.
            if (!String.IsNullOrEmpty(Filename) && Filename.LastIndexOf('.') > 0)
            {
                Filename = name + Filename.Substring(Filename.LastIndexOf('.'), Filename.Count() - Filename.LastIndexOf('.'));
            }
            else
            {
                Filename = name;
            }
        }

        /// <summary>
        /// Re-runs the link container lookup for whichever node is bound, trying the occurrence
        /// first. With no CAD node nothing changes.
        /// </summary>
        public void UpdatePdmObjectFromCad()
        {
            if(this.CorrespondingCadOccNode != null)
            {
                this.UpdatePdmObjFromCadOccNode();
            }
            else if(this.CorrespondingCadRefNode != null)
            {
                this.UpdatePdmObjFromCadRefNode();
            }
        }

        /// <summary>
        /// Acts only on a PDM object that is not yet retrieved from PDM, and needs one to be set.
        /// It searches the graph for the first object with the same Class and native_file, or
        /// item_number when native_file is missing, and then falls back to the link container.
        /// </summary>
        public void UpdatePdmObjectFromPdmGraph()
        {
            if (!this.CorrespondingPdmObject.IsRetrievedFromPdm())
            {
                Dictionary<string, string> attrValues = new Dictionary<string, string>();
                if (PDMAttributes.ContainsKey("Class"))
                {
                    attrValues.Add("Class", PDMAttributes["Class"]);
                }
                if (PDMAttributes.ContainsKey("native_file"))
                {
                    attrValues.Add("native_file", PDMAttributes["native_file"]);
                }
                else if (PDMAttributes.ContainsKey("item_number"))
                {
                    attrValues.Add("item_number", PDMAttributes["item_number"]);
                }
                // The graph search runs only when Class and one identifying attribute were both
                // found. Otherwise the item keeps its object.
                if (attrValues.Count == 2)
                {
                    IPdmObj pdmObject = PdmGraphFactory.GetPdmGraph().GetFirstObjectWithAttributeValues(attrValues);
                    if (pdmObject != null)
                    {
                        this.SetCorrespondingPdmObject(pdmObject);
                    }
                    else
                    {
                        if (PDMAttributes.ContainsKey("native_file"))
                        {
                            string refNodeName = PDMAttributes["native_file"];
                            // The link container is keyed without the ".prt" suffix, so
                            // "bracket.prt" is looked up as "bracket". Other extensions are passed
                            // unchanged.
                            if (refNodeName.EndsWith(".prt"))
                            {
                                refNodeName = refNodeName.Substring(0, refNodeName.Length - 4);
                            }
                            IPdmObj cadDocument = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetPdmObject(refNodeName, this.ItemType);
                            if (cadDocument != null)
                            {
                                this.SetCorrespondingPdmObject(cadDocument);
                            }
                        }
                    }
                }
            }
        }

        public IPdmObj CorrespondingPdmObject
        {
            get
            {
                // Logs a warning for an object that is not retrieved from PDM unless its class is
                // "none", and returns the object either way. There is no setter: assignment goes
                // through SetCorrespondingPdmObject.
                if(_correspondingPdmObject != null && _correspondingPdmObject.GetPdmClass()!="none" && !_correspondingPdmObject.IsRetrievedFromPdm())
                {
                    Message.Log("Item.CorrespondingPdmObject (get) -> '" + _correspondingPdmObject.ToString(false) + "' is not from PDM !");
                }
                return _correspondingPdmObject;
            }

        }

        public void SetCorrespondingPdmObject(IPdmObj correspondingPdmObj, bool checkForCadPdmLink = false)
        {
            // The PDM origin flag is only ever added here. Passing null or a local object keeps a
            // flag that was set earlier.
            if (correspondingPdmObj != null)
            {
                if (correspondingPdmObj.IsRetrievedFromPdm())
                {
                    this._origin |= BaseObjectOrigin.PDM;
                }
            }
            if(correspondingPdmObj != null && correspondingPdmObj.GetPdmClass() != "none" && !correspondingPdmObj.IsRetrievedFromPdm())
            {
                Message.Log("Item.CorrespondingPdmObject (set) -> '" + correspondingPdmObj.ToString(false) + "' is not from PDM !");
            }
            if(correspondingPdmObj != null && this._correspondingPdmObject != null)
            {
                if (correspondingPdmObj.IsRetrievedFromPdm()  && (!this._correspondingPdmObject.IsRetrievedFromPdm()))
                {
                    Message.Log("Item.CorrespondingPdmObject (set) -> replacing '" + _correspondingPdmObject.ToString(false) + "' with '" + correspondingPdmObj.ToString(false) + "'");
                }
            }
            // Both fields receive the same object, including null.
            this._correspondingPdmObject = correspondingPdmObj;
            this._correspondingPdmNode = correspondingPdmObj;
            // Optional CAD binding for an item without CAD nodes. The CadPartNumber info attribute
            // names a session part, and the link container must know a PDM object for that name
            // under this item's Class before the session entry is used. The occurrence is
            // preferred and the method returns at once; otherwise the reference node is bound.
            // Either setter may swap the PDM object again from the link container.
            if(checkForCadPdmLink && this.CorrespondingCadOccNode == null && this.CorrespondingCadRefNode == null)
            {
                string cadPartNumberFromWindchillLink = String.Empty;
                if (_correspondingPdmObject!=null && _correspondingPdmObject.PwbInfoAttr.ContainsKey("CadPartNumber"))
                {
                    cadPartNumberFromWindchillLink = _correspondingPdmObject.PwbInfoAttr["CadPartNumber"];
                }
                if(!String.IsNullOrEmpty(cadPartNumberFromWindchillLink))
                {
                    IPdmObj pdmObj = null;
                    try
                    {
                        pdmObj = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetPdmObject(cadPartNumberFromWindchillLink, this.Class);
                    }
                    catch (Exception ex)
                    {
                    }
                    if(pdmObj!=null)
                    {
                        Dictionary<string, Tuple<ICadOccurrenceNode, ICadReferenceNode>> partsInSession = GlobalData.NxPartsInSession;
                        if (partsInSession != null)
                        {
                            if (partsInSession.ContainsKey(cadPartNumberFromWindchillLink))
                            {
                                Tuple<ICadOccurrenceNode, ICadReferenceNode> refEntry = partsInSession[cadPartNumberFromWindchillLink];
                                if (refEntry.Item1 != null)
                                {
                                    this.CorrespondingCadOccNode = refEntry.Item1;
                                    return;
                                }
                                else
                                {
                                    this.CorrespondingCadRefNode = refEntry.Item2;
                                }
                            }

                        }
                    }
                }
            }


        }

        /// <summary>
        /// Looks the object up by OBID in the current graph instead of using the stored reference,
        /// and clears its child structure there. Nothing happens when there is no graph or no such
        /// object.
        /// </summary>
        public void RemoveChildStructureFromCache()
        {
            Message.Log("RemoveChildStructureFromCache '" + this.ItemNumber);
            IPdmGraph pdmGraph = TELDEVIA.PDM.DataStore.CacheImpl.PdmGraphFactory.GetPdmGraph();
            if (pdmGraph != null)
            {
                IPdmObj pdmObj = pdmGraph.GetObjectFromKey(this.OBID);
                if (pdmObj != null)
                {
                    pdmObj.RemoveChildStructure();
                }
            }
        }

        /// <summary>
        /// Information about the modif state of an the pdm item
        /// </summary>
        public void UpdateModifyState()
        {
            // The local checksum comparison runs first, and a CAD modification then overrides it
            // and sets SaveNeeded. The state is stored on the CAD node, so for an item with no
            // reference or family-template node these writes are dropped and ModifyState reads
            // ValidationError.
            if (this.LocalFileModified())
            {
                this.ModifyState = ModifyStateType.LocalCopyChanged;
            }
            else
            {
                this.ModifyState = ModifyStateType.Unchanged;
            }
            if (this.CorrespondingCadRefNode != null && this.CorrespondingCadRefNode.IsModified())
            {
                this.ModifyState = ModifyStateType.ChangedInCAD;
                this.SaveNeeded = true;
            }

            Message.Log("Item.UpdateModifyState -> " + this.ModifyState.ToString());
        }

        /// <summary>
        /// Information about the operation state of an the pdm item
        /// </summary>
        public void UpdateOperationState(bool checkPartParentsAtUpdateOperationState)
        {
            // An object missing or not retrieved from PDM always becomes Create. The method
            // returns before the family, lock, edit and server-timestamp checks below.
            if ((this._correspondingPdmObject == null) || (!this._correspondingPdmObject.IsRetrievedFromPdm()))
            {
                // a new item has to be created
                this.OperationState = OperationStateType.Create;
                return;
            }
            else if (this.LocalFileModified() || (this.ModifyState == ModifyStateType.ChangedInCAD) || this.OperationState.Equals(OperationStateType.Error) || this.OperationState.Equals(OperationStateType.Update))
            {
                // a new version must be checked in
                this.OperationState = OperationStateType.Update;
                // Error and Update persist: an item already in either state is set to Update
                // again. With checkPartParentsAtUpdateOperationState, the part gets the same
                // state; CorrespondingPart builds a new Item on each call, so the value persists
                // only through that part's CAD node.
                if(checkPartParentsAtUpdateOperationState && this.HasCorrespondingPart)
                {
                    this.CorrespondingPart().OperationState = OperationStateType.Update;
                }
            }
            else if (this.GetCadChildren().Find(rel => rel.RightItem.ServerState.Equals(ServerStateType.New)) != null)
            {
                // a new childitem must be checked in
                this.OperationState = OperationStateType.Update;
            }
            else
            {
                // Unchanged locally, in CAD, and without a New CAD child: skipped. The New-child
                // test above sets Update without touching the part.
                this.OperationState = OperationStateType.Skip;
                if (checkPartParentsAtUpdateOperationState && this.HasCorrespondingPart)
                {
                    this.CorrespondingPart().OperationState = OperationStateType.Skip;
                }
            }
            // From here on each check overrides the state chosen above, so the last applicable
            // rule wins. The order is family template changed in CAD, then lock owner, then edit
            // permission, then server timestamp. For example, a locally modified item that the
            // current user has checked out, but with PwbIsEditAllowed "false", ends as
            // SkipEditNotAllowed.
            if(this.BelongsToPartFamilyPDM && this.FamilyTemplatePDM != null)
            {
                if(this.FamilyTemplatePDM.ModifyState.Equals(ModifyStateType.ChangedInCAD))
                {
                    this.OperationState = OperationStateType.Update;
                }
            }

            // A missing PwbIsCheckedOutBy counts as not checked out by the current user. When part
            // checking is enabled and the part is not locked by the user either, the combined
            // state replaces SkipCADNotLocked.
            if(!PwbInfo.ContainsKey("PwbIsCheckedOutBy") || GetPwbInfoAttribute("PwbIsCheckedOutBy")!=GlobalData.CredentialsOfCurrentUser.Username)
            {
                this.OperationState = OperationStateType.SkipCADNotLocked;
                if (checkPartParentsAtUpdateOperationState && this.HasCorrespondingPart)
                {
                    if (!this.CorrespondingPart().PwbInfo.ContainsKey("PwbIsCheckedOutBy") || this.CorrespondingPart().GetPwbInfoAttribute("PwbIsCheckedOutBy") != GlobalData.CredentialsOfCurrentUser.Username)
                    {
                        this.OperationState = OperationStateType.SkipCADAndPartNotLocked;
                    }
                }
            }
            else if (checkPartParentsAtUpdateOperationState && this.HasCorrespondingPart && Settings.Instance.UseBomPartStructure)
            {
                // With the item locked by the user, a BOM part structure also requires the part to
                // be locked by the same user.
                if (!this.CorrespondingPart().PwbInfo.ContainsKey("PwbIsCheckedOutBy") || CorrespondingPart().GetPwbInfoAttribute("PwbIsCheckedOutBy")!=GlobalData.CredentialsOfCurrentUser.Username)
                {
                    this.OperationState = OperationStateType.SkipPartNotLocked;
                }
            }

            // A missing PwbIsEditAllowed defaults to "true", so only an explicit "false" blocks
            // editing.
            if(GetPwbInfoAttribute("PwbIsEditAllowed","true").Equals("false"))
            {
                this.OperationState = OperationStateType.SkipEditNotAllowed;
            }
            try
            {
                // Server changed since the CAD session loaded the item: the modified_on value
                // stored on the reference node by SetModifiedOnFlagForRefNode differs from the
                // current PDM attribute while the object is open in CAD. An empty CAD value,
                // ClaimedIsNewGen, or any exception skips the check.
                if(PDMAttributes.ContainsKey("modified_on"))
                {
                    string lastChangeOnServer = PDMAttributes["modified_on"];
                    bool isOpendedInCad = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().PdmObjectIsOpenedinCAD(this.OBID);
                    string lastChangeInCAD = this.GetModifiedOnFlagFromRefNode();
                    if(isOpendedInCad && (!String.IsNullOrEmpty(lastChangeInCAD)) && (!lastChangeOnServer.Equals(lastChangeInCAD)) && (!Settings.Instance.ClaimedIsNewGen))
                    {
                        this.OperationState = OperationStateType.SkipChangesOnServerExist;
                    }
                }

            }
            catch (Exception ex)
            {
            }
            // StructureFullyCreated is reset for every item whose server state is not New.
            if (this.ServerState!=ServerStateType.New)
            {
                this.StructureFullyCreated = false;
            }
            
            Message.Log("Item.UpdateOperationState -> " + this.OperationState.ToString());
        }


        public OperationStateType OperationState
        {
            get
            {
                OperationStateType existingState;
                // The state is stored on the CAD node: the reference node first, the
                // family-template node second, and ValidationError when neither is bound.
                if (this.CorrespondingCadRefNode != null)
                {
                    existingState = this.CorrespondingCadRefNode.GetOperationState();

                }
                else if(this.CorrespondingFamilyTemplateRefNode != null)
                {
                    existingState = this.CorrespondingFamilyTemplateRefNode.GetOperationState();
                    // A family template whose node reports Update, but whose PDM object is missing
                    // or not retrieved from PDM, is reported as Create.
                    if (this.CorrespondingFamilyTemplateRefNode.GetOperationState().Equals(OperationStateType.Update) && ((this.CorrespondingPdmObject == null) || (!this.CorrespondingPdmObject.IsRetrievedFromPdm())))
                    {
                        existingState = OperationStateType.Create;
                    }
                }
                else
                {
                    existingState = OperationStateType.ValidationError;
                }
                Message.Log("Item.OperationState (get) -> " + existingState.ToString());
                return existingState;
            }
            set
            {
                // Without either node the value is dropped.
                if (this.CorrespondingCadRefNode != null)
                {
                    this.CorrespondingCadRefNode.SetOperationState(value);

                }
                else if(this.CorrespondingFamilyTemplateRefNode != null)
                {
                    this.CorrespondingFamilyTemplateRefNode.SetOperationState(value);
                }
            }
        }

        public ModifyStateType ModifyState
        {
            get
            {
                ModifyStateType existingState;
                // Same node order as OperationState, without the Create substitution.
                if (this.CorrespondingCadRefNode != null)
                {
                    existingState = this.CorrespondingCadRefNode.GetModifyState();
                }
                else if(this.CorrespondingFamilyTemplateRefNode != null)
                {
                    existingState = this.CorrespondingFamilyTemplateRefNode.GetModifyState();
                }
                else
                {
                    existingState = ModifyStateType.ValidationError;
                }
                Message.Log("Item.ModifyState (get) -> " + existingState.ToString());
                return existingState;
            }
            set
            {
                if (this.CorrespondingCadRefNode != null)
                {
                    this.CorrespondingCadRefNode.SetModifyState(value);
                }
                else if(this.CorrespondingFamilyTemplateRefNode != null)
                {
                    this.CorrespondingFamilyTemplateRefNode.SetModifyState(value);
                }
            }
        }

        public string OperationInformation
        {
            get
            {
                // Appends the message when one is set. For example, state Update with message
                // "locked" gives "Update: locked".
                if (!string.IsNullOrEmpty(OperationMessage))
                    return string.Format("{0}: {1}", OperationState.ToString(), OperationMessage);
                return OperationState.ToString();
            }
        }

        /// <summary>
        /// Information about the previous operation state of an the pdm item
        /// </summary>
        public OperationStateType PreviousOperationState
        {
            get
            {
                OperationStateType existingState;
                // Read-only, with the same node order as OperationState.
                if (this.CorrespondingCadRefNode != null)
                {
                    existingState = this.CorrespondingCadRefNode.GetPreviousOperationState();
                }
                else if(this.CorrespondingFamilyTemplateRefNode != null)
                {
                    existingState = this.CorrespondingFamilyTemplateRefNode.GetPreviousOperationState();
                }
                else
                {
                    existingState = OperationStateType.ValidationError;
                }
                Message.Log("Item.GetPreviousOperationState (get) -> " + existingState.ToString());
                return existingState;
            }
        }

        public override string ToString()
        {
            // Describes only the PDM object and is used in log lines throughout. A null object
            // prints "PDM node:<null>".
            StringBuilder returnString = new StringBuilder();
            string pdmNodeString = "PDM node:";
            string pdmString = pdmNodeString + "<null>\n";
            if (this.CorrespondingPdmObject != null)
            {
                pdmString = pdmNodeString + this.CorrespondingPdmObject.ToString(true) + "\n";
            }
            returnString.Append(pdmString);
            return returnString.ToString();
        }
        
        #endregion
        #region Methods for operations with tree nodes / PDM relations
        /// <summary>
        /// Needs a PDM object and throws PwbException without one, whereas the child variant
        /// returns an empty result. Items without the PDM origin flag are only logged.
        /// </summary>
        public Dictionary<string, Relation> GetDirectPdmParentNodes(string relationClass = "")
        {
            Dictionary<string, Relation> parentItems = new Dictionary<string, Relation>();
            if (!(this._origin.HasFlag(BaseObjectOrigin.PDM)))
            {
                Message.Log("Item.GetDirectPdmParentNodes -> _origin is '" + this._origin.ToString() + "' !");
            }
            if (this._correspondingPdmObject == null)
            {
                throw new PwbException("Item.GetDirectPdmParentNodes -> _correspondingPdmObject == null !");
            }

            // An empty class selects "Part BOM" when UseBomPartStructure is on, else the CAD
            // structure relation. The child variant decides by IsPart instead.
            if(relationClass.Equals(""))
            {
                if (Settings.Instance.UseBomPartStructure)
                {
                    relationClass = "Part BOM";
                }
                else
                {
                    relationClass = "/CAD Structure/Structure";
                }
            }
            List<IPdmRel> pdmParentItems = this._correspondingPdmObject.GetLeftRelations(relationClass, ExpandMode.asOpenedinCAD);

            foreach (IPdmRel nodeEntry in pdmParentItems)
            {
                IPdmObj pdmParentItem = nodeEntry.GetLeftObject();
                string ParentItemNumberAttrName = "item_number";
                // Keyed by the parent's item_number. If two relations lead to parents with the
                // same number, the later one replaces the earlier and the change is logged. Every
                // Relation is labelled "/CAD Structure/Structure" whatever class was queried, and
                // each parent is wrapped in a new Item, which runs the full constructor
                // resolution.
                string ParentItemNumber = pdmParentItem.PdmAttr[ParentItemNumberAttrName];
                Relation itemRelation = new Relation(new Item(correspondingPdmObject: pdmParentItem), nodeEntry, this, "/CAD Structure/Structure");
                if (!parentItems.ContainsKey(ParentItemNumber))
                {
                    parentItems.Add(ParentItemNumber, itemRelation);
                }
                else
                {
                    Message.Log("Item.GetDirectPdmParentNodes -> changing '" + ParentItemNumber + "' from '" + parentItems[ParentItemNumber].ToString() + "' to '" + itemRelation.ToString() + "'");
                    parentItems[ParentItemNumber] = itemRelation;
                }


            }
            return parentItems;
        }

        public Dictionary<string, Relation> GetDirectPdmChildNodes(string relationClass = "", ExpandMode expandMode = ExpandMode.asOpenedinCAD, bool retrieveLoadedRelationIfNotUnique = false)
        {
            Dictionary<string, Relation> childItems = new Dictionary<string, Relation>();

            if (!(this._origin.HasFlag(BaseObjectOrigin.PDM)))
            {
                Message.Log("Item.GetDirectPdmChildNodes -> retrieveLoadedRelationIfNotUnique=" + retrieveLoadedRelationIfNotUnique.ToString()+", _origin is '" + this._origin.ToString() + "' !");
            }
            if (this._correspondingPdmObject == null)
            {
                Message.Log("Item.GetDirectPdmChildNodes -> _correspondingPdmObject == null -> no PDM child nodes !");
                return childItems;
            }
            // The refresh may replace the stored object or set it to null, and the null case
            // returns an empty result.
            PdmGraphFactory.GetPdmGraph().RefreshObject(ref this._correspondingPdmObject);
            if (this._correspondingPdmObject == null)
            {
                Message.Log("Item.GetDirectPdmChildNodes -> _correspondingPdmObject == null (after refresh) -> no PDM child nodes !");
                return childItems;
            }

            string ChildItemNumberAttrName = "item_number";


            // The default class is "Part BOM" for part items and the CAD structure relation
            // otherwise.
            if (String.IsNullOrEmpty(relationClass))
            {
                relationClass = "/CAD Structure/Structure";
                if (IsPart())
                {
                    relationClass = "Part BOM";
                }

            }
            List<IPdmRel> pdmChildItems = this._correspondingPdmObject.GetRightRelations(relationClass, expandMode, retrieveLoadedRelationIfNotUnique);

            foreach (IPdmRel nodeEntry in pdmChildItems)
            {
                // Each child object is resolved with the same expand mode used to read the
                // relations.
                IPdmObj pdmChildItem = nodeEntry.GetRightObject(expandMode);
                
                string ChildItemNumber = pdmChildItem.PdmAttr[ChildItemNumberAttrName];
                Item childItem = new Item(correspondingPdmObject: pdmChildItem);
                Relation childRelation = new Relation(this, nodeEntry, childItem, "/CAD Structure/Structure");
                // Unlike the parent map, a repeated child item_number throws PwbException. Every
                // caller therefore fails for a parent that lists the same child number twice.
                if (!childItems.ContainsKey(ChildItemNumber))
                {
                    childItems.Add(ChildItemNumber, childRelation);
                }
                else
                {
                    throw new PwbException("Item.GetDirectPdmChildNodes -> the entry '" + ChildItemNumber + "' already exists ('" + childItems[ChildItemNumber].ToString() + "', new:'" + childRelation.ToString() + "')");
                }


            }
            return childItems;

        }



        /// <summary>
        /// Fills the passed Dictionary with all child nodes.
        /// </summary>
        public void GetAllPdmChildItemsWithSubstructureNotLoaded(ref Dictionary<string, Item> dictToReturn)
        {
            // Expands with ExpandMode.Current and recurses into each child before
            // GetAllPdmChildNodes walks the same children again with default arguments. The shared
            // dictionary skips numbers already present, so each item number is stored once, with
            // the first Item found for it.
            string childRelClass = "/CAD Structure/Structure";
            if (this.IsPart())
            {
                childRelClass = "Part BOM";
            }
            Dictionary<string, Relation> childItems = GetDirectPdmChildNodes(childRelClass, ExpandMode.Current);
            Dictionary<string, Item> childs = new Dictionary<string, Item>(childItems.Count);
            foreach (KeyValuePair<string, Relation> relEntry in childItems)
            {
                childs.Add(relEntry.Key, relEntry.Value.RightItem);
                relEntry.Value.RightItem.GetAllPdmChildItemsWithSubstructureNotLoaded(ref dictToReturn);
            }
            GetAllPdmChildNodes(childs, dictToReturn);

        }
        /// <summary>
        /// Fills the passed Dictionary with all child nodes.
        /// </summary>
        public Dictionary<string, Item> GetAllPdmChildItems()
        {
            // Transitive closure of PDM children keyed by item_number, excluding the item itself.
            // Each level uses that item's default relation class and expand mode.
            Dictionary<string, Item> dictToReturn = new Dictionary<string, Item>();
            Dictionary<string, Relation> childItems = GetDirectPdmChildNodes();
            Dictionary<string, Item> childs = new Dictionary<string, Item>(childItems.Count);
            foreach (KeyValuePair<string, Relation> relEntry in childItems)
            {
                childs.Add(relEntry.Key, relEntry.Value.RightItem);
            }
            GetAllPdmChildNodes(childs, dictToReturn);
            return dictToReturn;

        }

        /// <summary>
        /// Fills the passed Dictionary with all child nodes.
        /// </summary>
        private void GetAllPdmChildNodes(Dictionary<string, Item> entriesToCheck, Dictionary<string, Item> existingEntries)
        {
            // The existing-key check prevents duplicates and also stops cycles. A child reached
            // through two parents is expanded once, from the first path found.
            foreach (KeyValuePair<string, Item> nodeEntry in entriesToCheck)
            {
                if (!existingEntries.ContainsKey(nodeEntry.Key))
                {
                    existingEntries.Add(nodeEntry.Key, nodeEntry.Value);
                    Dictionary<string, Relation> childItems = nodeEntry.Value.GetDirectPdmChildNodes();
                    Dictionary<string, Item> childs = new Dictionary<string, Item>(childItems.Count);
                    foreach (KeyValuePair<string, Relation> relEntry in childItems)
                    {
                        childs.Add(relEntry.Key, relEntry.Value.RightItem);
                    }
                    GetAllPdmChildNodes(childs, existingEntries);
                }

            }
        }
      
        #endregion
        #region Methods for operations with Session / Cad tree / ref items

        public Dictionary<string, Relation> GetDirectCadChildRefNodes(bool alwaysRetrieveCurrentValue = false)
        {
            // The reference node is asked first and the family-template node second. With neither
            // bound, an empty dictionary is returned.
            if (CorrespondingCadRefNode != null)
            {
                return CorrespondingCadRefNode.GetDirectChildReferenceNodes("", alwaysRetrieveCurrentValue);
            }
            else if(CorrespondingFamilyTemplateRefNode != null)
            {
                return CorrespondingFamilyTemplateRefNode.GetDirectChildReferenceNodes("", alwaysRetrieveCurrentValue);
            }
            return new Dictionary<string, Relation>();
        }

        public ICadOccurrenceNode GetDirectCadParentRefNode(bool alwaysRetrieveCurrentValue = false)
        {
            // Only an occurrence knows its parent, so items bound to a reference node alone get
            // null.
            if (CorrespondingCadOccNode != null)
            {
                return CorrespondingCadOccNode.GetParentNode(alwaysRetrieveCurrentValue);
            }
            else
            {
                return null;
            }
        }
        /// <returns>Dictionary of ItemNumber and instances of the Relation class</returns>
        public Dictionary<string, Relation> GetLinksReferenceNodes(bool alwaysRetrieveCurrentValue = false)
        {
            // Binds a missing reference node from the session by ItemNumber as a side effect. It
            // logs and returns an empty dictionary when none is found.
            if (this.CorrespondingCadRefNode == null)
            {
                this.CorrespondingCadRefNode = GlobalData.GetCadRefInSessionForPartNumber(this.ItemNumber);
            }
            if (this.CorrespondingCadRefNode != null)
            {
                Dictionary<string, Relation> links = CorrespondingCadRefNode.GetInterpartParentLinks(alwaysRetrieveCurrentValue);
                return links;
            }
            Message.Log("Item" + this.ToString() + " / 'has no corresponding Reference node.");
            return new Dictionary<string, Relation>();
        }
        public Dictionary<string, Relation> GetFamilyMembersRefNodes(bool alwaysRetrieveCurrentValue = false)
        {
            if (this.CorrespondingCadRefNode == null)
            {
                // The session lookup runs only for items that carry item_number, unlike in
                // GetLinksReferenceNodes.
                if (this.PDMAttributes.ContainsKey("item_number"))
                {
                    this.CorrespondingCadRefNode = GlobalData.GetCadRefInSessionForPartNumber(this.ItemNumber);
                }
            }
            if (this.CorrespondingCadRefNode != null)
            {
                Dictionary<string, Relation> links = CorrespondingCadRefNode.GetFamilyPartMembers(alwaysRetrieveCurrentValue);
                return links;
            }
            Message.Log("Item" + this.ToString() + " / 'has no corresponding Reference node.");
            return new Dictionary<string, Relation>();
        }

        /// <summary>
        /// Fills the passed Dictionary with all child nodes.
        /// </summary>
        public Dictionary<string, Item> GetAllCadChildRefNodes(bool alwaysRetrieveCurrentValue = false)
        {
            // CAD counterpart of GetAllPdmChildItems. It follows direct child reference nodes with
            // the same duplicate and cycle guard, and the item itself is not included.
            Dictionary<string, Item> dictToReturn = new Dictionary<string, Item>();
            Dictionary<string, Relation> childItems = GetDirectCadChildRefNodes(alwaysRetrieveCurrentValue);
            Dictionary<string, Item> childs = new Dictionary<string, Item>(childItems.Count);
            foreach (KeyValuePair<string, Relation> relEntry in childItems)
            {
                childs.Add(relEntry.Key, relEntry.Value.RightItem);
            }
            GetAllCadChildRefNodes(childs, dictToReturn, alwaysRetrieveCurrentValue);
            return dictToReturn;

        }

        /// <summary>
        /// Fills the passed Dictionary with all child nodes.
        /// </summary>
        private void GetAllCadChildRefNodes(Dictionary<string, Item> entriesToCheck, Dictionary<string, Item> existingEntries, bool alwaysRetrieveCurrentValue = false)
        {
            // Same first-path-wins walk as GetAllPdmChildNodes, passing alwaysRetrieveCurrentValue
            // down to every level.
            foreach (KeyValuePair<string, Item> nodeEntry in entriesToCheck)
            {
                if (!existingEntries.ContainsKey(nodeEntry.Key))
                {
                    existingEntries.Add(nodeEntry.Key, nodeEntry.Value);
                    Dictionary<string, Relation> childItems = nodeEntry.Value.GetDirectCadChildRefNodes(alwaysRetrieveCurrentValue);
                    Dictionary<string, Item> childs = new Dictionary<string, Item>(childItems.Count);
                    foreach (KeyValuePair<string, Relation> relEntry in childItems)
                    {
                        childs.Add(relEntry.Key, relEntry.Value.RightItem);
                    }
                    GetAllCadChildRefNodes(childs, existingEntries, alwaysRetrieveCurrentValue);
                }

            }
        }
        /// <summary>
        /// Returns xml nodes describing the changes to child instances.
        /// </summary>
        public List<XElement> GetModifiedChildInstanceXml()
        {
            Dictionary<string, Tuple<Relation, Relation>> equalCadAndPdmChildRels;
            Dictionary<string, Tuple<Relation, Relation>> differingCadAndPdmChildRels;
            Dictionary<string, Relation> additionalCadChildRels;
            Dictionary<string, Relation> additionalPdmChildRels;
            // Uses only the differing bucket, and from each pair only the CAD-side relation, which
            // the comparison has filled with instance results. Pairs that produce no XML are
            // skipped.
            this.CompareChildCadAndPdmRefNodes(out equalCadAndPdmChildRels, out differingCadAndPdmChildRels, out additionalCadChildRels, out additionalPdmChildRels);
            List<XElement> returnNodes = new List<XElement>();
            foreach (KeyValuePair<string, Tuple<Relation, Relation>> compareEntry in differingCadAndPdmChildRels)
            {
                XElement modifiedInstanceNode = compareEntry.Value.Item1.GetModifiedCadInstanceXml();
                if (modifiedInstanceNode != null)
                {
                    returnNodes.Add(modifiedInstanceNode);
                }
            }
            return returnNodes;
        }
        /// <summary>
        /// Get lists of:
        /// 1. all child nodes from CAD and PDM with matching numbers and metdata
        /// 2. all child nodes from CAD and PDM with matching numbers but different metdata
        /// 3. all child nodes from CAD but not from PDM
        /// 4. all child nodes from PDM but not from CAD
        /// </summary>
        public void CompareChildCadAndPdmRefNodes(
            out Dictionary<string, Tuple<Relation, Relation>> equalCadAndPdmChildRels, 
            out Dictionary<string, Tuple<Relation, Relation>> differingCadAndPdmChildRels, 
            out Dictionary<string, Relation> additionalCadChildRels, 
            out Dictionary<string, Relation> additionalPdmChildRels
            )
        {
            equalCadAndPdmChildRels = new Dictionary<string, Tuple<Relation, Relation>>();
            differingCadAndPdmChildRels = new Dictionary<string, Tuple<Relation, Relation>>();
            additionalCadChildRels = new Dictionary<string, Relation>();
            additionalPdmChildRels = new Dictionary<string, Relation>();
            // Direct children from both sides are matched by item_number key. The PDM side comes
            // from GetDirectPdmChildNodes, so it throws if the PDM parent lists the same child
            // number twice.
            Dictionary<string, Relation> directCadChildNodes = this.GetDirectCadChildRefNodes(false);
            Dictionary<string, Relation> directPdmChildNodes = this.GetDirectPdmChildNodes("",ExpandMode.asOpenedinCAD,true);
            // Shortcuts when a side is empty: both empty returns nothing, and one empty makes
            // every entry from the other side additional.
            if (directCadChildNodes.Count == 0 && directPdmChildNodes.Count == 0) return;
            if (directCadChildNodes.Count > 0 && directPdmChildNodes.Count == 0)
            {
                foreach (KeyValuePair<string, Relation> cadNodeEntry in directCadChildNodes)
                {
                    additionalCadChildRels.Add(cadNodeEntry.Key, cadNodeEntry.Value);
                }
                return;
            }
            if (directCadChildNodes.Count == 0 && directPdmChildNodes.Count > 0)
            {
                foreach (KeyValuePair<string, Relation> pdmNodeEntry in directPdmChildNodes)
                {
                    additionalPdmChildRels.Add(pdmNodeEntry.Key, pdmNodeEntry.Value);
                }
                return;
            }
            foreach (KeyValuePair<string, Relation> cadNodeEntry in directCadChildNodes)
            {
                if (directPdmChildNodes.ContainsKey(cadNodeEntry.Key))
                {
                    Relation cadInTreeChildRel = cadNodeEntry.Value;
                    Relation pdmChildRel = directPdmChildNodes[cadNodeEntry.Key];
                    cadInTreeChildRel.CompareCadInstancesWithOtherPdmInstances(pdmChildRel);
                    // Equal requires at least one matching instance and nothing modified or extra
                    // on either side. A pair without any instances therefore lands in the
                    // differing bucket.
                    if ((cadInTreeChildRel.InstCompOtherRel.EqualInstances.Count > 0)
                        && (cadInTreeChildRel.InstCompOtherRel.ModifiedInstances.Count == 0)
                        && (cadInTreeChildRel.InstCompOtherRel.AdditionalCadInstances.Count == 0)
                        && (cadInTreeChildRel.InstCompOtherRel.AdditionalPdmInstances.Count == 0))
                    {
                        equalCadAndPdmChildRels.Add(cadNodeEntry.Key, new Tuple<Relation, Relation>(cadInTreeChildRel, pdmChildRel));
                    }
                    else
                    {
                        differingCadAndPdmChildRels.Add(cadNodeEntry.Key, new Tuple<Relation, Relation>(cadInTreeChildRel, pdmChildRel));
                    }
                    // Matched PDM entries are removed so that the loop below sees only PDM-only
                    // children.
                    directPdmChildNodes.Remove(cadNodeEntry.Key);
                }
                else
                {
                    additionalCadChildRels.Add(cadNodeEntry.Key, cadNodeEntry.Value);
                }
            }
            foreach (KeyValuePair<string, Relation> pdmNodeEntry in directPdmChildNodes)
            {
                additionalPdmChildRels.Add(pdmNodeEntry.Key, pdmNodeEntry.Value);
            }

        }
        #endregion
        
        #region - PLM related properties

        public DateTime LocalModificationTime { get; set; }
        public string FolderName
        {
            get {
                // Uses the folder of the CAD reference file for CAD-origin items and the XmapDir
                // setting otherwise. A value assigned through the setter is not consulted by this
                // getter.
                if (Origin.HasFlag(BaseObjectOrigin.CAD) && CorrespondingCadRefNode != null)
                {
                    _folderName = System.IO.Path.GetDirectoryName(this.CorrespondingCadRefNode.FullPath(true));
                    Message.Log("Item.FolderName -> '" + _folderName + "'");
                }
                else
                {
                    _folderName = Settings.Instance.XmapDir;
                }
                return _folderName;

            }
            set { 
                _folderName = value;
            }
        }
        public bool SaveNeeded { get; set; }
        public bool NewVersionCreated { get; set; }
        public bool StructureFullyCreated { get; set; }
        public bool NeedDownloadStatus 
        { 
            get
            {
                // Each read recomputes the status, which queries the session and hashes the local
                // file.
                GetDownloadStatus();
                return _needDownloadStatus;
            }
            set
            {
                _needDownloadStatus = value;
            }
        }
        public Tuple<string,DownloadStatus> GetDownloadStatus()
        {
            bool fileOpenedInNX = false;
            bool fileModifiedInNX = false;

            // A session node found by ItemNumber counts as opened in CAD but is not bound to this
            // item.
            ICadReferenceNode refNode = this.CorrespondingCadRefNode;
            if (refNode == null)
            {
                refNode = GlobalData.GetCadRefInSessionForPartNumber(this.ItemNumber);
            }
            if (refNode != null)
            {
                fileOpenedInNX = true;
                fileModifiedInNX = refNode.IsModified();
            }
            return GetDownloadStatus(fileOpenedInNX, fileModifiedInNX);
        }
        /// <summary>
        /// Determines whether the item can or must be downloaded.
        /// </summary>
        /// <param name="fileOpenedInNX">true if the file is opened in CAD</param>
        /// <param name="fileModifiedInNX">true if the file is modified in CAD</param>
        /// <returns>A message and the download status</returns>
        public Tuple<string, DownloadStatus> GetDownloadStatus(bool fileOpenedInNX, bool fileModifiedInNX)
        {
            // The branches are tested in order and the first match wins. For a non-external item,
            // LocalFileModified reports a missing local file as modified, so such an item that is
            // opened in CAD without a local copy gets DownloadNotPossible. A file that is
            // openable, present locally with a matching checksum and not modified in CAD gives
            // Downloaded.
            if (!PDMAttributes.ContainsKey("native_file"))
            {
                return new Tuple<string, DownloadStatus>("The item has no native file.", DownloadStatus.DownloadNotPossible);
            }
            bool canBeOpendedInNx = this.IsFileOpenableInNX();
            bool localFileNxFileAvailable=LocalFileExists();

            bool localFileNotModified = (!LocalFileModified());
            Tuple<string, DownloadStatus> ret;
            if (fileOpenedInNX && (!localFileNotModified))
            {
                ret = new Tuple<string, DownloadStatus>("Item is opened in NX and different from the one to download. Please close the item.", DownloadStatus.DownloadNotPossible);
                // These assignments go to the setter, which only stores the flag, so there is no
                // recursion with the getter.
                NeedDownloadStatus = false;
            }
            else if (!canBeOpendedInNx)
            {
                ret = new Tuple<string, DownloadStatus>("Item was created with a different application. Maybe it can not be loaded", DownloadStatus.WrongApplication);
                NeedDownloadStatus = true;
            }
            else if (localFileNxFileAvailable && (fileModifiedInNX || (!localFileNotModified)))
            {
                // A local copy exists and was changed, either in CAD or against the PDM checksum,
                // so the user decides whether to overwrite it.
                ret = new Tuple<string, DownloadStatus>("Item exists locally and has modification. Overwrite existing one?", DownloadStatus.DownloadAfterUserDecision);
                NeedDownloadStatus = true;
            }
            else if (localFileNxFileAvailable && localFileNotModified && (
                (fileOpenedInNX && (!fileModifiedInNX)) ||
                (!fileOpenedInNX)))
            {
                ret = new Tuple<string, DownloadStatus>("Item yet exists locally, no download needed.", DownloadStatus.Downloaded);
                NeedDownloadStatus = false;
            }
            else if(!localFileNxFileAvailable)
            {
                // No local copy exists, so a plain download is offered.
                ret = new Tuple<string, DownloadStatus>("Item can be safely downloaded.", DownloadStatus.Download);
                NeedDownloadStatus = true;
            }
            else if(localFileNxFileAvailable)
            {
                ret = new Tuple<string, DownloadStatus>("Item has changed locally. Download needed.", DownloadStatus.Download);
                NeedDownloadStatus = true;
            }
            else
            {
                throw new MyException("Unhandled exception. Please try again. If problem persists contact support.");
            }
            return ret;
        }

        public bool IsFileOpenableInNX()
        {
            try
            {
                // Items with the CAD origin flag are reported openable without any version check.
                if (this.Origin.HasFlag(BaseObjectOrigin.CAD))
                {
                    return true;
                }

                if (!this.BelongsToExternalAuthoringTool())
                {
                    string localNXVersion = GlobalData.NxVersion;

                    // Keeps the part before the first dot when that dot is at index 2 or later.
                    // For example, "2212.3000" becomes "2212".
                    if (localNXVersion.IndexOf(".") > 1 && (localNXVersion.IndexOf(".") < localNXVersion.Length))
                    {
                        localNXVersion = localNXVersion.Substring(0, localNXVersion.IndexOf("."));
                    }

                    string versOfFile = "";
                    if (PDMAttributes.ContainsKey("authoring_tool_version"))
                    {
                        versOfFile = this.GetPdmAttribute("authoring_tool_version");
                    }
                    // Without an authoring_tool_version value the version comparison is skipped
                    // and the item is reported openable.
                    if (versOfFile != null && versOfFile != "")
                    {
                        if (versOfFile.IndexOf(".") > 1 && (versOfFile.IndexOf(".") < versOfFile.Length))
                        {
                            versOfFile = versOfFile.Substring(0, versOfFile.IndexOf("."));
                        }

                        // Non-numeric versions make Convert.ToInt32 throw, and the catch below
                        // then reports the item as openable.
                        int nxversion = Convert.ToInt32(localNXVersion);
                        int fileversion = Convert.ToInt32(versOfFile);
                        int frfileversion = fileversion;
                        // File versions longer than two characters are normalized before the
                        // comparison. For example, 1850 gives 1847, 1950 gives 1872 + (78 / 27) *
                        // 27 = 1926, and 2007 stays 2007. Above 2007 the value starts at 2206 and
                        // steps by 6 and 94 in turn while the file version reaches the next step,
                        // so 2300 gives 2212, 2306 stays 2306 and 2100 gives 2206.
                        if (versOfFile.Length > 2)
                        {
                            if (fileversion < 1872)
                            {
                                frfileversion = 1847;
                            }
                            else if (fileversion <= 2007)
                            {
                                frfileversion = 1872 + ((fileversion - 1872) / 27) * 27;
                            }
                            else
                            {
                                int[] increment = { 6, 94 };
                                int incrementIndex = 0;
                                frfileversion = 2206;
                                while (fileversion >= frfileversion + increment[incrementIndex % 2])
                                {
                                    frfileversion = frfileversion + increment[incrementIndex % 2];
                                    incrementIndex = incrementIndex + 1;
                                }
                            }

                        }

                        // Only a normalized file version above the local version makes the item
                        // unopenable.
                        if (frfileversion > nxversion)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    // Items owned by an external tool are openable when ExternalFilename yields a
                    // non-empty name.
                    if (!String.IsNullOrEmpty(ExternalFilename))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during the checks is reported as openable.
                return true;
            }
            return true;
        }
        /// <summary>
        /// Returns all parent entries of this item from within the relation collection
        /// </summary>
        public List<Relation> Parents
        {
            get {
                // Filters the local relation list by ItemNumber. The getter is evaluated once per
                // relation and may resolve the number from CAD nodes.
                return this.Relations.FindAll(delegate(Relation r) { return r.RightID == this.ItemNumber; });
            }
        }


        /// <summary>
        /// Returns all child entries of this item from within the relation collection
        /// </summary>
        public List<Relation> Children
        {
            get {
                // Same filter, matching the left side of each relation.
                return this.Relations.FindAll(delegate(Relation r) { return r.LeftID == this.ItemNumber; });
            }
        }

        public List<Relation> GetCadChildren()
        {
            List<Relation> childItems = new List<Relation>();
            Message.Log("Item.GetCadChildren -> Origin:'" + this.Origin.ToString() + "'");
            // Wraps GetDirectCadChildRefNodes into a list and logs each entry.
            Dictionary<string, Relation> directChildNodes = this.GetDirectCadChildRefNodes();
            foreach (KeyValuePair<string, Relation> nodeEntry in directChildNodes)
            {
                childItems.Add(nodeEntry.Value);
                Message.Log("\tCAD -> '" + nodeEntry.Key + "' -> '" + nodeEntry.Value.ToString() + "'");
            }
            return childItems;
        }

        public Item GetCadParent()
        {
            Message.Log("Item.GetCadParent -> Origin:'" + this.Origin.ToString() + "'");
            // Only an occurrence parent is found. The result is a new Item built from it, so the
            // constructor's PDM and session resolution runs for that parent.
            ICadOccurrenceNode parentNode = this.GetDirectCadParentRefNode();
            if(parentNode != null)
            {
                return new Item(correspondingCadOccurrenceNode:parentNode);
            }
            return null;
        }

        public List<Relation> GetPdmParents(string relationClass = "")
        {
            List<Relation> parentItems = new List<Relation>();
            Message.Log("Item.GetPdmParents -> Origin:'" + this.Origin.ToString() + "'");
            // Throws PwbException through GetDirectPdmParentNodes when no PDM object is set.
            Dictionary<string, Relation> directParentNodes = this.GetDirectPdmParentNodes(relationClass);
            foreach (KeyValuePair<string, Relation> nodeEntry in directParentNodes)
            {
                parentItems.Add(nodeEntry.Value);
                Message.Log("\tPDM -> '" + nodeEntry.Key + "' -> '" + nodeEntry.Value.ToString() + "'");
            }
            return parentItems;
        }

        public List<Relation> GetPdmChildren(string relationClass = "", ExpandMode expandMode = ExpandMode.asOpenedinCAD, bool retrieveLoadedRelationIfNotUnique = false)
        {
            List<Relation> childItems = new List<Relation>();
            Message.Log("Item.GetPdmChildren -> Origin:'" + this.Origin.ToString() + "'");
            // Inherits the duplicate-child PwbException of GetDirectPdmChildNodes.
            Dictionary<string, Relation> directChildNodes = this.GetDirectPdmChildNodes(relationClass, expandMode, retrieveLoadedRelationIfNotUnique);
            foreach (KeyValuePair<string, Relation> nodeEntry in directChildNodes)
            {
                childItems.Add(nodeEntry.Value);
                Message.Log("\tPDM -> '" + nodeEntry.Key + "' -> '" + nodeEntry.Value.ToString() + "'");
            }
            return childItems;
        }
        public List<Relation> Relations
        {
            get
            {
                // Returns the live list, and Remove changes it in place.
                return this.relations;
            }
        }

        /// <returns>True if parent relations exist</returns>
        public bool HasParent
        {
            get
            {
                // Asks the PDM object for left relations of any class rather than the local list
                // that Parents reads, so it needs a PDM object to be set.
                return _correspondingPdmObject.GetLeftRelationsDict("").Count > 0;
            }
        }

        public bool IsPwbDataVersionUpToDate
        {
            get
            {
                // A missing pwb_data_version is treated as "1" before being compared with the
                // configured version.
                return this.GetPdmAttribute("pwb_data_version", "1").Equals(Settings.Instance.GetPwbDataVersion());
            }
        }

        public List<Relation> PartRelations
        {
            get
            {
                List<Relation> partRelations = new List<Relation>();
                if (this.CorrespondingPdmObject == null)
                {
                    Message.Log("Item.PartRelations -> CorrespondingPdmObject == null ! (ERROR)");
                    return partRelations;
                }
                string pdmClass = this.CorrespondingPdmObject.GetPdmClass();

                // Only classes listed as part or CAD classes in Settings are queried, and any
                // other class yields an empty list.
                if (!(Settings.Instance.PartClasses.Contains(pdmClass) || Settings.Instance.CadClasses.Contains(pdmClass)))
                {
                    Message.Log("Item.PartRelations -> CorrespondingPdmObject has invalid class '" + pdmClass + "' ! (ERROR)");
                    return partRelations;
                }

                List<IPdmRel> partCadPdmRelations;
                // A part is the left side of the part-CAD relation, so its relations are read on
                // the right. A CAD document reads them on the left.
                if (Settings.Instance.PartClasses.Contains(pdmClass))
                {
                    partCadPdmRelations = this.CorrespondingPdmObject.GetRightRelations(Settings.Instance.PartCadRelationClassName, ExpandMode.asOpenedinCAD);
                }
                else
                {
                    partCadPdmRelations = this.CorrespondingPdmObject.GetLeftRelations(Settings.Instance.PartCadRelationClassName, ExpandMode.asOpenedinCAD);
                }
                foreach (IPdmRel pdmRelNodeEntry in partCadPdmRelations)
                {
                    partRelations.Add(new Relation(pdmRelEntry:pdmRelNodeEntry));
                }
                return partRelations;
            }
        }
        public List<Relation> PartParents
        {
            get
            {
                List<Relation> partParents = new List<Relation>();
                if (this.CorrespondingPdmObject == null)
                {
                    Message.Log("Item.PartParents -> CorrespondingPdmObject == null !");
                    return partParents;
                }
                List<IPdmRel> partCadPdmRelations = this.CorrespondingPdmObject.GetLeftRelations("Part CAD", ExpandMode.asOpenedinCAD);
                foreach (IPdmRel pdmRelNodeEntry in partCadPdmRelations)
                {
                    partParents.Add(new Relation(pdmRelEntry: pdmRelNodeEntry));
                }
                // With BOM structure on, a CAD document that is not a family template and has no
                // part parent gets a synthesized parent. That parent is a new Item built from this
                // item's CAD nodes and number, and it resolves its own PDM object like any new
                // Item. The joining Relation has no PDM relation behind it.
                if(Settings.Instance.UseBomPartStructure && this.IsCADDocument())
                {
                    if(!this.IsFamilyTemplate())
                    {
                        if(partParents.Count == 0)
                        {
                            Item parentEntry = new Item(correspondingCadOccurrenceNode: this.CorrespondingCadOccNode, correspondingCadReferenceNode: this.CorrespondingCadRefNode);
                            parentEntry.ItemNumber = this.ItemNumber;
                            partParents.Add(new Relation(parentEntry, null, this,"Part CAD"));
                        }
                    }
                }
                return partParents;
            }
        }
        public List<Relation> PartChildren
        {
            get
            {
                List<Relation> partChildren = new List<Relation>();
                if (this.CorrespondingPdmObject == null)
                {
                    Message.Log("Item.PartChildren -> CorrespondingPdmObject == null !");
                    return partChildren;
                }
                List<IPdmRel> partCadPdmRelations = this.CorrespondingPdmObject.GetRightRelations("Part CAD", ExpandMode.asOpenedinCAD);
                foreach (IPdmRel pdmRelNodeEntry in partCadPdmRelations)
                {
                    partChildren.Add(new Relation(pdmRelEntry: pdmRelNodeEntry));
                }
                // Mirror case for parts: a part without a CAD document relation gets a synthesized
                // CAD child built from its own CAD nodes and number.
                if (Settings.Instance.UseBomPartStructure && this.IsPart() && partChildren.Count == 0)
                {
                    Item childEntry = new Item(correspondingCadOccurrenceNode: this.CorrespondingCadOccNode, correspondingCadReferenceNode: this.CorrespondingCadRefNode);
                    childEntry.ItemNumber = this.ItemNumber;
                    partChildren.Add(new Relation(this, null, childEntry, "Part CAD"));
                }
                return partChildren;
            }
        }
        public bool HasCorrespondingPart
        {
            get
            {
                // Calls CorrespondingPart, which may build a new part Item, and with it a new
                // graph object, on every call. Code that tests this and then calls
                // CorrespondingPart repeats that work.
                if (this.CorrespondingPart()!= null)
                {
                    return true;
                }
                return false;
            }
        }
        public bool HasCorrespondingCADDocument
        {
            get
            {
                // Calls CorrespondingCADDocument, whose result is cached after the first lookup.
                if (this.CorrespondingCADDocument() != null)
                {
                    return true;
                }
                return false;
            }
        }
        public Item CorrespondingPart()
        {
            if(this.CorrespondingPdmObject==null)
            {
                Message.Log("Item.CorrespondingPart -> CorrespondingPdmObject == null !");
                return null;
            }
            // Only the first Part CAD parent relation is used, even if there are several.
            List<IPdmRel> partCadPdmRelations = this.CorrespondingPdmObject.GetLeftRelations("Part CAD", ExpandMode.asOpenedinCAD);
            if(partCadPdmRelations.Count > 0)
            {
                Message.Log("Item.CorrespondingPart -> partCadPdmRelations.count = " + partCadPdmRelations.Count.ToString() + "");
                return new Item(correspondingPdmObject: partCadPdmRelations[0].GetLeftObject());
            }
            // No relation exists and the item is not retrieved from PDM. With CreatePart on, a CAD
            // document that is not a family template gets a new part of class /Part/Standard when
            // IsStandardPart is "1", else /Part/Assembly, built from the same CAD nodes and
            // number. The part is not stored, so each call builds another.
            if (!this.IsRetrievedFromPDM)
            {
                if (Settings.Instance.CreatePart && this.IsCADDocument() && (!this.IsFamilyTemplate()))
                {
                    string partClassName = "/Part/Assembly";
                    if (this.IsStandardPart.Equals("1"))
                    {
                        partClassName = "/Part/Standard";
                    }
                    Item partItem = new Item(correspondingCadOccurrenceNode: this.CorrespondingCadOccNode, correspondingCadReferenceNode: this.CorrespondingCadRefNode, pdmClass: partClassName, itemNumber: this.ItemNumber);
                    new Relation(partItem, null, this, "Part CAD");
                    partItem.ItemNumber = this.ItemNumber;
                    return partItem;
                }

            }

            return null;
        }
        
        public Item CorrespondingCADDocument(bool alwaysRetrieveCurrentValue = false)
        {
            // The result is cached after the first lookup. alwaysRetrieveCurrentValue re-runs the
            // lookup without clearing the cache, so if no relation is found the earlier item is
            // returned. Without a PDM object the result is null and nothing is cached.
            if ((_correspondingCadDocument == null) | alwaysRetrieveCurrentValue)
            {
                if (CorrespondingPdmObject == null)
                {
                    Message.Log("Item.CorrespondingCADDocument -> CorrespondingPdmObject == null !");
                    return null;
                }
                // Uses ExpandMode.Current, unlike the part lookup, and takes the first Part CAD
                // child.
                List<IPdmRel> partCadPdmRelations = this.CorrespondingPdmObject.GetRightRelations("Part CAD", ExpandMode.Current);
                if (partCadPdmRelations.Count > 0)
                {
                    Message.Log("Item.CorrespondingCADDocument -> partCadPdmRelations.count = " + partCadPdmRelations.Count.ToString() + "");
                    _correspondingCadDocument = new Item(correspondingPdmObject: partCadPdmRelations[0].GetRightObject(ExpandMode.Current));
                }
                // With BOM structure, a part that has no CAD document relation caches a
                // synthesized CAD document built from its own CAD nodes.
                if (Settings.Instance.UseBomPartStructure && this.IsPart() && _correspondingCadDocument==null)
                {
                    Message.Log("Item.CorrespondingCADDocument -> No PdmObj exists");
                    this._correspondingCadDocument = new Item(correspondingCadOccurrenceNode: this.CorrespondingCadOccNode, correspondingCadReferenceNode: this.CorrespondingCadRefNode);
                }
            }

            return _correspondingCadDocument;
        }

        public bool IsRetrievedFromPDM
        {
            get
            {
                if ((CorrespondingPdmObject != null) && (CorrespondingPdmObject.IsRetrievedFromPdm()))
                {
                    return true;
                }
                return false;
            }
        }
        public Item FamilyTemplatePDM
        {
            get
            {
                if (CorrespondingPdmObject != null)
                {
                    // The template is the object of the first family relation on the right side;
                    // the result is a new Item wrapping it.
                    List<IPdmRel> familyTemplateInfos = CorrespondingPdmObject.GetRightRelations("/CAD Structure/Family", ExpandMode.asOpenedinCAD);
                    if (familyTemplateInfos.Count > 0)
                    {
                        return new Item(correspondingPdmObject: familyTemplateInfos[0].GetRightObject(ExpandMode.asOpenedinCAD));
                    }
                }
                return null;
            }
        }
        public Item FamilyTemplateRefNode
        {
            get
            {
                // Binds a missing reference node from the session by ItemNumber. The template name
                // the node returns is then wrapped in an Item that carries only that number.
                if (this.CorrespondingCadRefNode == null)
                {
                    this.CorrespondingCadRefNode = GlobalData.GetCadRefInSessionForPartNumber(this.ItemNumber);
                }
                if (this.CorrespondingCadRefNode != null)
                {
                    string fT = CorrespondingCadRefNode.GetFamilyTemplate();
                    if(fT!=null)
                    {
                        return new Item(itemNumber: fT);
                    }
                    else
                    {
                        return null;
                    }
                }
                Message.Log("Item" + this.ToString() + " / 'has no corresponding Reference node.");
                return null;
            }
        }
        public bool HasFamilyPartMembers
        {
            get
            {
                // Uses only an already bound reference node and does no session lookup.
                if (this.CorrespondingCadRefNode != null)
                {
                    Dictionary<string, Relation> links = CorrespondingCadRefNode.GetFamilyPartMembers();
                    if(links != null && links.Count > 0)
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }
        }
        public bool BelongsToPartFamilyPDM
        {
            get
            {
                // Only an exact "true" in PwbIsFamilyPart counts.
                return (PwbInfo.ContainsKey("PwbIsFamilyPart") && PwbInfo["PwbIsFamilyPart"].Equals("true"));
            }
        }

        #endregion
        #region -CadData generic
        public string ItemNumber
        {
            get
            {
                // Priority order: for a part retrieved from PDM, its item_number attribute; then
                // the reference node name, then the occurrence name, then the attribute for
                // PDM-origin items, and finally the attribute anyway. The setter writes the
                // attribute, which the getter returns ahead of a bound node only for parts
                // retrieved from PDM.
                if ((this._correspondingPdmObject!= null) && (_correspondingPdmObject.IsRetrievedFromPdm()) && (IsPart()))
                {
                    return GetPdmAttribute("item_number");
                }
                if (this.CorrespondingCadRefNode != null)
                {
                    return CorrespondingCadRefNode.GetName();
                }
                else if (this.CorrespondingCadOccNode != null)
                {
                    return CorrespondingCadOccNode.GetName();
                }
                else if ((this._origin.HasFlag(BaseObjectOrigin.PDM)))
                {
                    return GetPdmAttribute("item_number");
                }
                try
                {
                    // For class "File" only a warning is logged, and errors reading Class are
                    // ignored.
                    if (this.Class == "File")
                    {
                        Message.LogWarning("Trying to read a Itemnumber from a Part");
                    }
                }
                catch (Exception ex)
                {
                }

                return GetPdmAttribute("item_number");
            }
            set
            {
                SetPdmAttribute("item_number", value);
            }
        }
        public string PDMItemNumber
        
        {
            get
            {
                // Raw attribute with "" as default, bypassing the node priority of ItemNumber.
                return GetPdmAttribute("item_number", "");
                
            }
            set
            {
                SetPdmAttribute("item_number", value);
            }
        }
        /// <summary>
        /// Information about the modification time of an the pdm item
        /// </summary>
        public DateTime ServerModificationTime
        {
            get
            {
                // Parses PwbLastUpdate by fixed positions in the layout the private setter writes:
                // year 0-3, month 5-6, day 8-9, hour 11-12, minute 14-15, second 17-18, read as
                // UTC. A missing or empty value gives default(DateTime), and a shorter or
                // non-numeric value throws.
                if (PwbInfo.ContainsKey("PwbLastUpdate"))
                {
                    string time = GetPwbInfoAttribute("PwbLastUpdate");
                    if (time.Length > 0)
                    {
                        int ye = Convert.ToInt32(time.Substring(0, 4));
                        int mo = Convert.ToInt32(time.Substring(5, 2));
                        int da = Convert.ToInt32(time.Substring(8, 2));
                        int ho = Convert.ToInt32(time.Substring(11, 2));
                        int mi = Convert.ToInt32(time.Substring(14, 2));
                        int se = Convert.ToInt32(time.Substring(17, 2));
                        return new DateTime(ye, mo, da, ho, mi, se, DateTimeKind.Utc);
                    }
                }
                return new DateTime();
            }
            private set
            {
                string dt = value.ToString("yyyy-MM-ddTHH:mm:ss");
                SetPwbInfoAttribute("PwbLastUpdate", dt);
            }
        }
        public string Description
        {
            get {
                return GetPdmAttribute("description");
            }
            set {
                SetPdmAttribute("description", value);
            }
        }

        public string IsExpandedAsCurrent
        {
            get
            {
                // Returns "-1" when is_current is missing.
                return GetPdmAttribute("is_current", "-1");
            }
        }

        public bool DifferentVersionInCache
        {
            get
            {
                bool returnvalue = false;
                try
                {
                    // Compares Generation and MajorRev with the cached item of the same number. No
                    // cached item, or any exception, gives false.
                    Item cachedItem = Cache.Find(this.ItemNumber);
                    if (cachedItem != null)
                    {
                        bool differentGen = (!cachedItem.Generation.Equals(this.Generation));
                        bool differentRev = (!cachedItem.MajorRev.Equals(this.MajorRev));
                        returnvalue = (differentGen || differentRev);
                    }

                }
                catch (Exception ex)
                {
                    Message.Log("Item.DifferentVersionInCache -> caught exception: " + ex.Message);
                }
                return returnvalue;

            }
        }
        

        /// <summary>
        /// Returns the name of the native CAD-System-Datafile which belongs to this item
        /// </summary>
        public string Filename 
        {
            get
            {
                string nativeFileAttribut = "native_file";
                // The order is: the native_file attribute; for parts, the CAD document's
                // native_file; for CAD-origin items, the reference file's name, else the item
                // number plus ".prt" for a family template, else null; for all other items,
                // ItemNumber plus ".prt". Once the setter has written native_file, the first
                // branch always answers.
                if (this.PDMAttributes.ContainsKey(nativeFileAttribut))
                {
                    Message.Log("Item.Filename(get) -> previously set value '" + this.GetPdmAttribute(nativeFileAttribut) + "'");
                    return this.GetPdmAttribute(nativeFileAttribut);
                }
                string filename;
                if (this.IsPart())
                {
                    Item corrCadDoc = this.CorrespondingCADDocument();
                    if (corrCadDoc != null)
                    {
                        if (corrCadDoc.PDMAttributes.ContainsKey(nativeFileAttribut))
                        {
                            Message.Log("Item.Filename(get) -> previously set value '" + corrCadDoc.GetPdmAttribute(nativeFileAttribut) + "'");
                            return corrCadDoc.GetPdmAttribute(nativeFileAttribut);
                        }
                    }
                }
                if (this.Origin.HasFlag(BaseObjectOrigin.CAD))
                {
                    if (this.CorrespondingCadRefNode != null)
                    {
                        string nameOfFile = System.IO.Path.GetFileName(this.CorrespondingCadRefNode.FullPath(true));
                        Message.Log("Item.Filename(get) -> value from CAD reference node: '" + nameOfFile + "'");
                        return (nameOfFile);
                    }
                    else if(this.CorrespondingFamilyTemplateRefNode != null)
                    {
                        return this.PDMItemNumber + ".prt";
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    filename = this.ItemNumber + ".prt";
                    Message.Log("Item.Filename(get) -> returning the item number: '" + filename + "'");
                    return filename;
                }
            }
            set 
            {
                string nativeFileAttribut = "native_file";
                string prevvalue = (PDMAttributes.ContainsKey(nativeFileAttribut)?PDMAttributes[nativeFileAttribut]:"<null>");

                Message.Log("Item.Filename(set) -> '" + prevvalue + "' -> '" + value + "'");
                SetPdmAttribute(nativeFileAttribut, value);
                    
            }
        }

        public string BaseFilename
        {
            get
            {
                if (this.Filename != null)
                {
                    // Strips the extension when the name is longer than four characters and has a
                    // dot after index 0. For example, "bracket.prt" gives "bracket", while "ab.x"
                    // stays whole. A null Filename falls back to ItemNumber.
                    if (this.Filename.Count() > 4 && (this.Filename.LastIndexOf('.') > 0))
                    {
                        return this.Filename.Substring(0, this.Filename.LastIndexOf('.'));
                    }
                }
                else
                {
                    return this.ItemNumber;
                }
                return this.Filename;
            }
        }

        public FileInfo NativeFileInfo
        {
            get
            {
                // Expects a ".prt" file in FolderName, except for external-tool items, which use
                // ExternalFilename in the same folder.
                string path = System.IO.Path.Combine(this.FolderName, BaseFilename + ".prt");
                if(this.BelongsToExternalAuthoringTool())
                {
                    path = System.IO.Path.Combine(this.FolderName, ExternalFilename);
                }
                Message.Log("Item.NativeFileInfo -> filePath:'" + path + "'");
                return new FileInfo(path);
            }
        }

        public string ExternalFilename
        {
            get
            {
                // Uses the attribute named by ImportExternalCadFormatAttribut when present, else
                // the base file name with ".prt".
                string importExportAttribute = Settings.Instance.ImportExternalCadFormatAttribut;
                if (this.PDMAttributes.ContainsKey(importExportAttribute))
                {
                    Message.Log("Item.StepFilename(get) -> previously set value '" + this.GetPdmAttribute(importExportAttribute) + "'");
                    return this.GetPdmAttribute(importExportAttribute);
                }
                string filename;
                filename = BaseFilename + ".prt";
                Message.Log("Item.StepFilename(get) -> returning the item number: '" + filename + "'");
                return filename;
            }
        }

        public string ImportedFilename
        {
            get
            {
                string fileName = "";
                string importExportAttribute = Settings.Instance.ImportExternalCadFormatAttribut;
                // Strips the extension from that attribute using the same rule as BaseFilename.
                // Without the attribute it returns the base file name.
                if (this.PDMAttributes.ContainsKey(importExportAttribute))
                {
                    Message.Log("Item.ImportedFilename(get) -> previously set value '" + this.GetPdmAttribute(importExportAttribute) + "'");
                    fileName = this.GetPdmAttribute(importExportAttribute);
                    if (fileName.Count() > 4 && (fileName.LastIndexOf('.') > 0))
                    {
                        return fileName.Substring(0, fileName.LastIndexOf('.'));
                    }
                    return fileName;
                }
                else
                {
                    fileName = BaseFilename;
                    Message.Log("Item.ImportedFilename(get) -> returning the item number: '" + fileName + "'");
                    return fileName;
                }
            }
        }

        /// <summary>
        /// The template flag of the item
        /// </summary>
        public string IsTemplate
        {
            get
            {
                return GetPdmAttribute("is_template");
            }
            set 
            {
                SetPdmAttribute("is_template", value);
            }
        }
        /// <summary>
        /// The standard part flag of the item
        /// </summary>
        public string IsStandardPart
        {
            get
            {
                string isStandard = "";
                // is_standard wins. Otherwise PwbIsStandardPart maps "false" to "0" and any other
                // non-empty value to "1", and with neither the result is "". The setter writes
                // is_standard, so afterwards it overrides the server value.
                if (PDMAttributes.ContainsKey("is_standard"))
                {
                    isStandard = GetPdmAttribute("is_standard","");
                }
                else if(this.PwbInfo.ContainsKey("PwbIsStandardPart"))
                {
                    string serverIsStandard = GetPwbInfoAttribute("PwbIsStandardPart","");
                    if(!String.IsNullOrEmpty(serverIsStandard))
                    {
                        if (serverIsStandard.Equals("false"))
                        {
                            isStandard = "0";
                        }
                        else
                        {
                            isStandard = "1";
                        }
                    }
                }
                return isStandard;
                
            }
            set
            {
                SetPdmAttribute("is_standard", value);
            }
        }

        public bool Has3D
        {
            get
            {
                // An explicit attribute decides even when it is "0". The CAD nodes are asked only
                // when the attribute is missing.
                if (PDMAttributes.ContainsKey("pwbnx_has_3d"))
                {
                    return GetPdmAttribute("pwbnx_has_3d", "0").Equals("1");
                }
                else if(CorrespondingCadRefNode != null)
                {
                    return CorrespondingCadRefNode.Has3D();
                }
                else if(CorrespondingFamilyTemplateRefNode != null)
                {
                    return CorrespondingFamilyTemplateRefNode.Has3D();
                }
                return false;
            }
            set
            {
                if (value)
                {
                    SetPdmAttribute("pwbnx_has_3d", "1");
                }
                else
                {
                    SetPdmAttribute("pwbnx_has_3d", "0");
                }
            }
        }
        public bool Has3DRefNode()
        {
            // Asks the CAD nodes only, ignoring the pwbnx_has_3d attribute.
            if (CorrespondingCadRefNode != null)
            {
                return CorrespondingCadRefNode.Has3D();
            }
            else if (CorrespondingFamilyTemplateRefNode != null)
            {
                return CorrespondingFamilyTemplateRefNode.Has3D();
            }
            return false;
        }

        public bool HasDrawing
        {
            get
            {
                // True only when HasDrawingStr yields "true", so "cannot be determined" reads as
                // false.
                return (HasDrawingStr.Equals("true"));
            }
            set
            {
                if (value)
                {
                    SetPdmAttribute("pwbnx_has_drawing", "1");
                }
                else
                {
                    SetPdmAttribute("pwbnx_has_drawing", "0");
                }
            }
        }
        public string HasDrawingStr
        {
            get
            {
                string returnValue = "cannot be determined";
                // Attribute values "0" and "1" map to "false" and "true", and any other stored
                // value gives "cannot be determined" without asking the CAD nodes. The setter
                // stores "-1" for anything but "true" or "false", so writing back "cannot be
                // determined" stores "-1", which reads the same.
                if (PDMAttributes.ContainsKey("pwbnx_has_drawing"))
                {
                    switch (GetPdmAttribute("pwbnx_has_drawing"))
                    {
                        case "0":
                            returnValue = "false";
                            break;
                        case "1":
                            returnValue = "true";
                            break;
                        default:
                            break;
                    }
                    return returnValue;
                }
                else if (CorrespondingCadRefNode != null)
                {
                    switch(CorrespondingCadRefNode.HasDrawingStr())
                    {
                        case "0":
                            returnValue = "false";
                            break;
                        case "1":
                            returnValue = "true";
                            break;
                        default:
                            break;
                    }
                }
                else if(CorrespondingFamilyTemplateRefNode != null)
                {
                    switch (CorrespondingFamilyTemplateRefNode.HasDrawingStr())
                    {
                        case "0":
                            returnValue = "false";
                            break;
                        case "1":
                            returnValue = "true";
                            break;
                        default:
                            break;
                    }
                }
                return returnValue;
            }
            set
            {
                if (value == "true")
                {
                    SetPdmAttribute("pwbnx_has_drawing", "1");
                }
                else if (value == "false")
                {
                    SetPdmAttribute("pwbnx_has_drawing", "0");
                }
                else
                {
                    SetPdmAttribute("pwbnx_has_drawing", "-1");
                }
            }
        }
        public bool HasDrawingRefNode()
        {
            // Asks the CAD nodes only, ignoring the pwbnx_has_drawing attribute.
            if (CorrespondingCadRefNode != null)
            {
                return CorrespondingCadRefNode.HasDrawing();
            }
            else if (CorrespondingFamilyTemplateRefNode != null)
            {
                return CorrespondingFamilyTemplateRefNode.HasDrawing();
            }
            return false;
        }
        public bool IsAssembly
        {
            get
            {
                string valueIdDict = "";
                // The PDM side uses the attribute, or, without it, whether the PDM object has BOM
                // or structure children. That second path needs a PDM object to be set.
                if (PDMAttributes.ContainsKey("pwbnx_is_assembly"))
                {
                    valueIdDict = this.PDMAttributes["pwbnx_is_assembly"];
                }
                else
                {
                    if (Settings.Instance.UseBomPartStructure)
                    {
                        if (CorrespondingPdmObject.GetRightRelations("Part BOM", ExpandMode.asOpenedinCAD).Count > 0)
                        {
                            valueIdDict = "1";
                        }
                    }
                    else
                    {
                        if (CorrespondingPdmObject.GetRightRelations("/CAD Structure/Structure", ExpandMode.asOpenedinCAD).Count > 0)
                        {
                            valueIdDict = "1";
                        }
                    }

                }

                // The CAD side comes from the first bound node, occurrence first. The two sides
                // are OR-ed, so setting the attribute to "0" does not hide an assembly that a CAD
                // node reports.
                string valueFromStruct = "";
                if (CorrespondingCadOccNode != null)
                {
                    valueFromStruct = CorrespondingCadOccNode.IsAssembly() ? "1" : "0";
                }
                else if (CorrespondingCadRefNode != null)
                {
                    valueFromStruct = CorrespondingCadRefNode.IsAssembly() ? "1" : "0";
                }
                else if (CorrespondingFamilyTemplateRefNode != null)
                {
                    valueFromStruct = CorrespondingFamilyTemplateRefNode.IsAssembly() ? "1" : "0";
                }
                Message.Log("'pwbnx_is_assembly' -> valueFromStruct:'" + valueFromStruct + "', valueFromDict:'" + valueIdDict + "'");

                if ((valueIdDict =="1") || (valueFromStruct == "1"))
                {
                    return true;
                }
                return false;
            }
            set
            {
                Message.Log("IsAssembly(set):'" + value.ToString() + "'");
                if (value)
                {
                    SetPdmAttribute("pwbnx_is_assembly", "1");
                }
                else
                {
                    SetPdmAttribute("pwbnx_is_assembly", "0");
                }
            }
        }
        public bool IsAssemblyRefNode()
        {
            // CAD nodes only, without the attribute or PDM relations.
            if (CorrespondingCadRefNode != null)
            {
                return CorrespondingCadRefNode.IsAssembly();
            }
            else if (CorrespondingFamilyTemplateRefNode != null)
            {
                return CorrespondingFamilyTemplateRefNode.IsAssembly();
            }
            return false;

        }

        /// <summary>
        /// x_min, x_max, y_min, y_max, z-min, z-max, 
        /// </summary>
        public double[] BoundingBox
        {
            get
            {
                //0  xmin
                //1  xmax
                //2  ymin
                //3  ymax
                //4  zmin
                //5  zmax
                return new double[]
                {
                    Convert.ToDouble(this.GetPdmAttribute("x_min","0")),
                    Convert.ToDouble(this.GetPdmAttribute("x_max","0")),
                    Convert.ToDouble(this.GetPdmAttribute("y_min","0")),
                    Convert.ToDouble(this.GetPdmAttribute("y_max","0")),
                    Convert.ToDouble(this.GetPdmAttribute("z_min","0")),
                    Convert.ToDouble(this.GetPdmAttribute("z_max","0"))};
            }
            set
            {
                // Arrays of any length other than six are ignored and leave the attributes
                // unchanged.
                if (value.Length == 6)
                {
                    SetPdmAttribute("x_min", Convert.ToString(value[0]));
                    SetPdmAttribute("x_max", Convert.ToString(value[1]));
                    SetPdmAttribute("y_min", Convert.ToString(value[2]));
                    SetPdmAttribute("y_max", Convert.ToString(value[3]));
                    SetPdmAttribute("z_min", Convert.ToString(value[4]));
                    SetPdmAttribute("z_max", Convert.ToString(value[5]));
                }

            }
        }
        public bool IsCADDocument()
        {
            // Matches the class prefix "/CAD", for example "/CAD/Mechanical/Part".
            if (this.Class.StartsWith("/CAD"))
            {
                return true;
            }
            return false;
        }
        public bool IsFamilyTemplate()
        {
            // Substring match, for example "/CAD/Mechanical/Partfamily" as set by
            // InitializeItemFromBasePartData.
            if (this.Class.Contains("Partfamily"))
            {
                return true;
            }
            return false;
        }
        public bool IsPart()
        {
            // Matches the prefix "Part CAD" or "/Part", so "/Part/Standard" is a part and
            // "/CAD/Mechanical/Part" is not. IsCADDocument and IsPart are both false for other
            // classes.
            if (!this.Class.StartsWith("Part CAD") && !this.Class.StartsWith("/Part"))
            {
                return false;
            }
            return true;
        }

        public string ImageIconPath      
        
        {
            get
            {
                string partType = this.Class;
                // The icon is chosen by class through Settings.
                return Settings.GetPDMObjectIcon(Settings.Instance, partType, "NX");
            }
        }
        public string GetImageIconPathFromAttribute      
        
        {
            get
            {
                string attributevalue = "";
                string attributeName = "is_standard";
                string value = this.GetPdmAttribute(attributeName, "");
                // The first data-source entry for is_standard whose name equals the attribute
                // value gives ApplicationDir, a backslash, its IconNameValue and ".bmp". No match
                // gives "".
                foreach (DataSourceEntry entry in Settings.Instance.GetDataSourceForAttribute(attributeName).Entries)
                {
                    if (entry.Name.Equals(value))
                    {
                        attributevalue = Settings.Instance.ApplicationDir + "\\" + entry.IconNameValue + ".bmp";
                        break;
                    }
                }
                return attributevalue;
            }
        }
        public bool IsReconnected
        {
            get
            {
                // Only an exact "true" in PwbReconnected counts, and a null PwbInfo reads as
                // false.
                string valueFromStruct = "false";
                if (this.PwbInfo != null && this.PwbInfo.ContainsKey("PwbReconnected"))
                {
                    valueFromStruct = this.PwbInfo["PwbReconnected"];
                }

                if (valueFromStruct == "true")
                {
                    return true;
                }
                return false;
            }
        }
        public bool BelongsToPartFamilyRefNode
        {
            get
            {
                // A bound family-template node answers yes directly. Otherwise a reference node is
                // bound from the session by ItemNumber if needed and asked.
                if(this.CorrespondingFamilyTemplateRefNode != null)
                {
                    return true;
                }
                if (this.CorrespondingCadRefNode == null)
                {
                    this.CorrespondingCadRefNode = GlobalData.GetCadRefInSessionForPartNumber(this.ItemNumber);
                }
                if (this.CorrespondingCadRefNode != null)
                {
                    if (CorrespondingCadRefNode.BelongsToPartFamily().Equals("true"))
                    {
                        return true;
                    }
                    return false;
                }
                Message.Log("Item" + this.ToString() + " / 'has no corresponding Reference node.");
                return false;
            }
        }

        public List<Item> GetListOfRelatedCADItemsFromPDM(bool withLinks, bool withFamilyMembers)
        {
            List<Item> refItems = new List<Item>();
            if(CorrespondingPdmObject!=null)
            {
                IPdmObj pdmObj = CorrespondingPdmObject;
                if(pdmObj!=null)
                {
                    Message.Log("Item.GetListOfRelatedCADItemsFromPDM -> pdmObject:" + pdmObj.ToString(false) + " (obid:'" + pdmObj.GetKey() + "')");
                    // The refresh replaces only the local variable, not the stored PDM object.
                    PdmGraphFactory.GetPdmGraph().RefreshObject(ref pdmObj);
                    if (pdmObj != null)
                    {
                        string childRelClassName = "/CAD Structure/Structure";
                        if (this.IsPart())
                        {
                            childRelClassName = "Part BOM";
                        }
                        Dictionary<string, IPdmObj> childs = pdmObj.GetAllChildItems(childRelClassName);
                        Message.Log("Item.GetListOfRelatedCADItemsFromPDM (" + this.ToString() + " / '" + childRelClassName + "') size:" + childs.Count.ToString());
                        foreach (KeyValuePair<string, IPdmObj> nodeEntry in childs)
                        {
                            IPdmObj childItem = null;
                            // For a part, each BOM child is mapped to its first Part CAD document,
                            // and children without one are dropped, so the list holds CAD
                            // documents.
                            if (this.IsPart())
                            {
                                List<IPdmRel> partcadRempls = nodeEntry.Value.GetRightRelations("Part CAD", ExpandMode.asOpenedinCAD);
                                if(partcadRempls.Count>0)
                                {
                                    childItem = partcadRempls[0].GetRightObject(ExpandMode.asOpenedinCAD);
                                }
                            }
                            else
                            {
                                childItem = nodeEntry.Value;
                            }
                            if (childItem != null)
                            {
                                Item childItemFromPDM = new Item(correspondingPdmObject: childItem);
                                refItems.Add(childItemFromPDM);
                                // Linked items are added only if no item with the same ItemNumber
                                // is present yet. The child items themselves are added without
                                // that check.
                                if (withLinks)
                                {
                                    foreach (Item linkedItem in childItemFromPDM.GetListOfLinkedCADItemsFromPDM())
                                    {
                                        if (!refItems.Exists(it => it.ItemNumber == linkedItem.ItemNumber))
                                        {
                                            refItems.Add(linkedItem);
                                        }
                                    }
                                }
                            }
                        }
                        if (withLinks)
                        {
                            foreach (Item linkedItem in this.GetListOfLinkedCADItemsFromPDM())
                            {
                                if (!refItems.Exists(it => it.ItemNumber == linkedItem.ItemNumber))
                                {
                                    refItems.Add(linkedItem);
                                }
                            }
                        }
                        // Family members are added only on request and only for a CAD family
                        // template, again skipping numbers already present.
                        if (withFamilyMembers && (!IsPart()) && IsFamilyTemplate())
                        {

                            string familyRelClassName = "/CAD Structure/Family";
                            List<IPdmRel> familyMembers = pdmObj.GetLeftRelations(familyRelClassName, ExpandMode.asOpenedinCAD);
                            Message.Log("Item.GetListOfRelatedCADItemsFromPDM (" + this.ToString() + " / '" + familyRelClassName + "') size:" + familyMembers.Count.ToString());
                            if (familyMembers != null)
                            {
                                foreach (IPdmRel pdmRelNodeEntry in familyMembers)
                                {
                                    if (!refItems.Exists(it => it.ItemNumber == pdmRelNodeEntry.GetLeftObject().PdmAttr["item_number"]))
                                    {
                                        refItems.Add(new Item(correspondingPdmObject: pdmRelNodeEntry.GetLeftObject()));
                                    }
                                }
                            }
                        }
                        // Last comes this item's own CAD document: the first Part CAD child for a
                        // part, or the item itself. It is appended without a duplicate check.
                        if (this.IsPart())
                        {
                            List<IPdmRel> partcadRempls = pdmObj.GetRightRelations("Part CAD", ExpandMode.asOpenedinCAD);
                            if (partcadRempls.Count > 0)
                            {
                                IPdmObj partCad = partcadRempls[0].GetRightObject(ExpandMode.asOpenedinCAD);
                                refItems.Add(new Item(correspondingPdmObject: partCad));
                            }
                        }
                        else
                        {
                            refItems.Add(this);
                        }
                    }
                    else
                    {
                        Message.Log("Item.GetListOfRelatedCADItemsFromPDM -> the refreshed PDM object is 'null'.");
                    }
                }
            }
            return refItems;
        }

        public List<Item> GetListOfLinkedCADItemsFromPDM()
        {
            List<Item> refItems = new List<Item>();
            if (CorrespondingPdmObject != null)
            {
                IPdmObj pdmObj = CorrespondingPdmObject;
                if (pdmObj != null)
                {
                    // Reference links are read from the CAD document, so a part first steps to its
                    // first Part CAD child.
                    string refRelClass = "/CAD Structure/Reference";
                    List<IPdmRel> refNodes = new List<IPdmRel>();
                    if(IsPart())
                    {
                        List<IPdmRel> partCadLinks = pdmObj.GetRightRelations("Part CAD", ExpandMode.asOpenedinCAD);
                        if(partCadLinks.Count>0)
                        {
                            refNodes = partCadLinks[0].GetRightObject(ExpandMode.asOpenedinCAD).GetRightRelations(refRelClass, ExpandMode.asOpenedinCAD);
                        }
                    }
                    else
                    {
                        refNodes = pdmObj.GetRightRelations(refRelClass, ExpandMode.asOpenedinCAD);
                    }
                    Message.Log("Item.GetListOfRelatedCADItemsFromPDM (" + this.ToString() + " / '" + refRelClass + "') size:" + refNodes.Count.ToString());
                    foreach (IPdmRel pdmRelNodeEntry in refNodes)
                    {
                        // Each target is added once per item_number.
                        if (!refItems.Exists(it => it.ItemNumber == pdmRelNodeEntry.GetRightObject(ExpandMode.asOpenedinCAD).PdmAttr["item_number"]))
                        {
                            refItems.Add(new Item(correspondingPdmObject: pdmRelNodeEntry.GetRightObject(ExpandMode.asOpenedinCAD)));
                        }
                    }
                }
            }
            return refItems;
        }
        
        public string GetFullLocalFileName()
        {
            // Returns the path string built by NativeFileInfo.
            return this.NativeFileInfo.ToString();
        }
        public string GetFullLocalExternalFileName()
        {
            // Folder plus ExternalFilename, which falls back to the base file name with ".prt".
            return System.IO.Path.Combine(this.FolderName, this.ExternalFilename);
        }

        public bool LocalFileExists()
        {
            string localFileName = "";
            
            // The external file is checked only when the item belongs to an external tool and the
            // import attribute has a value. Otherwise the native file is checked.
            if (this.BelongsToExternalAuthoringTool() && PDMAttributes.ContainsKey(Settings.Instance.ImportExternalCadFormatAttribut) && (!String.IsNullOrEmpty(this.PDMAttributes[Settings.Instance.ImportExternalCadFormatAttribut])))
            {
                localFileName = this.GetFullLocalExternalFileName();
            }
            else
            {
                localFileName=this.GetFullLocalFileName();
            }
            // A null FolderName counts as a missing file.
            if ((this.FolderName != null)&&(System.IO.File.Exists(localFileName)))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool FileExistsOnServer()
        {
            // Decided from the CadFileName info attribute alone, without contacting the server.
            if (PwbInfo.ContainsKey("CadFileName") && (!String.IsNullOrEmpty(PwbInfo["CadFileName"])))
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        public void LocalModificationTimeUpdate()
        {
            // FileInfo does not throw for a missing file. LastWriteTimeUtc then holds a fixed
            // placeholder time instead.
            if(string.IsNullOrEmpty(this.GetFullLocalFileName()))
            {
                return;
            }
            FileInfo fileInfo = new FileInfo(this.GetFullLocalFileName());
            this.LocalModificationTime = fileInfo.LastWriteTimeUtc;
        }

        public string GetOrignalCADPartNumber()
        {
            // Returns "" when no attribute name is configured or the attribute is missing.
            string origCadPartNumber = "";
            string originalCadPartNumberAttr = Settings.Instance.OrigCADPartNumberAttribut;
            if (originalCadPartNumberAttr != null && originalCadPartNumberAttr.Length > 0)
            {
                origCadPartNumber = GetPdmAttribute(originalCadPartNumberAttr, "");
            }
            return origCadPartNumber;
        }

        public bool LocalFileModified()
        {
            string localFileName = "";
            string checksumAttribut = "";

            // External-tool items compare the external file against PwbExternalFileChecksum and
            // count as unmodified when the import attribute is missing or not configured. Other
            // items compare the native file against PwbFileChecksum.
            if (this.BelongsToExternalAuthoringTool())
            {
                localFileName = this.GetFullLocalExternalFileName();
                checksumAttribut = "PwbExternalFileChecksum";
                if (!this.PDMAttributes.ContainsKey(Settings.Instance.ImportExternalCadFormatAttribut) || String.IsNullOrEmpty(Settings.Instance.ImportExternalCadFormatAttribut))
                {
                    return false;
                }
            }
            else
            {
                localFileName = this.GetFullLocalFileName();
                checksumAttribut = "PwbFileChecksum";
            }
            //MD5 Checksum for File
            using MD5 md5 = MD5.Create();

            try
            {

                // A missing local file counts as modified.
                if (!File.Exists(localFileName))
                {
                    return true;
                }

                using FileStream fs = File.Open(localFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                // The file is opened with FileShare.ReadWrite so that it can be hashed while
                // another process holds it open for writing. The MD5 digest is formatted as
                // uppercase hex without dashes.
                string localFileChecksum = System.BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", string.Empty);
                fs.Close();

                string fileChecksumFromPdm = GetPwbInfoAttribute(checksumAttribut, "");
                // For part items the stored checksum is taken from the first Part CAD document. If
                // that document lacks the attribute, the part's own value is kept.
                if(this.CorrespondingPdmObject != null && Settings.Instance.PartClasses.Contains(this.CorrespondingPdmObject.GetPdmClass()))
                {
                    Message.Log("Item.LocalFileModified -> is a part item, getting the corresponding CAD item");
                    List<IPdmRel> partCadPdmRelations = this.CorrespondingPdmObject.GetRightRelations(Settings.Instance.PartCadRelationClassName, ExpandMode.asOpenedinCAD);
                    if (partCadPdmRelations.Count > 0)
                    {
                        IPdmObj corrCadPdmObj = partCadPdmRelations[0].GetRightObject(ExpandMode.asOpenedinCAD);
                        if (corrCadPdmObj.PwbInfoAttr.ContainsKey(checksumAttribut))
                        {
                            fileChecksumFromPdm = corrCadPdmObj.PwbInfoAttr[checksumAttribut];
                            Message.Log("Item.LocalFileModified -> fileChecksumFromPdm:'" + fileChecksumFromPdm + "'");
                        }
                    }

                }
                // Equal strings mean unmodified. Any difference, including a missing stored
                // checksum, means modified and is logged.
                if (localFileChecksum.CompareTo(fileChecksumFromPdm) == 0)
                {
                    
                    return false;
                }
                else
                {
                    Message.Log("Item.LocalFileModified -> '" + this.GetFullLocalFileName() + "' local hash:'" + localFileChecksum + "' <-> hash from PDM:'" + fileChecksumFromPdm + "' -> modified");
                    return true;
                }

            }
            catch (Exception ex)
            {
                // Any failure while opening or hashing the file counts as modified.
                Message.Log("Item.LocalFileModified -> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                return true;
            }
        }
        
        #endregion

        #region - generic methods
        protected override void FromXML(XElement o)
        {
            // Only the first "a" descendant whose name attribute is OBID matters, and its text is
            // the graph key. The PDM flag is set even if the graph has no such object.
            foreach (XElement attributeElement in o.Descendants("a"))
            {
                if ((string)attributeElement.Attribute("name") == "OBID")
                {
                    IPdmGraph pdmGraph = PdmGraphFactory.GetPdmGraph();
                    IPdmObj pdmObject = pdmGraph.GetObjectFromKey((string)attributeElement);
                    this.SetCorrespondingPdmObject(pdmObject);
                    this._origin |= BaseObjectOrigin.PDM;
                    return;
                }
            }
        }
        public void UpdateFromFormAttributes(ICollection<FormAttribute> attributes, bool SetIsStandardAttrForFamMembers=true)
        {
            foreach (FormAttribute attr in attributes)
            {
                // Labels are skipped, and null values leave the attribute unchanged. Checkboxes
                // store "1" for "True" or "true" and "0" for any other value; other widgets store
                // the value as given.
                if (!attr.WidgetType.Equals("Label"))
                {
                    if (attr.Value != null)
                    {
                        if (attr.WidgetType.Equals("SingleCheckBox"))
                        {
                            if (attr.Value.Equals("True") || attr.Value.Equals("true"))
                            {
                                SetPdmAttribute(attr.Name, "1");
                            }
                            else
                            {
                                SetPdmAttribute(attr.Name, "0");
                            }
                        }
                        else
                        {
                            SetPdmAttribute(attr.Name, attr.Value);
                        }
                    }
                }
            }
            // By default the resulting is_standard value is then passed on to the family members.
            if(SetIsStandardAttrForFamMembers)
            {
                this.SetIsStandardAttributForFamilyMembers();
            }
        }

        public void SetIsStandardAttributForFamilyMembers()
        {
            // Family members come from the session reference node, and each member's left item
            // receives this item's IsStandardPart value.
            Dictionary<string, Relation> familyMembers = this.GetFamilyMembersRefNodes();
            foreach (Relation entry in familyMembers.Values)
            {
                entry.LeftItem.IsStandardPart = this.IsStandardPart;
            }
        }
        public void InitializeItemFromBasePartData(string basePartLeafStr, string basePartFullPath, bool IsFamilyPartTemplate = false, IPdmObj correspondingPdmObject = null)
        {
            // The folder is stored, although the FolderName getter recomputes it on every read.
            this.FolderName = System.IO.Path.GetDirectoryName(basePartFullPath);
            // The file name from the path is kept only for objects not retrieved from PDM, so a
            // retrieved object keeps its PDM native_file.
            if (correspondingPdmObject == null || (!correspondingPdmObject.IsRetrievedFromPdm()))
            {
                this.Filename = System.IO.Path.GetFileName(basePartFullPath);
            }

            if (correspondingPdmObject != null)
            {
                // For retrieved objects the modification check only logs; no state changes here.
                if (correspondingPdmObject.IsRetrievedFromPdm())
                {
                    bool nxFileIsModified = ((this.CorrespondingCadRefNode != null) && (this.CorrespondingCadRefNode.IsModified()));
                    bool pwbLocalModified = this.LocalFileModified();
                    Message.Log("InitializeItemFromBasePartData ('" + basePartLeafStr + "') -> nxFileIsModified:" + nxFileIsModified.ToString() + ", pwbLocalModified:" + pwbLocalModified.ToString());
                    if (nxFileIsModified || pwbLocalModified)
                    {
                        Message.Log("InitializeItemFromBasePartData ('" + basePartLeafStr + "') -> modified -> update");
                    }
                    else
                    {
                        Message.Log("InitializeItemFromBasePartData ('" + basePartLeafStr + "') -> not modified -> skip ");
                    }
                }
                else
                {
                    // A local object takes the leaf name as its item number.
                    this.ItemNumber = basePartLeafStr;
                }
            }
            // When the expected local file is absent but a file with the same name exists in
            // XmapDir, an operation message reports the name clash.
            if (!this.NativeFileInfo.Exists)
            {
                if (new FileInfo(System.IO.Path.Combine(Settings.Instance.XmapDir, this.Filename)).Exists)
                {
                    this.OperationMessage = "Another file with that name already exists in " + Settings.Instance.XmapDir;
                }
            }
            if (correspondingPdmObject == null || (!correspondingPdmObject.IsRetrievedFromPdm()))
            {
                // An empty class defaults to the CAD part class, or to the part-family class for a
                // family template. Objects retrieved from PDM keep their class.
                if (this.Class.Equals(""))
                {
                    if (IsFamilyPartTemplate)
                    {
                        this.Class = "/CAD/Mechanical/Partfamily";
                    }
                    else
                    {
                        this.Class = "/CAD/Mechanical/Part";
                    }
                }
            }
            // Resets the save and version flags after initialization.
            this.SaveNeeded = false;
            this.NewVersionCreated = false;
        }

        /// <summary>
        /// Removes the item from all related parts and structures, but not from the database
        /// </summary>
        public void Remove()
        {
            // First the Part CAD relations between this item and its part are removed from both
            // PDM objects, matched by OBID. HasCorrespondingPart and CorrespondingPart may
            // themselves build a new part item.
            if (this.HasCorrespondingPart)
            {
                // remove from the parents list of my children
                Item PartParent = this.CorrespondingPart();
                this.PartRelations.FindAll(delegate (Relation rela) { return rela.RightOBID.Equals(this.OBID); }).ForEach(delegate (Relation rela) { this.CorrespondingPdmObject.RemoveLeftRelation(rela.CorrespondingPdmRelation); });
                // ... and remove from my children list of my parents
                PartParent.PartRelations.FindAll(delegate (Relation rela) { return rela.LeftOBID.Equals(PartParent.OBID); }).ForEach(delegate (Relation rela) { PartParent.CorrespondingPdmObject.RemoveRightRelation(rela.CorrespondingPdmRelation); });
            }
            // HasParent asks the PDM object, while the loop walks the local Parents list. Parents
            // returns a new list, so removing entries from Relations inside the loop does not
            // disturb the iteration.
            if(this.HasParent)
            {
                // remove from the parents list of my children
                foreach (Relation rel in this.Parents)
                {
                    Item ParentItem = rel.LeftItem;
                    ParentItem.Relations.RemoveAll(delegate (Relation rela) { return rela.RightOBID.Equals(this.OBID); });
                    // ... and remove from my children list of my parents
                    this.Relations.RemoveAll(delegate (Relation rela) { return rela.LeftOBID.Equals(ParentItem.OBID); });
                }
            }
        }
        public void SetModifiedOnFlagForRefNode()
        {
            // Copies the PDM modified_on value onto the session node found by base file name,
            // taken from this item for a CAD document or from its CAD document for a part.
            // UpdateOperationState later compares the server value against it. A missing attribute
            // or any other error is ignored.
            try
            {
                ICadReferenceNode refNode = GlobalData.GetCadRefInSessionForPartNumber(this.BaseFilename);
                if (refNode != null)
                {
                    if (this.IsCADDocument())
                    {
                        refNode.SetModifiedOn(this.PDMAttributes["modified_on"]);
                    }
                    else
                    {
                        Item cadDocument = this.CorrespondingCADDocument();
                        if (cadDocument != null)
                        {
                            refNode.SetModifiedOn(cadDocument.PDMAttributes["modified_on"]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }


        }
        public string GetModifiedOnFlagFromRefNode()
        {
            try
            {
                // Returns "" when no session node exists or the lookup fails, which makes
                // UpdateOperationState skip its server-change check.
                ICadReferenceNode refNode = GlobalData.GetCadRefInSessionForPartNumber(this.BaseFilename);
                if (refNode != null)
                {
                    return refNode.GetModifiedOn();
                }
            }
            catch (Exception ex)
            {
            }
            return "";
        }

        public bool BelongsToExternalAuthoringTool()
        {
            bool retVal = false;
            // Asked only when CheckForCadOwner is off and a PDM object is set; otherwise the
            // result is false.
            if (!Settings.Instance.CheckForCadOwner && (this._correspondingPdmObject != null))
            {
                retVal = this._correspondingPdmObject.BelongsToExternalAuthoringTool();
            }
            return retVal;
        }
        #endregion
    }
}
