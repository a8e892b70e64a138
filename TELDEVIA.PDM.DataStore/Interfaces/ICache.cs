/*
 * Declares a cache of Item entries that can be listed, found by item number, checked by filename,
 * removed and cleared.
 */
using System.Collections.Generic;

namespace TELDEVIA.PDM.DataStore
{
    public interface ICache
    {
        bool Exists(string filename);
        List<Item> GetItems();
        void RemovePrecise(Item item);
        void RemoveOBID(string obid);
        void Clear();
        Item Find(string item_number);
        string PrintRelations();
    }
}
