/*
 * Shows a hierarchical ITreeModel in a flat ListView: rows is the ItemsSource and holds the
 * TreeNodes of the visible rows in display order, while each TreeNode inserts or removes its
 * descendants in RowList when it is expanded or collapsed. Each row gets a TreeListItem container
 * that carries the node, and the row content is the node's PDM object.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TELDEVIA.PDM.GUI.Controls.Tree
{
    /// <summary>
    /// ListView that shows the nodes of an ITreeModel as indented, expandable rows
    /// </summary>
    public class TreeList : ListView
    {
        #region private members
        private ITreeModel model;
        private readonly ObservableCollection<TreeNode> rows = new ObservableCollection<TreeNode>();
        #endregion

        public TreeList()
        {
            SelectionMode = SelectionMode.Extended;
            ItemsSource = rows;
        }

        /// <summary>
        /// Setting the model (also the same one again) rebuilds all rows
        /// </summary>
        public ITreeModel Model
        {
            get { return model; }
            set
            {
                model = value;
                rows.Clear();
                // An invisible root without parent or object is expanded so its children, the
                // model's roots, fill the emptied list; the root itself never becomes a row.
                new TreeNode(this, null, null).IsExpanded = true;
            }
        }

        public IEnumerable<TreeNode> Rows
        {
            get { return rows; }
        }

        internal ObservableCollection<TreeNode> RowList
        {
            get { return rows; }
        }

        public TreeNode SelectedNode
        {
            get { return SelectedItem as TreeNode; }
        }

        public List<TreeNode> SelectedNodes
        {
            get { return SelectedItems.OfType<TreeNode>().ToList(); }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TreeListItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is TreeListItem;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            TreeNode node = item as TreeNode;
            if (element is TreeListItem treeListItem && node != null)
            {
                treeListItem.Node = node;
                // The base gets the PDM object as the item, so the row content and its bindings
                // see the object, while SelectedItem still yields TreeNodes from ItemsSource.
                base.PrepareContainerForItemOverride(element, node.Tag);
            }
            else
            {
                base.PrepareContainerForItemOverride(element, item);
            }
        }
    }
}
