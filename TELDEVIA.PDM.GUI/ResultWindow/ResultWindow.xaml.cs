/*
 * Shows a list of Result rows in a window that OK, Return or Escape closes. Both constructors go
 * through Setup, which copies each row into Results before InitializeComponent runs. The
 * single-message constructor wraps its arguments in a one-row list, with an empty item number by
 * default.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace TELDEVIA.PDM.GUI
{
    /// <summary>
    /// Interaktionslogik für ResultWindow.xaml
    /// </summary>
    public partial class ResultWindow : Window
    {
        private List<Result> resultItems = new List<Result>();

        public ResultWindow(string message, Result.ResultValue msgType, string itemNumber = "")
        {
            List<Result> results = new List<Result>();
            results.Add(new Result { ItemNumber = itemNumber, ResValue = msgType, Description = message });
            Setup(results);
        }

        public ResultWindow(List<Result> results)
        {
            Setup(results);
        }

        private void Setup(List<Result> results)
        {
            try
            {
                GUI.Common.SetParent(this);

                foreach (Result r in results)
                {
                    // Copies each row into new objects, so later changes to the caller's list or
                    // its items don't reach the window.
                    Results.Add(new Result { ItemNumber = r.ItemNumber, ResValue = r.ResValue, Description = r.Description });
                }

                InitializeComponent();
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex);
                // The window is still shown after the setup error is reported.
                Show();
            }
        }

        public List<Result> Results { get => resultItems; set => resultItems = value; }

        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            // The single | evaluates both comparisons, then ors them like ||.
            if (e.Key == Key.Return | e.Key == Key.Escape)
                Close();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
