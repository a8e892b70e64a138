/*
 * Keeps two-way maps between CAD item names and PDM keys, so either side can be found from the
 * other while a structure is open. Objects are indexed by "name/class" and relations by
 * "parent/child/class". Each forward map has a reverse map, and the setters, the rename in
 * AdaptCadItemName and the removal methods update both maps of a pair together. A separate set per
 * parent records (instance name, child name) pairs seen at load; AddInstanceInfoAtLoad and
 * UpdateInstanceInfo maintain it. Lookups turn keys into objects through the graph from
 * PdmGraphFactory, and the steps are logged through Message.Log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using TELDEVIA.PDM.DataStore.CacheImpl;

namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// Owns all five dictionaries; the two maps of each forward and reverse pair are meant to
    /// agree, so the methods below mirror a change to one map in the other.
    /// </summary>
    public class CadPdmLinkContainer
    {
        /// <summary>
        /// Forward object map; a key such as "a.prt/Part" stands for file a.prt of class Part, and
        /// the value is the PDM object key.
        /// </summary>
        readonly Dictionary<string, string> _nameToPdmObjectKeyDict = new Dictionary<string, string>();          //combined name (filename + '/' + objClass) -> object key
        /// <summary>
        /// The values hold the same combined name as the forward keys, so GetNameForPdmObjectKey
        /// and GetClassForPdmObjectKey can split it back at its slashes.
        /// </summary>
        readonly Dictionary<string, string> _pdmObjectKeyToNameDict = new Dictionary<string, string>();          //object key -> combined name (filename + '/' + objClass)
        /// <summary>
        /// Keys such as "asm.prt/bolt.prt/Structure"; AdaptCadItemName and RemoveObject(string)
        /// find entries by matching a name as the first segment or as a middle segment.
        /// </summary>
        readonly Dictionary<string, string> _nameToPdmRelationKeyDict = new Dictionary<string, string>();        //combined name (parentFilename + '/' + childFilename + '/' + objClass) -> relation key
        readonly Dictionary<string, string> _pdmRelationKeyToNameDict = new Dictionary<string, string>();        //relation key -> combined name (parentFilename + '/' + childFilename + '/' + objClass)

        //some additional information required when saving the structure
        readonly Dictionary<string, HashSet<Tuple<string, string>>> _partNumberToInstancesAtLoadDict = new Dictionary<string, HashSet<Tuple<string, string>>>();    //parent filename -> (instanceName, childFilename)

        public CadPdmLinkContainer()
        {
        }

        //for CAD items
        public void SetLinkToPdmObject(string name, string objClass, IPdmObj pdmObject)
        {
            string objectKey = pdmObject.GetKey();

            // Passing the object on lets the private overload log its ToString(false) text instead
            // of the bare key.
            SetLinkToPdmObject(name, objClass, objectKey, pdmObject);
        }

        /// <summary>
        /// Links name/class to key in both directions. Re-linking a name that already has a key
        /// first drops that old key's reverse entry, so the old key no longer resolves to this
        /// name. If the new key was already linked to another name, only its reverse entry is
        /// overwritten; the other name's forward entry is not touched.
        /// </summary>
        void SetLinkToPdmObject(string name, string objClass, string key, IPdmObj pdmObject = null)
        {
            // Used only in log messages; ChangeLinkToPdmObject passes no object, so the key itself
            // is shown.
            string infoString = pdmObject != null ? pdmObject.ToString(false) : key;

            if (!_nameToPdmObjectKeyDict.ContainsKey(name + "/" + objClass))
            {
                Message.Log("CadPdmLinkContainer.SetLinkToPdmObject -> name '" + name + "/" + objClass + "' -> '" + infoString + "'");

                _nameToPdmObjectKeyDict.Add(name + "/" + objClass, key);
            }
            else
            {
                string oldValue = _nameToPdmObjectKeyDict[name + "/" + objClass];

                Message.Log("CadPdmLinkContainer.SetLinkToPdmObject -> name '" + name + "/" + objClass + "': replacing '" + oldValue + "' with '" + infoString + "'");

                if (_pdmObjectKeyToNameDict.ContainsKey(_nameToPdmObjectKeyDict[name + "/" + objClass]))
                {
                    Message.Log("CadPdmLinkContainer.SetLinkToPdmObject -> removing old object key '" + _nameToPdmObjectKeyDict[name + "/" + objClass] + "'" +
                                "from _pdmRelationKeyToNameDict (old value:'" + _pdmObjectKeyToNameDict[_nameToPdmObjectKeyDict[name + "/" + objClass]] + "')");
                    _pdmObjectKeyToNameDict.Remove(_nameToPdmObjectKeyDict[name + "/" + objClass]);
                }

                _nameToPdmObjectKeyDict[name + "/" + objClass] = key;
            }

            if (!_pdmObjectKeyToNameDict.ContainsKey(key))
            {
                Message.Log("CadPdmLinkContainer.SetLinkToPdmObject -> key '" + key + "' -> '" + name + "'");

                _pdmObjectKeyToNameDict.Add(key, name + "/" + objClass);
            }
            else
            {
                string oldValue = _pdmObjectKeyToNameDict[key];

                Message.Log("CadPdmLinkContainer.SetLinkToPdmObject -> key '" + key + "': replacing '" + oldValue + "' with '" + name + "'");

                _pdmObjectKeyToNameDict[key] = name + "/" + objClass;
            }
        }

        /// <summary>
        /// Renames a CAD item everywhere it appears: its object entries, relations with it as
        /// parent, relations with it as child, its own instance set, and instance pairs that name
        /// it as child. Equal names change nothing. Example: renaming "old" to "new" turns
        /// "old/Part" into "new/Part" and "asm/old/Structure" into "asm/new/Structure"; both
        /// reverse maps take the new text for the same keys.
        /// </summary>
        public void AdaptCadItemName(string oldName, string newName)
        {
            if (!oldName.Equals(newName))
            {
                // ToList copies the matches first, because the loop removes and adds keys in the
                // same dictionary it filtered.
                var nameInfo = _nameToPdmObjectKeyDict.Where(entry => entry.Key.StartsWith(oldName + "/")).ToList();
                if (nameInfo != null)
                {
                    foreach (var entry in nameInfo)
                    {
                        // Everything after "oldName/" is kept as it is; for example, "Part" is
                        // taken from "old/Part".
                        string objClass = entry.Key.Substring(oldName.Count() + 1);

                        string v = _nameToPdmObjectKeyDict[entry.Key];

                        // The reverse entry is updated even when the new name already has a
                        // forward entry. In that case the existing forward entry for the new name
                        // stays, and the old one is only removed.
                        _pdmObjectKeyToNameDict[v] = newName + "/" + objClass;

                        _nameToPdmObjectKeyDict.Remove(oldName + "/" + objClass);
                        if (!_nameToPdmObjectKeyDict.ContainsKey(newName + "/" + objClass))
                        {
                            _nameToPdmObjectKeyDict.Add(newName + "/" + objClass, v);
                        }
                    }
                }

                // These are relations with the item as parent. The kept remainder is
                // "child/class", so "old/bolt/Structure" becomes "new/bolt/Structure".
                nameInfo = _nameToPdmRelationKeyDict.Where(entry => entry.Key.StartsWith(oldName + "/")).ToList();
                if (nameInfo != null)
                {
                    foreach (var entry in nameInfo)
                    {
                        string objClass = entry.Key.Substring(oldName.Count() + 1);

                        string v = _nameToPdmRelationKeyDict[entry.Key];

                        _pdmRelationKeyToNameDict[v] = newName + "/" + objClass;

                        _nameToPdmRelationKeyDict.Remove(oldName + "/" + objClass);
                        if (!_nameToPdmRelationKeyDict.ContainsKey(newName + "/" + objClass))
                        {
                            _nameToPdmRelationKeyDict.Add(newName + "/" + objClass, v);
                        }
                    }
                }

                // These are relations with the item as child, found by "/old/". The parent is the
                // text before the first slash and the class is the text after the last slash. The
                // new name is built as parent/new/class, and the old forward key is removed using
                // the same three parts.
                nameInfo = _nameToPdmRelationKeyDict.Where(entry => entry.Key.Contains("/" + oldName + "/")).ToList();
                if (nameInfo != null)
                {
                    foreach (var entry in nameInfo)
                    {
                        int index = entry.Key.IndexOf("/");
                        int loastIndex = entry.Key.LastIndexOf("/");
                        // Skips keys without a non-empty first segment and a later slash, so
                        // Substring never gets an index of -1.
                        if (index > 0 && loastIndex > index)
                        {
                            string objClass = entry.Key.Substring(loastIndex + 1);
                            string parentName = entry.Key.Substring(0, index);

                            string v = _nameToPdmRelationKeyDict[entry.Key];

                            _pdmRelationKeyToNameDict[v] = parentName + "/" + newName + "/" + objClass;

                            _nameToPdmRelationKeyDict.Remove(parentName + "/" + oldName + "/" + objClass);

                            if (!_nameToPdmRelationKeyDict.ContainsKey(parentName + "/" + newName + "/" + objClass))
                            {
                                _nameToPdmRelationKeyDict.Add(parentName + "/" + newName + "/" + objClass, v);
                            }
                        }
                    }
                }

                // At most one entry can match a dictionary key. Its set moves to the new name,
                // unless the new name already owns a set; then the old set is discarded rather
                // than merged.
                foreach (var entry in _partNumberToInstancesAtLoadDict.Where(entry => entry.Key.Equals(oldName)).ToList())
                {
                    _partNumberToInstancesAtLoadDict.Remove(oldName);
                    if (!_partNumberToInstancesAtLoadDict.ContainsKey(newName))
                    {
                        _partNumberToInstancesAtLoadDict.Add(newName, entry.Value);
                    }
                }

                // changes the part name as child
                foreach (var item in _partNumberToInstancesAtLoadDict)
                {
                    // Changes are collected first and applied after the inner loop, because a
                    // HashSet cannot be changed while it is enumerated. The outer loop changes
                    // only set contents, not the dictionary, so its enumeration can continue.
                    HashSet<Tuple<string, string>> addedSet = new HashSet<Tuple<string, string>>();
                    List<Tuple<string, string>> removeSet = new List<Tuple<string, string>>();

                    foreach (Tuple<string, string> instance in item.Value)
                    {
                        if (instance.Item2.Equals(oldName))
                        {
                            addedSet.Add(new Tuple<string, string>(instance.Item1, newName));
                            removeSet.Add(instance);
                        }
                    }

                    foreach (var removeItem in removeSet)
                    {
                        item.Value.Remove(removeItem);
                    }

                    // Each renamed pair keeps its instance name, so ("inst1","old") becomes
                    // ("inst1","new"); if an identical pair already exists, the two merge into
                    // one.
                    item.Value.UnionWith(addedSet);
                }
            }
        }

        /// <summary>
        /// Moves a name's object link from one key to another. It recovers the name and class from
        /// the old key's reverse entry and re-runs SetLinkToPdmObject, which also removes the old
        /// key's reverse entry.
        /// </summary>
        public void ChangeLinkToPdmObject(string oldPdmObjKey, string newPdmObjKey)
        {
            string name = GetNameForPdmObjectKey(oldPdmObjKey);

            if (string.IsNullOrEmpty(name))
            {
                Message.Log("CadPdmLinkContainer.ChangeLinkToPdmObject -> '" + oldPdmObjKey + "' -> '" + newPdmObjKey + "' -> no name found for old key !");
                return;
            }

            // The returned class still begins with "/" (see GetClassForPdmObjectKey), so for
            // "a.prt/Part" the new forward key is "a.prt//Part".
            string pdmObjClass = GetClassForPdmObjectKey(oldPdmObjKey);

            if (string.IsNullOrEmpty(pdmObjClass))
            {
                Message.Log("CadPdmLinkContainer.ChangeLinkToPdmObject -> '" + oldPdmObjKey + "' -> '" + newPdmObjKey + "' -> no name found for old key !");
                return;
            }

            SetLinkToPdmObject(name, pdmObjClass, newPdmObjKey);
        }

        //for CAD items
        public IPdmObj GetPdmObject(string name, string objClass)
        {
            // Resolves through the graph on each call. A null result comes either from a name that
            // was never linked or from a key the graph no longer knows; both cases are only
            // logged.
            if (_nameToPdmObjectKeyDict.ContainsKey(name + "/" + objClass))
            {
                string objKey = _nameToPdmObjectKeyDict[name + "/" + objClass];

                Message.Log("CadPdmLinkContainer.GetPdmObject -> name '" + name + "' -> '" + objKey + "'");

                IPdmObj obj = PdmGraphFactory.GetPdmGraph().GetObjectFromKey(objKey);

                if (obj == null)
                {
                    Message.Log("PDM object with key '" + objKey + "' not found");
                    return null;
                }

                return obj;
            }

            Message.Log("CadPdmLinkContainer.GetPdmObject -> name '" + name + "' -> <null>");

            return null;
        }

        /// <summary>
        /// Returns the text before the first slash of the stored combined name, for example "a.prt"
        /// for "a.prt/Part", or null for an unknown key. Names stored by this class always contain
        /// a slash.
        /// </summary>
        public string GetNameForPdmObjectKey(string key)
        {
            if (_pdmObjectKeyToNameDict.ContainsKey(key))
            {
                string name = _pdmObjectKeyToNameDict[key];

                Message.Log("CadPdmLinkContainer.GetNameForPdmObjectKey -> key '" + key + "' -> '" + name + "'");

                int index = name.IndexOf("/");
                return name.Substring(0, index);
            }

            Message.Log("CadPdmLinkContainer.GetNameForPdmObjectKey -> key '" + key + "' -> <null>");
            return null;
        }

        /// <summary>
        /// Returns the text from the last slash on, with the slash included: "a.prt/Part" gives
        /// "/Part".
        /// </summary>
        string GetClassForPdmObjectKey(string key)
        {
            if (_pdmObjectKeyToNameDict.ContainsKey(key))
            {
                string name = _pdmObjectKeyToNameDict[key];

                Message.Log("CadPdmLinkContainer.GetNameForPdmObjectKey -> key '" + key + "' -> '" + name + "'");

                int index = name.LastIndexOf("/");
                return name.Substring(index);
            }

            Message.Log("CadPdmLinkContainer.GetNameForPdmObjectKey -> key '" + key + "' -> <null>");
            return null;
        }

        /// <summary>
        /// Builds the combined relation name from the relation's "classification" attribute,
        /// falling back to "Class"; with neither attribute the relation is not linked. Example:
        /// parent "asm.prt", child "bolt.prt" and classification "Structure" give
        /// "asm.prt/bolt.prt/Structure", which is the form GetPdmRelation looks up by default.
        /// </summary>
        public void SetLinkToPdmRelation(string parentName, string name, IPdmRel pdmRelation)
        {
            string combinedName = null;
            if (pdmRelation.PdmAttr.ContainsKey("classification"))
            {
                combinedName = parentName + "/" + name + "/" + pdmRelation.PdmAttr["classification"];
            }
            else
            {
                if (pdmRelation.PdmAttr.ContainsKey("Class"))
                {
                    combinedName = parentName + "/" + name + "/" + pdmRelation.PdmAttr["Class"];
                }
                else
                {
                    Message.Log("CadPdmLinkContainer.SetLinkToPdmRelation failed : classification is missing -> name " + name);
                    return;
                }
            }

            string relationKey = pdmRelation.GetKey();

            SetLinkToPdmRelation(combinedName, relationKey, pdmRelation.ToString(true, true));
        }

        /// <summary>
        /// Does the same two-way update as the object overload. Replacing a name's key drops the
        /// old key's reverse entry, and a key that is already known has its reverse entry
        /// overwritten while the earlier name's forward entry stays. An empty info string falls
        /// back to the key for logging.
        /// </summary>
        void SetLinkToPdmRelation(string combinedName, string key, string pdmRelationInfo = "")
        {
            if (string.IsNullOrEmpty(pdmRelationInfo))
            {
                pdmRelationInfo = key;
            }

            if (!_nameToPdmRelationKeyDict.ContainsKey(combinedName))
            {
                Message.Log("CadPdmLinkContainer.SetLinkToPdmRelation -> key:'" + combinedName + "' -> '" + pdmRelationInfo + "'");

                _nameToPdmRelationKeyDict.Add(combinedName, key);
            }
            else
            {
                string oldKey = _nameToPdmRelationKeyDict[combinedName];
                if (_pdmRelationKeyToNameDict.ContainsKey(oldKey))
                {
                    Message.Log("CadPdmLinkContainer.SetLinkToPdmRelation -> removing old relation key '" + oldKey + "'" +
                                "from _pdmRelationKeyToNameDict (old value:'" + _pdmRelationKeyToNameDict[oldKey] + "')");
                    _pdmRelationKeyToNameDict.Remove(oldKey);
                }

                Message.Log("CadPdmLinkContainer.SetLinkToPdmRelation -> key:'" + combinedName + "': replacing '" + oldKey + "' with '" + pdmRelationInfo + "'");

                _nameToPdmRelationKeyDict[combinedName] = key;
            }

            if (!_pdmRelationKeyToNameDict.ContainsKey(key))
            {
                Message.Log("CadPdmLinkContainer.SetLinkToPdmRelation -> key '" + key + "' -> '" + combinedName + "'");

                _pdmRelationKeyToNameDict.Add(key, combinedName);
            }
            else
            {
                string oldValue = _pdmRelationKeyToNameDict[key];

                Message.Log("CadPdmLinkContainer.SetLinkToPdmRelation -> key '" + key + "': replacing '" + oldValue + "' with '" + combinedName + "'");

                _pdmRelationKeyToNameDict[key] = combinedName;
            }
        }

        /// <summary>
        /// Reuses the full combined name stored for the old key. GetNamesForPdmRelationKey splits
        /// only at the first slash, so joining its two parts gives back the original
        /// "parent/child/class" string, which is then linked to the new key.
        /// </summary>
        public void ChangeLinkToPdmRelation(string oldPdmRelKey, string newPdmRelKey, string objClass)
        {
            Message.Log("CadPdmLinkContainer.ChangeLinkToPdmRelation -> '" + oldPdmRelKey + "' -> '" + newPdmRelKey + "'");

            Tuple<string, string> nameInfo = GetNamesForPdmRelationKey(oldPdmRelKey);

            if (nameInfo == null)
            {
                Message.Log("CadPdmLinkContainer.ChangeLinkToPdmRelation -> '" + oldPdmRelKey + "' -> '" + newPdmRelKey + "' -> no PDM relation found for old key !");
                return;
            }

            string combinedName = nameInfo.Item1 + "/" + nameInfo.Item2;

            SetLinkToPdmRelation(combinedName, newPdmRelKey);
        }

        //for CAD items
        public IPdmRel GetPdmRelation(string parentName, string name, string classification = "Structure")
        {
            // Without a classification argument the lookup uses "Structure", so relations stored
            // under another class must have it passed explicitly.
            string combinedName = parentName + "/" + name + "/" + classification;
            if (_nameToPdmRelationKeyDict.ContainsKey(combinedName))
            {
                string objKey = _nameToPdmRelationKeyDict[combinedName];

                Message.Log("CadPdmLinkContainer.GetPdmRelation -> name '" + combinedName + "' -> '" + objKey + "'");

                // As with objects, a key found in the map that the graph cannot resolve yields
                // null after logging.
                IPdmRel relation = PdmGraphFactory.GetPdmGraph().GetRelationFromKey(objKey);

                if (relation == null)
                {
                    Message.Log("PDM relation with key '" + objKey + "' not found");
                    return null;
                }

                return relation;
            }

            Message.Log("CadPdmLinkContainer.GetPdmRelation -> key '" + combinedName + "' -> <null>");

            return null;
        }

        /// <summary>
        /// Splits the stored name into at most two parts at the first slash: "asm/bolt/Structure"
        /// gives ("asm", "bolt/Structure"). A stored name without a slash throws PwbException, and
        /// an unknown key returns null.
        /// </summary>
        Tuple<string, string> GetNamesForPdmRelationKey(string key)
        {
            if (_pdmRelationKeyToNameDict.ContainsKey(key))
            {
                string combinedName = _pdmRelationKeyToNameDict[key];

                Message.Log("CadPdmLinkContainer.GetNamesForPdmRelationKey -> key '" + key + "' -> '" + combinedName + "'");

                string[] relationNamesArray = combinedName.Split(new char[] { '/' }, 2);

                if (relationNamesArray.Length != 2)
                {
                    throw new PwbException("CadPdmLinkContainer.GetNamesForPdmRelationKey -> string '" + combinedName + "': relationNamesArray.Length == " + relationNamesArray.Length.ToString() + " != 2 !");
                }

                return new Tuple<string, string>(relationNamesArray[0], relationNamesArray[1]);
            }

            Message.Log("CadPdmLinkContainer.GetNamesForPdmRelationKey -> key '" + key + "' -> <null>");
            return null;
        }

        /// <summary>
        /// Records one (instance name, child name) pair under the parent, creating the parent's set
        /// on first use; a pair that is already present is only logged.
        /// </summary>
        public void AddInstanceInfoAtLoad(string parentPartNumber, string childInstanceName, string childPartNumber)
        {
            HashSet<Tuple<string, string>> instanceSet;

            if (_partNumberToInstancesAtLoadDict.ContainsKey(parentPartNumber))
            {
                instanceSet = _partNumberToInstancesAtLoadDict[parentPartNumber];
            }
            else
            {
                instanceSet = new HashSet<Tuple<string, string>>();
                _partNumberToInstancesAtLoadDict.Add(parentPartNumber, instanceSet);
            }

            Tuple<string, string> newInstance = new Tuple<string, string>(childInstanceName, childPartNumber);

            if (instanceSet.Contains(newInstance))
            {
                Message.Log("CadPdmLinkContainer.AddInstanceInfoAtLoad -> '" + parentPartNumber + "' already contains '" + childInstanceName + "'/'" + childPartNumber + "'");
            }
            else
            {
                Message.Log("CadPdmLinkContainer.AddInstanceInfoAtLoad -> '" + parentPartNumber + "': adding '" + childInstanceName + "'/'" + childPartNumber + "'");

                instanceSet.Add(newInstance);
            }
        }

        /// <summary>
        /// Brings the recorded instances of one child under a parent in line with the current
        /// instance names, which are the keys of instancesCurrent. Missing pairs are added, and
        /// then each recorded pair for this child whose instance name is not current is removed.
        /// Example: recorded ("i1","c") and ("i2","c") with current keys {"i1","i3"} end as
        /// ("i1","c") and ("i3","c").
        /// </summary>
        public void UpdateInstanceInfo(string parentPartNumber, string childPartNumber, Dictionary<string, Tuple<ICadInstanceNode, IPdmInstance>> instancesCurrent)
        {
            HashSet<Tuple<string, string>> instanceSet;

            if (_partNumberToInstancesAtLoadDict.ContainsKey(parentPartNumber))
            {
                instanceSet = _partNumberToInstancesAtLoadDict[parentPartNumber];
            }
            else
            {
                instanceSet = new HashSet<Tuple<string, string>>();
                _partNumberToInstancesAtLoadDict.Add(parentPartNumber, instanceSet);
            }

            foreach (var item in instancesCurrent)
            {
                Tuple<string, string> newInstance = new Tuple<string, string>(item.Key, childPartNumber);
                if (instanceSet.Contains(newInstance))
                {
                    Message.Log("CadPdmLinkContainer.UpdateInstanceInfo -> '" + parentPartNumber + "' already contains '" + item.Key + "'/'" + childPartNumber + "'");
                }
                else
                {
                    Message.Log("CadPdmLinkContainer.UpdateInstanceInfo -> '" + parentPartNumber + "': adding '" + item.Key + "'/'" + childPartNumber + "'");

                    instanceSet.Add(newInstance);
                }
            }

            // This is a lazy query over instanceSet, read in the loop below. Removal waits for the
            // final loop, because the set cannot change while it is being read.
            var foundTuples = instanceSet.Where(inst => inst.Item2.Equals(childPartNumber));
            List<string> deleteTuples = new List<string>();

            if (foundTuples.Count() > 0)
            {
                foreach (var tuple in foundTuples)
                {
                    if (!instancesCurrent.ContainsKey(tuple.Item1))
                    {
                        Message.Log("CadPdmLinkContainer.UpdateInstanceInfo -> '" + parentPartNumber + "': remove '" + tuple.Item1 + "'/'" + tuple.Item2 + "'");
                        deleteTuples.Add(tuple.Item1);
                    }
                }
            }

            foreach (var instanceName in deleteTuples)
            {
                // Removes every pair with that instance name, whatever child the pair names.
                instanceSet.RemoveWhere(tuple => tuple.Item1.Equals(instanceName));
            }
        }

        /// <summary>
        /// True while the key has a reverse entry, meaning it is currently linked to a CAD name.
        /// </summary>
        public bool PdmObjectIsOpenedinCAD(string key)
        {
            return _pdmObjectKeyToNameDict.ContainsKey(key);
        }

        public bool PdmRelationIsOpenedinCAD(string key)
        {
            return _pdmRelationKeyToNameDict.ContainsKey(key);
        }

        /// <summary>
        /// Returns the stored set itself, so changes made by the caller change the container. For
        /// an unknown parent a new empty set is returned but not stored.
        /// </summary>
        public HashSet<Tuple<string, string>> GetInstanceInfoAtLoad(string parentPartNumber)
        {
            if (_partNumberToInstancesAtLoadDict.ContainsKey(parentPartNumber))
            {
                return _partNumberToInstancesAtLoadDict[parentPartNumber];
            }

            return new HashSet<Tuple<string, string>>();
        }

        /// <summary>
        /// Unlinks using the object's "OBID" attribute as the reverse key and BaseFilename + "/" +
        /// item type as the forward key. The forward entry is removed only when the reverse entry
        /// existed.
        /// </summary>
        public void RemoveObject(IPdmObj pdmObjectToRemove)
        {
            if (_pdmObjectKeyToNameDict.ContainsKey(pdmObjectToRemove.PdmAttr["OBID"]))
            {
                _pdmObjectKeyToNameDict.Remove(pdmObjectToRemove.PdmAttr["OBID"]);

                if (_nameToPdmObjectKeyDict.ContainsKey(pdmObjectToRemove.BaseFilename + "/" + pdmObjectToRemove.GetPdmItemType()))
                {
                    _nameToPdmObjectKeyDict.Remove(pdmObjectToRemove.BaseFilename + "/" + pdmObjectToRemove.GetPdmItemType());
                }
            }
        }

        /// <summary>
        /// Removes every forward entry whose value is the relation's OBID, then its reverse entry.
        /// Only when that reverse entry existed is the whole instance set of the left object's
        /// BaseFilename dropped as well.
        /// </summary>
        public void RemoveRelation(IPdmRel pdmRelationToRemove)
        {
            string OBID = pdmRelationToRemove.PdmAttr["OBID"];

            if (_nameToPdmRelationKeyDict.ContainsValue(OBID))
            {
                foreach (var entry in _nameToPdmRelationKeyDict.Where(entry => entry.Value.Equals(OBID)).ToList())
                {
                    _nameToPdmRelationKeyDict.Remove(entry.Key);
                }
            }

            if (_pdmRelationKeyToNameDict.ContainsKey(OBID))
            {
                _pdmRelationKeyToNameDict.Remove(OBID);

                if (_partNumberToInstancesAtLoadDict.ContainsKey(pdmRelationToRemove.GetLeftObject().BaseFilename))
                {
                    _partNumberToInstancesAtLoadDict.Remove(pdmRelationToRemove.GetLeftObject().BaseFilename);
                }
            }
        }

        /// <summary>
        /// Removes every trace of a part name: reverse object entries whose name starts with
        /// "partName//" (the form ChangeLinkToPdmObject stores, whose class keeps its leading
        /// slash) together with their forward entries, relations that name the part as first or
        /// middle segment in either map, its own instance set, and every instance pair that names
        /// it as child.
        /// </summary>
        public void RemoveObject(string partName)
        {
            Message.Log("removed Part from link container '" + partName + "'");

            foreach (var entry in _pdmObjectKeyToNameDict.Where(entry => entry.Value.StartsWith(partName + "//")).ToList())
            {
                _pdmObjectKeyToNameDict.Remove(entry.Key);
                if (_nameToPdmObjectKeyDict.ContainsKey(entry.Value))
                {
                    _nameToPdmObjectKeyDict.Remove(entry.Value);
                }
            }

            // The two relation maps are filtered separately by name text, so an entry in one map
            // is removed even if its partner in the other was already gone.
            foreach (var entry in _nameToPdmRelationKeyDict.Where(entry => entry.Key.StartsWith(partName + "/") || entry.Key.Contains("/" + partName + "/")).ToList())
            {
                _nameToPdmRelationKeyDict.Remove(entry.Key);
            }

            foreach (var entry in _pdmRelationKeyToNameDict.Where(entry => entry.Value.StartsWith(partName + "/") || entry.Value.Contains("/" + partName + "/")).ToList())
            {
                _pdmRelationKeyToNameDict.Remove(entry.Key);
            }

            if (_partNumberToInstancesAtLoadDict.ContainsKey(partName))
            {
                _partNumberToInstancesAtLoadDict.Remove(partName);
            }

            // check if the object itself is a child
            foreach (var item in _partNumberToInstancesAtLoadDict)
            {
                // The first match only decides whether to call RemoveWhere, which then removes all
                // pairs with this child; the set is changed only after its enumeration has ended.
                Tuple<string, string> deleteTuple = null;

                foreach (Tuple<string, string> instance in item.Value)
                {
                    if (instance.Item2.Equals(partName))
                    {
                        deleteTuple = instance;
                        break;
                    }
                }

                if (deleteTuple != null)
                {
                    item.Value.RemoveWhere(instance => instance.Item2.Equals(partName));
                }
            }
        }

        /// <summary>
        /// Empties all five maps; the container can be used again afterwards.
        /// </summary>
        public void Clear()
        {
            _nameToPdmObjectKeyDict.Clear();
            _pdmObjectKeyToNameDict.Clear();
            _nameToPdmRelationKeyDict.Clear();
            _pdmRelationKeyToNameDict.Clear();
            _partNumberToInstancesAtLoadDict.Clear();
        }

        /// <summary>
        /// Writes every map to the log and returns the same text: object maps, then relation maps,
        /// then instance sets, with each forward map followed by "&lt;-&gt;" and its reverse.
        /// </summary>
        public string Print()
        {
            string result = string.Empty;

            Message.Log("CadPdmLinkContainer.Print -> objects:");
            result += "CadPdmLinkContainer.Print -> objects: \n";
            foreach (var entry in _nameToPdmObjectKeyDict)
            {
                Message.Log("\t'" + entry.Key + "' -> '" + entry.Value + "'");
                result += "\t'" + entry.Key + "' -> '" + entry.Value + "'\n";
            }

            Message.Log("\t<->");
            result += "\t<->\n";
            foreach (var entry in _pdmObjectKeyToNameDict)
            {
                Message.Log("\t'" + entry.Key + "' -> '" + entry.Value + "'");
                result += "\t'" + entry.Key + "' -> '" + entry.Value + "'\n";
            }

            Message.Log("CadPdmLinkContainer.Print -> relations:");
            result += "CadPdmLinkContainer.Print -> relations:\n";
            foreach (var entry in _nameToPdmRelationKeyDict)
            {
                Message.Log("\t'" + entry.Key + "' -> '" + entry.Value + "'");
                result += "\t'" + entry.Key + "' -> '" + entry.Value + "'\n";
            }

            Message.Log("\t<->");
            result += "\t<->\n";
            foreach (var entry in _pdmRelationKeyToNameDict)
            {
                Message.Log("\t'" + entry.Key + "' -> '" + entry.Value + "'");
                result += "\t'" + entry.Key + "' -> '" + entry.Value + "'\n";
            }

            Message.Log("CadPdmLinkContainer.Print -> instances at load:");
            result += "CadPdmLinkContainer.Print -> instances at load:\n";
            foreach (var entry in _partNumberToInstancesAtLoadDict)
            {
                Message.Log("\t'" + entry.Key + "' -> ");
                result += "\t'" + entry.Key + "' -> \n";
                foreach (var instance in entry.Value)
                {
                    Message.Log("\t\t'" + instance.Item1 + "'/'" + instance.Item2 + "'");
                    result += "\t\t'" + instance.Item1 + "'/'" + instance.Item2 + "'\n";
                }
            }

            return result;
        }
    }
}
