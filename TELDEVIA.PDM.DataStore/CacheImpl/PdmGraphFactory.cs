/*
 * Keeps one shared PdmGraph, created on first use, plus a shared dictionary of temporary objects,
 * and defines PdmNode, which holds a node's key and attributes read from PDM XML.
 * RemoveTempPDMObjects goes through each temporary object's left relations and asks the object on
 * the left side of each relation to drop that relation, then empties the dictionary. A PdmNode
 * gets its key either from FromXml, which rebuilds both attribute dictionaries from "a" and "v"
 * elements, or from SetKey. One of them must run before GetKey, which throws while the key is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Text;
using System.Xml.Linq;

namespace TELDEVIA.PDM.DataStore.CacheImpl
{
    public static class PdmGraphFactory
    {
        /// <summary>
        /// Shared graph returned by every GetPdmGraph call that is not for unit tests.
        /// </summary>
        private static PdmGraph _PdmGraph;
        private static Dictionary<string, IPdmObj> _tempPdmObjectsDictionary;
        /// <summary>
        /// With forUnitTests true, each call returns a new, separate graph and leaves the shared
        /// instance unchanged.
        /// </summary>
        public static IPdmGraph GetPdmGraph(bool forUnitTests = false)
        {
            if (forUnitTests == false)
            {
                if (_PdmGraph == null)
                {
                    _PdmGraph = new PdmGraph();
                }
                return _PdmGraph;
            }
            return new PdmGraph();
        }
        /// <summary>
        /// Created on first call; later calls return the same instance, so callers add entries to
        /// it directly.
        /// </summary>
        public static Dictionary<string, IPdmObj> GetTempPDMObjects()
        {
            if (_tempPdmObjectsDictionary == null)
            {
                _tempPdmObjectsDictionary = new Dictionary<string, IPdmObj>();
            }
            return _tempPdmObjectsDictionary;
        }
        public static void RemoveTempPDMObjects()
        {
            Dictionary<string, IPdmObj> temporaryParentsDict = GetTempPDMObjects();
            foreach (KeyValuePair<string, IPdmObj> kvp in temporaryParentsDict)
            {
                IPdmObj temporaryParent = kvp.Value;
                // Whatever the variable name says, these are the relations that
                // GetLeftRelationsDict returns for the temporary object.
                Dictionary<string, IPdmRel> rightSideRelations = temporaryParent.GetLeftRelationsDict("", ExpandMode.asOpenedinCAD, false);
                foreach (KeyValuePair<string, IPdmRel> leftRelationkvp in rightSideRelations)
                {
                    // A relation with no left object is skipped.
                    IPdmObj childAssy = leftRelationkvp.Value.GetLeftObject();
                    if (childAssy != null)
                    {
                        childAssy.RemoveRightRelation(leftRelationkvp.Value);
                    }
                }
            }
            // The clear runs only after the loop, because changing the dictionary while it is
            // being enumerated throws.
            temporaryParentsDict.Clear();
        }
    }
    internal class PdmNode : IPdmNode
    {
        private string _key;
        private int _lastUpdatedOnActionIndex; // Used to take decision about sync , we need to know against which sequence number data is from
        protected bool _IsRetrievedFromPdm;
        protected bool _IsDifferentFromCad;
        protected bool _IsMissingInCad;
        public string RootXmlElementName { get; set; }
        /// <summary>
        /// OBID holds the node key; FromXml and SetKey both read or write it through PdmAttr.
        /// </summary>
        private readonly string _pdmKeyAttr = "OBID";
        protected readonly string _pdmClassAttr = "Class";
        protected readonly string _pwbInfoClassAttr = "PwbClass";
        protected readonly string _pwbInfoPartNumberAttr = "CadPartNumber";
        protected readonly string _pwbInfoInstanceNamesAttr = "CadInstanceNames";
        public Dictionary<string, string> PdmAttr { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> PwbInfoAttr { get; set; } = new Dictionary<string, string>();
        public PdmNode()
        {
        }
        /// <summary>
        /// Clears and refills both attribute dictionaries, so attributes absent from the new XML do
        /// not survive. It throws if no OBID attribute is found.
        /// </summary>
        public virtual void FromXml(XElement rootXmlElement, int currentActionIndex)
        {
            Message.Log("PdmNode.FromXml -> action index: " + currentActionIndex.ToString(), 1, false, false);

            _IsRetrievedFromPdm = true;
            _lastUpdatedOnActionIndex = currentActionIndex;

            // Fill in XML attributes
            PdmAttr.Clear();
            PwbInfoAttr.Clear();
            // Descendants finds "a" elements at any depth below the root, not only direct
            // children.
            foreach (var attrs in rootXmlElement.Descendants("a"))
            {
                if ("PwbInfo" == (string)attrs.Attribute("name"))
                {
                    foreach (var val in attrs.Descendants("v"))
                    {
                        // Add throws if two "v" elements share a name attribute.
                        PwbInfoAttr.Add((string)val.Attribute("name"), (string)val);
                    }
                }
                else
                {
                    // Joins every "v" value, each followed by a newline, so values "x" and "y"
                    // become "x\ny\n".
                    StringBuilder strb = new StringBuilder();
                    foreach (var allAttributes in attrs.Descendants("v"))
                    {
                        strb.Append((string)allAttributes + Environment.NewLine);
                    }

                    var attrValuesFromPdmXml = strb.ToString();
                    var attrNameFromPdmXml = (string)attrs.Attribute("name");

                    // Empty only when the "a" element has no "v" elements; in that case the
                    // element's own text is stored.
                    if (String.IsNullOrEmpty(attrValuesFromPdmXml))
                    {
                        // Add throws on a repeated attribute name.
                        PdmAttr.Add(attrNameFromPdmXml, (string)attrs);
                    }
                    else
                    {
                        PdmAttr.Add(attrNameFromPdmXml, attrValuesFromPdmXml);
                    }
                }
            }
            if (PdmAttr.ContainsKey(_pdmKeyAttr) == false)
            {
                throw new PwbException("PdmNode.FromXml -> no '" + _pdmKeyAttr + "' attribute (key) !");
            }
            _key = PdmAttr[_pdmKeyAttr];
        }
        public int LastUpdatedOnActionIndex() 
        {
            return _lastUpdatedOnActionIndex;
        }
        public void UpdateActionIndex(int actionIndex)
        {
            _lastUpdatedOnActionIndex = actionIndex;
        }
        /// <summary>
        /// Returns an empty element named RootXmlElementName and throws if that name is not set.
        /// </summary>
        public virtual XElement ToXml()
        {
            if (String.IsNullOrEmpty(RootXmlElementName))
            {
                throw new PwbException("PdmNode.ToXml -> _key is empty !");
            }
            XElement root = new XElement(RootXmlElementName);
            return root;
        }
        /// <summary>
        /// Adds OBID when it is absent. Once OBID exists, only the same value is accepted, so a
        /// node's key cannot be changed through SetKey.
        /// </summary>
        public virtual void SetKey(string key)
        {
            if (key == null)
            {
                throw new PwbException("PdmNode.SetKey -> key == null !");
            }
            if (PdmAttr.ContainsKey(_pdmKeyAttr) == false)
            {
                PdmAttr.Add(_pdmKeyAttr, key);
            }
            else
            if (PdmAttr[_pdmKeyAttr] != key)
            {
                throw new PwbException("PdmNode.SetKey -> keys don't match ('" + PdmAttr[_pdmKeyAttr] + "' <-> '" + key + "') !");
            }
            _key = key;
        }
        public virtual string GetKey()
        {
            if (string.IsNullOrEmpty(_key))
            {
                throw new PwbException("PdmNode.GetKey -> _key is empty !");
            }
            return _key;
        }
        public string GetPdmClass()
        {
            return CheckAndReturnPdmAttrVal(_pdmClassAttr);
        }
        /// <summary>
        /// Returns the text before the first "/" found from index 1, but only when that slash is at
        /// index 2 or later: "ab/cd" gives "ab", while "a/b" or a class with no slash gives "".
        /// Throws if Class is missing or empty.
        /// </summary>
        public string GetPdmItemType()
        {
            string itemType = "";
            string pdmClass = CheckAndReturnPdmAttrVal(_pdmClassAttr);
            if (pdmClass != null && pdmClass.Length > 0)
            {
                int j = pdmClass.IndexOf("/", 1);
                if (j > 1)
                {
                    itemType = pdmClass.Substring(0, j);
                }
            }
            return itemType;
        }
        /// <summary>
        /// Unlike GetKey and GetPdmClass, this never throws on a missing class or key.
        /// </summary>
        public override string ToString()
        {
            return (PdmAttr.ContainsKey(_pdmClassAttr) ? PdmAttr[_pdmClassAttr] : "") + "/" + _key + " (from PDM:" + _IsRetrievedFromPdm.ToString() + ")";
        }
        public bool IsRetrievedFromPdm()
        {
            return _IsRetrievedFromPdm;
        }

        /// <summary>
        /// Throws when the attribute is absent or its value is empty.
        /// </summary>
        protected string CheckAndReturnPdmAttrVal(string attrName)
        {
            if (PdmAttr.ContainsKey(attrName) == false || String.IsNullOrEmpty(PdmAttr[attrName]))
            {
                throw new PwbException("PdmNode.CheckAndReturnPdmAttrVal -> no '" + attrName + "' attr");
            }
            return PdmAttr[attrName];
        }
        public bool IsDifferentFromCad { get { return this._IsDifferentFromCad; } set { this._IsDifferentFromCad = value; } }
        public bool IsMissingInCad { get { return this._IsMissingInCad; } set { this._IsMissingInCad = value; } }
    }
}
