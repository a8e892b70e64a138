/*
 * Connects NX menu buttons and context menus to PDM operations whose actual work is supplied by
 * other code through static events. Initialize binds each menu action name to a handler, lets
 * configuration rename most buttons, and records sensitivity rules for each button.
 * UpdateButtonStatus then applies those rules from the login state and the current work part. Each
 * handler checks the license and an action blocklist, then calls an operation method that raises
 * its Before, Do and After events in that order and throws when the Do event has no subscriber.
 * The login flag, License and the cached session and UI objects are static and shared by every
 * handler, so Initialize must run before any callback or status update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using NXOpen;
using NXOpen.MenuBar;
using NXOpen.UF;
using NXOpen.Utilities;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.DataStore.CacheImpl;


namespace TELDEVIA.PDM.NXCoreConnector
{
    /// <summary>
    /// All state is static, so there is one login flag and one set of event subscriptions for the
    /// loaded library. Event fields are multicast delegates, so subscribing the same handler twice
    /// makes it run twice on every call.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// Cached by Initialize and null until then. It is read by the work-part checks in
        /// GetUpdatedButtonStatus and UpdateButtonStatusHandler, and it is used to register the
        /// part-change hooks.
        /// </summary>
        private static NXOpen.Session theSession;
        /// <summary>
        /// Cached NX UI used for every warning box and every button lookup in this class. The catch
        /// block of every handler dereferences it, so the handlers depend on Initialize having
        /// assigned it.
        /// </summary>
        private static NXOpen.UI theUI;
        /// <summary>
        /// Set to true by Login only after a handler reports success, and set to false at the very
        /// start of Logout. GetUpdatedButtonStatus compares it with each button's LoggedIn rule.
        /// The internal setter also lets other code in this assembly change it.
        /// </summary>
        public static bool LoggedIn { get => loggedIn; internal set => loggedIn = value; }
        /// <summary>
        /// Taken from the License singleton as the first step of Initialize. Every license-gated
        /// handler reads LicenseChecked from it, and when that is false the handler returns without
        /// any message.
        /// </summary>
        public static NXCoreConnector.License License { get; private set; }

        /// <summary>
        /// Backing field for LoggedIn. Until a successful Login the session counts as logged out,
        /// so buttons whose rule requires a login start out insensitive.
        /// </summary>
        private static bool loggedIn = false;

        #region UI
        #region menu buttons

        /// <summary>
        /// Maps a menu button name to the conditions under which that button is sensitive. A
        /// condition missing from the inner dictionary, or one holding null, is ignored. The About
        /// entry, for example, is empty, so only the license check applies to it. Initialize fills
        /// the table with Add, so keys must be unique.
        /// </summary>
        private static Dictionary<string, Dictionary<StatusModificators, bool?>> buttonStatusConfigurations = new Dictionary<string, Dictionary<StatusModificators, bool?>>();

        /// <summary>
        /// Default names used to look up NX menu buttons. ReadButtonNames can replace most of them
        /// with display names from the "ButtonName" data source. It runs before Initialize builds
        /// the sensitivity table and before CustomizeMenu looks any button up, so both use the
        /// replaced names.
        /// </summary>
        private static string queryButtonName = "PDM_WORKBENCH_QUERY";
        private static string replaceButtonName = "PDM_WORKBENCH_REPLACE";
        private static string addComponentButtonName = "PDM_WORKBENCH_ADD_COMPONENT";
        private static string updateButtonName = "PDM_WORKBENCH_UPDATE";
        private static string createFileButtonName = "PDM_WORKBENCH_CREATEFILE";
        private static string setSessionConfigButtonName = "PDM_WORKBENCH_SETSESSIONCONFIG";
        private static string syncStructureToPartButtonName = "PDM_WORKBENCH_SYNC_STRUCTURE_TO_PART";
        private static string aboutButtonName = "PDM_WORKBENCH_ABOUT";
        private static string promoteButtonName = "PDM_WORKBENCH_PROMOTE";
        private static string reviseButtonName = "PDM_WORKBENCH_REVISE";
        private static string unclaimButtonName = "PDM_WORKBENCH_UNLOCK";
        private static string claimButtonName = "PDM_WORKBENCH_LOCK";
        private static string openInArasButtonName = "PDM_WORKBENCH_OPENINARAS";
        private static string showPDMPropertiesButtonName = "PDM_WORKBENCH_SHOWATTRIBUTES";
        private static string loginButtonName = "PDM_WORKBENCH_LOGIN";
        private static string logoutButtonName = "PDM_WORKBENCH_LOGOUT";

        /// <summary>
        /// Bound to the "BL_login" action. It opens the login window through OpenLoginWindow,
        /// inside a TimeTrace whose log entries bracket the call. Login is gated by the license but
        /// not by the action blocklist. Any exception is logged with its stack trace and shown as
        /// an NX warning, and NX is always told to continue.
        /// </summary>
        public static MenuBarManager.CallbackStatus LoginButtonHandler(MenuButtonEvent buttonEvent)
        {
            try
            {
                // Without a checked license the click is silently ignored; no message is shown.
                if (License.LicenseChecked)
                {
                    using (TimeTrace tTrace = new TimeTrace("TELDEVIA.PDM.NXCoreConnector.Engine.LoginButtonHandler", Settings.Instance, true))
                    {
                        tTrace.Log("before Engine.OpenLoginWindow");
                        OpenLoginWindow(buttonEvent);
                        tTrace.Log("after Engine.OpenLoginWindow");
                    }
                }
            }
            catch (Exception ex)
            {
                // Logging before the message box keeps the stack trace in the log, since the box
                // shows only the exception message.
                Message.Log("-> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }
            return MenuBarManager.CallbackStatus.Continue;
        }

        /// <summary>
        /// Runs the logout pipeline with no license check, so logging out stays possible even when
        /// the license check fails. The finally block refreshes button sensitivity even when Logout
        /// throws. That matters because Logout clears the login flag before it checks for a
        /// handler.
        /// </summary>
        public static MenuBarManager.CallbackStatus LogoutButtonHandler(MenuButtonEvent buttonEvent)
        {
            try
            {
                using (TimeTrace tTrace = new TimeTrace("TELDEVIA.PDM.NXCoreConnector.Engine.LogoutButtonHandler", Settings.Instance, true))
                {
                    tTrace.Log("before Engine.Logout");
                    Logout(buttonEvent, new NXCoreConnectorEventArgs(EventType.Logout));
                    tTrace.Log("after Engine.Logout");
                }
            }
            catch (Exception ex)
            {
                Message.Log("-> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }
            finally
            {
                // Runs on success and on failure, so login-dependent buttons switch to their
                // logged-out state in both cases.
                UpdateButtonStatus();
            }
            return MenuBarManager.CallbackStatus.Continue;
        }

        /// <summary>
        /// Opens the query window when the license is checked. This handler has no blocklist check
        /// and no sensitivity refresh afterwards.
        /// </summary>
        public static MenuBarManager.CallbackStatus QueryButtonHandler(MenuButtonEvent buttonEvent)
        {
            try
            {
                if (License.LicenseChecked)
                {
                    // Goes through OpenQueryWindow, so any BeforeOpenQueryWindow and
                    // AfterOpenQueryWindow subscribers run around the window.
                    OpenQueryWindow(buttonEvent);
                }
            }
            catch (Exception ex)
            {
                Message.Log("-> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }

            return MenuBarManager.CallbackStatus.Continue;
        }

        /// <summary>
        /// Shows the pattern most of the action handlers below follow. After the license gate,
        /// Settings.Instance.RemoveAction is asked with the action's name. When it returns true the
        /// action is refused with a warning that names it; otherwise the matching Open or operation
        /// method runs. In this handler, sensitivity is refreshed in finally on every path.
        /// </summary>
        public static MenuBarManager.CallbackStatus ShowAttributesButtonHandler(MenuButtonEvent buttonEvent)
        {
            try
            {
                if (License.LicenseChecked)
                {
                    string actionName = "ShowAttributes";
                    // A true result means the action is not allowed, as the warning in the else
                    // branch states. The same string serves as the dialog title and inside the
                    // message.
                    if (!Settings.Instance.RemoveAction(actionName))
                    {
                        OpenShowAttributesWindow(buttonEvent);
                    }
                    else
                    {
                        theUI.NXMessageBox.Show(actionName, NXMessageBox.DialogType.Warning, "'" + actionName + "' is not allowed.");
                    }
                }
            }
            catch (Exception ex)
            {
                Message.Log("-> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }
            finally
            {
                UpdateButtonStatus();
            }
            return MenuBarManager.CallbackStatus.Continue;
        }

        /// <summary>
        /// Bound to "BL_openinaras". It reads the current NX selection into PDM items and hands the
        /// whole list, without the part-family filter used by the lock handlers, to
        /// NXUtilities.DoOpenInAras.
        /// </summary>
        public static MenuBarManager.CallbackStatus OpenInArasHandler(MenuButtonEvent buttonEvent)
        {
            try
            {
                if (License.LicenseChecked)
                {
                    string actionName = "OpenInAras";
                    if (!Settings.Instance.RemoveAction(actionName))
                    {
                        // The selection is read at click time, so it reflects whatever is selected
                        // when the button is pressed, not when the menu was built.
                        List<Item> selectedItems = NXUtilities.GetSelectedItemsFromNX();
                        NXUtilities.DoOpenInAras(selectedItems);
                    }
                    else
                    {
                        theUI.NXMessageBox.Show(actionName, NXMessageBox.DialogType.Warning, "'" + actionName + "' is not allowed.");
                    }
                }
            }
            catch (Exception ex)
            {
                Message.Log("-> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }
            finally
            {
                UpdateButtonStatus();
            }

            return MenuBarManager.CallbackStatus.Continue;
        }

        /// <summary>
        /// Opens the create window with fresh event args of type OpenCreateWindow.
        /// RemoveTempPDMObjects runs after the try block rather than in finally. Because the catch
        /// swallows every exception, it still runs whether the window opened, was refused or
        /// failed.
        /// </summary>
        public static MenuBarManager.CallbackStatus CreateFileHandler(MenuButtonEvent buttonEvent)
        {
            try
            {
                if (License.LicenseChecked)
                {
                    string actionName = "Create";

                    if (!Settings.Instance.RemoveAction(actionName))
                    {
                        // Passes the menu event as sender, so create-window subscribers receive
                        // the MenuButtonEvent, not this class.
                        OpenCreateWindow(buttonEvent, new NXCoreConnectorEventArgs(EventType.OpenCreateWindow));
                    }
                    else
                    {
                        theUI.NXMessageBox.Show(actionName, NXMessageBox.DialogType.Warning, "'" + actionName + "' is not allowed.");
                    }
                }
            }
            catch (Exception ex)
            {
                Message.Log("-> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }
            // Removes temporary PDM objects after the dialog. The same cleanup follows the Update
            // and SetSessionConfig handlers.
            PdmGraphFactory.RemoveTempPDMObjects();

            return MenuBarManager.CallbackStatus.Continue;
        }

        /// <summary>
        /// Follows the same flow as CreateFileHandler for the "Update" action: it opens the update
        /// window and then removes temporary PDM objects.
        /// </summary>
        public static MenuBarManager.CallbackStatus UpdateButtonHandler(MenuButtonEvent buttonEvent)
        {
            try
            {
                if (License.LicenseChecked)
                {
                    string actionName = "Update";
                    if (!Settings.Instance.RemoveAction(actionName))
                    {
                        OpenUpdateWindow(buttonEvent);
                    }
                    else
                    {
                        theUI.NXMessageBox.Show(actionName, NXMessageBox.DialogType.Warning, "'" + actionName + "' is not allowed.");
                    }
                }
            }
            catch (Exception ex)
            {
                Message.Log("-> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }
            // Runs after the update window returns, on every path, including a refused action or a
            // caught exception.
            PdmGraphFactory.RemoveTempPDMObjects();

            return MenuBarManager.CallbackStatus.Continue;
        }

        /// <summary>
        /// Follows the same flow for "SetSessionConfig", opening the session configuration window
        /// through OpenSessionConfigWindow.
        /// </summary>
        public static MenuBarManager.CallbackStatus SetConfigButtonHandler(MenuButtonEvent buttonEvent)
        {
            try
            {
                if (License.LicenseChecked)
                {
                    string actionName = "SetSessionConfig";
                    if (!Settings.Instance.RemoveAction(actionName))
                    {
                        OpenSessionConfigWindow(buttonEvent);
                    }
                    else
                    {
                        theUI.NXMessageBox.Show(actionName, NXMessageBox.DialogType.Warning, "'" + actionName + "' is not allowed.");
                    }
                }
            }
            catch (Exception ex)
            {
                Message.Log("-> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }

            // Cleanup follows the configuration window even when the action was refused.
            PdmGraphFactory.RemoveTempPDMObjects();

            return MenuBarManager.CallbackStatus.Continue;
        }

        /// <summary>
        /// Serves both the single lock button and the "PDM_WORKBENCH_LOCK_ALL" button; the name of
        /// the pressed button decides whether sub-files are included. Items that belong to a part
        /// family are dropped from the selection before the lock pipeline runs. This overload is
        /// the menu callback; the overload taking NXCoreConnectorEventArgs runs the events.
        /// </summary>
        public static MenuBarManager.CallbackStatus Lock(MenuButtonEvent buttonEvent)
        {
            try
            {
                if (License.LicenseChecked)
                {
                    string actionName = "Lock";
                    if (!Settings.Instance.RemoveAction(actionName))
                    {
                        bool includeSubFiles = false;
                        // Pressing the claim button leaves includeSubFiles false, while pressing
                        // the lock-all button sets it to true. The comparison is exact and
                        // case-sensitive.
                        if (buttonEvent.ActiveButton.ButtonName.Equals("PDM_WORKBENCH_LOCK_ALL"))
                        {
                            includeSubFiles = true;
                        }
                        // GetSelectedItemsFromNX returns a list at once, but the Where filter is
                        // lazy. It is evaluated whenever the sequence is enumerated, not here.
                        Lock(buttonEvent, new NXCoreConnectorEventArgs(EventType.Lock, NXUtilities.GetSelectedItemsFromNX().Where(it => !it.BelongsToPartFamilyPDM), includeSubFiles));
                    }
                    else
                    {
                        theUI.NXMessageBox.Show(actionName, NXMessageBox.DialogType.Warning, "'" + actionName + "' is not allowed.");
                    }
                }
            }
            catch (Exception ex)
            {
                Message.Log("-> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }

            return MenuBarManager.CallbackStatus.Continue;
        }

        /// <summary>
        /// Mirror of Lock for unlocking. The "PDM_WORKBENCH_UNLOCK_ALL" button selects the variant
        /// that includes sub-files, and part-family items are filtered out the same way.
        /// </summary>
        public static MenuBarManager.CallbackStatus Unlock(MenuButtonEvent buttonEvent)
        {
            try
            {
                if (License.LicenseChecked)
                {

                    string actionName = "Unlock";
                    if (!Settings.Instance.RemoveAction(actionName))
                    {
                        bool includeSubFiles = false;
                        if (buttonEvent.ActiveButton.ButtonName.Equals("PDM_WORKBENCH_UNLOCK_ALL"))
                        {
                            includeSubFiles = true;
                        }
                        Unlock(buttonEvent, new NXCoreConnectorEventArgs(EventType.Unlock, NXUtilities.GetSelectedItemsFromNX().Where(it => !it.BelongsToPartFamilyPDM), includeSubFiles));
                    }
                    else
                    {
                        theUI.NXMessageBox.Show(actionName, NXMessageBox.DialogType.Warning, "'" + actionName + "' is not allowed.");
                    }
                }
            }
            catch (Exception ex)
            {
                Message.Log("-> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }

            return MenuBarManager.CallbackStatus.Continue;
        }

        /// <summary>
        /// Builds revise args from the selection minus part-family items and runs the Revise
        /// pipeline. No sensitivity refresh follows, unlike in the attribute and sync handlers.
        /// </summary>
        public static MenuBarManager.CallbackStatus Revise(MenuButtonEvent buttonEvent)
        {
            try
            {
                if (License.LicenseChecked)
                {
                    string actionName = "Revise";
                    if (!Settings.Instance.RemoveAction(actionName))
                    {
                        NXCoreConnectorEventArgs args = new NXCoreConnectorEventArgs(EventType.Revise, NXUtilities.GetSelectedItemsFromNX().Where(it => !it.BelongsToPartFamilyPDM));
                        // Calls the overload taking event args, which checks for a DoRevise
                        // subscriber and raises the three revise events.
                        Revise(buttonEvent, args);
                    }
                    else
                    {
                        theUI.NXMessageBox.Show(actionName, NXMessageBox.DialogType.Warning, "'" + actionName + "' is not allowed.");
                    }
                }
            }
            catch (Exception ex)
            {
                Message.Log("-> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }
            return MenuBarManager.CallbackStatus.Continue;
        }

        /// <summary>
        /// Same flow as Revise, for promotion. Its catch shows the message box but writes nothing
        /// to the log.
        /// </summary>
        public static MenuBarManager.CallbackStatus Promote(MenuButtonEvent buttonEvent)
        {
            try
            {
                if (License.LicenseChecked)
                {
                    string actionName = "Promote";
                    if (!Settings.Instance.RemoveAction(actionName))
                    {
                        NXCoreConnectorEventArgs args = new NXCoreConnectorEventArgs(EventType.Promote, NXUtilities.GetSelectedItemsFromNX().Where(it => !it.BelongsToPartFamilyPDM));
                        Promote(buttonEvent, args);
                    }
                    else
                    {
                        theUI.NXMessageBox.Show(actionName, NXMessageBox.DialogType.Warning, "'" + actionName + "' is not allowed.");
                    }
                }
            }
            catch (Exception ex)
            {
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }
            return MenuBarManager.CallbackStatus.Continue;
        }

        /// <summary>
        /// Shows the about dialog with no license or blocklist check, so it is reachable even when
        /// every other action is gated off.
        /// </summary>
        public static MenuBarManager.CallbackStatus About(MenuButtonEvent buttonEvent)
        {
            try
            {
                // Throws into the catch below when no DoShowAbout subscriber exists, which the
                // user sees as a warning box.
                ShowAbout(buttonEvent);
            }
            catch (Exception ex)
            {
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }

            return MenuBarManager.CallbackStatus.Continue;
        }

        /// <summary>
        /// Opens the replace window after the license and blocklist checks. Errors are shown but
        /// not logged.
        /// </summary>
        public static MenuBarManager.CallbackStatus ReplaceHandler(MenuButtonEvent buttonEvent)
        {
            try
            {
                if (License.LicenseChecked)
                {
                    string actionName = "Replace";
                    if (!Settings.Instance.RemoveAction(actionName))
                    {
                        OpenReplaceWindow(buttonEvent);
                    }
                    else
                    {
                        theUI.NXMessageBox.Show(actionName, NXMessageBox.DialogType.Warning, "'" + actionName + "' is not allowed.");
                    }
                }
            }
            catch (Exception ex)
            {
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }

            return MenuBarManager.CallbackStatus.Continue;
        }

        /// <summary>
        /// Opens the add-component window after the license and blocklist checks, through
        /// OpenAddComponentWindow.
        /// </summary>
        public static MenuBarManager.CallbackStatus AddComponentHandler(MenuButtonEvent buttonEvent)
        {
            try
            {
                if (License.LicenseChecked)
                {
                    string actionName = "AddComponent";
                    if (!Settings.Instance.RemoveAction(actionName))
                    {
                        OpenAddComponentWindow(buttonEvent);
                    }
                    else
                    {
                        theUI.NXMessageBox.Show(actionName, NXMessageBox.DialogType.Warning, "'" + actionName + "' is not allowed.");
                    }
                }
            }
            catch (Exception ex)
            {
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }

            return MenuBarManager.CallbackStatus.Continue;
        }

        /// <summary>
        /// Passes the full selection, part-family items included, to the sync pipeline, then
        /// refreshes button sensitivity in finally.
        /// </summary>
        public static MenuBarManager.CallbackStatus SyncStructureToPartHandler(MenuButtonEvent buttonEvent)
        {
            try
            {
                if (License.LicenseChecked)
                {
                    string actionName = "SyncStructureToPart";
                    if (!Settings.Instance.RemoveAction(actionName))
                    {
                        // Unlike the lock, revise and promote handlers, no part-family filter is
                        // applied here.
                        List<Item> selectedItems = NXUtilities.GetSelectedItemsFromNX();
                        NXCoreConnectorEventArgs args = new NXCoreConnectorEventArgs(EventType.SyncStructureToPart, selectedItems);
                        SyncStructureToPart(buttonEvent, args);
                    }
                    else
                    {
                        theUI.NXMessageBox.Show(actionName, NXMessageBox.DialogType.Warning, "'" + actionName + "' is not allowed.");
                    }
                }
            }
            catch (Exception ex)
            {
                theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
            }
            finally
            {
                UpdateButtonStatus();
            }

            return MenuBarManager.CallbackStatus.Continue;

        }

        /// <summary>
        /// Bound to "BL_dyndialog", this one handler serves every configured custom context button.
        /// The name of the pressed button and the class of the selected item choose a MenuEntry;
        /// that entry's dialog is fetched from the server and then shown. There is no license or
        /// blocklist check, and the selection is read outside any try block.
        /// </summary>
        public static MenuBarManager.CallbackStatus DynDialogFromServerHandler(MenuButtonEvent buttonEvent)
        {
            IEnumerable<Item> selectedItems = NXUtilities.GetSelectedItemsFromNX().Where(it => !it.BelongsToPartFamilyPDM);
            // Count and ElementAt each enumerate the filtered query. With three selected items of
            // which two belong to a part family, Count is 1 and the remaining item is used.
            if (selectedItems.Count() == 1)
            {
                Item triggeringItem = selectedItems.ElementAt(0);
                List<Item> relatedItems = new List<Item>();
                relatedItems.Add(triggeringItem);
                // A null entry means no custom action matches this class and button name, and the
                // click then does nothing.
                MenuEntry menuEntry = Settings.Instance.GetCustomContextActionsFromButtonName(triggeringItem.Class, buttonEvent.ActiveButton.ButtonName);
                if (menuEntry != null)
                {
                    string displayName = menuEntry.DisplayName;
                    string dialog = menuEntry.Dialog;

                    // A synthetic item, not tied to any selected object, tells the dialog fetch
                    // which form to load. Its "form" attribute carries the dialog name from the
                    // menu entry, and "key" is "Primary".
                    Item dialogOrigin = new Item(null, null, null, null, "/CAD/Mechanical/Part", "*", true);
                    dialogOrigin.PDMAttributes.Add("form", dialog);
                    dialogOrigin.PDMAttributes.Add("key", "Primary");

                    // One args object carries the event type, context, dialog name, the triggering
                    // item and the menu entry. It is handed to both the fetch and the window, so
                    // whatever the fetch subscribers store on it is what the window subscribers
                    // receive.
                    NXCoreConnectorGetDynDialogEventArgs args = new NXCoreConnectorGetDynDialogEventArgs(EventType.GetDynDialogFromServer, dialogOrigin, EventContext.ContextAction, dialog, "DialogUpdate", relatedItems, displayName, menuEntry);
                    try
                    {
                        // The window opens only if the fetch pipeline did not throw. A missing
                        // fetch handler therefore shows a warning and no window.
                        GetDynDialogFromServer(dialogOrigin, args);
                        OpenShowDynDialogWindow(buttonEvent, args);
                    }
                    catch (Exception ex)
                    {
                        theUI.NXMessageBox.Show("Exception", NXMessageBox.DialogType.Warning, ex.Message);
                    }
                }
            }
            else
            {
                // Zero selected items or several both end here, after the part-family filter has
                // been applied.
                theUI.NXMessageBox.Show("Information", NXMessageBox.DialogType.Information, "Please select exactly one Item to perform this action.");
            }

            return MenuBarManager.CallbackStatus.Continue;
        }

        public static MenuBarManager.CallbackStatus SetPDMTypeEventHandler(MenuButtonEvent buttonEvent)
        {
            return MenuBarManager.CallbackStatus.Continue;
        }
        #endregion

        /// <summary>
        /// Replaces default button names with display names from the "ButtonName" data source,
        /// keyed by entry name; an entry named "Claim", for example, sets claimButtonName. Entries
        /// with any other name are returned, so Initialize can give them the standard sensitivity
        /// rule. If the data source cannot be read, the defaults stay and the returned list is
        /// empty.
        /// </summary>
        public static List<string> ReadButtonNames()
        {
            List<string> standardEntries = new List<string>();
            DataSource ds = null;
            // A failed lookup is logged and leaves ds null, which skips the loop.
            try { ds = Settings.Instance.GetDataSourceForAttribute("ButtonName"); } catch (Exception ex) { Message.Log("-> caught exception '" + ex.Message + "'"); Message.Log(ex.StackTrace); }
            if (ds != null)
            {
                foreach (DataSourceEntry dse in ds.Entries)
                {
                    // Matching uses CompareTo equal to zero against fixed names. A later entry
                    // with the same name overwrites the value set by an earlier one.
                    if (dse.Name.CompareTo("Query") == 0)
                    {
                        queryButtonName = dse.DisplayName;
                    }
                    else if (dse.Name.CompareTo("AddComponent") == 0)
                    {
                        addComponentButtonName = dse.DisplayName;
                    }
                    else if (dse.Name.CompareTo("Replace") == 0)
                    {
                        replaceButtonName = dse.DisplayName;
                    }
                    else if (dse.Name.CompareTo("Update") == 0)
                    {
                        updateButtonName = dse.DisplayName;
                    }
                    else if (dse.Name.CompareTo("CreateFile") == 0)
                    {
                        createFileButtonName = dse.DisplayName;
                    }
                    else if (dse.Name.CompareTo("SyncStructureToPart") == 0)
                    {
                        syncStructureToPartButtonName = dse.DisplayName;
                    }
                    else if (dse.Name.CompareTo("About") == 0)
                    {
                        aboutButtonName = dse.DisplayName;
                    }
                    else if (dse.Name.CompareTo("Promote") == 0)
                    {
                        promoteButtonName = dse.DisplayName;
                    }
                    else if (dse.Name.CompareTo("Revise") == 0)
                    {
                        reviseButtonName = dse.DisplayName;
                    }
                    else if (dse.Name.CompareTo("Unclaim") == 0)
                    {
                        unclaimButtonName = dse.DisplayName;
                    }
                    else if (dse.Name.CompareTo("Claim") == 0)
                    {
                        claimButtonName = dse.DisplayName;
                    }
                    else if (dse.Name.CompareTo("OpenInAras") == 0)
                    {
                        openInArasButtonName = dse.DisplayName;
                    }
                    else if (dse.Name.CompareTo("ShowPDMProperties") == 0)
                    {
                        showPDMPropertiesButtonName = dse.DisplayName;
                    }
                    else if (dse.Name.CompareTo("Login") == 0)
                    {
                        loginButtonName = dse.DisplayName;
                    }
                    else if (dse.Name.CompareTo("Logout") == 0)
                    {
                        logoutButtonName = dse.DisplayName;
                    }
                    else
                    {
                        // Any entry not matched above keeps its display name. Initialize adds it
                        // to the sensitivity table as a button that needs a login and a work part.
                        standardEntries.Add(dse.DisplayName);
                    }
                }
            }

            return standardEntries;
        }

        /// <summary>
        /// Must run once, before any menu callback. The steps run in this order: License and the NX
        /// session and UI, then the action bindings, then the button names, so the table below uses
        /// configured names. After that come the sensitivity table, the optional part-change hooks
        /// and the context-menu callback. Any exception is logged and swallowed, which leaves every
        /// step after the failing one undone.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                // Assigned first because every handler and GetUpdatedButtonStatus read it.
                License = NXCoreConnector.License.Instance;

                // Cached so that the handlers and the status checks do not fetch the session on
                // every call.
                theSession = NXOpen.Session.GetSession();
                theUI = NXOpen.UI.GetUI();

                // menus
                theUI.MenuBarManager.AddMenuAction("BL_login", LoginButtonHandler);
                // Each string is an action name that NX menu definitions can refer to. The handler
                // given here runs when a button bound to that action is pressed.
                theUI.MenuBarManager.AddMenuAction("BL_logout", LogoutButtonHandler);
                theUI.MenuBarManager.AddMenuAction("BL_query", QueryButtonHandler);
                theUI.MenuBarManager.AddMenuAction("BL_showattributes", ShowAttributesButtonHandler);
                theUI.MenuBarManager.AddMenuAction("BL_openinaras", OpenInArasHandler);
                theUI.MenuBarManager.AddMenuAction("BL_createfile", CreateFileHandler);
                theUI.MenuBarManager.AddMenuAction("BL_update", UpdateButtonHandler);
                theUI.MenuBarManager.AddMenuAction("BL_setsessionconfig", SetConfigButtonHandler);
                // Lock and Unlock each bind one action, and each handler checks for its
                // all-variant button name. Those buttons are therefore expected to trigger these
                // same actions.
                theUI.MenuBarManager.AddMenuAction("BL_lock", Lock);
                theUI.MenuBarManager.AddMenuAction("BL_unlock", Unlock);
                theUI.MenuBarManager.AddMenuAction("BL_revise", Revise);
                theUI.MenuBarManager.AddMenuAction("BL_promote", Promote);
                theUI.MenuBarManager.AddMenuAction("BL_about", About);
                theUI.MenuBarManager.AddMenuAction("BL_replace", ReplaceHandler);
                theUI.MenuBarManager.AddMenuAction("BL_addcomponent", AddComponentHandler);
                theUI.MenuBarManager.AddMenuAction("BL_syncstructuretopart", SyncStructureToPartHandler);
                theUI.MenuBarManager.AddMenuAction("BL_dyndialog", DynDialogFromServerHandler);

                // Must come before the table below, since the table is keyed by the names
                // ReadButtonNames may have changed.
                List<string> standardButtonEntries = ReadButtonNames();

                // Status Configuraiton

                buttonStatusConfigurations.Add(loginButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, false } });

                // Login is enabled only while logged out, and logout only while logged in; neither
                // rule depends on a work part.
                buttonStatusConfigurations.Add(logoutButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true } });

                // Query, the attribute view and the open-in action need a login but no work part.
                buttonStatusConfigurations.Add(queryButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true } });
                buttonStatusConfigurations.Add(showPDMPropertiesButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true } });
                buttonStatusConfigurations.Add(openInArasButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true } });

                buttonStatusConfigurations.Add(createFileButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true } });
                buttonStatusConfigurations.Add(setSessionConfigButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true } });

                // These actions need both a login and a work part. The work-part condition is
                // enforced only when the "sensitiveButtons" setting is "true".
                buttonStatusConfigurations.Add(updateButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true }, { StatusModificators.WorkPartAvailable, true } });
                buttonStatusConfigurations.Add(claimButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true }, { StatusModificators.WorkPartAvailable, true } });
                buttonStatusConfigurations.Add(unclaimButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true }, { StatusModificators.WorkPartAvailable, true } });
                // The lock-all and unlock-all buttons use fixed names that ReadButtonNames cannot
                // change.
                buttonStatusConfigurations.Add("PDM_WORKBENCH_LOCK_ALL", new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true }, { StatusModificators.WorkPartAvailable, true } });
                buttonStatusConfigurations.Add("PDM_WORKBENCH_UNLOCK_ALL", new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true }, { StatusModificators.WorkPartAvailable, true } });

                buttonStatusConfigurations.Add(reviseButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true }, { StatusModificators.WorkPartAvailable, true } });
                buttonStatusConfigurations.Add(promoteButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true }, { StatusModificators.WorkPartAvailable, true } });

                buttonStatusConfigurations.Add(syncStructureToPartButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true } });

                // An empty rule set, so About is sensitive whenever the license is checked.
                buttonStatusConfigurations.Add(aboutButtonName, new Dictionary<StatusModificators, bool?>());

                buttonStatusConfigurations.Add(replaceButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true }, { StatusModificators.WorkPartAvailable, true } });
                buttonStatusConfigurations.Add(addComponentButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true }, { StatusModificators.WorkPartAvailable, true } });

                // Add throws on a name already present, for example when a standard entry's
                // display name equals a built-in button name. The catch below then skips the part
                // hooks and the context-menu registration.
                foreach (string standardButtonName in standardButtonEntries)
                {
                    buttonStatusConfigurations.Add(standardButtonName, new Dictionary<StatusModificators, bool?>() { { StatusModificators.LoggedIn, true }, { StatusModificators.WorkPartAvailable, true } });
                }

                // Only with this setting does button state follow the work part. Otherwise no part
                // hooks are registered and GetUpdatedButtonStatus skips the work-part rule.
                if (Settings.Instance.GetSetting("sensitiveButtons", string.Empty).Equals("true", StringComparison.InvariantCultureIgnoreCase))
                {
                    theSession.Parts.AddWorkPartChangedHandler(UpdateButtonStatusHandler);
                    // Both the work-part change and the part-close notification lead to the same
                    // refresh, filtered in UpdateButtonStatusHandler.
                    theSession.Parts.AddPartClosedHandler(UpdateButtonStatusHandler);
                }

                // context menu registration
                theUI.MenuBarManager.RegisterConfigureContextMenuCallback("engine.cs", "context menu customization for pdm integration", CustomizeMenu);
            }
            catch (Exception ex)
            {
                Message.Log("-> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                Message.Log(ex);
            }
        }

        /// <summary>
        /// NX calls this to ask when the library may be unloaded. AtTermination keeps it loaded for
        /// the whole session, which the static events, the login flag and the registered callbacks
        /// here depend on. The argument is not used.
        /// </summary>
        public static int GetUnloadOption(string arg)
        {
            return Convert.ToInt32(Session.LibraryUnloadOption.AtTermination);
        }

        /// <summary>
        /// Part hook shared by the work-part change and part-close events. A null part, or a
        /// session left with no work part, always triggers a refresh.
        /// </summary>
        static void UpdateButtonStatusHandler(NXOpen.BasePart prt)
        {
            if (prt != null)
            {
                // A notification about a part other than the current work part is ignored, so
                // closing a background part leaves button states alone.
                if (theSession.Parts.Work != null && !prt.Equals(theSession.Parts.Work))
                    return;
            }

            UpdateButtonStatus();
        }

        /// <summary>
        /// Recomputes sensitivity for every button in the table. Each button has its own try, so a
        /// name that NX cannot resolve only logs an error, and the remaining buttons are still
        /// updated.
        /// </summary>
        public static void UpdateButtonStatus()
        {
            // Iterates the static table directly, so it reflects every entry Initialize managed to
            // add.
            IEnumerator<KeyValuePair<string, Dictionary<StatusModificators, bool?>>> enumer = buttonStatusConfigurations.GetEnumerator();
            while (enumer.MoveNext())
            {
                try
                {
                    // Looks the UI up afresh through NXOpen.UI.GetUI rather than using the cached
                    // theUI.
                    NXOpen.UI.GetUI().MenuBarManager.GetButtonFromName(enumer.Current.Key).ButtonSensitivity = GetUpdatedButtonStatus(enumer.Current.Key, enumer.Current.Value);
                }
                catch (Exception ex)
                {
                    Message.Log("-> caught exception '" + ex.Message + "'");
                    Message.Log(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Decides one button's state in a fixed order. No license makes it insensitive, and a
        /// LoggedIn rule that disagrees with LoggedIn makes it insensitive. If "sensitiveButtons"
        /// is not "true", the button is sensitive at that point. Otherwise a WorkPartAvailable rule
        /// that disagrees with whether a work part exists makes it insensitive.
        /// </summary>
        private static MenuButton.SensitivityStatus GetUpdatedButtonStatus(string name, IDictionary<StatusModificators, bool?> relevantStatus)
        {
            if (!License.LicenseChecked)
            {
                return MenuButton.SensitivityStatus.Insensitive;
            }

            // A null rule value passes the HasValue test as false, so that condition is skipped
            // just like a missing key.
            if (relevantStatus.TryGetValue(StatusModificators.LoggedIn, out bool? loginStatus) && loginStatus.HasValue)
            {
                if (loginStatus != LoggedIn)
                {
                    return MenuButton.SensitivityStatus.Insensitive;
                }
            }

            // The setting is re-read on every call, so a change here takes effect on the next
            // refresh. The part hooks registered in Initialize stay as they were.
            if (!Settings.Instance.GetSetting("sensitiveButtons", string.Empty).Equals("true", StringComparison.InvariantCultureIgnoreCase))
            {
                return MenuButton.SensitivityStatus.Sensitive;
            }

            if (relevantStatus.TryGetValue(StatusModificators.WorkPartAvailable, out bool? workPartAvailable) && workPartAvailable.HasValue)
            {
                // For the update button with LoggedIn true and WorkPartAvailable true, a logged-in
                // session with the setting on and no work part compares true against false, so the
                // button is greyed out. Opening a part and refreshing makes it sensitive again.
                bool hasWorkPart = theSession.Parts.Work != null;
                if (workPartAvailable != hasWorkPart)
                {
                    return MenuButton.SensitivityStatus.Insensitive;
                }
            }

            return MenuButton.SensitivityStatus.Sensitive;
        }

        /// <summary>
        /// Context-menu callback registered with NX. It reads the current selection and folds
        /// per-item PDM attributes into flags. It then appends a "PDM Integration" submenu whose
        /// buttons depend on those flags, on the action blocklist, and on which actions the
        /// settings configure for the first item's class in "AssemblyDialog". It returns 0 in every
        /// case.
        /// </summary>
        public static int CustomizeMenu(NXOpen.MenuBar.ContextMenu menu, NXOpen.MenuBar.ContextMenuProperties props)
        {
            // Each flag below records whether any or all selected items meet a condition. The
            // "all" flags start true and are cleared by the first item that fails.
            bool hasCheckouts = false;
            bool hasNonChecedOuts = false;
            bool hasBaugruppen = false;
            bool hasCorrespondingParts = false;

            bool allParentsAreClaimed = true;
            bool allItemsBelongToPartFamily = true;
            bool oneitemIsReleased = false;
            bool oneItemIsNotReleased = false;

            bool fromCADTree = false;

            bool allItemsBelongToExternalAuthoringTool = true;
            bool parentIsNotExternallyAuthored = true;
            // The menu opened in the "Assemblies.Component" context counts as coming from the CAD
            // tree; the parent-based rules for Replace apply only then.
            if (props.Context.CompareTo("Assemblies.Component") == 0)
            {
                fromCADTree = true;
            }
            List<Item> items = null;
            try
            {
                // A failure to read the selection is logged and leaves items null, so no submenu
                // is added at all.
                items = NXUtilities.GetSelectedItemsFromNX();
            }
            catch (Exception ex)
            {
                Message.Log("TELDEVIA.PDM.NXCoreConnector.Engine.CustomizeMenu -> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
            }
            if (items != null)
            {
                // Runs from 1 to Count and reads index i-1, so it visits each item once, in order.
                for (int i = 1; i <= items.Count; i++)
                {
                    Item item = items[i - 1];
                    // An empty "locked_by_id" means the item is not locked, and any other value
                    // counts as locked. A selection of one locked and one unlocked item sets both
                    // flags, so lock and unlock actions can both appear.
                    if (item.GetPdmAttribute("locked_by_id", string.Empty).CompareTo("") == 0)
                    {
                        hasNonChecedOuts = true;
                    }
                    else
                    {
                        hasCheckouts = true;
                    }

                    // Only the exact value "1" marks an assembly for the sync rule below.
                    if (item.GetPdmAttribute("pwbnx_is_assembly", string.Empty).CompareTo("1") == 0)
                    {
                        hasBaugruppen = true;
                    }

                    // One item with a corresponding part is enough, even if it is not the assembly
                    // that set the flag above.
                    if (item.HasCorrespondingPart)
                    {
                        hasCorrespondingParts = true;
                    }

                    // Any item whose "external_owner" differs from the fixed value clears the flag
                    // that AddComponent later requires.
                    if (!item.GetPdmAttribute("external_owner", "").Equals("CyteNo.Mechanical.NX"))
                    {
                        allItemsBelongToExternalAuthoringTool = false;
                    }

                    if (fromCADTree)
                    {
                        if (item.HasParent)
                        {
                            // Items without a parent, or whose CAD parent cannot be found, leave
                            // both parent flags unchanged. Each parent that is found sets them
                            // from that parent's own lock state and authoring tool.
                            Item parent = item.GetCadParent();
                            if (parent != null)
                            {
                                if (parent.GetPdmAttribute("locked_by_id", string.Empty).CompareTo("") == 0)
                                {
                                    allParentsAreClaimed = false;
                                }
                                else
                                {
                                    allParentsAreClaimed = true;
                                }

                                parentIsNotExternallyAuthored = !parent.BelongsToExternalAuthoringTool();
                            }
                        }
                    }

                    // One item outside a part family is enough to offer the lock, revise, promote
                    // and unlock group.
                    if (!item.BelongsToPartFamilyPDM)
                    {
                        allItemsBelongToPartFamily = false;
                    }

                    // An exact, case-sensitive match on "Released". Any other state, including a
                    // missing one, counts as not released; a mixed selection sets both flags.
                    if (item.GetPdmAttribute("state", "").Equals("Released"))
                    {
                        oneitemIsReleased = true;
                    }
                    else
                    {
                        oneItemIsNotReleased = true;
                    }
                }

                // An empty selection adds nothing. Otherwise the submenu is created before any
                // button is known to qualify, so it can end up empty.
                if (items.Count > 0)
                {
                    // The submenu is appended at position -1 under a fixed title; every button
                    // below is added to it rather than to the top-level menu.
                    NXOpen.MenuBar.ContextMenu subMenu = menu.AddSubmenu("PDM Integration", -1);
                    if (!allItemsBelongToPartFamily)
                    {
                        if (hasNonChecedOuts)
                        {
                            // Two names are checked for each action. The blocklist uses the action
                            // name, such as "Lock", while the configuration check uses the
                            // context-action name, such as "Claim". Only the first item's class is
                            // consulted for the whole selection.
                            if (!Settings.Instance.RemoveAction("Lock") && Settings.Instance.IsConfiguredContextAction("Claim", "AssemblyDialog", items[0].Class))
                            {
                                Message.Log("TELDEVIA.PDM.NXCoreConnector.Engine.CustomizeMenu -> adding action 'Lock'");
                                NXOpen.MenuBar.MenuButton aButton = theUI.MenuBarManager.GetButtonFromName(claimButtonName);
                                subMenu.AddMenuButton(aButton, -1);
                            }
                            // The all-variant is checked separately, under "LockAll" and
                            // "ClaimAll", so either of the two buttons can be configured
                            // independently.
                            if (!Settings.Instance.RemoveAction("LockAll") && Settings.Instance.IsConfiguredContextAction("ClaimAll", "AssemblyDialog", items[0].Class))
                            {
                                Message.Log("TELDEVIA.PDM.NXCoreConnector.Engine.CustomizeMenu -> adding action 'Lock'");
                                NXOpen.MenuBar.MenuButton aButton = theUI.MenuBarManager.GetButtonFromName("PDM_WORKBENCH_LOCK_ALL");
                                subMenu.AddMenuButton(aButton, -1);
                            }

                            // Revise needs at least one released item and Promote at least one
                            // unreleased one. Both sit inside the branch for selections that
                            // contain an unlocked item.
                            if (!Settings.Instance.RemoveAction("Revise") & oneitemIsReleased && Settings.Instance.IsConfiguredContextAction("Revise", "AssemblyDialog", items[0].Class))
                            {
                                Message.Log("TELDEVIA.PDM.NXCoreConnector.Engine.CustomizeMenu -> adding action 'Revise'");
                                NXOpen.MenuBar.MenuButton aButton = theUI.MenuBarManager.GetButtonFromName(reviseButtonName);
                                subMenu.AddMenuButton(aButton, -1);
                            }

                            if (!Settings.Instance.RemoveAction("Promote") & oneItemIsNotReleased && Settings.Instance.IsConfiguredContextAction("Promote", "AssemblyDialog", items[0].Class))
                            {
                                Message.Log("TELDEVIA.PDM.NXCoreConnector.Engine.CustomizeMenu -> adding action 'Promote'");
                                NXOpen.MenuBar.MenuButton aButton = theUI.MenuBarManager.GetButtonFromName(promoteButtonName);
                                subMenu.AddMenuButton(aButton, -1);
                            }
                        }
                        // Unlock actions appear when at least one selected item is locked,
                        // independently of the lock group above.
                        if (hasCheckouts)
                        {
                            if (!Settings.Instance.RemoveAction("Unlock") && Settings.Instance.IsConfiguredContextAction("Unclaim", "AssemblyDialog", items[0].Class))
                            {
                                Message.Log("TELDEVIA.PDM.NXCoreConnector.Engine.CustomizeMenu -> adding action 'Unlock'");
                                NXOpen.MenuBar.MenuButton aButton = theUI.MenuBarManager.GetButtonFromName(unclaimButtonName);
                                subMenu.AddMenuButton(aButton, -1);
                            }
                            // Blocklisted as "UnlockAll" and configured as "UnclaimAll", and it
                            // adds the fixed unlock-all button.
                            if (!Settings.Instance.RemoveAction("UnlockAll") && Settings.Instance.IsConfiguredContextAction("UnclaimAll", "AssemblyDialog", items[0].Class))
                            {
                                Message.Log("TELDEVIA.PDM.NXCoreConnector.Engine.CustomizeMenu -> adding action 'Unlock'");
                                NXOpen.MenuBar.MenuButton aButton = theUI.MenuBarManager.GetButtonFromName("PDM_WORKBENCH_UNLOCK_ALL");
                                subMenu.AddMenuButton(aButton, -1);
                            }
                        }
                    }
                    // Sync is offered for a selection that contains an assembly and an item with a
                    // corresponding part, and only while the BOM-part structure setting is off. It
                    // is not limited to a single item.
                    if (hasBaugruppen && hasCorrespondingParts && !Settings.Instance.UseBomPartStructure && !Settings.Instance.RemoveAction("SyncStructureToPart") && Settings.Instance.IsConfiguredContextAction("SyncStructureToPart", "AssemblyDialog", items[0].Class))
                    {
                        Message.Log("TELDEVIA.PDM.NXCoreConnector.Engine.CustomizeMenu -> adding action 'SyncStructureToPart'");
                        NXOpen.MenuBar.MenuButton aButton = theUI.MenuBarManager.GetButtonFromName("PDM_WORKBENCH_SYNC_STRUCTURE_TO_PART");
                        subMenu.AddMenuButton(aButton, -1);
                    }
                    // The remaining actions apply only when exactly one item is selected.
                    if (items.Count == 1)
                    {
                        NXOpen.MenuBar.MenuButton aButton = null;
                        // A failure while adding Query is logged, and the remaining single-item
                        // actions are still considered.
                        try
                        {
                            if (!Settings.Instance.RemoveAction("Query") && Settings.Instance.IsConfiguredContextAction("Query", "AssemblyDialog", items[0].Class))
                            {
                                Message.Log("TELDEVIA.PDM.NXCoreConnector.Engine.CustomizeMenu -> adding action 'Query'");
                                aButton = theUI.MenuBarManager.GetButtonFromName(queryButtonName);
                                subMenu.AddMenuButton(aButton, -1);
                            }
                        }
                        catch (Exception ex)
                        {
                            Message.Log("TELDEVIA.PDM.NXCoreConnector.Engine.CustomizeMenu -> caught exception '" + ex.Message + "'");
                            Message.Log(ex.StackTrace);
                            Message.Log(ex);
                        }

                        // Attribute viewing uses the same name, "ShowAttributes", for both the
                        // blocklist and the configuration check.
                        if (!Settings.Instance.RemoveAction("ShowAttributes") && Settings.Instance.IsConfiguredContextAction("ShowAttributes", "AssemblyDialog", items[0].Class))
                        {
                            Message.Log("TELDEVIA.PDM.NXCoreConnector.Engine.CustomizeMenu -> adding action 'ShowAttributes'");
                            NXOpen.MenuBar.MenuButton showAttributesButton = theUI.MenuBarManager.GetButtonFromName(showPDMPropertiesButtonName);
                            subMenu.AddMenuButton(showAttributesButton, -1);
                        }

                        // Here the blocklist name and the configured context-action name differ:
                        // "OpenInAras" against "SendToAras".
                        if (!Settings.Instance.RemoveAction("OpenInAras") && Settings.Instance.IsConfiguredContextAction("SendToAras", "AssemblyDialog", items[0].Class))
                        {
                            Message.Log("TELDEVIA.PDM.NXCoreConnector.Engine.CustomizeMenu -> adding action 'OpenInAras'");
                            NXOpen.MenuBar.MenuButton openInArasButton = theUI.MenuBarManager.GetButtonFromName(openInArasButtonName);
                            subMenu.AddMenuButton(openInArasButton, -1);
                        }

                        aButton = null;
                        if (fromCADTree)
                        {
                            try
                            {
                                // Replace needs the component-tree context, a locked parent and a
                                // parent not owned by an external authoring tool, as the loop
                                // recorded.
                                if (allParentsAreClaimed && parentIsNotExternallyAuthored && !Settings.Instance.RemoveAction("Replace") && Settings.Instance.IsConfiguredContextAction("Replace", "AssemblyDialog", items[0].Class))
                                {
                                    Message.Log("TELDEVIA.PDM.NXCoreConnector.Engine.CustomizeMenu -> adding action 'Replace'");
                                    aButton = theUI.MenuBarManager.GetButtonFromName(replaceButtonName);
                                    subMenu.AddMenuButton(aButton, -1);
                                }
                            }
                            catch (Exception ex)
                            {
                                Message.Log("-> caught exception '" + ex.Message + "'");
                                Message.Log(ex.StackTrace);
                                Message.Log(ex);
                            }
                        }

                        // Add component needs the item to be locked and owned by the external tool
                        // checked in the loop.
                        if (hasCheckouts && allItemsBelongToExternalAuthoringTool)
                        {
                            NXOpen.MenuBar.MenuButton addComponentButton = null;
                            try
                            {
                                if (!Settings.Instance.RemoveAction("AddComponent") && Settings.Instance.IsConfiguredContextAction("AddComponent", "AssemblyDialog", items[0].Class))
                                {
                                    Message.Log("TELDEVIA.PDM.NXCoreConnector.Engine.CustomizeMenu -> adding action 'AddComponent'");
                                    addComponentButton = theUI.MenuBarManager.GetButtonFromName(addComponentButtonName);
                                    subMenu.AddMenuButton(addComponentButton, -1);
                                }
                            }
                            catch (Exception ex)
                            {
                                Message.Log("TELDEVIA.PDM.NXCoreConnector.Engine.CustomizeMenu -> caught exception '" + ex.Message + "'");
                                Message.Log(ex.StackTrace);
                                Message.Log(ex);
                            }
                        }

                        // Custom actions configured for the item's class are added only when their
                        // UsedIn list contains "AssemblyDialog". Each entry has its own try, so
                        // one failing button does not stop the rest.
                        foreach (MenuEntry menuEntry in Settings.Instance.GetCustomContextActions(items[0].Class))
                        {
                            try
                            {
                                if (menuEntry.UsedIn.Contains("AssemblyDialog"))
                                {
                                    // The dynamic promote dialog additionally requires the item to
                                    // be unlocked and outside a part family; every other custom
                                    // button is added without further conditions.
                                    if (!menuEntry.ButtonName.Equals("PDM_WORKBENCH_DYN_DIALOG_PROMOTE") || (string.IsNullOrEmpty(items[0].GetPdmAttribute("locked_by_id", string.Empty)) && !items[0].BelongsToPartFamilyPDM))
                                    {
                                        NXOpen.MenuBar.MenuButton customButton = theUI.MenuBarManager.GetButtonFromName(menuEntry.ButtonName);
                                        subMenu.AddMenuButton(customButton, -1);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Damit ein #BUG nicht gleich das ganze NX zum Abstürzen bringt, mit diesem Try-Catch hier aufgefangen
                            }
                        }
                    }
                }
            }
            // NX receives 0 whatever was added to the menu.
            return 0;
        }

        #region do the add component (the one, which creates new entries)
        /// <summary>
        /// Pipeline events: the Do event performs the work and must have a subscriber, while the
        /// Before and After events are optional hooks that receive the same sender and args.
        /// </summary>
        public static event AddComponentHandler DoAddComponent;
        public static event NXCoreConnectorEventHandler BeforeAddComponent;
        public static event NXCoreConnectorEventHandler AfterAddComponent;
        /// <summary>
        /// Raises BeforeAddComponent, DoAddComponent and AfterAddComponent with one args object.
        /// With no DoAddComponent subscriber it logs and throws EventHandlerNotSetException before
        /// any hook runs.
        /// </summary>
        public static void AddComponent(object sender, NXCoreConnectorAddComponentEventArgs args)
        {
            Message.Log("event called");
            if (DoAddComponent == null)
            {
                Message.Log("NoAddComponent Action defined");
                throw new EventHandlerNotSetException("DoAddComponentEventhandler has not been initialized");
            }
            if (BeforeAddComponent != null)
            {
                BeforeAddComponent(sender, args);
            }
            // If a Before subscriber throws, this line and the After stage are never reached; the
            // same holds in every pipeline below.
            DoAddComponent(sender, args);
            if (AfterAddComponent != null)
            {
                AfterAddComponent(sender, args);
            }
        }
        #endregion

        /// <summary>
        /// Opens the add-component window by invoking DoOpenAddComponentWindow between the query
        /// window's Before and After events. Subscribers to those events therefore run for this
        /// window too.
        /// </summary>
        public static void OpenAddComponentWindow(object sender)
        {
            Message.Log("event called");
            if (DoOpenQueryWindow == null)
            {
                Message.Log("QueryWindow should be opend without an actual handler for Queries");
                throw new EventHandlerNotSetException("DoOpenQueryWindow has not been initialized");
            }
            if (BeforeOpenQueryWindow != null)
            {
                BeforeOpenQueryWindow(sender);
            }
            DoOpenAddComponentWindow(sender);
            if (AfterOpenQueryWindow != null)
            {
                AfterOpenQueryWindow(sender);
            }
        }

        #region do the delete (the one, which deletes Items)
        /// <summary>
        /// Delete hooks. Both Do events receive the item sequence by reference, and so does
        /// BeforeDeleteNewestVersion.
        /// </summary>
        public static event NXCoreConnectorEventHandler BeforeDelete;
        public static event DeleteItemsHandler DoDelete;
        public static event NXCoreConnectorEventHandler AfterDelete;

        public static event DeleteItemsHandler BeforeDeleteNewestVersion;
        public static event DeleteItemsHandler DoDeleteNewestVersion;
        public static event NXCoreConnectorEventHandler AfterDeleteNewestVersion;
        /// <summary>
        /// Runs the delete pipeline. DoDelete gets itemsToDelete by ref, but the parameter is this
        /// method's own copy. A replacement sequence assigned by a subscriber is therefore not
        /// passed back to the caller, and AfterDelete receives only args.
        /// </summary>
        public static void Delete(object sender, IEnumerable<Item> itemsToDelete, NXCoreConnectorEventArgs args)
        {
            Message.Log("event called");
            if (DoDelete == null)
            {
                Message.LogError("No Delete Action defined");
                throw new EventHandlerNotSetException("DoDeleteEventhandler has not been initialized");
            }
            if (BeforeDelete != null)
            {
                BeforeDelete(sender, args);
            }
            DoDelete(sender, ref itemsToDelete, args);
            if (AfterDelete != null)
            {
                AfterDelete(sender, args);
            }
        }

        /// <summary>
        /// Works like Delete, except that BeforeDeleteNewestVersion also takes the sequence by ref.
        /// A Before subscriber can replace the sequence, and DoDeleteNewestVersion then receives
        /// the replacement. A missing Do subscriber is logged as an error and throws.
        /// </summary>
        public static void DeleteNewestVersion(object sender, IEnumerable<Item> itemsToDelete, NXCoreConnectorEventArgs args)
        {
            Message.Log("event called");
            if (DoDeleteNewestVersion == null)
            {
                Message.LogError("No DeleteNewestVersion Action defined");
                throw new EventHandlerNotSetException("DoDeleteEventhandler has not been initialized");
            }
            if (BeforeDeleteNewestVersion != null)
            {
                BeforeDeleteNewestVersion(sender, ref itemsToDelete, args);
            }
            DoDeleteNewestVersion(sender, ref itemsToDelete, args);
            if (AfterDeleteNewestVersion != null)
            {
                AfterDeleteNewestVersion(sender, args);
            }
        }
        #endregion

        #region do the get dyn dialog from server
        public static event NXCoreConnectorEventHandler BeforeGetDynDialogFromServer;
        public static event GetDynDialogFromServerHandler DoGetDynDialogFromServer;
        public static event NXCoreConnectorEventHandler AfterGetDynDialogFromServer;
        /// <summary>
        /// Fetches a dynamic dialog definition through the pipeline. It throws, without writing an
        /// error log, when DoGetDynDialogFromServer has no subscriber. DynDialogFromServerHandler
        /// calls it with the synthetic origin item as sender.
        /// </summary>
        public static void GetDynDialogFromServer(object sender, NXCoreConnectorGetDynDialogEventArgs args)
        {
            Message.Log("event called");
            if (DoGetDynDialogFromServer == null)
            {
                throw new EventHandlerNotSetException("DoGetDynDialogFromServer has not been initialized");
            }
            if (BeforeGetDynDialogFromServer != null)
            {
                BeforeGetDynDialogFromServer(sender, args);
            }
            DoGetDynDialogFromServer(sender, args);
            if (AfterGetDynDialogFromServer != null)
            {
                AfterGetDynDialogFromServer(sender, args);
            }
        }
        #endregion

        #region do the actual delete
        /// <summary>
        /// A single event with no Before or After stage.
        /// </summary>
        public static event NXCoreConnectorPartClosedEventHandler DoNXPartClosed;
        /// <summary>
        /// Forwards part-close notifications. Unlike the other pipelines, a missing subscriber is
        /// logged as an error and the call returns instead of throwing, so callers see no
        /// exception.
        /// </summary>
        public static void NXPartClosed(object sender, NXCoreConnectorPartClosedEventArgs args)
        {
            Message.Log("event called");
            if (DoNXPartClosed == null)
            {
                Message.LogError("AfterNXPartClose handler is not yet registered");
                return;
            }
            DoNXPartClosed(sender, args);
        }
        #endregion

        #region do promote
        public static event NXCoreConnectorEventHandler BeforePromote;
        public static event NXCoreConnectorEventHandler DoPromote;
        public static event NXCoreConnectorEventHandler AfterPromote;
        /// <summary>
        /// Runs the promote pipeline that the Promote menu handler calls with the filtered
        /// selection.
        /// </summary>
        public static void Promote(object sender, NXCoreConnectorEventArgs args)
        {
            Message.Log("event called");
            if (DoPromote == null)
            {
                Message.LogError("No Promote Action defined");
                throw new EventHandlerNotSetException("DoPromoteEventhandler has not been initialized");
            }
            if (BeforePromote != null)
            {
                BeforePromote(sender, args);
            }
            DoPromote(sender, args);
            if (AfterPromote != null)
            {
                AfterPromote(sender, args);
            }
        }
        #endregion

        #region do the OpenCreateWindow
        public static event NXCoreConnectorEventHandler BeforeOpenCreateWindow;
        public static event NXCoreConnectorEventHandler DoOpenCreateWindow;
        public static event NXCoreConnectorEventHandler AfterOpenCreateWindow;
        /// <summary>
        /// Runs the create-window pipeline; CreateFileHandler passes args of type OpenCreateWindow.
        /// </summary>
        public static void OpenCreateWindow(object sender, NXCoreConnectorEventArgs args)
        {
            Message.Log("event called");
            if (DoOpenCreateWindow == null)
            {
                Message.LogError("CreateWindow should be opend without an actual handler for Queries");
                throw new EventHandlerNotSetException("DoOpenCreateWindow has not been initialized");
            }
            if (BeforeOpenCreateWindow != null)
            {
                BeforeOpenCreateWindow(sender, args);
            }
            DoOpenCreateWindow(sender, args);
            if (AfterOpenCreateWindow != null)
            {
                AfterOpenCreateWindow(sender, args);
            }
        }
        #endregion

        #region do the create
        public static event CreateHandler BeforeCreate;
        public static event CreateHandler DoCreate;
        public static event CreateHandler AfterCreate;
        /// <summary>
        /// Creates an item through the pipeline and returns DoCreate's response. overwriteExisting
        /// passes by ref through Before, Do and After in turn, so a value set by one stage is what
        /// the next one sees. The caller's own variable is unaffected, because this method takes
        /// the parameter by value.
        /// </summary>
        public static Response Create(object sender, Item item, string template, bool showInNX, bool overwriteExisting)
        {
            Message.Log("event called");
            if (DoCreate == null)
            {
                Message.LogError("Create should be executed without an actual handler for Queries");
                throw new EventHandlerNotSetException("DoCreate has not been initialized");
            }
            if (BeforeCreate != null)
            {
                BeforeCreate(sender, item, template, showInNX, ref overwriteExisting);
            }
            // With several DoCreate subscribers, every one runs but only the response of the last
            // one invoked is returned.
            var response = DoCreate(sender, item, template, showInNX, ref overwriteExisting);
            if (AfterCreate != null)
            {
                AfterCreate(sender, item, template, showInNX, ref overwriteExisting);
            }
            return response;
        }
        #endregion

        #region do update file attributes
        public static event NXCoreConnectorEventHandler BeforeUpdateFileAttributes;
        public static event NXCoreConnectorEventHandler DoUpdateFileAttributes;
        public static event NXCoreConnectorEventHandler AfterUpdateFileAttributes;
        /// <summary>
        /// Wraps the single item in a list and runs the pipeline. Each stage gets a newly built
        /// args object over the same list. Changes a Before subscriber makes to its args object are
        /// therefore not seen by Do, while changes to the list itself are.
        /// </summary>
        public static void UpdateFileAttributes(object sender, Item item)
        {
            List<Item> items = new List<Item>() { item };
            Message.Log("event called");
            if (DoUpdateFileAttributes == null)
            {
                Message.LogError("File Attribute Update should be executed without an actual handler for Queries");
                throw new EventHandlerNotSetException("DoUpdateFileAttributes has not been initialized");
            }
            if (BeforeUpdateFileAttributes != null)
            {
                BeforeUpdateFileAttributes(sender, new NXCoreConnectorEventArgs(EventType.UpdateFileAttributes, items));
            }
            DoUpdateFileAttributes(sender, new NXCoreConnectorEventArgs(EventType.UpdateFileAttributes, items));
            if (AfterUpdateFileAttributes != null)
            {
                AfterUpdateFileAttributes(sender, new NXCoreConnectorEventArgs(EventType.UpdateFileAttributes, items));
            }
        }
        #endregion

        #region do the show about
        public static event ShowAboutItemsHandler BeforeShowAbout;
        public static event ShowAboutItemsHandler DoShowAbout;
        public static event ShowAboutItemsHandler AfterShowAbout;
        /// <summary>
        /// Shows the about dialog. BeforeShowAbout and AfterShowAbout run only when DoShowAbout is
        /// set; otherwise the method throws before either hook.
        /// </summary>
        public static void ShowAbout(object sender)
        {
            Message.Log("event called");
            if (DoShowAbout == null)
            {
                Message.Log("No ShowAbout Action defined");
                throw new EventHandlerNotSetException("DoShowAboutEventhandler has not been initialized");
            }
            else
            {
                if (BeforeShowAbout != null)
                {
                    BeforeShowAbout(sender);
                }
                DoShowAbout(sender);
                if (AfterShowAbout != null)
                {
                    AfterShowAbout(sender);
                }
            }
        }
        #endregion

        #region do show in NX window - Single Item
        public static event ShowInNXHandler BeforeShowInNX;
        public static event ShowInNXHandler DoShowInNX;
        public static event ShowInNXHandler AfterShowInNX;
        /// <summary>
        /// Convenience overload that wraps one item in an array and always asks for the item to be
        /// displayed in NX.
        /// </summary>
        public static void ShowInNX(object sender, Item item, bool loadWithLinks = false)
        {
            Engine.ShowInNX(sender, new Item[] { item }, true, loadWithLinks);
        }

        /// <summary>
        /// Opens items in NX through the pipeline; every stage receives the same sequence and
        /// flags.
        /// </summary>
        public static void ShowInNX(object sender, IEnumerable<Item> items, bool display_in_nx = true, bool loadWithLinks = false)
        {
            Message.Log("event called");
            if (DoShowInNX == null)
            {
                Message.Log("Error: Could not Open in NX because no Handler was Registered");
                throw new EventHandlerNotSetException("DoShowInNX has not been initialized");
            }
            if (BeforeShowInNX != null)
            {
                BeforeShowInNX(sender, items, display_in_nx, loadWithLinks);
            }
            DoShowInNX(sender, items, display_in_nx, loadWithLinks);
            if (AfterShowInNX != null)
            {
                AfterShowInNX(sender, items, display_in_nx, loadWithLinks);
            }
        }
        #endregion
        #endregion

        #region do download
        public static event DownloadHandler BeforeDownload;
        public static event DownloadHandler DoDownload;
        public static event DownloadHandler AfterDownload;
        /// <summary>
        /// Single-item overload that wraps the item in an array and forwards to the sequence
        /// version.
        /// </summary>
        public static void DownLoad(object sender, Item item, bool showInNX)
        {
            Engine.DownLoad(sender, new Item[] { item }, showInNX);
        }
        /// <summary>
        /// Downloads items through the pipeline and then, if showInNX is true, opens them through
        /// ShowInNX using that method's defaults.
        /// </summary>
        public static void DownLoad(object sender, IEnumerable<Item> items, bool showInNX)
        {
            Message.Log("event called");
            if (DoDownload == null)
            {
                Message.Log("Error: Could not Download because no Handler was Registered");
                throw new EventHandlerNotSetException("DoDownload has not been initialized");
            }
            if (BeforeDownload != null)
            {
                BeforeDownload(sender, items, false);
            }
            DoDownload(sender, items, false);
            if (AfterDownload != null)
            {
                AfterDownload(sender, items, false);
            } 
            if (showInNX)
            {
                // Runs only after all download stages finished without throwing, so a failed
                // download never opens anything.
                ShowInNX(sender, items);
            }
        }

        /// <summary>
        /// Hooks for downloading a whole structure, kept separate from the single-download events.
        /// </summary>
        public static event DownloadHandler BeforeDownloadStructure;
        public static event DownloadHandler DoDownloadStructure;
        public static event DownloadHandler AfterDownloadStructure;
        public static void DownLoadStructure(object sender, Item item, bool showInNX, bool display_in_nx = true, bool loadWithLinks = false)
        {
            Engine.DownLoadStructure(sender, new Item[] { item }, showInNX, display_in_nx, loadWithLinks);
        }
        /// <summary>
        /// Works like DownLoad, but the Do stage is timed with TimeTrace, and all three
        /// structure-download stages receive loadWithLinks.
        /// </summary>
        public static void DownLoadStructure(object sender, IEnumerable<Item> items, bool showInNX, bool display_in_nx = true, bool loadWithLinks = false)
        {
            Message.Log("event called");
            if (DoDownloadStructure == null)
            {
                Message.Log("Error: Could not Download because no Handler was Registered");
                throw new EventHandlerNotSetException("DoDownload has not been initialized");
            }
            if (BeforeDownloadStructure != null)
            {
                BeforeDownloadStructure(sender, items, loadWithLinks);
            }
            using (TimeTrace tTrace = new TimeTrace("TELDEVIA.PDM.NXCoreConnector.Engine.DownLoadStructure", Settings.Instance, true))
            {
                tTrace.Log("before Engine.DoDownloadStructure");
                DoDownloadStructure(sender, items, loadWithLinks);
                tTrace.Log("after Engine.DoDownloadStructure");
            }
            if (AfterDownloadStructure != null)
            {
                AfterDownloadStructure(sender, items, loadWithLinks);
            }

            if (showInNX)
            {
                // display_in_nx is passed on here; loadWithLinks is not, so ShowInNX uses its
                // default for it.
                ShowInNX(sender, items, display_in_nx);
            }
        }
        #endregion

        #region do expand
        /// <summary>
        /// Three expansion modes, each with its own Before, Do and After events; subscribing to one
        /// mode does not affect the others.
        /// </summary>
        public static event NXCoreConnectorEventHandler DoExpandAsSaved;
        public static event NXCoreConnectorEventHandler BeforeExpandAsSaved;
        public static event NXCoreConnectorEventHandler AfterExpandAsSaved;

        public static event NXCoreConnectorEventHandler DoExpandCurrent;
        public static event NXCoreConnectorEventHandler BeforeExpandCurrent;
        public static event NXCoreConnectorEventHandler AfterExpandCurrent;

        public static event NXCoreConnectorEventHandler DoExpandReleased;
        public static event NXCoreConnectorEventHandler BeforeExpandReleased;
        public static event NXCoreConnectorEventHandler AfterExpandReleased;

        /// <summary>
        /// Runs the as-saved expansion pipeline, with one args object shared by all three stages.
        /// </summary>
        public static void ExpandAsSaved(object sender, NXCoreConnectorEventArgs args)
        {
            Message.Log("event called");
            if (DoExpandAsSaved == null)
            {
                Message.LogError("No ExpandAsSaved Action defined");
                throw new EventHandlerNotSetException("DoExpandAsSaved has not been initialized");
            }
            if (BeforeExpandAsSaved != null)
            {
                BeforeExpandAsSaved(sender, args);
            }
            DoExpandAsSaved(sender, args);
            if (AfterExpandAsSaved != null)
            {
                AfterExpandAsSaved(sender, args);
            }
        }

        /// <summary>
        /// Runs the current-expansion pipeline. It throws when DoExpandCurrent has no subscriber.
        /// </summary>
        public static void ExpandCurrent(object sender, NXCoreConnectorEventArgs args)
        {
            Message.Log("event called");
            if (DoExpandCurrent == null)
            {
                Message.LogError("No ExpandAsSaved Action defined");
                throw new EventHandlerNotSetException("DoExpandAsSaved has not been initialized");
            }
            if (BeforeExpandCurrent != null)
            {
                BeforeExpandCurrent(sender, args);
            }
            DoExpandCurrent(sender, args);
            if (AfterExpandCurrent != null)
            {
                AfterExpandCurrent(sender, args);
            }
        }

        /// <summary>
        /// Runs the released-expansion pipeline. It throws when DoExpandReleased has no subscriber.
        /// </summary>
        public static void ExpandReleased(object sender, NXCoreConnectorEventArgs args)
        {
            Message.Log("event called");
            if (DoExpandReleased == null)
            {
                Message.LogError("No ExpandAsSaved Action defined");
                throw new EventHandlerNotSetException("DoExpandAsSaved has not been initialized");
            }
            if (BeforeExpandReleased != null)
            {
                BeforeExpandReleased(sender, args);
            }
            DoExpandReleased(sender, args);
            if (AfterExpandReleased != null)
            {
                AfterExpandReleased(sender, args);
            }
        }
        #endregion

        #region do RelateActiveFileToPart
        public static event NXCoreConnectorEventHandler BeforeRelateActiveFileToPart;
        public static event RelateActivePartHandler DoRelateActiveFileToPart;
        public static event NXCoreConnectorEventHandler AfterRelateActiveFileToPart;

        /// <summary>
        /// Relates the active file to a part. The Do event has its own handler type, while the
        /// hooks use the general one; all three receive the same args.
        /// </summary>
        public static void RelateActiveFileToPart(object sender, NXCoreConnectorRelateActiveFileToPartEventArgs args)
        {
            Message.Log("event called");
            if (DoRelateActiveFileToPart == null)
            {
                Message.Log("No RelateActiveFileToPart Action defined");
                throw new EventHandlerNotSetException("DoRelateActiveFileToPartEventhandler has not been initialized");
            }
            if (BeforeRelateActiveFileToPart != null)
            {
                BeforeRelateActiveFileToPart(sender, args);
            }
            DoRelateActiveFileToPart(sender, args);
            if (AfterRelateActiveFileToPart != null)
            {
                AfterRelateActiveFileToPart(sender, args);
            }
        }
        #endregion

        #region do the Replace
        public static event ReplaceHandler DoReplace;
        public static event NXCoreConnectorEventHandler BeforeReplace;
        public static event NXCoreConnectorEventHandler AfterReplace;

        /// <summary>
        /// Runs the replace pipeline. The replace menu handler does not call it; that handler only
        /// opens the window through OpenReplaceWindow.
        /// </summary>
        public static void Replace(object sender, NXCoreConnectorReplaceEventArgs args)
        {
            Message.Log("event called");
            if (DoReplace == null)
            {
                Message.Log("No Replace Action defined");
                throw new EventHandlerNotSetException("DoReplaceEventhandler has not been initialized");
            }
            if (BeforeReplace != null)
            {
                BeforeReplace(sender, args);
            }
            DoReplace(sender, args);
            if (AfterReplace != null)
            {
                AfterReplace(sender, args);
            }
        }

        /// <summary>
        /// Opens the replace window by invoking DoOpenReplaceWindow between the query window's
        /// Before and After events, which it shares with OpenQueryWindow and
        /// OpenAddComponentWindow.
        /// </summary>
        public static void OpenReplaceWindow(object sender)
        {
            Message.Log("event called");
            if (DoOpenQueryWindow == null)
            {
                Message.Log("QueryWindow should be opend without an actual handler for Queries");
                throw new EventHandlerNotSetException("DoOpenQueryWindow has not been initialized");
            }
            if (BeforeOpenQueryWindow != null)
            {
                BeforeOpenQueryWindow(sender);
            }
            DoOpenReplaceWindow(sender);
            if (AfterOpenQueryWindow != null)
            {
                AfterOpenQueryWindow(sender);
            }
        }
        #endregion

        #region do revise
        public static event NXCoreConnectorEventHandler BeforeRevise;
        public static event NXCoreConnectorEventHandler DoRevise;
        public static event NXCoreConnectorEventHandler AfterRevise;
        /// <summary>
        /// Runs the revise pipeline that the Revise menu handler calls with the filtered selection.
        /// </summary>
        public static void Revise(object sender, NXCoreConnectorEventArgs args)
        {
            Message.Log("event called");
            if (DoRevise == null)
            {
                Message.Log("No Revise Action defined");
                throw new EventHandlerNotSetException("DoReviseEventhandler has not been initialized");
            }
            if (BeforeRevise != null)
            {
                BeforeRevise(sender, args);
            }
            DoRevise(sender, args);
            if (AfterRevise != null)
            {
                AfterRevise(sender, args);
            }
        }
        #endregion

        #region do lock/unlock
        public static event NXCoreConnectorEventHandler BeforeLock;
        public static event NXCoreConnectorEventHandler DoLock;
        public static event NXCoreConnectorEventHandler AfterLock;
        public static event NXCoreConnectorEventHandler BeforeUnlock;
        public static event NXCoreConnectorEventHandler DoUnlock;
        public static event NXCoreConnectorEventHandler AfterUnlock;
        /// <summary>
        /// Runs the lock pipeline; the args carry the filtered selection and the include-sub-files
        /// flag. It throws without writing a log line when DoLock has no subscriber.
        /// </summary>
        public static void Lock(object sender, NXCoreConnectorEventArgs args)
        {
            Message.Log("event called");
            if (DoLock == null)
            {
                throw new EventHandlerNotSetException("DoDeleteEventhandler has not been initialized");
            }
            if (BeforeLock != null)
            {
                BeforeLock(sender, args);
            }
            DoLock(sender, args);
            if (AfterLock != null)
            {
                AfterLock(sender, args);
            }
        }
        /// <summary>
        /// Unlock counterpart of Lock, with the same args shape and the same throw when no Do
        /// subscriber exists.
        /// </summary>
        public static void Unlock(object sender, NXCoreConnectorEventArgs args)
        {
            Message.Log("event called");
            if (DoUnlock == null)
            {
                throw new EventHandlerNotSetException("DoDeleteEventhandler has not been initialized");
            }
            if (BeforeUnlock != null)
            {
                BeforeUnlock(sender, args);
            }
            DoUnlock(sender, args);
            if (AfterUnlock != null)
            {
                AfterUnlock(sender, args);
            }

        }
        #endregion

        #region do set config
        /// <summary>
        /// The configuration-window events reuse the update-window delegate type, and the
        /// configuration events reuse the update delegate type.
        /// </summary>
        public static event OpenUpdateWindowHandler BeforeSetConfigWindow;
        public static event OpenUpdateWindowHandler DoSetConfigWindow;
        public static event OpenUpdateWindowHandler AfterSetConfigWindow;
        public static event UpdateHandler BeforeSetConfig;
        public static event UpdateHandler DoSetConfig;
        public static event UpdateHandler AfterSetConfig;

        /// <summary>
        /// Opens the session configuration window through the pipeline, passing only the sender.
        /// </summary>
        public static void OpenSessionConfigWindow(object sender)
        {
            Message.Log("event called");
            if (DoSetConfigWindow == null)
            {
                Message.LogError("SetConfigWindow should open");
                throw new EventHandlerNotSetException("DoSetSessionConfigWindow has not been initialized");
            }
            if (BeforeSetConfigWindow != null)
            {
                BeforeSetConfigWindow(sender);
            }
            DoSetConfigWindow(sender);
            if (AfterSetConfigWindow != null)
            {
                AfterSetConfigWindow(sender);
            }
        }

        /// <summary>
        /// Applies a session configuration to the given items, with every stage receiving the same
        /// sequence.
        /// </summary>
        public static void SetConfig(object sender, IEnumerable<Item> items)
        {
            Message.Log("event called");
            if (DoSetConfig == null)
            {
                Message.LogError("SetConfigWindow should be executed");
                throw new EventHandlerNotSetException("SetSessionConfigWindow has not been initialized");
            }
            if (BeforeSetConfig != null)
            {
                BeforeSetConfig(sender, items);
            }
            DoSetConfig(sender, items);
            if (AfterSetConfig != null)
            {
                AfterSetConfig(sender, items);
            }
        }
        #endregion

        #region do Set PDM Type
        public static event NXCoreConnectorEventHandler BeforeSetPDMType;
        public static event SetPDMTypeHandler DoSetPDMType;
        public static event NXCoreConnectorEventHandler AfterSetPDMType;

        /// <summary>
        /// Sets a PDM type through the pipeline. The Do event has its own handler type, while the
        /// hooks use the general one.
        /// </summary>
        public static void SetPDMType(object sender, NXCoreConnectorSetPDMTypeEventArgs args)
        {
            Message.Log("event called");
            if (DoSetPDMType == null)
            {
                Message.Log("No Set PDM Type Action defined");
                throw new EventHandlerNotSetException("DoSetPDMType has not been initialized");
            }
            if (BeforeSetPDMType != null)
            {
                BeforeSetPDMType(sender, args);
            }
            DoSetPDMType(sender, args);
            if (AfterSetPDMType != null)
            {
                AfterSetPDMType(sender, args);
            }
        }
        #endregion

        #region do ShowAttributes
        public static event OpenShowAttributesWindowHandler BeforeOpenShowAttributesWindow;
        public static event OpenShowAttributesWindowHandler DoOpenShowAttributesWindow;
        public static event OpenShowAttributesWindowHandler AfterOpenShowAttributesWindow;

        public static event UpdateAttributesHandler BeforeUpdateAttributes;
        public static event UpdateAttributesHandler DoUpdateAttributes;
        public static event UpdateAttributesHandler AfterUpdateAttributes;

        public static event ShowAttributesHandler BeforeShowAttributes;
        public static event ShowAttributesHandler DoShowAttributes;
        public static event ShowAttributesHandler AfterShowAttributes;

        /// <summary>
        /// Opens the attribute window through the pipeline, passing only the sender.
        /// </summary>
        public static void OpenShowAttributesWindow(object sender)
        {
            Message.Log("event called");
            if (DoOpenShowAttributesWindow == null)
            {
                Message.Log("ShowAttributesWindow should be opend without an actual handler for Attributes");
                throw new EventHandlerNotSetException("DoOpenShowAttributesWindow has not been initialized");
            }
            if (BeforeOpenShowAttributesWindow != null)
            {
                BeforeOpenShowAttributesWindow(sender);
            }
            DoOpenShowAttributesWindow(sender);
            if (AfterOpenShowAttributesWindow != null)
            {
                AfterOpenShowAttributesWindow(sender);
            }
        }

        /// <summary>
        /// Shows attributes through the pipeline. Unlike the window method, it writes no "event
        /// called" line.
        /// </summary>
        public static void ShowAttributes(object sender)
        {
            if (DoShowAttributes == null)
            {
                Message.Log("ShowAttributes should be executed without an actual handler for Attributes");
                throw new EventHandlerNotSetException("DoShowAttributes has not been initialized");
            }
            if (BeforeShowAttributes != null)
            {
                BeforeShowAttributes(sender);
            }
            DoShowAttributes(sender);
            if (AfterShowAttributes != null)
            {
                AfterShowAttributes(sender);
            }
        }

        /// <summary>
        /// Updates attributes through the pipeline, with one args object for all stages. A missing
        /// DoUpdateAttributes subscriber throws.
        /// </summary>
        public static void UpdateAttributes(object sender, NXCoreConnectorUpdateAttributeEventArgs args)
        {
            if (DoUpdateAttributes == null)
            {
                Message.Log("ShowAttributes should be executed without an actual handler for Attributes");
                throw new EventHandlerNotSetException("DoShowAttributes has not been initialized");
            }
            if (BeforeUpdateAttributes != null)
            {
                BeforeUpdateAttributes(sender, args);
            }
            DoUpdateAttributes(sender, args);
            if (AfterUpdateAttributes != null)
            {
                AfterUpdateAttributes(sender, args);
            }
        }

        #endregion

        #region do show dyn Dialog

        public static event NXCoreConnectorEventHandler BeforeOpenShowDynDialogWindow;
        public static event NXCoreConnectorEventHandler DoOpenShowDynDialogWindow;
        public static event NXCoreConnectorEventHandler AfterOpenDynDialogWindow;

        /// <summary>
        /// Opens the dynamic dialog window. DynDialogFromServerHandler passes it the args already
        /// used for the server fetch.
        /// </summary>
        public static void OpenShowDynDialogWindow(object sender, NXCoreConnectorEventArgs args)
        {
            Message.Log("event called");
            if (DoOpenShowDynDialogWindow == null)
            {
                Message.Log("ShowDynDialogWindow should be opend without an actual handler for Attributes");
                throw new EventHandlerNotSetException("DoOpenShowDynDialogWindow has not been initialized");
            }
            if (BeforeOpenShowDynDialogWindow != null)
            {
                BeforeOpenShowDynDialogWindow(sender, args);
            }
            DoOpenShowDynDialogWindow(sender, args);
            if (AfterOpenDynDialogWindow != null)
            {
                AfterOpenDynDialogWindow(sender, args);
            }
        }
        #endregion


        #region do Sync Structure To Part
        public static event NXCoreConnectorEventHandler BeforeSyncStructureToPart;
        public static event SyncStructureToPartHandler DoSyncStructureToPart;
        public static event NXCoreConnectorEventHandler AfterSyncStructureToPart;

        /// <summary>
        /// Runs the sync pipeline; the menu handler passes the unfiltered selection.
        /// </summary>
        public static void SyncStructureToPart(object sender, NXCoreConnectorEventArgs args)
        {
            Message.Log("event called");
            if (DoSyncStructureToPart == null)
            {
                Message.Log("No SyncStructureToPart Action defined");
                throw new EventHandlerNotSetException("DoSyncStructureToPartEventhandler has not been initialized");
            }
            if (BeforeSyncStructureToPart != null)
            {
                BeforeSyncStructureToPart(sender, args);
            }
            DoSyncStructureToPart(sender, args);
            if (AfterSyncStructureToPart != null)
            {
                AfterSyncStructureToPart(sender, args);
            }
        }
        #endregion

        #region do Update
        public static event OpenUpdateWindowHandler BeforeOpenUpdateWindow;
        public static event OpenUpdateWindowHandler DoOpenUpdateWindow;
        public static event OpenUpdateWindowHandler AfterOpenUpdateWindow;

        public static event UpdateHandler BeforeUpdate;
        public static event UpdateHandler DoUpdate;
        public static event UpdateHandler AfterUpdate;

        /// <summary>
        /// Opens the update window through the pipeline, passing only the sender.
        /// </summary>
        public static void OpenUpdateWindow(object sender)
        {
            Message.Log("event called");
            if (DoOpenUpdateWindow == null)
            {
                Message.LogError("UpdateWindow should be opend without an actual handler for Queries");
                throw new EventHandlerNotSetException("DoOpenUpdateWindow has not been initialized");
            }
            if (BeforeOpenUpdateWindow != null)
            {
                BeforeOpenUpdateWindow(sender);
            }
            DoOpenUpdateWindow(sender);
            if (AfterOpenUpdateWindow != null)
            {
                AfterOpenUpdateWindow(sender);
            }
        }

        /// <summary>
        /// Applies an update to the given items, with every stage receiving the same sequence.
        /// </summary>
        public static void Update(object sender, IEnumerable<Item> items)
        {
            Message.Log("event called");
            if (DoUpdate == null)
            {
                Message.LogError("Update should be executed without an actual handler for Queries");
                throw new EventHandlerNotSetException("DoUpdate has not been initialized");
            }
            if (BeforeUpdate != null)
            {
                BeforeUpdate(sender, items);
            }
            DoUpdate(sender, items);
            if (AfterUpdate != null)
            {
                AfterUpdate(sender, items);
            }
        }
        #endregion

        #region do login and logout
        public static event LoginHandler BeforeLogin;
        public static event LoginHandler DoLogin;
        public static event LoginHandler AfterLogin;
        public static event OpenLoginWindowHandler BeforeOpenLoginWindow;
        public static event OpenLoginWindowHandler DoOpenLoginWindow;
        public static event OpenLoginWindowHandler AfterOpenLoginWindow;
        public static event NXCoreConnectorEventHandler BeforeLogout;
        public static event NXCoreConnectorEventHandler DoLogout;
        public static event NXCoreConnectorEventHandler AfterLogout;

        /// <summary>
        /// Runs the login pipeline, then sets LoggedIn only when args.SuccessfullyHandled is true
        /// after the After stage. A false or null value leaves LoggedIn unchanged rather than
        /// clearing it. Button sensitivity is not refreshed here.
        /// </summary>
        public static void Login(object sender, NXCoreConnectorLoginEventArgs args)
        {
            Message.Log("event called");
            if (DoLogin == null)
            {
                Message.LogError("No Eventhandler for DoLogin defined");
                throw new EventHandlerNotSetException("Login handler has not been initialized");
            }
            else
            {
                if (BeforeLogin != null)
                {
                    BeforeLogin(sender, args);
                }
                DoLogin(sender, args);
                if (AfterLogin != null)
                {
                    AfterLogin(sender, args);
                }

                // The flag is read only after all three stages, so a value set by a Before or
                // After subscriber also decides the outcome.
                if (args.SuccessfullyHandled == true)
                {
                    LoggedIn = true;
                }
            }
        }
        /// <summary>
        /// Opens the login window through the pipeline; it writes no log line, and it throws when
        /// DoOpenLoginWindow has no subscriber.
        /// </summary>
        public static void OpenLoginWindow(object sender)
        {
            if (DoOpenLoginWindow == null)
            {
                throw new EventHandlerNotSetException("OpenLoginWindow handler has not been initialized");
            }
            if (BeforeOpenLoginWindow != null)
            {
                BeforeOpenLoginWindow(sender);
            }
            DoOpenLoginWindow(sender);
            if (AfterOpenLoginWindow != null)
            {
                AfterOpenLoginWindow(sender);
            }
        }
        /// <summary>
        /// Clears LoggedIn before anything else. The session therefore counts as logged out even
        /// when no DoLogout subscriber exists and an exception follows, or when a hook throws.
        /// </summary>
        public static void Logout(object sender, NXCoreConnectorEventArgs args)
        {
            LoggedIn = false;
            if (DoLogout == null)
            {
                throw new EventHandlerNotSetException("Logout handler has not been initialized");
            }
            else
            {
                if (BeforeLogout != null)
                {
                    BeforeLogout(sender, args);
                }
                DoLogout(sender, args);
                if (AfterLogout != null)
                {
                    AfterLogout(sender, args);
                }
            }
        }
        #endregion

        #region do the OpenQueryWindow
        /// <summary>
        /// The query window's Before and After events also wrap the replace and add-component
        /// windows; only the Do events differ between the three.
        /// </summary>
        public static event OpenQueryWindowHandler BeforeOpenQueryWindow;
        public static event OpenQueryWindowHandler DoOpenQueryWindow;
        public static event OpenQueryWindowHandler DoOpenReplaceWindow;
        public static event OpenQueryWindowHandler DoOpenAddComponentWindow;
        public static event OpenQueryWindowHandler AfterOpenQueryWindow;
        /// <summary>
        /// Opens the query window; QueryButtonHandler calls it after the license check.
        /// </summary>
        public static void OpenQueryWindow(object sender)
        {
            Message.Log("event called");
            if (DoOpenQueryWindow == null)
            {
                Message.Log("QueryWindow should be opend without an actual handler for Queries");
                throw new EventHandlerNotSetException("DoOpenQueryWindow has not been initialized");
            }
            if (BeforeOpenQueryWindow != null)
            {
                BeforeOpenQueryWindow(sender);
            }
            DoOpenQueryWindow(sender);
            if (AfterOpenQueryWindow != null)
            {
                AfterOpenQueryWindow(sender);
            }
        }
        #endregion

        #region do the query
        public static event QueryHandler BeforeQuery;
        public static event QueryHandler DoQuery;
        public static event QueryHandler AfterQuery;
        /// <summary>
        /// Runs the query pipeline with only a sender. It writes no log line before the handler
        /// check.
        /// </summary>
        public static void Query(object sender)
        {
            if (DoQuery == null)
            {
                Message.Log("Query should be executed without an actual handler for Queries");
                throw new EventHandlerNotSetException("DoQuery has not been initialized");
            }
            if (BeforeQuery != null)
            {
                BeforeQuery(sender);
            }
            DoQuery(sender);
            if (AfterQuery != null)
            {
                AfterQuery(sender);
            }
        }
        #endregion

        #region OpenUpdateStructureToParent
        public static event OpenUpdateStructureRelationWindowHandler BeforeOpenUpdateStructureRelationWindow;
        public static event OpenUpdateStructureRelationWindowHandler DoOpenUpdateStructureRelationWindow;
        public static event OpenUpdateStructureRelationWindowHandler AfterOpenUpdateStructureRelationWindow;

        public static event NXCoreConnectorEventHandler BeforeUpdateStructureRelation;
        public static event UpdateStructureRelationHandler DoUpdateStructureRelation;
        public static event NXCoreConnectorEventHandler AfterUpdateStructureRelation;

        /// <summary>
        /// Opens the window for updating a structure relation, with one args object shared by all
        /// stages.
        /// </summary>
        public static void OpenUpdateStructureRleationWindow(object sender, NXCoreConnectorEventArgs args)
        {
            Message.Log("event called");
            if (DoOpenUpdateStructureRelationWindow == null)
            {
                Message.LogError("UpdateWindow should be opend without an actual handler for Queries");
                throw new EventHandlerNotSetException("DoOpenUpdateStructureRelationWindow has not been initialized");
            }
            if (BeforeOpenUpdateStructureRelationWindow != null)
            {
                BeforeOpenUpdateStructureRelationWindow(sender, args);
            }
            DoOpenUpdateStructureRelationWindow(sender, args);
            if (AfterOpenUpdateStructureRelationWindow != null)
            {
                AfterOpenUpdateStructureRelationWindow(sender, args);
            }
        }

        /// <summary>
        /// Updates a structure relation. The Do event has its own handler type, while the hooks use
        /// the general one.
        /// </summary>
        public static void UpdateStructureRelation(object sender, NXCoreConnectorUpdateRelationEventArgs args)
        {
            Message.Log("event called");
            if (DoUpdateStructureRelation == null)
            {
                Message.Log("No UpdateStructureRelation Action defined");
                throw new EventHandlerNotSetException("DoUpdateStructureRelationEventhandler has not been initialized");
            }
            if (BeforeUpdateStructureRelation != null)
            {
                BeforeUpdateStructureRelation(sender, args);
            }
            DoUpdateStructureRelation(sender, args);
            if (AfterUpdateStructureRelation != null)
            {
                AfterUpdateStructureRelation(sender, args);
            }
        }
        #endregion
    }
}
