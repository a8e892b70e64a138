/*
 * Keeps two session-wide caches of the parts open in NX, both keyed by each part's Leaf string.
 * One holds the IBasePart wrapper, and the other holds an occurrence/reference node pair derived
 * from it. Fresh wrappers come from AddBasePartToDictionaries, which has CadInfoUtil rebuild its
 * own wrapper and then derives the pair from it. The removal methods also clear CadInfoUtil's
 * matching entries, so both layers change together. Methods whose changes must be seen elsewhere
 * hand the pair dictionary to GlobalData.NxPartsInSession, and the lookups answer from these
 * dictionaries without querying the NX session.
 */
namespace TELDEVIA.PDM.NXCoreConnector.CadInfoCache
{
   using System.Linq;
   using System.Collections.Generic;
   using NXOpen;
   using TELDEVIA.PDM.DataStore;
   using System;
   using NXOpen.Assemblies;

   /// <summary>
   /// Provides cached info on the session based details (like attribute values)
   /// This is a singleton (one instance per single NX session).
   /// 
   /// Note:
   /// We don't want to create new CAD info objects for all CAD objects in the session and query all attributes. Why?
   /// The session can get really huge and maybe we don't need this for the session without a single PDM related question.
   /// 
   /// If we are lazy, we create CAD info objects as needed and read attributes once when they are queried first.
   /// ATM we have to query all attributes in the session if we want to get some specific attribute value.
   /// </summary>
   public static class CachedNxData
   {
      /// <summary>
      /// Cached IBasePart per part Leaf; CheckPartsInSessionDictionaries walks these keys to find
      /// parts that have left the session.
      /// </summary>
      private static readonly Dictionary<string, IBasePart> _basePartItfsInSessionByLeafString
         = new Dictionary<string, IBasePart>();

      /// <summary>
      /// Occurrence/reference pair per part Leaf; Item1 is null when no occurrence node could be
      /// built from the part's assembly.
      /// </summary>
      private static Dictionary<string, Tuple<ICadOccurrenceNode, ICadReferenceNode>> _cadOccAndRefItfsInSessionByLeafString
         = new Dictionary<string, Tuple<ICadOccurrenceNode, ICadReferenceNode>>();

      /// <summary>
      /// update the dictionary stored in the session's global data during the last session refresh.
      /// </summary>
      public static void UpdatePartsInSessionDictionaries(bool alwaysRetrieveCurrentValues = false)
      {
         // Runs only when current values are requested, and must come before Clear, which empties
         // the caches this walks.
         if (alwaysRetrieveCurrentValues)
         {
            CadInfoUtil.UpdateCachedNames(alwaysRetrieveCurrentValues);
         }

         // Everything is rebuilt from the session, so parts closed since the last refresh drop
         // out; each add passes false so GlobalData is set once, after the loop.
         CadInfoUtil.Clear();
         _basePartItfsInSessionByLeafString.Clear();
         _cadOccAndRefItfsInSessionByLeafString.Clear();

         foreach (Part prt in Session.GetSession().Parts)
         {
            CachedNxData.AddBasePartToDictionaries(prt, false);
         }

         GlobalData.NxPartsInSession = _cadOccAndRefItfsInSessionByLeafString;
      }

      public static void UpdatePartInSessionDictionaries(BasePart prt)
      {
         // For a part already cached in both dictionaries, the pair first gets an occurrence
         // rebuilt from the cached wrapper with current values, keeping the old reference node;
         // the add below then replaces both entries with wrappers built from prt.
         if (_basePartItfsInSessionByLeafString.ContainsKey(prt.Leaf)
            && _cadOccAndRefItfsInSessionByLeafString.ContainsKey(prt.Leaf))
         {
            var oldTuple = _cadOccAndRefItfsInSessionByLeafString[prt.Leaf];
            var newTuple = new Tuple<ICadOccurrenceNode, ICadReferenceNode>(
               CadInfoUtil.ToICadOccurrenceNode(_basePartItfsInSessionByLeafString[prt.Leaf], false, true),
               oldTuple.Item2);
            _cadOccAndRefItfsInSessionByLeafString.Remove(prt.Leaf);
            _cadOccAndRefItfsInSessionByLeafString.Add(prt.Leaf, newTuple);
         }

         CachedNxData.AddBasePartToDictionaries(prt, false);
         // Published even though the add was told not to, so this method always updates
         // GlobalData.
         GlobalData.NxPartsInSession = _cadOccAndRefItfsInSessionByLeafString;
      }

