/*
 * Settable record for dialog data: name, key, class and form strings, plus a list of form
 * attributes.
 */
using System;
using System.Collections.Generic;

namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// Dataset used by Dialogs 
    /// </summary>
    public class Dialog
    {
        public String Name
        {
            get;
            set;
        }
        public String Key
        {
            get;
            set;
        }

        public String Class
        {
            get;
            set;
        }
        public String Form
        {
            get;
            set;
        }

        /// <summary>
        /// Created once per instance; FormAttributes has no setter and returns this same list, so
        /// callers can change its contents but not replace it.
        /// </summary>
        List<FormAttribute> formAttributes = new List<FormAttribute>();
        /// <summary>
        /// Collection of FormAttribute of the form.
        /// </summary>
        public List<FormAttribute> FormAttributes
        {
            get
            {
                return this.formAttributes;
            }
        }
    }
}
