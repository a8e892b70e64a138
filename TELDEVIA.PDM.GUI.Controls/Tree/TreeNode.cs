/*
 * Represents one node of the tree shown by TreeList and keeps the flat row list in step with its
 * expansion state. Children are built from the model on first need and cached until UpdateFromItem
 * drops them; expanding inserts the visible descendants right below the node, collapsing removes
 * them. Nested nodes keep their own expansion flag, so collapsing and re-expanding a parent brings
 * back the expanded sub-levels.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using TELDEVIA.PDM.DataStore;

namespace TELDEVIA.PDM.GUI.Controls.Tree
{
    /// <summary>
    /// One row of a TreeList: a PDM object, its parent node and its children as the model gives them
    /// </summary>
    public class TreeNode : INotifyPropertyChanged
    {
        #region private members
        private readonly TreeList tree;
        private List<TreeNode> children;
        private bool isExpanded;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        internal TreeNode(TreeList tree, TreeNode parent, IPdmObj tag)
        {
            this.tree = tree;
            Parent = parent;
            Tag = tag;
        }

        public IPdmObj Tag { get; private set; }

        public TreeNode Parent { get; private set; }

        private int Level
        {
            // The invisible root is level -1, so model roots are level 0 and unindented, their
            // children indented 16 pixels, and so on.
            get { return Parent == null ? -1 : Parent.Level + 1; }
        }

        public Thickness Indent
        {
            get { return new Thickness(Level * 16, 0, 0, 0); }
        }

        /// <summary>
        /// false: the children are the objects on the left side of the relations (e.g. family members)
        /// </summary>
        public bool ExpandLeftToRight { get; set; } = true;

        public ExpandMode ExpandedAs { get; set; } = ExpandMode.NONE;

        public bool HasChildren
        {
            get { return tree.Model != null && tree.Model.HasChildren(this); }
        }

        private IEnumerable<TreeNode> Children
        {
            get
            {
                if (children == null)
                {
                    // Cached: the model is asked once per node until UpdateFromItem clears the
                    // cache; with no model the node has no children.
                    children = tree.Model == null ? new List<TreeNode>() :
                        tree.Model.GetChildren(this).Select(obj => new TreeNode(tree, this, obj)).ToList();
                }
                return children;
            }
        }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                if (value == isExpanded)
                {
                    return;
                }
                if (value)
                {
                    // For the invisible root IndexOf gives -1, so its children are inserted from
                    // index 0.
                    int index = tree.RowList.IndexOf(this) + 1;
                    isExpanded = true;
                    // Children of expanded children are inserted too, depth-first, directly after
                    // this node.
                    foreach (TreeNode node in VisibleDescendants())
                    {
                        tree.RowList.Insert(index++, node);
                    }
                }
                else
                {
                    foreach (TreeNode node in VisibleDescendants())
                    {
                        // The children keep their own IsExpanded, so their descendants come back
                        // on the next expansion.
                        tree.RowList.Remove(node);
                    }
                    isExpanded = false;
                }
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        /// <summary>
        /// Takes the (re-read) object and shows its children anew, as ExpandedAs and ExpandLeftToRight say
        /// </summary>
        public void UpdateFromItem(IPdmObj obj)
        {
            // Collapsing first removes the rows of the old children before the cache is dropped;
            // expanding afterwards re-reads the children from the model as new nodes, so the node
            // ends up expanded even if it was collapsed before.
            IsExpanded = false;
            children = null;
            if (Tag != obj)
            {
                Tag = obj;
                int index = tree.RowList.IndexOf(this);
                if (index >= 0)
                {
                    // Assigning the node to its own slot raises a Replace change, so TreeList
                    // prepares the row again with the new Tag.
                    tree.RowList[index] = this;
                }
            }
            IsExpanded = true;
            // A null property name tells bindings that all properties may have changed.
            OnPropertyChanged(null);
        }

        private IEnumerable<TreeNode> VisibleDescendants()
        {
            foreach (TreeNode child in Children)
            {
                yield return child;
                if (child.IsExpanded)
                {
                    foreach (TreeNode node in child.VisibleDescendants())
                    {
                        yield return node;
                    }
                }
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
