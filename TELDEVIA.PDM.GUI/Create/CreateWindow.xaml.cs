/*
 * Drives a WPF dialog that gathers attribute values to create a new PDM item or, when built with
 * an item, to update that item and its corresponding part. Choosing an item type starts the
 * background worker: DoWork fetches form attributes and template items off the UI thread, and its
 * completion calls UpdateWindow to build one or two grids of generated controls. Changing a
 * generated combobox saves the first grid's values into the static savedControlValues and runs the
 * worker again. OK copies control values into the FormAttribute keys, then updates inputItem or
 * calls Engine.Create, and Close clears the saved values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using TELDEVIA.PDM.BL;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.NXCoreConnector;
using CadInfoCache = TELDEVIA.PDM.NXCoreConnector.CadInfoCache;

namespace TELDEVIA.PDM.GUI
{
    /// <summary>
    /// Interaktionslogik für CreateWindow.xaml
    /// </summary>
    public partial class CreateWindow : Window
    {

        /// <summary>
        /// Set only by Close and reported by IsClosed, so callers holding a reference can tell
        /// whether the dialog has been shut.
        /// </summary>
        private bool doClose = false;

        public void Close()
        {
            // savedControlValues is static and shared by every instance, so it is emptied here;
            // otherwise the next dialog would send the old corresponding-part choice to the server
            // in GetCreateWindowFormParameter.
            CreateWindow.savedControlValues.Clear();

            doClose = true;
            createWindowBackgroundWorker.Dispose();
            base.Close();
        }

        public bool IsClosed()
        {
            return doClose;
        }

        /// <summary>
        /// Null means create mode; a non-null item switches the constructor, UpdateWindow and
        /// OKButton_Click to update mode for that item.
        /// </summary>
        Item inputItem = null;
        /// <summary>
        /// Maps FormAttribute.Name to the value last read from the first grid; written only by
        /// CorrespondingPartTypeBox_SelectionChanged and read when the worker runs again, so the
        /// user's input survives the grid being rebuilt.
        /// </summary>
        private static Dictionary<string, string> savedControlValues = new Dictionary<string, string>();

        /// <summary>
        /// Filled by DoWork from GetTemplatesFromServer; null for non-CAD types, in which case the
        /// template list shows only "no template".
        /// </summary>
        List<Item> listTemplateItems = null;

        private BackgroundWorker createWindowBackgroundWorker;

        /// <summary>
        /// Each attribute of the first (left or single) grid mapped to the control generated for
        /// it; OKButton_Click reads the controls back into these keys.
        /// </summary>
        Dictionary<FormAttribute, FrameworkElement> formAttributesAndControls = new Dictionary<FormAttribute, FrameworkElement>();
        /// <summary>
        /// Same mapping for the related-part grid; set to null by UpdateWindow when no second
        /// dialog is shown, which is what OKButton_Click tests for.
        /// </summary>
        Dictionary<FormAttribute, FrameworkElement> formAttributesAndControlsSecondDialog = new Dictionary<FormAttribute, FrameworkElement>();

        List<FormAttribute> formattributes = new List<FormAttribute>();

        List<FormAttribute> formattributesSecondDialog = new List<FormAttribute>();

        /// <summary>
        /// Constructor
        /// </summary>
        public CreateWindow()
        {
            try
            {
                // Sets the cursor to wait
                Mouse.OverrideCursor = Cursors.Wait;
                Common.SetParent(this);
                InitializeComponent();
                // The worker is declared as a XAML resource, so it can only be looked up after
                // InitializeComponent has loaded the resources.
                this.createWindowBackgroundWorker = (BackgroundWorker)this.FindResource("createWindowBackgroundWorker");
                // Create mode offers every configured item type and preselects the first one.
                Common.LoadDataSourceToComboBox(Settings.Instance.ItemTypes, this.ItemTypeBox);
                if (this.ItemTypeBox.Items.Count > 0)
                {
                    this.ItemTypeBox.SelectedItem = this.ItemTypeBox.Items[0];
                }
            }                
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex);
            }            
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="item"></param>
        public CreateWindow(Item item)
        {
            try
            {
                this.inputItem = item;
                Common.SetParent(this);
                Mouse.OverrideCursor = Cursors.Wait;
                InitializeComponent();

                this.createWindowBackgroundWorker = (BackgroundWorker)this.FindResource("createWindowBackgroundWorker");
                // Update mode builds a one-off list with only the entries whose internal Name
                // equals the item's Class, so the type of an existing item cannot be changed.
                DataSource ds = new DataSource(null);
                ds.Name = "ItemTypes";
                ds.Type = "ValueList";
                foreach (DataSourceEntry dse in Settings.Instance.ItemTypes.Entries)
                {
                    if (item.Class.Equals(dse.Name))
                    {
                        ds.Entries.Add(dse);
                    }
                }
                Common.LoadDataSourceToComboBox(ds, this.ItemTypeBox);
                if (this.ItemTypeBox.Items.Count > 0)
                {
                    this.ItemTypeBox.SelectedItem = this.ItemTypeBox.Items[0];
                }

                // A height of 0 hides the type and template controls, since the type is fixed and
                // a template is not used when updating.
                this.Type_Title.Height = 0;
                this.ItemTypeBox.Height = 0;
                this.Templates_Title.Height = 0;
                this.TemplatesListBox.Height = 0;

            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex);
            }
        }

        /// <summary>
        /// BackgroundWorker_DoWork
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // e.Argument is the internal item type name passed to RunWorkerAsync. This runs on
                // a worker thread, so it only stores results in fields; UpdateWindow turns them
                // into controls on completion.
                NXCoreConnectorGetDynDialogEventArgs eventArgs = CreateWindow.GetCreateWindowFormParameter(inputItem, (string)e.Argument);
                // Null means no dynamic-dialog server method is configured; the fields keep their
                // old values and UpdateWindow loads the attributes from Settings instead.
                if (eventArgs != null)
                {
                    this.formattributes = eventArgs.FormAttributes;
                    this.formattributesSecondDialog = eventArgs.FormAttributesSecondDialog;
                }
                this.listTemplateItems = GetTemplatesFromServer((string)e.Argument);
            }
            catch (Exception)
            {
                // Rethrowing lets BackgroundWorker pass the exception to RunWorkerCompleted as
                // e.Error, where it is shown to the user.
                throw;
            }
        }

        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The UI is only rebuilt when the completion runs on the thread recorded as the
            // startup thread, because UpdateWindow creates and changes WPF controls.
            if (Settings.Instance.StartupThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                if (e.Error != null)
                {
                    MessageWindow.ShowErrorWindow(e.Error);
                }
                // Runs even after an error, so the window is re-enabled and the wait cursor
                // cleared with whatever attributes are already held.
                this.UpdateWindow();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Resets the wait cursor set by the constructor in case the worker has not finished
            // yet.
            Mouse.OverrideCursor = null;
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// UpdateWindow
        /// </summary>
        /// <param name="formAttrFirstDiag"></param>
        /// <param name="formAttrSecondDiag"></param>
        /// <param name="listTemplItems"></param>
        public void UpdateWindow(List<FormAttribute> formAttrFirstDiag = null
            , List<FormAttribute> formAttrSecondDiag = null
            , List<Item> listTemplItems = null)
        {
            try
            {
                // A new first-dialog list replaces the current one with copies made by the
                // FormAttribute copy constructor, so later value changes do not touch the caller's
                // list. The second list is emptied so the following block fills it from scratch.
                if (formAttrFirstDiag != null)
                {
                    this.formattributes.Clear();
                    foreach (FormAttribute fa in formAttrFirstDiag)
                    {
                        FormAttribute fatemp = new FormAttribute(fa);
                        // For a family-template input item the PwbCorrespondingPart attribute is
                        // dropped, so no corresponding-part combobox is shown for it.
                        if (fatemp.Name.Equals("PwbCorrespondingPart")
                            && inputItem != null
                            && inputItem.IsFamilyTemplate())
                        {
                            // Skip. Da gibt es keine verwante Mechanische Zeichnung
                        }
                        else
                        {
                            this.formattributes.Add(fatemp);
                        }
                    }
                    this.formattributesSecondDialog.Clear();
                }

                if (formAttrSecondDiag != null)
                {
                    // Copies are appended; if only formAttrSecondDiag is passed, they add to
                    // whatever second-dialog list is already held.
                    foreach (FormAttribute fa in formAttrSecondDiag)
                    {
                        FormAttribute fatemp = new FormAttribute(fa);
                        this.formattributesSecondDialog.Add(fatemp);
                    }
                }

                if (listTemplItems != null)
                {
                    this.listTemplateItems = listTemplItems;
                }

                string correspondingPartValue = null;
                // correspondingPartValue stays null until a corresponding-part combobox has
                // changed at least once, because only that handler fills savedControlValues.
                if (savedControlValues != null)
                {
                    if (savedControlValues.ContainsKey("PwbCorrespondingPart") == false)
                    {
                        Message.Log("No filed PWBCorrespondingPart is definied on server. No further Handling of this field therefore.");
                    }
                    else
                    {
                        correspondingPartValue = savedControlValues["PwbCorrespondingPart"];
                    }
                }

                // "no template" is always the first entry and is selected by default; its text is
                // what OKButton_Click passes to Engine.Create when the user picks nothing else.
                this.TemplatesListBox.Items.Clear();
                int i = this.TemplatesListBox.Items.Add("no template");
                this.TemplatesListBox.SelectedItem = this.TemplatesListBox.Items.GetItemAt(i);

                // Template items are only listed when Settings has template names for the selected
                // type's display name; otherwise the list is disabled and keeps only "no
                // template".
                List<string> templateNames = Settings.Instance.GetTemplateNames(this.ItemTypeBox.SelectedItem.ToString());
                if (templateNames.Count > 0)
                {
                    if (listTemplateItems != null)
                    {
                        foreach (Item item in listTemplateItems)
                        {
                            this.TemplatesListBox.Items.Add(item.ItemNumber);
                        }
                    }
                    
                    this.TemplatesListBox.IsEnabled = true;
                }
                else
                {
                    this.TemplatesListBox.IsEnabled = false;
                }

                this.formAttributesAndControls.Clear();
                // With a server method configured, the attributes come from the server via DoWork.
                // After a corresponding-part change, each attribute whose name was saved gets its
                // saved value back, so the rebuilt grid shows what the user had typed.
                if (string.IsNullOrEmpty(Settings.Instance.DynDialogServerMethod) == false)
                {
                    // hier die value des comboboxen übergeben, in denen sie gesetzt waren.
                    if (correspondingPartValue != null && savedControlValues != null)
                    {
                        foreach (FormAttribute curr_formattrib in formattributes)
                        {
                            try
                            {
                                // A name missing from savedControlValues throws
                                // KeyNotFoundException, which the empty catch swallows, so that
                                // attribute keeps the value the server returned.
                                curr_formattrib.Value = savedControlValues[curr_formattrib.Name];
                            }
                            catch (Exception)
                            {
                                
                            }
                            
                        }
                    }
                }
                else
                {
                    // Without a server method, the first dialog is the "Register" form that
                    // Settings holds for the selected type's display name.
                    this.formattributes = Settings.Instance.GetFormAttributes("Register", this.ItemTypeBox.SelectedItem.ToString());
                    string strCurrentSelectedItemTypeName = this.ItemTypeBox.SelectedItem.ToString();
                    string strCurrentSelectedInternalItemTypeName = Settings.GetNameByDisplayName(Settings.Instance.ItemTypes, strCurrentSelectedItemTypeName);
                    // The related-part form is added only when "Create new Part" was chosen and
                    // the internal type is neither under "/Part" nor ends in "Partfamily". For
                    // example, "/CAD/Mechanical/Part" gets a second dialog, while "/Part/Assembly"
                    // gets an empty list.
                    if(correspondingPartValue != null
                        && correspondingPartValue.Equals("Create new Part") 
                        && strCurrentSelectedInternalItemTypeName.StartsWith("/Part") == false 
                        && strCurrentSelectedInternalItemTypeName.EndsWith("Partfamily") == false)
                    {
                        this.formattributesSecondDialog = Settings.Instance.GetFormAttributes("Register", "Part");
                    }
                    else
                    {
                        this.formattributesSecondDialog = new List<FormAttribute>();
                    }
                }
                
                // With a second dialog the available width is split in two: a MainGrid width of
                // 800 gives a left and a right grid of 400 each. Otherwise one grid uses the full
                // 800.
                double tempwidth = this.MainGrid.Width;
                if (this.formattributesSecondDialog != null 
                    && this.formattributesSecondDialog.Count > 0)
                    tempwidth = this.MainGrid.Width / 2;
                Grid leftGrid = new Grid();
                leftGrid.Width = tempwidth;
                leftGrid.ColumnDefinitions.Add(new ColumnDefinition());
                
                Grid rightGrid = new Grid();
                rightGrid.Width = tempwidth;
                rightGrid.ColumnDefinitions.Add(new ColumnDefinition());

                // Extract values from the inputItem
                if (inputItem != null)
                {
                    foreach (FormAttribute curr_formattrib in this.formattributes)
                    {
                        if (inputItem.PDMAttributes.ContainsKey(curr_formattrib.Name))
                        {
                            curr_formattrib.Value = inputItem.GetPdmAttribute(curr_formattrib.Name, null);
                        }
                    }
                }
                
                if (this.formattributesSecondDialog != null
                    && this.formattributesSecondDialog.Count > 0)
                {
                    // The header label is inserted after the prefill loop, so it is not matched
                    // against the item's attributes. Because it sits in formattributes, it also
                    // becomes a key in formAttributesAndControls.
                    FormAttribute labelCadAttr = new FormAttribute();
                    labelCadAttr.DisplayName = "CAD Document attributes:";
                    labelCadAttr.Name = "CAD Document attribute:";
                    labelCadAttr.WidgetType = "Label";
                    labelCadAttr.Required = false;
                    this.formattributes.Insert(0, labelCadAttr);

                    if (inputItem != null)
                    {
                        // The related-part grid is prefilled from the input item's existing
                        // corresponding part, when it has one.
                        Item correspondingpart = inputItem.CorrespondingPart();
                        if (correspondingpart != null)
                        {
                            foreach (FormAttribute curr_formattrib in this.formattributesSecondDialog)
                            {
                                if (correspondingpart.PDMAttributes.ContainsKey(curr_formattrib.Name))
                                {
                                    curr_formattrib.Value = correspondingpart.GetPdmAttribute(curr_formattrib.Name, null);
                                }
                            }
                        }
                    }
                }

                // Besides building the controls, LoadFormAttributesToGrid receives
                // CorrespondingPartTypeBox_SelectionChanged as a selection handler, which lets a
                // generated combobox trigger a rebuild.
                this.formAttributesAndControls = Common.LoadFormAttributesToGrid(this.formattributes, leftGrid, tempwidth, false, this.CorrespondingPartTypeBox_SelectionChanged);                    
                
                // All three cells are cleared before the new grids go in, so no control from an
                // earlier layout is left behind. The left grid goes into the left half when a
                // second dialog exists, and into the single full cell otherwise.
                this.InputFieldsCell.Children.Clear();
                this.InputFieldsCellLeft.Children.Clear();
                if (this.formattributesSecondDialog != null
                    && this.formattributesSecondDialog.Count > 0)
                    this.InputFieldsCellLeft.Children.Add(leftGrid);
                else
                    this.InputFieldsCell.Children.Add(leftGrid);
                
                this.InputFieldsCellRight.Children.Clear();
                if (this.formattributesSecondDialog != null
                    && this.formattributesSecondDialog.Count > 0)
                {
                    FormAttribute labelPartAttr = new FormAttribute();
                    labelPartAttr.DisplayName = "Related Part attributes:";
                    labelPartAttr.Name = "Related Part attributes:";
                    labelPartAttr.WidgetType = "Label";
                    labelPartAttr.Required = false;
                    // The related-part header goes in at index 0, above the part attributes, just
                    // before that grid is generated.
                    this.formattributesSecondDialog.Insert(0, labelPartAttr);
                    this.formAttributesAndControlsSecondDialog = Common.LoadFormAttributesToGrid(this.formattributesSecondDialog, rightGrid, tempwidth, false, this.CorrespondingPartTypeBox_SelectionChanged);
                    this.InputFieldsCellRight.Children.Add(rightGrid);
                }
                else
                {
                    // The null map tells OKButton_Click there is no related-part input to read.
                    this.formAttributesAndControlsSecondDialog = null;
                }
            }
            catch (Exception exc)
            {
                // Errors here are only logged, not shown; the code after the try still re-enables
                // the window.
                Message.Log("caught exception:'" + exc.Message + "'");
                Message.Log(exc.StackTrace);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            Mouse.OverrideCursor = null;
            // The window and OK button are enabled again here because starting the worker disabled
            // the window, and both selection handlers only start the worker while OK is enabled.
            this.IsEnabled = true;
            this.okButton.IsEnabled = true;

        }

        /// <summary>
        /// ItemTypeBox_SelectionChanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ItemTypeBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                // A type change that arrives while the worker is still running, or before OK has
                // been enabled, starts no new fetch.
                if (this.createWindowBackgroundWorker != null
                    && this.okButton.IsEnabled == true
                    && this.createWindowBackgroundWorker.IsBusy == false)
                {
                    this.IsEnabled = false;
                    // Disabling the window until UpdateWindow finishes blocks further input while
                    // the worker replaces the attribute lists. The display name shown in the box
                    // is converted to the internal name the server and template search expect.
                    this.createWindowBackgroundWorker.RunWorkerAsync(Settings.GetNameByDisplayName(Settings.Instance.ItemTypes, this.ItemTypeBox.SelectedItem.ToString()));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// OKButton_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // OK does nothing while the worker is running, because the attribute lists and control
            // maps are then being replaced.
            if (this.createWindowBackgroundWorker == null
                || this.createWindowBackgroundWorker.IsBusy == false)
            {
                try
                {
                    // Copies each control's current value into its FormAttribute key, so the keys
                    // of the map carry the user's input from here on.
                    Common.GetValuesOfControls(this.formAttributesAndControls);
                    Message.Log("formAttributesAndControls:");
                    foreach (KeyValuePair<FormAttribute, FrameworkElement> kvp in this.formAttributesAndControls)
                    {
                        if (kvp.Value != null)
                            Message.Log("\t'" + kvp.Key.ToString() + "' -> '" + kvp.Value.ToString() + "'");
                    }

                    if (this.formAttributesAndControlsSecondDialog != null
                        && this.formAttributesAndControlsSecondDialog.Count > 0)
                    {
                        Common.GetValuesOfControls(this.formAttributesAndControlsSecondDialog);
                        Message.Log("formAttributesAndControlsSecondDialog:");
                        foreach (KeyValuePair<FormAttribute, FrameworkElement> kvp in this.formAttributesAndControlsSecondDialog)
                        {
                            if (kvp.Value != null)
                                Message.Log("\t'" + kvp.Key.ToString() + "' -> '" + kvp.Value.ToString() + "'");
                        }
                    }
                    try
                    {
                        // Update path: the entered values are first applied to a copy of the input
                        // item so the new number can be checked without changing the original.
                        if (this.inputItem != null)
                        {
                            Item tempItem = new Item(inputItem);
                            tempItem.UpdateFromFormAttributes(this.formAttributesAndControls.Keys, true);

                            if (this.formAttributesAndControlsSecondDialog != null
                                && this.formAttributesAndControlsSecondDialog.Count > 0
                                && tempItem.HasCorrespondingPart == true)
                            {
                                tempItem.CorrespondingPart().UpdateFromFormAttributes(this.formAttributesAndControlsSecondDialog.Keys, true);

                                // For a standard part the corresponding part's class is forced to
                                // "/Part/Standard", and the flag is synced to the CAD side for the
                                // copied item.
                                if(tempItem.IsStandardPart.Equals("1"))
                                {
                                    tempItem.CorrespondingPart().Class = "/Part/Standard";
                                    NXUtilities.SyncIsStandardAttrToCAD(ref tempItem);
                                }
                            }

                            CadInfoCache.CadInfoUtil.GetICadReferenceNodeFromItem(tempItem);

                            //
                            // Determine copy by new item number (can potentially change)
                            //
                            Dictionary<string, IBasePart> basePartItfsInSessionByItemNumber = CadInfoCache.CachedNxData.GetBasePartItfsInSessionDict();
                            string sNewItemNumber = tempItem.GetPdmAttribute("item_number", "");
                            // The check only applies when the item number was changed: keeping the
                            // current number is allowed even though that number is in the session,
                            // but a new number that is already open there is refused. The window
                            // then stays open for a correction.
                            if(inputItem.ItemNumber != sNewItemNumber
                                && basePartItfsInSessionByItemNumber.ContainsKey(sNewItemNumber))
                            {
                                MessageWindow.ShowErrorWindow(new Exception("Document attributes could not be updated. Document number already exists in session."));
                                return;
                            }
                            else
                            {
                                // Only now is the real input item changed. Each relation's IDs are
                                // then refreshed from the related items' numbers, because the item
                                // number may just have been edited.
                                this.inputItem.UpdateFromFormAttributes(this.formAttributesAndControls.Keys, true);
                                foreach (Relation rel in this.inputItem.Relations)
                                {
                                    if (rel.RightItem != null)
                                        rel.RightID = rel.RightItem.ItemNumber;
                                    if (rel.LeftItem != null)
                                        rel.LeftID = rel.LeftItem.ItemNumber;
                                }

                                //
                                // Create a new instance and connect!
                                //
                                FormAttribute itemNumberAttr = (from attr in this.formAttributesAndControls.Keys where attr.Name.Equals("item_number") select attr).FirstOrDefault();
                                FormAttribute correspondingPartAttr = (from attr in this.formAttributesAndControls.Keys where attr.Name.Equals("PwbCorrespondingPart") select attr).FirstOrDefault();
                                Item correspondingPart = null;
                                if (correspondingPartAttr != null)
                                {
                                    // "Create new Part" builds a "/Part/Assembly" item from the
                                    // related-part grid, numbered from its item_number or
                                    // "default" when either grid lacks item_number. "Search for an
                                    // existing Part" lets the user pick a part. The Value
                                    // comparison assumes the attribute has a value.
                                    if (correspondingPartAttr.Value.Equals("Create new Part")
                                        && this.formAttributesAndControlsSecondDialog != null)
                                    {
                                        ICollection<FormAttribute> partFormAttributes = this.formAttributesAndControlsSecondDialog.Keys;
                                        if (tempItem.IsCADDocument())
                                        {
                                            string newItemNumber = "default";
                                            FormAttribute newItemNumberAttr = (from attr in partFormAttributes where attr.Name.Equals("item_number") select attr).FirstOrDefault();
                                            if (itemNumberAttr != null && newItemNumberAttr != null)
                                            {
                                                newItemNumber = newItemNumberAttr.Value;
                                            }
                                            string itemType = "/Part/Assembly";

                                            correspondingPart = new Item(null, null, null, null, itemType, newItemNumber, true);
                                            correspondingPart.UpdateFromFormAttributes(partFormAttributes, true);
                                        }
                                    }
                                    else if (correspondingPartAttr.Value.Equals("Search for an existing Part"))
                                    {
                                        correspondingPart = Toolbar.Instance.ShowExistingComponentWindow();
                                    }
                                    if (correspondingPart != null)
                                    {
                                        // A "Part CAD" relation is built with the chosen part and
                                        // the input item as its two items.
                                        Relation newCorrPartRel = new Relation(correspondingPart, null, this.inputItem, "Part CAD", null);
                                    }
                                }
                                //Updates the file attributes of the opened part file.
                                Engine.UpdateFileAttributes(sender, this.inputItem);
                            }
                        }
                        else
                        {
                            // Create path: the selected template entry is passed to Engine.Create
                            // as text, which is "no template" unless the user picked an item.
                            string templateFileName = (string)this.TemplatesListBox.SelectedItem;
                            ICollection<FormAttribute> formAttributes = this.formAttributesAndControls.Keys;

                            // The item number comes from the item_number field, or is "default"
                            // when the form has no such attribute.
                            string docNumber = "default";
                            FormAttribute docNumberAttr = (from attr in formAttributes where attr.Name.Equals("item_number") select attr).FirstOrDefault();
                            if (docNumberAttr != null)
                            {
                                docNumber = docNumberAttr.Value;
                            }


                            // ItemTypeBox.Text is the display name, converted here to the internal
                            // type name the new item is created with.
                            string choosenItemType = Settings.GetNameByDisplayName(Settings.Instance.ItemTypes, this.ItemTypeBox.Text);
                            Item item = new Item(null, null, null, null, choosenItemType, docNumber, true);
                            item.UpdateFromFormAttributes(this.formAttributesAndControls.Keys, true);

                            Response response = null;

                            FormAttribute correspondingPartAttr = (from attr in formAttributes where attr.Name.Equals("PwbCorrespondingPart") select attr).FirstOrDefault();
                            Item correspondingPart = null;
                            if (correspondingPartAttr != null)
                            {
                                if (correspondingPartAttr.Value.Equals("Create new Part")
                                    && this.formAttributesAndControlsSecondDialog != null)
                                {
                                    ICollection<FormAttribute> partFormAttributes = this.formAttributesAndControlsSecondDialog.Keys;
                                    // The new part is only built for a CAD document, and then only
                                    // when the related-part grid exists; a search picks a part for
                                    // any type.
                                    if (item.IsCADDocument())
                                    {
                                        string newItemNumber = "default";
                                        FormAttribute newItemNumberAttr = (from attr in partFormAttributes where attr.Name.Equals("item_number") select attr).FirstOrDefault();
                                        if (docNumberAttr != null && newItemNumberAttr != null)
                                        {
                                            newItemNumber = newItemNumberAttr.Value;
                                        }
                                        string itemType = "/Part/Assembly";

                                        correspondingPart = new Item(null, null, null, null, itemType, newItemNumber, true);
                                        correspondingPart.UpdateFromFormAttributes(partFormAttributes, true);
                                    }
                                }
                                else if (correspondingPartAttr.Value.Equals("Search for an existing Part"))
                                {
                                    correspondingPart = Toolbar.Instance.ShowExistingComponentWindow();
                                }
                            }

                            Item rootItemFamilyTemplate = new Item(null, null, null, null, "/CAD/Mechanical/Part", null, true);

                            // CAD documents are linked to the chosen part and then created with
                            // the fourth argument true; any other type is created with false and
                            // gets no part relation.
                            if (item.IsCADDocument())
                            {
                                if(correspondingPartAttr != null && correspondingPart != null)
                                {
                                    Relation newCorrPartRel = new Relation(correspondingPart, null, item, "Part CAD", null);
                                }
                                response = Engine.Create(sender, item, templateFileName, true, false);
                            }
                            else
                            {
                                // itemType from Register dialog
                                response = Engine.Create(sender, item, templateFileName, false, false);
                            }

                            if (response != null)
                            {
                                if (response.PdmMessages != null)
                                {
                                    string msg = "";
                                    // All server messages are joined into one box, each followed
                                    // by a newline: messages "A" and "B" give "A\nB\n".
                                    foreach(PdmMessage pdmMsg in response.PdmMessages)
                                    {
                                        msg += pdmMsg.Content + "\n";
                                    }
                                    MessageWindow.ShowMessageBox(msg);
                                }
                            }
                            
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed update or create shows the error and returns without
                        // DialogResult, so the dialog stays open with the input intact.
                        MessageWindow.ShowErrorWindow(ex);
                        return;
                    }
                    finally
                    {
                        Mouse.OverrideCursor = null;
                    }
                    // Only a run without exceptions reaches here and closes the dialog with a true
                    // result.
                    this.DialogResult = true;
                    this.Close();
                    return;
                }
                catch (Exception ex)
                {
                    // Covers failures while reading the controls back, before any item is changed.
                    MessageWindow.ShowErrorWindow(ex);
                    return;
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

        private void CorrespondingPartTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                //
                // Needs to be saved here 
                //
                Common.GetValuesOfControls(this.formAttributesAndControls, false);

                // The snapshot replaces the previous one and holds only first-grid values, keyed
                // by attribute name. GetCreateWindowFormParameter reads its PwbCorrespondingPart
                // entry and UpdateWindow restores the rest.
                savedControlValues.Clear();
                foreach (KeyValuePair<FormAttribute, FrameworkElement> kvp in this.formAttributesAndControls)
                {
                    savedControlValues.Add(kvp.Key.Name, kvp.Key.Value);
                }

                // Same guard as the type box: while a fetch is running or OK is disabled, the
                // change is saved but no new fetch starts.
                if (this.createWindowBackgroundWorker != null
                    && this.okButton.IsEnabled == true
                    && this.createWindowBackgroundWorker.IsBusy == false)
                {
                    this.IsEnabled = false;
                    this.createWindowBackgroundWorker.RunWorkerAsync(Settings.GetNameByDisplayName(Settings.Instance.ItemTypes, this.ItemTypeBox.SelectedItem.ToString()));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the templates or the part family templates
        /// </summary>
        /// <param name="itemType"></param>
        /// <returns></returns>
        public static List<Item> GetTemplatesFromServer(string itemType = null)
        {
            List<Item> templateObjects = null;
            try
            {
                // Without a type the first configured item type is used; with no configured types,
                // itemType stays empty and null is returned.
                if (string.IsNullOrEmpty(itemType))
                {
                    if (Settings.Instance.ItemTypes.Entries.Count > 0)
                        itemType = Settings.GetNameByDisplayName(Settings.Instance.ItemTypes, Settings.Instance.ItemTypes.Entries.ElementAt(0).DisplayName);
                }
                // Only types under "/CAD" can have templates; the search item has number "*", the
                // requested class and IsTemplate "1", and Backend.Instance.DoFindItems returns the
                // matches.
                if (!string.IsNullOrEmpty(itemType) && itemType.StartsWith("/CAD"))
                {
                    Item tempItem = new Item(null, null, null, null, "/CAD/Mechanical/Part", null, true);
                    tempItem.ItemNumber = "*";
                    tempItem.Class = itemType;
                    tempItem.IsTemplate = "1";
                    templateObjects = Backend.Instance.DoFindItems(tempItem);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return templateObjects;
        }

        /// <summary>
        /// GetCreateWindowFormParameter
        /// </summary>
        /// <param name="inputItem"></param>
        /// <param name="itemType"></param>
        public static NXCoreConnectorGetDynDialogEventArgs GetCreateWindowFormParameter(Item inputItem, string itemType = null)
        {
            // Returns null when no dynamic-dialog server method is set, which DoWork takes to mean
            // the attributes come from Settings.
            if (string.IsNullOrEmpty(Settings.Instance.DynDialogServerMethod) == false)
            {
                Item item = null;
                if (inputItem != null)
                {
                    // Update mode asks with a copy of the input item, so the attributes added
                    // below never reach the real item.
                    item = new Item(inputItem);
                }
                else
                {
                    if (string.IsNullOrEmpty(itemType))
                    {
                        if (Settings.Instance.ItemTypes.Entries.Count > 0)
                            itemType = Settings.GetNameByDisplayName(Settings.Instance.ItemTypes, Settings.Instance.ItemTypes.Entries.ElementAt(0).DisplayName);
                    }
                    // Create mode asks with a new item of the requested type (or the first
                    // configured type) numbered "*".
                    item = new Item(null, null, null, null, itemType, "*", true);
                }
                // The query carries PwbCorrespondingPart exactly as last saved: it is added or
                // overwritten when a choice was saved and removed when none was, so the server can
                // return a related-part form only for a saved choice.
                if (savedControlValues.ContainsKey("PwbCorrespondingPart"))
                {
                    if (!item.PDMAttributes.ContainsKey("PwbCorrespondingPart"))
                    {
                        item.PDMAttributes.Add("PwbCorrespondingPart", savedControlValues["PwbCorrespondingPart"]);
                    }
                    else
                    {
                        item.PDMAttributes["PwbCorrespondingPart"] = savedControlValues["PwbCorrespondingPart"];
                    }
                }
                else if(item.PDMAttributes.ContainsKey("PwbCorrespondingPart"))
                {
                    item.PDMAttributes.Remove("PwbCorrespondingPart");
                }

                // "form" and "key" are only defaulted to "Register" and "Primary"; values the item
                // already has are kept.
                if (!item.PDMAttributes.ContainsKey("form"))
                {
                    item.PDMAttributes.Add("form", "Register");
                }
                if (!item.PDMAttributes.ContainsKey("key"))
                {
                    item.PDMAttributes.Add("key", "Primary");
                }

                NXCoreConnectorGetDynDialogEventArgs eventArgs = null;
                // The context is DialogUpdate for an existing item and DialogCreate otherwise; the
                // event type stays DialogCreate in both cases.
                EventContext evContext = EventContext.DialogCreate;
                if (inputItem != null)
                    evContext = EventContext.DialogUpdate;
                eventArgs = new NXCoreConnectorGetDynDialogEventArgs(EventType.DialogCreate, item, evContext, "Register", "DialogUpdate");
                // DoWork reads FormAttributes and FormAttributesSecondDialog from the returned
                // object after this call.
                Engine.GetDynDialogFromServer(item, eventArgs);
                return eventArgs;
            }
            return null;            
        }

        private void CloseWindow_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// SetCreateFormAttributes
        /// </summary>
        /// <param name="FormAttributes"></param>
        /// <param name="FormAttributesSecondDialog"></param>
        public void SetCreateFormAttributes(List<FormAttribute> FormAttributes, List<FormAttribute> FormAttributesSecondDialog)
        {
            // Stores the caller's lists themselves, without copies. A later DoWork whose server
            // call returns a result replaces them.
            this.formattributes = FormAttributes;
            this.formattributesSecondDialog = FormAttributesSecondDialog;
        }

    }
}
