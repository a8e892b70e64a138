/*
 * Adapts PDM objects to the CAD info interface, answering every query from the object's PDM
 * attribute dictionary rather than from NX. The internal key and the text form both return "OBID",
 * the name returns "item_number", and the journal identifier returns "JournalIdentifier". A
 * missing attribute surfaces as a KeyNotFoundException from the indexer. The
 * alwaysRetrieveCurrentValue flags are accepted but unused, and IsValid always returns true.
 */
namespace TELDEVIA.PDM.NXCoreConnector.CadInfoCache
{
   using System.Collections.Generic;
   using TELDEVIA.PDM.DataStore;

   public class BaseCadInfoObj : IBaseCadInfo
   {
      protected readonly IPdmObj _pdmObject;

      protected BaseCadInfoObj(IPdmObj pdmObject)
      {
         _pdmObject = pdmObject;

         if (_pdmObject == null)
         {
            throw new PwbException("CadInfoObj.CadInfoObj -> _pdmObject == null !");
         }
      }

      public string GetInternalKey(bool alwaysRetrieveCurrentValue = false)
      {
         return this.Attr["OBID"];
      }

      public string GetName(bool alwaysRetrieveCurrentValue = false)
      {
         return this.Attr["item_number"];
      }

      public void UpdateCachedName(string name, bool updateCorrespondingLinkToPDM = false)
      {
         this.GetName(true);
      }

      public string InternalInfoToString(bool includeDirectLinks = false, bool alwaysRetrieveCurrentValue = false)
      {
         return this.Attr["OBID"];
      }

      public bool IsValid()
      {
         return true;
      }

      public Dictionary<string, string> Attr
      {
         get
         {
            return _pdmObject.PdmAttr;
         }
      }

      /// <summary>
      /// Wraps each right-side relation of the given type in a CadInfoLink; with no matches it
      /// returns an empty list, not null.
      /// </summary>
      public List<CadInfoLink> GetLinks(string linkType)
      {
         var rightRelations = _pdmObject.GetRightRelations(linkType, ExpandMode.ExpandAttributesOnly);
         if (rightRelations.Count == 0)
            return new List<CadInfoLink>();

         var retVal = new List<CadInfoLink>();
         foreach (var pdmRel in rightRelations)
         {
            retVal.Add(new CadInfoLink(pdmRel));
         }

         return retVal;
      }
   }

   public class MockupNxObject : BaseCadInfoObj
   {
      public MockupNxObject(IPdmObj pdmObject)
         : base(pdmObject)
      {
      }

      public string JournalIdentifier(bool alwaysRetrieveCurrentValue = false)
      {
         return Attr["JournalIdentifier"];
      }
   }

   public class CadInfoObj : BaseCadInfoObj
   {
      public CadInfoObj(IPdmObj pdmObject)
         : base(pdmObject)
      {
      }
   }
}
