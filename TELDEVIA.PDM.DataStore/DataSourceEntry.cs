/*
 * Plain holder of four settable string properties with a public parameterless constructor.
 */
using System.Xml.Serialization;

namespace TELDEVIA.PDM.DataStore
{
    public class DataSourceEntry
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string BooleanValue { get; set; }
        public string IconNameValue { get; set; }

        public DataSourceEntry() { }
    }
}
