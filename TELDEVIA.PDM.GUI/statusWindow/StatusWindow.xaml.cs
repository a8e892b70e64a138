/*
 * Shows a list of item/message pairs, with buttons built from ButtonTemplates. Each template
 * becomes a Button labelled with its Identifier. Only default buttons get a click handler, which
 * sets DialogResult to true and closes a modal dialog. A cancel button closes it through WPF's
 * IsCancel, giving a false result. The pairs go into Statuslist, and the window is its own data
 * context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TELDEVIA.PDM.GUI
{
    /// <summary>
    /// Interaction logic for StatusWindow.xaml
    /// </summary>
    public partial class StatusWindow : Window
    {
        private readonly ArrayList statuslist = new ArrayList();
        public ArrayList Statuslist
        {
            get { return statuslist; }
        }
        public StatusWindow(List<System.Tuple<string, string>> results, IEnumerable<ButtonTemplate> buttons)
        {
            try
            {
                InitializeComponent();
                
                foreach (ButtonTemplate bt in buttons)
                {
                    Button newButton = new Button
                    {
                        Content = string.Format("{0}",bt.Identifier),
                        IsCancel = bt.IsCancel.GetValueOrDefault(),
                        IsDefault = bt.IsDefault.GetValueOrDefault()
                    };
                    if (bt.IsDefault.GetValueOrDefault())
                    {
                        newButton.Click += OkButton;
                    }
                    Buttons.Children.Add(newButton);
                }
                
                // The window binds to itself, so XAML bindings can reach Statuslist.
                DataContext = this;

                statuslist.AddRange(results);
            }
            catch (Exception ex)
            {
                MessageWindow.ShowErrorWindow(ex);
                // After the error is reported, the window is shown modelessly.
                this.Show();
            }
        }
        private void OkButton(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
