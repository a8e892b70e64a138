using System;
using System.Collections.Generic;
using System.Linq;

namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// global data items that must be accessed by integration- and PDM-System-Code. 
    /// </summary>
    public static class GlobalData
    {
        /// <summary>
        /// Item.IsFileOpenableInNX converts the part before the first dot to an integer. If that
        /// fails, the item counts as openable.
        /// </summary>
        public static string NxVersion
        {
            get;set;
        }
        /// <summary>
        /// Returns null when the session map is unset, lacks the key, or holds no reference node
        /// for it. cadPartNumber must not be null, because Dictionary.ContainsKey rejects null
        /// keys.
        /// </summary>
        public static ICadReferenceNode GetCadRefInSessionForPartNumber(string cadPartNumber)
        {
            ICadReferenceNode ret = null;
            var cache = NxPartsInSession;
            if (cache != null && cache.ContainsKey(cadPartNumber))
            {
                var myPair = cache[cadPartNumber];
                if (myPair.Item2!=null)
                    ret = myPair.Item2;
            }
            return ret;
        }
        /// <summary>
        /// Same lookup as above, returning the occurrence node (Item1) instead of the reference
        /// node.
        /// </summary>
        public static ICadOccurrenceNode GetCadOccInSessionForPartNumber(string cadPartNumber)
        {
            ICadOccurrenceNode ret = null;
            var cache = NxPartsInSession;
            if (cache != null && cache.ContainsKey(cadPartNumber))
            {
                var myPair = cache[cadPartNumber];
                if (myPair.Item1 != null)
                    ret = myPair.Item1;
            }
            return ret;
        }

        /// <summary>
        /// hash map with key PartNumber-Revision and value = CAD reference node.
        /// We do this to avoid component not found messages from security integration
        /// </summary>
        public static Dictionary<string, Tuple<ICadOccurrenceNode, ICadReferenceNode>> NxPartsInSession { get; set; }

        public static Credentials CredentialsOfCurrentUser
        {
            get; set;
        }
    }
}
