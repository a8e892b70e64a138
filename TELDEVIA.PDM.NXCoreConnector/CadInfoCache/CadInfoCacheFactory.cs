/*
 * Hands out the CadInfoCacheData built over the PDM graph. Normal calls create it once and then
 * return that same instance, while unit-test calls get a new one each time.
 */
namespace TELDEVIA.PDM.NXCoreConnector.CadInfoCache
{
   using TELDEVIA.PDM.DataStore;
   using TELDEVIA.PDM.DataStore.CacheImpl;

   public static class CadInfoCacheFactory
   {
      private static CadInfoCacheData _CadInfoCacheData;

      public static CadInfoCacheData GetCadInfoCache(bool forUnitTests = false)
      {
         var pdmGraph = PdmGraphFactory.GetPdmGraph(forUnitTests);

         if (forUnitTests)
            return new CadInfoCacheData(pdmGraph);

         if (_CadInfoCacheData == null)
         {
            _CadInfoCacheData = new CadInfoCacheData(pdmGraph);
         }

         return _CadInfoCacheData;
      }
   }
}
