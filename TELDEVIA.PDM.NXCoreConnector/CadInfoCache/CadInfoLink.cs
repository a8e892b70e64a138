/*
 * Wraps one PDM relation so callers can read its attributes and reach the objects at both ends as
 * CadInfoObj, and a null relation is refused with a PwbException. The right end is fetched with
 * only attributes expanded, and the left end is fetched without an expand mode.
 */
namespace TELDEVIA.PDM.NXCoreConnector.CadInfoCache
{
   using System.Collections.Generic;
   using TELDEVIA.PDM.DataStore;
   using TELDEVIA.PDM.NXCoreConnector;

   public class CadInfoLink
   {
      private readonly IPdmRel _pdmRelation;

      public CadInfoLink(IPdmRel pdmRelation)
      {
         _pdmRelation = pdmRelation;

         if (_pdmRelation == null)
         {
            throw new PwbException("CadInfoLink.CadInfoLink -> _pdmRelation == null !");
         }
      }

      public Dictionary<string, string> Attr
      {
         get
         {
            return _pdmRelation.PdmAttr;
         }
      }

      public CadInfoObj GetLeftInfoObject()
      {
         return new CadInfoObj(_pdmRelation.GetLeftObject());
      }

      public CadInfoObj GetRightInfoObject()
      {
         return new CadInfoObj(_pdmRelation.GetRightObject(DataStore.ExpandMode.ExpandAttributesOnly));
      }
   }
}
