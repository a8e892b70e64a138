/*
 * Keeps the connector's cache of open NX parts in step with NX part events while a user is logged
 * in to the PDM engine. Register adds one static handler per NX part event to the session, once.
 * Open and create events refresh the part's cache entries, close removes them and raises
 * Engine.NXPartClosed, modify marks the cached node as modified, and rename updates the cached
 * name. Save, save-as and work-part changes are only logged, and failures are logged instead of
 * being passed back to NX.
 */
using System;
using System.Linq;
using NXOpen;
using TELDEVIA.PDM.DataStore;

namespace TELDEVIA.PDM.NXCoreConnector
{
    public class PartCallbacks
    {
        /// <summary>
        /// Set to 1 after the first registration so that later Register calls add no duplicate
        /// handlers.
        /// </summary>
        static int registered = 0;
        static Session theSession;

        public static void PartCreated(BasePart prt)
        {
            if (prt == null)
            { return; }

            Message.Log("Part creation : " + prt.Leaf, 1);
            // New parts go through the same cache path as opened ones.
            PartOpened(prt);
        }

        public static void PartOpened(BasePart prt)
        {
            if (prt == null)
            { return; }

            // Nothing is cached before login, so parts opened earlier are missing from the cache
            // until they are opened again.
            if (!Engine.LoggedIn)
            { return; }
            
            string item_id = "";
            try
            {
                item_id = prt.Leaf;

                Message.Log("Part opened : " + item_id, 1);

                CadInfoCache.CachedNxData.RemoveBasePartFromDictionaries(prt); //Delete first to keep the Actuelle Info

                // A fully loaded part is added together with its children; otherwise only the part
                // itself is added.
                if (prt.IsFullyLoaded)
                { CadInfoCache.CachedNxData.AddBasePartWithChildrenToDictionaries(prt, false); }
                else
                { CadInfoCache.CachedNxData.AddBasePartToDictionaries(prt, false); }
            }
            catch (Exception)
            { Message.Log("Failed to add part to dictionaries " + item_id, 1); }
        }

        public static void PartSaved(BasePart prt)
        {
            if (prt == null)
            { return; }

            Message.Log("Part saved : " + prt.Leaf, 1);
        }

        public static void PartSavedAs(BasePart prt)
        {
            if (prt == null)
            { return; }

            Message.Log("Part saved as : " + prt.Leaf, 1);
        }

        public static void PartClosed(BasePart prt)
        {
            if (prt == null)
            { return; }

            string item_id = "";
            if (Engine.LoggedIn)
            {
                try
                {
                    item_id = prt.Leaf;
                    Message.Log("Part closed : " + prt.Leaf, 1);
                    // The close event is raised only after the cache entry is removed; if the
                    // removal throws, the event is not raised.
                    CadInfoCache.CachedNxData.RemoveBasePartFromDictionaries(prt);
                    NXCoreConnectorPartClosedEventArgs args = new NXCoreConnectorPartClosedEventArgs(item_id);
                    // Raised with a null sender; listeners get only the part's Leaf name.
                    Engine.NXPartClosed(null, args);
                }
                catch
                { Message.Log("Failed to remove part from dictionaries " + item_id, 1); }
            }

        }
        public static void PartModified(BasePart prt)
        {
            if (prt == null)
            { return; }

            string item_id = "";
            if (Engine.LoggedIn)
            {
                try
                {
                    item_id = prt.Leaf;
                    Message.Log("Part modified : " + item_id, 1);

                    // The part's Leaf is used as the item number for the lookup. Parts that are
                    // not cached give null and are left unchanged.
                    ICadReferenceNode cad_ref = CadInfoCache.CachedNxData.GetRefItfFromItemNumber(prt.Leaf);

                    if (cad_ref != null)
                    {
                        cad_ref.SetModifyState(Item.ModifyStateType.Modified);
                    }
                }
                catch
                { Message.Log("Failed to apply modify state to part " + item_id, 1); }
            }

        }
        public static void PartRenamed(BasePart prt)
        {
            if (prt == null)
            { return; }

            Message.Log("Part renamed : " + prt.Leaf, 1);
            if (Engine.LoggedIn)
            {
                try
                {
                    // Exceptions are caught and logged only, so a failed rename leaves the old
                    // name in the cache.
                    CadInfoCache.CachedNxData.UpdateCachedName(prt);
                }
                catch
                { Message.Log("Failed to update part name in cache " + prt.Leaf, 1); }
            }
        }

        public static void WorkPartChanged(BasePart prt)
        {
            if (prt == null)
            { return; }
            string item_id = "";
            try
            {
                
                item_id = prt.Leaf;
                // Only logs the new work part; any exception, including one from reading Leaf, is
                // ignored.
                Message.Log("Workpart changed : " + item_id, 1);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Gets the NX session on first use. Register always returns 0, including when the handlers
        /// were already registered.
        /// </summary>
        public static int Register()
        {
            if (theSession == null)
                theSession = Session.GetSession();

            if (registered == 0)
            {
                theSession.Parts.AddPartCreatedHandler(PartCreated);
                theSession.Parts.AddPartOpenedHandler(PartOpened);
                theSession.Parts.AddPartSavedHandler(PartSaved);
                theSession.Parts.AddPartSavedAsHandler(PartSavedAs);
                theSession.Parts.AddPartClosedHandler(PartClosed);
                theSession.Parts.AddPartModifiedHandler(PartModified);
                theSession.Parts.AddPartRenamedHandler(PartRenamed);
                theSession.Parts.AddWorkPartChangedHandler(WorkPartChanged);

                registered = 1;
                Message.Log("Registered part callbacks.", 1);
            }

            return 0;
        }
    }
}
