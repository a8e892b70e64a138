/*
 * Holds a named, typed list of entries read from an XML element: each DataSourceEntry child
 * becomes one entry, in document order, with its display name falling back to its name. Settings
 * and FormAttribute build these from the settings file.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// Named list of values (e.g. item types, combo box entries)
    /// </summary>
    public class DataSource
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public List<DataSourceEntry> Entries { get; } = new List<DataSourceEntry>();

        public DataSource(XElement source)
        {
            // A null element gives an empty source: Name and Type stay null and Entries stays
            // empty, which is how callers get a blank list.
            if (source == null)
            {
                return;
            }
            Name = (string)source.Attribute("Name");
            Type = (string)source.Attribute("Type");
            foreach (XElement entry in source.Elements("DataSourceEntry"))
            {
                Entries.Add(new DataSourceEntry()
                {
                    Name = (string)entry.Attribute("Name"),
                    DisplayName = (string)entry.Attribute("DisplayName") ?? (string)entry.Attribute("Name"),
                    BooleanValue = (string)entry.Attribute("BooleanValue"),
                    IconNameValue = (string)entry.Attribute("IconNameValue")
                });
            }
        }
    }
}