      /// <summary>
      /// Insert-or-replace for one part. ToIBasePart with true always builds and caches a new
      /// wrapper, so repeated calls refresh entries instead of duplicating them. GetCadOccRefTuple
      /// tries the part's root component with current values; if there is none, it stores a null
      /// occurrence with a reference node, reusing the one already cached under this Leaf when
      /// present.
      /// </summary>
      public static void AddBasePartToDictionaries(BasePart prt, bool updateGlobalData = false)
      {
         Message.Log("adding Part in session '" + prt.Leaf + "'", (int)Message.MessageLevel.Info);

         var basePartItf = CadInfoUtil.ToIBasePart(prt, true);
         if (!_basePartItfsInSessionByLeafString.ContainsKey(prt.Leaf))
         {
            _basePartItfsInSessionByLeafString.Add(prt.Leaf, basePartItf);
         }
         else
         {
            _basePartItfsInSessionByLeafString[prt.Leaf] = basePartItf;
         }

         var cadOccRefTuple = CadInfoUtil.GetCadOccRefTuple(basePartItf);
         if (!_cadOccAndRefItfsInSessionByLeafString.ContainsKey(prt.Leaf))
         {
            _cadOccAndRefItfsInSessionByLeafString.Add(prt.Leaf, cadOccRefTuple);
         }
         else
         {
            _cadOccAndRefItfsInSessionByLeafString[prt.Leaf] = cadOccRefTuple;
         }

         if (updateGlobalData)
         {
            GlobalData.NxPartsInSession = _cadOccAndRefItfsInSessionByLeafString;
         }
      }

      /// <summary>
      /// Prunes entries whose part is gone from the session. FindObject reports a missing part by
      /// throwing, so the catch block is the removal path. The keys are copied with ToList because
      /// entries are removed while looping. GlobalData is not republished here.
      /// </summary>
      public static void CheckPartsInSessionDictionaries()
      {
         var parts = Session.GetSession().Parts;
         foreach (var item in _basePartItfsInSessionByLeafString.Keys.ToList())
         {
            BasePart part = null;
            try
            {
               part = parts.FindObject(item);
            }
            catch (Exception)
            {
               if (part == null)
               {
                  // throws an error if not found
                  Message.Log("remove Part from session dictionaries '" + item + "'", (int)Message.MessageLevel.Info);
                  _basePartItfsInSessionByLeafString.Remove(item);

                  if (_cadOccAndRefItfsInSessionByLeafString.ContainsKey(item))
                  {
                     _cadOccAndRefItfsInSessionByLeafString.Remove(item);
                  }

                  CadInfoUtil.RemovePartFromDictionaries(item);
               }
            }
         }

         CadInfoUtil.CheckBasePartDictionary();
      }

      /// <summary>
      /// Walks a component tree depth first, caching the part found under each component's
      /// DisplayName; a null component is ignored. Each recursive call has its own try block, so a
      /// failure is logged and ends only that component's subtree while its siblings still get
      /// processed. A part used by several components is re-added each time, replacing its entries.
      /// </summary>
      public static void AddComponentAndChildrenToDictionaries(Component comp, bool updateGlobalData = false)
      {
         if (comp != null)
         {
            Message.Log(
               "adding Part in session '" + comp.DisplayName + "'",
               (int)Message.MessageLevel.Info);

            try
            {
               // If this lookup throws, the catch below also skips this component's children.
               var part = Session.GetSession().Parts.FindObject(comp.DisplayName);
               if (part != null)
               {
                  CachedNxData.AddBasePartToDictionaries(part, updateGlobalData);
               }

               Message.Log(
                  "adding Child Components in session '" + comp + "'",
                  (int)Message.MessageLevel.Info);

               foreach (var child in comp.GetChildren())
               {
                  CachedNxData.AddComponentAndChildrenToDictionaries(child, updateGlobalData);
               }
            }
            catch (Exception ex)
            {
               Message.Log("CachedNxData.AddComponentAndChildrenToDictionaries -> caught exception '" + ex.Message + "' for '" + comp.DisplayName + "'", (int)Message.MessageLevel.Info);
            }
         }
      }

