/*
 * Declares a PDM relation with one left object and a right object per ExpandMode, so the right end
 * can differ for each expand mode.
 */
using System.Collections.Generic;

namespace TELDEVIA.PDM.DataStore
{
    public interface IPdmRel : IPdmNode
    {
        void SetLeftObject(IPdmObj leftPdmObject, ExpandMode expMode);
        void SetRightObject(IPdmObj rightPdmObject, ExpandMode expMode);
        /// <summary>
        /// Enum aliases such as DYNAMIC and Current share one value, so they address the same
        /// dictionary entry.
        /// </summary>
        Dictionary<ExpandMode, IPdmObj> GetRightObjects();
        void SetRelatedObjects(IPdmObj leftPdmObject, IPdmObj rightPdmObject, ExpandMode expMode, bool checkForExistingRelatedObjects = true, bool changeToNewObjectsIfDifferent = false);
        string GetClass();
        string GetLeftObjectKey();
        string GetRightObjectKey(ExpandMode expMode = ExpandMode.asOpenedinCAD);
        string GetRightObjectKeyFromLastExpand();
        void SetRightObjectKey(string key, ExpandMode expMode = ExpandMode.asOpenedinCAD);
        IPdmObj GetLeftObject();
        IPdmObj GetRightObject(ExpandMode expandMode = ExpandMode.asOpenedinCAD);
        /// <summary>
        /// The result has the same shape as GetRightObjects: one right object for each expand mode.
        /// </summary>
        Dictionary<ExpandMode, IPdmObj> UpdateRightObjectsFromPDMAttr(bool fromCAD, bool checkLinkContainer);
        bool IsExpandedAs(ExpandMode expandMode);
        Dictionary<string, IPdmInstance> GetInstances(); // from PDM Attributes
        string ToString(bool includeLeftObject = true, bool includeRightObject = true);
    }
}
