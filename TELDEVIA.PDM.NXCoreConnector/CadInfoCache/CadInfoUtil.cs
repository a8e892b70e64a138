namespace TELDEVIA.PDM.NXCoreConnector.CadInfoCache
{
   using System.Linq;
   using System.Collections.Generic;
   using System;
   using NXOpen;
   using NXOpen.Assemblies;
   using NXOpen.Utilities;
   using TELDEVIA.PDM.DataStore;

   /// <summary>
   /// Process-wide caches of wrappers around NX objects. Base parts are keyed by Leaf, components
   /// by their tag as a string, and component assemblies by ToString. Callers keep getting the same
   /// wrapper until an entry is removed or replaced.
   /// </summary>
   public static class CadInfoUtil
   {
      public static void Clear()
      {
         _basePartDict.Clear();
         _componentDict.Clear();
         _compAssyDict.Clear();
      }

      public static void ClearComponentDictionaries()
      {
         _componentDict.Clear();
      }

      /// <summary>
      /// Drops component entries whose tag no longer resolves. NXObjectManager.Get throws for such
      /// tags. Keys are collected first and removed after the loop, because removing from a
      /// Dictionary while enumerating it throws InvalidOperationException.
      /// </summary>
      public static void UpdateComponentDictionary()
      {
         List<int> componentsToRemove = new List<int>();
         foreach (KeyValuePair<string, OriginalComponent> kp in _componentDict)
         {
            try
            {
               var dummy = NXObjectManager.Get((Tag)Convert.ToInt64(kp.Key));
            }
            catch (Exception)
            {
               componentsToRemove.Add((int)Convert.ToInt64(kp.Key));
            }
         }

         foreach (var item in componentsToRemove)
         {
            _componentDict.Remove(Convert.ToString(item));
         }
      }

      /// <summary>
      /// The equals operator will fail on NX objects if they are replaced with a new instance of the same object, but NX handles them as the same objects.
      /// (Example: we modify a sketch in an assembly: this operation first creates a new sketch instance and after this deletes the existing one, but NX
      /// returns the tags of the existing objects.)
      /// For this reason we create our own cache implementations for NX objects.
      /// </summary>
      public static IBasePart ToIBasePart(this BasePart basePart, bool updateDictionaryEntry = false)
      {
         // Parts with the same Leaf share one entry, so the wrapper for the first such part is
         // returned for the others.
         var key = basePart.Leaf;
         if (!_basePartDict.ContainsKey(key))
         {
            var newBasePart = new OriginalBasePart(basePart);
            _basePartDict.Add(key, newBasePart);
            // The entry is added before its values are cached, so a lookup of the same key made
            // while caching returns this instance.
            newBasePart.CacheAllValues();

            return newBasePart;
         }
         else
         {
            // Replaces the cached wrapper with a fresh one whose values are read again. Holders of
            // the old wrapper keep the stale instance.
            if (updateDictionaryEntry)
            {
               var newBasePart = new OriginalBasePart(basePart);
               _basePartDict[key] = newBasePart;
               newBasePart.CacheAllValues();

               return newBasePart;
            }
            else
            {
               return _basePartDict[key];
            }
         }
      }

      public static IComponent ToIComponent(this Component component, bool updateDictionaryEntry = false)
      {
         var key = component.Tag.ToString();

         // Asking for the display name probes whether the wrapped component still exists. If it
         // throws, the entry is dropped and rebuilt below.
         if (!updateDictionaryEntry)
         {
            try
            {// if an object is deleted this will fail
               if (_componentDict.ContainsKey(key))
               {
                  var dummy = _componentDict[key].GetDisplayName();
                  return _componentDict[key];
               }
            }
            catch (Exception)
            {
               _componentDict.Remove(key);
            }
         }

         // object gets deleted or updateDictionaryEntry is set to true
         if (_componentDict.ContainsKey(key))
         {
            _componentDict.Remove(key);
         }

         var newComp = new OriginalComponent(component);
         // Add throws on an existing key, which is why any old entry is removed first.
         _componentDict.Add(key, newComp);
         newComp.CacheAllValues();

         return newComp;
      }

      public static IComponentAssembly ToIComponentAssembly(this ComponentAssembly compAssy)
      {
         // There is no update flag, so an existing entry is returned even if its cached values are
         // stale.
         var key = compAssy.ToString();
         if (!_compAssyDict.ContainsKey(key))
         {
            var newComp = new OriginalComponentAssembly(compAssy);
            _compAssyDict.Add(key, newComp);
            newComp.CacheAllValues();

            return newComp;
         }
         else
         {
            return _compAssyDict[key];
         }
      }

      /// <summary>
      /// returns null if the item does not exist in any nx session.
      /// </summary>
      /// <param name="itm">the desired item</param>
      public static ICadOccurrenceNode GetICadOccurrenceNodeFromItem(Item itm)
      {
         var itf = CachedNxData.GetPartItfFromItem(itm);
         if (itf == null)
         {
            return null;
         }

         return ToICadOccurrenceNode(itf);
      }

      /// <summary>
      /// Returns a cad occurrence generated from a reference - that means a cad node which does no exist in NX
      /// </summary>
      /// <param name="compItf">the occurrence containing metadata from a pdm or neutral file</param>
      public static ICadOccurrenceNode ToICadOccurrenceNode(this IComponent compItf)
      {
         // Each call creates a new occurrence node. Only the wrapped component is cached.
         return new OriginalCadOccurrenceNode(compItf);
      }

      public static ICadOccurrenceNode ToICadOccurrenceNode(this Component component)
      {
         return new OriginalCadOccurrenceNode(ToIComponent(component));
      }

      public static ICadOccurrenceNode ToICadOccurrenceNode(
         IBasePart basePart,
         bool loadFullyIfNeededForChildNodes = false,
         bool alwaysRetrieveCurrentValue = false)
      {
         var assy = basePart.ComponentAssembly(alwaysRetrieveCurrentValue, true);
         if (assy == null)
         {
            return null;
         }

         IComponent rootComponent = null;
         // A failure reading the root component is logged at info level and treated the same as
         // having no root.
         try
         {
            rootComponent = assy.RootComponent(alwaysRetrieveCurrentValue);
         }
         catch (Exception ex)
         {
            Message.Log("CadInfoUtil.ToICadOccurrenceNode -> caught exception:'" + ex.Message + "'", (int)Message.MessageLevel.Info);
            Message.Log(ex.StackTrace, (int)Message.MessageLevel.Info);
         }

         if (rootComponent == null)
         {
            // The second attempt runs only if the caller asked for it or the part is modified. A
            // part that is not fully loaded is loaded first so that its root component can be
            // read.
            if (loadFullyIfNeededForChildNodes || basePart.IsModified(alwaysRetrieveCurrentValue))
            {
               // e.g. PDM reloads an assembly via journaling while the session holds unloaded parts in memory
               if (basePart.IsFullyLoaded(alwaysRetrieveCurrentValue).Equals(false))
               {
                  basePart.LoadThisPartFully();
               }

               try
               {
                  rootComponent = assy.RootComponent(alwaysRetrieveCurrentValue);
               }
               catch (Exception ex)
               {
                  Message.Log("CadInfoUtil.ToICadOccurrenceNode -> caught exception:'" + ex.Message + "'", (int)Message.MessageLevel.Info);
                  Message.Log(ex.StackTrace, (int)Message.MessageLevel.Info);
               }
            }
         }

         if (rootComponent == null)
         {
            return null;
         }

         return CadInfoUtil.ToICadOccurrenceNode(rootComponent);
      }

      public static ICadReferenceNode GetICadReferenceNodeFromItem(Item itm)
      {
         // Uses the reference node already attached to the item when there is one.
         if (itm.CorrespondingCadRefNode != null)
         {
            // optimization: avoid expensive type checking if possible
            return itm.CorrespondingCadRefNode;
         }

         // fallback
         var itf = CachedNxData.GetPartItfFromItem(itm);
         if (itf == null)
         {
            return null;
         }

         return ToICadReferenceNode(itf);
      }

      ///<summary>
      /// Caching the COM instance over sessions does not work!
      /// So we use our own cache implementations for NX objects.
      ///</summary>
      ///<param name="basePartItf"> the base part occurrence</param>
      public static ICadReferenceNode ToICadReferenceNode(IBasePart basePartItf)
      {
         // Reuses the reference node known for this Leaf. Otherwise the new node built here is not
         // stored anywhere, so each such call yields a separate instance.
         var refer = CachedNxData.GetRefItfFromItemNumber(basePartItf.Leaf());
         if (refer == null)
         {
            return new OriginalCadReferenceNode(basePartItf);
         }
         else
         {
            return refer;
         }
      }

      ///<summary>
      /// Caching the COM instance over sessions does not work!
      /// So we use our own cache implementations for NX objects.
      ///</summary>
      ///<param name="comp"> the component</param>
      public static Tuple<ICadOccurrenceNode, ICadReferenceNode> GetCadOccRefTuple(this Component comp)
      {
         Tuple<ICadOccurrenceNode, ICadReferenceNode> tupl = null;
         var occ = ToICadOccurrenceNode(comp);
         if (occ != null)
         {
            var refer = occ.GetReferenceNode();
            tupl = new Tuple<ICadOccurrenceNode, ICadReferenceNode>(occ, refer);
         }

         return tupl;
      }

      ///<summary>
      /// Caching the COM instance over sessions does not work!
      /// So we use our own cache implementations for NX objects.
      ///</summary>
      ///<param name="basePrtItf"> the base part occurrence</param>
      public static Tuple<ICadOccurrenceNode, ICadReferenceNode> GetCadOccRefTuple(this IBasePart basePrtItf)
      {
         Tuple<ICadOccurrenceNode, ICadReferenceNode> tupl = null;
         // Forces current values. When no occurrence exists, the tuple holds null for the
         // occurrence and a reference node built from the part, so this overload never returns
         // null.
         var occ = ToICadOccurrenceNode(basePrtItf, false, true);
         if (occ != null)
         {
            var refer = occ.GetReferenceNode();
            tupl = new Tuple<ICadOccurrenceNode, ICadReferenceNode>(occ, refer);
         }
         else
         {
            var refer = ToICadReferenceNode(basePrtItf);
            tupl = new Tuple<ICadOccurrenceNode, ICadReferenceNode>(null, refer);
         }

         return tupl;
      }

      /// <summary>
      /// update the cached names stored in the session's global data during the last session refresh.
      /// </summary>
      /// <param name="alwaysRetrieveCurrentValue">bool for always update values</param>
      public static void UpdateCachedNames(bool alwaysRetrieveCurrentValue = false)
      {
         // The getters are called only to refresh what each wrapper caches. Their return values
         // are discarded.
         foreach (var kp in _basePartDict)
         {
            kp.Value.GetName(alwaysRetrieveCurrentValue);
            kp.Value.JournalIdentifier(alwaysRetrieveCurrentValue);
         }

         foreach (var kp in _componentDict)
         {
            kp.Value.GetName(alwaysRetrieveCurrentValue);
            kp.Value.GetDisplayName(alwaysRetrieveCurrentValue);
            kp.Value.JournalIdentifier(alwaysRetrieveCurrentValue);
         }

         foreach (var kp in _compAssyDict)
         {
            kp.Value.GetName(alwaysRetrieveCurrentValue);
            kp.Value.JournalIdentifier(alwaysRetrieveCurrentValue);
         }
      }

      public static void RemovePartFromDictionaries(BasePart prt)
      {
         Message.Log(
           "remove Part from session dictionaries '" + prt.Leaf + "'",
           (int)Message.MessageLevel.Info);

         // The part's own entry is removed by Leaf. The overload below then removes components and
         // assemblies whose name equals that Leaf.
         var key = prt.Leaf;
         if (_basePartDict.ContainsKey(key))
         {
            _basePartDict.Remove(key);
         }

         RemovePartFromDictionaries(prt.Leaf);
      }

      public static void RemovePartFromDictionaries(string prtNumber)
      {
         Message.Log(
           "remove Part from session dictionaries '" + prtNumber + "'",
           (int)Message.MessageLevel.Info);

         // Removes components named like the part and the direct children of such components. The
         // match is exact and case-sensitive. ToList copies the matches so the dictionary can be
         // changed in the loop.
         var components = _componentDict.Values.Where(kp => kp.GetName().Equals(prtNumber) || (kp.GetParentComponent() != null && kp.GetParentComponent().GetName().Equals(prtNumber))).ToList();
         if (components != null)
         {
            foreach (var item in components)
            {
               // The key is rebuilt exactly as ToIComponent builds it.
               var key = item.Tag.ToString();
               if (_componentDict.ContainsKey(key))
               {
                  _componentDict.Remove(key);
               }
            }
         }

         var compAssies = _compAssyDict.Values.Where(val => val.GetName().Equals(prtNumber)).ToList();
         if (compAssies != null)
         {
            foreach (var item in compAssies)
            {
               var key = item.GetInternalKey();
               if (_compAssyDict.ContainsKey(key))
               {
                  _compAssyDict.Remove(key);
               }
            }
         }
      }

      /// <summary>
      /// Keys are copied with ToList so entries can be removed while looping. FindObject throws for
      /// a part that is no longer in the session, and only then is the entry removed.
      /// </summary>
      public static void CheckBasePartDictionary()
      {
         var parts = Session.GetSession().Parts;
         foreach (var item in _basePartDict.Keys.ToList())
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
                  Message.Log(
                    "remove Part from base part dictionary '" + item + "'",
                    (int)Message.MessageLevel.Info);

                  _basePartDict.Remove(item);
               }
            }
         }
      }

      /// <summary>
      /// Lists the keys of the three caches, one per line, under a heading for each cache.
      /// </summary>
      public static string Print()
      {
         var text = "Part names _basePartDict :\n";
         foreach (var item in _basePartDict.Keys)
         {
            text = text + item + "\n";
         }

         text = text + "Component names _componentDict :\n";
         foreach (var item in _componentDict.Keys)
         {
            text = text + item + "\n";
         }

         text = text + "Component Assembly names _componentDict :\n";
         foreach (var item in _compAssyDict.Keys)
         {
            text = text + item + "\n";
         }

         return text;
      }

      private static Dictionary<string, OriginalBasePart> _basePartDict = new Dictionary<string, OriginalBasePart>();

      private static Dictionary<string, OriginalComponent> _componentDict = new Dictionary<string, OriginalComponent>();

      private static Dictionary<string, OriginalComponentAssembly> _compAssyDict = new Dictionary<string, OriginalComponentAssembly>();
   }
}
