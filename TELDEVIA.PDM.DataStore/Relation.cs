/*
 * Links a left and a right Item through a PDM relation (IPdmRel) and compares the CAD instances
 * below that link with the instances stored on the PDM side. Constructors wrap a given IPdmRel,
 * restore one from XML by its OBID, or resolve one from item numbers through the CAD/PDM link
 * container, creating it in the PDM graph when the lookup finds none. Left and right IDs, classes
 * and OBIDs are kept in the inherited PDM attribute map. CompareCadInstancesWithOtherPdmInstances
 * fills InstCompOtherRel, and GetModifiedCadInstanceXml turns that result into an "r" XML element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using TELDEVIA.PDM.DataStore.CacheImpl;

namespace TELDEVIA.PDM.DataStore
{
    public class Relation : PDMBaseObject
    {
#region PDO_Methodes
        /// <summary>
        /// The numbers are explicit, so adding or reordering members leaves each existing kind with
        /// the same integer value.
        /// </summary>
        public enum RelationType
        {
            CadStructureStructure = 0,
            CadStructureReference = 1,
            CadStructureFamily    = 2,
            PartBom               = 3
        };

        /// <summary>
        /// Starts as an empty comparison result. Only CompareCadInstancesWithOtherPdmInstances
        /// replaces it, and GetModifiedCadInstanceXml reads whatever it holds at call time.
        /// </summary>
        public InstanceComparisonInfo InstCompOtherRel { get; set; } = new InstanceComparisonInfo();

        /// <summary>
        /// Wraps an existing PDM relation. The left object is used as stored, while the right
        /// object is requested with ExpandMode.asOpenedinCAD before both are wrapped in Items.
        /// </summary>
        public Relation(IPdmRel pdmRelEntry)
        {
            // Assigning through the property runs its setter, which can put placeholder items in
            // LeftItem or RightItem; InitFromLeftAndRightItem below overwrites both.
            CorrespondingPdmRelation = pdmRelEntry;
            Item leftItem = new Item(default, default, default, CorrespondingPdmRelation.GetLeftObject());
            Item rightItem = new Item(default, default, default, CorrespondingPdmRelation.GetRightObject(ExpandMode.asOpenedinCAD));
            InitFromLeftAndRightItem(leftItem, rightItem);
        }

        /// <summary>
        /// Only the OBID attribute element of the XML is used; FromXML looks that key up in the PDM
        /// graph.
        /// </summary>
        public Relation(XElement o)
        {
            FromXML(o);                
        }
        
        /// <summary>
        /// Resolves the PDM relation in three steps. It uses existingPdmRel if one is given;
        /// otherwise it asks the link container using item numbers and the class name without its
        /// folder; if that also fails, it creates a new relation in pdmGraph with the full
        /// pdmClass.
        /// </summary>
        public Relation(Item leftItem, IPdmRel existingPdmRel, Item rightItem, string pdmClass = "/CAD Structure/Structure", IPdmGraph pdmGraph = null)
        {
            Message.Log("left:'"+leftItem.Class+"', right:'"+rightItem.Class+"'");
            // Resolution runs only while no relation is assigned to this object yet.
            if (CorrespondingPdmRelation == null)
            {
                // The graph is fetched from the factory only when the caller does not pass one.
                if (pdmGraph == null)
                    pdmGraph = PdmGraphFactory.GetPdmGraph();

                IPdmRel pdmRel = existingPdmRel;

                if (pdmRel == null)
                {
                    string pdmClassWithoutFolderName = pdmClass;
                    // Strips the leading folder from the class name; the search starts at index 1
                    // to skip the leading slash. Example: for "/CAD Structure/Structure" the
                    // second slash is at 14, and Substring(15, 24 - 14 - 1 = 9) gives "Structure".
                    // "Part BOM" has no slash, so IndexOf returns -1 and the name stays whole.
                    int indexOfRelationName = pdmClass.IndexOf("/", 1);

                    if (indexOfRelationName > 0)
                    {
                        pdmClassWithoutFolderName = pdmClass.Substring(indexOfRelationName + 1, pdmClass.Length - indexOfRelationName - 1);
                    }

                    string rightNrForDb = rightItem.ItemNumber;
                    string leftNrForDb = leftItem.ItemNumber;

                    // for part boms we take the CAD-doc item number !!!
                    if (pdmClass.Equals("Part BOM"))
                    {
                        // The test is an exact match on "Part BOM". For each side that has a
                        // corresponding CAD document, that document's item number replaces the
                        // part's own number in the lookup.
                        if (rightItem.HasCorrespondingCADDocument)
                        {
                            rightNrForDb = rightItem.CorrespondingCADDocument().ItemNumber;
                        }
                        if (leftItem.HasCorrespondingCADDocument)
                        {
                            leftNrForDb = leftItem.CorrespondingCADDocument().ItemNumber;
                        }
                        
                        
                    }

                    // The lookup uses the class name without its folder, while CreateNewRelation
                    // below receives the full pdmClass.
                    pdmRel = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetPdmRelation(leftNrForDb, rightNrForDb, pdmClassWithoutFolderName);

                    Message.Log("Relation.Relation -> pdmRel is "+(pdmRel != null ? pdmRel.ToString(true,true) :null));
                }

                if (pdmRel != null)
                {
                    CorrespondingPdmRelation = pdmRel;
                }
                else
                {
                    CorrespondingPdmRelation = pdmGraph.CreateNewRelation(pdmClass, leftItem.CorrespondingPdmObject, rightItem.CorrespondingPdmObject);
                }                                                   
            }            
            // Runs in every case, including when a relation was already assigned, so the IDs,
            // classes and OBIDs are always copied from the two items.
            InitFromLeftAndRightItem(leftItem, rightItem);
        }
        
        /// <summary>
        /// 
        /// </summary>
        /// <param name="relationToCopy"></param>
        public Relation(Relation relationToCopy)
            :this(relationToCopy.LeftItem, relationToCopy.CorrespondingPdmRelation, relationToCopy.RightItem)
        {
        }



        #endregion

        #region PDO_NotToolTipRelevant_Overloaded_From_PDMObject
        /// <summary>
        /// Copies identity data from the items into PDM attributes: IDs from PDMItemNumber, types
        /// from Class, and OBIDs only for items whose ServerState is Existing. Items that are not
        /// yet on the server leave the Left and Right attributes unset.
        /// </summary>
        private void InitFromLeftAndRightItem(Item leftItem, Item rightItem)
        {
            LeftItem = leftItem;
            LeftID = leftItem.PDMItemNumber;
            RightItem = rightItem;
            RightID = rightItem.PDMItemNumber;
            // Reading Class can throw. The exception is logged, and construction continues with
            // the matching type attribute left unset.
            try
            {
                LeftType = leftItem.Class;
            }
            catch (Exception ex)
            {
                Message.Log("Relation.Relation -> caught exception '"+ex.Message+"'");
                Message.Log(ex.StackTrace);
            }
            try
            {
                RightType = rightItem.Class;
            }
            catch (Exception ex)
            {
                Message.Log("Relation.Relation -> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);

            }
            if (ServerStateType.Existing == leftItem.ServerState)
            {
                LeftOBID = leftItem.OBID;
            }
            if (ServerStateType.Existing == rightItem.ServerState)
            {
                RightOBID = rightItem.OBID;
            }
        }
        

        /// <summary>
        /// for debugging
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Lists the CAD child instance names, then the PDM relation text. Because it calls
            // GetCadChildInstances, it throws PwbException when RightItem has no item number.
            StringBuilder sb = new StringBuilder();
            foreach (var child in GetCadChildInstances())
            {
                sb.Append(" '"+child.Key+"'");
            }
            sb.Append("\n\t\tPDM info: "+CorrespondingPdmRelation?.ToString(true,true));
            return sb.ToString();
        }
        #endregion PDO_NotToolTipRelevant_Overloaded_From_PDMObject



        #region PDO_Reference_to_external_PDMObject_or_list

        private IPdmRel _correspondingPdmRelation;
        public IPdmRel CorrespondingPdmRelation
        {
            get
            {
                // Only logs: a relation that has a class other than "none" but was not retrieved
                // from PDM is still returned.
                if (_correspondingPdmRelation != null  && _correspondingPdmRelation.GetPdmClass()!="none" && !_correspondingPdmRelation.IsRetrievedFromPdm())
                {
                    Message.Log("Relation.CorrespondingPdmRelation (get) -> '" + _correspondingPdmRelation.ToString(true, true) + "' is not from PDM !");
                }
                return _correspondingPdmRelation;
            }
            set
            {
                // As in the getter, a relation not retrieved from PDM is logged but still
                // accepted.
                if (value != null  && value.GetPdmClass() != "none" && !value.IsRetrievedFromPdm())
                {
                    Message.Log("Relation.CorrespondingPdmRelation (set) -> '"+value.ToString(true, true)+"' is not from PDM !");
                }
                // Logs when a relation retrieved from PDM replaces one that was not.
                if (value != null && _correspondingPdmRelation != null && value.IsRetrievedFromPdm() && !_correspondingPdmRelation.IsRetrievedFromPdm())
                {
                    Message.Log("Item.CorrespondingPdmRelation (set) -> replacing '" + _correspondingPdmRelation.ToString(true, true) + "' with '" + value.ToString(true, true) + "'");
                }
                _correspondingPdmRelation = value;
                if (_correspondingPdmRelation != null)
                {
                    if (_correspondingPdmRelation.GetLeftObject() == null)
                    {
                        LeftItem = new Item(default, default, default, _correspondingPdmRelation.GetLeftObject(), "/CAD/Mechanical/Part", null, true);                        
                    }                    
                    if (_correspondingPdmRelation.GetRightObject(ExpandMode.asOpenedinCAD) == null)
                    {
                        RightItem = new Item(default, default, default, _correspondingPdmRelation.GetRightObject(ExpandMode.asOpenedinCAD), "/CAD/Mechanical/Part", null, true);                        
                    }
                }                
                // The same value is also stored in _correspondingPdmNode, so after each set both
                // references point to the same relation object.
                _correspondingPdmNode = value;
            }
        }

        public bool IsValid()
        {
            // Becomes false after FromXML fails to find its OBID in the PDM graph, because that
            // path assigns null.
            return CorrespondingPdmRelation != null;
        }


        #endregion PDO_Reference_to_external_PDMObject_or_list

        #region PDO_Properties (auto)

        public Item LeftItem { get; set; }

        public Item RightItem { get; set; }

        public string LeftID
        {
            // The setter writes only "LeftIdName". The getter prefers that attribute when it
            // exists and is non-empty, and otherwise falls back to "source_id". Example: with only
            // source_id = "A1" it returns "A1"; after LeftID = "B2" it returns "B2".
            set { SetPdmAttribute("LeftIdName", value); }
            get
            {
                {
                    string defaultAttrName = "source_id";
                    string preferedAttrName = "LeftIdName";
                    if (PDMAttributes.ContainsKey(preferedAttrName) && !PDMAttributes[preferedAttrName].Equals(""))
                        return GetPdmAttribute(preferedAttrName);
                    return GetPdmAttribute(defaultAttrName);
                }
            }
        }

        public string RightID
        {
            // Same scheme as LeftID, using "RightIdName" with "related_id" as the fallback.
            set { SetPdmAttribute("RightIdName", value); }
            get
            {
                {
                    string defaultAttrName = "related_id";
                    string preferedAttrName = "RightIdName";
                    if (PDMAttributes.ContainsKey(preferedAttrName) && !PDMAttributes[preferedAttrName].Equals(""))
                        return GetPdmAttribute(preferedAttrName);
                    return GetPdmAttribute(defaultAttrName);
                }
            }
        }

        public string LeftType
        {
            set { SetPdmAttribute("Class1", value); }
            get { return GetPdmAttribute("Class1"); }
        }

        public bool NotLoadedFromPDM
        {
            get; set;
        }

        public string RightType
        {
            set { SetPdmAttribute("Class2", value); }
            get { return GetPdmAttribute("Class2"); }
        }

        public string LeftOBID
        {
            // "Left" and "Right" hold OBIDs; InitFromLeftAndRightItem sets them only for items
            // that already exist on the server.
            set { SetPdmAttribute("Left", value); }
            get { return GetPdmAttribute("Left"); }
        }

        public string RightOBID
        {
            set { SetPdmAttribute("Right", value); }
            get { return GetPdmAttribute("Right"); }
        }

        public bool IsCADStructureRelation
        {
            // This is an exact match on the class, while IsPartBomRelation checks only the prefix,
            // so any class that starts with "Part BOM" counts as a part BOM.
            get { return this.Class.Equals("/CAD Structure/Structure") ? true : false; }
        }

        public bool IsPartBomRelation
        {
            get { return this.Class.StartsWith("Part BOM") ? true : false; }
        }

        public string IsExpandedAsCurrent
        {
            // Returns the raw attribute text, not a bool.
            get { return GetPdmAttribute("is_current", "-1"); }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="o"></param>
        protected override void FromXML(XElement o)
        {
            // Scans every descendant "a" element. Each one whose name is OBID is looked up in the
            // PDM graph, so with several OBID elements the last one decides. If no OBID element is
            // present, the relation and items stay untouched.
            foreach (XElement el in o.Descendants("a"))
            {
                if ((string)el.Attribute("name")=="OBID")
                {
                    IPdmRel pdmTestRel = PdmGraphFactory.GetPdmGraph().GetRelationFromKey((string)el);
                    if (pdmTestRel !=null)
                    {
                        CorrespondingPdmRelation = pdmTestRel;
                        // The items are built after the property setter, so they replace any
                        // placeholders the setter created.
                        LeftItem = new Item(default, default, default, CorrespondingPdmRelation.GetLeftObject(), "/CAD/Mechanical/Part", null, true);
                        RightItem = new Item(default, default, default, CorrespondingPdmRelation.GetRightObject(ExpandMode.asOpenedinCAD), "/CAD/Mechanical/Part", null, true);
                        Message.Log("Relation.FromXML -> valid");
                    }
                    else
                    {
                        CorrespondingPdmRelation = null;
                        Message.Log("Relation.FromXML -> not valid!");
                    }
                }
            }
        }
        #endregion PDO_FromXML

        #region PDO_StandardActors
        /// <summary>
        /// Returns "r"-element that contains infos about relation instances
        /// </summary>
        public XElement GetModifiedCadInstanceXml()
        {
            XElement rel_r = null;
            
            // Returns null unless the last comparison found modified instances.
            // CompareCadInstancesWithOtherPdmInstances must run first for this to reflect current
            // data.
            if (InstCompOtherRel.ContainsModifiedInstances())
            {
                // create new XML tag "r" that represents the PDM info of the current relation from CAD point of view window
                rel_r = new XElement("r",
                    new XElement("a", new XAttribute("name", "Class"), this.Class),
                    new XElement("a", new XAttribute("name", "OBID"), this.OBID),
                    new XElement("a", new XAttribute("name", "Left"), this.LeftOBID),
                    new XElement("a", new XAttribute("name", "Right"), this.RightOBID),
                    new XElement("a", new XAttribute("name", "Class1"), this.LeftItem.Class),
                    new XElement("a", new XAttribute("name", "Class2"), this.RightItem.Class),
                    new XElement("a", new XAttribute("name", "NodeType"), "RELATION")                       
                    );


                XElement cadMatrixElement, cadPropertiesElement;
                // The matrix element and the properties element are appended after the "a"
                // children, in that order.
                InstCompOtherRel.GetModifiedCadInstancesInfo(out cadMatrixElement, out cadPropertiesElement);

                rel_r.Add(cadMatrixElement);
                rel_r.Add(cadPropertiesElement);
            }
            return rel_r;
        }

        /// <summary>
        /// gets instance count based on attribute "CadInstanceNames". If that attribute is not available it's 1 instance
        /// </summary>
        /// <returns></returns>
        public int GetInstanceCount()
        {
            // Counts closing braces. Example: for "{a}{b}", searching from 1 finds 2, from 3 finds
            // 5, and from 6 finds nothing, so the count is 2. Each search starts at pos + 1, so a
            // brace at index 0 is not counted. An empty string or one without braces counts 0 and
            // is reported as 1.
            string insNames = GetPwbInfoAttribute("CadInstanceNames");
            int returnVal = 0;
            int pos       = 0;
            while (pos >= 0 && insNames.Length > pos)
            {
                pos = insNames.IndexOf("}", pos + 1);
                if (pos > 0)
                {
                    returnVal++;
                }
            }
            if (returnVal == 0)
            {
                returnVal = 1;
            }
            return returnVal;
        }

        /// <summary>
        /// gets instance count based on attribute "OrigCadInstanceNames".
        /// </summary>
        /// <returns></returns>
        public int GetOrigInstanceCount()
        {
            // Same brace count as GetInstanceCount but without the minimum, so a string without
            // braces returns 0.
            string insNames = GetPwbInfoAttribute("OrigCadInstanceNames");
            int returnVal = 0;
            int pos = 0;
            while (pos >= 0 && insNames.Length > pos)
            {
                pos = insNames.IndexOf("}", pos + 1);
                if (pos > 0)
                {
                    returnVal++;
                }
            }
            return returnVal;
        }

        public Dictionary<string, ICadInstanceNode> GetCadChildInstances(bool alwaysRetrieveCurrentValue = false)
        {
            // Throws when the right item has no number, and returns an empty dictionary when the
            // left item has no CAD reference node.
            if (string.IsNullOrEmpty(this.RightItem.ItemNumber))
            {
                throw new PwbException("Relation.GetCadChildInstances -> RightItem.ItemNumber is ''!");
            }

            if (this.LeftItem.CorrespondingCadRefNode == null)
            {                
                return new Dictionary<string, ICadInstanceNode>();
            }


            string refName = RightItem.BaseFilename;

            // When an auto-naming rule is configured and the right item has an OBID, a non-empty
            // name stored by the link container for that OBID replaces BaseFilename as the
            // reference name.
            if (!string.IsNullOrEmpty(Settings.Instance.AutoNameRule) && RightItem.PDMAttributes.ContainsKey("OBID"))
            {
                string pdmName = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetNameForPdmObjectKey(RightItem.PDMAttributes["OBID"]);
                if (pdmName != null && pdmName.Count() > 0)
                {
                    refName = pdmName;
                }
            }

            var childInstanceDict = LeftItem.CorrespondingCadRefNode.GetChildInstanceNodes(refName, alwaysRetrieveCurrentValue);

            if (childInstanceDict.Count()==0)
            {
                return new Dictionary<string, ICadInstanceNode>();
            }

            // The reference node returns groups of instances per reference name. No group gives an
            // empty dictionary and more than one group throws; otherwise the instances of the
            // single group are returned.
            if (childInstanceDict.Count()>1)
            {
                throw new PwbException("Relation.GetCadChildInstances -> childInstanceDict.Count == " + childInstanceDict.Count + " > 1 !");
            }        

            KeyValuePair<string, Dictionary<string, ICadInstanceNode>> kvpair = childInstanceDict.First();

            Message.Log("Relation.GetCadChildInstances -> found direct child nodes for child reference '" + RightItem.ItemNumber + "'/'" + kvpair.Key + "'");

            return kvpair.Value;
        }

        public Dictionary<string, IPdmInstance> GetPdmChildInstances()
        {
            // No relation yields an empty dictionary, not null.
            if (CorrespondingPdmRelation == null)
            {
                return new Dictionary<string, IPdmInstance>();
            }
            return CorrespondingPdmRelation.GetInstances();
        }
        
        public void CompareCadInstancesWithOtherPdmInstances(Relation otherRelation)
        {
            // The CAD side comes from this relation and the PDM side from otherRelation, which is
            // stored in the result for later use.
            InstCompOtherRel = InstanceComparisonInfo.CompareCadAndPdmInstances(GetCadChildInstances(), otherRelation.GetPdmChildInstances());
            InstCompOtherRel.OtherRelation = otherRelation;
        }

        public HashSet<string> GetNamesOfDeletedCadInstances()
        {
            var cadInstances = GetCadChildInstances();
            var pdmInstances = GetPdmChildInstances();
            // Removes each PDM instance whose key matches a CAD instance and whose original name
            // equals that key. The remaining entries are returned by original name. Example: CAD
            // {A, B} and PDM {A with original A, C with original C} give {C}; a PDM entry keyed B
            // with original name X stays and returns X.
            foreach(string cadInstName in cadInstances.Keys)
            {
                if (pdmInstances.ContainsKey(cadInstName) && pdmInstances[cadInstName].GetOriginalName().Equals(cadInstName))
                    pdmInstances.Remove(cadInstName);
            }

            HashSet<string> returnVal = new HashSet<string>();

            foreach(IPdmInstance pdmInst in pdmInstances.Values)
            {
                returnVal.Add(pdmInst.GetOriginalName());
            }

            return returnVal;
        }


        #endregion PDO_StandardActors
    }
}
