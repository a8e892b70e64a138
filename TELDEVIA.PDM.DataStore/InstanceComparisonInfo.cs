/*
 * Pairs CAD instance nodes with PDM instances, sorts each into equal, modified, CAD-only or
 * PDM-only buckets, and renders the result as text or XML. CompareCadAndPdmInstances is the entry
 * point and builds a fresh result. If the first CAD instance has a valid ID, it matches entries by
 * dictionary key. Otherwise it matches by transformation matrix first and then by position, and
 * any PDM entries left over become PDM-only. Matching removes entries from the caller's PDM
 * dictionary, and in the fallback path from the CAD dictionary too, so a caller that still needs
 * its inputs must pass copies. Clear nulls every bucket, after which ToString prints "<null>"
 * sections and GetModifiedCadInstancesInfo returns empty elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using TELDEVIA.PDM.DataStore;

namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// Helper class to handle the pdm instance structure comparison.
    /// </summary>
    public class InstanceComparisonInfo
    {
        /// <summary>
        /// set if the parent-child relation in both sides (PDM AND CAD) is equal in the count (considering all errors)
        /// </summary>
        public Relation OtherRelation { get; set; }

        /// <summary>
        /// Key = instance name, value = the CAD instance and the PDM instance whose transformation matrix and instance name match.
        /// </summary>
        public Dictionary<string, Tuple<ICadInstanceNode, IPdmInstance>> EqualInstances { get; set; }

        /// <summary>
        /// Key = instance name, value = the CAD instance and the PDM instance whose transformation matrix or instance name differ.
        /// </summary>
        public Dictionary<string, Tuple<ICadInstanceNode, IPdmInstance>> ModifiedInstances { get; set; }

        /// <summary>
        /// The CAD database has more instances than valid/mapped instances exist in PDM.
        /// </summary>
        public Dictionary<string, ICadInstanceNode> AdditionalCadInstances { get; set; }

        /// <summary>
        /// The PDM database has more instances than valid/mapped instances exist in CAD.
        /// </summary>
        public Dictionary<string, IPdmInstance> AdditionalPdmInstances { get; set; }


        /// <summary>
        /// Neither argument may be null, since Count is read on both at once. OtherRelation is
        /// never set here and stays null in the returned result.
        /// </summary>
        public static InstanceComparisonInfo CompareCadAndPdmInstances(
          Dictionary<string, ICadInstanceNode> theseCadInstanceRels,
          Dictionary<string, IPdmInstance> otherPdmInstanceRels)
        {
            InstanceComparisonInfo result = new InstanceComparisonInfo();
            result.EqualInstances = new Dictionary<string, Tuple<ICadInstanceNode, IPdmInstance>>();
            result.ModifiedInstances = new Dictionary<string, Tuple<ICadInstanceNode, IPdmInstance>>();
            result.AdditionalCadInstances = new Dictionary<string, ICadInstanceNode>();
            result.AdditionalPdmInstances = new Dictionary<string, IPdmInstance>();

            // With both inputs empty, all four buckets come back empty but not null.
            if (theseCadInstanceRels.Count == 0 && otherPdmInstanceRels.Count == 0)
                return result;

            //ALL cad instances are additional if no pdm instances are available.
            if (theseCadInstanceRels.Count > 0 && otherPdmInstanceRels.Count == 0)
            {
                // The PDM dictionary is left untouched on this early return.
                foreach (var cadInstanceEntry in theseCadInstanceRels)
                {
                    result.AdditionalCadInstances.Add(cadInstanceEntry.Key, cadInstanceEntry.Value);
                }
                return result;
            }

            //ALL pdm instances are additional if not cad instances are available.
            if (theseCadInstanceRels.Count == 0 && otherPdmInstanceRels.Count > 0)
            {
                foreach (var pdmInstanceEntry in otherPdmInstanceRels)
                {
                    result.AdditionalPdmInstances.Add(pdmInstanceEntry.Key, pdmInstanceEntry.Value);
                }
                return result;
            }

            //if we have cad and pdm instances => compare
            if (theseCadInstanceRels.Count > 0)
            {
                // The first CAD entry alone decides the mode for every entry: a valid ID selects
                // key matching, an invalid one selects the geometric fallback below.
                ICadInstanceNode cadInstanceAtPosFirst = theseCadInstanceRels.ElementAt(0).Value;
                if (cadInstanceAtPosFirst.HasValidID())
                {
                    foreach (var thisCadInstanceRelEntry in theseCadInstanceRels)
                    {
                        // A match needs both the shared key and a valid ID on this particular CAD
                        // entry. A later CAD entry without a valid ID becomes CAD-only even if PDM
                        // has its key, and that PDM entry then ends up PDM-only.
                        if (otherPdmInstanceRels.ContainsKey(thisCadInstanceRelEntry.Key) && thisCadInstanceRelEntry.Value.HasValidID())
                        {
                            ICadInstanceNode cadInstance = thisCadInstanceRelEntry.Value;
                            IPdmInstance pdmInstance = otherPdmInstanceRels[thisCadInstanceRelEntry.Key];

                            TransformationMatrix thisTransMatrix = cadInstance.GetTrafoMatrix(false);
                            TransformationMatrix compTransMatrix = pdmInstance.GetTrafoMatrix();
                            string instanceName = pdmInstance.GetName();
                            string origInstanceName = pdmInstance.GetOriginalName();
                            Message.Log("InstanceComparisonInfo.CompareCadAndPdmInstances -> instance name: '" + instanceName + "' <-> '" + origInstanceName + "'", 1, false, false);

                            // IsEqualTo compares translation and orientation with a tolerance of
                            // 1e-5, and the PDM name must also equal its original name. For
                            // example, identical matrices with the name changed from "A" to "B"
                            // still land in ModifiedInstances.
                            if (thisTransMatrix.IsEqualTo(compTransMatrix)
                              && instanceName == origInstanceName)
                            {
                                result.EqualInstances.Add(thisCadInstanceRelEntry.Key, new Tuple<ICadInstanceNode, IPdmInstance>(cadInstance, pdmInstance));
                            }
                            else
                            {
                                result.ModifiedInstances.Add(thisCadInstanceRelEntry.Key, new Tuple<ICadInstanceNode, IPdmInstance>(cadInstance, pdmInstance));
                            }
                            // Removing the paired PDM entry is what leaves only unpaired PDM
                            // entries for the final loop. This is safe because the loop enumerates
                            // the CAD dictionary, not this one.
                            otherPdmInstanceRels.Remove(thisCadInstanceRelEntry.Key);
                        }
                        else
                        {
                            result.AdditionalCadInstances.Add(thisCadInstanceRelEntry.Key, thisCadInstanceRelEntry.Value);
                        }
                    }
                }
                else
                {
                    // First fallback pass: each CAD entry takes the first PDM entry whose matrix
                    // equals its own, and names are ignored. Removing that PDM entry keeps it from
                    // pairing a second time.
                    foreach (var thisCadInstanceRelEntry in theseCadInstanceRels)
                    {
                        if (otherPdmInstanceRels.Count > 0)
                        {
                            KeyValuePair<string, IPdmInstance> compCadInstanceRelEntry =
                              otherPdmInstanceRels.FirstOrDefault(
                                (KeyValuePair<string, IPdmInstance> entry)
                                => entry.Value.GetTrafoMatrix().IsEqualTo(thisCadInstanceRelEntry.Value.GetTrafoMatrix(false)));

                            // When no matrix matches, FirstOrDefault yields a default pair whose
                            // Value is null, which the check below filters out.
                            IPdmInstance pdmInstance = compCadInstanceRelEntry.Value;
                            if (pdmInstance != null)
                            {
                                result.EqualInstances.Add(thisCadInstanceRelEntry.Key, new Tuple<ICadInstanceNode, IPdmInstance>(thisCadInstanceRelEntry.Value, pdmInstance));
                                otherPdmInstanceRels.Remove(compCadInstanceRelEntry.Key);
                            }
                        }
                    }

                    // Second pass: walking from the last index down means removing the current CAD
                    // entry does not shift the lower indexes still to be visited.
                    for (int posIt = theseCadInstanceRels.Count - 1; posIt >= 0; posIt--)
                    {
                        KeyValuePair<string, ICadInstanceNode> thisCadInstanceRelEntry = theseCadInstanceRels.ElementAt(posIt);
                        // CAD entries without a geometric match are paired by position with
                        // whatever PDM entry comes first, regardless of name. For example, with
                        // CAD {a, b}, PDM {x, y} and no equal matrices, b pairs with x and then a
                        // pairs with y, and both pairs are recorded as modified.
                        if (!result.EqualInstances.ContainsKey(thisCadInstanceRelEntry.Key))
                        {
                            if (otherPdmInstanceRels.Count > 0)
                            {
                                KeyValuePair<string, IPdmInstance> otherPdmInstanceRelEntry = otherPdmInstanceRels.ElementAt(0);
                                IPdmInstance pdmInstance = otherPdmInstanceRelEntry.Value;
                                if (pdmInstance != null)
                                {
                                    result.ModifiedInstances.Add(thisCadInstanceRelEntry.Key, new Tuple<ICadInstanceNode, IPdmInstance>(thisCadInstanceRelEntry.Value, pdmInstance));
                                    otherPdmInstanceRels.Remove(otherPdmInstanceRelEntry.Key);
                                    // This removes the entry from the caller's CAD dictionary.
                                    // Entries recorded as equal in the first pass stay in it.
                                    theseCadInstanceRels.Remove(thisCadInstanceRelEntry.Key);
                                }
                            }
                            else
                            {
                                // Once every PDM entry is used up, each remaining unpaired CAD
                                // entry is CAD-only.
                                result.AdditionalCadInstances.Add(thisCadInstanceRelEntry.Key, thisCadInstanceRelEntry.Value);
                            }
                        }
                    }
                } //end of instances contains mapped values
            } //end of this cad object has instances

            // Whatever is still in the PDM dictionary was never paired in either mode.
            foreach (var pdmInstanceRel in otherPdmInstanceRels)
            {
                result.AdditionalPdmInstances.Add(pdmInstanceRel.Key, pdmInstanceRel.Value);
            }

            return result;
        }

        /// <summary>
        /// The buckets are set to null, not emptied, so adding to them afterwards throws, while
        /// ContainsModifiedInstances returns false.
        /// </summary>
        public void Clear()
        {
            OtherRelation = null;
            EqualInstances = null;
            ModifiedInstances = null;
            AdditionalCadInstances = null;
            AdditionalPdmInstances = null;
        }

        /// <summary>
        /// Sections always appear in the same order, and a null bucket prints "&lt;null&gt;".
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("\nOtherRelation:");
            if (OtherRelation == null)
            {
                builder.Append("<null>");
            }
            else
            {
                builder.Append(OtherRelation.ToString());
            }

            builder.Append("\nEqualInstances:");
            if (EqualInstances == null)
            {
                builder.Append("<null>");
            }
            else
            {
                foreach (var equalInstanceEntry in EqualInstances)
                {
                    // Only the CAD matrix is printed, since the PDM matrix matches it within
                    // tolerance.
                    builder.Append("\n'" + equalInstanceEntry.Key + "' -> " + equalInstanceEntry.Value.Item1.GetTrafoMatrix(false).ToString());
                }
            }

            builder.Append("\nModifiedInstances:");
            if (ModifiedInstances == null)
            {
                builder.Append("<null>");
            }
            else
            {
                foreach (var modifiedInstanceEntry in ModifiedInstances)
                {
                    builder.Append("\n'" + modifiedInstanceEntry.Key + "' -> ");
                    // Only the differing parts are printed: both matrices when they differ, and
                    // the name change as original -> current.
                    if (!modifiedInstanceEntry.Value.Item1.GetTrafoMatrix(false).IsEqualTo(modifiedInstanceEntry.Value.Item2.GetTrafoMatrix()))
                    {
                        builder.Append(modifiedInstanceEntry.Value.Item1.GetTrafoMatrix(false).ToString() + "\n <-> "
                        + modifiedInstanceEntry.Value.Item2.GetTrafoMatrix().ToString() + " ");
                    }
                    if (modifiedInstanceEntry.Value.Item2.GetName() != modifiedInstanceEntry.Value.Item2.GetOriginalName())
                    {
                        builder.Append("instance name: '" + modifiedInstanceEntry.Value.Item2.GetOriginalName() + "' -> '"
                        + modifiedInstanceEntry.Value.Item2.GetName() + "'");
                    }
                }
            }

            builder.Append("\nAdditionalCadInstances:");
            if (AdditionalCadInstances == null)
            {
                builder.Append("<null>");
            }
            else
            {
                foreach (var additionalCadInstanceEntry in AdditionalCadInstances)
                {
                    builder.Append("\n'" + additionalCadInstanceEntry.Key + "' -> " + additionalCadInstanceEntry.Value.InternalInfoToString(false, false));
                }
            }

            builder.Append("\nAdditionalPdmInstances:");
            if (AdditionalPdmInstances == null)
            {
                builder.Append("<null>");
            }
            else
            {
                foreach (var additionalPdmInstanceEntry in AdditionalPdmInstances)
                {
                    // Only the key is printed for PDM-only entries.
                    builder.Append("\n'" + additionalPdmInstanceEntry.Key);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns false for both a null bucket (after Clear) and an empty one.
        /// </summary>
        public bool ContainsModifiedInstances()
        {
            return ModifiedInstances != null && ModifiedInstances.Count > 0;
        }

        /// <summary>
        /// Both out elements are always newly created and stay empty when nothing is modified.
        /// cadMatrix gets 16 "a" children, CadMatrix11 to CadMatrix44, each holding one "{value}"
        /// group per modified instance in dictionary order. The n-th group in every child therefore
        /// belongs to the same instance. For example, two modified instances whose (0,0) values are
        /// "1" and "0.5" give {1}{0.5} under CadMatrix11.
        /// </summary>
        public void GetModifiedCadInstancesInfo(out XElement cadMatrixElement, out XElement cadPropertiesElement)
        {
            cadMatrixElement = new XElement("cadMatrix");
            cadPropertiesElement = new XElement("cadProperties");
            if (!ContainsModifiedInstances())
            {
                return;
            }

            // 4 matches TransformationMatrix's size; GetStringValue and GetAttrName throw
            // PwbException for any index of 4 or more.
            int N = 4;
            StringBuilder[,] stringBuilderMatrixElements = new StringBuilder[N, N];
            for (int x = 0; x < N; x++)
            {
                for (int y = 0; y < N; y++)
                {
                    stringBuilderMatrixElements[x, y] = new StringBuilder();
                }
            }

            StringBuilder origCadInstanceNames = new StringBuilder();
            StringBuilder cadInstanceNames = new StringBuilder();

            foreach (var modifiedInstanceEntry in ModifiedInstances)
            {
                cadInstanceNames.Append("{" + modifiedInstanceEntry.Key + "}");
                // CadInstanceNames uses the dictionary key, while OrigCadInstanceNames uses the
                // PDM instance's original name, in the same order.
                origCadInstanceNames.Append("{" + modifiedInstanceEntry.Value.Item2.GetOriginalName() + "}");

                // Only the CAD side's matrix is exported; the PDM matrix is not read here.
                TransformationMatrix cadTransMatrix = modifiedInstanceEntry.Value.Item1.GetTrafoMatrix(false);
                for (int x = 0; x < N; x++)
                {
                    for (int y = 0; y < N; y++)
                    {
                        // GetStringValue returns the stored string: either the text that was set,
                        // or a double formatted with "." as the decimal separator.
                        stringBuilderMatrixElements[x, y].Append("{" + cadTransMatrix.GetStringValue(x, y) + "}");
                    }
                }
            }

            for (int x = 0; x < N; x++)
            {
                for (int y = 0; y < N; y++)
                {
                    string cadMatrixName = TransformationMatrix.GetAttrName(x, y);
                    cadMatrixElement.Add(
                      new XElement("a",
                        new XAttribute("name", cadMatrixName),
                        stringBuilderMatrixElements[x, y].ToString()));
                }
            }

            // CadUnit is always written as "1.0" and CadMatrixIndices as empty text.
            cadPropertiesElement.Add(new XElement("a",
              new XAttribute("name", "CadUnit"),
              "1.0"));

            cadPropertiesElement.Add(new XElement("a",
              new XAttribute("name", "CadInstanceNames"),
              cadInstanceNames.ToString()));

            cadPropertiesElement.Add(new XElement("a",
              new XAttribute("name", "OrigCadInstanceNames"),
              origCadInstanceNames.ToString()));

            cadPropertiesElement.Add(new XElement("a",
              new XAttribute("name", "CadMatrixIndices"),
              ""));
        }

    }//end of class InstanceComparisonInfo
}
