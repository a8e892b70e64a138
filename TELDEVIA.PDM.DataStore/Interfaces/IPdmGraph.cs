/*
 * Declares a graph of PDM objects and relations, each reached by a string key, that is filled from
 * a response file or XML element and then changed through create, delete and refresh calls.
 * Relations are created between a left and a right object. The read-write action index pairs with
 * the index that IPdmNode.FromXml and UpdateActionIndex take.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace TELDEVIA.PDM.DataStore
{
    public interface IPdmGraph
    {
        int CurrentActionIndex { get; set; }
        /// <summary>
        /// Unlike UpdateFromResponseXml, this takes no fromCAD flag, and both dictionaries are
        /// optional and default to null.
        /// </summary>
        void UpdateFromResponseFile(string responseFilePath, Dictionary<string, IPdmObj> newPdmObjs = null, Dictionary<string, IPdmRel> newPdmRels = null);
        void UpdateFromResponseXml(XElement responseXmlElem, Dictionary<string, IPdmObj> newPdmObjs = null, Dictionary<string, IPdmRel> newPdmRels = null, bool fromCAD = true);
        IPdmObj CreateNewObject(string itemNumber, string typeName = "none", string key = null);
        IPdmRel CreateNewRelation(string typeName, IPdmObj leftObject, IPdmObj rightObject, string key = null);
        IPdmObj GetObjectFromKey(string key);
        IPdmRel GetRelationFromKey(string key);
        void DeleteObject(string key);
        /// <summary>
        /// The ref overloads take the caller's variable by reference, so an implementation may
        /// reassign it as well as remove the graph entry.
        /// </summary>
        void DeleteObject(ref IPdmObj objectToDelete);
        void DeleteAllVersionsFromObject(string key);
        void DeleteObjectWithAllChildObjects(ref IPdmObj pdmObjectToDelete);
        void DeleteRelation(ref IPdmRel relationToDelete);
        void DeleteRelation(string key);
        void DeleteAllObjects();
        void RefreshObject(ref IPdmObj pdmObject);
        void RefreshRelation(ref IPdmRel pdmRelation);
        IPdmObj GetFirstObjectWithAttributeValue(string attributeName, string attributeValue);
        IPdmObj GetFirstObjectWithAttributeValues(Dictionary<string, string> attributes);
        IPdmObj GetFirstObjectWithBasefilename(string filename);
        void Clear();
        void PrintContent();
        string PrintRelations();
        void RemoveTempItems();
        void UpgradeRelations(IPdmObj objWithNewGeneration);
    }
}
