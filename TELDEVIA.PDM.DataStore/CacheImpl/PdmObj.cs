/*
 * Caches one PDM object together with its relations, held in two two-level dictionaries: one for
 * relations to objects on its left side and one for objects on its right side. Relations enter
 * through AddLeft/RightRelation, where temporary relations to the same right object are dropped.
 * They leave through RemoveLeft/RightRelation, where class buckets that become empty are removed.
 * GetRelations answers queries: it filters by expand mode, keeps the most recently updated
 * relation per right object, and settles part-number clashes by the loaded link or by version.
 * Child traversal, deletion and the filename and icon properties all build on these lookups and on
 * the object's attribute maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using TELDEVIA.PDM.DataStore.CacheImpl;

namespace TELDEVIA.PDM.DataStore.CacheImpl
{
    internal class PdmObj : PdmNode, IPdmObj
    {
        /// <summary>
        /// Graph used to check whether a relation still exists and to delete relations retrieved
        /// from PDM.
        /// </summary>
        private readonly IPdmGraph _pdmGraph;
        /// <summary>
        /// Relations whose other end is on the left; GetLeftRelations takes result names from their
        /// left object.
        /// </summary>
        private Dictionary<string, Dictionary<string, IPdmRel>>
            _leftRelations = new Dictionary<string, Dictionary<string, IPdmRel>>();
        //relation class/relation key/relation

        private Dictionary<string, Dictionary<string, IPdmRel>>
            _rightRelations = new Dictionary<string, Dictionary<string, IPdmRel>>();


        #region Methods

        /// <summary>
        /// The type name goes into both the PDM class attribute and the info class attribute.
        /// Because both info attributes are set here, ToString can print its bracketed summary from
        /// construction on.
        /// </summary>
        internal PdmObj(IPdmGraph pdmGraph, string typeName = "none")
        {
            _pdmGraph = pdmGraph;
            PdmAttr.Add(_pdmClassAttr, typeName);
            PwbInfoAttr.Add(_pwbInfoClassAttr, typeName); //for the user display only
            PwbInfoAttr.Add(_pwbInfoPartNumberAttr, "-"); //for the user display only - afterwards this attribute will be read from the corresponding part
        }

        //----------------------------
        public void AddRightRelation(IPdmRel rightPdmRelation)
        {
            AddRelation(rightPdmRelation, "right", _rightRelations);
        }

        public void RemoveRightRelation(IPdmRel rightPdmRelation)
        {
            RemoveRelation(rightPdmRelation, "right", _rightRelations);
        }

        //--------------------------
        public void AddLeftRelation(IPdmRel leftPdmRelation)
        {
            AddRelation(leftPdmRelation, "left", _leftRelations);
        }

        public void RemoveLeftRelation(IPdmRel leftPdmRelation)
        {
            RemoveRelation(leftPdmRelation, "left", _leftRelations);
        }

        //-------------------------
        //usage : deleting a pdm object shall remove the related relation within the db
        public void DeleteLeftAndRightRelations()
        {
            // Each pass takes whichever class bucket comes first. Relations known to the graph are
            // deleted through it. The inner loop only moves on when that deletion also removes the
            // entry from this same inner dictionary; relations unknown to the graph are simply
            // dropped here.
            while (_leftRelations.Count > 0)
            {
                var entry = _leftRelations.First();
                while (entry.Value.Count > 0)
                {
                    var pdmRel = entry.Value.First().Value; //select any value - the first is fine
                    Message.Log("left rels to delete:" + entry.Value.Count +
                                " -> '" + pdmRel.ToString(true, true) + "'", 1);
                    if (pdmRel.IsRetrievedFromPdm() && _pdmGraph.GetRelationFromKey(pdmRel.GetKey()) != null)
                        _pdmGraph.DeleteRelation(ref pdmRel);
                    else //the relation should simply not exist
                    {
                        entry.Value.Remove(entry.Value.First().Key);
                    }
                }

                // The key may already be gone, because RemoveRelation drops a class bucket once it
                // is empty.
                if (_leftRelations.ContainsKey(entry.Key))
                    _leftRelations.Remove(entry.Key);
            }

            // Same procedure as for the left side, applied to the right relations.
            while (_rightRelations.Count > 0)
            {
                var entry = _rightRelations.First();
                while (entry.Value.Count > 0)
                {
                    var pdmRel = entry.Value.First().Value; //select any value - the first is fine
                    Message.Log("right rels to delete:" + entry.Value.Count 
                        + " -> '" + pdmRel.ToString(true, true) + "'", 1);
                    if (pdmRel.IsRetrievedFromPdm() && _pdmGraph.GetRelationFromKey(pdmRel.GetKey()) != null)
                        _pdmGraph.DeleteRelation(ref pdmRel);
                    else //the relation should simply not exist
                    {
                        entry.Value.Remove(entry.Value.First().Key);
                    }
                }

                if (_rightRelations.ContainsKey(entry.Key))
                    _rightRelations.Remove(entry.Key);
            }
        }


        //---------------------------
        private void AddRelation(IPdmRel pdmRelation, string sideOfRelation,
            Dictionary<string, Dictionary<string, IPdmRel>> relationDictionary)
        {
            // Reads the class and key from the relation itself and passes them to the overload
            // that does the work.
            var relationClass = pdmRelation.GetClass();
            var relationKey = pdmRelation.GetKey();

            AddRelation(pdmRelation, sideOfRelation, relationDictionary, relationClass, relationKey);
        }


        /// <summary>
        /// Creates the class bucket on demand. A key that is already present is overwritten in
        /// place, with no cleanup of temporary relations. A new key first removes matching
        /// relations that were not retrieved from PDM.
        /// </summary>
        private void AddRelation(IPdmRel pdmRelation, string sideOfRelation,
            Dictionary<string, Dictionary<string, IPdmRel>> relationDictionary, string relationClass, string relationKey)
        {
            Dictionary<string, IPdmRel> relationClassDict;
            if (relationDictionary.ContainsKey(relationClass))
            {
                Message.Log("PdmObj.AddRelation -> (" + sideOfRelation + "): '" + ToString(false) + "' -> relation class '" + relationClass +
                            "' already exists", 1);
                relationClassDict = relationDictionary[relationClass];
            }
            else
            {
                Message.Log("PdmObj.AddRelation -> (" + sideOfRelation + "): '" + ToString(false) + "' -> relation class '" + relationClass +
                            "' does not exist yet", 1);
                relationClassDict = new Dictionary<string, IPdmRel>();
                relationDictionary.Add(relationClass, relationClassDict);
            }

            if (relationClassDict.ContainsKey(relationKey))
            {
                Message.Log("PdmObj.AddRelation ->  (" + sideOfRelation + "): replacing key '" + relationKey + "': [" + relationClassDict[relationKey].ToString(true, true) + "] -> [" + pdmRelation + "]",
                    1);
                relationClassDict[relationKey] = pdmRelation;
            }
            else
            {
                Message.Log("PdmObj.AddRelation ->  (" + sideOfRelation + "): '" + ToString(false) + "': adding key '" + relationKey + "': [" + pdmRelation + "]", 1);

                //---
                //usage - unloading and reloading a structure does not work when relations
                //to object instance replace the actual part
                //temporary links are links furthermore present in the dictionnary when the newly added relation is permanant
                try
                {
                    // Matches entries with the same RightIdName, Left and class that were not
                    // retrieved from PDM. The new relation's own origin is not checked. Example:
                    // temporary key "t1" to right id X exists, and "p1" with the same Left and X
                    // is added: "t1" is removed.
                    var relationsToDelete = relationClassDict.Where(x =>
                        x.Value.PdmAttr["RightIdName"].Equals(pdmRelation.PdmAttr["RightIdName"])
                        && x.Value.PdmAttr["Left"].Equals(pdmRelation.PdmAttr["Left"])
                        && x.Value.GetClass().Equals(pdmRelation.GetClass())
                        && x.Value.IsRetrievedFromPdm() == false).ToList();
                    // ToList above fills the list before any removal, so the dictionary is not
                    // modified while the query is still enumerating it.
                    foreach (var entry in relationsToDelete)
                        relationClassDict.Remove(entry.Key);
                }
                catch (Exception e)
                {
                    // If an attribute lookup fails, the list is never assigned, so nothing is
                    // removed, and the new relation is still added below.
                    Message.Log("Error while searching for temporary relations being added to " + GetKey() + " " + e.Message, 1);
                }

                //---
                relationClassDict.Add(relationKey, pdmRelation);
            }
        }

        /// <summary>
        /// A missing class only logs; a missing key is ignored by Dictionary.Remove.
        /// </summary>
        private void RemoveRelation(IPdmRel pdmRelation, string sideOfRelation, 
            Dictionary<string, Dictionary<string, IPdmRel>> relationDictDict)
        {
            if (!relationDictDict.ContainsKey(pdmRelation.GetClass()))
            {
                Message.Log("PdmObj.RemoveRelation ->  (" + sideOfRelation + "): '" + ToString(false) + "' -> no '" + pdmRelation.GetClass() + "' relations !", 1);
                return;
            }

            var relationDict = relationDictDict[pdmRelation.GetClass()];
            relationDict.Remove(pdmRelation.GetKey());
            // Emptied buckets are removed so the outer Count reflects only classes that still hold
            // relations, which the delete loops rely on to end.
            if (relationDict.Count == 0)
                relationDictDict.Remove(pdmRelation.GetClass());
        }

        //---
        //gets the most recent relation from the specified right side (type)
        public List<IPdmRel> GetRightRelations(string relationClass,
            ExpandMode expandMode = ExpandMode.asOpenedinCAD,
            bool retrieveLoadedRelationIfNotUnique = false)
        {
            // Values of the dictionary keyed by part number, so relations whose other objects
            // share a part number collapse to one.
            return GetRightRelationsDict(relationClass, expandMode, retrieveLoadedRelationIfNotUnique).Values.ToList();
        }

        public Dictionary<string, IPdmRel> GetRightRelationsDict(string relationClass, 
            ExpandMode expandMode = ExpandMode.asOpenedinCAD, 
            bool retrieveLoadedRelationIfNotUnique = false)
        {
            // Passing true makes GetRelations take result names from each relation's right object.
            return GetRelations(relationClass, expandMode, _rightRelations, true, retrieveLoadedRelationIfNotUnique);
        }

        //--
        public List<IPdmRel> GetLeftRelations(string relationClass,
            ExpandMode expandMode = ExpandMode.asOpenedinCAD,
            bool retrieveLoadedRelationIfNotUnique = false)
        {
            return GetLeftRelationsDict(relationClass, expandMode, retrieveLoadedRelationIfNotUnique).Values.ToList();
        }

        public Dictionary<string, IPdmRel> GetLeftRelationsDict(string relationClass, 
            ExpandMode expandMode = ExpandMode.asOpenedinCAD,
            bool retrieveLoadedRelationIfNotUnique = false)
        {
            return GetRelations(relationClass, expandMode, _leftRelations, false, retrieveLoadedRelationIfNotUnique);
        }

        //---------------------------
        private Dictionary<string, IPdmRel> GetRelations(string relationClass, 
            ExpandMode expandMode, 
            Dictionary<string, Dictionary<string, IPdmRel>> relations,
            bool isLeftToRight,
            bool retrieveLoadedRelIfNotUnique = false)
        {
            // Steps: pick a default class, filter by expand mode, drop superseded relations, key
            // the survivors by the other object's CadPartNumber, then settle key clashes.
            string sideOfRelation = (isLeftToRight) ? "right" : "left";
            Message.Log("PdmObj.GetRelations (" + sideOfRelation + " / '" + relationClass + "'):", 1);

            // A null or empty class selects the structure class matching the BOM setting.
            if (string.IsNullOrEmpty(relationClass))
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

            // Unknown class yields a new empty dictionary rather than null.
            if (!relations.ContainsKey(relationClass))
                return new Dictionary<string, IPdmRel>();

            foreach (var entry in relations[relationClass])
            {
                Message.Log(entry.Key + ": " + entry.Value, 1);
            }

            // The query is lazy; it is re-evaluated by both loops below, so IsExpandedAs runs on
            // every pass.
            var relevantRelations = relations[relationClass].Where(entry => entry.Value.IsExpandedAs(expandMode));
            var returnDict = new Dictionary<string, IPdmRel>();
            const string PWB_CAD_PART_NUMBER_ATTR = "CadPartNumber";
            string baseName = PwbInfoAttr[PWB_CAD_PART_NUMBER_ATTR];
            foreach (var entry in relevantRelations)
            {
                Message.Log("PdmObj.GetRelations -> entry.LastUpdatedOnActionIndex():" + entry.Value.LastUpdatedOnActionIndex(), 1);
                // A relation is dropped when another relevant relation to the same RightIdName and
                // Class2 has a strictly higher action index. Example: indexes 3 and 5 to the same
                // object keep only index 5; equal indexes both survive. If either relation lacks
                // the two attributes, they are not compared.
                var onlyRelation = true;
                foreach (var entryComp in relevantRelations)
                {
                    if (entry.Value.PdmAttr.ContainsKey("RightIdName") && entry.Value.PdmAttr.ContainsKey("Class2")
                        && entryComp.Value.PdmAttr.ContainsKey("RightIdName") && entryComp.Value.PdmAttr.ContainsKey("Class2") 
                        && entry.Value.PdmAttr["RightIdName"].Equals(entryComp.Value.PdmAttr["RightIdName"]) 
                        && entry.Value.PdmAttr["Class2"].Equals(entryComp.Value.PdmAttr["Class2"])
                        && entryComp.Value.LastUpdatedOnActionIndex() > entry.Value.LastUpdatedOnActionIndex())
                    {
                        onlyRelation = false;
                    }
                }
                //if more than one relation remains for the given right-object is should be selected by its name (newest name)
                if (onlyRelation)
                {
                    Message.Log("PdmObj.GetRelations -> adding entry", 1);
                    // The key is the other object's CadPartNumber from its info attributes, so
                    // distinct objects with the same part number clash below.
                    var name = (isLeftToRight) ? entry.Value.GetRightObject(expandMode).PwbInfoAttr[PWB_CAD_PART_NUMBER_ATTR] : entry.Value.GetLeftObject().PwbInfoAttr[PWB_CAD_PART_NUMBER_ATTR];
                    if (!returnDict.ContainsKey(name))
                    {
                        Message.Log("PdmObj.GetRelations -> adding '" + name + "' -> '" + entry.Value.ToString(true, true) + "'", 1);
                        returnDict.Add(name, entry.Value);
                    }
                    else
                    {
                        Message.Log("PdmObj.GetRelations -> the entry '" + name + "' already exists ('" + returnDict[name].ToString(true, true) + "', new:'" + entry.Value.ToString(true, true) + "')",1);
                        //---
                        if(retrieveLoadedRelIfNotUnique)
                        {
                            string baseNameEntry = entry.Value.GetRightObject(expandMode).PwbInfoAttr[PWB_CAD_PART_NUMBER_ATTR];
                            var loadedRel = CadPdmLinkContainerFactory.GetCadPdmLinkContainer(false).GetPdmRelation(isLeftToRight ? baseName : name, isLeftToRight ? baseNameEntry : baseName, relationClass);
                            Message.Log("PdmObj.GetRelations -> '" + baseName + "'/'" + baseNameEntry + "': '" + entry.Value.GetKey() + "' / '" + (loadedRel?.GetKey()) + "'", 1);
                            if (loadedRel != null && entry.Value.GetKey() == loadedRel.GetKey())
                            {
                                Message.Log("PdmObj.GetRelations -> key '" + name + "': replacing '" + returnDict[name].ToString(true, true) + "' with '" + entry.Value.ToString(true, true) + "' !", 1);
                                returnDict[name] = entry.Value;
                                continue;
                            }
                        }
                        //---
                        const string PWB_VERSION = "PwbVersion";
                        var pdmRelOld = returnDict[name];
                        var rightObjOld = (isLeftToRight) ? pdmRelOld.GetRightObject(expandMode) : pdmRelOld.GetLeftObject();
                        // Defaults to "0" when the other object is null or has no PwbVersion.
                        var versionOld = "0";
                        //relation could exist whereas the right part is not saved anymore and does not exist anymore
                        if (rightObjOld != null && rightObjOld.PwbInfoAttr.ContainsKey(PWB_VERSION))
                             versionOld = rightObjOld.PwbInfoAttr[PWB_VERSION];

                        var pdmRelNew = entry.Value;
                        var rightObjNew = (isLeftToRight) ? pdmRelNew.GetRightObject(expandMode) : pdmRelNew.GetLeftObject();
                        var versionNew = "0";
                        if (rightObjNew != null && rightObjNew.PwbInfoAttr.ContainsKey(PWB_VERSION))
                            versionNew = rightObjNew.PwbInfoAttr[PWB_VERSION];

                        // Versions are compared as integers when both parse, otherwise as strings.
                        // Example: "10" against "9" makes the new relation win numerically,
                        // although "10" sorts before "9" as a string. Only a strictly higher new
                        // version replaces the stored relation; ties keep it.
                        var replacement = ((int.TryParse(versionNew, out int numberNew) && int.TryParse(versionOld, out int numberOld) ? numberNew.CompareTo(numberOld) : versionNew.CompareTo(versionOld)) > 0) ? pdmRelNew : pdmRelOld;
                        returnDict[name] = replacement;
                        Message.Log("PdmObj.GetRelations -> '" + name + "' -> '" + replacement.ToString(true, true) + "'", 1);
                    }
                }
            }
            return returnDict; 
        }

        //---
        public void RemoveChildStructure()
        {
            // The whole subtree is collected before anything is deleted, so deletions do not
            // disturb the traversal. Deletion goes through the factory's graph, not _pdmGraph.
            var structureRelationName = "/CAD Structure/Structure";
            if (Settings.Instance.UseBomPartStructure)
                structureRelationName = "Part BOM";

            var dictToDelete = GetAllChildItems(structureRelationName);
            foreach (var item in dictToDelete)
            {
                PdmGraphFactory.GetPdmGraph(false).DeleteObject(item.Value.GetKey());
            }
        }

        //get all right objects connected by the relations corresponding to the relationClass
        public Dictionary<string, IPdmObj> GetAllChildItems(string relationClass)
        {
            // Walks depth-first, using only the filtered relations from GetRightRelations. Results
            // are keyed by the as-opened right object key, so an object reached through several
            // paths appears once.
            Message.Log("PdmObj.GetAllChildItems (" + relationClass + "'):",1);

            var returnDict = new Dictionary<string, IPdmObj>();
            foreach (IPdmRel rel in GetRightRelations(relationClass))
            {
                if (!returnDict.ContainsKey(rel.GetRightObjectKey(ExpandMode.asOpenedinCAD)))
                {
                    var childItem = rel.GetRightObject(ExpandMode.asOpenedinCAD);
                    returnDict.Add(rel.GetRightObjectKey(ExpandMode.asOpenedinCAD), childItem);
                    Message.Log("PdmObj.GetAllChildItems -> adding '" + rel.GetRightObjectKey(ExpandMode.asOpenedinCAD) + "'", 1);
                    var childsChildItems = childItem.GetAllChildItems(relationClass);
                    foreach (var childsChild in childsChildItems)
                    {
                        if (!returnDict.ContainsKey(childsChild.Key))
                            returnDict.Add(childsChild.Key, childsChild.Value);
                    }
                }
            }
            return returnDict;
        }

        //-----------------
        public IPdmRel FindRightRelation(IPdmObj ChildObj, string relationType)
        {
            // A relation matches when any of these holds: its as-saved right key equals the
            // child's key; its as-opened key matches and it is not a PDM relation carrying
            // PwbAsSavedId; or its PwbAsSavedId equals the child's key.
            IPdmRel foundRel = null;

            if (_rightRelations.ContainsKey(relationType))
            {
                //select relation depending on the child object
                var rels = _rightRelations[relationType].Where(entry => 
                entry.Value.GetRightObjectKey(ExpandMode.AsSaved).Equals(ChildObj.GetKey()) 
                || (entry.Value.GetRightObjectKey(ExpandMode.asOpenedinCAD).Equals(ChildObj.GetKey())
                && !(entry.Value.IsRetrievedFromPdm() && entry.Value.PwbInfoAttr.ContainsKey("PwbAsSavedId")))
                || (entry.Value.PwbInfoAttr.ContainsKey("PwbAsSavedId") 
                && entry.Value.PwbInfoAttr["PwbAsSavedId"].Equals(ChildObj.GetKey())));
                // Count() is what runs the lazy query, so an exception raised in the predicates is
                // swallowed here and null is returned; otherwise the first match in dictionary
                // order is returned.
                try
                {
                    if(rels.Count() > 0)
                        foundRel = rels.ElementAt(0).Value;
                }
                catch (Exception) { }
            }

            return foundRel;
        }

        //---
        public IPdmObj CorrespondingPart
        {
            get
            {
                // Only an item type of exactly "/CAD" qualifies. The result is the left object of
                // the first "Part CAD" relation GetRelations returns, otherwise null.
                if (GetPdmItemType().Equals("/CAD"))
                {
                    List<IPdmRel> RelatedParts = GetLeftRelations("Part CAD");

                    if (RelatedParts != null && RelatedParts.Count > 0)
                    {
                        return RelatedParts[0].GetLeftObject();
                    }
                }
                return null;
            }
        }

        //---
        public IPdmObj CorrespondingCadDocument
        {
            get
            {
                // Mirror of CorrespondingPart: a "/Part" item returns the right object of its
                // first "Part CAD" relation.
                if (GetPdmItemType().Equals("/Part"))
                {
                    var cadLinkRelations = GetRightRelations("Part CAD");
                    if (cadLinkRelations != null && cadLinkRelations.Count > 0)
                    {
                        return cadLinkRelations[0].GetRightObject(ExpandMode.asOpenedinCAD);
                    }
                }
                return null;
            }
        }

        //---
        public override void FromXml(XElement rootXmlElement, int currentActionIndex)
        {
            Message.Log("PdmObj.FromXml", 1);
            // Adds only a log entry; all parsing is done by the base class.
            base.FromXml(rootXmlElement, currentActionIndex);
        }

        //---
        //one object can exist as 1 element or within a file as 2 elements
        //(element + relation to both left and right objets)
        public XElement ToXml(string elementName = "o")
        {
            // The element name stays stored in RootXmlElementName, so later base serialization
            // uses it too.
            RootXmlElementName = elementName;
            return base.ToXml();
        }

        //---
        public string ToString(bool includeRelations = false)
        {
            

            // Example summary: key K, class "/CAD", part "-", no version, index 2 gives "['K' /
            // '/CAD' / '-' / '-' (2)]". The relation lists and the expanded structure are appended
            // only when includeRelations is set.
            var strStream = new StringBuilder();
            //short debug message 
            if (includeRelations)
                strStream.Append("\n");

            string PWB_VERSION = "PwbVersion";
            string version = "-";
            if (PwbInfoAttr.ContainsKey(PWB_VERSION))
                version = PwbInfoAttr[PWB_VERSION];

            if (PwbInfoAttr.ContainsKey(_pwbInfoClassAttr)
                && PwbInfoAttr.ContainsKey(_pwbInfoPartNumberAttr))
                strStream.Append("['" + GetKey() + "' / '"
                + PwbInfoAttr[_pwbInfoClassAttr] + "' / '"
                + PwbInfoAttr[_pwbInfoPartNumberAttr] + "' / '"
                + version + "' ("
                + LastUpdatedOnActionIndex() + ")]");

            if (includeRelations)
            {
                strStream.Append("\nleft relations:\n");

                foreach (var leftRelationEntry in _leftRelations)
                {
                    strStream.Append("\t'" + leftRelationEntry.Key + "':");
                    foreach (var relationEntry in leftRelationEntry.Value)
                    {
                        strStream.Append("\n\t" + relationEntry.Value.ToString(true, false));
                    }
                }

                strStream.Append("\nright relations:");

                foreach (var rightRelationEntry in _rightRelations)
                {
                    strStream.Append("\n\t'" + rightRelationEntry.Key + "':");
                    foreach (var relationEntry in rightRelationEntry.Value)
                    {
                        strStream.Append("\n\t" + relationEntry.Value.ToString(false, true));
                    }
                }

                strStream.Append("\nexpanded:\n");

                // GetRightRelationsDict resolves related objects, so a failure writes the
                // exception message into the text instead of propagating.
                try //may fail when used standalone
                {
                    foreach (var entry in GetRightRelationsDict("/CAD Structure/Structure", ExpandMode.asOpenedinCAD))
                    {
                        strStream.Append("\t'" + entry.Key + "' -> '" + entry.Value.ToString(false, true) + "'");
                    }
                }
                catch (Exception e)
                {
                    strStream.Append("\t" + e.Message);
                }
            }

            if (includeRelations)
                strStream.Append("\n");

            return strStream.ToString();
        }

        //---
        public string Filename
        {
            get
            {
                // Priority: native_file as stored, then CadPartNumber plus ".prt", then
                // item_number plus ".prt", else null. CadPartNumber is read from PdmAttr here, not
                // from the info attributes.
                if (PdmAttr.ContainsKey("native_file"))
                {
                    Message.Log("Item.Filename(get) -> previously set value '" + PdmAttr["native_file"] + "'", 1);
                    return PdmAttr["native_file"];
                }
                if (PdmAttr.ContainsKey("CadPartNumber"))
                {
                    var fn = PdmAttr["CadPartNumber"] + ".prt";
                    Message.Log("Item.Filename(get) -> returning the item number: '" + fn + "'", 1);
                    return fn;
                }
                if (PdmAttr.ContainsKey("item_number"))
                {
                    var fn = PdmAttr["item_number"] + ".prt";
                    Message.Log("Item.Filename(get) -> returning the item number: '" + fn + "'", 1);
                    return fn;
                }
                return null;
            }
        }

        public string BaseFilename
        {
            get
            {
                // Filename is re-evaluated on each access. "abc.prt" gives "abc" and "abc" stays
                // "abc". A name whose only dot is its first character, such as ".prt", returns
                // null because neither branch applies.
                if (!string.IsNullOrEmpty(Filename))
                {
                    if (Filename.LastIndexOf('.') > 0)
                    {
                        return Filename.Substring(0, Filename.LastIndexOf('.'));
                    }
                    else if (!Filename.Contains("."))
                    {
                        return Filename;
                    }
                }
                return null;
            }
        }

        #endregion//Methods

        #region Properties

        public string ItemNumber
        {
            get
            {
                // Missing item number gives an empty string, never null.
                if (PdmAttr.ContainsKey("item_number"))
                {
                    return PdmAttr["item_number"];
                }
                    return "";
            }
        }

        public string GetImageIconPathFromAttribute
        {
            get
            {
                // The "is_standard" value is matched against the entry names of that attribute's
                // data source. The first hit gives the application directory plus its icon name
                // plus ".bmp". Without a hit the path stays empty; a missing attribute matches an
                // entry named "".
                var iconPath = "";

                var attributeName = "is_standard";
                var selectedValue = "";
                if (PdmAttr.ContainsKey(attributeName))
                {
                    selectedValue = PdmAttr[attributeName];
                }

                var datasource = Settings.Instance.GetDataSourceForAttribute(attributeName);

                foreach (var em in datasource.Entries)
                {
                    if (em.Name.Equals(selectedValue))
                    {
                        iconPath = Settings.Instance.ApplicationDir + "\\" + em.IconNameValue + ".bmp";
                        break;
                    }
                }
                
                return iconPath;
            }
        }

        public string ImageIconPath
        {
            get
            {
                // A missing authoring tool is treated as "NX".
                var objectClass = GetPdmClass();
                var nativeSystem = "NX";
                if (PdmAttr.ContainsKey("authoring_tool"))
                {
                    nativeSystem = PdmAttr["authoring_tool"];
                }

                return Settings.GetPDMObjectIcon(Settings.Instance, objectClass, nativeSystem);
            }
        }

        public bool IsAssembly()
        {
            // The explicit flag "1" decides first. Without it, only the CAD-structure mode checks
            // for structure children, so in BOM mode the result is false.
            const string PWBNX_IS_ASSEMBLY = "pwbnx_is_assembly";

            var returnValue = false;

            if (PdmAttr.ContainsKey(PWBNX_IS_ASSEMBLY) && PdmAttr[PWBNX_IS_ASSEMBLY] == "1")
            {
                returnValue = true;
            }
            else if(!Settings.Instance.UseBomPartStructure)
            {
                var childItems = GetRightRelations("/CAD Structure/Structure");
                if (childItems.Count > 0)
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        //---
        public bool BelongsToExternalAuthoringTool()
        {
            // Part classes defer to their CAD document; other objects count as external when
            // authoring_tool exists and is not "NX". A missing attribute or any exception gives
            // false.
            var result = false;
            try
            {
                var objectClass = GetPdmClass();
                if (objectClass.StartsWith("/Part"))
                {
                    if (CorrespondingCadDocument != null && CorrespondingCadDocument.BelongsToExternalAuthoringTool())
                        result = true;
                }
                else
                {
                    if (PdmAttr.ContainsKey("authoring_tool") && !PdmAttr["authoring_tool"].Equals("NX"))
                        result = true;
                }
            }
            catch (Exception) { 
                //continue
            }
            return result;
        }
        //---
        public bool HasExternalFile()
        {
            // Same split as above, testing the info attribute PwbExternalFileObjectId on the CAD
            // document or on this object.
            var result = false;
            try
            {
                var objectClass = GetPdmClass();
                if (objectClass.StartsWith("/Part"))
                {
                    if (CorrespondingCadDocument != null && CorrespondingCadDocument.PwbInfoAttr.ContainsKey("PwbExternalFileObjectId"))
                        result = true;
                }
                else
                {
                    if (PwbInfoAttr.ContainsKey("PwbExternalFileObjectId"))
                        result = true;
                }
            }
            catch (Exception) { 
                //continue
            }
            return result;
        }
        public string ExternalFilename
        {
            get
            {
                // The attribute name comes from settings. For a part whose CAD document lacks it,
                // the part's own PdmAttr is not consulted, because the else-if is skipped.
                string pdmAttrFilename = Settings.Instance.ImportExternalCadFormatAttribut;
                string objectClass = GetPdmClass();
                if(objectClass.StartsWith("/Part") && CorrespondingCadDocument != null)
                {
                    if (CorrespondingCadDocument.PdmAttr.ContainsKey(pdmAttrFilename))
                    {
                        Message.Log("Item.ExternalFilename '" + CorrespondingCadDocument.PdmAttr[pdmAttrFilename] + "'", 1);
                        return CorrespondingCadDocument.PdmAttr[pdmAttrFilename];
                    }
                }
                else if (PdmAttr.ContainsKey(pdmAttrFilename))
                {
                    Message.Log("Item.ExternalFilename '" + PdmAttr[pdmAttrFilename] + "'", 1);
                    return PdmAttr[pdmAttrFilename];
                }

                // Fallback: BaseFilename plus the extension, which is "prt" for format "nx" and
                // the format itself otherwise. Example: "abc" with "stp" gives "abc.stp"; a null
                // BaseFilename gives ".stp".
                var format = Settings.Instance.ImportExternalCadFormat;
                string extension = "prt";
                //is converted to extension nx through cad reference system when using the dedicated command
                if (format.Equals("nx") == false)
                    extension = format;
                string fn = BaseFilename + "." + extension;
                Message.Log("Item.ExternalFilename(get) -> returning the item number: '" + fn + "'", 1);
                return fn;
            }
        }

        public string ImportedFilename
        {
            get
            {
                // Same source selection as ExternalFilename, but the extension is cut only when
                // the name is longer than four characters and has a dot after its first character.
                // Example: "a.stp" gives "a", while "a.st" is returned unchanged.
                string filename = "";
                string pdmAttrFilename = Settings.Instance.ImportExternalCadFormatAttribut;

                string objectClass = GetPdmClass();
                if (objectClass.StartsWith("/Part") && CorrespondingCadDocument != null)
                {
                    if (CorrespondingCadDocument.PdmAttr.ContainsKey(pdmAttrFilename))
                    {
                        Message.Log("Item.ImportedFilename '" + CorrespondingCadDocument.PdmAttr[pdmAttrFilename] + "'", 1);
                        filename = CorrespondingCadDocument.PdmAttr[pdmAttrFilename];
                        if (filename.Count() > 4 && filename.LastIndexOf('.') > 0)
                            return filename.Substring(0, filename.LastIndexOf('.'));
                        else
                            return filename;
                    }
                }
                else if (PdmAttr.ContainsKey(pdmAttrFilename))
                {
                    Message.Log("Item.ImportedFilename '" + PdmAttr[pdmAttrFilename] + "'", 1);
                    filename = PdmAttr[pdmAttrFilename];
                    if (filename.Count() > 4 && filename.LastIndexOf('.') > 0)
                        return filename.Substring(0, filename.LastIndexOf('.'));
                    else
                        return filename;
                }

                // Falls back to BaseFilename, which can be null.
                filename = BaseFilename;

                Message.Log("Item.ImportedFilename(get) -> returning the item number: '" + filename + "'", 1);
                return filename;
            }
        }

        #endregion // Properties
    }
}
