using System;
using System.Xml.Linq;

namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// One field of a form (Login, Query, Register, Properties, server dialogs)
    /// </summary>
    public class FormAttribute
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Value { get; set; }
        public string WidgetType { get; set; }
        public bool Required { get; set; }
        /// <summary>
        /// Defaults to Update when nothing sets it.
        /// </summary>
        public FormAttributeMode Mode { get; set; } = FormAttributeMode.Update;
        private string _dataSourceName;
        private DataSource _dataSource;

        /// <summary>
        /// Values to choose from (combo boxes); a named data source is looked up in the settings when read
        /// </summary>
        public DataSource DataSource
        {
            // A named source is looked up again on every read, so it follows changes in the
            // settings.
            get { return _dataSourceName != null ? Settings.Instance.GetDataSourceForAttribute(_dataSourceName) : _dataSource; }
            // Setting a source directly drops the name, so the given value is returned from then
            // on.
            set { _dataSourceName = null; _dataSource = value; }
        }

        public FormAttribute() { }

        public FormAttribute(FormAttribute copy)
        {
            Name = copy.Name;
            DisplayName = copy.DisplayName;
            Value = copy.Value;
            WidgetType = copy.WidgetType;
            Required = copy.Required;
            Mode = copy.Mode;
            // Copies the name and the source reference; both copies share one DataSource.
            _dataSourceName = copy._dataSourceName;
            _dataSource = copy._dataSource;
        }

        /// <summary>
        /// Reads &lt;FormAttribute Name=".." DisplayName=".." WidgetType=".." Required=".." Mode=".." Value=".."&gt; with
        /// optional DataSourceEntry children; a DataSource attribute names a data source of the settings instead
        /// </summary>
        public FormAttribute(XElement source)
        {
            Name = (string)source.Attribute("Name");
            DisplayName = (string)source.Attribute("DisplayName") ?? Name;
            Value = (string)source.Attribute("Value") ?? "";
            WidgetType = (string)source.Attribute("WidgetType") ?? "SingleLineEditor";
            // True only for "true" in any case; anything else or a missing attribute gives false.
            Required = "true".Equals((string)source.Attribute("Required"), StringComparison.InvariantCultureIgnoreCase);
            // A Mode text that is not a FormAttributeMode value makes Enum.Parse throw.
            Mode = Enum.Parse<FormAttributeMode>((string)source.Attribute("Mode") ?? "Update", true);
            _dataSourceName = (string)source.Attribute("DataSource");
            // Always built from the element, but a DataSource name, when given, takes precedence
            // on reading.
            _dataSource = new DataSource(source);
        }

        public override string ToString()
        {
            return DisplayName ?? Name;
        }
    }
}
