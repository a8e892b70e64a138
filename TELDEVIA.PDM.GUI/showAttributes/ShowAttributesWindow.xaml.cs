/*
 * Shows, read-only, the PDM attributes of an item and the NX part, instance and occurrence user
 * attributes the caller passes in, each in its own tab grid. The constructor first searches the
 * backend for the item. A single match replaces the caller's item; otherwise the caller's item is
 * used. AddPDMAttribute_Data fills the main tab from the configured form attributes, and
 * AddPartAttribute_Data builds a two-column label/value grid for each user-attribute list. Both
 * show a wait cursor while they build and clear it in finally.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TELDEVIA.PDM.BL;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.NXCoreConnector;


namespace TELDEVIA.PDM.GUI
{
    public partial class ShowAttributesWindow : Window
    {
        #region Privat member
        /// <summary>
        /// Set by LoadFormAttributesToGrid to each PDM form attribute and its control. The OK
        /// handler iterates its keys.
        /// </summary>
        private Dictionary<FormAttribute, FrameworkElement> formAttributesAndControls = new Dictionary<FormAttribute, FrameworkElement>();
        private Dictionary<FormAttribute, FrameworkElement> formAttributesAndControlsPart = new Dictionary<FormAttribute, FrameworkElement>();
        private Dictionary<FormAttribute, FrameworkElement> formAttributesAndControlsIns = new Dictionary<FormAttribute, FrameworkElement>();
        private Dictionary<FormAttribute, FrameworkElement> formAttributesAndControlsOcc = new Dictionary<FormAttribute, FrameworkElement>();
        /// <summary>
        /// The item whose PDM attributes are displayed: the unique backend match, or else the
        /// caller's item.
        /// </summary>
        private Item selectedItem;
        #endregion

        #region Constructors
        public ShowAttributesWindow()
        {
        }

        public ShowAttributesWindow(List<UserDefindedAttributes> ls_NXAttr, List<UserDefindedAttributes> ls_PartAttr, List<UserDefindedAttributes> ls_InstAttr, List<UserDefindedAttributes> ls_OccAttr, Item selItem)
        {
            // A query item of type /CAD/Mechanical/Part that carries only the selected item's
            // number, class and generation plus the NX external owner value, so the search is
            // narrowed to those fields.
            Item queryItem = new Item(null, null, null, null, "/CAD/Mechanical/Part", null, true);
            queryItem.ItemNumber = selItem.ItemNumber;
            queryItem.Class = selItem.Class;
            queryItem.Generation = selItem.Generation;
            queryItem.SetPdmAttribute("external_owner", "CyteNo.Mechanical.NX");//matching on NX external owner attribute
            // The search runs outside the try block, so an exception here skips the error window
            // and goes to the caller.
            List<Item> items = Backend.Instance.DoFindItems(queryItem);

            try
            {
                InitializeComponent();


                // Only an unambiguous hit is used. Null, zero or two or more results fall back to
                // selItem.
                if (items != null && items.Count == 1)
                {
                    selectedItem = items[0];
                }
                else
                {
                    selectedItem = selItem;
                }


                //Main Attributen Reiter Anzeige
                AddPDMAttribute_Data();
                AddPartAttribute_Data(ls_PartAttr, InputFieldsCellPartAttr);
                // Only the instance tab is called with instance set, so only it gets the extra
                // Instance ID row.
                AddPartAttribute_Data(ls_InstAttr, InputFieldsCellInstAttr, true);
                AddPartAttribute_Data(ls_OccAttr, InputFieldsCellOccAttr);

            }
            catch (Exception ex)
            {
              MessageWindow.ShowErrorWindow(ex);
            }
        }
        #endregion

        #region Events

        private void ShowAttributesDialog_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (selectedItem != null)
                {
                    foreach (FormAttribute att in formAttributesAndControls.Keys)
                    {
                        if (att.Name.Equals("name"))
                        {
                            _ = att.Value;
                        }
                    }
                }


                this.Close();

            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex);
            }
        }



        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {

            this.Close();
        }

        private void AddPDMAttribute_Data()
        {
            if (selectedItem != null)
            {

                // CompareTo returns 0 only for an exact match, so any other classification,
                // including the " " passed as the second argument, selects the generic CAD
                // Document header.
                String indAssem = selectedItem.GetPdmAttribute("classification", " ");//Check if its Assy
                int cmpAssembly = indAssem.CompareTo("Assembly");
                int cmpStandard = indAssem.CompareTo("Standard");
                int cmpFamily = indAssem.CompareTo("Mechanical/Partfamily");

                // The display name of the item's class picks which set of form attributes is shown
                // below.
                string partType = Settings.GetDisplayNameByName(
                                        Settings.Instance.ItemTypes,
                                        selectedItem.Class);

                // Tested in the order Assembly, Partfamily, Standard. Each test needs equality, so
                // at most one branch can match.
                if (cmpAssembly == 0)
                {
                    AttributeTab.Header = "BOM Part Attributes";
                }
                else if (cmpFamily == 0)
                {
                    AttributeTab.Header = "CAD Document Family Template Attributes";
                }
                else if (cmpStandard == 0)
                {
                    AttributeTab.Header = "Standard BOM Part Attributes";
                }
                else
                {
                    AttributeTab.Header = "CAD Document Attributes";
                }

                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    //PDM Attributes
                    var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top };

                    // Column 0 sizes itself to the labels, and column 1 takes the remaining width
                    // for the values.
                    ColumnDefinition gridCol1 = new ColumnDefinition();
                    gridCol1.Width = GridLength.Auto;

                    ColumnDefinition gridCol2 = new ColumnDefinition();
                    gridCol2.Width = new GridLength(1, GridUnitType.Star);

                    grid.ColumnDefinitions.Add(gridCol1);
                    grid.ColumnDefinitions.Add(gridCol2);

                    formAttributesAndControls.Clear();


                    List<FormAttribute> attribs = Settings.Instance.GetFormAttributes("Properties", partType);

                    foreach (FormAttribute att in attribs)
                    {
                        // Each attribute first takes its PDM value. If that is exactly one space,
                        // the PWB info attribute with the same name is read instead, with the same
                        // single-space fallback.
                        att.Value = selectedItem.GetPdmAttribute(att.Name, " ");

                        if (att.Value.CompareTo(" ") == 0)
                        {
                            //PWBInfo Atttribute
                            att.Value = selectedItem.GetPwbInfoAttribute(att.Name, " ");
                        }
                    }

                    // Replaces the map with the attribute-to-control pairs of the new grid, whose
                    // controls are built read-only.
                    formAttributesAndControls = Common.LoadFormAttributesToGrid(attribs, grid, null, readOnly: true);

                    // Clearing the cell first means a repeat call replaces the grid instead of
                    // stacking another one.
                    InputFieldsCellPDMAttr.Children.Clear();
                    InputFieldsCellPDMAttr.Children.Add(grid);
                }
                catch (Exception err)
                {
                    MessageWindow.ShowErrorWindow(err);

                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }

            else
            {
                // With no selected item, a centred notice is added in place of the attribute grid.
                // This branch adds to the cell without clearing it.
                var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                grid.RowDefinitions.Add(new RowDefinition());

                Label nopdmdoc = new Label();
                nopdmdoc.Content = "No  PDM document.";

                grid.Children.Add(nopdmdoc);
                InputFieldsCellPDMAttr.Children.Add(grid);
            }
        }

        /// <summary>
        /// Builds one read-only label/value row per user attribute and puts the grid in attr_Grid,
        /// replacing what was there. A null list shows "No PDM document." and an empty list shows
        /// "No attributes existing for this document.". When instance is set and the list is not
        /// empty, an Instance ID row is added at the end.
        /// </summary>
        private void AddPartAttribute_Data(List<UserDefindedAttributes> ls_PartAttr, Grid attr_Grid, Boolean instance = false)
        {

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                //Part and Instance NX User Attributes
                var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top };

                ColumnDefinition gridCol1 = new ColumnDefinition();
                gridCol1.Width = GridLength.Auto;

                ColumnDefinition gridCol2 = new ColumnDefinition();
                gridCol2.Width = new GridLength(1, GridUnitType.Star);

                grid.ColumnDefinitions.Add(gridCol1);
                grid.ColumnDefinitions.Add(gridCol2);

                // The row index passed to CreateLabel and CreateControl. It goes up once per
                // attribute, so a label and its value share a row.
                int i = 0; // counting for rows


                // Display attributes when part attributes are available
                if (ls_PartAttr != null)
                {
                    if (ls_PartAttr.Count > 0)
                    {
                        foreach (UserDefindedAttributes userAtts in ls_PartAttr)
                        {
                            grid.RowDefinitions.Add(new RowDefinition());
                            FormAttribute fa = new FormAttribute();
                            fa.Value = userAtts.Value;//get value

                            // Values longer than 40 characters get a multi-line editor; a
                            // 41-character text, for example, becomes multi-line, while 40 or
                            // fewer stay single-line.
                            if (userAtts.Value.Length > 40)
                            {
                                fa.WidgetType = "MultiLineEditor";
                            }
                            else
                            {
                                fa.WidgetType = "SingleLineEditor";
                            }

                            fa.Name = userAtts.Title;
                            fa.DisplayName = userAtts.Title;
                            fa.Mode = FormAttributeMode.ReadOnly;

                            TextBlock label = Common.CreateLabel(fa, i, 0);
                            _ = grid.Children.Add(label);//show name
                            // CreateControl can return null, and then the row shows only its
                            // label.
                            FrameworkElement control = Common.CreateControl(fa, i, 1);//show value
                            if (control != null)
                            {
                                _ = grid.Children.Add(control);
                            }
                            i += 1;
                        }

                        // Instance ID
                        if (instance)
                        {
                            // Stays 0 unless NX gives at least one selected instance tag and items
                            // is non-empty after the call. Only the first tag's ID is shown.
                            uint id = 0;
                            List<Item> items = new List<Item>();
                            List<int> instsID = NXUtilities.GetSelectedPartInstancesFromNX(items);
                            if (instsID.Count > 0 && items.Count > 0)
                            {
                                id = NXUtilities.GetInstanceIDbyTag(instsID[0]);
                            }

                            grid.RowDefinitions.Add(new RowDefinition());
                            FormAttribute fa = new FormAttribute();
                            fa.Value = id.ToString();
                            fa.WidgetType = "SingleLineEditor";
                            fa.Name = "Instance ID";
                            fa.DisplayName = "ID Instance";
                            // The enum's zero value is used here rather than the ReadOnly mode set
                            // on the attribute rows above.
                            fa.Mode = default(FormAttributeMode);
                            TextBlock label = Common.CreateLabel(fa, i, 0);
                            _ = grid.Children.Add(label);//show name
                            FrameworkElement control = Common.CreateControl(fa, i, 1);//show value
                            _ = grid.Children.Add(control);

                        }

                        // Adds one empty row below the last attribute row.
                        grid.RowDefinitions.Add(new RowDefinition());

                    }
                    else//No PartAttribute available
                    {
                        grid.HorizontalAlignment = HorizontalAlignment.Center;
                        grid.VerticalAlignment = VerticalAlignment.Center;

                        Label noatt = new Label();
                        noatt.Content = "No attributes existing for this document.";
                        grid.Children.Add(noatt);
                    }


                }
                else//No NX attribute available
                {
                    grid.HorizontalAlignment = HorizontalAlignment.Center;
                    grid.VerticalAlignment = VerticalAlignment.Center;

                    Label nopdmdoc = new Label();
                    nopdmdoc.Content = "No PDM document.";
                    grid.Children.Add(nopdmdoc);
                }


                // Clearing the target cell means each call replaces the tab's content instead of
                // adding to it.
                attr_Grid.Children.Clear();
                attr_Grid.Children.Add(grid);
            }
            catch (Exception err)
            {
                MessageWindow.ShowErrorWindow(err);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

        }
        #endregion

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }

}
