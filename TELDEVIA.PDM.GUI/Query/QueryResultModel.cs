/*
 * Supplies the query window's tree. The root node lists PdmObjects, and each deeper node's
 * children come from the relations of its tagged object. Left-to-right expansion follows right
 * relations of three classes; right-to-left follows left relations of the Family class.
 * HasChildren runs the same lookup.
 */
using System.Collections.Generic;
using System.Linq;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.GUI.Controls.Tree;

namespace TELDEVIA.PDM.GUI
{
    /// <summary>
    /// Tree model of the query window: the found objects, below them what their expansion brought into the graph
    /// </summary>
    public class QueryResultModel : ITreeModel
    {
        #region private members
        // "" is the structure class of the settings (CAD structure or Part BOM)
        private static readonly string[] childRelationClasses = { "", "Part BOM", "Part CAD" };
        private const string familyRelationClass = "/CAD Structure/Family";
        #endregion

        public List<IPdmObj> PdmObjects { get; } = new List<IPdmObj>();

        public void Remove(Item item)
        {
            Remove(item.OBID);
        }

        public void Remove(string obid)
        {
            // Removes every object with that key, so duplicates go as well.
            PdmObjects.RemoveAll(obj => obj.GetKey() == obid);
        }

        public IEnumerable<IPdmObj> GetChildren(TreeNode parent)
        {
            // A node without a Tag is the root.
            if (parent.Tag == null)
            {
                return PdmObjects;
            }
            // Keyed by relation key: the same relation found through two classes appears once,
            // while two relations to one object give two children.
            Dictionary<string, IPdmObj> children = new Dictionary<string, IPdmObj>();
            if (parent.ExpandLeftToRight)
            {
                foreach (string relationClass in childRelationClasses)
                {
                    foreach (IPdmRel rel in parent.Tag.GetRightRelations(relationClass, parent.ExpandedAs))
                    {
                        children[rel.GetKey()] = rel.GetRightObject(parent.ExpandedAs);
                    }
                }
            }
            else
            {
                foreach (IPdmRel rel in parent.Tag.GetLeftRelations(familyRelationClass, parent.ExpandedAs))
                {
                    children[rel.GetKey()] = rel.GetLeftObject();
                }
            }
            // Objects that came back null are dropped. HasChildren builds this full list just to
            // test whether it is empty.
            return children.Values.Where(obj => obj != null).ToList();
        }

        public bool HasChildren(TreeNode parent)
        {
            return GetChildren(parent).Any();
        }
    }
}
