/*
 * Settable record describing an action: its name, display name, where it is used, and a disable
 * flag.
 */
using System;

namespace TELDEVIA.PDM.DataStore
{
    public class ActionContext
    {
        public String Name
        {
            get;
            set;
        }
        public String DisplayName
        {
            get;
            set;
        }
        public String UsedIn
        {
            get;
            set;
        }
        public Boolean Disable
        {
            get;
            set;
        }
    }
}
