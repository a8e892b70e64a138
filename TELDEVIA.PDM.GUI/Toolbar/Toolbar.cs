/*
 * Opens the windows behind the host's menu commands and keeps the state that outlives them: one
 * reused query window and the item number of the part it was opened for. Replace and AddComponent
 * first read the selected component from NX, then configure the shared query window. NXPartClosed
 * and Reset clear that purpose, or drop the window, when the part or the session goes away. Login,
 * session configuration and server dialogs all open a DynamicInputWindow with OK and Cancel
 * buttons and a callback that passes the entered values on to Engine or to a server method.
 * Failures are thrown as MyException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.GUI.DynamicWindow;
using TELDEVIA.PDM.NXCoreConnector;

namespace TELDEVIA.PDM.GUI
{
    /// <summary>
    /// Opens the windows behind the NX menu buttons; one instance (the one GUI.Events creates)
    /// </summary>
    public class Toolbar
    {
        #region private members
        /// <summary>
        /// Set by the constructor, so the most recently constructed Toolbar is the one Instance
        /// returns.
        /// </summary>
        private static Toolbar instance;
        private QueryWindow queryWindow;
        private string queryPurposePart;
        #endregion

        public Toolbar()
        {
            instance = this;
        }

        public static Toolbar Instance
        {
            // When no Toolbar exists yet, the new one stores itself through its constructor, so
            // later reads return that same object.
            get { return instance ?? new Toolbar(); }
        }

        #region query window
        public void ShowQueryWindow()
        {
            ShowQueryWindow(null);
        }

        public void ShowReplaceWindow()
        {
            ShowQueryWindow("Replace");
        }

        public void ShowAddComponentWindow()
        {
            ShowQueryWindow("AddComponent");
        }

        /// <summary>
        /// The query window as a modal picker of an existing Part; returns the chosen one or null
        /// </summary>
        public Item ShowExistingComponentWindow()
        {
            QueryWindow window = GetQueryWindow(null);
            // Hidden first because WPF refuses ShowDialog on a window that is already visible.
            window.Hide();
            // Cleared so an earlier pick is not returned when this dialog ends without one.
            window.PartItemToLink = null;
            window.SetExistingComponentPurpose(true);
            window.ShowDialog();
            // Turned off after the dialog so the next modeless use is a plain query.
            window.SetExistingComponentPurpose(false);
            return window.PartItemToLink;
        }

        /// <summary>
        /// Replace and AddComponent work on the component selected in NX
        /// </summary>
        private void ShowQueryWindow(string purpose)
        {
            // A tag of 0 and a null father mean no component, which is the plain query.
            int tag = 0;
            Item father = null;
            if (purpose != null)
            {
                List<Item> items = new List<Item>();
                // The call fills items and returns the tags; only the first of each is used.
                List<int> tags = NXUtilities.GetSelectedPartInstancesFromNX(items);
                if (tags.Count == 0 || items.Count == 0)
                {
                    throw new MyException("Please select a component in NX first.");
                }
                tag = tags[0];
                father = items[0];
            }
            // The father's item number is stored so NXPartClosed can tell when this part closes.
            QueryWindow window = GetQueryWindow(purpose == null ? null : father.ItemNumber);
            // Both purposes are set on every call, so at most one is active and a plain query
            // turns both off.
            window.SetReplacePurpose(purpose == "Replace", tag, father);
            window.SetAddComponentPurpose(purpose == "AddComponent", tag, father);
            window.Show();
            // The window is modeless; Activate brings an already open window to the front.
            window.Activate();
        }

        private QueryWindow GetQueryWindow(string purposePart)
        {
            // A closed window is replaced, since WPF cannot show a window again once it has been
            // closed.
            if (queryWindow == null || queryWindow.IsClosed())
            {
                queryWindow = new QueryWindow();
            }
            // Resets the picker mode a previous ShowExistingComponentWindow may have left on.
            queryWindow.SetExistingComponentPurpose(false);
            queryPurposePart = purposePart;
            return queryWindow;
        }
        #endregion

        #region create and update
        /// <summary>
        /// The window starts its worker in its constructor: this thread gets its dispatcher's context first, so the worker completes on it
        /// </summary>
        public void ShowCreateWindow()
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            new CreateWindow().ShowDialog();
        }

        public void ShowUpdateWindow()
        {
            Item item = NXUtilities.GetDisplayedItemInNX();
            if (item == null)
            {
                throw new MyException("No part is displayed in NX.");
            }
            // The same context setup as ShowCreateWindow, here for editing the displayed item.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            new CreateWindow(item).ShowDialog();
        }
        #endregion

        #region attributes and results
        public void ShowAttributesWindow()
        {
            List<Item> selected = NXUtilities.GetSelectedItemsFromNX();
            if (selected.Count == 0)
            {
                throw new MyException("Please select a PDM part in NX first.");
            }
            List<UserDefindedAttributes> partAttributes = new List<UserDefindedAttributes>();
            List<UserDefindedAttributes> instanceAttributes = new List<UserDefindedAttributes>();
            List<UserDefindedAttributes> occurrenceAttributes = new List<UserDefindedAttributes>();
            // The three lists are filled by this call. Only the first selected item is passed to
            // the window.
            NXUtilities.GetUserDefindedAttributesFromSelectedPart(partAttributes, instanceAttributes, occurrenceAttributes);
            new ShowAttributesWindow(NXUtilities.GetNXAttributesFromSelectedPart(), partAttributes, instanceAttributes, occurrenceAttributes, selected[0]).ShowDialog();
        }

        public void ShowResultWindow(List<Result> results)
        {
            new ResultWindow(results).ShowDialog();
        }

        public void ShowAboutWindow()
        {
            // The version number comes from the metadata of this assembly.
            MessageWindow.ShowMessageBox("TELDEVIA PDM Workbench for NX\nVersion " + Assembly.GetExecutingAssembly().GetName().Version);
        }
        #endregion

        #region dynamic input windows
        public void ShowLoginWindow()
        {
            // "Login" names the form the window loads; the Login method runs on OK with the filled
            // attribute map.
            new DynamicInputWindow(OkCancelButtons(), "Login", Login) { Title = "Login" }.ShowDialog();
        }

        public void ShowSetConfigWindow()
        {
            new DynamicInputWindow(OkCancelButtons(), "SetSessionConfig", SetConfig) { Title = "Session Configuration" }.ShowDialog();
        }

        public void ShowDynDialogWindow(NXCoreConnectorEventArgs args)
        {
            // Any other type of event args makes this cast throw.
            NXCoreConnectorGetDynDialogEventArgs dialogArgs = (NXCoreConnectorGetDynDialogEventArgs)args;
            // With no input items the list is empty and the window gets null as its item.
            List<Item> items = dialogArgs.InputItems ?? new List<Item>();
            new DynamicInputWindow(OkCancelButtons(), dialogArgs.DialogName, dialogArgs.FormAttributes, dialogArgs.DialogItem, items.FirstOrDefault(), dialogArgs.MenEntry, dialogArgs.Form,
                (window, dict) => RunServerMethod(window, items)).ShowDialog();
        }

        private static List<ButtonTemplate> OkCancelButtons()
        {
            return new List<ButtonTemplate>() { new ButtonTemplate() { Identifier = "OK", IsDefault = true }, new ButtonTemplate() { Identifier = "Cancel", IsCancel = true } };
        }

        private static string GetValue(IDictionary<FormAttribute, FrameworkElement> dict, string name)
        {
            // Matches the attribute name in any letter case and reads the attribute's Value, not
            // its control. A missing attribute gives null.
            return dict.Keys.FirstOrDefault(attr => name.Equals(attr.Name, StringComparison.InvariantCultureIgnoreCase))?.Value;
        }

        private void Login(Window sender, IDictionary<FormAttribute, FrameworkElement> dict)
        {
            Credentials credentials = new Credentials()
            {
                Username = GetValue(dict, "user"),
                Password = GetValue(dict, "password") ?? "",
                Database = GetValue(dict, "database"),
                Server = GetValue(dict, "PWBServerURL")
            };
            Message.Log("Toolbar.Login -> user '" + credentials.Username + "'");
            NXCoreConnectorLoginEventArgs args = new NXCoreConnectorLoginEventArgs(EventType.Login, credentials, null);
            Engine.Login(sender, args);
            // Button states are refreshed before the check, so they match the outcome whether or
            // not the login worked.
            Engine.UpdateButtonStatus();
            // A null result counts as a failure, the same as false.
            if (args.SuccessfullyHandled != true)
            {
                throw new MyException("Login failed.");
            }
        }

        private void SetConfig(Window sender, IDictionary<FormAttribute, FrameworkElement> dict)
        {
            Item config = new Item();
            // The dialog's attributes are copied into a new Item, which is sent as the only
            // configuration item.
            config.UpdateFromFormAttributes(dict.Keys, false);
            Message.Log("Toolbar.SetConfig -> autoname rule '" + config.GetPdmAttribute("pwbAutonameRule") + "'");
            Engine.SetConfig(sender, new List<Item>() { config });
        }

        /// <summary>
        /// OK of a server dialog: runs the server method of the menu entry with the dialog's values on the items
        /// </summary>
        private void RunServerMethod(Window sender, List<Item> items)
        {
            DynamicInputWindow window = (DynamicInputWindow)sender;
            Message.Log("Toolbar.RunServerMethod -> '" + window.ServerMethodOKAction + "'");
            NXCoreConnectorEventArgs args = BL.Events.ExecuteServerMethod(window.ServerMethodOKAction, window.DialogItem, items);
            // The query window is refreshed only if one has been created, so it shows the server's
            // changes.
            queryWindow?.Refresh(this, null);
            Events.ShowResult(this, args);
        }
        #endregion

        #region session changes
        /// <summary>
        /// A part closed in NX: the query window no longer works for a component of it
        /// </summary>
        public void NXPartClosed(string closedPart)
        {
            Message.Log("Toolbar.NXPartClosed -> '" + closedPart + "'");
            if (queryWindow != null && !queryWindow.IsClosed())
            {
                // An exact, case-sensitive match against the item number stored when the window
                // was opened for Replace or AddComponent.
                if (queryPurposePart != null && queryPurposePart.Equals(closedPart))
                {
                    // Both purposes are turned off and the window is hidden, since the component
                    // it worked on is gone.
                    queryWindow.SetReplacePurpose(false, 0, null);
                    queryWindow.SetAddComponentPurpose(false, 0, null);
                    queryWindow.Hide();
                    queryPurposePart = null;
                }
                // The refresh runs for any closed part, not only the one the window was opened
                // for.
                queryWindow.Refresh(this, null);
            }
        }

        /// <summary>
        /// After logout: no window keeps data of the old session
        /// </summary>
        public void Reset()
        {
            Message.Log("Toolbar.Reset");
            if (queryWindow != null && !queryWindow.IsClosed())
            {
                queryWindow.Close();
            }
            // The reference is dropped even when the window was already closed, so GetQueryWindow
            // builds a fresh one.
            queryWindow = null;
            queryPurposePart = null;
        }
        #endregion
    }
}