      public static void AddBasePartWithChildrenToDictionaries(BasePart prt, bool updateGlobalData = false)
      {
         Message.Log(
            "adding Part and Children to session '" + prt.Leaf + "'",
            (int)Message.MessageLevel.Info);

         // An assembly is cached through its root component, whose DisplayName also reaches the
         // part itself; a part without a root component is added on its own.
         if (prt.ComponentAssembly.RootComponent != null)
         {
            CachedNxData.AddComponentAndChildrenToDictionaries(prt.ComponentAssembly.RootComponent, updateGlobalData);
         }
         else
         {
            CachedNxData.AddBasePartToDictionaries(prt);
         }
      }

      /// <summary>
      /// Removes the part's link from the CAD-PDM link container, then both local entries, then
      /// CadInfoUtil's base part, component and component assembly entries for this Leaf; missing
      /// keys are ignored.
      /// </summary>
      public static void RemoveBasePartFromDictionaries(BasePart prt)
      {
         CadPdmLinkContainerFactory.GetCadPdmLinkContainer().RemoveObject(prt.Leaf);

         Message.Log(
           "removed Part from session '" + prt.Leaf + "'",
           (int)Message.MessageLevel.Info);

         if (_basePartItfsInSessionByLeafString.ContainsKey(prt.Leaf))
         {
            _basePartItfsInSessionByLeafString.Remove(prt.Leaf);
         }

         if (_cadOccAndRefItfsInSessionByLeafString.ContainsKey(prt.Leaf))
         {
            _cadOccAndRefItfsInSessionByLeafString.Remove(prt.Leaf);
         }

         CadInfoUtil.RemovePartFromDictionaries(prt);
      }

      public static Dictionary<string, IBasePart> GetBasePartItfsInSessionDict()
      {
         // Returns the live dictionary, so changes made by callers alter the cache itself.
         return _basePartItfsInSessionByLeafString;
      }

      ///<summary>
      /// returns null if the part is not referenced in the CadInfoCache
      ///</summary>
      ///<param name="itm"> the TELDEVIA.PDM.DataStore Item</param>
      public static IBasePart GetPartItfFromItem(Item itm)
      {
         // The key defaults to the item's base filename. For a part item whose corresponding CAD
         // document has an "item_number" attribute, the key becomes the base filename of the
         // corresponding document, fetched again with false.
         var baseFilename = itm.BaseFilename;
         var corDoc = itm.CorrespondingCADDocument(true);

         if (itm.IsPart() && corDoc != null &&
            corDoc.PDMAttributes.ContainsKey("item_number"))
         {
            baseFilename = itm.CorrespondingCADDocument(false).BaseFilename;
         }

         if (!_basePartItfsInSessionByLeafString.ContainsKey(baseFilename))
         {
            return null;
         }

         return _basePartItfsInSessionByLeafString[baseFilename];
      }

      ///<summary>
      /// returns null if the part is not referenced in the CadInfoCache
      ///</summary>
      ///<param name="itemNumber"> the TELDEVIA.PDM.DataStore Item number</param>
      public static IBasePart GetPartItfFromItemNumber(string itemNumber)
      {
         if (!_basePartItfsInSessionByLeafString.ContainsKey(itemNumber))
         {

            return null;
         }

         return _basePartItfsInSessionByLeafString[itemNumber];
      }

