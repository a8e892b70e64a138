using System.Linq;
using TELDEVIA.PDM.DataStore.CacheImpl;

namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// CACHE API
    /// Cache Wrapper to initialize the cache object lazily then you can use the Singleton pattern
    /// </summary>
    public static class Cache
    {
        /// <summary>
        /// private object
        /// </summary>
        private static ICache _instance = null;

        /// <summary>Get Singleton instance</summary>
        public static ICache Instance
        {
            get
            {
                // The graph is built on first access and reused afterwards. The cast throws
                // InvalidCastException if the returned graph does not implement ICache.
                if (_instance == null)
                    _instance = (ICache)PdmGraphFactory.GetPdmGraph(false);

                return _instance;
            }
        }

        /// <summary>
        /// Checks if the pdm project is cached
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static bool Exists(string filename)
        {
            // The trace is disposed when the using block ends, even if Exists throws.
            using (new TimeTrace("TELDEVIA.PDM.DataStore.Cache.Exists", Settings.Instance, true))
                return Cache.Instance.Exists(filename);
        }

        /// <summary>
        /// Tries to find the item number in the PDM cached data;
        /// This respects the PDM vault sub-directory and findes only the given item number from the PDM vault
        /// </summary>
        /// <param name="item_number"></param>
        /// <returns></returns>
        public static Item Find(string item_number)
        {
            using (new TimeTrace("TELDEVIA.PDM.DataStore.Cache.Find", Settings.Instance, true))
            {
                Item item = null;
                // This is the shared container, not the per-call instance used for unit tests.
                var col = CadPdmLinkContainerFactory.GetCadPdmLinkContainer();
                // The lookup is limited to the "/CAD" vault sub-directory.
                var pdm_obj = col.GetPdmObject(item_number, "/CAD");

                // Returns null when the item number is not found under "/CAD".
                if (pdm_obj != null)
                {
                    // The Item is built from the PDM object alone, with the fixed type path
                    // "/CAD/Mechanical/Part".
                    item = new Item(null, null, null, pdm_obj, "/CAD/Mechanical/Part", null, true);
                }

                return item;
            }
        }
    }
}
