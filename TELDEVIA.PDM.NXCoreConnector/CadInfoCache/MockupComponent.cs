/*
 * Stands in for a CAD assembly component backed by a PDM object. Display name and sub-file id are
 * read through the base class's Attr under fixed keys, while structure and geometry queries return
 * empty, null or default values. The refresh and alwaysRetrieveCurrentValue flags are ignored.
 */
using System.Collections.Generic;
using TELDEVIA.PDM.DataStore;

namespace TELDEVIA.PDM.NXCoreConnector.CadInfoCache
{
   public class MockupComponent: MockupNxObject, IComponent
    {
        public bool CompExistsInSession { get; } = true;

        public MockupComponent(IPdmObj pdmObject):base(pdmObject)
        { }

        public string GetDisplayName(bool alwaysRetrieveCurrentValue = false)
        {
            return Attr["DisplayName"];
        }

        public string GetSubFileIdString(bool alwaysRetrieveCurrentValue = false)
        {
            return Attr["sub_file_id"];
        }

        /// <summary>
        /// The matrix is discarded, so GetTrafoMatrix still returns a new default one.
        /// </summary>
        public void SetTrafoMatrix(TransformationMatrix trafoMatrix) { }

        public TransformationMatrix GetTrafoMatrix(bool alwaysRetrieveCurrentValue = false)
        {
            return new TransformationMatrix();
        }

        public IBasePart GetCorrespondingPartFromSession(bool refresh = false, bool includeDirectLinks = false,
            bool alwaysRetrieveCurrentValue = false)
        {
            return null;
        }

        public IComponent GetParentComponent(bool alwaysRetrieveCurrentValue = false)
        {
            // Hands null to the conversion helper instead of looking up a parent.
            return CadInfoUtil.ToIComponent(null);
        }

        public Dictionary<string, IComponent> GetChildComponents(bool alwaysRetrieveCurrentValue = false)
        {
            // A new empty dictionary per call, so callers may modify it freely.
            return new Dictionary<string, IComponent>();
        }

        public Dictionary<string, IComponent> GetAllChildComponents(bool alwaysRetrieveCurrentValue = false)
        {
            return new Dictionary<string, IComponent>();
        }

        public string ValidForIDCalculation(bool alwaysRetrieveCurrentValue = false)
        {
            return null;
        }

        public void CacheAllValues() { }

        /// <summary>
        /// Never assigned, so Tag is always 0.
        /// </summary>
        public int Tag { get;  }

        public void RemoveCachedChildStructure() { }
    }
}