      ///<summary>
      /// returns null if the part is not referenced in the CadInfoCache
      ///</summary>
      ///<param name="itemNumber"> the TELDEVIA.PDM.DataStore Item number</param>
      public static ICadReferenceNode GetRefItfFromItemNumber(string itemNumber)
      {
         if (!_cadOccAndRefItfsInSessionByLeafString.ContainsKey(itemNumber))
         {
            return null;
         }

         return _cadOccAndRefItfsInSessionByLeafString[itemNumber].Item2;
      }

      ///<summary>
      /// returns null if the part is not referenced in the CadInfoCache
      ///</summary>
      ///<param name="itemNumber"> the TELDEVIA.PDM.DataStore Item number</param>
      public static ICadOccurrenceNode GetOccItfFromItemNumber(string itemNumber)
      {
         // A cached part can still yield null here when its pair has no occurrence.
         if (!_cadOccAndRefItfsInSessionByLeafString.ContainsKey(itemNumber))
         {
            return null;
         }

         return _cadOccAndRefItfsInSessionByLeafString[itemNumber].Item1;
      }

      public static bool IsPartInSession(string ItemNumber)
      {
         // Answers from the base part cache only, so a part opened since the last refresh or add
         // reports false.
         if (!_basePartItfsInSessionByLeafString.ContainsKey(ItemNumber))
         {
            return false;
         }

         return true;
      }

      public static void UpdateCachedName(BasePart prt)
      {
         // Entries already under the new Leaf are dropped so the re-keying below can Add without a
         // duplicate-key exception.
         if (_basePartItfsInSessionByLeafString.ContainsKey(prt.Leaf))
         {
            _basePartItfsInSessionByLeafString.Remove(prt.Leaf);
         }

         if (_cadOccAndRefItfsInSessionByLeafString.ContainsKey(prt.Leaf))
         {
            _cadOccAndRefItfsInSessionByLeafString.Remove(prt.Leaf);
         }

         // update if a new name is available
         var partsWithJournalIdentifier = _basePartItfsInSessionByLeafString.Where(kp => kp.Value.ExistsInSession() && kp.Value.Leaf(true).Equals(prt.Leaf));
         // A unique existing wrapper that now reports prt.Leaf marks a rename. For example, a part
         // cached under "A" and renamed to "B" matches Leaf(true) == "B": its link is renamed from
         // "A" to "B" and the entry moves to key "B". Zero or several matches fall back to a fresh
         // add.
         if (partsWithJournalIdentifier != null && partsWithJournalIdentifier.Count() == 1)
         {
            var journalIdPart = partsWithJournalIdentifier.First();

            journalIdPart.Value.IsFamilyTemplate(true);

            if (!journalIdPart.Key.Equals(prt.Leaf))
            {
               CadPdmLinkContainerFactory.GetCadPdmLinkContainer().AdaptCadItemName(journalIdPart.Key, prt.Leaf);

               _basePartItfsInSessionByLeafString.Add(prt.Leaf, journalIdPart.Value);
               _basePartItfsInSessionByLeafString.Remove(journalIdPart.Key);
            }

            // update tuple
            var cadOccAndRefItfsInSessionByLeafString = _cadOccAndRefItfsInSessionByLeafString.Where(kp => kp.Value.Item2.ExistsInSession() && kp.Value.Item2.GetName(true).Equals(prt.Leaf));
            // The pair is re-keyed separately, matched by its reference node's name, and only when
            // that match is unique too.
            if (cadOccAndRefItfsInSessionByLeafString != null && cadOccAndRefItfsInSessionByLeafString.Count() == 1)
            {
               var journalIdOccnRef = cadOccAndRefItfsInSessionByLeafString.First();

               if (!journalIdOccnRef.Key.Equals(prt.Leaf))
               {
                  _cadOccAndRefItfsInSessionByLeafString.Add(prt.Leaf, journalIdOccnRef.Value);
                  _cadOccAndRefItfsInSessionByLeafString.Remove(journalIdOccnRef.Key);
               }
            }

            // Published only on the rename path; the fallback add leaves GlobalData as it is.
            GlobalData.NxPartsInSession = _cadOccAndRefItfsInSessionByLeafString;
         }
         else
         {
            CachedNxData.AddBasePartToDictionaries(prt);
         }
      }
   }
}
