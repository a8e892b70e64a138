/*
 * Shows the workbench's modal message boxes under one fixed caption. Errors are also written to
 * the log, both as a text line and as the exception itself, and a MyException gets a warning icon
 * instead of an error icon. A yes/no question returns true only for Yes.
 */
using System;
using System.Windows;
using TELDEVIA.PDM.DataStore;

namespace TELDEVIA.PDM.GUI
{
    /// <summary>
    /// Message boxes of the workbench; usable from any thread, also before any window exists
    /// </summary>
    public static class MessageWindow
    {
        #region private members
        private const string Caption = "TELDEVIA PDM Workbench";
        #endregion

        public static void ShowErrorWindow(Exception e, string text = "")
        {
            Message.Log("MessageWindow.ShowErrorWindow -> " + text + e.Message);
            Message.Log(e);
            MessageBox.Show(text + e.Message, Caption, MessageBoxButton.OK, e is MyException ? MessageBoxImage.Warning : MessageBoxImage.Error);
        }

        public static void ShowMessageBox(string msg)
        {
            MessageBox.Show(msg, Caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static bool ShowQuestionBox(string question)
        {
            return MessageBox.Show(question, Caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }
    }
}
