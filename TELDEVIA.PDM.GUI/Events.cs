/*
 * Connects the engine's events to GUI handlers that open windows through one shared Toolbar
 * instance. Register subscribes every handler, so it has to run before these events fire; under C#
 * event rules, a second call would subscribe each handler a second time. Results from lock,
 * unlock, promote, revise, delete and related actions become Result rows and appear in a result
 * window on its own STA thread. CheckCreate asks the user before an existing CAD file is
 * overwritten, and a successful logout resets the toolbar.
 */
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.NXCoreConnector;
using System.Threading;
using TELDEVIA.PDM.BL;
using System.Collections.Generic;
using System.Windows.Input;

namespace TELDEVIA.PDM.GUI
{
    public static class Events
    {
        #region private members
        /// <summary>
        /// Every handler uses this one Toolbar, including the handlers that run on the separate
        /// result-window threads.
        /// </summary>
        private static Toolbar toolbar = new Toolbar();
        #endregion

        public static void Register()
        {
            Message.Log("Registering OpenLoginWindow");
            Engine.DoOpenLoginWindow += OpenLoginWindow;

            Message.Log("Registering OpenQueryWindow");
            Engine.DoOpenQueryWindow += OpenQueryWindow;

            Message.Log("Registering OpenReplaceWindow");
            Engine.DoOpenReplaceWindow += OpenReplaceWindow;

            Message.Log("Registering OpenAddComponentWindow");
            Engine.DoOpenAddComponentWindow += OpenAddComponentWindow;

            Message.Log("Registering OpenShowAttributesWindow");
            Engine.DoOpenShowAttributesWindow += OpenShowAttributesWindow;

            Message.Log("Registering OpenCreateWindow");
            Engine.DoOpenCreateWindow += OpenCreateWindow;

            Message.Log("Registering OpenUpdateWindow");
            Engine.DoOpenUpdateWindow += OpenUpdateWindow;

            Message.Log("Registering SetSessionCionfigWindow");
            Engine.DoSetConfigWindow += SetConfigWindow;

            // This subscription comes before the ShowResults log line, so no log entry names it.
            Engine.AfterSyncStructureToPart += ShowResult;

            Message.Log("Registering OpenAboutWindow");
            Engine.DoShowAbout += OpenAboutWindow;

            Message.Log("Registering ShowResults");
            Engine.AfterLock += ShowResult;
            Engine.AfterUnlock += ShowResult;
            Engine.AfterPromote += ShowResult;
            Engine.AfterRevise += ShowResult;
            Engine.AfterDelete += ShowResult;
            Engine.AfterDeleteNewestVersion += ShowResult;
            Engine.AfterRelateActiveFileToPart += ShowResult;

            Message.Log("Registering CheckCreate");
            Engine.BeforeCreate += CheckCreate;

            Message.Log("Registering ResetGUIonLogout");
            Engine.AfterLogout += ResetGUIOnLogout;

            Engine.DoOpenShowDynDialogWindow += OpenDynDialogWindow;

            Message.Log("Registering OpenDynDialogWindow");

            Engine.DoNXPartClosed += NxPartClosed;

            Message.Log("Registering NxPartClosed Event");

        }

