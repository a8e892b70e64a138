/*
 * Models one PDM relation that links a single left object to right objects, one per ExpandMode.
 * The left key lives in PdmAttr, while right keys are kept per mode in private string fields.
 * SetRelatedObjects decides, from the stored keys and two flags, whether to adopt the objects
 * passed in, keep the stored keys, or look objects up in the graph. It also registers this
 * relation on the linked objects. GetLeftObject resolves the left object lazily from its key.
 * UpdateRightObjectsFromPDMAttr and GetInstances read attribute data into a mode-to-object map and
 * into per-instance transformation matrices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace TELDEVIA.PDM.DataStore.CacheImpl
{
    class PdmRel : PdmNode, IPdmRel
    {
        //#########################################################################################
        #region Attributes

        private IPdmObj _leftObject;
        /// <summary>
        /// Name of the PdmAttr entry holding the left object's key; SetRelatedObjects and
        /// GetLeftObject treat that entry, not _leftObject, as the authority.
        /// </summary>
        private readonly string _leftPdmKeyAttr  = "Left";
        /// <summary>
        /// Name of the PdmAttr entry read by GetRightObjectKeyFromLastExpand; right links made by
        /// SetRelatedObjects store their keys per mode in the fields below instead.
        /// </summary>
        private readonly string _rightPdmKeyAttr = "Right";
        /// <summary>
        /// One cached right object per mode; SetRelatedObjects inserts a null placeholder first, so
        /// a mode can be present with no object yet.
        /// </summary>
        private Dictionary<ExpandMode, IPdmObj> _rightObjects = new Dictionary<ExpandMode, IPdmObj>();

        /// <summary>
        /// Per-mode right keys written by SetRightObjectKey and read by GetRightObjectKey; they
        /// start empty, so a first checked right link with no stored key always counts as a
        /// mismatch.
        /// </summary>
        private string _mostUpToDateCurrentId = "";
        private string _mostUpToDateLatestReleasedId = "";
        private string _mostUpToDateLatestAsSavedId = "";
        private string _AsOpendedInCADId = "";
        #endregion Attributes
        //#########################################################################################


        //#########################################################################################
        #region Constructor
        internal PdmRel(string typeName = "none")
        {
            // Seeds the entries whose presence SetRelatedObjects checks before linking, with "-"
            // as the key until a real object is linked.
            PdmAttr.Add( _pdmClassAttr   , typeName);
            PdmAttr.Add( _leftPdmKeyAttr , "-");
            PdmAttr.Add( _rightPdmKeyAttr, "-");

            PwbInfoAttr.Add( _pwbInfoClassAttr         , typeName);
            PwbInfoAttr.Add( _pwbInfoInstanceNamesAttr , "-");
        }

        public override void FromXml(XElement rootXmlElement, int currentActionIndex)
        {
            // Delegates all parsing to PdmNode and links no objects, so the left object is only
            // resolved later through GetLeftObject or SetRelatedObjects.
            Message.Log($"PdmRel.FromXml", 1);
            base.FromXml(rootXmlElement, currentActionIndex);
        }

        public string ToString(bool includeLeftObject = true, bool includeRightObject = true)
        {
            // Builds "left <-> ['key' / 'class'/'names' (index)] <-> right", for example "A <->
            // ['R1' / 'Rel'/'{a}{b}' (3)] <-> B".
            StringBuilder str = new StringBuilder();
            try
            {
                string leftObj = "";
                if (includeLeftObject)
                {
                    // GetLeftObject may throw when its key is not in the graph; the catch below
                    // then yields only the text built so far.
                    leftObj = GetLeftObject() == null ? "null" : GetLeftObject().ToString(false);
                }
                str.Append($"{leftObj}" + " <-> ");
                
                string instanceNamesKey = "CadInstanceNames";
                string instanceNames    = "";
                if (PwbInfoAttr.ContainsKey(instanceNamesKey))
                {
                    // The literal "'/'" closes the quoted class and opens the quoted instance-name
                    // list inside the bracket.
                    instanceNames = $"'/'" + PwbInfoAttr[instanceNamesKey];
                }
                str.Append($"['{GetKey()}" + "' / '" + PwbInfoAttr["PwbClass"] + instanceNames + $"' ({LastUpdatedOnActionIndex()})]" + " <-> ");


                string rightObj = "";
                if (includeRightObject)
                {
                    // Only the asOpenedinCAD right object is shown; other modes never appear in
                    // this text.
                    rightObj = GetRightObject(ExpandMode.asOpenedinCAD) == null ? "null" : GetRightObject(ExpandMode.asOpenedinCAD).ToString(false);
                }
                str.Append($"{rightObj}");
            }
            catch (Exception) { }
            return str.ToString();
        }
        #endregion Constructor
        //#########################################################################################


        //#########################################################################################
        #region Public Methods

        //-----------------------------------------------------------------------------------------
        public bool IsExpandedAs(ExpandMode expandMode)
        {
            // Also true when the mode holds only a null placeholder, because SetRelatedObjects
            // registers the mode before resolving any object.
            return _rightObjects.ContainsKey(expandMode);
        }

        //-----------------------------------------------------------------------------------------
        public void SetLeftObject(IPdmObj leftPdmObject, ExpandMode expMode)
        {
            // Both flags are true: the stored key is checked, but a differing key is replaced by
            // the new object's key. The expMode placeholder is still added to _rightObjects.
            SetRelatedObjects(leftPdmObject, null, expMode, true, true);
        }

        //-----------------------------------------------------------------------------------------
        public void SetRightObject(IPdmObj rightPdmObject, ExpandMode expMode)
        {
            // Right-side counterpart of SetLeftObject; the new key is stored only for expMode.
            SetRelatedObjects(null, rightPdmObject, expMode, true, true);
        }

        //-----------------------------------------------------------------------------------------
        /// <summary>
        /// can be used by plugins like PDM explorer when a new object has to be supersededVersions by another
        /// </summary>
        /// <param name="leftPdmObject"></param>
        /// <param name="rightPdmObject"></param>
        /// <param name="checkForExistingRelatedObjects">usually should be checked to avoid creating wrong links, only turned of during initializiation of an empty graph</param>
        /// <param name="changeToNewObjectsIfDifferent">should be false under normal circumstances, only set to true if version is supseded</param>
        public void SetRelatedObjects(IPdmObj leftPdmObject, IPdmObj rightPdmObject, ExpandMode expMode, bool checkForExistingRelatedObjects = true, bool changeToNewObjectsIfDifferent = false)
        {
            // Registered before any validation, so the mode stays present even if a later step
            // throws.
            if (!_rightObjects.ContainsKey(expMode))
            {
                _rightObjects.Add(expMode, null);
            }
            
            if (leftPdmObject != null)
            {
                if (!PdmAttr.ContainsKey(_leftPdmKeyAttr))
                {
                    throw new PwbException($"PdmRel.SetRelatedObjects -> _leftPdmKeyAttr ({_leftPdmKeyAttr}) not found in PdmAttr !");
                }

                // Unchecked path: the passed object and its key overwrite whatever was stored.
                if (!checkForExistingRelatedObjects) //during initiation of empty graph
                {
                    _leftObject = leftPdmObject;
                    _leftObject.AddRightRelation(this);
                    PdmAttr[_leftPdmKeyAttr] = _leftObject.GetKey();
                }
                else if (PdmAttr[_leftPdmKeyAttr] != leftPdmObject.GetKey())
                {
                    // The stored key differs from the passed object; changeToNewObjectsIfDifferent
                    // decides whether the key or the object wins.
                    Message.Log($"PdmRel.SetRelatedObjects -> PdmAttr[_leftPdmKeyAttr] != leftPdmObject.GetKey() ('{PdmAttr[_leftPdmKeyAttr]}' != '{leftPdmObject.GetKey()}')", 1);

                    if (changeToNewObjectsIfDifferent)
                    {
                        Message.Log($"PdmRel.SetRelatedObjects -> duringSupersede == true -> changing left key from '{PdmAttr[_leftPdmKeyAttr]}' to '{leftPdmObject.GetKey()}'", 1);
                        // Replaces both the cached object and the stored key, and registers this
                        // relation on the new left object.
                        _leftObject = leftPdmObject;
                        _leftObject.AddRightRelation(this);
                        PdmAttr[_leftPdmKeyAttr] = _leftObject.GetKey();
                    }
                    else
                    {
                        Message.Log($"PdmRel.SetRelatedObjects -> duringSupersede == false -> not changing the left object", 1);
                        // The stored key wins and the passed object is ignored. The cache is
                        // re-read from the graph only when it is missing or out of step. Example:
                        // stored key "A", cached "B", passed "C" gives the graph's "A" object, and
                        // AddRightRelation is not called.
                        if (_leftObject == null || _leftObject.GetKey() != PdmAttr[_leftPdmKeyAttr])
                        {
                            var foundPdmObj = PdmGraphFactory.GetPdmGraph(false).GetObjectFromKey(PdmAttr[_leftPdmKeyAttr]);
                            if (foundPdmObj == null)
                            {
                                throw new PwbException($"PdmRel.SetRelatedObjects -> no PDM object found for key '{PdmAttr[_leftPdmKeyAttr]}' !");
                            }
                            Message.Log($"PdmRel.SetRelatedObjects -> setting _leftObject from '{_leftObject?.GetKey()}' to {foundPdmObj.GetKey()}'", 1);
                            _leftObject = foundPdmObj;
                        }
                    }
                }
                else //leftObject is correct set it, but nothing is changecd
                {
                    // The keys already agree; the object is cached and AddRightRelation runs again
                    // on every such call.
                    _leftObject = leftPdmObject;
                    _leftObject.AddRightRelation(this);
                }
            }

            if (rightPdmObject != null)
            {
                if (!PdmAttr.ContainsKey(_rightPdmKeyAttr))
                {
                    throw new PwbException($"PdmRel.SetRelatedObjects -> _rightPdmKeyAttr ({_rightPdmKeyAttr}) not found in PdmAttr !");
                }

                // Mirrors the left side, but the key goes through SetRightObjectKey for this mode
                // instead of into PdmAttr.
                if (!checkForExistingRelatedObjects) //during initiation of empty graph
                {
                    _rightObjects[expMode] = rightPdmObject;
                    _rightObjects[expMode].AddLeftRelation(this);
                    SetRightObjectKey(_rightObjects[expMode].GetKey(), expMode);
                }
                else if (GetRightObjectKey(expMode) != rightPdmObject.GetKey())
                {
                    // The comparison uses the per-mode key, so a mode never linked before compares
                    // "" against the new key.
                    Message.Log($"PdmRel.SetRelatedObjects -> PdmAttr[_rightPdmKeyAttr] != rightPdmObject.GetKey() ('{GetRightObjectKey(expMode)}' != '{rightPdmObject.GetKey()}')", 1);

                    if (changeToNewObjectsIfDifferent)
                    {
                        Message.Log($"PdmRel.SetRelatedObjects -> duringSupersede == true -> changing right key from '{GetRightObjectKey(expMode)}' to '{rightPdmObject.GetKey()}'", 1);
                        _rightObjects[expMode] = rightPdmObject;
                        _rightObjects[expMode].AddLeftRelation(this);
                        SetRightObjectKey(_rightObjects[expMode].GetKey(), expMode);
                    }
                    else
                    {
                        Message.Log($"PdmRel.SetRelatedObjects -> duringSupersede == false -> not changing the right object", 1);
                        // The cache is refreshed when it is null or its key differs from the
                        // "Right" attribute. The lookup itself uses the per-mode key.
                        if (_rightObjects[expMode] == null || _rightObjects[expMode].GetKey() != PdmAttr[_rightPdmKeyAttr])
                        {
                            var foundPdmObj = PdmGraphFactory.GetPdmGraph(false).GetObjectFromKey(GetRightObjectKey(expMode));
                            if (foundPdmObj == null)
                            {
                                throw new PwbException($"PdmRel.SetRelatedObjects -> no PDM object found for key '{GetRightObjectKey(expMode)}' !");
                            }
                            Message.Log($"PdmRel.SetRelatedObjects -> setting _rightObject from '{ _rightObjects[expMode]?.GetKey()}' to {foundPdmObj.GetKey()}'", 1);
                            _rightObjects[expMode] = foundPdmObj;
                        }
                    }
                }
                else //rightObject is correct set it, but nothing is changecd
                {
                    // The keys agree; the object is cached for this mode and the relation is
                    // registered on it again.
                    _rightObjects[expMode] = rightPdmObject;
                    _rightObjects[expMode].AddLeftRelation(this);
                }
            }
        }
        //-----------------------------------------------------------------------------------------
        public string GetClass()
        {
            // Value comes from the base class helper; null or empty values are returned unchanged.
            string relationClass = CheckAndReturnPdmAttrVal(_pdmClassAttr);

            // Only a "/Part" prefix loses its leading slash, for example "/Part/Screw" becomes
            // "Part/Screw", while "/Doc" stays as is.
            if (relationClass != null && relationClass.Count() > 0 && relationClass.StartsWith("/Part"))
            {
                relationClass = relationClass.Substring(1, relationClass.Length - 1);
            }
            return relationClass;
        }
        //-----------------------------------------------------------------------------------------
        public string GetLeftObjectKey()
        {
            return CheckAndReturnPdmAttrVal(_leftPdmKeyAttr);
        }
        //-----------------------------------------------------------------------------------------
        public string GetRightObjectKey(ExpandMode expMode = ExpandMode.asOpenedinCAD)
        {
            // AsSaved, Current and Released each have their own key; asOpenedinCAD and any other
            // mode fall through to the CAD key.
            if(expMode.Equals(ExpandMode.AsSaved))
            {
                return _mostUpToDateLatestAsSavedId;
            }
            else if (expMode.Equals(ExpandMode.Current))
            {
                    return _mostUpToDateCurrentId;
            }
            else if (expMode.Equals(ExpandMode.Released))
            {
                    return _mostUpToDateLatestReleasedId;
            }
            else
            {
                return _AsOpendedInCADId;
            }
        }
        //-----------------------------------------------------------------------------------------
        public string GetRightObjectKeyFromLastExpand()
        {
            // Reads the "Right" attribute rather than a per-mode key;
            // UpdateRightObjectsFromPDMAttr uses this key to find the right object.
            return CheckAndReturnPdmAttrVal(_rightPdmKeyAttr);
        }
        //-----------------------------------------------------------------------------------------
        public void SetRightObjectKey(string key, ExpandMode expMode = ExpandMode.asOpenedinCAD)
        {
            // Only updates the per-mode key field; PdmAttr and _rightObjects are not touched.
            if (expMode.Equals(ExpandMode.AsSaved))
            {
                _mostUpToDateLatestAsSavedId = key;
            }
            else if (expMode.Equals(ExpandMode.Current))
            {
                _mostUpToDateCurrentId = key;
            }
            else if (expMode.Equals(ExpandMode.Released))
            {
                _mostUpToDateLatestReleasedId = key;
            }
            else
            {
                _AsOpendedInCADId = key;
            }
        }
        //-----------------------------------------------------------------------------------------
        public IPdmObj GetLeftObject()
        {
            // A null cache gives a null key, so any non-null stored key triggers a graph lookup. A
            // key that no graph object has throws.
            if (GetLeftObjectKey() != _leftObject?.GetKey() )
            {
                Message.Log($"PdmRel.GetLeftObject -> GetLeftObjectKey():'{GetLeftObjectKey()}', _leftObject.GetKey():'{_leftObject?.GetKey()}'", 1);
                var foundPdmObj = PdmGraphFactory.GetPdmGraph(false).GetObjectFromKey( GetLeftObjectKey() );
                if(foundPdmObj == null)
                {
                    throw new PwbException($"PdmRel.GetLeftObject -> no PDM object found for key '{PdmAttr[_leftPdmKeyAttr]}' !");
                }
                if (_leftObject != null) { Message.Log($"_leftObject:{_leftObject.ToString(false)}", 1); }
                Message.Log($"foundPdmObj:{foundPdmObj.ToString(false)}", 1);
                Message.Log($"PdmRel.GetLeftObject -> setting _leftObject from '{_leftObject?.GetKey()}' to {foundPdmObj.GetKey()}'", 1);
                // Unlike SetRelatedObjects, this replacement does not call AddRightRelation on the
                // found object.
                _leftObject = foundPdmObj;
            }
            return _leftObject;
        }
        //-----------------------------------------------------------------------------------------
        public IPdmObj GetRightObject(ExpandMode expandMode = ExpandMode.asOpenedinCAD)
        {
            // Returns null both for a mode never registered and for a registered mode still
            // holding its null placeholder.
            if (_rightObjects.ContainsKey(expandMode) )
            {
                return _rightObjects[expandMode];
            }
            else
            {
                return null;
            }
        }
        //-----------------------------------------------------------------------------------------
        public Dictionary<ExpandMode, IPdmObj> GetRightObjects()
        {
            // Returns the live dictionary, so changes made by the caller alter this relation's
            // links.
            return _rightObjects;
        }
        //-----------------------------------------------------------------------------------------
        public Dictionary<ExpandMode, IPdmObj> UpdateRightObjectsFromPDMAttr(bool fromCAD, bool checkLinkContainer = false)
        {
            // Builds a new map and leaves _rightObjects unchanged. It is empty when no graph
            // exists and null when the right object is missing from the graph.
            Dictionary<ExpandMode, IPdmObj> retVal = new Dictionary<ExpandMode, IPdmObj>();
            var currentPdmGraph = PdmGraphFactory.GetPdmGraph(false);
            if (currentPdmGraph != null)
            {
                // The same key is looked up twice; the second result serves only as the null
                // check.
                var mainPdmObj = currentPdmGraph.GetObjectFromKey(GetRightObjectKeyFromLastExpand());
                if (currentPdmGraph.GetObjectFromKey(GetRightObjectKeyFromLastExpand()) != null)
                {
                    // Without PwbExpandMode the object's own "1" flags decide; with it, only the
                    // named mode qualifies. Example: no PwbExpandMode, is_current "1", is_released
                    // "0" gives Current and AsSaved.
                    if ((!PwbInfoAttr.ContainsKey("PwbExpandMode") && mainPdmObj.PdmAttr.ContainsKey("is_current") && mainPdmObj.PdmAttr["is_current"].Equals("1"))
                        || (PwbInfoAttr.ContainsKey("PwbExpandMode") &&PwbInfoAttr["PwbExpandMode"].Equals("Current")))
                    {
                        retVal.Add(ExpandMode.Current, mainPdmObj);
                    }
                    if ((!PwbInfoAttr.ContainsKey("PwbExpandMode") && mainPdmObj.PdmAttr.ContainsKey("is_released") && mainPdmObj.PdmAttr["is_released"].Equals("1"))
                        || (PwbInfoAttr.ContainsKey("PwbExpandMode")&&PwbInfoAttr["PwbExpandMode"].Equals("Released")))
                    {
                        retVal.Add(ExpandMode.Released, mainPdmObj);
                    }
                    // AsSaved is added whenever PwbExpandMode is absent, regardless of the
                    // object's flags.
                    if (!PwbInfoAttr.ContainsKey("PwbExpandMode") || (PwbInfoAttr.ContainsKey("PwbExpandMode") && PwbInfoAttr["PwbExpandMode"].Equals("AsSaved")))
                    {
                        retVal.Add(ExpandMode.AsSaved, mainPdmObj);
                    }
                    // asOpenedinCAD is considered only for CAD-originated updates.
                    if (fromCAD)
                    {
                        try
                        {
                            string pdmClass = null;
                            string objClass = mainPdmObj.GetPdmClass();
                            // Takes the class prefix up to the second slash, for example
                            // "/Part/Screw" gives index 5 and "/Part". The search starts at 1, so
                            // the leading slash is skipped. With no second slash, pdmClass stays
                            // null.
                            if (objClass != null && objClass.Length > 1)
                            {
                                var idx = objClass.IndexOf("/", 1);
                                if (idx > 0)
                                {
                                    pdmClass = objClass.Substring(0, idx);
                                }
                            }
                            // Any exception here, such as a missing item_number entry, is
                            // swallowed, and asOpenedinCAD is then left out of the result.
                            var graphObj = CadPdmLinkContainerFactory.GetCadPdmLinkContainer(false).GetPdmObject(mainPdmObj.PdmAttr["item_number"], pdmClass);
                            // The object is accepted for CAD when the link container knows no
                            // object for it, returns this same object, or checkLinkContainer is
                            // false.
                            if (graphObj == null || mainPdmObj.Equals(graphObj) == true || checkLinkContainer == false)
                            {
                                retVal.Add(ExpandMode.asOpenedinCAD, mainPdmObj);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else
                {
                    Message.Log($"PdmGraph.AddNewRelationToDictionary -> cannot update right relation '{ToString(true, true)}' because its right object (key '{GetRightObjectKey(ExpandMode.Current)}') does not exist !", 1);
                    // A null return signals a missing right object, as distinct from the empty map
                    // returned when there is no graph.
                    return null;
                }
            }
            return retVal;
        }
        //-----------------------------------------------------------------------------------------
        public Dictionary<string, IPdmInstance> GetInstances()
        {
            Dictionary<string, IPdmInstance> retVal = new Dictionary<string, IPdmInstance>();

            string[] instanceNames = PwbInfoAttrStringToArray( "CadInstanceNames" );
            // No instance names means no instances; the remaining attributes are not read.
            if (instanceNames.Length == 0)
            {
                return retVal;
            }

            string[] origInstanceNames = PwbInfoAttrStringToArray( "OrigCadInstanceNames" );
            // Current and original names must pair up one-to-one; otherwise the result is empty
            // and the mismatch is only logged.
            if (origInstanceNames.Length != instanceNames.Length)
            {
                Message.Log($"PdmRel.GetInstances -> wrong array lengths for instance name information ({instanceNames.Length.ToString()} <-> {origInstanceNames.Length.ToString()}" + ")", 1);
                return retVal;
            }

            var matrixSize = 4;
            // Indexed [row, column, instance]: each of the 16 cells is its own attribute list with
            // one entry per instance.
            var transformationMatrix = new string[matrixSize, matrixSize, instanceNames.Length];

            for (int i = 0; i < matrixSize; i++)
            {
                for (int j = 0; j < matrixSize; j++)
                {
                    // Any cell list of the wrong length aborts the whole result as empty. Example:
                    // names "{a}{b}" require every cell attribute to hold exactly two entries.
                    var pwbInfoAttrName = TransformationMatrix.GetAttrName(i,j);
                    var currentAttrArr  = PwbInfoAttrStringToArray( pwbInfoAttrName );
                    if (currentAttrArr.Length != instanceNames.Length)
                    {
                        Message.Log($"PdmRel.GetInstances -> wrong array lengths ({currentAttrArr.Length.ToString()} != {instanceNames.Length.ToString()} for '{pwbInfoAttrName}'", 1);
                        return retVal;
                    }
                    for (int k = 0; k < currentAttrArr.Length; k++)
                    {
                        transformationMatrix[i, j, k] = currentAttrArr[k];
                    }
                }
            }

            // Reassembles each instance's 4×4 matrix from the per-cell lists; values are passed to
            // SetValue as strings.
            for (int i = 0; i < instanceNames.Length; i++)
            {
                var name = instanceNames[i];
                var origName = origInstanceNames[i];
                var currentMatrix = new TransformationMatrix();
                for (int j = 0; j < matrixSize; j++)
                {
                    for (int k = 0; k < matrixSize; k++)
                    {
                        currentMatrix.SetValue( j, k, transformationMatrix[j, k, i]);
                    }
                }
                // Keyed by current CAD instance name; Dictionary.Add throws if a name appears
                // twice.
                retVal.Add(name, new PdmInstance(name, origName, currentMatrix, this));
            }
            return retVal;
        }

        #endregion Public Methods
        //#########################################################################################


        //#########################################################################################
        #region Private Methods
        //-----------------------------------------------------------------------------------------
        private string[] PwbInfoAttrStringToArray(string pwbInfoAttrName)
        {
            // A missing attribute gives an empty array, which the callers treat as having no data.
            if (!PwbInfoAttr.ContainsKey(pwbInfoAttrName))
            {
                return new string[] { };
            }

            var rawValue = PwbInfoAttr[pwbInfoAttrName];

            // TrimStart and TrimEnd strip every leading or trailing brace, so "{{a}" becomes "a".
            if (rawValue.StartsWith("{"))
            {
                rawValue = rawValue.TrimStart(new char[] { '{' });
            }
            if (rawValue.EndsWith("}"))
            {
                rawValue = rawValue.TrimEnd(new char[] { '}' });
            }
            // "{a}{b}{c}" splits into three items. An empty value such as "{}" still yields one
            // empty string, so its length is 1, not 0.
            var splitString = rawValue.Split(new string[] { "}{" }, StringSplitOptions.None);
            return splitString;
        }
        #endregion Private Methods
        //#########################################################################################
    }
}
