/*
 * Presents an NX component through the cache's instance-node and occurrence-node interfaces by
 * wrapping an IComponent. The instance node passes key, validity and transformation matrix to the
 * component, and takes its name from the component's sub-file id string. The occurrence node
 * passes the same basics through and builds structure on request: parents and children are wrapped
 * in new occurrence nodes on each call, and children are grouped by display name. A recursive walk
 * collects one node per name. Neither class keeps state beyond the wrapped component, so each
 * query reads from it.
 */
namespace TELDEVIA.PDM.NXCoreConnector.CadInfoCache;

using System.Collections.Generic;
using System.Linq;
using TELDEVIA.PDM.DataStore;

/// <summary>
/// Instance view of a component; its name is the sub-file id string, not the component's GetName.
/// </summary>
public class OriginalCadInstanceNode : IBaseCadInfo, ICadInstanceNode
{
    private readonly IComponent _origCompItf;

    public OriginalCadInstanceNode(IComponent componentItf)
    {
        _origCompItf = componentItf;

        return;
    }

    #region IBaseCadInfo

    public string GetInternalKey(bool alwaysRetrieveCurrentValue = false)
    {
        return _origCompItf.GetInternalKey(alwaysRetrieveCurrentValue);
    }

    public string GetName(bool alwaysRetrieveCurrentValue = false)
    {
        return _origCompItf.GetSubFileIdString(alwaysRetrieveCurrentValue);
    }

    public void UpdateCachedName(string name, bool updateCorrespondingLinkToPDM = false)
    {
        // Renaming an instance is rejected on every call, so callers must not route instance
        // renames through this node.
        throw new PwbException("OriginalCadInstanceNode.UpdateCachedName -> ('" + name + "'): instance name cannot be set!");
    }

    public string InternalInfoToString(bool includeDirectLinks = false, bool alwaysRetrieveCurrentValue = false)
    {
        return _origCompItf.InternalInfoToString(includeDirectLinks, alwaysRetrieveCurrentValue);
    }

    public bool IsValid()
    {
        return _origCompItf.IsValid();
    }

    #endregion

    #region ICadInstanceNode

    public void SetTrafoMatrix(TransformationMatrix trafoMatrix)
    {
        _origCompItf.SetTrafoMatrix(trafoMatrix);

        return;
    }

    public TransformationMatrix GetTrafoMatrix(bool alwaysRetrieveCurrentValue = false)
    {
        return _origCompItf.GetTrafoMatrix(alwaysRetrieveCurrentValue);
    }

    #endregion

    // other public functions

    public IComponent GetNxComponentItf()
    {
        return _origCompItf;
    }

    public bool HasValidID()
    {
        // Returns false only when the sub-file id string begins with "invalid"; the id is read
        // with the default retrieval flag.
        return (_origCompItf.GetSubFileIdString().StartsWith("invalid")) ? false : true;
    }
}

public class OriginalCadOccurrenceNode : IBaseCadInfo, ICadOccurrenceNode
{
    private readonly IComponent _origCompItf;

    public OriginalCadOccurrenceNode(IComponent componentItf)
    {
        _origCompItf = componentItf;

        return;
    }

    #region IBaseCadInfo

    public string GetInternalKey(bool alwaysRetrieveCurrentValue = false)
    {
        return _origCompItf.GetInternalKey(alwaysRetrieveCurrentValue);
    }

    public string GetName(bool alwaysRetrieveCurrentValue = false)
    {
        return _origCompItf.GetName(alwaysRetrieveCurrentValue);
    }

    public void UpdateCachedName(string name, bool updateCorrespondingLinkToPDM = false)
    {
        _origCompItf.UpdateCachedName(name, updateCorrespondingLinkToPDM);

        return;
    }

    public string InternalInfoToString(bool includeDirectLinks = false, bool alwaysRetrieveCurrentValue = false)
    {
        // The full dump is built only at verbose trace level; otherwise a single space is
        // returned, so callers always get a non-null string.
        if (Settings.Instance.TraceLevel.TraceVerbose)
        {
            #region PDM structure

            string name = GetName();
            var result = new System.Text.StringBuilder();

            result.Append("\nCAD ('" + name + "'):" + _origCompItf.InternalInfoToString(includeDirectLinks, alwaysRetrieveCurrentValue));

            // Children are read once here; their outer keys, the children's display names, drive
            // the relation lookups below.
            Dictionary<string, Dictionary<string, ICadOccurrenceNode>> currentChildren = GetDirectChildNodes();

            result.Append("\nPDM:");

            var pdmlinkContainer = CadPdmLinkContainerFactory.GetCadPdmLinkContainer(false);
            // The PDM object is looked up by this node's name under "/CAD"; when it is missing,
            // "<null>" is printed and no relations are listed.
            IPdmObj pdmCad = pdmlinkContainer.GetPdmObject(name, "/CAD");
            string cadString = (pdmCad != null) ? pdmCad.ToString(false) : "<null>";

            result.Append(cadString + "\n");

            if (pdmCad != null)
            {
                foreach (string currChildName in currentChildren.Keys)
                {
                    IPdmRel currChildRel = null;

                    // The relation type queried depends on the BOM-part setting: "Part BOM" when
                    // it is set, "Structure" otherwise.
                    if (Settings.Instance.UseBomPartStructure)
                    {
                        currChildRel = pdmlinkContainer.GetPdmRelation(name, currChildName, "Part BOM");
                    }
                    else
                    {
                        currChildRel = pdmlinkContainer.GetPdmRelation(name, currChildName, "Structure");
                    }

                    string pdmChildRel = (currChildRel != null) ? currChildRel.ToString(true, true) : "<null>";

                    result.Append("\t'" + currChildName + "' -> '" + pdmChildRel + "'\n");
                }
            }

            #endregion

            return result.ToString();
        }
        else
        {
            return " ";
        }
    }