        /// <summary>
        /// Builds one Result per engine EventResult. Success maps to OK and failure to Error. The
        /// four listed message keys (already locked, locked by user, already released, to lock)
        /// then become Information whatever the success flag. For example, a failed lock with
        /// FileIsAlreadyLocked shows in blue, not red.
        /// </summary>
        public static void ShowResult(object sender, NXCoreConnectorEventArgs args)
        {
            List<Result> results = new List<Result>();

            foreach (EventResult res in args.Results)
            {
                Result r = new Result { ItemNumber = res.ItemNumber, ResValue = res.Success ? Result.ResultValue.OK : Result.ResultValue.Error, Description = res.Message };
                switch (res.UserMessageKey)
                {
                    case DataStore.Settings.UserMsgKey.FileIsAlreadyLocked:
                    case DataStore.Settings.UserMsgKey.FileIsAlreadyLockedByUser:
                    case DataStore.Settings.UserMsgKey.FileIsAlreadyReleased:
                    case DataStore.Settings.UserMsgKey.FileToLock:
                        r.ResValue = Result.ResultValue.Information;
                        break;
                }
                results.Add(r);
            }

            // Clears any override cursor left by the caller, such as a wait cursor, before the
            // window appears.
            Mouse.OverrideCursor = null;
            
            // Each call starts a new thread set to STA, which a WPF window needs. The list is
            // passed as the thread argument and cast back in OpenResultWindowInThread.
            Thread thread = new Thread(OpenResultWindowInThread) { Name = "ShowResultWindow" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(results);
        }

        private static void OpenResultWindowInThread(object obj)
        {
            toolbar.ShowResultWindow((List<Result>)obj);
        }

        static void OpenQueryWindow(object sender)
        {
            toolbar.ShowQueryWindow();
        }

        static void OpenReplaceWindow(object sender)
        {
            toolbar.ShowReplaceWindow();
        }

        static void OpenAddComponentWindow(object sender)
        {

            toolbar.ShowAddComponentWindow();

        }

        static void OpenLoginWindow(object sender)
        {
                toolbar.ShowLoginWindow();
        }

        /// <summary>
        /// Sets SuccessfullyHandled on the shared args once ShowCreateWindow has returned.
        /// </summary>
        static void OpenCreateWindow(object sender, NXCoreConnectorEventArgs args)
        {
            toolbar.ShowCreateWindow();   
            args.SuccessfullyHandled = true;
        }

        static void OpenShowAttributesWindow(object sender)
        {
            toolbar.ShowAttributesWindow();


        }

        static void OpenDynDialogWindow(object sender, NXCoreConnectorEventArgs args)
        {

            toolbar.ShowDynDialogWindow(args);

        }
         static void OpenUpdateWindow(object sender)
         {
            toolbar.ShowUpdateWindow();
         }

        static void SetConfigWindow(object sender)
        {
            toolbar.ShowSetConfigWindow();
        }

        static void OpenAboutWindow(object sender)
        {
                toolbar.ShowAboutWindow();
        }

        static void NxPartClosed(object sender, NXCoreConnectorPartClosedEventArgs args)
        {
            toolbar.NXPartClosed(args.ClosedPart);
        }


        /// <summary>
        /// Runs before a create. If the item's native file already exists and the item is a CAD
        /// document, a modal Yes/No StatusWindow asks whether to overwrite it. Otherwise
        /// overwriteExisting keeps the caller's value. Returns null on both paths.
        /// </summary>
        static DataStore.Response CheckCreate(object sender, DataStore.Item item, string template, bool showInNX, ref bool overwriteExisting)
        {
            if (item.NativeFileInfo.Exists && item.IsCADDocument())
            {
                List<ButtonTemplate> buttons = new List<ButtonTemplate>();
                buttons.Add(new ButtonTemplate { Identifier = "Yes", IsDefault = true });
                buttons.Add(new ButtonTemplate { Identifier = "No", IsCancel = true });
                StatusWindow dlg = new StatusWindow(new List<System.Tuple<string, string>>() { new System.Tuple<string, string>(item.ItemNumber, "File already exists in exchange map, overwrite existing?") }, buttons);
                // Only the Yes button, the default, has a handler that sets DialogResult to true.
                // No is the cancel button and closing the window gives no result, so
                // GetValueOrDefault gives false for both.
                overwriteExisting = dlg.ShowDialog().GetValueOrDefault();
            }
            return null;
        }

        static void ResetGUIOnLogout(object sender, NXCoreConnectorEventArgs args)
        {
            // SuccessfullyHandled is nullable and null counts as false, so the toolbar is reset
            // only after a logout that is marked handled.
            if (args.SuccessfullyHandled.GetValueOrDefault())
            {
                toolbar.Reset();
            }
        }
    }
}
