namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// CadPdmLinkContainerQueryFactory
    /// </summary>
    public static class CadPdmLinkContainerFactory
    {
        /// <summary>
        /// Shared container for normal operation. It is created on the first request without the
        /// unit-test flag and reused afterwards.
        /// </summary>
        static CadPdmLinkContainer _CadPdmLinkContainer = null;
        /// <summary>
        /// GetClient
        /// </summary>
        /// <returns></returns>
        public static CadPdmLinkContainer GetCadPdmLinkContainer(bool forUnitTests = false)
        {
            // for the normal operation use implementation where CAD and PDM work items are linked
            if (!forUnitTests)
            {
                // Only the non-test path reads or writes this field, so unit tests never see state
                // left by normal operation.
                if (_CadPdmLinkContainer == null)
                    _CadPdmLinkContainer = new CadPdmLinkContainer();

                return _CadPdmLinkContainer;
            }
            else
            {
                // for the unit tests it is important to use a new instance for every test
                return new CadPdmLinkContainer();
            }
        }
    }
}
