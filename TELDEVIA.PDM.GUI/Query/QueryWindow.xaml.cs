/*
 * A search window for PDM items that also runs actions on the items it finds. The user picks an
 * item class, fills in the query form and runs a search. The results fill a tree list, and its
 * context menu, action button, double-click and key presses run actions on the selected rows:
 * loading into the CAD application, expanding, claiming and unclaiming, revising, promoting,
 * deleting, replacing or inserting a component, and linking a part. Three private mode flags, set
 * by the Set*Purpose methods, decide what the action button, the double-click and the context menu
 * do. Engine events raised after expand, lock, revise and delete call back into UpdateResultGrid
 * or Refresh, so the rows follow server changes. Closing only hides the window unless Close() was
 * called, so one instance is reused, and QuerySingleDocument can fill the form and search from
 * outside.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup; 
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.ComponentModel;
using TELDEVIA.PDM.BL;
using CacheImpl = TELDEVIA.PDM.DataStore.CacheImpl;

namespace TELDEVIA.PDM.GUI
{
	using DataStore;
	using NXCoreConnector;
	using NXCoreConnector.CadInfoCache;
    using TELDEVIA.PDM.GUI.Controls.Tree;
	
	/// <summary>
	/// Interaction logic for QueryWindow.xaml
	/// </summary>
	public partial class QueryWindow : Window
	{
        /// <summary>
        /// Set only by Close(). QueryDialog_Closing cancels every close attempt while this is
        /// false, so the title-bar button and Alt+F4 only hide the window and keep its state for
        /// the next Show.
        /// </summary>
        private bool doClose = false;
        /// <summary>
        /// The three purpose flags are changed only by the Set*Purpose methods, and each of those
        /// clears the other two when it sets its own flag to true. At most one flag is therefore
        /// true at a time, and when none is true the window is in plain load mode.
        /// </summary>
        private bool replacePurpose = false;
        private bool addcomponentPurpose = false;
        private bool existingComponentPurpose = false;
        /// <summary>
        /// Follows the "load with links" checkbox, but only when OnCheckLoadWithLinksChanged's
        /// settings test allows it. DoLoadAction uses it to decide whether linked CAD items are
        /// shown too, and LoadStructure uses it to pick the expand context.
        /// </summary>
        private bool loadWithLinks = false;
        public Item CADItemToLink;
        /// <summary>
        /// Written by LinkPart_Click just before the window hides itself, so a caller that opened
        /// the window in existing-component mode reads the chosen part from here after the window
        /// has hidden.
        /// </summary>
        public Item PartItemToLink;
        /// <summary>
        /// The component tag handed to Engine.Replace. Only SetReplacePurpose(true, ...) sets it,
        /// and a later call with false leaves the old value in place.
        /// </summary>
        private int tagCompToReplace;
        /// <summary>
        /// The father tag passed in NXCoreConnectorAddComponentEventArgs. Only
        /// SetAddComponentPurpose(true, ...) sets it.
        /// </summary>
        private int tagCompFather;
        /// <summary>
        /// The assembly that receives an insert or replace. UpdateResultGrid uses it to hide the
        /// assembly and its ancestors from the results, and the replace paths compare its
        /// ItemNumber so that a component is not replaced by its own father.
        /// </summary>
        private Item compFather;
        /// <summary>
        /// Maps each attribute of the current query form to its input control.
        /// ItemTypeBox_SelectionChanged rebuilds it, and QueryButton_Click, EnableControls,
        /// LoadQueryResultHeader and QuerySingleDocument read it. While it is empty,
        /// LoadQueryResultHeader builds only the type/icon column.
        /// </summary>
        private Dictionary<FormAttribute, FrameworkElement> formAttributesAndControls = new Dictionary<FormAttribute, FrameworkElement>();

        /// <summary>
        /// doClose has to be true before base.Close raises Closing, or QueryDialog_Closing would
        /// cancel the close and only hide the window.
        /// </summary>
        public void Close()
        {
            this.doClose = true;
            base.Close();
        }

        /// <summary>
        /// True only after Close() has run. A window that was closed by the user is merely hidden
        /// and still returns false.
        /// </summary>
        public bool IsClosed()
        {
            return this.doClose;
        }
        
        #region constructor
        /// <summary>
        /// The steps must run in this order. InitializeComponent creates itemTypeBox and
        /// MyTreeList, which the combo box loading and the result header then use, and the engine
        /// handlers are attached last, once the grid exists. Any exception is shown and the window
        /// then closes itself through Close(), so the Closing handler does not cancel it.
        /// </summary>
        public QueryWindow()
        {
			try
			{
				//Handle exceptions which are thrown by PDM System.
                Common.SetParent(this);
                InitializeComponent();
				// Search for all Parts based on PDM item class
                Common.LoadDataSourceToComboBox(
                    Settings.Instance.ItemTypes,
                    this.itemTypeBox);
		
				// Query attributes construction
                this.LoadQueryResultHeader();

                // Expand, revise and delete events go to UpdateResultGrid(object, args), which
                // acts only on successfully handled events and never replaces the query results.
                // Lock, unlock and promote events only redraw the existing rows through Refresh.
                NXCoreConnector.Engine.AfterExpandAsSaved += new NXCoreConnector.NXCoreConnectorEventHandler(this.UpdateResultGrid);
                NXCoreConnector.Engine.AfterExpandCurrent += new NXCoreConnector.NXCoreConnectorEventHandler(this.UpdateResultGrid);
                NXCoreConnector.Engine.AfterExpandReleased += new NXCoreConnector.NXCoreConnectorEventHandler(this.UpdateResultGrid);
                NXCoreConnector.Engine.AfterLock += new NXCoreConnector.NXCoreConnectorEventHandler(this.Refresh);
                NXCoreConnector.Engine.AfterUnlock += new NXCoreConnector.NXCoreConnectorEventHandler(this.Refresh);
                NXCoreConnector.Engine.AfterPromote += new NXCoreConnector.NXCoreConnectorEventHandler(this.Refresh);
                NXCoreConnector.Engine.AfterRevise += new NXCoreConnector.NXCoreConnectorEventHandler(this.UpdateResultGrid);
                NXCoreConnector.Engine.AfterDelete += new NXCoreConnector.NXCoreConnectorEventHandler(this.UpdateResultGrid);
			}
            catch (Exception ex)
			{
                MessageWindow.ShowErrorWindow(ex, "");
                // Calls this class's Close so that doClose is set and QueryDialog_Closing lets the
                // window really close instead of hiding it.
                this.Close();
			}                
        }
        #endregion

        #region destructor
        /// <summary>
        /// Each -= builds a new delegate, but C# delegates compare equal when they have the same
        /// target and method, so this removes the handlers added in the constructor.
        /// </summary>
        ~QueryWindow()
        {
            NXCoreConnector.Engine.AfterExpandAsSaved -= new NXCoreConnector.NXCoreConnectorEventHandler(this.UpdateResultGrid);
            NXCoreConnector.Engine.AfterExpandCurrent -= new NXCoreConnector.NXCoreConnectorEventHandler(this.UpdateResultGrid);
            NXCoreConnector.Engine.AfterExpandReleased -= new NXCoreConnector.NXCoreConnectorEventHandler(this.UpdateResultGrid);
            NXCoreConnector.Engine.AfterLock -= new NXCoreConnector.NXCoreConnectorEventHandler(this.Refresh);
            NXCoreConnector.Engine.AfterUnlock -= new NXCoreConnector.NXCoreConnectorEventHandler(this.Refresh);
            NXCoreConnector.Engine.AfterPromote -= new NXCoreConnector.NXCoreConnectorEventHandler(this.Refresh);
            NXCoreConnector.Engine.AfterRevise -= new NXCoreConnector.NXCoreConnectorEventHandler(this.UpdateResultGrid);
            NXCoreConnector.Engine.AfterDelete -= new NXCoreConnector.NXCoreConnectorEventHandler(this.UpdateResultGrid);
        }
        #endregion

        #region method SetReplacePurpose
        /// <summary>
        /// Setting true switches to replace mode, clears the other two modes, stores the father and
        /// the component tag, and shows an enabled "Replace" button. Setting false disables the
        /// button only when no other mode is active and leaves its label and the stored tag and
        /// father unchanged. For example, calling it with false after SetAddComponentPurpose(true,
        /// ...) leaves the "Insert" button enabled.
        /// </summary>
        public void SetReplacePurpose(bool replace, int tagCompToReplaceInt, Item fatherItem)
        {
            this.replacePurpose = replace;

            if (this.replacePurpose == true)
            {
                this.addcomponentPurpose = false;
                this.existingComponentPurpose = false;
                this.compFather = fatherItem;
                this.tagCompToReplace = tagCompToReplaceInt;
                this.addreplaceButton.Content = "Replace";
                this.addreplaceButton.IsEnabled = true;
            }
            else
            {
                if (this.addcomponentPurpose == false && this.existingComponentPurpose == false)
                {
                    this.addreplaceButton.IsEnabled = false;
                }
            } 
        }
        #endregion

        #region method SetAddComponentPurpose
        /// <summary>
        /// Setting true switches to insert mode, clears the other modes and stores the father tag
        /// and item for AddComponent. Setting false resets the label to "Load" only when no mode is
        /// left, and it does not change IsEnabled.
        /// </summary>
        public void SetAddComponentPurpose(bool addComponent, int tagCompFatherInt, Item fatherItem)
        {
            this.addcomponentPurpose = addComponent;

            if (this.addcomponentPurpose == true)
            {
                this.replacePurpose = false;
                this.existingComponentPurpose = false;
                this.tagCompFather = tagCompFatherInt;
                this.compFather = fatherItem;
                this.addreplaceButton.Content = "Insert";
                this.addreplaceButton.IsEnabled = true;
            }
            else
            {
                if (this.addcomponentPurpose == false && this.replacePurpose == false && this.existingComponentPurpose == false)
                {
                    this.addreplaceButton.Content = "Load";
                }
            }

        }
        #endregion

        #region method SetExistingComponentPurpose
        /// <summary>
        /// Link mode starts with the "Link Part" button disabled. TreeListSelectionChanged enables
        /// it only when exactly one row whose PDM class starts with "/Part" is selected. No father
        /// or tag is needed in this mode.
        /// </summary>
        public void SetExistingComponentPurpose(bool existingComponent)
        {
            this.existingComponentPurpose = existingComponent;

            if (this.existingComponentPurpose == true)
            {
                this.replacePurpose = false;
                this.addcomponentPurpose = false;
                this.addreplaceButton.Content = "Link Part";
                this.addreplaceButton.IsEnabled = false;
            }
            else
            {
                if (this.addcomponentPurpose == false && this.replacePurpose == false && this.existingComponentPurpose == false)
                {
                    this.addreplaceButton.Content = "Load";
                }
            }
        }
        #endregion

        #region method Refresh
        /// <summary>
        /// The handler for the lock, unlock and promote engine events. It redraws the existing rows
        /// from the objects they already hold and does not rebuild the model, and it ignores the
        /// event arguments.
        /// </summary>
        public void Refresh(object sender, NXCoreConnectorEventArgs args)
        {
            this.MyTreeList.Items.Refresh();
        }
        #endregion
        #region method DoLoadAction
        /// <summary>
        /// Checks the download status of each item in the list, asks the user when some items are
        /// out of step, downloads the structure when needed, and shows the items in the CAD
        /// application when every status is FAILED. It ends by syncing the PDM structure into the
        /// CAD data. LoadAction passes only the root, and LoadStructure passes the root's related
        /// CAD items as li.
        /// </summary>
        private void DoLoadAction(Item item, List<Item> li = null)
        {
            try
            {
                // Without a list, the check covers the item plus every entry of
                // GetAllPdmChildItems. When a list is given, the item itself is checked only if
                // that list contains it.
                if (li == null)
                {
                    li = new List<Item>() { item };
                    foreach (var childItem in item.GetAllPdmChildItems())
                    {
                        li.Add(childItem.Value);
                    }
                }

                // Each entry is keyed by a string and carries a message (Item1) and a
                // DownloadStatus (Item2). The key and the message become the rows of the
                // StatusWindow.
                Dictionary<string, Tuple<string, DownloadStatus>> downloadData = Backend.Instance.CheckItems(li);

                List<Tuple<string, string>> situations = new List<Tuple<string, string>>();
                
                int Transient = 0;
                int nxDataMissing = 0;
                int WSOutdated = 0;
                int WSAhead = 0;
                // Example with three entries whose statuses are LOADED, LOADED and NXDATAMISSING:
                // Transient becomes 2, nxDataMissing becomes 1 and situations gets one row.
                // WSOUTDATED and NXDATAMISSING share one counter, and FAILED increments
                // WSOutdated. Any other status throws, the catch below shows the error, and
                // nothing is loaded.
                foreach (var result in downloadData)
                {
                    switch (result.Value.Item2)
                    {
                        case DownloadStatus.LOADED:
                            Transient++;
                            break;
                        case DownloadStatus.WSOUTDATED:
                        case DownloadStatus.NXDATAMISSING:
                            nxDataMissing++;
                            situations.Add(new Tuple<string, string>(result.Key, result.Value.Item1));
                            break;
                        case DownloadStatus.FAILED:
                            WSOutdated++;
                            break;
                        case DownloadStatus.WSAHEAD:
                            WSAhead++;
                            situations.Add(new Tuple<string, string>(result.Key, result.Value.Item1));
                            break;
                        default:
                            throw new MyException("Unsupported DownloadStatus.\nPlease contact your support.");
                    }
                }

                // Parent has no NxData
                bool noneExpandable = Transient == downloadData.Count;

                // Parent NxData invalid at server
                bool wsOutdated = WSOutdated == downloadData.Count;

                // Some part/component NxData are mismatch with its workspace
                bool issueReport = nxDataMissing > 0;

                // Some part/component NxData are mismatch with its workspace
                bool wsAhead = WSAhead > 0;

                // The flags above compare counts against downloadData.Count, so if CheckItems
                // returns an empty dictionary, noneExpandable and wsOutdated are both true because
                // 0 == 0. WSAHEAD takes priority here and offers only a Close button. Otherwise
                // any NXDATAMISSING or WSOUTDATED entry offers Proceed and Cancel. Otherwise a
                // single LOADED entry forces noneExpandable to true: LOADED plus FAILED gives
                // Transient 1, and so a download.
                List<ButtonTemplate> buttons = new List<ButtonTemplate>();
                if (wsAhead)
                {
                    buttons.Add(new ButtonTemplate() { Identifier = "Close", IsDefault = true });
                }
                else if (issueReport)
                {
                    buttons.Add(new ButtonTemplate() { Identifier = "Proceed", IsDefault = true });
                    buttons.Add(new ButtonTemplate() { Identifier = "Cancel", IsCancel = true });
                }
                else if (0 < Transient)
                {
                    noneExpandable = true;
                }

                // The wait cursor is cleared while the modal status dialog is open and then
                // restored. The dialog result replaces noneExpandable, so Proceed (true) leads to
                // the download below and Cancel or Close skips it.
                if (wsAhead||issueReport)
                {
                    StatusWindow statusWindow = new StatusWindow(situations, buttons);

                    Mouse.OverrideCursor = null;
                    statusWindow.Owner = this;
                    noneExpandable = statusWindow.ShowDialog() == true;
                    Mouse.OverrideCursor = Cursors.Wait;
                }

                // The !wsAhead guard means the dialog result never starts a download when some
                // item is ahead of its workspace, because in that case the dialog only offered
                // Close.
                if (noneExpandable && !wsAhead)
                {
                    // The item has no NxData, Ask User to expand it
                    NXCoreConnector.Engine.DownLoadStructure(this, item, true, true, true);

                }

                // Every item in the list is marked with PwbReconnected "false" whichever branch
                // was taken above, and before it is shown in the CAD application.
                foreach (var child in li)
                {
                    child.SetPwbInfoAttribute("PwbReconnected", "false");
                }

                // Runs only when every checked entry reported FAILED, or when the dictionary was
                // empty. Family templates in the list go through UpdateFamilyMembers before
                // anything is shown.
                if (wsOutdated)
                {
                    foreach (var child in li)
                    {
                        if (child.IsFamilyTemplate())
                        {
                            this.UpdateFamilyMembers(child);
                        }
                    }

                    // Load Links of part, also
                    if (this.loadWithLinks)
                    {
                        // This loop runs only when loadWithLinks is true, so every ShowInNX call
                        // inside it passes true. It shows each CAD item linked to each list entry
                        // on its own.
                        foreach (var child in li)
                        {
                            foreach (var orphanDoc in child.GetListOfLinkedCADItemsFromPDM())
                            {
                                NXCoreConnector.Engine.ShowInNX(
                                    this,
                                    new Item[] { orphanDoc },
                                    this.loadWithLinks);
                            }
                        }
                    }

                    // A CAD document is shown as it is. Any other item is shown through the
                    // right-hand item of its first PartChildren relation, which the code expects
                    // to exist whenever HasCorrespondingCADDocument is true.
                    if (item.IsCADDocument())
                    {
                        NXCoreConnector.Engine.ShowInNX(
                            this,
                            item,
                            this.loadWithLinks);
                    }
                    else if (item.HasCorrespondingCADDocument)
                    {
                        NXCoreConnector.Engine.ShowInNX(
                            this,
                            item.PartChildren[0].RightItem,
                            this.loadWithLinks);
                    }
                }

                // The sync runs on every path that reaches this point, including when the status
                // dialog was cancelled or only offered Close. It is skipped only when an earlier
                // step threw.
                Message.Log("calling SyncStructurePdmToCad.SyncToCad:", 1, false, false);
                Dictionary<string, string> transientDataArguments = new Dictionary<string, string>()
                {
                    { "Action", "Load" }
                };

                NXCoreConnector.CadInfoCache.SyncStructurePdmToCad.SyncToCad(item, transientDataArguments);
            }
            catch (Exception ex)
            {
                // The error is shown and not rethrown, so a caller such as the LoadStructure loop
                // goes on to its next item.
                MessageWindow.ShowErrorWindow(ex, "");
            }

        }

        public void UpdateFamilyMembers(Item item)
        {
        }
        #endregion
        #region EVENTS
        
        /// <summary>
        /// Builds a new two-column Grid of input controls for the "Query" form of the chosen class
        /// and swaps it into InputFieldsCell, replacing formAttributesAndControls with the controls
        /// created. The result columns are not rebuilt here. They follow the new attributes on the
        /// next QueryButton_Click, which calls LoadQueryResultHeader. With no selected class,
        /// SelectedItem.ToString() throws and the error window is shown.
        /// </summary>
        void ItemTypeBox_SelectionChanged(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                Grid filterControls = new Grid();

                filterControls.HorizontalAlignment = HorizontalAlignment.Stretch;
                filterControls.ColumnDefinitions.Add(new ColumnDefinition());
                filterControls.ColumnDefinitions.Add(new ColumnDefinition());

				//clear old values on comboData change
				formAttributesAndControls.Clear(); 
				
                // load new attributes based on user choice
				// Get all default attributes
                List<FormAttribute> attributes = Settings.Instance.GetFormAttributes("Query", this.itemTypeBox.SelectedItem.ToString());
                // The dictionary returned here holds the controls that now sit in filterControls.
                // Keeping it is how the query, EnableControls and QuerySingleDocument reach the
                // fields the user sees.
                formAttributesAndControls = Common.LoadFormAttributesToGrid(attributes, filterControls);

                // clear elements, init and fill with elements
                this.InputFieldsCell.Children.Clear();
                this.InputFieldsCell.Children.Add(filterControls);
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
            }
            finally
            {
                // Runs on success and on failure, so the wait cursor set at the start never stays
                // after this handler.
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Dispatches on the active mode. Insert goes through AddComponent, link goes through
        /// LinkPart_Click, and replace uses the selected row as it is, without the part-to-CAD
        /// conversion and the server and cache checks that Replace_Click performs. In load mode an
        /// assembly loads its current structure and anything else goes through LoadAction.
        /// </summary>
        private void AddReplaceButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.addcomponentPurpose == true)
            {
                try
                {
                    this.AddComponent(sender);
                }
                catch (Exception ex)
                {
                    MessageWindow.ShowErrorWindow(ex, "");
                    this.Show();
                }
            }
            else if (this.replacePurpose == true)
            {
                try
                {
                    // Wraps the selected row's PDM object in an Item with the same arguments every
                    // handler in this class uses.
                    Item insertItem = new Item(null, null, null, this.MyTreeList.SelectedNode.Tag, "/CAD/Mechanical/Part", null, true);
                    insertItem.FolderName = Settings.Instance.XmapDir;

                    // The window hides before the engine replaces the component. The catch shows
                    // it again if anything throws, but a successful replace leaves it hidden.
                    this.Hide();

                    // Compares item numbers, not OBIDs, so the father is refused even when the
                    // user picked a different revision of it.
                    if (this.compFather.ItemNumber != insertItem.ItemNumber)
                    {
                        NXCoreConnector.Engine.Replace(sender, new NXCoreConnectorReplaceEventArgs(EventType.REPLACE, this.tagCompToReplace, this.compFather, insertItem));
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("The component can't be replaced with itself. If you want to replace the componet with another version from PLM System please use the functionality 'Update Structure Relation'");
                    }

                }
                catch (Exception ex)
                {
                    MessageWindow.ShowErrorWindow(ex, "");
                    this.Show();
                }
            }
            else if (this.existingComponentPurpose == true)
            {
                LinkPart_Click(sender, e);
            }
            else
            {
                // Decides between a structure load and a single load by the item's IsAssembly
                // value. A non-assembly loads only when a row is actually selected.
                if (new Item(null, null, null, this.MyTreeList.SelectedNode.Tag, "/CAD/Mechanical/Part", null, true).IsAssembly)
                {
                    this.LoadStructure(sender, e, EventType.LOAD_TYPE_EXPAND_CURRENT);
                }
                else
                {
                    if (this.MyTreeList.SelectedIndex >= 0)
                    {
                        this.LoadAction();
                    }
                }
            }
        }

        /// <summary>
        /// The queryButton_Click method queries the PDM System
        /// for items containing the user defined atributes entered in the user query
        /// window.
        /// </summary>
        private void QueryButton_Click(object sender, RoutedEventArgs e)
        {
			// Rebuilds the result columns first, so they match the current form. It then copies
			// the control values into the form attributes, builds a search Item whose Class is
			// taken from the selected display name and whose PDM attributes come from those form
			// attributes, and asks the backend for matches. A non-null result always replaces the
			// whole grid, even when it is empty. A null result leaves the grid as it was, with
			// only the columns rebuilt.
			try
			{
                using (TimeTrace tt = new TimeTrace("QueryWindow.xaml.QueryButton_Click", Settings.Instance, true))
                {
                    // user feedback through mouse cursor 
                    Mouse.OverrideCursor = Cursors.Wait;
                    this.EnableControls(false);
                    this.LoadQueryResultHeader();
                    Common.GetValuesOfControls(formAttributesAndControls, true);
                    // construct search criteria from user interface

                    Item item = new Item();
                    // Maps the combo box's display text back to the internal class name through
                    // the ItemTypes data source.
                    item.Class = Settings.GetNameByDisplayName(Settings.Instance.ItemTypes, this.itemTypeBox.Text);
                    item.UpdateFromFormAttributes(this.formAttributesAndControls.Keys);
                    // Search for items, return result as array tag list
                    if (Settings.Instance.CheckForCadOwner)
                    {
                        // With CheckForCadOwner set, the search also requires this external_owner
                        // value, which narrows the results to items owned by the CAD side.
                        item.SetPdmAttribute("external_owner", "CyteNo.Mechanical.NX");
                    }

                    tt.Log("before Backend.Instance.DoFindItems");
                    List<Item> items = null;
				    items = Backend.Instance.DoFindItems(item);
                    tt.Log("after Backend.Instance.DoFindItems");

                    if (items != null)
                    {
                        // EventType.QUERY together with the default replace = true makes
                        // UpdateResultGrid build a new model from these items, filtered against
                        // compFather when the window is in insert or replace mode.
                        this.UpdateResultGrid(EventType.QUERY, items);

                        // Fill in result grid, Handle when no results are found
                        if (items.Count == 0)
						{
                            MessageWindow.ShowMessageBox("No items found for the selected search criteria.");
						}
                    }

                    tt.Log("end");
                } // using TimeTrace
			}
			catch (Exception ex)
			{
				MessageWindow.ShowErrorWindow(ex, "");
                // In insert or replace mode a failed search closes the window for good through
                // Close(), not just hiding it. In the other modes the window stays open.
                if (this.replacePurpose || this.addcomponentPurpose)
                {
                    this.Close();
                }
			}			
			finally
			{
                // Re-enables the controls after success or failure, so a failed search never
                // leaves the form locked.
                this.EnableControls(true);
				Mouse.OverrideCursor = null;
			}
        }

        /// <summary>
        /// Only the tree, the query button and the current form's inputs are switched. The item
        /// type box and the action button stay as they are.
        /// </summary>
        private void EnableControls(bool enabled)
        {
            this.MyTreeList.IsEnabled = enabled;
            this.queryButton.IsEnabled = enabled;

            foreach (KeyValuePair<FormAttribute, FrameworkElement> keyValue in formAttributesAndControls)
            {
                keyValue.Value.IsEnabled = enabled;
            }
        }

        /// <summary>
        /// With replace true, it builds a new QueryResultModel from the non-null responses. In
        /// insert or replace mode it also drops any response that is compFather or one of its
        /// ancestors, so an assembly cannot be inserted into itself. With replace false, it updates
        /// the rows of the existing model according to the event type. The delete parameter only
        /// suppresses that per-item update.
        /// </summary>
        private void UpdateResultGrid(EventType type, List<Item> responseItems, bool replace = true, bool delete = false)
        {
            try
            {
                QueryResultModel model = new QueryResultModel();

                if (replace)
                {
                    Message.Log("TELDEVIA.PDM.GUI.QueryWindow.UpdateResultGrid -> replace", 1);
                    foreach (Item responseItem in responseItems)
                    {
                        Message.Log("TELDEVIA.PDM.GUI.QueryWindow.UpdateResultGrid -> foreach responseItem", 1);
                        if (responseItem != null)
                        {
                            Message.Log("TELDEVIA.PDM.GUI.QueryWindow.UpdateResultGrid -> foreach responseItem:"+responseItem.OBID, 1);
                            bool show_item = true;
                            // The ancestor filter applies only in insert or replace mode and only
                            // when a father is known. Without one, every non-null response is
                            // shown.
                            if ((this.addcomponentPurpose == true || this.replacePurpose == true) && this.compFather != null)
                            {
                                Item compFatherItem = this.compFather;
                                string bomViewName = "";
                                
                                // find right Parent
                                if (Settings.Instance.UseBomPartStructure)
                                {
                                    if (compFather.IsPart() || !compFather.HasCorrespondingPart)
                                        compFatherItem = this.compFather;
                                    else
                                        compFatherItem = compFather.CorrespondingPart();

                                    bomViewName = "Part BOM";
                                }
                                else
                                {
                                    if (compFather.IsCADDocument() || !compFather.HasCorrespondingCADDocument)
                                        compFatherItem = this.compFather;
                                    else
                                        compFatherItem = compFather.CorrespondingCADDocument(false);
                                    
                                    bomViewName = "/CAD Structure/Structure";
                                }

                                Message.Log("TELDEVIA.PDM.GUI.QueryWindow.UpdateResultGrid -> (this.addcomponentPurpose == true || this.replacePurpose == true) && this.compFather != null", 1);

                                // Climbs through the first parent each time until there is no
                                // parent or a match is found. Example: with the father C under B
                                // under A, a response for A is compared with C, then B, then A,
                                // and is hidden. Ancestors that can only be reached through a
                                // second parent are never compared.
                                while (compFatherItem != null && show_item != false)
                                {
                                    Message.Log("TELDEVIA.PDM.GUI.QueryWindow.UpdateResultGrid -> compFatherItem != null && show_item == true", 1);
                                    // A match is the same OBID, or the current ancestor's
                                    // corresponding part or CAD document having the response's
                                    // OBID. A response that stands for the same object from the
                                    // other side of the part/CAD pair is therefore hidden too.
                                    if (compFatherItem.OBID == responseItem.OBID
                                        || (compFatherItem.IsCADDocument() && compFatherItem.HasCorrespondingPart &&
                                        responseItem.OBID.Equals(compFatherItem.CorrespondingPart().OBID))
                                        || (compFatherItem.IsPart() && compFatherItem.HasCorrespondingCADDocument &&
                                        responseItem.OBID.Equals(compFatherItem.CorrespondingCADDocument(false).OBID))
                                        )
                                    {
                                        Message.Log("TELDEVIA.PDM.GUI.QueryWindow.UpdateResultGrid -> compFatherItem.OBID == responseItem.OBID", 1);
                                        show_item = false;
                                    }

                                    Dictionary<string, Relation> parents = compFatherItem.GetDirectPdmParentNodes(bomViewName);
                                    if (parents.Count != 0)
                                    {
                                        Message.Log("TELDEVIA.PDM.GUI.QueryWindow.UpdateResultGrid -> compFatherItem.Parents.Count != 0", 1);
                                        compFatherItem = parents.ElementAt(0).Value.LeftItem;
                                    }
                                    else
                                    {
                                        compFatherItem = null;
                                    }
                                }

                            }
                            if (show_item)
                            {
                                Message.Log("TELDEVIA.PDM.GUI.QueryWindow.UpdateResultGrid -> show_item", 1);
                                // The model holds the underlying PDM objects, not the Item
                                // wrappers.
                                model.PdmObjects.Add(responseItem.CorrespondingPdmObject);
                            }
                        }
                    }



                    this.MyTreeList.Model = model;
                }
                else
                {
                    Message.Log("TELDEVIA.PDM.GUI.QueryWindow.UpdateResultGrid -> NOT replace", 1);

                    // The incremental update works only on a QueryResultModel. Any other model is
                    // left alone.
                    if (this.MyTreeList.Model is QueryResultModel oldModel)
                    {
                        Message.Log("TELDEVIA.PDM.GUI.QueryWindow.UpdateResultGrid -> NOT replace -> oldModel != null", 1);
                        foreach (Item respItem in responseItems)
                        {
                            Message.Log("TELDEVIA.PDM.GUI.QueryWindow.UpdateResultGrid -> foreach respItem", 1);
                            if (respItem != null)
                            {
                                if (!delete)
                                {
                                    // For expand-type events, every row, expanded children
                                    // included, whose item number and class match the response
                                    // redraws itself from the object it already holds, which the
                                    // engine may have changed in place.
                                    if (type.Equals(EventType.LOAD_TYPE_EXPAND_ASAVED) ||
                                        type.Equals(EventType.LOAD_TYPE_EXPAND_CURRENT) ||
                                        type.Equals(EventType.LOAD_TYPE_EXPAND_RELEASED) ||
                                        type.Equals(EventType.SEND_RC_ATTS) ||
                                        type.Equals(EventType.LOAD_TYPE_TCVIS) ||
                                        type.Equals(EventType.LOAD_TYPE_PART_BOM) ||
                                        type.Equals(EventType.LOAD_TYPE_FAMILY_EXPAND))
                                    {
                                        // Iterates over a copy of the rows so that changes made by
                                        // UpdateFromItem cannot break the enumeration.
                                        foreach (TreeNode treeNode in this.MyTreeList.Rows.ToList())
                                        {
                                            IPdmObj po = treeNode.Tag;
                                            if (po.ItemNumber.Equals(respItem.ItemNumber) &&
                                                po.GetPdmClass().Equals(respItem.Class))
                                            {
                                                treeNode.UpdateFromItem(po);
                                            }
                                        }
                                    }
                                    else if (type.Equals(EventType.REVISE))
                                    {
                                        // A revise hands back a new object, so only the top-level
                                        // result rows (a parent but no grandparent) that match are
                                        // changed. The object is swapped in the model at the same
                                        // index and the row is redrawn from the new object.
                                        foreach (TreeNode treeNode in this.MyTreeList.Rows.ToList())
                                        {
                                            if (treeNode.Parent != null && treeNode.Parent.Parent == null)//first generation
                                            {
                                                IPdmObj po = treeNode.Tag;
                                                if (po.ItemNumber.Equals(respItem.ItemNumber) &&
                                                    po.GetPdmClass().Equals(respItem.Class))
                                                {
                                                    oldModel.PdmObjects[oldModel.PdmObjects.IndexOf(po)] = respItem.CorrespondingPdmObject;
                                                    treeNode.UpdateFromItem(respItem.CorrespondingPdmObject);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Any other event type, such as AFTER_DELETE or the lock
                                        // events, just redraws all rows, once for each non-null
                                        // response.
                                        this.MyTreeList.Items.Refresh();
                                    }
                                }
                            }
                        }
                    }
                }
                Message.Log("TELDEVIA.PDM.GUI.QueryWindow.UpdateResultGrid -> after this.MyTreeList.Model = model", 1);
            }
            catch (Exception exc)
            {
                // Errors are logged with their stack trace and shown, and not rethrown, so the
                // engine that raised the event carries on.
                Message.Log("TELDEVIA.PDM.GUI.QueryWindow.UpdateResultGrid -> caught exception '" + exc.Message, 1);
                Message.Log(exc.StackTrace, 1);
                MessageWindow.ShowErrorWindow(exc, "");
            }
            Message.Log("TELDEVIA.PDM.GUI.QueryWindow.UpdateResultGrid -> end", 1);
        }

        /// <summary>
        /// Only successfully handled engine events touch the grid, and they always use replace =
        /// false, so engine results update rows but never replace the query results.
        /// </summary>
        private void UpdateResultGrid(object sender, NXCoreConnectorEventArgs args)
        {
            if (args.SuccessfullyHandled == true)
            {
                this.UpdateResultGrid(args.Type, args.ResultItems, false);
            }
        }

        /// <summary>
        /// AFTER_DELETE is neither an expand type nor REVISE, so each non-null item only triggers a
        /// redraw of the existing rows.
        /// </summary>
        private void UpdateResultGridAfterDelete(object sender, ref IEnumerable<Item> itemsToDelete)
        {
            this.UpdateResultGrid(EventType.AFTER_DELETE, itemsToDelete.ToList(), false);
        }

        /// <summary>
        /// Build query result grid view.
        /// The first column shows the tree expander and the object type icon,
        /// one further column is created for each attribute of the query form.
        /// </summary>
        private void LoadQueryResultHeader()
        {
			// Builds a new GridView every time and assigns it only at the end, so a failure
			// part-way through keeps the previous columns.
			try
			{
				GridView view = new GridView();

                // Create the tree header and column
                GridViewColumn idCol = new GridViewColumn();
                if (view.Columns.Count == 0)
                {
                    // The first column's cell template is built by parsing inline XAML. It puts
                    // the row expander from the tree control assembly next to an image bound to
                    // the object's ImageIconPath.
                    string colXamlTreeheader = "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"" +
                                                "        xmlns:tree=\"clr-namespace:TELDEVIA.PDM.GUI.Controls.Tree;assembly=TELDEVIA.PDM.GUI.Controls\">" +
                                                "        <StackPanel Orientation=\"Horizontal\">" +
                                                "            <tree:RowExpander/>" +
                                                "           <Image Source=\"{Binding ImageIconPath}\"/>" +
                                                "         </StackPanel>" +
                                                "    </DataTemplate>";

                    idCol.CellTemplate = (DataTemplate)XamlReader.Load(XmlReader.Create(new StringReader(colXamlTreeheader)));
                }
                string xamlTitle =  "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                                    "				<TextBlock>PDM Object Type</TextBlock>" +
                                    "			</DataTemplate>";

                idCol.HeaderTemplate = (DataTemplate)XamlReader.Load(XmlReader.Create(new StringReader(xamlTitle)));
                view.Columns.Add(idCol);
				
				// Create new Query result view
				foreach (KeyValuePair<FormAttribute, FrameworkElement> keyValue in this.formAttributesAndControls)
                {
                    GridViewColumn column = new GridViewColumn();
                    var att = keyValue.Key;
                    string attName = att.Name;

                    if (attName.Equals("is_standard"))
                    {
                        string xamlCellImage = "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"" +
                                                "        xmlns:tree=\"clr-namespace:TELDEVIA.PDM.GUI.Controls.Tree;assembly=TELDEVIA.PDM.GUI.Controls\">" +
                                                "            <StackPanel Orientation=\"Horizontal\">" +
                                                "                <Image Source=\"{Binding GetImageIconPathFromAttribute }\"/>" +
                                                "            </StackPanel>" +
                                                "        </DataTemplate>";
                        column.CellTemplate = (DataTemplate)XamlReader.Load(XmlReader.Create(new StringReader(xamlCellImage)));
                    }
                    else
                    {
                        column.DisplayMemberBinding = new Binding("PdmAttr[" + attName + "]");
                    }

                    // The display name is pasted straight into XAML markup. A name containing
                    // characters such as '<' or '&' makes XamlReader.Load throw, the catch shows
                    // the error, and the old view stays.
                    string xamlItemTitle = "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                                        "				<TextBlock>" + att.DisplayName + "</TextBlock>" +
                                        "			</DataTemplate>";

                    column.HeaderTemplate = (DataTemplate)XamlReader.Load(XmlReader.Create(new StringReader(xamlItemTitle)));
                    view.Columns.Add(column);
				}

				this.MyTreeList.View = view;
			}
			catch (Exception ex)
			{
				MessageWindow.ShowErrorWindow(ex, "");                
			}
        }

        /// <summary>
        /// Event Handler to disable the selected options which are not
        /// valid for the selected entry.
        /// Note: Perform selection of the corresponding entry in this method.
        /// </summary>
        /// <param name="sender">TreeListItem: sender of the event</param>
        /// <param name="e">ContextMenuEvent: Parameter of the event</param>
        private void ContextMenuOpeningDisableEntries(object sender, ContextMenuEventArgs e)
        {
            // Picks the base menu from the tree's resources by mode. In plain mode with exactly
            // one row selected, it builds a fresh menu from the actions configured for the row's
            // PDM class that list "QueryDialog", then adds the matching custom actions. The menu
            // is then attached to the clicked row, each entry and sub-entry is enabled or
            // disabled, and the menu is opened by hand.
            try
            {
                Message.Log("QueryWindow.ContextMenuOpeningDisableEntries -> ", 1);
                ContextMenu contextMenu = null;
                if (this.replacePurpose)
                {
                    contextMenu = this.MyTreeList.Resources["ItemContextMenuReplace"] as ContextMenu;
                }
                else if (this.addcomponentPurpose)
                {
                    contextMenu = this.MyTreeList.Resources["ItemContextMenuAddComponent"] as ContextMenu;
                }
                else if (this.existingComponentPurpose)
                {
                    contextMenu = this.MyTreeList.Resources["ItemContextMenuLinkPart"] as ContextMenu;
                }
                else
                {
                    contextMenu = this.MyTreeList.Resources["ItemContextMenu"] as ContextMenu;
                }

                TreeListItem treeListItem = sender as TreeListItem;

                // With several rows selected, or in any purpose mode, the resource menu is used as
                // it is, and only the validity pass below changes it.
                if (this.MyTreeList.SelectedNodes.Count == 1 && !(this.addcomponentPurpose || this.replacePurpose || this.existingComponentPurpose))
                {
                    IPdmObj selectedPoItem = this.MyTreeList.SelectedNodes[0].Tag;

                    List<MenuEntry> customContextMenuItems = Settings.Instance.GetCustomContextActions(selectedPoItem.GetPdmClass());

                    List<MenuEntry> contextMenuItems = Settings.Instance.GetContextActions(selectedPoItem.GetPdmClass());

                    /* list entries */
                    ContextMenu menu = new ContextMenu();
                    
                    // The custom entries are added only inside this block. When the class has no
                    // standard actions configured, the resource menu stays in use and no custom
                    // entries appear.
                    if (contextMenuItems.Count > 0)
                    {
                        foreach (MenuEntry ent in contextMenuItems)
                        {
                            if (ent.UsedIn.Contains("QueryDialog"))
                            {
                                MenuItem menuItem = new MenuItem() { Header = ent.DisplayName, Name = ent.Name };
                                // Expand becomes a parent of six sub-entries. Their names are the
                                // keys GetContextAction maps to handlers, and every icon comes
                                // from the parent name, so all of them show the same image.
                                if (menuItem.Name.Equals("Expand"))//handle expand menu item with its sub menu items, when displayname is expand
                                {
                                    MenuItem menuItemExpandAsSaved = new MenuItem() { Header = "As Saved", Name = "ExpandAsSaved" };
                                    menuItemExpandAsSaved.Click += GetContextAction(menuItemExpandAsSaved.Name);
                                    menuItemExpandAsSaved.Icon = new Image()
                                    {
                                        Source = new BitmapImage(new Uri("/TELDEVIA.PDM.GUI;component/Toolbar/Icons/" + GetContextImage(ent.Name), UriKind.Relative))
                                    };
                                    MenuItem menuItemExpandCurrent = new MenuItem() { Header = "Current", Name = "ExpandCurrent" };
                                    menuItemExpandCurrent.Click += GetContextAction(menuItemExpandCurrent.Name);
                                    menuItemExpandCurrent.Icon = new Image()
                                    {
                                        Source = new BitmapImage(new Uri("/TELDEVIA.PDM.GUI;component/Toolbar/Icons/" + GetContextImage(ent.Name), UriKind.Relative))
                                    };
                                    MenuItem menuItemExpandReleased = new MenuItem() { Header = "Released", Name = "ExpandReleased" };
                                    menuItemExpandReleased.Click += GetContextAction(menuItemExpandReleased.Name);
                                    menuItemExpandReleased.Icon = new Image()
                                    {
                                        Source = new BitmapImage(new Uri("/TELDEVIA.PDM.GUI;component/Toolbar/Icons/" + GetContextImage(ent.Name), UriKind.Relative))
                                    };
                                    MenuItem menuItemExpandNXData = new MenuItem() { Header = "Attached CAD Documents", Name = "ExpandNXData" };
                                    menuItemExpandNXData.Click += GetContextAction(menuItemExpandNXData.Name);
                                    menuItemExpandNXData.Icon = new Image()
                                    {
                                        Source = new BitmapImage(new Uri("/TELDEVIA.PDM.GUI;component/Toolbar/Icons/" + GetContextImage(ent.Name), UriKind.Relative))
                                    };
                                    MenuItem menuItemExpandAsBom = new MenuItem() { Header = "Attached BOM Part Children", Name = "ExpandAsBOM" };
                                    menuItemExpandAsBom.Click += GetContextAction(menuItemExpandAsBom.Name);
                                    menuItemExpandAsBom.Icon = new Image()
                                    {
                                        Source = new BitmapImage(new Uri("/TELDEVIA.PDM.GUI;component/Toolbar/Icons/" + GetContextImage(ent.Name), UriKind.Relative))
                                    };
                                    MenuItem menuItemExpandFamily = new MenuItem() { Header = "Attached Family Members", Name = "ExpandFamily" };
                                    menuItemExpandFamily.Click += GetContextAction(menuItemExpandFamily.Name);
                                    menuItemExpandFamily.Icon = new Image()
                                    {
                                        Source = new BitmapImage(new Uri("/TELDEVIA.PDM.GUI;component/Toolbar/Icons/" + GetContextImage(ent.Name), UriKind.Relative))
                                    };

                                    menuItem.Items.Add(menuItemExpandAsSaved);
                                    menuItem.Items.Add(menuItemExpandCurrent);
                                    menuItem.Items.Add(menuItemExpandReleased);
                                    menuItem.Items.Add(menuItemExpandNXData);
                                    menuItem.Items.Add(menuItemExpandAsBom);
                                    menuItem.Items.Add(menuItemExpandFamily);
                                }
                                else if (menuItem.Name.Equals("LoadStructure"))
                                {
                                    // Without the BOM structure, LoadStructure offers three
                                    // variants. With it, the entry itself runs the
                                    // current-structure load and has no sub-entries.
                                    if (!Settings.Instance.UseBomPartStructure)
                                    {
                                        MenuItem menuItemLoadAsSaved = new MenuItem() { Header = "As Saved", Name = "LoadStructureAsSaved" };
                                        menuItemLoadAsSaved.Click += GetContextAction(menuItemLoadAsSaved.Name);
                                        menuItemLoadAsSaved.Icon = new Image()
                                        {
                                            Source = new BitmapImage(new Uri("/TELDEVIA.PDM.GUI;component/Toolbar/Icons/" + GetContextImage(ent.Name), UriKind.Relative))
                                        };
                                        MenuItem menuItemLoadCurrent = new MenuItem() { Header = "Current", Name = "LoadStructureCurrent" };
                                        menuItemLoadCurrent.Click += GetContextAction(menuItemLoadCurrent.Name);
                                        menuItemLoadCurrent.Icon = new Image()
                                        {
                                            Source = new BitmapImage(new Uri("/TELDEVIA.PDM.GUI;component/Toolbar/Icons/" + GetContextImage(ent.Name), UriKind.Relative))
                                        };
                                        MenuItem menuItemLoadReleased = new MenuItem() { Header = "Released", Name = "LoadStructureReleased" };
                                        menuItemLoadReleased.Click += GetContextAction(menuItemLoadReleased.Name);
                                        menuItemLoadReleased.Icon = new Image()
                                        {
                                            Source = new BitmapImage(new Uri("/TELDEVIA.PDM.GUI;component/Toolbar/Icons/" + GetContextImage(ent.Name), UriKind.Relative))
                                        };
                                        menuItem.Items.Add(menuItemLoadAsSaved);
                                        menuItem.Items.Add(menuItemLoadCurrent);
                                        menuItem.Items.Add(menuItemLoadReleased);
                                    }
                                    else
                                    {
                                        menuItem.Click += GetContextAction("LoadStructureCurrent");
                                    }
                                }
                                else if (menuItem.Name.Equals("Delete"))
                                {
                                    // The two delete variants are named for GetContextAction:
                                    // "DeleteAllVersions" goes to Delete_Click and
                                    // "DeleteNewestVersion" to DeleteNewestVersion_Click.
                                    MenuItem menuItemDeleteAllV = new MenuItem() { Header = "All Generations", Name = "DeleteAllVersions" };
                                    menuItemDeleteAllV.Click += GetContextAction(menuItemDeleteAllV.Name);
                                    menuItemDeleteAllV.Icon = new Image()
                                    {
                                        Source = new BitmapImage(new Uri("/TELDEVIA.PDM.GUI;component/Toolbar/Icons/" + GetContextImage(ent.Name), UriKind.Relative))
                                    };
                                    MenuItem menuItemDeleteNewestV = new MenuItem() { Header = "Newest Generation", Name = "DeleteNewestVersion" };
                                    menuItemDeleteNewestV.Click += GetContextAction(menuItemDeleteNewestV.Name);
                                    menuItemDeleteNewestV.Icon = new Image()
                                    {
                                        Source = new BitmapImage(new Uri("/TELDEVIA.PDM.GUI;component/Toolbar/Icons/" + GetContextImage(ent.Name), UriKind.Relative))
                                    };
                                    menuItem.Items.Add(menuItemDeleteAllV);
                                    menuItem.Items.Add(menuItemDeleteNewestV);
                                }
                                else if (menuItem.Name.Equals("DeleteStructure"))
                                {
                                    // The same split for structure deletes, mapped to
                                    // DeleteWithSub_Click and DeleteNewestVersionWithSub_Click.
                                    MenuItem menuItemDeleteStrucAllV = new MenuItem() { Header = "All Generations", Name = "DeleteWithSubAllVersions" };
                                    menuItemDeleteStrucAllV.Click += GetContextAction(menuItemDeleteStrucAllV.Name);
                                    menuItemDeleteStrucAllV.Icon = new Image()
                                    {
                                        Source = new BitmapImage(new Uri("/TELDEVIA.PDM.GUI;component/Toolbar/Icons/" + GetContextImage(ent.Name), UriKind.Relative))
                                    };
                                    MenuItem menuItemDeleteStrucNewestV = new MenuItem() { Header = "Newest Generation", Name = "DeleteWithSubNewestVersion" };
                                    menuItemDeleteStrucNewestV.Click += GetContextAction(menuItemDeleteStrucNewestV.Name);
                                    menuItemDeleteStrucNewestV.Icon = new Image()
                                    {
                                        Source = new BitmapImage(new Uri("/TELDEVIA.PDM.GUI;component/Toolbar/Icons/" + GetContextImage(ent.Name), UriKind.Relative))
                                    };
                                    menuItem.Items.Add(menuItemDeleteStrucAllV);
                                    menuItem.Items.Add(menuItemDeleteStrucNewestV);
                                }
                                else
                                {
                                    // Entries without sub-entries get their handler from
                                    // GetContextAction, which falls back to Load_Click for any
                                    // name it does not know.
                                    menuItem.Click += GetContextAction(ent.Name);
                                }
                                menuItem.Icon = new Image()
                                {
                                    Source = new BitmapImage(new Uri("/TELDEVIA.PDM.GUI;component/Toolbar/Icons/" + GetContextImage(ent.Name), UriKind.Relative))
                                };
                                // An entry that is not valid for the row is still shown, disabled,
                                // unless its configuration sets Disable, in which case it is left
                                // out.
                                menuItem.IsEnabled = IsValidMenuEntry(menuItem);
                                if (!menuItem.IsEnabled)
                                {
                                    if (!ent.Disable)
                                    {
                                        menu.Items.Add(menuItem);
                                    }
                                }
                                else
                                {
                                    menu.Items.Add(menuItem);
                                }
                            }
                        }

                        contextMenu = menu;

                        if (customContextMenuItems.Count > 0)
                        {
                            foreach (MenuEntry customEnt in customContextMenuItems)
                            {
                                if (customEnt.UsedIn.Contains("QueryDialog"))
                                {
                                    bool addCustomEntry = true;

                                    // Custom entries carry their dialog name in Name.
                                    // CustomAction_Click reads the dialog name from there and
                                    // finds its menu entry again through Header.
                                    MenuItem menuItem = new MenuItem() { Header = customEnt.DisplayName, Name = customEnt.Dialog };
                                    menuItem.Click += this.CustomAction_Click;
                                    menuItem.Icon = new Image()
                                    {
                                        Source = new BitmapImage(new Uri("/TELDEVIA.PDM.GUI;component/Toolbar/Icons/" + customEnt.ImgUrl, UriKind.Relative))
                                    };

                                    // Only the promote button's custom entry is filtered.
                                    // IsValidMenuEntry judges it by its Name, which is the dialog
                                    // name, so it is hidden only when that name matches one of the
                                    // switch cases and fails the test.
                                    if (customEnt.ButtonName != null && customEnt.ButtonName.Equals("PDM_WORKBENCH_DYN_DIALOG_PROMOTE"))
                                    {
                                        addCustomEntry = this.IsValidMenuEntry(menuItem);
                                    }

                                    if (addCustomEntry)
                                    {
                                        contextMenu.Items.Add(menuItem);
                                    }
                                }
                            }
                        }
                    }
                }

                // When the event did not come from a TreeListItem, nothing is attached or opened.
                if (treeListItem != null)
                {
                    treeListItem.ContextMenu = contextMenu;

                    // Validity is checked again for every top-level entry and each of its
                    // sub-entries. This also covers the resource menus, which were not checked
                    // above.
                    foreach (var item in contextMenu.Items)
                    {
                        MenuItem menuItem = item as MenuItem;
                        menuItem.IsEnabled = this.IsValidMenuEntry(menuItem);

                        foreach (MenuItem subMenu in menuItem.Items)
                        {
                            subMenu.IsEnabled = this.IsValidMenuEntry(subMenu);
                        }
                    }

                    // The menu is placed on the row and opened from code. StaysOpen false lets it
                    // close when the user clicks elsewhere.
                    treeListItem.ContextMenu.PlacementTarget = treeListItem;
                    treeListItem.ContextMenu.IsOpen = true;
                    treeListItem.ContextMenu.StaysOpen = false;
                }
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
            }
        }

        /// <summary>
        /// Returns false when the configuration removes the action, then judges it against the
        /// selected rows. Every named case returns, so only the first selected row decides, and
        /// only a null row, a null menu item or a null tag can stop the loop early. An unknown
        /// name, or an empty selection, ends up returning true.
        /// </summary>
        private bool IsValidMenuEntry(MenuItem entryCandidate)
        {
            string entryName = entryCandidate.Name;
            Message.Log("TELDEVIA.PDM.GUI.QueryWindow.IsValidMenuEntry -> checking entry '" + entryName + "'", 1);

            if (!entryName.Equals("") && Settings.Instance.RemoveAction(entryName))
            {
                Message.Log("TELDEVIA.PDM.GUI.QueryWindow.IsValidMenuEntry -> action '" + entryName + "' is removed, action is invalid", 1);
                return false;
            }

            //Evaluate for first item
            foreach (TreeNode node in this.MyTreeList.SelectedNodes)
            {
                if (node == null || entryCandidate == null)
                {
                    return false;
                }

                IPdmObj poItem = node.Tag;
                if (poItem == null)
                {
                    return false;
                }

                string lowerEntryName = entryCandidate.Name.ToLower();
                string lockStatus = null;
                // No "locked_by_id" attribute, or an empty value, counts as unlocked in the cases
                // below.
                if (poItem.PdmAttr.ContainsKey("locked_by_id"))
                {
                    lockStatus = poItem.PdmAttr["locked_by_id"];
                }

                bool isFamilyMember = false;
                if (poItem.PwbInfoAttr.ContainsKey("PwbIsFamilyPart"))
                {
                    isFamilyMember = poItem.PwbInfoAttr["PwbIsFamilyPart"].Equals("true") ? true : false;
                }

                // Defaults to true when the "Class" attribute is missing. Otherwise it is true
                // only for classes starting with "/CAD": "/CAD/Mechanical/Part" gives true and
                // "/Part/Assembly" gives false.
                bool isStandardItem = true;
                if (poItem.PdmAttr.ContainsKey("Class"))
                {
                     isStandardItem = poItem.PdmAttr["Class"].StartsWith("/CAD") ? true : false;
                }

                // Either source is enough: "pwbnx_is_assembly" equal to "1", or a PDM class
                // containing "Assembly".
                bool isAssembly = false;
                if (poItem.PdmAttr.ContainsKey("pwbnx_is_assembly"))
                {
                    isAssembly = poItem.PdmAttr["pwbnx_is_assembly"].Equals("1") ? true : false;
                }
                if (poItem.GetPdmClass().Contains("Assembly"))
                {
                    isAssembly = true;
                }

                bool isPartFamily = false;
                if (poItem.PdmAttr.ContainsKey("Class"))
                {
                    isPartFamily = poItem.PdmAttr["Class"].Contains("Partfamily") ? true : false;
                }

                string state = "";
                if (poItem.PdmAttr.ContainsKey("state"))
                {
                    state = poItem.PdmAttr["state"];
                }

                // Compared in lower case, so menu names match whatever their case. Lock, claim and
                // their "all" variants need an unlocked, non-family row, and the unlock variants
                // need a locked one. The "all" variants also need the row to have children.
                switch (lowerEntryName)
                {
                    case "lock":
                        return string.IsNullOrEmpty(lockStatus) && !isFamilyMember;

                    case "claim":
                        return string.IsNullOrEmpty(lockStatus) && !isFamilyMember;

                    case "unlock":
                        return !string.IsNullOrEmpty(lockStatus) && !isFamilyMember;

                    case "unclaim":
                        return !string.IsNullOrEmpty(lockStatus) && !isFamilyMember;

                    case "lockall":
                        return string.IsNullOrEmpty(lockStatus) && !isFamilyMember && node.HasChildren;

                    case "claimall":
                        return string.IsNullOrEmpty(lockStatus) && !isFamilyMember && node.HasChildren;

                    case "unlockall":
                        return !string.IsNullOrEmpty(lockStatus) && !isFamilyMember && node.HasChildren;

                    case "unclaimall":
                        return !string.IsNullOrEmpty(lockStatus) && !isFamilyMember && node.HasChildren;

                    // The four structure-delete names are valid when the row matches the structure
                    // mode: part-side rows with the BOM structure, or /CAD rows without it.
                    // Example: BOM on and "/Part/Assembly" gives true, BOM on and
                    // "/CAD/Mechanical/Part" gives false.
                    case "deletewithsubstructure":
                        return (!isStandardItem && Settings.Instance.UseBomPartStructure) || (isStandardItem && !Settings.Instance.UseBomPartStructure);

                    case "deletestructure":
                        return (!isStandardItem && Settings.Instance.UseBomPartStructure) || (isStandardItem && !Settings.Instance.UseBomPartStructure);

                    case "deletewithsuballversions":
                        return (!isStandardItem && Settings.Instance.UseBomPartStructure) || (isStandardItem && !Settings.Instance.UseBomPartStructure);
                    case "deletewithsubnewestversion":
                        return (!isStandardItem && Settings.Instance.UseBomPartStructure) || (isStandardItem && !Settings.Instance.UseBomPartStructure);

                    case "expand":
                        return true;

                    case "expandnxdata":
                        return !isStandardItem;

                    // The expand variants for as-saved, current and released need a /CAD assembly.
                    // The attached-CAD and BOM variants need a part-side row, and the BOM variant
                    // also needs the BOM setting.
                    case "expandassaved":
                    case "expandcurrent":
                    case "expandreleased":
                        return isStandardItem && isAssembly;

                    case "expandasbom":
                        return !isStandardItem && Settings.Instance.UseBomPartStructure;

                    case "expandlinks":
                        return isStandardItem;

                    case "expandfamily":
                        return isPartFamily;

                    // Same structure-mode rule as the deletes, and a part family class is always
                    // valid.
                    case "loadstructure":
                        return ((isStandardItem && !Settings.Instance.UseBomPartStructure) || (!isStandardItem && Settings.Instance.UseBomPartStructure)) || isPartFamily;

                    case "loadstructureassaved":
                        return isStandardItem;

                    case "loadstructurereleased":
                        return isStandardItem;

                    // A load needs a non-empty "native_file" attribute and a Filename ending in
                    // "prt", together with either a /CAD non-assembly without BOM or a part
                    // family. Example: "/CAD/Mechanical/Part", pwbnx_is_assembly "0", Filename
                    // "x.prt", BOM off gives true.
                    case "load":
                        bool isOpenableProductFile = true;
                        string native_file = "";
                        try
                        {
                            string itemPart = "native_file";
                            if (poItem.PdmAttr.ContainsKey(itemPart))
                            {
                                native_file = poItem.PdmAttr[itemPart];
                            }
                        }
                        catch (Exception exc)
                        {
                            Message.Log(poItem.PdmAttr["OBID"] + " has no native file (" + exc.Message + ")", 1);
                        }

                        if (string.IsNullOrEmpty(native_file))
                        {
                            isOpenableProductFile = false;
                        }
                        else
                        {
                            if (!poItem.Filename.EndsWith("prt"))
                            {
                                isOpenableProductFile = false;
                            }
                        }
                         
                        return ((isStandardItem && !isAssembly && !Settings.Instance.UseBomPartStructure) || isPartFamily) && isOpenableProductFile;

                    // Promote and revise split on the "state" attribute. Promote needs a state
                    // other than "Released" and revise needs exactly "Released", and both need an
                    // unlocked, non-family row.
                    case "promote":
                        return string.IsNullOrEmpty(lockStatus) && !isFamilyMember && !(state.Equals("Released"));

                    case "pwb_sample_contextpromotedlg":
                         return string.IsNullOrEmpty(lockStatus) && !isFamilyMember;

                    case "revise":
                        return string.IsNullOrEmpty(lockStatus) && !isFamilyMember && state.Equals("Released");

                    // Relating needs a part-side row and at least one CAD part already in the
                    // session.
                    case "relateactivefiletopart":
                        return !isStandardItem && GlobalData.NxPartsInSession.Count > 0;

                    // Valid for assemblies with at least one "Part CAD" left relation, and only
                    // without the BOM structure.
                    case "syncstructuretopart":
                        var partRelations = poItem.GetLeftRelations("Part CAD", ExpandMode.DYNAMIC, false);
                        return isAssembly && partRelations.Count > 0 && !Settings.Instance.UseBomPartStructure;

                    case "linkpart":
                        return !isStandardItem;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps an entry name to an icon file under Toolbar/Icons. Any other name returns an empty
        /// string, so the resulting URI points at the icon folder itself.
        /// </summary>
        private string GetContextImage(string name)
        {
            switch (name)
            {
                case "Expand":
                case "ExpandAsSaved":
                case "ExpandCurrent":
                case "ExpandReleased":
                case "ExpandHasNXPartData":
                case "ExpandAsBom":
                case "ExpandFamilyMemerbs":
                    return "PWB_Ctx_ExpandMulti.bmp";
                case "Load":
                    return "PWB_Ctx_Open.bmp";
                case "LoadStructure":
                case "LoadStructureAsSaved":
                case "LoadStructureCurrent":
                case "LoadStructureReleased":
                    return "PWB_Ctx_LoadStructure.bmp";
                case "Claim":
                    return "PWB_Ctx_Claim.bmp";
                case "ClaimAll":
                    return "PWB_Ctx_Claim.bmp";
                case "Unclaim":
                    return "PWB_Ctx_Unclaim.bmp";
                case "UnclaimAll":
                    return "PWB_Ctx_Unclaim.bmp";
                case "Revise":
                    return "PWB_Ctx_Revise.bmp";
                case "Promote":
                    return "PWB_Ctx_Promote.bmp";
                case "Delete":
                case "DeleteStructure":
                case "DeleteAllVersion":
                    return "PWB_Ctx_Delete.bmp";
                case "DeleteNewestVersion":
                    return "PWB_Ctx_DelNewestFile.bmp";
                case "DeleteWithSubstructure":
                    return "PWB_Ctx_Delete.bmp";
                case "DeleteWithSubAllVersions":
                    return "PWB_Ctx_Delete.bmp";
                case "DeleteWithSubNewestVersion":
                    return "PWB_Ctx_DelNewestFile.bmp";
                case "RelateActiveFiletoPart":
                    return "PWB_Ctx_RelateToPart.bmp";
                case "SendToAras":
                    return "PWB_Ctx_OpenInAras.bmp";
                case "SyncStructureToPart":
                    return "PWB_Ctx_RelateToPart.bmp";
                case "Replace":
                    return "PWB_Ctx_Replace.bmp";
                case "AddComponent":
                    return "PWB_Ctx_Insert.bmp";
            }

            return "";
        }

        /// <summary>
        /// Maps entry and sub-entry names to their click handlers. The claim names go to the
        /// Lock/Unlock handlers, and any unknown name falls back to Load_Click.
        /// </summary>
        private RoutedEventHandler GetContextAction(string name)
        {
            switch (name)
            {
                case "ExpandAsSaved":
                    return this.ExpandAsSaved_Click;
                case "ExpandCurrent":
                    return this.ExpandCurrent_Click;
                case "ExpandReleased":
                    return this.ExpandReleased_Click;
                case "ExpandNXData":
                    return this.ExpandNXData_Click;
                case "ExpandAsBOM":
                    return this.ExpandAsBOM_Click;
                case "ExpandFamily":
                    return this.ExpandFamilyMembers_Click;
                case "Load":
                    return this.Load_Click;
                case "LoadStructureAsSaved":
                    return this.LoadStructureAsSaved_Click;
                case "LoadStructureCurrent":
                    return this.LoadStructureCurrent_Click;
                case "LoadStructureReleased":
                    return this.LoadStructureReleased_Click;
                case "Claim":
                    return this.Lock_Click;
                case "ClaimAll":
                    return this.LockAll_Click;
                case "Unclaim":
                    return this.Unlock_Click;
                case "UnclaimAll":
                    return this.UnlockAll_Click;
                case "Revise":
                    return this.Revise_Click;
                case "Promote":
                    return this.Promote_Click;
                case "DeleteAllVersions":
                    return this.Delete_Click;
                case "DeleteNewestVersion":
                    return this.DeleteNewestVersion_Click;
                case "DeleteWithSubAllVersions":
                    return this.DeleteWithSub_Click;
                case "DeleteWithSubNewestVersion":
                    return this.DeleteNewestVersionWithSub_Click;
                case "RelateActiveFiletoPart": 
                    return this.RelateActiveFileToPart_Click;
                case "SendToAras":
                    return this.SendToAras_Click;
                case "SyncStructureToPart":
                    return this.SyncToBom_Click;
                case "Replace":
                    return this.Replace_Click;
                case "AddComponent":
                    return this.AddComponent_Click;
                
            }

            return this.Load_Click;
        }

        /// <summary>
        /// The six expand handlers differ only in the EventType they pass. Expand turns that type
        /// into the engine call and the expand mode set on each node.
        /// </summary>
        private void ExpandAsSaved_Click(object sender, RoutedEventArgs e)
        {
            this.Expand_Click(EventType.LOAD_TYPE_EXPAND_ASAVED);
        }

        private void ExpandCurrent_Click(object sender, RoutedEventArgs e)
        {
            this.Expand_Click(EventType.LOAD_TYPE_EXPAND_CURRENT);
        }

        private void ExpandReleased_Click(object sender, RoutedEventArgs e)
        {
            this.Expand_Click(EventType.LOAD_TYPE_EXPAND_RELEASED);
        }

        private void ExpandNXData_Click(object sender, RoutedEventArgs e)
        {
            this.Expand_Click(EventType.LOAD_TYPE_TCVIS);
        }

        private void ExpandAsBOM_Click(object sender, RoutedEventArgs e)
        {
            this.Expand_Click(EventType.LOAD_TYPE_PART_BOM);
        }

        private void ExpandFamilyMembers_Click(object sender, RoutedEventArgs e)
        {
            this.Expand_Click(EventType.LOAD_TYPE_FAMILY_EXPAND);
        }

        /// <summary>
        /// The list returned by Expand is thrown away here. The grid changes only through the
        /// engine events attached in the constructor, when the engine raises them for this expand.
        /// </summary>
        private void Expand_Click(EventType mode = EventType.LOAD_TYPE_EXPAND_ASAVED)
        {
            try
            {
                using (TimeTrace tt = new TimeTrace("TELDEVIA.PDM.GUI.QueryWindow.Expand_Click", Settings.Instance, true))
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    tt.Log("before this.Expand");
                    this.Expand(mode);
                    tt.Log("after this.Expand");
                } // using TimeTrace
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Use setting to identify operation,
        /// Also make sure it is supported for the selected attribute of type PDMObject	
        /// </summary>
        private void CustomAction_Click(object sender, EventArgs e)
        {
            // Works only with exactly one selected row. The menu entry is found again from the
            // class and the clicked header, and the dialog name comes from the MenuItem's Name.
            // The dialog definition is fetched from the server into eventArgs before the same
            // arguments open the dialog window.
            if (this.MyTreeList.SelectedNodes.Count == 1)
            {
                Item ResultItem = new Item(null, null, null, this.MyTreeList.SelectedNodes[0].Tag, "/CAD/Mechanical/Part", null, true);
                List<Item> ResultItems = new List<Item>();
                ResultItems.Add(ResultItem);
                MenuEntry mn = Settings.Instance.GetCustomContextActionsFromName(ResultItem.Class, ((MenuItem)sender).Header.ToString());
                string Header = mn.DisplayName;
                string Dialog = ((MenuItem)sender).Name.ToString();

                // set one entry for Form Configuration of calling Tool.
                Item preSelectedFormItem = new Item(null, null, null, null, "/CAD/Mechanical/Part", "*", true);
                preSelectedFormItem.PDMAttributes.Add("form", Dialog);
                preSelectedFormItem.PDMAttributes.Add("key", "Primary");

                NXCoreConnectorGetDynDialogEventArgs eventArgs = new NXCoreConnectorGetDynDialogEventArgs(
                    EventType.DYN_DIALOG_RECEIVED_PRIMARY_FORM,
                    preSelectedFormItem,
                    EventContext.CONTEXT_PRIMARY,
                    Dialog,
                    "DialogUpdate",
                    ResultItems,
                    Header,
                    mn
                );
                
                NXCoreConnector.Engine.GetDynDialogFromServer(preSelectedFormItem, eventArgs);
                NXCoreConnector.Engine.OpenShowDynDialogWindow(this, eventArgs);
            }
        }

        /// <summary>
        /// In every mode the button is enabled only when exactly one row is selected. In link mode
        /// the row's PDM class must also start with "/Part", so "/Part/Standard" qualifies and
        /// "/CAD/Mechanical/Part" does not. Insert mode relabels the button "Add", which differs
        /// from the "Insert" set by SetAddComponentPurpose.
        /// </summary>
        private void TreeListSelectionChanged(object sender, RoutedEventArgs e)
        {
            if (this.addcomponentPurpose == true)
            {
                if (this.MyTreeList.SelectedNodes.Count == 1)
                {
                    this.addreplaceButton.Content = "Add";
                    this.addreplaceButton.IsEnabled = true;
                }
                else
                {
                    this.addreplaceButton.IsEnabled = false;
                }
            }
            else if (this.replacePurpose == true)
            {
                if (this.MyTreeList.SelectedNodes.Count == 1)
                {
                    this.addreplaceButton.Content = "Replace";
                    this.addreplaceButton.IsEnabled = true;
                }
                else
                {
                    this.addreplaceButton.IsEnabled = false;
                }
            }
            else if (this.existingComponentPurpose == true)
            {
                if (this.MyTreeList.SelectedNodes.Count == 1)
                {
                    if (this.MyTreeList.SelectedNode.Tag.GetPdmClass().StartsWith("/Part"))
                    {
                        this.addreplaceButton.IsEnabled = true;
                    }
                    else
                    {
                        this.addreplaceButton.IsEnabled = false;
                    }
                }
                else
                {
                    this.addreplaceButton.IsEnabled = false;
                }
            }
            else
            {
                if (this.MyTreeList.SelectedNodes.Count == 1)
                {
                    this.addreplaceButton.Content = "Load";
                    this.addreplaceButton.IsEnabled = true;
                }
                else
                {
                    this.addreplaceButton.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// The Lock_Click method is used to lock the selected items at the
        /// PDM system.
        /// </summary>
        private void Lock_Click(object sender, RoutedEventArgs e)
        {
            // Claims every selected row in one engine call. The rows are then redrawn through the
            // AfterLock event and Refresh.
            try
            {
                if (this.MyTreeList.SelectedNodes.Count > 0)
                {
                    // user feedback mouse cursor
                    Mouse.OverrideCursor = Cursors.Wait;

                    // make item
                    List<Item> ResultItems = this.MyTreeList.SelectedNodes.ConvertAll<Item>(node => new Item(null, null, null, node.Tag, "/CAD/Mechanical/Part", null, true));//is_standard
                    
                    // Lock selected tag on server, get return list of objects
                    NXCoreConnector.Engine.Lock(sender, new NXCoreConnectorEventArgs(EventType.CLAIM, ResultItems));
                }
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Only the first selected row and its descendants are claimed, with the root first. When
        /// GetAllPdmChildItems finds nothing, the method that also covers substructure not yet
        /// loaded fills the same dictionary instead.
        /// </summary>
        private void LockAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.MyTreeList.SelectedNodes.Count > 0)
                {
                    // user feedback mouse cursor
                    Mouse.OverrideCursor = Cursors.Wait;

                    List<Item> ResultItems = new List<Item>();

                    List<Item> ResultItemsToLock = this.MyTreeList.SelectedNodes.ConvertAll<Item>(node => new Item(null, null, null, node.Tag, "/CAD/Mechanical/Part", null, true));//is_standard

                    Dictionary<string, Item> itemsToLock = ResultItemsToLock[0].GetAllPdmChildItems();

                    if (itemsToLock.Count == 0)
                    {
                        ResultItemsToLock[0].GetAllPdmChildItemsWithSubstructureNotLoaded(ref itemsToLock);
                    }

                    ResultItems.Add(ResultItemsToLock[0]);

                    foreach (var child in itemsToLock)
                    {
                        ResultItems.Add(child.Value);
                    }

                    NXCoreConnector.Engine.Lock(sender, new NXCoreConnectorEventArgs(EventType.CLAIM, ResultItems));
                }
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// The Unlock_Click method is used to unlock the selected items at the
        /// PDM system.
        /// </summary>
        private void Unlock_Click(object sender, RoutedEventArgs e)
        {
            // Unclaims every selected row in one call, and runs only when SelectedIndex shows a
            // selection.
            try
            {
                if (this.MyTreeList.SelectedIndex >= 0)
                {
                    // user feedback mouse cursor
                    Mouse.OverrideCursor = Cursors.Wait;

                    // make item
                    List<Item> ResultItems = this.MyTreeList.SelectedNodes.ConvertAll<Item>(node => new Item(null, null, null, node.Tag, "/CAD/Mechanical/Part", null, true));//is_standard

                    // Unlock selected tag on server, get return list of objects
                    NXCoreConnector.Engine.Unlock(sender, new NXCoreConnectorEventArgs(EventType.UNCLAIM, ResultItems));

                    // mouse cursor to default
                    Mouse.OverrideCursor = null;
                }
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
            }
        }

        /// <summary>
        /// The unclaim counterpart of LockAll_Click: the first selected row plus all its
        /// descendants, with the same fallback for substructure not yet loaded.
        /// </summary>
        private void UnlockAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.MyTreeList.SelectedIndex >= 0)
                {
                    List<Item> ResultItems = new List<Item>();

                    List<Item> ResultItemsToUnlock = this.MyTreeList.SelectedNodes.ConvertAll<Item>(node => new Item(null, null, null, node.Tag, "/CAD/Mechanical/Part", null, true));//is_standard

                    Dictionary<string, Item> itemsToLock = ResultItemsToUnlock[0].GetAllPdmChildItems();

                    if (itemsToLock.Count == 0)
                    {
                        ResultItemsToUnlock[0].GetAllPdmChildItemsWithSubstructureNotLoaded(ref itemsToLock);
                    }

                    ResultItems.Add(ResultItemsToUnlock[0]);

                    foreach (var child in itemsToLock)
                    {
                        ResultItems.Add(child.Value);
                    }

                    NXCoreConnector.Engine.Unlock(sender, new NXCoreConnectorEventArgs(EventType.UNCLAIM, ResultItems));

                    Mouse.OverrideCursor = null;
                }
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
            }
        }

        /// <summary>
        /// Appends each child and then recurses into it, depth-first. Nothing checks for
        /// duplicates, so an item reached through two parents is appended twice.
        /// </summary>
        public void AddItemsToList(ref List<Item> ListToAdd, Item ToAdd)
        {
            foreach (KeyValuePair<string, Item> tempItem in ToAdd.GetAllPdmChildItems())
            {
                ListToAdd.Add(tempItem.Value);
                this.AddItemsToList(ref ListToAdd, tempItem.Value);
            }
        }


        /// <summary>
        /// The revise method is used to create a new revision of the selected items.
        /// </summary>
        private void Revise_Click(object sender, RoutedEventArgs e)
        {
            // After the engine revises, AfterRevise lets UpdateResultGrid swap the new objects
            // into the top-level rows. Without the BOM structure the user is also told that the
            // CAD application still has the old version loaded.
            try
            {
                if (this.MyTreeList.SelectedIndex >= 0)
                {
                    // user feedback mouse cursor
                    Mouse.OverrideCursor = Cursors.Wait;

                    // make item
                    List<Item> ResultItems = this.MyTreeList.SelectedNodes.ConvertAll<Item>(node => new Item(null, null, null, node.Tag, "/CAD/Mechanical/Part", null, true));//is_standard

                    NXCoreConnector.Engine.Revise(sender, new NXCoreConnectorEventArgs(EventType.REVISE, ResultItems));

                    if (!Settings.Instance.UseBomPartStructure)
                    {
                        System.Windows.MessageBox.Show("For all revised items, a new revision is created on the PLM-System, but the old version is still loaded in NX. To update the version loaded in NX call the functionality Update Structure Relation!", "Information");
                    }

                    // mouse cursor to default
                    Mouse.OverrideCursor = null;
                }
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
            }
        }


        /// <summary>
        /// The promote method is used to promote and item to the next state.
        /// </summary>
        private void Promote_Click(object sender, RoutedEventArgs e)
        {
            // Promotes all selected rows. The display follows through the AfterPromote event and
            // Refresh.
            try
            {
                if (this.MyTreeList.SelectedIndex >= 0)
                {
                    // user feedback mouse cursor
                    Mouse.OverrideCursor = Cursors.Wait;

                    // make item
                    List<Item> ResultItems = this.MyTreeList.SelectedNodes.ConvertAll<Item>(node => new Item(null, null, null, node.Tag, "/CAD/Mechanical/Part", null, true));//is_standard

                    NXCoreConnector.Engine.Promote(sender, new NXCoreConnectorEventArgs(EventType.PROMOTE, ResultItems));
                    
                    // mouse cursor to default
                    Mouse.OverrideCursor = null;
                }
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
            }
        }

        /// <summary>
        /// These three handlers only fix the expand type. LoadStructure ignores it when
        /// UseBomPartStructure is set.
        /// </summary>
        private void LoadStructureAsSaved_Click(object sender, RoutedEventArgs e)
        {
            this.LoadStructure(sender, e, EventType.LOAD_TYPE_EXPAND_ASAVED);
        }

        private void LoadStructureCurrent_Click(object sender, RoutedEventArgs e)
        {
            this.LoadStructure(sender, e, EventType.LOAD_TYPE_EXPAND_CURRENT);
        }

        private void LoadStructureReleased_Click(object sender, RoutedEventArgs e)
        {
            this.LoadStructure(sender, e, EventType.LOAD_TYPE_EXPAND_RELEASED);
        }

        /// <summary>
        /// For each selected row, it drops the cached child structure, clears the component
        /// dictionaries and runs a fresh find on item number and class, whose result is not kept.
        /// It then hides the window, expands the selection, expands family members, and loads each
        /// result item together with its related CAD items through DoLoadAction. No catch shows the
        /// window again.
        /// </summary>
        private void LoadStructure(object sender, RoutedEventArgs e, EventType mode)
        {
            using (TimeTrace tt = new TimeTrace("TELDEVIA.PDM.GUI.QueryWindow.LoadStructure", Settings.Instance, true))
            {
                if (this.MyTreeList.SelectedIndex >= 0)
                {
                    try
                    {
                        foreach (TreeNode node in this.MyTreeList.SelectedNodes)
                        {
                            Item structureToDeleteRootItem = new Item(null, null, null, node.Tag, "/CAD/Mechanical/Part", null, true);
                            structureToDeleteRootItem.RemoveChildStructureFromCache();

                            CadInfoUtil.ClearComponentDictionaries();

                            Item fakeRootItem = new Item();
                            fakeRootItem.ItemNumber = structureToDeleteRootItem.ItemNumber;
                            fakeRootItem.Class = structureToDeleteRootItem.Class;

                            fakeRootItem.SetPdmAttribute("external_owner", "CyteNo.Mechanical.NX");
                            Backend.Instance.DoFindItems(fakeRootItem);
                        }

                        this.Hide();
                        Mouse.OverrideCursor = Cursors.Wait;
                        System.Threading.Thread.Sleep(50);

                        tt.Log("before first expand");
                        List<Item> ResultItems = null;
                        // Children only by default, or children and links when loadWithLinks is
                        // set. The context is the only place the links choice reaches the expand.
                        EventContext eventContext = EventContext.CONTEXT_CHILDREN;
                        if (this.loadWithLinks)
                        {
                            eventContext = EventContext.CONTEXT_BOTH;
                        }
                        // With the BOM structure the mode argument is ignored and the part BOM is
                        // expanded. Both other branches make the same call, because the context
                        // already carries the links choice.
                        if (Settings.Instance.UseBomPartStructure)
                        {
                            ResultItems = this.Expand(EventType.LOAD_TYPE_PART_BOM, eventContext);
                        }
                        else if (this.loadWithLinks)
                        {
                            ResultItems = this.Expand(mode, eventContext);
                        }
                        else
                        {
                            ResultItems = this.Expand(mode, eventContext);
                        }
                        tt.Log("after first expand");

                        tt.Log("before part family expand");
                        // The family expand goes through ExpandCurrent with the results of the
                        // first expand, while Expand() sends this event type to ExpandAsSaved.
                        NXCoreConnectorEventArgs args = new NXCoreConnectorEventArgs(EventType.LOAD_TYPE_FAMILY_EXPAND, ResultItems);
                        NXCoreConnector.Engine.ExpandCurrent(this, args);
                        tt.Log("after part family expand");

                        // load all relevant assy/subassy/profile
                        foreach (var resultItem in ResultItems)
                        {
                            // Each result item and each of its related CAD items gets XmapDir as
                            // its folder before the load, so the files land in one place.
                            resultItem.FolderName = Settings.Instance.XmapDir;
                            var relatedCadItems = resultItem.GetListOfRelatedCADItemsFromPDM(this.loadWithLinks, true);
                            foreach (var element in relatedCadItems)
                            {
                                element.FolderName = Settings.Instance.XmapDir;
                            }
                            this.DoLoadAction(resultItem, relatedCadItems);
                            tt.Log("after this.DoLoadAction inside loop");
                        }
                        tt.Log("after load loop");
                    }
                    catch (ExceptionFileAlreadyExists toHandle)
                    {
                        Message.Log("-> caught exception '" + toHandle.Message + "'", 1);
                        Message.Log(toHandle.StackTrace, 1);
                    }
                    catch (ExceptionItemNotExpandable toHandle)
                    {
                        //Expand was no use, still load it
                        Load_Click(sender, e);
                        Message.Log("-> caught exception '" + toHandle.Message + "'", 1);
                        Message.Log(toHandle.StackTrace, 1);
                    }
                    catch (Exception ex)
                    {
                        MessageWindow.ShowErrorWindow(ex, "");
                    }
                    finally
                    {
                        Mouse.OverrideCursor = null;
                    }
                }
                tt.Log("done");
            } // using TimeTrace
        }

        /// <summary>
        /// Loads only when a row is selected. LoadAction itself reads SelectedNode.
        /// </summary>
        private void Load_Click(object sender, RoutedEventArgs e)
        {
            if (this.MyTreeList.SelectedIndex >= 0)
            {
                this.LoadAction();
            }
        }

        /// <summary>
        /// Loads the single selected row. It hides the window, refreshes the item through a find,
        /// expands it as current, and sets the folders. When CreatePart is set it sends the RC
        /// attributes, and for a family template it expands the family members. DoLoadAction then
        /// checks statuses and shows the item in the CAD application. The window is not shown again
        /// afterwards.
        /// </summary>
        public void LoadAction()
        {
            try
            {
                using (TimeTrace tt = new TimeTrace("TELDEVIA.PDM.GUI.QueryWindow.LoadAction", Settings.Instance, true))
                {
                    this.Hide();
                    Mouse.OverrideCursor = Cursors.Wait;
                    System.Threading.Thread.Sleep(50);
                    Item rootItem = new Item(null, null, null, this.MyTreeList.SelectedNode.Tag, "/CAD/Mechanical/Part", null, true);//is_standard

                    List<Item> ResultItems = new List<Item>();
                    ResultItems.Add(rootItem);

                    // The same args object is filled by ExpandCurrent. Its ResultItems, read
                    // later, replaces the local list before the follow-up expands use it.
                    NXCoreConnectorEventArgs args = new NXCoreConnectorEventArgs(EventType.LOAD_TYPE_EXPAND_CURRENT, ResultItems);

                    Item fakeRootItem = new Item();
                    {
                        fakeRootItem.ItemNumber = rootItem.ItemNumber;
                        fakeRootItem.Class = rootItem.Class;

                        fakeRootItem.SetPdmAttribute("external_owner", "CyteNo.Mechanical.NX");
                        Backend.Instance.DoFindItems(fakeRootItem);
                    }

                    tt.Log("before Engine.ExpandCurrent");
                    NXCoreConnector.Engine.ExpandCurrent(this, args);
                    tt.Log("after Engine.ExpandCurrent");

                    // Set Folder
                    rootItem.FolderName = Settings.Instance.XmapDir;
                    // For a part, the CAD document behind its first PartChildren relation gets the
                    // same folder, since DoLoadAction shows that document.
                    if (rootItem.HasCorrespondingCADDocument)
                    {
                        // Set Folder
                        rootItem.PartChildren[0].RightItem.FolderName = Settings.Instance.XmapDir;
                    }

                    ResultItems = args.ResultItems;
                    #region Ask to expand related info
                    if (Settings.Instance.CreatePart)
                    {

                        NXCoreConnectorEventArgs rcAttsArgs = new NXCoreConnectorEventArgs(EventType.SEND_RC_ATTS, ResultItems);
                        NXCoreConnector.Engine.ExpandCurrent(this, rcAttsArgs);
                    }
                    tt.Log("after expanding part");
                    #endregion

                    if (rootItem.IsFamilyTemplate())
                    {
                        tt.Log("before expanding family members");
                        NXCoreConnectorEventArgs familyExpandArgs = new NXCoreConnectorEventArgs(EventType.LOAD_TYPE_FAMILY_EXPAND, ResultItems);
                        NXCoreConnector.Engine.ExpandCurrent(this, familyExpandArgs);
                        tt.Log("after expanding family members");
                    }

                    this.DoLoadAction(rootItem);
                    tt.Log("after this.DoLoadAction");
                }
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// The four delete handlers differ only in the two flags. Delete_Click is neither
        /// newest-version nor with-substructure, DeleteNewestVersion_Click is newest only,
        /// DeleteWithSub_Click is the substructure with all versions, and
        /// DeleteNewestVersionWithSub_Click sets both flags.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            this.Delete(sender);
        }

        private void DeleteNewestVersion_Click(object sender, RoutedEventArgs e)
        {
            this.Delete(sender, true);
        }

        private void DeleteWithSub_Click(object sender, RoutedEventArgs e)
        {
            this.Delete(sender, false, true);
        }

        private void DeleteNewestVersionWithSub_Click(object sender, RoutedEventArgs e)
        {
            this.Delete(sender, true, true);
        }
        
        /// <summary>
        /// Builds the list to delete, either the selection alone or the selection with its
        /// exclusive substructure, calls the engine's delete or newest-version delete, and then
        /// removes the deleted objects from the model. A newest-version delete of an item that is
        /// open in the CAD application first asks the user.
        /// </summary>
        private void Delete(object sender, bool newestVersion = false, bool deleteWithSub = false)
        {
            if (this.MyTreeList.SelectedItems.Count >= 0)
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    NXCoreConnectorEventArgs args = null;
                    // The expand type chosen here matters only for the substructure path: the
                    // current CAD structure without BOM, the part BOM with it.
                    if (!Settings.Instance.UseBomPartStructure)
                    { 
                        args = new NXCoreConnectorEventArgs(EventType.LOAD_TYPE_EXPAND_CURRENT, this.MyTreeList.SelectedNodes.ConvertAll<Item>(node => new Item(null, null, null, node.Tag, "/CAD/Mechanical/Part", null, true)));
                    }
                    else
                    { 
                        args = new NXCoreConnectorEventArgs(EventType.LOAD_TYPE_PART_BOM, this.MyTreeList.SelectedNodes.ConvertAll<Item>(node => new Item(null, null, null, node.Tag, "/CAD/Mechanical/Part", null, true)));
                    }

                    List<Item> itemsToDelete = new List<Item>();

                    if (deleteWithSub)
                    {
                        NXCoreConnector.Engine.ExpandCurrent(this, args);
                        List<Item> ResultItems = args.ResultItems;

                        HashSet<string> includedObids = new HashSet<string>();

                        List<Item> assyElementsToDelete = new List<Item>();
                        List<Item> compElementsToDelete = new List<Item>();

                        // Each expanded root goes in first, as its corresponding part in BOM mode.
                        // Its OBID is recorded so that AddChildItemToSetForDeletion accepts
                        // children whose parents are all in the set.
                        for (int i = 0; i < ResultItems.Count; i++)
                        {
                            if (ResultItems[i].HasCorrespondingPart && Settings.Instance.UseBomPartStructure)
                            {
                                assyElementsToDelete.Add(ResultItems[i].CorrespondingPart());
                                includedObids.Add(ResultItems[i].CorrespondingPart().OBID);
                            }
                            else
                            {
                                assyElementsToDelete.Add(ResultItems[i]);
                                includedObids.Add(ResultItems[i].OBID);
                            }

                            this.AddChildNodesForDeletion(ResultItems[i], ref assyElementsToDelete, ref compElementsToDelete, includedObids);
                        }

                        foreach (var item in assyElementsToDelete)
                        {
                            Message.Log("QueryWindow.Delete -> assy: '" + item.ToString() + "'", 1);
                        }
                        foreach (var item in compElementsToDelete)
                        {
                            Message.Log("QueryWindow.Delete -> comp: '" + item.ToString() + "'", 1);
                        }

                        // Assemblies come before components in the final list, each group in the
                        // order it was collected.
                        itemsToDelete.AddRange(assyElementsToDelete);
                        itemsToDelete.AddRange(compElementsToDelete);

                        foreach (var item in itemsToDelete)
                        {
                            Message.Log("QueryWindow.Delete -> all: '" + item.ToString() + "'", 1);
                        }
                    }
                    else
                    {
                        List<Item> allItemsToDelete = new List<Item>();
                        foreach (var node in this.MyTreeList.SelectedNodes)
                        {
                            Item nodeItem = new Item(null, null, null, node.Tag, "/CAD/Mechanical/Part", null, true);
                            // In BOM mode a selected item with a corresponding part is deleted
                            // together with that part, part first.
                            if (nodeItem.HasCorrespondingPart && Settings.Instance.UseBomPartStructure)
                            {
                                allItemsToDelete.Add(nodeItem.CorrespondingPart());
                                allItemsToDelete.Add(nodeItem);
                            }
                            else
                            {
                                allItemsToDelete.Add(nodeItem);
                            }
                        }
                        itemsToDelete = allItemsToDelete;
                    }

                    NXCoreConnectorEventArgs deleteArgs = null;
                    // Cancelling the status dialog leaves deleteArgs null, so the model below
                    // stays unchanged.
                    if (newestVersion)
                    {
                        bool isOpenInCad = false;
                        List<Tuple<string, string>> situations = new List<Tuple<string, string>>();
                        foreach (Item item in itemsToDelete)
                        {
                            // Only items that are open in the current CAD session are listed.
                            // Their PDM information is deleted even though the file stays loaded.
                            if (CadPdmLinkContainerFactory.GetCadPdmLinkContainer(false).PdmObjectIsOpenedinCAD(item.OBID))
                            {
                                situations.Add(new Tuple<string, string>(
                                    item.ItemNumber,
                                    "The related NX document is loaded in the current session. Its PDM information will be deleted!"
                                    ));
                                isOpenInCad = true;
                            }
                        }
                        
                        bool processDelete = true;

                        if (isOpenInCad)
                        {
                            List<ButtonTemplate> buttons = new List<ButtonTemplate>();
                            buttons.Add(new ButtonTemplate() { Identifier = "Proceed", IsDefault = true });
                            buttons.Add(new ButtonTemplate() { Identifier = "Cancel", IsCancel = true });
                            StatusWindow statusWindow = new StatusWindow(situations, buttons);
                            Mouse.OverrideCursor = null;
                            statusWindow.Owner = this;
                            processDelete = statusWindow.ShowDialog() == true;
                            Mouse.OverrideCursor = Cursors.Wait;
                        }

                        if (processDelete)
                        {
                            deleteArgs = new NXCoreConnectorEventArgs(EventType.DELETE_NEWESTVERSION);
                            NXCoreConnector.Engine.DeleteNewestVersion(sender, itemsToDelete, deleteArgs);
                        }
                    }
                    else
                    {
                        deleteArgs = new NXCoreConnectorEventArgs(EventType.DELETE);
                        NXCoreConnector.Engine.Delete(sender, itemsToDelete, deleteArgs);
                    }

                    QueryResultModel model = this.MyTreeList.Model as QueryResultModel;
                    if (deleteArgs != null)
                    {
                        if (deleteArgs.ResultItems != null)
                        {
                            foreach (Item item in deleteArgs.ResultItems)
                            {
                                if (item != null)
                                {
                                    // For each item the server reports as Deleted, the item is
                                    // first removed from the related-CAD lists of every top-level
                                    // object, then removed from the model itself.
                                    if (item.ServerState == PDMBaseObject.ServerStateType.Deleted)
                                    {
                                        // refresh parents
                                        foreach (IPdmObj mostRecentItem in model.PdmObjects)
                                        {
                                            Message.Log("TELDEVIA.PDM.GUI.QueryWindow.Delete -> foreach modItem:" + mostRecentItem.GetKey(), 1);
                            
                                            Item parentItem = new Item(null, null, null, mostRecentItem, "/CAD/Mechanical/Part", null, true);
                                            List<Item> structureLikeList = parentItem.GetListOfRelatedCADItemsFromPDM(false, true);

                                            foreach (Item childModItem in structureLikeList)
                                            {
                                                Message.Log("TELDEVIA.PDM.GUI.QueryWindow.UpdateResultGrid -> remove foreach childModItem´from structure:" + childModItem.OBID, 1);
                                                if (childModItem.OBID == item.OBID)
                                                {
                                                    childModItem.Remove();
                                                }
                                            }
                                        }

                                        Message.Log("TELDEVIA.PDM.GUI.QueryWindow.Delete -> remove item from tree:" + item.OBID, 1);
                                        model.Remove(item);
                                    }
                                }
                            }
                        }

                        // OBIDs the engine reports separately are also removed from the model.
                        if (deleteArgs.DeletedOBIDs != null)
                        {
                            foreach (var entry in deleteArgs.DeletedOBIDs)
                            {
                                model.Remove(entry);
                            }
                        }
                    }

                    // Assigning the model again refreshes the tree with the removals.
                    this.MyTreeList.Model = model;
                }
                catch (Exception ex)
                {
                    MessageWindow.ShowErrorWindow(ex, "");
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

        /// <summary>
        /// Collects the items under root in two passes: its PDM children under the default view,
        /// and the CAD reference children of its CAD document. Each child is judged through its CAD
        /// document. Children that are part family members are skipped, children with IsAssembly or
        /// their own reference children count as assemblies, and the rest count as components.
        /// Every assembly is offered for deletion and then recursed into; every component is only
        /// offered.
        /// </summary>
        public void AddChildNodesForDeletion(Item root, ref List<Item> assyToDelete, ref List<Item> compToDelete, HashSet<string> includedIds)
        {
            var childrenNodes = root.GetPdmChildren("", ExpandMode.DYNAMIC, false);

            var assyList = new List<Item>();
            var compList = new List<Item>();

            for (int i = 0; i < childrenNodes.Count; i++)
            {
                Item rightChild = childrenNodes[i].RightItem;
                Item currentRightChildItem = rightChild;
                if (rightChild.IsPart())
                {
                    currentRightChildItem = rightChild.CorrespondingCADDocument(false);
                }

                if (!currentRightChildItem.BelongsToPartFamilyPDM)
                {
                    // A child with CAD reference children is treated as an assembly even when
                    // IsAssembly is false, so the recursion also reaches what it references.
                    if (currentRightChildItem.IsAssembly ||
                        (currentRightChildItem.GetPdmChildren("/CAD Structure/Reference", ExpandMode.DYNAMIC, false) != null &&
                        currentRightChildItem.GetPdmChildren("/CAD Structure/Reference", ExpandMode.DYNAMIC, false).Count > 0))
                    {
                        assyList.Add(rightChild);
                    }
                    else
                    {
                        compList.Add(rightChild);
                    }
                }
            }

            Item workingRoot = root;

            if (root.IsPart())
            {
                workingRoot = root.CorrespondingCADDocument(false);
            }

            var cadRefChildren = workingRoot.GetPdmChildren("/CAD Structure/Reference", ExpandMode.DYNAMIC, false);

            for (int i = 0; i < cadRefChildren.Count; i++)
            {
                Item rightChild = cadRefChildren[i].RightItem;
                
                Item currentRightChildItem = rightChild;
                
                if (rightChild.IsPart())
                {
                    currentRightChildItem = rightChild.CorrespondingCADDocument(false);
                }

                if (!currentRightChildItem.BelongsToPartFamilyPDM)
                {
                    if (currentRightChildItem.IsAssembly ||
                        (currentRightChildItem.GetPdmChildren("/CAD Structure/Reference", ExpandMode.DYNAMIC, false) != null &&
                        currentRightChildItem.GetPdmChildren("/CAD Structure/Reference", ExpandMode.DYNAMIC, false).Count > 0))
                    {
                        // In the reference pass the corresponding part is collected when there is
                        // one, to match the part OBIDs recorded for roots in BOM mode.
                        if (rightChild.HasCorrespondingPart)
                        {
                            assyList.Add(rightChild.CorrespondingPart());
                        }
                        else
                        {
                            assyList.Add(rightChild);
                        }
                    }
                    else
                    {
                        if (rightChild.HasCorrespondingPart)
                        {
                            compList.Add(rightChild.CorrespondingPart());
                        }
                        else
                        { 
                            compList.Add(rightChild);
                        }
                    }
                }
            }

            // The recursion runs even when AddChildItemToSetForDeletion refused the assembly, so
            // its children are still considered, and each of them then needs all of its own
            // parents in the set.
            foreach (Item assyItem in assyList)
            {
                AddChildItemToSetForDeletion(root, assyToDelete, includedIds, assyItem);
                this.AddChildNodesForDeletion(assyItem, ref assyToDelete, ref compToDelete, includedIds);
            }

            foreach (Item compItem in compList)
            {
                AddChildItemToSetForDeletion(root, compToDelete, includedIds, compItem);
            }
        }

        /// <summary>
        /// Adds an item only if it is not yet included and every parent of it, both default-view
        /// parents and CAD reference parents, is already in includedIds, so a component still used
        /// outside the deletion set is kept. Example: a bolt under selected A and unselected X is
        /// refused because X's OBID is missing. For an item with a part, the part is what gets
        /// added. The test runs per visit, so an item whose other parent joins the set later is
        /// added only when reached again through that parent.
        /// </summary>
        private static void AddChildItemToSetForDeletion(Item root, List<Item> toDelete, HashSet<string> includedIds, Item currentRightChildItem)
        {
            if (currentRightChildItem.HasCorrespondingPart != false)
            {
                if (!includedIds.Contains(currentRightChildItem.CorrespondingPart().OBID))
                {
                    bool allReftosAssyIncluded = true;

                    var parents = currentRightChildItem.CorrespondingPart().GetPdmParents("");
                    foreach (Relation reference in parents)
                    {
                        if (!includedIds.Contains(reference.LeftItem.OBID))
                        {
                            allReftosAssyIncluded = false;
                        }

                    }
                    var referenceParents = currentRightChildItem.GetPdmParents("/CAD Structure/Reference");

                    foreach (Relation reference in referenceParents)
                    {
                        if (!includedIds.Contains(reference.LeftItem.OBID))
                        {
                            allReftosAssyIncluded = false;
                        }
                    }

                    if (allReftosAssyIncluded)
                    {
                        toDelete.Add(currentRightChildItem.CorrespondingPart());
                        includedIds.Add(currentRightChildItem.CorrespondingPart().OBID);
                    }
                }
            }
            else
            {
                if (!includedIds.Contains(currentRightChildItem.OBID))
                {
                    bool allReferencesIncluded = true;

                    var parents = currentRightChildItem.GetPdmParents("");
                    foreach (Relation reference in parents)
                    {
                        if (!includedIds.Contains(reference.LeftItem.OBID))
                        {
                            allReferencesIncluded = false;
                        }

                    }

                    // Reference parents hang off the CAD document, so a part is switched to its
                    // CAD document before they are read.
                    Item rightChildGetpdm = currentRightChildItem;
                    if (currentRightChildItem.IsPart())
                    {
                        rightChildGetpdm = currentRightChildItem.CorrespondingCADDocument(false);
                    }
                    var referenceParents = rightChildGetpdm.GetPdmParents("/CAD Structure/Reference");

                    foreach (Relation reference in referenceParents)
                    {
                        Item iparent = reference.LeftItem;
                        reference.LeftItem.GetPdmChildren("/CAD Structure/Reference", ExpandMode.DYNAMIC, false);
                        if (iparent.CorrespondingPart() != null)//left is part, its parent should be cad document
                            iparent = iparent.CorrespondingPart();
                        if (!includedIds.Contains(iparent.OBID))
                        {
                            allReferencesIncluded = false;
                        }

                    }

                    if (allReferencesIncluded)
                    {
                        toDelete.Add(currentRightChildItem);
                        includedIds.Add(currentRightChildItem.OBID);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the expansion direction and mode on each selected node, sends one engine call for
        /// all of them, and then attaches the cached PDM graph object to each input item by OBID.
        /// The family expand runs right-to-left and through ExpandAsSaved. As-saved maps to STATIC,
        /// released to RELEASED, and every other type to NONE. With no selection the engine is not
        /// called, and an unsupported type throws.
        /// </summary>
        private List<Item> Expand(EventType mode, EventContext context = EventContext.NONE)
        {
            List<Item> ResultItems = new List<Item>();

            foreach (TreeNode node in this.MyTreeList.SelectedNodes)
            {
                if (mode == EventType.LOAD_TYPE_FAMILY_EXPAND)
                {
                    node.ExpandLeftToRight = false;
                }
                else
                {
                    node.ExpandLeftToRight = true;
                }

                if (mode == EventType.LOAD_TYPE_EXPAND_ASAVED)
                {
                    node.ExpandedAs = ExpandMode.STATIC;
                }
                else if (mode == EventType.LOAD_TYPE_EXPAND_RELEASED)
                {
                    node.ExpandedAs = ExpandMode.RELEASED;
                }
                else
                {
                    node.ExpandedAs = ExpandMode.NONE;
                }

                Item rootItem = new Item(null, null, null, node.Tag, "/CAD/Mechanical/Part", null, true);
                ResultItems.Add(rootItem);
            }

            NXCoreConnectorEventArgs Args = new NXCoreConnectorEventArgs(mode, ResultItems, context);
            if (ResultItems.Count > 0)
            {
                switch (mode)
                {
                    case EventType.LOAD_TYPE_EXPAND_CURRENT:
                        NXCoreConnector.Engine.ExpandCurrent(this, Args);
                        break;
                    case EventType.LOAD_TYPE_EXPAND_ASAVED:
                        NXCoreConnector.Engine.ExpandAsSaved(this, Args);
                        break;
                    case EventType.LOAD_TYPE_EXPAND_RELEASED:
                        NXCoreConnector.Engine.ExpandReleased(this, Args);
                        break;
                    case EventType.LOAD_TYPE_TCVIS:
                        NXCoreConnector.Engine.ExpandCurrent(this, Args);
                        break;
                    case EventType.SEND_RC_ATTS:
                        NXCoreConnector.Engine.ExpandCurrent(this, Args);
                        break;
                    case EventType.LOAD_TYPE_PART_BOM:
                        NXCoreConnector.Engine.ExpandCurrent(this, Args);
                        break;
                    case EventType.LOAD_TYPE_FAMILY_EXPAND:
                        NXCoreConnector.Engine.ExpandAsSaved(this, Args);
                        break;
                    default:
                        throw new MyException("Eventtype is not supported for Expand");
                }

                IPdmGraph graph = CacheImpl.PdmGraphFactory.GetPdmGraph(false);
                // Walks the input items, not the engine's ResultItems, so the engine's return
                // value is not linked to the graph here.
                foreach (Item itemToTest in ResultItems)
                {
                    Message.Log("QueryWindow.Expand -> itemToTest item_number:'" + itemToTest.ItemNumber + "' / '" + itemToTest.OBID + "' / '" + itemToTest.ToString() + "'", 1);
                    IPdmObj obj = graph.GetObjectFromKey(itemToTest.OBID);
                    if (obj != null)
                    {
                        Message.Log("PDM object exists:" + obj.ToString(true), 1);
                        itemToTest.SetCorrespondingPdmObject(obj);
                    }

                    Message.Log("QueryWindow.Expand -> itemToTest after:'" + itemToTest.ToString() + "'", 1);
                }
            }

            // Returns the engine's result list. Callers such as LoadStructure and AddComponent
            // work on it.
            return Args.ResultItems;
        }
        #endregion
        #region Control Modifiers

        /// <summary>
        /// Enter runs the query from anywhere in the window, and Escape only hides it, like the
        /// close button.
        /// </summary>
        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.QueryButton_Click(sender, e);
            }
            else if (e.Key == Key.Escape)
            {
                this.CloseButton_Click(sender, e);
            }
        }

        /// <summary>
        /// The flag follows the checkbox only when ClaimedIsNewGen is off or the BOM structure is
        /// on. Otherwise ticking the box changes nothing and the flag keeps its last value, false
        /// at first.
        /// </summary>
        private void OnCheckLoadWithLinksChanged(object sender, RoutedEventArgs e)
        {
            if (!Settings.Instance.ClaimedIsNewGen || Settings.Instance.UseBomPartStructure)
            {
                if (this.checkBoxLoadWithLinks.IsChecked.Value == true)
                {
                    this.loadWithLinks = true;
                }
                else
                {
                    this.loadWithLinks = false;
                }
            }
        }

        /// <summary>
        /// Only hides the window, so the form contents and the results remain for the next time it
        /// is shown.
        /// </summary>
        void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }

        /// <summary>
        /// The ResetFilterButton_Click method resets the filter.
        /// </summary>
        private void ResetFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the form by trying each control as a TextBox and then as a ComboBox. The cast
            // that does not fit throws and is logged, so every control writes one caught exception
            // to the log. A child of InputFieldsCell that is not a Grid is logged and replaced by
            // an empty Grid, so its loop does nothing.
            try
            {
                foreach (UIElement elem in InputFieldsCell.Children)
                {
                    Grid g = new Grid();
                    try
                    {
                        g = (Grid)elem;
                    }
                    catch ( Exception exc)
                    {
                        Message.Log("-> caught exception '" + exc.Message + "'", 1);
                        Message.Log(exc.StackTrace, 1);
                    }
                    foreach (UIElement uiElem in g.Children)
                    {
                        try
                        {
                            ((TextBox)uiElem).Text = "";
                        }
                        catch( Exception exc)
                        {
                            Message.Log("-> caught exception '" + exc.Message + "'", 1);
                            Message.Log(exc.StackTrace, 1);
                        }
                        try
                        {
                            ((ComboBox)uiElem).SelectedItem = "undefined";
                        }
                        catch( Exception exc)
                        {
                            Message.Log("-> caught exception '" + exc.Message + "'", 1);
                            Message.Log(exc.StackTrace, 1);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Message.Log("-> caught exception '" + exc.Message + "'", 1);
                Message.Log(exc.StackTrace, 1);
            }
        }


        #endregion
        #region Dialog event handler monitor

        /// <summary>
        /// Always hides the window, and cancels the close unless doClose was set through Close(),
        /// so the instance and its subscriptions stay alive.
        /// </summary>
        private void QueryDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.Hide();
            if (!this.doClose)
            {
                e.Cancel = true;
            }
        }
        #endregion
        #region Query for a Document
        /// <summary>
        /// Selects the class whose internal name equals item.Class, then fills the known fields by
        /// their display names: "Doc. Number" gets the item number, and each Yes/No combo gets
        /// index 1 when its property is true and 2 when it is false. Then it runs the query with
        /// null arguments. The fields come from the form built most recently.
        /// </summary>
        public void QuerySingleDocument(Item item)
        {
            try
            {
                // Select entry of the item class
                foreach (DataSourceEntry dse in Settings.Instance.ItemTypes.Entries)
                {
                    if (dse.Name.Equals(item.Class))
                        this.itemTypeBox.Text = dse.DisplayName;
                }

                // Fill attribute fields
                foreach (KeyValuePair<FormAttribute, FrameworkElement> formattr
                    in this.formAttributesAndControls)
                {
                    string attr_name = formattr.Key.DisplayName.ToString();

                    if (attr_name.CompareTo("Doc. Number") == 0)
                        ((TextBox)formattr.Value).Text = item.ItemNumber;

                    if (attr_name.CompareTo("Is Assembly") == 0)
                    {
                        ComboBox box = (ComboBox)formattr.Value;
                        if (item.IsAssembly)
                            box.SelectedIndex  = 1;
                        else
                            box.SelectedIndex = 2;
                    }

                    if (attr_name.CompareTo("Has Drawing") == 0)
                    {
                        ComboBox box = (ComboBox)formattr.Value;
                        if (item.HasDrawing)
                            box.SelectedIndex = 1;
                        else
                            box.SelectedIndex = 2;
                    }

                    if (attr_name.CompareTo("Has 3D File") == 0)
                    {
                        ComboBox box = (ComboBox)formattr.Value;
                        if (item.Has3D)
                            box.SelectedIndex = 1;
                        else
                            box.SelectedIndex = 2;
                    }
                }
                
                // Fire search
                this.QueryButton_Click(null, null);
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
            }
        }
        #endregion

        #region Replace
        /// <summary>
        /// In BOM mode a selected part is swapped for its CAD document, expanding it first if that
        /// document has not been fetched from PDM yet. Without BOM a part is refused and the window
        /// is shown again. The item must not have a different version in the cache and must have a
        /// file on the server. The window hides only when both checks pass, and then the father
        /// self-replace check runs.
        /// </summary>
        private void Replace_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Item replaceItem = new Item(null, null, null, this.MyTreeList.SelectedNode.Tag, "/CAD/Mechanical/Part", null, true);
                bool retVal = true;
                if (replaceItem.IsPart())
                {
                    if (Settings.Instance.UseBomPartStructure)
                    {
                        Item corrCAItem = replaceItem.CorrespondingCADDocument(false);
                        if (corrCAItem.CorrespondingPdmObject == null || 
                            !corrCAItem.CorrespondingPdmObject.IsRetrievedFromPdm())
                        {
                            this.Expand(EventType.LOAD_TYPE_TCVIS);
                        }
                        replaceItem = replaceItem.CorrespondingCADDocument();
                    }
                    else
                    {
                        MessageWindow.ShowMessageBox("Invalid item type is selected. Please select CAD Document Item.");
                        this.Show();
                        return;
                    }
                }

                replaceItem.FolderName = Settings.Instance.XmapDir;

                if (replaceItem.DifferentVersionInCache)
                {
                    MessageWindow.ShowErrorWindow(new MyException("This item is already existing in the PDM session with an other generation or revision."), "");
                    retVal = false;
                }
                if (!replaceItem.FileExistsOnServer())
                {
                    MessageWindow.ShowErrorWindow(new MyException("There is no NX Part related to this item."), "");
                    retVal = false;
                }
                if (retVal)
                {
                    this.Hide();

                    if (this.compFather.ItemNumber != replaceItem.ItemNumber)
                    {
                        NXCoreConnector.Engine.Replace(sender, new NXCoreConnectorReplaceEventArgs(EventType.REPLACE, this.tagCompToReplace, this.compFather, replaceItem));
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("The component can't be replaced with itself. If you want to replace the component with another version from PLM System please use the functionality 'Update Structure Relation'");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
                this.Show();
            }
        }
        #endregion

        #region addcomponent
        /// <summary>
        /// The context-menu route to AddComponent. Failures are shown and the window is shown
        /// again, because AddComponent may already have hidden it.
        /// </summary>
        private void AddComponent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.AddComponent(sender);
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
                this.Show();
            }
        }

        /// <summary>
        /// Stores the selected row only when exactly one is selected, then hides. It does not check
        /// the class; the button's enabled state and the double-click handler check the "/Part"
        /// prefix.
        /// </summary>
        private void LinkPart_Click(object sender, RoutedEventArgs e)
        {
            if (this.MyTreeList.SelectedItems.Count == 1)
            {
                this.PartItemToLink = new Item(null, null, null, this.MyTreeList.SelectedNode.Tag, "/CAD/Mechanical/Part", null, true);
                this.Hide();
            }
        }
        #endregion

        #region SYNC STRUCTURE TO PART
        /// <summary>
        /// Checks the configuration under its own action key rather than the menu entry's name, and
        /// opens all selected rows in one call.
        /// </summary>
        public void SendToAras_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string action = "OpenInAras";
                if (!Settings.Instance.RemoveAction(action))
                {
                    NXUtilities.DoOpenInAras(this.MyTreeList.SelectedNodes.ConvertAll<Item>(node => new Item(null, null, null, node.Tag, "/CAD/Mechanical/Part", null, true)));//is_standard
                }
                else
                {
                    System.Windows.MessageBox.Show("'" + action + "' is not allowed.");
                }
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
                this.Show();
            }
        }
        #endregion

        #region SYNCSTRUCTURETOBOM
        /// <summary>
        /// Does nothing unless the license was checked. The sync arguments take the items selected
        /// in the CAD application before the query selection's current structure is loaded, and the
        /// sync then runs with those earlier items.
        /// </summary>
        public void SyncToBom_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (NXCoreConnector.Engine.License.LicenseChecked)
                {
                    string action = "SyncStructureToPart";
                    if (!Settings.Instance.RemoveAction(action))
                    {
                        NXCoreConnectorEventArgs args = new NXCoreConnectorEventArgs(EventType.SYNCSTRUCTURETOPART, NXUtilities.GetSelectedItemsFromNX());
                        this.LoadStructure(sender, e, EventType.LOAD_TYPE_EXPAND_CURRENT);
                        NXCoreConnector.Engine.SyncStructureToPart(sender, args);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("'" + action + "' is not allowed.");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
                this.Show();
            }
        }
        #endregion

        /// <summary>
        /// Double-click follows the mode: insert, replace without Replace_Click's checks, or link
        /// only for "/Part" rows. In load mode the default action comes from a class table that
        /// depends on UseBomPartStructure, and the first configured DefaultAction for the class
        /// overrides it. Example: BOM off and a non-assembly "/CAD/Mechanical/Part" gives
        /// LoadAsSaved and so LoadAction. BOM on and "/Part/Assembly" gives LoadCurrent and a
        /// current structure load. Any other action, or none, does nothing.
        /// </summary>
        private void MyTreeList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.addcomponentPurpose == true)
            {
                try
                {
                    this.AddComponent(sender);
                }
                catch (Exception ex)
                {
                    MessageWindow.ShowErrorWindow(ex, "");
                    this.Show();
                }
            }
            else if (this.replacePurpose == true)
            {
                try
                {
                    Item replaceItem = new Item(null, null, null, this.MyTreeList.SelectedNode.Tag, "/CAD/Mechanical/Part", null, true);
                    replaceItem.FolderName = Settings.Instance.XmapDir;

                    this.Hide();
                    if (this.compFather.ItemNumber != replaceItem.ItemNumber)
                    {
                        NXCoreConnector.Engine.Replace(sender, new NXCoreConnectorReplaceEventArgs(EventType.REPLACE, this.tagCompToReplace, this.compFather, replaceItem));
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("The component can't be replaced with itself. If you want to replace the componet with another version from PLM System please use the functionality 'Update Structure Relation'");
                    }
                }
                catch (Exception ex)
                {
                    MessageWindow.ShowErrorWindow(ex, "");
                    this.Show();
                }
            }
            else if (this.existingComponentPurpose == true)
            {
                if (this.MyTreeList.SelectedNode != null
                    && this.MyTreeList.SelectedNode.Tag.GetPdmClass().StartsWith("/Part"))
                {
                    this.LinkPart_Click(sender, e);
                }
            }
            else if(this.MyTreeList.SelectedNode != null)
            {
                Item item = new Item(null, null, null, this.MyTreeList.SelectedNode.Tag, "/CAD/Mechanical/Part", null, true);//is_standard
                
                string defaultAction = "";
                if (Settings.Instance.UseBomPartStructure)
                {
                    switch (item.Class)
                    {
                        case "/CAD/Mechanical/Part":
                            defaultAction = "";
                            break;
                        case "/CAD/Mechanical/Partfamily":
                            defaultAction = "";
                            break;
                        case "/Part/Assembly":
                            defaultAction = "LoadCurrent";
                            break;
                        case "/Part/Standard":
                            defaultAction = "LoadCurrent";
                            break;
                    }
                }
                else
                {
                    switch (item.Class)
                    {
                        case "/CAD/Mechanical/Part":
                            defaultAction = "LoadAsSaved";
                            break;
                        case "/CAD/Mechanical/Partfamily":
                            defaultAction = "LoadAsSaved";
                            break;
                        case "/Part/Assembly":
                            defaultAction = "";
                            break;
                        case "/Part/Standard":
                            defaultAction = "";
                            break;
                    }
                }

                foreach (MenuEntry menuEntry in Settings.Instance.GetContextActions(item.Class))
                {
                    if (!string.IsNullOrEmpty(menuEntry.DefaultAction))
                    {
                        defaultAction = menuEntry.DefaultAction;
                        break;
                    }
                }

                if (defaultAction.Equals("LoadAsSaved") ||
                    defaultAction.Equals("LoadReleased") ||
                    defaultAction.Equals("LoadCurrent"))
                {
                    // A non-assembly CAD document is loaded on its own whatever the Load variant.
                    // Anything else loads the structure, and "LoadReleased" falls to the final
                    // else.
                    if (!item.IsAssembly && item.IsCADDocument())
                    {
                        if (this.MyTreeList.SelectedIndex >= 0)
                        {
                            this.LoadAction();
                        }
                    }
                    else
                    {
                        if (defaultAction.Equals("LoadAsSaved"))
                        {
                            this.LoadStructure(sender, e, EventType.LOAD_TYPE_EXPAND_ASAVED);
                        }
                        else if (defaultAction.Equals("LoadCurrent"))
                        {
                            this.LoadStructure(sender, e, EventType.LOAD_TYPE_EXPAND_CURRENT);
                        }
                        else
                        {
                            this.LoadStructure(sender, e, EventType.LOAD_TYPE_EXPAND_RELEASED);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Relates the document shown in the CAD application to the selected part. The document is
        /// marked NEWST when it has no PDM key yet and RELATE when it has one, and the part is
        /// always marked RELATE. Temporary PDM objects are cleared after the try, on success and on
        /// failure.
        /// </summary>
        private void RelateActiveFileToPart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Item rootInSession = NXUtilities.GetDisplayedItemInNX();
                
                if (rootInSession == null)
                {
                    throw new PwbException("QueryWindow.RelateActiveFileToPart_Click -> root == null !");
                }
                
                List<string> information = new List<string>();

                TreeNode node4Relation;
                node4Relation = this.MyTreeList.SelectedNode;

                Item tagItem = new Item(null, null, null, node4Relation.Tag, "/CAD/Mechanical/Part", null, true);

                string rootObid = rootInSession.GetPdmKey();
                Message.Log("TELDEVIA.PDM.GUI.QueryWindow.RelateActiveFileToPart_Click -> rootObid:'" + rootObid + "'", 1);

                if (string.IsNullOrEmpty(rootObid))
                {
                    rootInSession.OperationState = PDMBaseObject.OperationStateType.NEWST;
                    information.Add("Creating new CAD and relating it to the Part");
                }
                else
                {
                    rootInSession.OperationState = PDMBaseObject.OperationStateType.RELATE;
                    information.Add("Relating existing CAD to the Part");
                }

                tagItem.OperationState = PDMBaseObject.OperationStateType.RELATE;

                NXCoreConnector.Engine.RelateActiveFileToPart(sender, new NXCoreConnectorRelateActiveFileToPartEventArgs(
                    EventType.RELATE,
                    tagItem, rootInSession, information));

                // mouse cursor to default
                Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
                this.Show();
            }
            CacheImpl.PdmGraphFactory.RemoveTempPDMObjects();
        }

        #region SetPDMType
        private void SetPDMType_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Passes the selected CAD document and its part, or null when it has none, with the final
        /// flag true. PartNONBOM_Click sends the same call with false.
        /// </summary>
        private void BOMPart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Item cadDocItem = new Item(null, null, null, this.MyTreeList.SelectedNode.Tag, "/CAD/Mechanical/Part", null, true);
                Item partItem = null;

                if (cadDocItem.HasCorrespondingPart)
                {
                    partItem = cadDocItem.CorrespondingPart();
                }
             
                NXCoreConnector.Engine.SetPDMType(sender, new NXCoreConnector.NXCoreConnectorSetPDMTypeEventArgs(NXCoreConnector.EventType.SET_PDM_TYPE, partItem, cadDocItem, true));
                
                Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
                this.Show();
            }
        }

        /// <summary>
        /// The same call as BOMPart_Click, with the final flag false.
        /// </summary>
        private void PartNONBOM_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Item cadDocItem = new Item(null, null, null, this.MyTreeList.SelectedNode.Tag, "/CAD/Mechanical/Part", null, true);
                Item partItem = null;

                if (cadDocItem.HasCorrespondingPart)
                {
                    partItem = cadDocItem.CorrespondingPart();
                }

                NXCoreConnector.Engine.SetPDMType(sender, new NXCoreConnector.NXCoreConnectorSetPDMTypeEventArgs(NXCoreConnector.EventType.SET_PDM_TYPE, partItem, cadDocItem, false));

                Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex, "");
                this.Show();
            }
        }

        #endregion

        #region AddComponent

        /// <summary>
        /// Turns the selected row into the CAD document to insert. In BOM mode a part is used,
        /// after an expand when its document has not been fetched from PDM yet; a CAD document is
        /// used as it is, and anything else is refused. The insert goes ahead only when the file
        /// exists on the server and no other version is in the cache. Callers catch what this
        /// throws before it hides the window.
        /// </summary>
        public void AddComponent(object sender)
        {
            Item Part = new Item(null, null, null, this.MyTreeList.SelectedNode.Tag, "/CAD/Mechanical/Part", null, true);
            Item insertItem = null;

            if (Part.IsPart() && Settings.Instance.UseBomPartStructure)
            {
                Item corrCAItem = Part.CorrespondingCADDocument(false);
                if (corrCAItem.CorrespondingPdmObject == null ||
                    !corrCAItem.CorrespondingPdmObject.IsRetrievedFromPdm())
                {
                    var expandedItems = this.Expand(EventType.LOAD_TYPE_TCVIS);
                    // Expand works on every selected row, so the part is replaced only when
                    // exactly one expanded item comes back.
                    if (expandedItems.Count == 1)
                    {
                        Part = expandedItems[0];
                    }
                }

                insertItem = Part.CorrespondingCADDocument();
            }
            else if (Part.IsCADDocument())
            {
                insertItem = Part;
            }
            else
            {
                MessageWindow.ShowMessageBox("Invalid item type is selected. Please select CAD Document Item.");
                this.Show();
                return;
            }

            if (insertItem != null && insertItem.FileExistsOnServer())
            {
                insertItem.FolderName = Settings.Instance.XmapDir;
        
                if (!insertItem.DifferentVersionInCache)
                {
                    this.Hide();

                    try
                    {
                        NXCoreConnector.Engine.AddComponent(sender, new NXCoreConnectorAddComponentEventArgs(NXCoreConnector.EventType.ADD_COMPONENT, this.tagCompFather, this.compFather, insertItem));
                    }
                    catch (Exception ex)
                    {
                        MessageWindow.ShowErrorWindow(ex, "");
                        this.Show();
                    }
                }
                else
                {
                    MessageWindow.ShowErrorWindow(new MyException("This item is already existing in the PDM session with an other generation or revision."), "");
                    this.Show();
                    return;
                }
            }
            else
            {
                MessageWindow.ShowErrorWindow(new MyException("There is no NX Part related to this item."), "");
            }
        }

        #endregion

        /// <summary>
        /// Gathers every item reachable through link reference relations, keyed by KeyedName. An
        /// item already in the dictionary is not added again, but its children are still visited.
        /// </summary>
        public void AddChildremToLockUnlockList(ref Dictionary<string, Item> DicLockUnlock, Item Parent)
        {
            foreach (Relation reference in Parent.GetLinksReferenceNodes(false).Values)
            {
                Item child = reference.RightItem;
                if (!DicLockUnlock.ContainsKey(child.KeyedName))
                {
                    DicLockUnlock.Add(child.KeyedName, child);
                }
                this.AddChildremToLockUnlockList(ref DicLockUnlock, child);
            }
        }
    }
}