    public bool IsValid()
    {
        return _origCompItf.IsValid();
    }

    #endregion

    public bool IsAssembly(bool alwaysRetrieveCurrentValue = false)
    {
        // Builds the whole wrapped child dictionary just to test for at least one child component.
        return GetDirectChildNodes(alwaysRetrieveCurrentValue).Count > 0;
    }

    /// <summary>
    /// This function can return null if this is the root node!
    /// </summary>
    /// <returns></returns>
    public ICadOccurrenceNode GetParentNode(bool alwaysRetrieveCurrentValue = false)
    {
        IComponent compItf = _origCompItf.GetParentComponent(alwaysRetrieveCurrentValue);

        if (compItf != null)
        {
            // A new wrapper is created on every call, so two calls never return the same object
            // instance.
            return new OriginalCadOccurrenceNode(compItf);
        }
        else
        {
            return null; // root node
        }
    }

    public Dictionary<string, Dictionary<string, ICadOccurrenceNode>> GetDirectChildNodes(bool alwaysRetrieveCurrentValue = false)
    {
        return ComponentDictToOccurrenceDict(_origCompItf.GetChildComponents(alwaysRetrieveCurrentValue));
    }

    /// <summary>
    /// Returns all child nodes and also child nodes of child nodes etc. but every component has a unique reference name! No duplicates!
    /// </summary>
    /// <returns></returns>
    public Dictionary<string, ICadOccurrenceNode> GetAllNodesInStructureOnePerReference(bool alwaysRetrieveCurrentValue = false)
    {
        var resultDict = new Dictionary<string, ICadOccurrenceNode>();

        GetAllChildNodesOnePerReference(this, resultDict, alwaysRetrieveCurrentValue);

        return resultDict;
    }

    private void GetAllChildNodesOnePerReference(ICadOccurrenceNode occurrenceNode, Dictionary<string, ICadOccurrenceNode> resultDict, bool alwaysRetrieveCurrentValue = false)
    {
        // The name-keyed dictionary doubles as the visited set: a name already present is neither
        // re-added nor descended, which also ends any cycle. For example, with root A holding B
        // twice and C, and B holding C, the walk adds A, then B, then C under B, and skips C at
        // the top level.
        if (!resultDict.ContainsKey(occurrenceNode.GetName()))
        {
            resultDict.Add(occurrenceNode.GetName(), occurrenceNode);

            var directChildNodes = occurrenceNode.GetDirectChildNodes(alwaysRetrieveCurrentValue);

            foreach (var refChildNodesOfSameRef in directChildNodes)
            {
                // Only the first occurrence in each display-name group is descended. Each group
                // holds at least one entry, because a group is created only when a node is added
                // to it.
                var kp = refChildNodesOfSameRef.Value.First();

                GetAllChildNodesOnePerReference(kp.Value, resultDict, alwaysRetrieveCurrentValue);
            }
        }

        return;
    }

    /// <summary>
    /// Outer key is the child's display name; inner key is the key from the component dictionary.
    /// For example, components k1 and k2 that both display "P" give {"P": {k1, k2}}.
    /// </summary>
    private static Dictionary<string, Dictionary<string, ICadOccurrenceNode>> ComponentDictToOccurrenceDict(Dictionary<string, IComponent> childComponents)
    {
        var resultDict = new Dictionary<string, Dictionary<string, ICadOccurrenceNode>>();

        // A null or empty input gives an empty dictionary rather than null, so callers can take
        // Count without a null check.
        if (childComponents == null || childComponents.Count == 0)
        {
            return resultDict; // empty dict
        }

        foreach (KeyValuePair<string, IComponent> comp in childComponents)
        {
            string referenceName = comp.Value.GetDisplayName();

            Dictionary<string, ICadOccurrenceNode> childNodesAssociatedToRef;

            if (!resultDict.ContainsKey(referenceName))
            {
                childNodesAssociatedToRef = new Dictionary<string, ICadOccurrenceNode>();
                resultDict.Add(referenceName, childNodesAssociatedToRef);
            }
            else
            {
                childNodesAssociatedToRef = resultDict[referenceName];
            }

            var occurrenceNode = new OriginalCadOccurrenceNode(comp.Value);

            // No duplicate inner key can occur, because every entry comes from a distinct key of
            // the source dictionary.
            childNodesAssociatedToRef.Add(comp.Key, occurrenceNode);
        }

        return resultDict;
    }

    public ICadReferenceNode GetReferenceNode(bool loadFullyIfHasChildNodes = false, bool alwaysRetrieveCurrentValue = false)
    {
        // The first argument is always passed as false. When the session has no matching part,
        // null is returned instead of a reference node.
        IBasePart basePart = _origCompItf.GetCorrespondingPartFromSession(false, loadFullyIfHasChildNodes, alwaysRetrieveCurrentValue);

        if (basePart != null)
        {
            return CadInfoUtil.ToICadReferenceNode(basePart);
        }
        else
        {
            return null;
        }
    }

    // other public functions

    public IComponent GetNxComponentItf()
    {
        return _origCompItf;
    }

    public void CacheAllValues()
    {
        // Forwards to the component, which does the actual caching.
        _origCompItf.CacheAllValues();

        return;
    }
}
