using System.Collections.Generic;
using TELDEVIA.PDM.DataStore;

namespace TELDEVIA.PDM.GUI.Controls.Tree
{
    /// <summary>
    /// Delivers the rows of a TreeList: the roots for the invisible root node, else the children of a node
    /// </summary>
    public interface ITreeModel
    {
        /// <summary>
        /// For the invisible root node both Parent and Tag are null; the roots come back as its
        /// children.
        /// </summary>
        IEnumerable<IPdmObj> GetChildren(TreeNode parent);
        bool HasChildren(TreeNode parent);
    }
}
