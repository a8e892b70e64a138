using System.Windows;
using System.Windows.Controls;

namespace TELDEVIA.PDM.GUI.Controls.Tree
{
    /// <summary>
    /// Indented expand/collapse toggle of a TreeList row (template in Themes/Generic.xaml)
    /// </summary>
    public class RowExpander : Control
    {
        static RowExpander()
        {
            // Without this override the control keeps Control's default style and its template
            // from Themes/Generic.xaml is never applied.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RowExpander), new FrameworkPropertyMetadata(typeof(RowExpander)));
        }
    }
}
