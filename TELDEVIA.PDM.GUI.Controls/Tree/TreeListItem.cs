using System.Windows;
using System.Windows.Controls;

namespace TELDEVIA.PDM.GUI.Controls.Tree
{
    /// <summary>
    /// Row container of a TreeList; the row content is the PDM object, the node gives level and expansion
    /// </summary>
    public class TreeListItem : ListViewItem
    {
        public static readonly DependencyProperty NodeProperty =
            DependencyProperty.Register(nameof(Node), typeof(TreeNode), typeof(TreeListItem));

        public TreeNode Node
        {
            get { return (TreeNode)GetValue(NodeProperty); }
            // Set only by TreeList when it prepares the container; a dependency property, so
            // templates can bind to the node's Indent and IsExpanded.
            internal set { SetValue(NodeProperty, value); }
        }
    }
}
