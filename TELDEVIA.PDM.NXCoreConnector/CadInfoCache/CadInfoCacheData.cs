namespace TELDEVIA.PDM.NXCoreConnector.CadInfoCache
{
   using NXOpen;
   using TELDEVIA.PDM.DataStore;
   using TELDEVIA.PDM.DataStore.CacheImpl;

   /// <summary>
   /// Cache data for all CAD objects
   /// </summary>
   public class CadInfoCacheData
   {
      /// <summary>
      /// Every lookup below queries this graph. The constructor rejects null, so it is never null
      /// once built.
      /// </summary>
      private readonly IPdmGraph _pdmGraph;

      public CadInfoCacheData(IPdmGraph pdmGraph)
      {
         _pdmGraph = pdmGraph;

         if (_pdmGraph == null)
         {
            // Failing here surfaces a missing graph at construction rather than on the first
            // lookup.
            throw new PwbException("CadInfoCache.CadInfoCache -> _pdmGraph == null !");
         }
      }

      /// <summary>
      /// update the merged pdm graph with CAD objects defined in a response file
      /// </summary>
      /// <param name="filePath">file path</param>
      public void UpdateFromFile(string filePath)
      {
         // Objects loaded here become visible to all three lookups below, since they share this
         // graph.
         _pdmGraph.UpdateFromResponseFile(filePath, null, null);
      }

      /// <summary>
      /// returns the first CadInfoObj where attributeName == attributeValue.
      /// 
      /// Limitation: if we have more than one Object which fulfills the filter condition, we can only get one by this method.
      /// We then get the first which exists. This seems to be the best we can do.
      /// </summary>
      /// <param name="attributeName">the name of the attribute</param>
      /// <param name="attributeValue">the value of the attribute</param>
      public CadInfoObj GetFirstObjectWithAttributeValue(string attributeName, string attributeValue)
      {
         var pdmObject = _pdmGraph.GetFirstObjectWithAttributeValue(attributeName, attributeValue);

         // A miss returns null rather than a wrapper around null, so callers must check for null.
         return pdmObject == null ? null : new CadInfoObj(pdmObject);
      }

      /// <summary>
      /// returns the first MockupBasePart where attributeName == attributeValue.
      /// 
      /// Limitation: if we have more than one Object which fulfills the filter condition, we can only get one by this method.
      /// We then get the first which exists. This seems to be the best we can do.
      /// </summary>
      /// <param name="attributeName">the name of the attribute</param>
      /// <param name="attributeValue">the value of the attribute</param>
      public MockupBasePart GetFirstMockupBasePartWithAttributeValue(string attributeName, string attributeValue)
      {
         // The lookup is not filtered by kind. The object found is the same one the plain lookup
         // would return; only the wrapper type differs.
         var pdmObject = _pdmGraph.GetFirstObjectWithAttributeValue(attributeName, attributeValue);

         return pdmObject == null ? null : new MockupBasePart(pdmObject);
      }

      /// <summary>
      /// returns the first MockupComponent where attributeName == attributeValue.
      /// 
      /// Limitation: if we have more than one Object which fulfills the filter condition, we can only get one by this method.
      /// We then get the first which exists. This seems to be the best we can do.
      /// </summary>
      /// <param name="attributeName">the name of the attribute</param>
      /// <param name="attributeValue">the value of the attribute</param>
      public MockupComponent GetFirstMockupComponentWithAttributeValue(string attributeName, string attributeValue)
      {
         var pdmObject = _pdmGraph.GetFirstObjectWithAttributeValue(attributeName, attributeValue);

         return pdmObject == null ? null : new MockupComponent(pdmObject);
      }
   }
}
