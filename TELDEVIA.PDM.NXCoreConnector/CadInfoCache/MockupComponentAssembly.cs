using TELDEVIA.PDM.DataStore;

namespace TELDEVIA.PDM.NXCoreConnector.CadInfoCache
{
    /// <summary>
    /// Wraps a PDM object with no NX assembly behind it. It never has a root component or owning
    /// part, adding and removing change nothing, and its tag is always 0.
    /// </summary>
    public class MockupComponentAssembly : MockupNxObject, IComponentAssembly
    {
        public MockupComponentAssembly(IPdmObj pdmObject) : base(pdmObject) { }

        public IComponent RootComponent(bool alwaysRetrieveCurrentValue = false)
        {
            return CadInfoUtil.ToIComponent(null, false);  // ComponentAssembly is not a real object, therfore the original version does not exist in Mockup
        }
        public IBasePart OwningPart(bool alwaysRetrieveCurrentValue = false)
        {
            return null;  // cannot return 'this._pdmObject as IBasePart' because it would in that case be a story of consequent circular dependency
        }

        public void AddComponent(IBasePart nodeToAddAsNewInstance, IPdmInstance pdmInstanceToAdd)
        {
            // nothing to do here, as ComponentAssembly is not a part at itself
        }
        public void RemoveComponent(IComponent childInstanceNodeToRemove)
        {
            // nothing to do here, as ComponentAssembly is not a part at itself
        }
        public int Tag()
        {
            // assuming that NX standard for non-initialized elements during  tag  creation  is 0
            return 0;
        }
    }
}
