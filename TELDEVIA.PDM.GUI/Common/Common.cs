/*
 * Builds a two-column WPF form from a list of FormAttribute objects and later copies what the user
 * entered back into those same objects. LoadFormAttributesToGrid adds one auto-height row per
 * attribute. Each row gets a label from CreateLabel in column 0 and a widget from CreateControl in
 * column 1. It returns a map from each attribute to its widget, or to its label when there is no
 * widget. GetValuesOfControls walks that map, so the map is the only link between building and
 * reading. Combo boxes show display names but store entry names, with the Undefined placeholder
 * standing for an empty value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using TELDEVIA.PDM.DataStore;

namespace TELDEVIA.PDM.GUI
{
    /// <summary>
    /// Builds the controls of a form from its attributes and reads the values back
    /// </summary>
    public static class Common
    {
        #region private members
        /// <summary>
        /// Placeholder item put first in a combo box whose attribute has no value. Any selected
        /// text equal to it is read back as null, even when a data source entry has that same
        /// display name.
        /// </summary>
        private const string Undefined = "undefined";
        #endregion

        /// <summary>
        /// Makes the NX main window the owner of the given window
        /// </summary>
        public static void SetParent(Window w)
        {
            // WindowInteropHelper sets the Win32 owner from a raw handle, which the WPF Owner
            // property cannot take for a window that is not WPF. The handle is the main window of
            // the process this code runs in, and an owned window stays above its owner.
            new WindowInteropHelper(w).Owner = Process.GetCurrentProcess().MainWindowHandle;
        }

        /// <summary>
        /// Fills the combo box with the display names of the data source
        /// </summary>
        public static void LoadDataSourceToComboBox(DataSource ds, ComboBox box)
        {
            // Clearing first lets the same box be refilled without piling up entries; items keep
            // the order of ds.Entries.
            box.Items.Clear();
            foreach (DataSourceEntry entry in ds.Entries)
            {
                // Only display names go into the box, so reading a selection back needs a lookup
                // by display name, as GetValuesOfControls does.
                box.Items.Add(entry.DisplayName);
            }
        }

        /// <summary>
        /// One row per attribute: label and control. With readOnly, attributes in ReadOnly mode cannot be changed.
        /// </summary>
        public static Dictionary<FormAttribute, FrameworkElement> LoadFormAttributesToGrid(List<FormAttribute> attrs, Grid grid, double? width = null, bool readOnly = false, SelectionChangedEventHandler onChanged = null)
        {
            Dictionary<FormAttribute, FrameworkElement> map = new Dictionary<FormAttribute, FrameworkElement>();
            // Removes earlier children and rows so the grid can be refilled. Columns are only
            // topped up to two, so any existing column definitions are kept.
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            while (grid.ColumnDefinitions.Count < 2)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            }
            if (width.HasValue)
            {
                grid.Width = width.Value;
            }

            // row is always the index of the RowDefinition just added, so the label and the
            // control of one attribute share a row.
            int row = 0;
            // A null list gives an empty grid and an empty map.
            foreach (FormAttribute fa in attrs ?? new List<FormAttribute>())
            {
                grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                TextBlock label = CreateLabel(fa, row, 0);
                grid.Children.Add(label);
                FrameworkElement control = CreateControl(fa, row, 1);
                // A Label widget has no control, so the label itself goes into the map.
                // GetValuesOfControls skips it through its default case because a TextBlock
                // matches none of its cases.
                if (control == null)
                {
                    map[fa] = label;
                }
                else
                {
                    // Both conditions are needed: readOnly alone does not lock attributes whose
                    // mode allows editing.
                    if (readOnly && fa.Mode == FormAttributeMode.ReadOnly)
                    {
                        SetReadOnly(control);
                    }
                    // The handler is attached after CreateControl has already set SelectedItem, so
                    // the initial selection does not raise it.
                    if (control is ComboBox box && onChanged != null)
                    {
                        box.SelectionChanged += onChanged;
                    }
                    grid.Children.Add(control);
                    // The map is keyed by the attribute object. The same instance listed twice
                    // gets two rows, but only the later control stays in the map.
                    map[fa] = control;
                }
                row++;
            }
            return map;
        }

        /// <summary>
        /// Copies the values of the controls into their attributes; an empty field gives null.
        /// With checkRequired an empty required field is refused.
        /// </summary>
        public static void GetValuesOfControls(Dictionary<FormAttribute, FrameworkElement> map, bool checkRequired = true)
        {
            foreach (KeyValuePair<FormAttribute, FrameworkElement> entry in map)
            {
                FormAttribute fa = entry.Key;
                string value;
                // The type of the control decides how its content becomes a string; any other
                // element, such as a label, is skipped without touching its attribute.
                switch (entry.Value)
                {
                    case TextBox textBox:
                        value = textBox.Text;
                        break;
                    case PasswordBox passwordBox:
                        value = passwordBox.Password;
                        break;
                    case CheckBox checkBox:
                        // An indeterminate (null) check state reads as "false".
                        value = checkBox.IsChecked.GetValueOrDefault() ? "true" : "false";
                        break;
                    case ComboBox comboBox:
                        value = comboBox.SelectedItem as string;
                        // Example: the entry with Name "A1" and DisplayName "Steel" turns the
                        // selection "Steel" into "A1". With no data source or no matching entry,
                        // the display text itself is kept.
                        DataSourceEntry selected = fa.DataSource?.Entries.Find(e => e.DisplayName == value);
                        value = Undefined.Equals(value) ? null : selected != null ? selected.Name : value;
                        break;
                    default:
                        continue;
                }
                // An empty string becomes null, so clearing a text box clears the attribute. A
                // check box always yields "true" or "false" and so never fails the required check.
                fa.Value = string.IsNullOrEmpty(value) ? null : value;
                // The exception stops at the first missing required value. Attributes met earlier
                // in the map have already been overwritten; later ones keep their old values.
                if (checkRequired && fa.Required && fa.Value == null)
                {
                    throw new MyException("Please enter a value for '" + fa.DisplayName + "'.");
                }
            }
        }

        /// <summary>
        /// Places a label with DisplayName in the given cell, adding " *" for required attributes.
        /// For the Label widget type it becomes a bold heading spanning both columns, since such a
        /// row gets no control.
        /// </summary>
        public static TextBlock CreateLabel(FormAttribute fa, int row, int col)
        {
            TextBlock label = new TextBlock() { Text = fa.DisplayName + (fa.Required ? " *" : ""), Margin = new Thickness(2, 4, 6, 4), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, col);
            if ("Label".Equals(fa.WidgetType))
            {
                label.FontWeight = FontWeights.Bold;
                Grid.SetColumnSpan(label, 2);
            }
            return label;
        }

        /// <summary>
        /// The control for the widget type of the attribute, holding its value; none for a Label
        /// </summary>
        public static FrameworkElement CreateControl(FormAttribute fa, int row, int col)
        {
            FrameworkElement control;
            // A null value becomes "" for the widgets. The ComboBox branch still tests fa.Value
            // itself, to tell a missing value apart from a set one.
            string value = fa.Value ?? "";
            switch (fa.WidgetType)
            {
                case "Label":
                    return null;
                case "MultiLineEditor":
                    control = new TextBox() { Text = value, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60 };
                    break;
                case "Password":
                    control = new PasswordBox() { Password = value };
                    break;
                case "SingleCheckBox":
                    // Only "1", or "true" in any letter case, checks the box; any other text,
                    // including "", leaves it unchecked.
                    control = new CheckBox() { IsChecked = value.Equals("1") || value.Equals("true", StringComparison.InvariantCultureIgnoreCase), VerticalAlignment = VerticalAlignment.Center };
                    break;
                case "ComboBox":
                    ComboBox box = new ComboBox();
                    // These entries are used only to match the current value. Without a data
                    // source the list is empty, so nothing matches.
                    List<DataSourceEntry> entries = fa.DataSource?.Entries ?? new List<DataSourceEntry>();
                    LoadDataSourceToComboBox(fa.DataSource ?? new DataSource(null), box);
                    if (string.IsNullOrEmpty(fa.Value))
                    {
                        // The placeholder is added only when there is no value, at index 0, so the
                        // fallback below selects it.
                        box.Items.Insert(0, Undefined);
                    }
                    // The stored value may match either an entry's Name or its DisplayName; the
                    // first match wins.
                    DataSourceEntry selected = entries.FirstOrDefault(e => e.Name == fa.Value || e.DisplayName == fa.Value);
                    // Example: the value "A1" matching Name "A1" selects "Steel". A non-empty
                    // value that matches nothing falls back to the first entry, and that entry is
                    // what reads back. An empty box selects nothing.
                    box.SelectedItem = selected != null ? selected.DisplayName : box.Items.Count > 0 ? box.Items[0] : null;
                    control = box;
                    break;
                default:
                    control = new TextBox() { Text = value };
                    break;
            }
            // Margin and grid position are set here for every widget type; only Label returned
            // earlier.
            control.Margin = new Thickness(2);
            Grid.SetRow(control, row);
            Grid.SetColumn(control, col);
            return control;
        }

        private static void SetReadOnly(FrameworkElement control)
        {
            // A read-only TextBox still lets its text be selected and copied. Every other control,
            // such as a PasswordBox, CheckBox or ComboBox, is disabled instead.
            if (control is TextBox textBox)
            {
                textBox.IsReadOnly = true;
            }
            else
            {
                control.IsEnabled = false;
            }
        }
    }
}
