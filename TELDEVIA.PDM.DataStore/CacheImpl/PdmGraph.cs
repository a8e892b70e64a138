/*
 * Holds an in-memory graph of PDM objects and relations, each kept in a dictionary under its key,
 * and merges PDM response XML into it. UpdateFromResponseXml reads the first function element,
 * turns each o element with a non-empty OBID into an object and each r element into a relation,
 * and either adds each one or folds its values into the stored instance with the same key. A
 * relation is stored only when its left object and the right object from its last expand are
 * already in the graph, so objects are processed before relations. The creation methods hand out
 * sequential keys from a per-instance counter, and before making a new object they first check the
 * CAD link container, then the graph, then the factory's temporary object map. Deleting an object
 * or relation first removes the references held by linked objects, then the dictionary entry, then
 * the CAD links, and finally sets the caller's reference to null.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TELDEVIA.PDM.DataStore;


namespace TELDEVIA.PDM.DataStore.CacheImpl
{
    // a PDM graph consisting of all PDM objects (PdmObjects, PdmRelations, PdmObjAttributes etc)
    internal class PdmGraph : ICache, IPdmGraph
    {
        // the index for key of the PDM objects and PDM relations   
        private int _currentKeyIndex;

        // pdm objects
        private Dictionary<string, IPdmObj> PdmObjects { get; set; } = new Dictionary<string, IPdmObj>();

        // relations
        private Dictionary<string, IPdmRel> PdmRelations { get; set; } = new Dictionary<string, IPdmRel>();

        // inits the PDM graph (collection of PdmObjects and PdmRelations)
        public PdmGraph()
        {
            // Each new graph takes the next value of the static counter, so the first graph in the
            // process gets index 1 and the second gets 2; the index appears only in log output
            // through GetInfo.
            GraphIndex = ++CurrentGraphIndex;
            Message.Log("PdmGraph.PdmGraph -> info: " + GetInfo());
        }

        /// <summary>
        /// Builds the short summary used in log lines, for example "index:1 objs:0 rels:0" right
        /// after construction, because both dictionaries start empty.
        /// </summary>
        private string GetInfo()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("index:" + GraphIndex);
            sb.Append(" objs:" + PdmObjects.Count);
            sb.Append(" rels:" + PdmRelations.Count);
            return sb.ToString();
        }

        // how many "messages" to the PDM?
        public int CurrentActionIndex { get; set; }
        /// <summary>
        /// Per-instance number copied from CurrentGraphIndex at construction; it is only used to
        /// tell graphs apart in GetInfo.
        /// </summary>
        private int GraphIndex {get; set;}
        /// <summary>
        /// Static, so it is shared by every PdmGraph and counts how many have been constructed.
        /// </summary>
        private static int CurrentGraphIndex {get; set;}

        // processes a response file
        public void UpdateFromResponseFile(string responseFilePath, // for example the CAD properties or structure
            Dictionary<string, IPdmObj> newPdmObjs = null,
            Dictionary<string, IPdmRel> newPdmRels = null)
        {
            // Checked first so that a missing path fails with a FileNotFoundException that names
            // the path.
            if (!File.Exists(responseFilePath))
            {
                throw new FileNotFoundException("The file '" + responseFilePath + "' does not exist!");
            }

            var xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.Load(responseFilePath);

            // The whole file is read into memory and parsed as an XElement tree, which is the form
            // UpdateFromResponseXml walks.
            var xmlMemoryStream = new MemoryStream(File.ReadAllBytes(responseFilePath));
            var xmlDocTemp = XElement.Load(xmlMemoryStream);

            // fromCAD keeps its default of true here. The caller's dictionaries, if given, receive
            // the objects and relations touched by this response.
            UpdateFromResponseXml(xmlDocTemp, newPdmObjs, newPdmRels);
        }

        // processes a response file
        public void UpdateFromResponseXml(XElement responseXmlElem, // for example the CAD properties or structure
            Dictionary<string, IPdmObj> newPdmObjs = null,
            Dictionary<string, IPdmRel> newPdmRels = null, bool fromCAD = true)
        {

            // Only the first function element anywhere in the response is used, and First throws
            // InvalidOperationException when there is none. All o and r lookups below are limited
            // to this element.
            XElement functionElem = responseXmlElem.Descendants("function").Select(el => el).First();

            // A missing name attribute makes Attribute return null and Value throw. The name later
            // decides in AddNewRelationToDictionary whether checkOut/checkIn handling applies.
            string functionName = functionElem.Attribute("name").Value;
            // The pre-increment makes CurrentActionIndex count processed responses: the first
            // response stamps its nodes with 1, the next with 2, and so on.
            Message.Log("PdmGraph.UpdateFromResponseXml -> functionName" + functionName + ", action index: " + ++CurrentActionIndex);

            // create local dictionaries to indentify new objects/relations
            var localNewPdmObjs = new Dictionary<string, IPdmObj>();

            // add the element nodes
            foreach (var objElem in functionElem.Descendants("o"))
            {
                // An o element becomes an object only if it has a child a element whose name
                // attribute is OBID and whose text is non-empty. Any other o element is skipped,
                // so a relation pointing to it will later fail the left/right lookup and not be
                // added.
                if (objElem.Descendants("a").Any(attr => (string)attr.Attribute("name") == "OBID" && (attr.Value != "")))
                {
                    // for example CREATE -> new object 
                    IPdmObj pdmObjOnNewNode = new PdmObj(this, "none");
                    // The object is filled from the element and stamped with the current action
                    // index before its key is used below. "none" is only its starting type.
                    pdmObjOnNewNode.FromXml(objElem, CurrentActionIndex);
                    // add object (or if already available, reuse existing object)
                    pdmObjOnNewNode = AddNewObjectToDictionary(pdmObjOnNewNode);

                    // dictionary of new objects
                    if (newPdmObjs != null)
                    {
                        // newPdmObjs belongs to the caller and may already hold entries from
                        // earlier calls. A duplicate key is only logged, and the first instance
                        // stays.
                        if (!newPdmObjs.ContainsKey(pdmObjOnNewNode.GetKey()))
                        {
                            newPdmObjs.Add(pdmObjOnNewNode.GetKey(), pdmObjOnNewNode);
                        }
                        else
                        {
                            Message.Log("PdmGraph.UpdateFromResponseXml -> newPdmObjs: key '" + pdmObjOnNewNode.GetKey() + "' already exists !");
                        }
                    }

                    // local dictionary of new objects
                    if (localNewPdmObjs != null)
                    {
                        // localNewPdmObjs is created above and so is never null here. It collects
                        // only this response's objects for the PwbSupersedes pass at the end.
                        if (!localNewPdmObjs.ContainsKey(pdmObjOnNewNode.GetKey()))
                        {
                            localNewPdmObjs.Add(pdmObjOnNewNode.GetKey(), pdmObjOnNewNode);
                        }
                        else
                        {
                            Message.Log("PdmGraph.UpdateFromResponseXml -> localNewPdmObjs: key '" + pdmObjOnNewNode.GetKey() + "' already exists !");
                        }
                    }
                }
            }

            // dictionary for new relations
            var localNewPdmRels = new Dictionary<string, IPdmRel>();

            // add the relation nodes
            foreach (var relElem in functionElem.Descendants("r"))
            {
                // Every r element is parsed into a fresh relation; unlike objects, there is no
                // OBID filter.
                IPdmRel pdmRelOnNewNode = new PdmRel("none");
                pdmRelOnNewNode.FromXml(relElem, CurrentActionIndex);

                // The key is taken before the add so the "did not add" log below can still name
                // the relation when the add returns null.
                string relKey = pdmRelOnNewNode.GetKey();
                // add relation (or if already available, reuse existing relation)

                IPdmObj leftObject;
                Dictionary<ExpandMode, IPdmObj> rightObject;

                // Returns the relation that PdmRelations holds after the merge. That is the new
                // node itself when its key was unknown, or otherwise the stored relation with the
                // new values copied in. It returns null when a needed left or right object is
                // missing, and leftObject and rightObject are null in that case.
                var pdmRelOnOldNode = AddNewRelationToDictionary(pdmRelOnNewNode, fromCAD, functionName.ToString(), out leftObject, out rightObject);

                if (pdmRelOnOldNode != null)
                {
                    // set the related objects for every expand mode that was resolved
                    foreach (var item in rightObject)
                    {
                        // Applies each resolved right object to the stored relation under its
                        // expand mode, passing the same two true flags for every mode.
                        pdmRelOnOldNode.SetRelatedObjects(leftObject, item.Value, item.Key, true, true);
                    }

                    Message.Log("PdmGraph.UpdateFromResponseXml -> setting related objects:\n" +
                        "[" + leftObject.ToString(false) + "]\n" +
                        "[" + pdmRelOnOldNode.ToString(true, true) + "]\n" +
                        "[" + rightObject.ToString() + "]");


                    // check if new relation still points to same objects (do not replace right objects
                    // of an old relation by the left/right object ofa new one !!)
                    if (pdmRelOnOldNode.GetLeftObject().GetKey() != pdmRelOnOldNode.GetLeftObjectKey())
                    {
                        // After the related objects are set, the relation's left object must still
                        // carry the key the relation records as its left key. A mismatch aborts
                        // the whole update with a PwbException; objects and relations merged
                        // earlier in this call stay in the graph.
                        throw new PwbException("PdmGraph.UpdateFromResponseXml -> inconsistency in left relation object");
                    }
                    foreach (var rightOb in pdmRelOnOldNode.GetRightObjects())
                    {
                        // The same check for each expand mode on the right side: the right
                        // object's key must equal the stored right key for that mode.
                        if (rightOb.Value.GetKey() != pdmRelOnOldNode.GetRightObjectKey(rightOb.Key))
                        {
                            throw new PwbException("PdmGraph.UpdateFromResponseXml -> inconsistency in right relation object");
                        }
                    }

                    // Unlike objects, a relation already present in the caller's dictionary is
                    // skipped without a log line.
                    if (newPdmRels != null)
                    {
                        if (!newPdmRels.ContainsKey(pdmRelOnOldNode.GetKey()))
                        {
                            newPdmRels.Add(pdmRelOnOldNode.GetKey(), pdmRelOnOldNode);
                        }
                    }

                    if (localNewPdmRels != null)
                    {
                        if (!localNewPdmRels.ContainsKey(pdmRelOnOldNode.GetKey()))
                        {
                            localNewPdmRels.Add(pdmRelOnOldNode.GetKey(), pdmRelOnOldNode);
                        }
                    }
                }
                else
                {
                    Message.Log("PdmGraph.UpdateFromResponseXml -> did not add relation '" + relKey + "'");
                }
            }

            // reset and check PwbSupersedes
            string strPwbSupersedes = "PwbSupersedes";
            // Runs after all objects and relations of the response are merged. Any new object with
            // a non-empty PwbSupersedes info attribute gets the CAD link to the superseded key
            // moved to its own key. Example: value "42" on the object with key "57" leads to
            // ChangeLinkToPdmObject("42", "57").
            foreach (var elem in localNewPdmObjs)
            {
                var pdmObj = elem.Value;

                // A missing attribute and an empty value are treated the same way, and neither
                // moves a link.
                string strPwbSupersedesValue = "";
                if (pdmObj.PwbInfoAttr.ContainsKey(strPwbSupersedes))
                {
                    strPwbSupersedesValue = pdmObj.PwbInfoAttr[strPwbSupersedes];
                }

                if (strPwbSupersedesValue != "")
                {
                    string strPartNewPdmOBID = pdmObj.GetKey();

                    CadPdmLinkContainerFactory.GetCadPdmLinkContainer().ChangeLinkToPdmObject(strPwbSupersedesValue, strPartNewPdmOBID);
                }
            }

            // The same pass for relations. The relation class is passed along with both keys so
            // the link container can relink to the relation.
            foreach (var elem in localNewPdmRels)
            {
                var pdmRel = elem.Value;

                string strPwbSupersedesValue = "";
                if (pdmRel.PwbInfoAttr.ContainsKey(strPwbSupersedes))
                {
                    strPwbSupersedesValue = pdmRel.PwbInfoAttr[strPwbSupersedes];
                }

                if (strPwbSupersedesValue != "")
                {
                    string strPartNewPdmOBID = pdmRel.GetKey();

                    CadPdmLinkContainerFactory.GetCadPdmLinkContainer().ChangeLinkToPdmRelation(strPwbSupersedesValue, strPartNewPdmOBID, pdmRel.GetClass());
                }
            }

            // The closing summary shows the object and relation counts after the merge, for
            // comparison with the one logged at construction.
            Message.Log("PdmGraph.UpdateFromResponseXml -> (end) info: " + GetInfo());
        }

        /// <summary>
        /// Returns the instance the graph keeps. If the key is unknown, that is the new object.
        /// Otherwise it is the stored object, after the new node's action index and attributes were
        /// moved onto it. The caller then drops the parsed node, so existing references to the
        /// stored object stay valid.
        /// </summary>
        private IPdmObj AddNewObjectToDictionary(IPdmObj pdmObjOnNewNode)
        {
            if (!PdmObjects.ContainsKey(pdmObjOnNewNode.GetKey()))
            {
                PdmObjects.Add(pdmObjOnNewNode.GetKey(), pdmObjOnNewNode);
                return pdmObjOnNewNode;
            } 
            else
            {
                var alreadyExistingPdmObj = PdmObjects[pdmObjOnNewNode.GetKey()];
                CopyPdmNodeValues(pdmObjOnNewNode, alreadyExistingPdmObj);
                return alreadyExistingPdmObj;
            }
        }

        /// <summary>
        /// Folds a freshly parsed node into the stored one. The action index is updated, and both
        /// attribute dictionaries are assigned from the new node here, not merged key by key.
        /// </summary>
        private static void CopyPdmNodeValues(IPdmNode pdmNodeOnNewNode, IPdmNode pdmNodeOnOldNode)
        {
            // update action index number
            pdmNodeOnOldNode.UpdateActionIndex(pdmNodeOnNewNode.LastUpdatedOnActionIndex());

            // update attributes
            pdmNodeOnOldNode.PdmAttr = pdmNodeOnNewNode.PdmAttr;
            pdmNodeOnOldNode.PwbInfoAttr = pdmNodeOnNewNode.PwbInfoAttr;

            // copy right object keys from old rel node to new rel node (since they're not 
            // evaluated when file is opened without BOM info)
            try
            {
                // Only runs for relation pairs, since the as-casts give null for anything else.
                // Any exception while copying keys is swallowed, so the attribute assignment above
                // still stands.
                var oldRel = pdmNodeOnOldNode as IPdmRel;
                var newRel = pdmNodeOnNewNode as IPdmRel;
                if (oldRel != null && newRel != null)
                {
                    CopyRightIDs(newRel, oldRel);
                }

            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Copies the right-object key of all four expand modes from the stored relation onto the
        /// parsed one. Note the direction: the parsed node receives the stored keys.
        /// </summary>
        private static void CopyRightIDs(IPdmRel pdmRelOnNewRel, IPdmRel pdmRelOnOldRel)
        {
            pdmRelOnNewRel.SetRightObjectKey(pdmRelOnOldRel.GetRightObjectKey(ExpandMode.asOpenedinCAD), ExpandMode.asOpenedinCAD);
            pdmRelOnNewRel.SetRightObjectKey(pdmRelOnOldRel.GetRightObjectKey(ExpandMode.Current), ExpandMode.Current);
            pdmRelOnNewRel.SetRightObjectKey(pdmRelOnOldRel.GetRightObjectKey(ExpandMode.AsSaved), ExpandMode.AsSaved);
            pdmRelOnNewRel.SetRightObjectKey(pdmRelOnOldRel.GetRightObjectKey(ExpandMode.Released), ExpandMode.Released);
        }

        /// <summary>
        /// Overload that reads the key from the relation itself before delegating.
        /// </summary>
        private IPdmRel AddNewRelationToDictionary(IPdmRel pdmRelOnNewNode, bool fromCAD, string functionName, out IPdmObj leftPdmObject, out Dictionary<ExpandMode, IPdmObj> rightPdmObject)
        {
            string keyNewRel = pdmRelOnNewNode.GetKey();
            return AddNewRelationToDictionary(pdmRelOnNewNode, out leftPdmObject, out rightPdmObject, keyNewRel, fromCAD, functionName);
        }

        /// <summary>
        /// Equals is case-sensitive, so allowAssembleNew is true only for the exact names
        /// "checkOut" and "checkIn"; the flag is passed on to UpdateRightObjectsFromPDMAttr.
        /// </summary>
        private IPdmRel AddNewRelationToDictionary(IPdmRel pdmRelOnNewNode, out IPdmObj leftPdmObject, out Dictionary<ExpandMode, IPdmObj> rightPdmObjects, string key, bool fromCAD, string functionName)
        {
            rightPdmObjects = new Dictionary<ExpandMode, IPdmObj>();
            bool allowAssembleNew = false;
            if (functionName.Equals("checkOut") || functionName.Equals("checkIn")) {
                allowAssembleNew = true;
            }
            // For a new key, the relation is stored only if its left object is in PdmObjects and
            // so is the right object from its last expand. This is why UpdateFromResponseXml adds
            // all objects before any relation.
            if (!PdmRelations.ContainsKey(key))
            {
                // new relation on new node
                if (!PdmObjects.ContainsKey(pdmRelOnNewNode.GetLeftObjectKey()))
                {
                    Message.Log("PdmGraph.AddNewRelationToDictionary -> cannot add relation '" + pdmRelOnNewNode.ToString(true, true) + "' because its left object (key '" + pdmRelOnNewNode.GetLeftObjectKey() + "') does not exist !");
                    leftPdmObject = null;
                    rightPdmObjects = null;
                    return null;
                }
                else
                {
                    leftPdmObject = PdmObjects[pdmRelOnNewNode.GetLeftObjectKey()];

                    // The right key from the last expand decides whether the relation can be
                    // added; the failure log reports the Current key instead.
                    if (PdmObjects.ContainsKey(pdmRelOnNewNode.GetRightObjectKeyFromLastExpand()))
                    {
                        rightPdmObjects = pdmRelOnNewNode.UpdateRightObjectsFromPDMAttr(fromCAD, allowAssembleNew);
                    }
                    else
                    {
                        Message.Log("PdmGraph.AddNewRelationToDictionary -> cannot add relation '" + pdmRelOnNewNode.ToString(true, true) + "' because its right object (key '" + pdmRelOnNewNode.GetRightObjectKey(ExpandMode.Current) + "') does not exist !");
                        leftPdmObject = null;
                        rightPdmObjects = null;
                        return null;
                    }

                    // The relation is added only after both ends resolved, and the new node itself
                    // is what is returned at the end.
                    PdmRelations.Add(key, pdmRelOnNewNode);
                }
            }
            else
            {
                // relation already exists
                var pdmRelOnOldRel = PdmRelations[key];
                string leftKeyNew = pdmRelOnNewNode.GetLeftObjectKey();
                string leftPdmObjNew = "";
                string leftKeyOld = pdmRelOnOldRel.GetLeftObjectKey();
                string leftPdmObjOld = pdmRelOnOldRel.GetLeftObject().GetKey();
                string rightKeyNew = pdmRelOnNewNode.GetRightObjectKey(ExpandMode.asOpenedinCAD);
                string rightPdmObjNew = "";
                string rightKeyOld = pdmRelOnOldRel.GetRightObjectKey(ExpandMode.asOpenedinCAD);

                // These log lines print the left and right keys of the incoming and the stored
                // relation side by side, to trace a merge.
                Message.Log("PdmGraph.AddNewRelationToDictionary -> ");
                Message.Log("left:'" + leftKeyNew + "'/'" + leftPdmObjNew + "'/'" + leftKeyOld + "'/'" + leftPdmObjOld + "'");
                Message.Log("right:'" + rightKeyNew + "'/'" + rightPdmObjNew + "'/'" + rightKeyOld + "'");

                // use old relation's left object
                leftPdmObject = pdmRelOnOldRel.GetLeftObject();
                // The stored right objects per expand mode, used to fill modes that the incoming
                // relation does not resolve.
                var rightPdmObject = pdmRelOnOldRel.GetRightObjects();


                // Even for a known relation, the right object from the incoming node's last expand
                // must already be in the graph; otherwise nothing is merged and null is returned.
                if (PdmObjects.ContainsKey(pdmRelOnNewNode.GetRightObjectKeyFromLastExpand()))
                {
                    rightPdmObjects = pdmRelOnNewNode.UpdateRightObjectsFromPDMAttr(fromCAD, allowAssembleNew);
                    // Modes not resolved from the new PDM attributes keep the stored right object.
                    // Example: the response resolves only asOpenedinCAD, and the stored relation
                    // also has Current and Released, so the result holds all three modes.
                    if (!rightPdmObjects.ContainsKey(ExpandMode.Current) && rightPdmObject.ContainsKey(ExpandMode.Current))
                    {
                        rightPdmObjects.Add(ExpandMode.Current, rightPdmObject[ExpandMode.Current]);
                    }
                    if (!rightPdmObjects.ContainsKey(ExpandMode.Released) && rightPdmObject.ContainsKey(ExpandMode.Released))
                    {
                        rightPdmObjects.Add(ExpandMode.Released, rightPdmObject[ExpandMode.Released]);
                    }
                    if (!rightPdmObjects.ContainsKey(ExpandMode.AsSaved) && rightPdmObject.ContainsKey(ExpandMode.AsSaved))
                    {
                        rightPdmObjects.Add(ExpandMode.AsSaved, rightPdmObject[ExpandMode.AsSaved]);
                    }
                    if (!rightPdmObjects.ContainsKey(ExpandMode.asOpenedinCAD) && rightPdmObject.ContainsKey(ExpandMode.asOpenedinCAD))
                    {
                        rightPdmObjects.Add(ExpandMode.asOpenedinCAD, rightPdmObject[ExpandMode.asOpenedinCAD]);
                    }
                }
                else
                {

                    Message.Log("PdmGraph.AddNewRelationToDictionary -> cannot add relation '" + pdmRelOnNewNode.ToString(true, true) + "' because its right object (key '" + pdmRelOnNewNode.GetRightObjectKey(ExpandMode.Current) + "') does not exist !");
                    leftPdmObject = null;
                    rightPdmObjects = null;
                    return null;
                }

                // Values are copied into the stored relation only after the right objects were
                // worked out from the incoming node. The stored instance is returned, so there is
                // one relation object per key.
                CopyPdmNodeValues(pdmRelOnNewNode, pdmRelOnOldRel);
                return pdmRelOnOldRel;
            }

            return pdmRelOnNewNode;
        }

        // creates a PDM object
        public IPdmObj CreateNewObject(string itemNumber, string typeName = "none", string key = null)
        {
            // Lookups happen only for a real item number. A null or "*" item number goes straight
            // to creating a new object of the given type.
            if (itemNumber != null && !itemNumber.Equals("*"))
            {
                // check if there could already be a ItemMaster/Part living in the runtime cache and Database
                string version = null;
                // The version is the text before the first slash found from index 1 onward. For
                // "/CAD/Mechanical/Part" the search skips the leading slash, finds one at index 4
                // and yields "/CAD". For "none" no slash is found, so the version stays null.
                if (typeName != null && typeName.Length > 1)
                {
                    int indVers = typeName.IndexOf("/", 1);
                    if (indVers > 0)
                    {
                        version = typeName.Substring(0, indVers);
                    }
                }
                // First source: the CAD link container, asked with the item number and that
                // prefix. A hit is returned as is.
                IPdmObj pdmObjFromCache = CadPdmLinkContainerFactory.GetCadPdmLinkContainer(false).GetPdmObject(itemNumber, version);
                if (pdmObjFromCache != null)
                {
                    return pdmObjFromCache;
                }

                var mainAttributesForSearch = new Dictionary<string, string>();
                mainAttributesForSearch.Add("item_number", itemNumber);
                if (key != null)
                {
                    mainAttributesForSearch.Add("OBID", key);
                }
                // The default class is applied after the version was derived, so the graph lookup
                // and temporary key below compare against "/CAD/Mechanical/Part" when none was
                // given.
                if (typeName == "none" || typeName == null)
                {
                    typeName = "/CAD/Mechanical/Part";
                }

                // check if the object in question already exists in the graph
                var itemNrElem = PdmObjects.FirstOrDefault(p => p.Value.PdmAttr.ContainsKey("item_number")
                    && p.Value.PdmAttr["item_number"].Equals(itemNumber)
                    && p.Value.PdmAttr["Class"].Equals(typeName)
                );

                // FirstOrDefault gives a pair with a null Value when nothing matches. A match
                // needs equal item_number and Class, and indexing Class throws
                // KeyNotFoundException for an object that has item_number but no Class.
                if (itemNrElem.Value != null)
                {
                    // found
                    return itemNrElem.Value;
                }

                // Third source: the factory's temporary map, keyed by item number, a slash and the
                // type. Because the type begins with a slash, item "4711" with the default class
                // gives "4711//CAD/Mechanical/Part".
                if (PdmGraphFactory.GetTempPDMObjects().ContainsKey(itemNumber + "/" + typeName))
                {
                    pdmObjFromCache = PdmGraphFactory.GetTempPDMObjects()[itemNumber + "/" + typeName];
                }
                if (pdmObjFromCache != null)
                {
                    return pdmObjFromCache;
                }
            }

            // Reached for null or "*" item numbers and when all three lookups miss.
            IPdmObj newPdmObj = new PdmObj(this, typeName);

            // if not set in the Factory, generate random key
            if (key == null)
            {
                // Keys from CreateKey are "1", "2" and so on per graph; a key passed in is used
                // unchanged.
                key = CreateKey();
            }
            newPdmObj.SetKey(key);

            // Only real item numbers are written into the attributes and remembered in the
            // temporary map, so a later call with the same item number and type finds this object
            // in the third lookup. Add would throw on a key already present; the early return
            // above covers that key whenever it holds an object.
            if (itemNumber != null && !itemNumber.Equals("*"))
            {
                // Remove followed by Add sets the value even when the new object already carries
                // the attribute, where Add alone would throw.
                if (newPdmObj.PdmAttr.ContainsKey("item_number")) { newPdmObj.PdmAttr.Remove("item_number"); }
                newPdmObj.PdmAttr.Add("item_number", itemNumber);

                if (newPdmObj.PwbInfoAttr.ContainsKey("CadPartNumber")) { newPdmObj.PwbInfoAttr.Remove("CadPartNumber"); }
                newPdmObj.PwbInfoAttr.Add("CadPartNumber", itemNumber);

                // remember in case consecutive objects with the same item_number/typeName are to follow
                PdmGraphFactory.GetTempPDMObjects().Add(itemNumber + "/" + typeName, newPdmObj);
            }

            return newPdmObj;
        }

        // creates a PDM relation
        public IPdmRel CreateNewRelation(string typeName, IPdmObj leftObject, IPdmObj rightObject, string key = null)
        {
            IPdmRel newPdmRel = null;

            // if relation already exists (item_number / rev_id), only switch reference to new object  
            if (leftObject.PdmAttr.ContainsKey("item_number") && rightObject.PdmAttr.ContainsKey("item_number"))
            {
                // Reuse is tried only when both ends carry item_number. A relation found by
                // FindRightRelation is returned as is, without any expand-mode changes.
                var existingPdmRel = leftObject.FindRightRelation(rightObject, typeName);
                if (existingPdmRel != null)
                {
                    newPdmRel = existingPdmRel;
                }
            }

            // otherwise create new relation
            if (newPdmRel == null)
            {
                // new relation on new node
                newPdmRel = CreateNewRelation(typeName, key);

                // set relations to right objects for as CAD and Released and AsSaved
                if (rightObject.PdmAttr.ContainsKey("is_current") && rightObject.PdmAttr["is_current"].Equals("1"))
                {
                    // Modes come from the right object's flags: "1" in is_current sets Current and
                    // "1" in is_released sets Released. Other values or missing attributes leave
                    // that mode unset.
                    newPdmRel.SetRelatedObjects(leftObject, rightObject, ExpandMode.Current, false);
                }
                if (rightObject.PdmAttr.ContainsKey("is_released") && rightObject.PdmAttr["is_released"].Equals("1"))
                {
                    newPdmRel.SetRelatedObjects(leftObject, rightObject, ExpandMode.Released, false);
                }
                // AsSaved is set when the right object has no PwbAsSavedID, or the ID equals the
                // relation's asOpenedinCAD right key, and only if the right object came from the
                // PDM.
                if (!rightObject.PwbInfoAttr.ContainsKey("PwbAsSavedID") || rightObject.PwbInfoAttr["PwbAsSavedID"].Equals(newPdmRel.GetRightObjectKey(ExpandMode.asOpenedinCAD)))
                {
                    // only if the right object was retrieved from the PDM
                    if (rightObject.IsRetrievedFromPdm())
                    {
                        newPdmRel.SetRelatedObjects(leftObject, rightObject, ExpandMode.AsSaved, false);
                    }
                }
                // asOpenedinCAD is set only for relations keyed by CreateKey; with an explicit key
                // this mode is left unset here.
                if (key == null)
                {
                    // only when give by GUID from PDM it is clear which one(s) should be set for the asOpenedinCAD instance
                    newPdmRel.SetRelatedObjects(leftObject, rightObject, ExpandMode.asOpenedinCAD, false);
                }
            }
            return newPdmRel;
        }

        /// <summary>
        /// Creates a bare relation of the given type with a given or generated key. No ends are set
        /// and it is not put into PdmRelations.
        /// </summary>
        private IPdmRel CreateNewRelation(string typeName, string key = null)
        {
            IPdmRel newPdmRel = new PdmRel(typeName);

            // if not set in the Factory, generate random key
            if (key == null)
            {
                key = CreateKey();
            }
            newPdmRel.SetKey(key);
            return newPdmRel;
        }

        // returns the PDM object stored in the dictionary
        public IPdmObj GetObjectFromKey(string key)
        {
            // Returns null for an unknown key instead of throwing; a null key makes ContainsKey
            // throw ArgumentNullException.
            IPdmObj pdmObj = null;

            if (PdmObjects.ContainsKey(key))
            {
                pdmObj = PdmObjects[key];
            }

            return pdmObj;
        }

        // returns the PDM relation stored in the dictionary
        public IPdmRel GetRelationFromKey(string key)
        {
            // Same lookup for relations: null for an unknown key.
            IPdmRel pdmRel = null;

            if (PdmRelations.ContainsKey(key))
            {
                pdmRel = PdmRelations[key];
            }

            return pdmRel;
        }

        // deletes a PDM object
        public void DeleteObject(string key)
        {
            // For an unknown key, only a log line is written and nothing else changes.
            var pdmObject = GetObjectFromKey(key);

            if (pdmObject != null)
            {
                DeleteObject(ref pdmObject);
            }
            else
            {
                Message.Log("PdmGraph.DeleteObject -> object with key '" + key + "' not found !");
            }
        }

        // deletes a PDM object
        public void DeleteObject(ref IPdmObj objectToDelete)
        {
            // If the key is not in PdmObjects, nothing happens and the caller's reference stays as
            // it was. Otherwise linked relations are detached first, then the entry is removed,
            // and then the CAD link container drops links for the object itself.
            if (PdmObjects.ContainsKey(objectToDelete.GetKey()))
            {
                Message.Log("PdmGraph.DeleteObject -> before deleting left and right relations:'" + objectToDelete.GetKey() + "'");
                // delete all relation references in the linked left and right objects
                objectToDelete.DeleteLeftAndRightRelations();

                Message.Log("PdmGraph.DeleteObject -> before deleting object:'" + objectToDelete.GetKey() + "'");
                // delete the object from the dictionary
                PdmObjects.Remove(objectToDelete.GetKey());
                Message.Log("PdmGraph.DeleteObject -> done deleting object");

                // delete the links TELDEVIA_PWB_Link/BC_CLS/BC_OBJ of the object, e.g., when used in structure of an openend assembly
                CadPdmLinkContainerFactory.GetCadPdmLinkContainer().RemoveObject(objectToDelete);
                Message.Log("PdmGraph.DeleteObject -> removed related links");

                // destroy this object
                objectToDelete = null;
            }
        }

        // deletes all versions from an object
        public void DeleteAllVersionsFromObject(string key)
        {
            var pdmObjectToDelete = GetObjectFromKey(key);

            if (pdmObjectToDelete != null)
            {
                // collect all objects with the same item number and class
                try
                {
                    // The Where filter runs fully inside the first ToList, so an object without
                    // item_number or Class throws KeyNotFoundException before any deletion. The
                    // catch logs this, and then only the object with the given key is deleted
                    // below.
                    var pdmObjsToDelete = PdmObjects.Where(entry => entry.Value.PdmAttr["item_number"].Equals(pdmObjectToDelete.PdmAttr["item_number"])
                        && entry.Value.PdmAttr["Class"].Equals(pdmObjectToDelete.PdmAttr["Class"]))
                            .ToList() // we need a copy because we are going to modify the original dictionary
                            .Select(entry => entry.Value)
                            .ToList();

                    foreach (var pdmObj in pdmObjsToDelete)
                    {
                        Message.Log("PdmGraph.DeleteAllVersionsFromObject -> delete object with key '" + pdmObj.GetKey());
                        IPdmObj pdmObj2 = pdmObj;
                        // DeleteObject needs a ref variable; the local copy keeps the foreach
                        // variable untouched when DeleteObject sets it to null.
                        DeleteObject(ref pdmObj2);
                    }
                }
                catch (System.Exception)
                {
                    Message.Log("PdmGraph.DeleteAllVersionsFromObject -> failed to delete all versions from object '" + key);
                }

                // The given object is among the matches, so after a successful loop this call
                // finds its key gone and does nothing. When collecting failed, this is the call
                // that deletes it.
                DeleteObject(ref pdmObjectToDelete);
            }
            else
            {
                Message.Log("PdmGraph.DeleteObject -> object with key '" + key + "' not found !");
            }
        }

        // deletes an object with all child objects
        public void DeleteObjectWithAllChildObjects(ref IPdmObj pdmObjectToDelete)
        {
            // A null reference is ignored.
            if (pdmObjectToDelete != null)
            {
                // check bom params
                string bomStruc = "/CAD Structure/Structure";
                // The relation class used to walk the structure depends on the settings: "Part
                // BOM" when the part structure is used, otherwise the CAD structure class.
                if (Settings.Instance.UseBomPartStructure)
                {
                    bomStruc = "Part BOM";
                }
                // add right children recursively
                var childObjectsToDelete = pdmObjectToDelete.GetAllChildItems(bomStruc);

                // the parent object is deleted first, the collected child objects afterwards
                PdmGraphFactory.GetPdmGraph().DeleteObject(ref pdmObjectToDelete);

                // remove all childObjects (with rel.) from cache
                foreach (var rightObject in childObjectsToDelete)
                {
                    // Children are removed by key through the graph from PdmGraphFactory, not
                    // through this instance; a key not found there is only logged.
                    PdmGraphFactory.GetPdmGraph().DeleteObject(rightObject.Value.GetKey());
                }
            }
        }

        // deletes a relation
        public void DeleteRelation(string key)
        {
            // An unknown key is ignored without logging, unlike DeleteObject.
            var pdmRelation = GetRelationFromKey(key);

            if (pdmRelation != null)
            {
                DeleteRelation(ref pdmRelation);
            }
        }

        // deletes a relation
        public void DeleteRelation(ref IPdmRel relationToDelete)
        {
            // A key missing from PdmRelations is only logged, with a message that depends on
            // IsRetrievedFromPdm. Detaching the relation and removing its links still run.
            if (!PdmRelations.ContainsKey(relationToDelete.GetKey()))
            {
                if (relationToDelete.IsRetrievedFromPdm())
                {
                    Message.Log("PdmGraph.DeleteRelation -> relation with key '" + relationToDelete.GetKey() + "' does not exist !");
                }
                else
                {
                    Message.Log("relation with key '" + relationToDelete.GetKey() + "' does not exist, but it was not retrieved from PDM.");
                }
            }

            // delete reference in left object
            relationToDelete.GetLeftObject().RemoveRightRelation(relationToDelete);

            // delete reference in right object
            foreach (var rightObject in relationToDelete.GetRightObjects())
            {
                // Each expand mode's right object drops its left reference to this relation; an
                // object used under several modes gets the call once per mode.
                rightObject.Value.RemoveLeftRelation(relationToDelete);
            }

            // delete relation in cache
            string keyRel = relationToDelete.GetKey();
            // Remove returns false without throwing when the key is already absent.
            PdmRelations.Remove(keyRel);
            Message.Log("PdmGraph.DeleteRelation -> removed relation from cache");

            // delete the link TELDEVIA_PWB_Link of the object, e.g., when used in structure of an openend assembly
            CadPdmLinkContainerFactory.GetCadPdmLinkContainer().RemoveRelation(relationToDelete);
            Message.Log("PdmGraph.DeleteRelation -> removed related links");

            // destroy this relation
            relationToDelete = null;
        }

        // deletes all objects from the cache
        public void DeleteAllObjects()
        {
            Message.Log("PdmGraph.DeleteAllObjects -> delete all objects from PDM Graph");
            // Counts down and always takes the last entry, because each DeleteObject removes one
            // entry from PdmObjects. With 3 objects it deletes ElementAt(2), then ElementAt(1),
            // then ElementAt(0).
            for (int i = PdmObjects.Count; i > 0; i--)
            {
                var pdmObjToDelete = PdmObjects.ElementAt(i - 1).Value;
                DeleteObject(ref pdmObjToDelete);
            }
        }

        // refreshes object dictionary
        public void RefreshObject(ref IPdmObj pdmObject)
        {
            // Only objects from the PDM are swapped for the graph's instance with the same key.
            // The reference becomes null if that key is no longer stored.
            if (pdmObject.IsRetrievedFromPdm())
            {
                string key = pdmObject.GetKey();
                var refreshedObject = GetObjectFromKey(key);

                pdmObject = refreshedObject;
            }
        }

        // refreshes relation dictionary
        public void RefreshRelation(ref IPdmRel pdmRelation)
        {
            // Relations are swapped whatever their origin, and become null when the key is absent.
            var refreshedRelation = GetRelationFromKey(pdmRelation.GetKey());

            pdmRelation = refreshedRelation;
        }

        // returns either null or the fist PDM object containing the attribute with the value
        public IPdmObj GetFirstObjectWithAttributeValue(string attributeName, string attributeValue)
        {
            // Returns the first match in the dictionary's enumeration order; the string comparison
            // is ordinal and case-sensitive.
            foreach (var pdmObject in PdmObjects.Values)
            {
                if (pdmObject.PdmAttr.ContainsKey(attributeName) && pdmObject.PdmAttr[attributeName] == attributeValue)
                {
                    return pdmObject;
                }
            }

            return null;
        }

        // returns either null or the fist PDM object containing the attribute with the value
        public IPdmObj GetFirstObjectWithAttributeValues(Dictionary<string, string> attributes)
        {
            // loop over all existing object in the cache
            foreach (var pdmObject in PdmObjects.Values)
            {
                // An object matches only if it has every given key with an equal value. An empty
                // dictionary matches the first object, and an empty graph gives null.
                bool objFulfillsAllAttributes = true;
                foreach (var attribute in attributes)
                {
                    if (!pdmObject.PdmAttr.ContainsKey(attribute.Key) || !(pdmObject.PdmAttr[attribute.Key] == attribute.Value))
                    {
                        objFulfillsAllAttributes = false;
                    }
                }

                if (objFulfillsAllAttributes)
                {
                    return pdmObject;
                }

            }
            return null;
        }

        // return either null oir the first PDM object with the same filename (full or base)
        public IPdmObj GetFirstObjectWithBasefilename(string filename)
        {
            // loop over all objects
            foreach (var pdmObject in PdmObjects.Values)
            {
                // only for CAD objects
                if (pdmObject.GetPdmClass().StartsWith("/CAD"))
                {
                    // finally also compare to imported filename, because it could have changed():
                    // so that it does no longer exist as BaseFilename   
                    if (pdmObject.BaseFilename.Equals(filename) || pdmObject.ImportedFilename.Equals(filename))
                    {
                        return pdmObject;
                    }
                }
            }

            return null;
        }

        // deletes all objects from the graph
        public void Clear()
        {
            // Only the two dictionaries are emptied. The key counter, the action index and the
            // link container are untouched, so keys created after a Clear continue from the last
            // value.
            PdmRelations.Clear();
            PdmObjects.Clear();
        }

        // removes all objects from the graph that were not retrieved from the PDM
        public void RemoveTempItems()
        {
            // Iterates a snapshot list so entries can be removed during the loop. Only objects are
            // filtered; PdmRelations is left as it is.
            var itemsToRemove = PdmObjects.Values.ToList();
            foreach (var item in itemsToRemove)
            {
                if (!item.IsRetrievedFromPdm()) {
                    PdmObjects.Remove(item.GetKey());
                }
            }
        }

        // prints out the contents
        public void PrintContent()
        {
            // Log dump: each key, then its PdmAttr entries indented by one tab and its PwbInfoAttr
            // entries by two, first for objects and then for relations.
            Message.Log("PdmGraph.PrintContent -> begin (objects)");
            foreach (var entry in PdmObjects)
            {
                Message.Log("'" + entry.Key + "' ->");
                foreach (var attr in entry.Value.PdmAttr)
                {
                    Message.Log("\t'" + attr.Key + "' -> '" + attr.Value + "'");
                }
                foreach (var attr in entry.Value.PwbInfoAttr)
                {
                    Message.Log("\t\t'" + attr.Key + "' -> '" + attr.Value + "'");
                }
            }
            Message.Log("PdmGraph.PrintContent -> end (objects)");

            Message.Log("PdmGraph.PrintContent -> begin (relations)");
            foreach (var entry in PdmRelations)
            {
                Message.Log("'" + entry.Key + "' ->");
                foreach (var attr in entry.Value.PdmAttr)
                {
                    Message.Log("\t'" + attr.Key + "' -> '" + attr.Value + "'");
                }
                foreach (var attr in entry.Value.PwbInfoAttr)
                {
                    Message.Log("\t\t'" + attr.Key + "' -> '" + attr.Value + "'");
                }
            }
            Message.Log("PdmGraph.PrintContent -> end (relations)");
        }

        // prints out the relations
        public string PrintRelations()
        {
            // One line per relation key, each starting with a single quote and ending with a
            // newline; an empty graph gives an empty string.
            string str = "";
            foreach (var entry in PdmRelations)
            {
                str += "'" + entry.Key + "\n";
            }
            return str;
        }

        // moves the left relations of an older generation of the object to the new generation
        public void UpgradeRelations(IPdmObj objWithNewGeneration)
        {
            // create a dictionary with attributes
            Dictionary<string, string> mainAttributes = new Dictionary<string, string>();
            // Both indexers throw KeyNotFoundException when the new object lacks item_number or
            // Class.
            mainAttributes.Add("item_number", objWithNewGeneration.PdmAttr["item_number"]);
            mainAttributes.Add("Class", objWithNewGeneration.PdmAttr["Class"]);

            // Only the first object in enumeration order with the same item_number and Class is
            // considered. Nothing is moved when that match has the new object's key.
            IPdmObj objWithOldGeneration = GetFirstObjectWithAttributeValues(mainAttributes);
            if (objWithOldGeneration != null && !objWithOldGeneration.GetKey().Equals(objWithNewGeneration.GetKey()))
            {
                // For each of three relation classes, the old generation's left relations in the
                // asOpenedinCAD view get the new object as right object under Current and
                // asOpenedinCAD, and are registered as left relations on it.
                foreach (IPdmRel rel in objWithOldGeneration.GetLeftRelations("Part CAD", ExpandMode.asOpenedinCAD, false))
                {
                    rel.SetRightObject(objWithNewGeneration, ExpandMode.Current);
                    rel.SetRightObject(objWithNewGeneration, ExpandMode.asOpenedinCAD);
                    objWithNewGeneration.AddLeftRelation(rel);
                }

                foreach (IPdmRel rel in objWithOldGeneration.GetLeftRelations("/CAD Structure/Reference", ExpandMode.asOpenedinCAD, false))
                {
                    rel.SetRightObject(objWithNewGeneration, ExpandMode.Current);
                    rel.SetRightObject(objWithNewGeneration, ExpandMode.asOpenedinCAD);
                    objWithNewGeneration.AddLeftRelation(rel);
                }

                foreach (IPdmRel rel in objWithOldGeneration.GetLeftRelations("/CAD Structure/Family", ExpandMode.asOpenedinCAD, false))
                {
                    rel.SetRightObject(objWithNewGeneration, ExpandMode.Current);
                    rel.SetRightObject(objWithNewGeneration, ExpandMode.asOpenedinCAD);
                    objWithNewGeneration.AddLeftRelation(rel);
                }
            }
        }

        // creates a random key
        private string CreateKey()
        {
            // Pre-increment, so the first key is "1". Keys are unique within one graph, but each
            // graph instance starts its own count.
            _currentKeyIndex++;
            return _currentKeyIndex.ToString();
        }

        // return true if the filename exists in one of the PdmObjects 
        // as base filename or as imported filename
        public bool Exists(string filename)
        {
            // Unlike GetFirstObjectWithBasefilename this checks all classes, and == also accepts
            // null filenames.
            foreach (var pdmObject in PdmObjects.Values)
            {
                if (pdmObject.BaseFilename == filename
                    || pdmObject.ImportedFilename == filename)
                {
                    return true;
                }
            }
            return false;
        }

        // returns all objects as items
        public List<Item> GetItems()
        {
            var items = new List<Item>();
            foreach (var pdmObj in PdmObjects.Values)
            {
                // Every object is wrapped with the fixed class "/CAD/Mechanical/Part", whatever
                // its own class is.
                items.Add(new Item(null, null, null, pdmObj, "/CAD/Mechanical/Part"));
            }

            return items;
        }

        public void RemovePrecise(Item item)
        {
            // Any exception from deleting is logged with its stack trace and not passed on.
            try {
                DeleteObject(item.OBID);
            }
            catch (System.Exception e) {
                Message.Log("PdmGraph.RemovePrecise -> item.OBID:'" + item.OBID + "': caught exception:" + e.Message);
                Message.Log(e.StackTrace);            
            }
        }

        /// <summary>
        /// The same deletion by key without a catch, so exceptions reach the caller.
        /// </summary>
        public void RemoveOBID(string obid){
            DeleteObject(obid);
        }

        // returns item with matching item number
        public Item Find(string item_number)
        {
            const string itemNrLbl = "item_number";

            foreach (var pdmObj in PdmObjects.Values)
            {
                if (!pdmObj.PdmAttr.ContainsKey(itemNrLbl))
                {
                    Message.Log("object '" + pdmObj.GetKey() + "' does not contain the attribute '" + itemNrLbl + "'");
                    foreach (var entryX in pdmObj.PdmAttr) {
                        Message.Log(" -> '" + entryX.Key + "' -> '" + entryX.Value + "'");
                    }
                    return null; // break / fake null
                }

                // The comparison is ordinal; the first matching object is returned wrapped as a
                // part Item.
                if (pdmObj.PdmAttr[itemNrLbl] == item_number)
                {
                    return new Item(null, null, null, pdmObj, "/CAD/Mechanical/Part");
                }
            }

            return null;
        }
    }
}
