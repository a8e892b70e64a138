using System;
using System.Xml.Linq;

namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// Context menu action of the query and assembly dialogs
    /// </summary>
    public class MenuEntry : ActionContext
    {
        public string Dialog { get; set; }
        public string ImgUrl { get; set; }
        public string ButtonName { get; set; }
        public string DefaultAction { get; set; }
        public string Confirm { get; set; }
        /// <summary>
        /// Comma separated classes or class prefixes (e.g. "/CAD") the entry is offered for; empty = all
        /// </summary>
        public string ItemClasses { get; set; }

        /// <summary>
        /// Missing attributes fall back as follows: DisplayName to Name, UsedIn and ItemClasses to
        /// empty strings, and Confirm to "true". Dialog, ImgUrl, ButtonName and DefaultAction stay
        /// null.
        /// </summary>
        public MenuEntry(XElement source)
        {
            Name = (string)source.Attribute("Name");
            DisplayName = (string)source.Attribute("DisplayName") ?? Name;
            UsedIn = (string)source.Attribute("UsedIn") ?? "";
            // Only a case-insensitive "true" disables the entry. A missing or any other value
            // leaves it enabled.
            Disable = "true".Equals((string)source.Attribute("Disable"), StringComparison.InvariantCultureIgnoreCase);
            Dialog = (string)source.Attribute("Dialog");
            ImgUrl = (string)source.Attribute("ImgUrl");
            ButtonName = (string)source.Attribute("ButtonName");
            DefaultAction = (string)source.Attribute("DefaultAction");
            Confirm = (string)source.Attribute("Confirm") ?? "true";
            ItemClasses = (string)source.Attribute("ItemClasses") ?? "";
        }
    }
}
