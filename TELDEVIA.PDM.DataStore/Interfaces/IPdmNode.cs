/*
 * Declares what PDM objects and relations share: XML reading and writing, a string key, two string
 * attribute dictionaries and flags comparing with CAD.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace TELDEVIA.PDM.DataStore
{
    public interface IPdmNode
    {
        /// <summary>
        /// The action index passed here is what LastUpdatedOnActionIndex reports back.
        /// </summary>
        void FromXml(XElement rootXmlElement, int currentActionIndex);
        int LastUpdatedOnActionIndex();
        void UpdateActionIndex(int actionIndex);
        XElement ToXml();
        void SetKey(string key);
        string GetKey();
        string GetPdmClass();
        string GetPdmItemType();
        Dictionary<string, string> PdmAttr { get; set; }
        Dictionary<string, string> PwbInfoAttr { get; set; }
        string ToString();
        bool IsRetrievedFromPdm();
        bool IsDifferentFromCad { get; set; }
        bool IsMissingInCad { get; set; }
    }
}
