/*
 * Keeps the CAD session's assembly tree in step with the PDM product structure, starting from one
 * item and walking down through its occurrences. SyncToCad finds the CAD occurrence or reference
 * for an item and hands it to SyncOccurrenceToCad. That method links each part's reference to its
 * PDM object through SyncReferenceToCad and pairs CAD child nodes with PDM structure relations by
 * part number in FindFittingAndSurplusChildNodes. Depending on which side owns the structure, it
 * then moves, adds or removes CAD instances. Part numbers are file names, imported file names or
 * names from the auto-name rule, and every pairing found is recorded in the link container from
 * CadPdmLinkContainerFactory. A set of part numbers shared across the recursion lets each part's
 * reference be handled once, and adding missing PDM children can itself start a new SyncToCad pass
 * with the action "Load".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELDEVIA.PDM.DataStore;

namespace TELDEVIA.PDM.NXCoreConnector.CadInfoCache
{
    /// <summary>
    /// Holds no fields of its own; what the calls share travels through arguments,
    /// Settings.Instance, GlobalData and the link container returned by CadPdmLinkContainerFactory.
    /// </summary>
    public static class SyncStructurePdmToCad
    {
        /// <summary>
        /// Entry point for one item. The "Action" entry of contextInfoDict is read here and in
        /// SyncOccurrenceToCad: "Load" lets missing PDM children be added under a lone reference,
        /// and "Update" clears both ownership flags so that pass changes no CAD instances.
        /// </summary>
        public static void SyncToCad(Item item, Dictionary<string, string> contextInfoDict)
        {
            // Determine the 'occurrence' that we need to sync
            ICadOccurrenceNode cadOccNodeItf = CadInfoUtil.GetICadOccurrenceNodeFromItem(item);

            // important for 'Rex from File'
            if (cadOccNodeItf==null)
                cadOccNodeItf = GlobalData.GetCadOccInSessionForPartNumber(item.ItemNumber);

            // With an occurrence the whole subtree below it is synchronised; without one, only the
            // reference itself can be linked, and if there is no reference either, nothing is
            // done.
            if (cadOccNodeItf != null)
            {
                SyncOccurrenceToCad(cadOccNodeItf, item.CorrespondingPdmObject, contextInfoDict);
            }
            else
            {
                // check for a reference
                ICadReferenceNode cadRefNodeItf = CadInfoUtil.GetICadReferenceNodeFromItem(item);
                if (cadRefNodeItf != null)
                {
                    // Missing PDM children are turned into CAD instances only when the action is
                    // "Load"; a missing "Action" key counts as not loading.
                    bool addSurplusPdmNodeInstances = false;
                    if(contextInfoDict.ContainsKey("Action") && contextInfoDict["Action"]=="Load")
                    {
                        addSurplusPdmNodeInstances = true;
                    }
                    SyncReferenceToCad(cadRefNodeItf, item.CorrespondingPdmObject, addSurplusPdmNodeInstances);
                    // For assemblies the occurrence lookup is repeated after the reference sync,
                    // because that sync may have added children; if an occurrence is found now,
                    // the structure below it is synchronised too.
                    if (IsAssembly(item.CorrespondingPdmObject))
                    {
                        cadOccNodeItf = CadInfoUtil.GetICadOccurrenceNodeFromItem(item);
                        if (cadOccNodeItf != null)
                        {
                            Message.Log("QueryWindow.DoLoadAction -> calling SyncStructurePdmToCad.SyncOccurrenceToCad again", 1);
                            SyncOccurrenceToCad(cadOccNodeItf, item.CorrespondingPdmObject, contextInfoDict);
                        }
                    }
               }
            }

        }

        /// <summary>
        /// Recursive worker. On the first visit of a part number it links the reference, pairs CAD
        /// children with PDM relations, applies instance changes when this side or a child side
        /// owns the structure, pairs again, checks names and stores instance info; then it recurses
        /// into every occurrence of every fitting child with the same processed set. Any exception,
        /// including the PwbException raised by the checks below, is caught at the end and only
        /// logged, so a failure ends this call's work while its caller goes on with its remaining
        /// children.
        /// </summary>
        public static void SyncOccurrenceToCad(ICadOccurrenceNode cadOccNodeItf, IPdmObj pdmObjItf, Dictionary<string, string> contextInfoDict, HashSet<string> alreadyProcessedPartNumbers = null)
        {
            try
            {
                // Sanity-check - node names need to be equal

                string cadPartNumberOfInput = cadOccNodeItf.GetName();
                string pdmPartNumberOfInput = pdmObjItf.BaseFilename;
                // Example: CAD name "A100" against PDM BaseFilename "A100_v" throws only when
                // AutoNameRule is null and the PDM "Class" attribute starts with "/CAD"; for other
                // classes, or when an auto-name rule is set, the two names may differ and
                // processing continues.
                if (cadPartNumberOfInput != pdmPartNumberOfInput)
                {
                    if (Settings.Instance.AutoNameRule == null && pdmObjItf.PdmAttr.ContainsKey("Class") && pdmObjItf.PdmAttr["Class"].StartsWith("/CAD"))
                    {
                        throw new PwbException("SyncStructurePdmToCad.SyncOccurrenceToCad -> CAD:'" + cadPartNumberOfInput + "' != PDM:'" + pdmPartNumberOfInput + "' !");
                    }
                }

                // Only the top call creates the set; it is passed down unchanged, so all recursion
                // levels see the same processed part numbers.
                if (alreadyProcessedPartNumbers == null)
                    alreadyProcessedPartNumbers = new HashSet<string>();

                Message.Log("SyncStructurePdmToCad.SyncOccurrenceToCad -> cadOccNodeItf:'" + cadOccNodeItf.InternalInfoToString() + "', pdmObjItf:'" + pdmObjItf.ToString() + "'");

                // Relation class used to find the children: CAD structure relations by default,
                // BOM relations between parts when UseBomPartStructure is set.
                string structureRelationClass = "/CAD Structure/Structure";
                if (Settings.Instance.UseBomPartStructure)
                    structureRelationClass = "Part BOM";

                Dictionary<string, Dictionary<string, ICadOccurrenceNode>> fittingCadNodeRefInfoDict = null;
                List<IPdmRel> fittingPdmRelNodeList = null;
                Dictionary<string, Dictionary<string, ICadOccurrenceNode>> surplusCadNodeDict = null;
                List<IPdmRel> surplusPdmRelNodeList = null;

                // A part that appears several times in the tree has its reference, instance
                // changes and link data handled on the first visit only. On later visits the
                // fitting collections stay null, so the check after this block returns before the
                // child loop and the subtree is not walked again.
                if (!alreadyProcessedPartNumbers.Contains(cadPartNumberOfInput))
                {

                    Message.Log("SyncStructurePdmToCad.SyncOccurrenceToCad -> processing the reference '" + cadPartNumberOfInput + "'");


                    // A null reference only skips the linking here; pairing still runs, but the
                    // instance changes below need the reference and are skipped without it.
                    ICadReferenceNode cadRefNodeItf = cadOccNodeItf.GetReferenceNode();
                    if (cadRefNodeItf != null)
                    {
                        SyncReferenceToCad(cadRefNodeItf, pdmObjItf);
                    }
                    else
                    {
                        Message.Log("SyncStructurePdmToCad.SyncOccurrenceToCad -> reference node is null");
                    }

                    // get the structure relations

                    IPdmObj pdmObjItfDocForStructure = null;
                    // In BOM mode the ownership check looks at part relations: the object itself
                    // if its PDM class starts with "/Part", otherwise its corresponding part,
                    // which may be null and then falls back to the object's own relations.
                    if(Settings.Instance.UseBomPartStructure)
                    {
                        if (pdmObjItf.GetPdmClass().StartsWith("/Part"))
                            pdmObjItfDocForStructure = pdmObjItf;
                        else
                            pdmObjItfDocForStructure = pdmObjItf.CorrespondingPart;
                    }

                    // check for cad owner
                    bool isCadMaster = false;
                    bool isOtherSideCadMaster = false;
                    // isOtherSideCadMaster becomes true as soon as one related child document,
                    // taken from the right relations fetched with an empty class filter and mapped
                    // to its CAD document in BOM mode, belongs to the external authoring tool and
                    // has no external file; this check runs only when CheckForCadOwner is off.
                    if(!Settings.Instance.CheckForCadOwner)
                    {
                        var relations = pdmObjItf.GetRightRelations("", ExpandMode.ConfiguredRevision);
                        if (Settings.Instance.UseBomPartStructure && pdmObjItfDocForStructure!=null)
                        {
                            relations = pdmObjItfDocForStructure.GetRightRelations("", ExpandMode.ConfiguredRevision);
                        }
                        foreach (IPdmRel rel in relations)
                        {
                            if (rel != null)
                            {
                                IPdmObj doc = rel.GetRightObject(ExpandMode.ConfiguredRevision);
                                if (Settings.Instance.UseBomPartStructure)
                                {
                                    // CorrespondingCadDocument may give null here; such relations
                                    // are passed over by the null test that follows.
                                    doc = doc.CorrespondingCadDocument;
                                }
                                if (doc != null && doc.BelongsToExternalAuthoringTool() && !doc.HasExternalFile())
                                {
                                    isOtherSideCadMaster = true;
                                    break;
                                }
                            }
                        }
                    }
                    // isCadMaster is set when the CAD-is-master setting is off, or when this
                    // object is external-tool data without an external file. Only this flag allows
                    // per-instance changes in the loop below, while either flag allows adding and
                    // removing whole child parts.
                    if (!Settings.Instance.UseCadIsMaster || (pdmObjItf.BelongsToExternalAuthoringTool() && !pdmObjItf.HasExternalFile()))
                    {
                        isCadMaster = true;
                    }
                    // An "Update" action clears both flags, so the pass only pairs, links and
                    // stores instance info without touching CAD instances.
                    if(contextInfoDict.ContainsKey("Action") && contextInfoDict["Action"]=="Update")
                    {
                        isCadMaster = false;
                        isOtherSideCadMaster = false;
                    }
                    // if cad document is changed, then first fill the child nodes
                    if ((isCadMaster || isOtherSideCadMaster) && cadRefNodeItf != null)
                    {
                        // Before comparing, a partly loaded reference is loaded fully and the
                        // occurrence's direct children are read again, so the pairing sees every
                        // child; this is done only when changes may follow.
                        if (!cadRefNodeItf.IsFullyLoaded())
                        {
                            cadRefNodeItf.LoadFully();
                            cadOccNodeItf.GetDirectChildNodes(true);
                        }
                    }

                    // find fitting CAD nodes and PDM nodes
                    FindFittingAndSurplusChildNodes(cadOccNodeItf, pdmObjItf, structureRelationClass, out fittingCadNodeRefInfoDict, out fittingPdmRelNodeList,
                        out Dictionary<string, InstanceComparisonInfo> instanceInfoOfFittingNodesDict, out surplusCadNodeDict, out surplusPdmRelNodeList);

                    // process instances:

                    for (int i = 0; i < fittingPdmRelNodeList.Count; i++)
                    {
                        // The fitting dictionary is keyed by child part number while the list
                        // holds the relations, so the child name must be rebuilt from each
                        // relation in a way that yields the same key as in
                        // FindFittingAndSurplusChildNodes.
                        IPdmRel pdmNode = fittingPdmRelNodeList[i];
                        // there are situations (delivery of cad documets) where the part number of the target document is not the filename of the imported document !
                        IPdmObj pdmObjOfNode = pdmNode.GetRightObject();
                        // A part is replaced by its corresponding CAD document, since CAD children
                        // are keyed by document names. The name is then the base file name, the
                        // imported file name for external-tool data, or the auto-name rule's name
                        // stored for the object's OBID when one exists.
                        if ((pdmObjOfNode.GetPdmItemType().Equals("/Part")) && pdmObjOfNode.CorrespondingCadDocument != null)
                        {
                            pdmObjOfNode = pdmObjOfNode.CorrespondingCadDocument;
                        }
                        string pdmPartNumberOfCurrentFittingNode = pdmObjOfNode.BaseFilename;
                        if (pdmObjOfNode.BelongsToExternalAuthoringTool())
                        {
                            pdmPartNumberOfCurrentFittingNode = pdmObjOfNode.ImportedFilename;
                        }
                        // apply an auto-name rule if one is available
                        if (!string.IsNullOrEmpty(Settings.Instance.AutoNameRule) && pdmObjOfNode.PdmAttr.ContainsKey("OBID"))
                        {
                            string nameFromPdmKey = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetNameForPdmObjectKey(pdmObjOfNode.PdmAttr["OBID"]);
                            if (nameFromPdmKey != null && nameFromPdmKey.Count() > 0)
                            {
                                pdmPartNumberOfCurrentFittingNode = nameFromPdmKey;
                            }
                        }

                        // The parent side of the relation goes through the same naming steps,
                        // giving the parent's CAD part number used as the first key of the
                        // relation link.
                        IPdmObj leftObject = pdmNode.GetLeftObject();
                        if ((leftObject.GetPdmItemType().Equals("/Part")) && leftObject.CorrespondingCadDocument != null)
                        {
                            leftObject = leftObject.CorrespondingCadDocument;
                        }
                        string cadPartNumberOfLeftObject = leftObject.BaseFilename;
                        if (leftObject.BelongsToExternalAuthoringTool())
                        {
                            cadPartNumberOfLeftObject = leftObject.ImportedFilename;
                        }
                        if (!string.IsNullOrEmpty(Settings.Instance.AutoNameRule) && leftObject.PdmAttr.ContainsKey("OBID"))
                        {
                            string nameFromPdmKey = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetNameForPdmObjectKey(leftObject.PdmAttr["OBID"]);
                            if (nameFromPdmKey != null && nameFromPdmKey.Count() > 0)
                            {
                                cadPartNumberOfLeftObject = nameFromPdmKey;
                            }
                        }

                        // Records the relation in the link container under the pair of parent name
                        // and child name.
                        CadPdmLinkContainerFactory.GetCadPdmLinkContainer().SetLinkToPdmRelation(cadPartNumberOfLeftObject, pdmPartNumberOfCurrentFittingNode, pdmNode);
                        // The key has to equal one produced by FindFittingAndSurplusChildNodes; if
                        // the two naming paths give different names, the dictionary indexer throws
                        // and the outer catch ends this call.
                        InstanceComparisonInfo instanceInfoOfCurrentFittingNode = instanceInfoOfFittingNodesDict[pdmPartNumberOfCurrentFittingNode];
                        if (isCadMaster)
                        {
                            // removeAdditionalCadInstances is true only when an "Action" entry
                            // exists and is not "Load". It is passed as the loadAction parameter
                            // of ProcessDifferencesInInstances, so when it is true the
                            // transformation update is skipped; with "Load" or with no action, PDM
                            // transformations are written to the CAD instances.
                            bool removeAdditionalCadInstances = false;
                            if(contextInfoDict.ContainsKey("Action") && contextInfoDict["Action"]!="Load")
                            {
                                removeAdditionalCadInstances = true;
                            }
                            bool takeIntoAccountCadInstanceNames = true;
                            // For external-tool children the CAD instance names are ignored, so
                            // ProcessDifferencesInInstances adds or removes instances only when
                            // the counts of extra CAD and extra PDM instances differ.
                            if(pdmObjOfNode.BelongsToExternalAuthoringTool())
                            {
                                takeIntoAccountCadInstanceNames = false;
                            }
                            ProcessDifferencesInInstances(cadRefNodeItf, pdmPartNumberOfCurrentFittingNode, instanceInfoOfCurrentFittingNode, removeAdditionalCadInstances, takeIntoAccountCadInstanceNames);
                        }
                    }

                    // Whole child parts: CAD children with no PDM relation lose their instances,
                    // and PDM relations with no CAD child get instances added, with the child file
                    // opened first if it is not in the session.
                    if ((isCadMaster || isOtherSideCadMaster) && cadRefNodeItf != null)
                    {
                        ProcessSurplusCadNodeInstances(cadRefNodeItf, surplusCadNodeDict);
                        if (surplusPdmRelNodeList.Count > 0)
                        {
                            ProcessSurplusPdmNodeInstances(cadRefNodeItf, surplusPdmRelNodeList);
                        }
                    }

                    // look again for the fitting and surplus child nodes
                    FindFittingAndSurplusChildNodes(cadOccNodeItf, pdmObjItf, structureRelationClass, out fittingCadNodeRefInfoDict, out fittingPdmRelNodeList,
                        out Dictionary<string, InstanceComparisonInfo> instanceInfoOfFittingNodesDict2, out surplusCadNodeDict, out surplusPdmRelNodeList);

                    // The second pairing reflects the instances just added or removed. Its results
                    // replace the first ones and feed the name check, the stored instance info and
                    // the child recursion.
                    if (Settings.Instance.TraceLevel.TraceVerbose)
                    {
                        Message.Log("SyncStructurePdmToCad.SyncOccurrenceToCad -> sizes after instance processing: fitting:" +
                            fittingCadNodeRefInfoDict.Count.ToString() + "/" + fittingPdmRelNodeList.Count.ToString() +
                            ", surplus:" + surplusCadNodeDict.Count.ToString() + "/" + surplusPdmRelNodeList.Count.ToString());
                    }

                    // at last check the names of the found fitting nodes !

                    foreach (IPdmRel pdmNode in fittingPdmRelNodeList)
                    {
                        // there are situations (delivery of cad documets) where the part number of the target document is not the filename of the imported document !
                        IPdmObj pdmObjOfNode = pdmNode.GetRightObject();
                        // Same naming steps as in the first loop, now run on the refreshed fitting
                        // list.
                        if ((pdmObjOfNode.GetPdmItemType().Equals("/Part")) && pdmObjOfNode.CorrespondingCadDocument != null)
                        {
                            pdmObjOfNode = pdmObjOfNode.CorrespondingCadDocument;
                        }
                        string pdmPartNumberOfCurrentFittingNode = pdmObjOfNode.BaseFilename;
                        if (pdmObjOfNode.BelongsToExternalAuthoringTool())
                        {
                            pdmPartNumberOfCurrentFittingNode = pdmObjOfNode.ImportedFilename;
                        }
                        if (!string.IsNullOrEmpty(Settings.Instance.AutoNameRule) && pdmObjOfNode.PdmAttr.ContainsKey("OBID"))
                        {
                            string nameFromPdmKey = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetNameForPdmObjectKey(pdmObjOfNode.PdmAttr["OBID"]);
                            if (nameFromPdmKey != null && nameFromPdmKey.Count() > 0)
                            {
                                pdmPartNumberOfCurrentFittingNode = nameFromPdmKey;
                            }
                        }

                        // The CAD-side key starts as the PDM name and, for a part, is replaced by
                        // the name of the document on its first "Part CAD" relation, matching how
                        // the fitting dictionary was keyed.
                        string cadPartNumberOfCurrentFittingNode = pdmPartNumberOfCurrentFittingNode;
                        // Unlike the first loop, the parent name here is the input occurrence's
                        // CAD name rather than the name derived from the relation's left object.
                        CadPdmLinkContainerFactory.GetCadPdmLinkContainer().SetLinkToPdmRelation(cadPartNumberOfInput, pdmPartNumberOfCurrentFittingNode, pdmNode);

                        if (pdmNode.GetRightObject().GetPdmItemType().Equals("/Part"))
                        {
                            var cadRels = pdmNode.GetRightObject().GetRightRelations("Part CAD", ExpandMode.ConfiguredRevision);
                            if (cadRels != null && cadRels.Count > 0)
                            {
                                var cadDoc = cadRels[0].GetRightObject();
                                cadPartNumberOfCurrentFittingNode = cadDoc.BaseFilename;
                                if (cadDoc.BelongsToExternalAuthoringTool())
                                {
                                    cadPartNumberOfCurrentFittingNode = cadDoc.ImportedFilename;
                                }
                            }
                        }
                        Dictionary<string, ICadOccurrenceNode> targetPartNumberDict = fittingCadNodeRefInfoDict[cadPartNumberOfCurrentFittingNode];
                        // The name of the first occurrence of the matched child must equal the PDM
                        // name. A mismatch raises a PwbException that the outer catch logs, so
                        // instance info is not saved and the part is not marked as processed, and
                        // a later occurrence of it is tried again.
                        string cadTargetPartNumberOfFittingNode = targetPartNumberDict.First().Value.GetName();
                        if (pdmPartNumberOfCurrentFittingNode != cadTargetPartNumberOfFittingNode)
                        {
                            throw new PwbException("SyncStructurePdmToCad.SyncOccurrenceToCad -> CAD part numbers are different: CAD:'" + cadTargetPartNumberOfFittingNode + "' <-> PDM:'" + pdmPartNumberOfCurrentFittingNode + "'");
                        }
                    }

                    // store instance correspondence info in CAD
                    Message.Log("SyncStructurePdmToCad.SyncOccurrenceToCad -> saving the instance information:");
                    // Saves, under the input part's name and for each child part number, the
                    // instance pairs that the second comparison found equal.
                    foreach (KeyValuePair<string, InstanceComparisonInfo> compareEntry in instanceInfoOfFittingNodesDict2)
                    {
                        CadPdmLinkContainerFactory.GetCadPdmLinkContainer().UpdateInstanceInfo(cadPartNumberOfInput, compareEntry.Key, compareEntry.Value.EqualInstances);
                        Message.Log("\t'" + compareEntry.Key + "' -> ");
                    }
                    // Added only after every check above has passed.
                    alreadyProcessedPartNumbers.Add(cadPartNumberOfInput);

                }

                Message.Log("SyncStructurePdmToCad.SyncOccurrenceToCad -> processing the occurrence '" + cadOccNodeItf.InternalInfoToString() + "'");

                // then loop over the child nodes

                if (fittingCadNodeRefInfoDict == null || fittingPdmRelNodeList == null || fittingCadNodeRefInfoDict.Count != fittingPdmRelNodeList.Count)
                {
                    // Also reached on every visit after the first to a part number, because the
                    // fitting collections are then still null.
                    Message.Log("SyncStructurePdmToCad.SyncOccurrenceToCad -> lists of fitting nodes are not correct, returning !");
                    return;
                }

                // Recursion into the children: for each fitting relation the child key is rebuilt,
                // its CAD occurrences are looked up, and SyncOccurrenceToCad runs for every
                // occurrence with the relation's right-hand PDM object.
                for (int i = 0; i < fittingPdmRelNodeList.Count; i++)
                {
                    IPdmRel pdmNode = fittingPdmRelNodeList[i];
                    // The key starts as the right object's file name (the imported name for
                    // external-tool data); a part is switched to the name of its first "Part CAD"
                    // document.
                    string cadPartNumberOfCurrentFittingNode = pdmNode.GetRightObject().BaseFilename;
                    if (pdmNode.GetRightObject().BelongsToExternalAuthoringTool())
                    {
                        cadPartNumberOfCurrentFittingNode = pdmNode.GetRightObject().ImportedFilename;
                    }
                    IPdmObj contentCadObj = pdmNode.GetRightObject();
                    if (contentCadObj != null)
                    {
                        if (contentCadObj.GetPdmItemType().Equals("/Part"))
                        {
                            var cadRels = contentCadObj.GetRightRelations("Part CAD", ExpandMode.ConfiguredRevision);
                            if (cadRels != null && cadRels.Count > 0)
                            {
                                var cadDoc = cadRels[0].GetRightObject();
                                cadPartNumberOfCurrentFittingNode = cadDoc.BaseFilename;
                                if (cadDoc.BelongsToExternalAuthoringTool())
                                {
                                    cadPartNumberOfCurrentFittingNode = cadDoc.ImportedFilename;
                                }
                            }
                        }
                        // apply an auto-name rule if one is available, as the fitting nodes were found
                        if (!string.IsNullOrEmpty(Settings.Instance.AutoNameRule) && contentCadObj.PdmAttr.ContainsKey("OBID"))
                        {
                            // Here the auto-name lookup uses the OBID of the right-hand object
                            // itself, which for a part is the part's OBID, not its document's.
                            string nameFromPdmKey = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetNameForPdmObjectKey(contentCadObj.PdmAttr["OBID"]);
                            if (nameFromPdmKey != null && nameFromPdmKey.Count() > 0)
                            {
                                cadPartNumberOfCurrentFittingNode = nameFromPdmKey;
                            }
                        }
                    }
                    // Lookup by the rebuilt key; a key missing from the fitting dictionary throws
                    // and is caught below.
                    Dictionary<string, ICadOccurrenceNode> occNodeDict = fittingCadNodeRefInfoDict[cadPartNumberOfCurrentFittingNode];
                    IPdmObj pdmRightObj = pdmNode.GetRightObject();
                    foreach (KeyValuePair<string, ICadOccurrenceNode> refInfo in occNodeDict)
                    {
                        // Example: a child "B100" placed twice gives two occurrences. The first
                        // call handles B100 and adds it to the set, and the second skips the
                        // per-part work and returns at the null check.
                        SyncOccurrenceToCad(refInfo.Value, pdmRightObj, contextInfoDict, alreadyProcessedPartNumbers);
                    }

                }

            }
            catch (Exception exc)
            {
                // The exception is only logged; callers never learn that this method failed.
                Message.Log("caught exception: " + exc.Message);
                Message.Log(exc.StackTrace);
            }
        }


        /// <summary>
        /// Reads the direct CAD children of the occurrence and the PDM structure relations of the
        /// object, then lets the private overload split them into fitting and surplus groups. The
        /// out values always come back non-null, even for a null occurrence or object, and are
        /// logged with their sizes.
        /// </summary>
        public static void FindFittingAndSurplusChildNodes(ICadOccurrenceNode cadOccNodeItf, IPdmObj pdmObjItf, string StructureRelationClass,
            out Dictionary<string, Dictionary<string, ICadOccurrenceNode>> fittingCadNodeRefInfoDict, out List<IPdmRel> fittingPdmRelNodeList, out Dictionary<string, InstanceComparisonInfo> instanceInfoOfFittingNodesDict,
            out Dictionary<string, Dictionary<string, ICadOccurrenceNode>> surplusCadNodeDict, out List<IPdmRel> surplusPdmRelNodeList)
        {
            // get the CAD nodes
            var cadNodeRefInfoDict = cadOccNodeItf != null? cadOccNodeItf.GetDirectChildNodes() : null;

            // get the structure relations

            List<IPdmRel> pdmRelNodeList = null;
            if (pdmObjItf != null)
            {
                List<IPdmRel> pdmRels = null;
                // In BOM mode with a CAD document as input, the BOM is read from the part on the
                // left of the document's first "Part CAD" relation; if there is none, pdmRels
                // stays null and no PDM children are used.
                if(StructureRelationClass.Equals("Part BOM") && pdmObjItf.GetPdmItemType().Equals("/CAD"))
                {
                    // in this case the CAD is in the middle, and we have to fetch the structure out of the part
                    var bomRels = pdmObjItf.GetLeftRelations("Part CAD", ExpandMode.ConfiguredRevision);
                    if(bomRels!=null && bomRels.Count>0)
                    {
                        var leftObj = bomRels[0].GetLeftObject();
                        pdmRels = leftObj.GetRightRelations(StructureRelationClass, ExpandMode.ConfiguredRevision, true);
                    }
                }
                else
                {
                    pdmRels = pdmObjItf.GetRightRelations(StructureRelationClass, ExpandMode.ConfiguredRevision, true);
                }
                if (pdmRels != null)
                {
                    // Only relations for which IsRetrievedFromPdm is true become children.
                    pdmRelNodeList = new List<IPdmRel>(from rel in pdmRels
                                                       where rel.IsRetrievedFromPdm()
                                                       select rel);
                }
            }

            // fill the global data containers

            FindFittingAndSurplusChildNodes(cadNodeRefInfoDict, pdmRelNodeList, out fittingCadNodeRefInfoDict, out fittingPdmRelNodeList, out instanceInfoOfFittingNodesDict, out surplusCadNodeDict, out surplusPdmRelNodeList);

            Message.Log("SyncStructurePdmToCad.FindFittingAndSurplusChildNodes -> sizes before instance processing: fitting:" +
                fittingCadNodeRefInfoDict.Count.ToString() + "/" + fittingPdmRelNodeList.Count.ToString() +
                ", surplus:" + surplusCadNodeDict.Count.ToString() + "/" + surplusPdmRelNodeList.Count.ToString());

            foreach (KeyValuePair<string, InstanceComparisonInfo> entry in instanceInfoOfFittingNodesDict)
            {
                Message.Log("\t'" + entry.Key + "' -> " + entry.Value?.ToString());
            }
        }

        /// <summary>
        /// Splits children by part number. A PDM relation is fitting when its derived name is a key
        /// of the CAD child dictionary and surplus otherwise, and CAD keys left over afterwards are
        /// surplus. Both input collections are emptied on the way. Example: CAD children {A, B} and
        /// PDM relations to B and C give fitting {B}, PDM surplus [C] and CAD surplus {A}.
        /// </summary>
        private static void FindFittingAndSurplusChildNodes(Dictionary<string, Dictionary<string, ICadOccurrenceNode>> cadNodeRefInfoDict, List<IPdmRel> pdmRelNodeList,
            out Dictionary<string, Dictionary<string, ICadOccurrenceNode>> fittingCadNodeRefInfoDict, out List<IPdmRel> fittingPdmRelNodeList, out Dictionary<string, InstanceComparisonInfo> instanceInfoOfFittingNodesDict,
            out Dictionary<string, Dictionary<string, ICadOccurrenceNode>> surplusCadNodeDict, out List<IPdmRel> surplusPdmRelNodeList)
        {
            // Null inputs count as empty, so the outputs are empty but usable.
            if (cadNodeRefInfoDict == null)
                cadNodeRefInfoDict = new Dictionary<string, Dictionary<string, ICadOccurrenceNode>>();
            if (pdmRelNodeList == null)
                pdmRelNodeList = new List<IPdmRel>();

            Message.Log("SyncStructurePdmToCad.FindFittingAndSurplusChildNodes -> input sizes:" + cadNodeRefInfoDict.Count.ToString() + "/" + pdmRelNodeList.Count.ToString());

            // All five out values are new collections, filled only from the inputs of this call.
            fittingCadNodeRefInfoDict = new Dictionary<string, Dictionary<string, ICadOccurrenceNode>>();
            fittingPdmRelNodeList = new List<IPdmRel>();
            instanceInfoOfFittingNodesDict = new Dictionary<string, InstanceComparisonInfo>();
            surplusCadNodeDict = new Dictionary<string, Dictionary<string, ICadOccurrenceNode>>();
            surplusPdmRelNodeList = new List<IPdmRel>();

            // loop over PDM nodes to find fitting and surplus PDM nodes
            for (int i = pdmRelNodeList.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so that RemoveAt(i) at its end does not shift relations
                // still to be visited; as a result the fitting and surplus lists hold relations in
                // reverse PDM order.
                IPdmRel pdmNode = pdmRelNodeList[i];
                IPdmObj pdmObjOfNode = pdmNode.GetRightObject();
                IPdmObj docOfNode = pdmObjOfNode;
                // For a part the name comes from its first "Part CAD" document, while the
                // auto-name override below uses the OBID of pdmObjOfNode, the part itself.
                if (pdmObjOfNode.GetPdmItemType().Equals("/Part"))
                {
                    var rels = pdmObjOfNode.GetRightRelations("Part CAD", ExpandMode.ConfiguredRevision);
                    if (rels != null && rels.Count > 0)
                    {
                        docOfNode = rels[0].GetRightObject();
                    }
                }
                string pdmPartNumber = docOfNode.BaseFilename;
                if (docOfNode.BelongsToExternalAuthoringTool())
                {
                    pdmPartNumber = docOfNode.ImportedFilename;
                }
                // apply an auto-name rule if one is available
                if (!string.IsNullOrEmpty(Settings.Instance.AutoNameRule) && pdmObjOfNode.PdmAttr.ContainsKey("OBID"))
                {
                    string nameFromPdmKey = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetNameForPdmObjectKey(pdmObjOfNode.PdmAttr["OBID"]);
                    if (nameFromPdmKey != null && nameFromPdmKey.Count() > 0)
                    {
                        pdmPartNumber = nameFromPdmKey;
                    }
                }
                // An empty or null name never matches and makes the relation surplus.
                if (!string.IsNullOrEmpty(pdmPartNumber) && cadNodeRefInfoDict.ContainsKey(pdmPartNumber))
                {
                    fittingCadNodeRefInfoDict.Add(pdmPartNumber, cadNodeRefInfoDict[pdmPartNumber]);
                    fittingPdmRelNodeList.Add(pdmNode);
                    // Removing the matched CAD key means a second relation to the same child part
                    // goes to the surplus list instead of being paired again. IsMissingInCad keeps
                    // the result on the relation for later use.
                    cadNodeRefInfoDict.Remove(pdmPartNumber);
                    pdmNode.IsMissingInCad = false;
                }
                else
                {
                    surplusPdmRelNodeList.Add(pdmNode);
                    pdmNode.IsMissingInCad = true;
                }
                pdmRelNodeList.RemoveAt(i);
            }

            // all remaining CAD nodes are on top of the original dictionary
            foreach (KeyValuePair<string, Dictionary<string, ICadOccurrenceNode>> cadNode in cadNodeRefInfoDict)
            {
                // Leftover CAD children are copied to the surplus dictionary, and then the input
                // dictionary obtained from GetDirectChildNodes is cleared.
                surplusCadNodeDict.Add(cadNode.Key, cadNode.Value);
            }
            cadNodeRefInfoDict.Clear();

            Message.Log("SyncStructurePdmToCad.FindFittingAndSurplusChildNodes -> output sizes:" + fittingCadNodeRefInfoDict.Count.ToString() + "/" + fittingPdmRelNodeList.Count.ToString() + ", " + surplusCadNodeDict.Count.ToString() + ", " + surplusPdmRelNodeList.Count.ToString());

            if (fittingCadNodeRefInfoDict.Count != fittingPdmRelNodeList.Count)
            {
                throw new PwbException("SyncStructurePdmToCad.FindFittingAndSurplusChildNodes -> fitting node sizes are not equal (" + fittingCadNodeRefInfoDict.Count.ToString() + " <-> " + fittingPdmRelNodeList.Count.ToString() + ")");
            }

            // The child key is rebuilt here: the right object's name, or for a part the name of
            // its first "Part CAD" document, with the auto-name override taken from that
            // document's OBID. It must equal the key used in the loop above for the lookup below
            // to succeed.
            for (int i = 0; i < fittingPdmRelNodeList.Count; i++)
            {
                IPdmRel pdmNode = fittingPdmRelNodeList[i];
                string cadPartNumberOfCurrentFittingNode = pdmNode.GetRightObject().BaseFilename;
                if (pdmNode.GetRightObject().BelongsToExternalAuthoringTool())
                {
                    cadPartNumberOfCurrentFittingNode = pdmNode.GetRightObject().ImportedFilename;
                }
                IPdmObj pdmObjOfNode = pdmNode.GetRightObject();

                if (pdmObjOfNode.GetPdmItemType().Equals("/Part"))
                {
                    var rels = pdmObjOfNode.GetRightRelations("Part CAD", ExpandMode.ConfiguredRevision);
                    if (rels.Count > 0)
                    {
                        var docOfNode = rels[0].GetRightObject();
                        if(docOfNode!=null)
                        {
                            cadPartNumberOfCurrentFittingNode = docOfNode.BaseFilename;
                            if (docOfNode.BelongsToExternalAuthoringTool())
                            {
                                cadPartNumberOfCurrentFittingNode = docOfNode.ImportedFilename;
                            }
                        }
                        // apply an auto-name rule if one is available
                        if (!string.IsNullOrEmpty(Settings.Instance.AutoNameRule) && docOfNode.PdmAttr.ContainsKey("OBID"))
                        {
                            string nameFromPdmKey = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetNameForPdmObjectKey(docOfNode.PdmAttr["OBID"]);
                            if (nameFromPdmKey != null && nameFromPdmKey.Count() > 0)
                            {
                                cadPartNumberOfCurrentFittingNode = nameFromPdmKey;
                            }
                        }
                    }
                }
                Dictionary<string, ICadOccurrenceNode> currentCadNodeDict = fittingCadNodeRefInfoDict[cadPartNumberOfCurrentFittingNode];
                // CompareInstances also sets the relation's IsDifferentFromCad flag; the result is
                // stored under the child part number for the caller's instance processing.
                InstanceComparisonInfo compareInfo = CompareInstances(cadPartNumberOfCurrentFittingNode, currentCadNodeDict, pdmNode);
                instanceInfoOfFittingNodesDict.Add(cadPartNumberOfCurrentFittingNode, compareInfo);
            }
        }

        // sync the structure and instances - based on the metadata attributes

        public static void SyncReferenceToCad(ICadReferenceNode cadRefNodeItf, IPdmObj pdmObjItf, bool addSurplusPdmNodeInstances = false)
        {
            // Links the CAD reference to its PDM object and to the PDM relations that point at it.
            // When addSurplusPdmNodeInstances is set and the object is an assembly, it also adds
            // CAD children for PDM structure relations; that flag is only set by SyncToCad for a
            // "Load" action.
            Message.Log("SyncStructurePdmToCad.SyncReferenceToCad -> '" + cadRefNodeItf.InternalInfoToString() + "' <-> '" + pdmObjItf.ToString() + "'");

            // The link is stored under the reference name and the PDM item type.
            CadPdmLinkContainerFactory.GetCadPdmLinkContainer().SetLinkToPdmObject(cadRefNodeItf.GetName(), pdmObjItf.GetPdmItemType(), pdmObjItf);

            IPdmObj pdmObjItfDocForStructure = pdmObjItf;
            // With CreatePart, the document and its part are linked both ways: a CAD document is
            // linked to the part on the left of its first "Part CAD" relation, and a part to the
            // document on its right, which then supplies the structure relations below.
            if (Settings.Instance.CreatePart)
            {
                if (pdmObjItf.GetPdmItemType().Equals("/CAD"))
                {
                    List<IPdmRel> leftRelations = pdmObjItf.GetLeftRelations("Part CAD", ExpandMode.ConfiguredRevision);
                    if (leftRelations != null && leftRelations.Count > 0)
                    {
                        IPdmObj leftObject = leftRelations[0].GetLeftObject();
                        if (leftObject != null)
                        {
                            CadPdmLinkContainerFactory.GetCadPdmLinkContainer().SetLinkToPdmObject(cadRefNodeItf.GetName(), leftObject.GetPdmItemType(), leftObject);
                            // The relation link uses the part's "item_number" attribute as the
                            // parent name and the reference name as the child.
                            CadPdmLinkContainerFactory.GetCadPdmLinkContainer().SetLinkToPdmRelation(leftObject.PdmAttr["item_number"], cadRefNodeItf.GetName(), leftRelations[0]);
                        }
                    }
                }
                else if (pdmObjItf.GetPdmItemType().Equals("/Part"))
                {
                    List<IPdmRel> rightRelations = pdmObjItf.GetRightRelations("Part CAD", ExpandMode.ConfiguredRevision);
                    if (rightRelations != null && rightRelations.Count > 0)
                    {
                        pdmObjItfDocForStructure = rightRelations[0].GetRightObject();
                        CadPdmLinkContainerFactory.GetCadPdmLinkContainer().SetLinkToPdmObject(cadRefNodeItf.GetName(), pdmObjItfDocForStructure.GetPdmItemType(), pdmObjItfDocForStructure);
                        CadPdmLinkContainerFactory.GetCadPdmLinkContainer().SetLinkToPdmRelation(pdmObjItf.PdmAttr["item_number"], cadRefNodeItf.GetName(), rightRelations[0]);
                    }
                }
            }

            // Left "/CAD Structure/Reference" relations lead to the objects that use this
            // document; each one is linked under the user's base file name and this reference's
            // name.
            var allCadStructureRels = pdmObjItfDocForStructure.GetLeftRelations("/CAD Structure/Reference", ExpandMode.ConfiguredRevision);
            foreach (IPdmRel cadStructureRel in allCadStructureRels)
            {
                GlobalData.GetCadRefInSessionForPartNumber(cadStructureRel.GetLeftObject().PdmAttr["item_number"]);
                CadPdmLinkContainerFactory.GetCadPdmLinkContainer().SetLinkToPdmRelation(cadStructureRel.GetLeftObject().BaseFilename, cadRefNodeItf.GetName(),
                    cadStructureRel);
            }

            // Without the flag the method stops after linking.
            if (!addSurplusPdmNodeInstances)
                return;

            if (IsAssembly(pdmObjItf))
            {
                Message.Log("SyncStructurePdmToCad.SyncReferenceToCad -> isAssembly is true -> calling 'ProcessSurplusPdmNodeInstances'");
                // add new nodes
                string structureRelationClass = "/CAD Structure/Structure";
                // Here the relation class is chosen by the object's own PDM class rather than by
                // UseBomPartStructure: "/Part/Assembly" and "/Part/Standard" use "Part BOM".
                if (pdmObjItf.GetPdmClass() == "/Part/Assembly" || pdmObjItf.GetPdmClass() == "/Part/Standard")
                {
                    structureRelationClass = "Part BOM";
                }
                // All right relations of that class are handed over, not only those missing in
                // CAD; ProcessSurplusPdmNodeInstances adds one CAD instance for each PDM instance
                // of each relation.
                List<IPdmRel> pdmRelNodeList = pdmObjItf.GetRightRelations(structureRelationClass, ExpandMode.ConfiguredRevision);
                // Adding happens for external-tool data, or in BOM mode when CAD is not the
                // master.
                if (pdmObjItf.BelongsToExternalAuthoringTool() || (Settings.Instance.UseBomPartStructure && !Settings.Instance.UseCadIsMaster))
                {
                    ProcessSurplusPdmNodeInstances(cadRefNodeItf, pdmRelNodeList);
                }
            }
        }

        /// <summary>
        /// An object counts as an assembly when its "pwbnx_is_assembly" attribute is "1", or
        /// otherwise when it has at least one structure relation of the class that matches the BOM
        /// setting.
        /// </summary>
        public static bool IsAssembly(IPdmObj pdmObjItf)
        {
            string assemblyTagAttrName = "pwbnx_is_assembly";
            bool isAssembly = false;
            if (pdmObjItf.PdmAttr.ContainsKey(assemblyTagAttrName) && pdmObjItf.PdmAttr[assemblyTagAttrName] == "1")
            {
                isAssembly = true;
            }
            else
            {
                if (!Settings.Instance.UseBomPartStructure && pdmObjItf.GetRightRelations("/CAD Structure/Structure", ExpandMode.ConfiguredRevision).Count > 0)
                {
                    isAssembly = true;
                }
                else
                {
                    if (Settings.Instance.UseBomPartStructure && pdmObjItf.GetRightRelations("Part BOM", ExpandMode.ConfiguredRevision).Count > 0)
                    {
                        isAssembly = true;
                    }
                }
            }
            return isAssembly;
        }

        /// <summary>
        /// Compares the CAD instances of one child part under the parent with the PDM instances of
        /// its relation, and flags the relation as different from CAD when either side has extra
        /// instances or some instances are modified.
        /// </summary>
        private static InstanceComparisonInfo CompareInstances(string childNodeCadPartNumber, Dictionary<string, ICadOccurrenceNode> fittingCadNodeDict, IPdmRel fittingPdmRelNode)
        {
            GetInstanceDictionaries(childNodeCadPartNumber, fittingCadNodeDict, fittingPdmRelNode, out Dictionary<string, ICadInstanceNode> cadInstanceDict, out Dictionary<string, IPdmInstance> pdmInstanceDict);

            InstanceComparisonInfo otherRelCompareInfo = InstanceComparisonInfo.CompareCadAndPdmInstances(cadInstanceDict, pdmInstanceDict);
            // A null comparison result leaves the relation's flag unchanged.
            if (otherRelCompareInfo != null)
            {
                if (otherRelCompareInfo.AdditionalCadInstances.Count > 0 || otherRelCompareInfo.AdditionalPdmInstances.Count > 0
                    || otherRelCompareInfo.ContainsModifiedInstances())
                {
                    fittingPdmRelNode.IsDifferentFromCad = true;
                }
                else
                {
                    // note that this is for the relation, not for the 'OccurrenceInstances'
                    // in this case there is a 'OccurrenceInstance node in the session that knows its state
                    // so we let the state be computed automatically
                    fittingPdmRelNode.IsDifferentFromCad = false;
                }
            }
            Message.Log(otherRelCompareInfo.ToString());
            Message.Log("");
            return otherRelCompareInfo;
        }

        /// <summary>
        /// Brings the CAD instances of one child part in line with PDM. Modified instances first
        /// get the PDM transformation unless loadAction is true; then, when the surplus counts
        /// differ or instance names are taken into account, PDM-only instances are added under the
        /// parent and CAD-only ones removed. Example: with 2 extra CAD and 2 extra PDM instances
        /// and names ignored, nothing is added or removed; with 1 and 2, both steps run.
        /// </summary>
        private static void ProcessDifferencesInInstances(ICadReferenceNode parentCadRefNodeItf, string childNodeCadPartNumber, InstanceComparisonInfo instCompOtherRel,
            bool loadAction = false, bool takeIntoAccountInstanceNames = true)
        {
            // first set the transformations

            if (!loadAction)
            {
                foreach (KeyValuePair<string, Tuple<ICadInstanceNode, IPdmInstance>> modInstKeyValue in instCompOtherRel.ModifiedInstances)
                {
                    Message.Log("SyncStructurePdmToCad.ProcessDifferencesInInstances -> setting trafo for '" + modInstKeyValue.Key + "'");

                    TransformationMatrix origCadTrafoMatrix = modInstKeyValue.Value.Item1.GetTrafoMatrix();
                    Message.Log("originalCadTrafoMatrix:" + origCadTrafoMatrix.ToString());
                    TransformationMatrix modifiedPdmTrafoMatrix = modInstKeyValue.Value.Item2.GetTrafoMatrix();
                    Message.Log("modifiedPdmTrafoMatrix :" + modifiedPdmTrafoMatrix.ToString());

                    // The PDM placement overwrites the CAD one; the original CAD matrix is only
                    // logged.
                    modInstKeyValue.Value.Item1.SetTrafoMatrix(modifiedPdmTrafoMatrix);
                }
            }

            // take care of missing and additional instances second

            if (!(instCompOtherRel.AdditionalCadInstances.Count == instCompOtherRel.AdditionalPdmInstances.Count) | takeIntoAccountInstanceNames)
            {
                // New instances need the child's reference in the session; without it the
                // additions are skipped, but the removals below still run.
                ICadReferenceNode childCadRefNode = GlobalData.GetCadRefInSessionForPartNumber(childNodeCadPartNumber);
                if (childCadRefNode != null)
                {
                    foreach (KeyValuePair<string, IPdmInstance> newInstKeyValue in instCompOtherRel.AdditionalPdmInstances)
                    {
                        Message.Log("SyncStructurePdmToCad.ProcessDifferencesInInstances -> adding CAD instance for '" + newInstKeyValue.Key + "'");
                        string pdmCadPartNumber = newInstKeyValue.Value.GetReferenceRelation().GetRightObject().BaseFilename;
                        if (newInstKeyValue.Value.GetReferenceRelation().GetRightObject().BelongsToExternalAuthoringTool())
                        {
                            pdmCadPartNumber = newInstKeyValue.Value.GetReferenceRelation().GetRightObject().ImportedFilename;
                        }
                        // Each new PDM instance must point to the same child part number;
                        // otherwise a PwbException is thrown before further instances are added
                        // and before any removals.
                        if (pdmCadPartNumber != childNodeCadPartNumber)
                        {
                            throw new PwbException("SyncStructurePdmToCad.ProcessDifferencesInInstances -> the CAD part numbers '" +
                                pdmCadPartNumber + "' and '" + childNodeCadPartNumber + "' don't match.");
                        }
                        Message.Log("SyncStructurePdmToCad.ProcessDifferencesInInstances -> processing instance '" + newInstKeyValue.Key + "'");
                        // Each new instance is built from the PDM instance, which carries its
                        // placement.
                        parentCadRefNodeItf.AddChildNode(childCadRefNode, newInstKeyValue.Value);
                    }
                }
                else
                {
                    Message.Log("SyncStructurePdmToCad.ProcessDifferencesInInstances -> no document found in the session for '" + childNodeCadPartNumber + "'");
                }

                // Removal runs whether or not the child reference was found in the session.
                foreach (KeyValuePair<string, ICadInstanceNode> remInstKeyValue in instCompOtherRel.AdditionalCadInstances)
                {
                    Message.Log("SyncStructurePdmToCad.ProcessDifferencesInInstances -> removing CAD instance '" + remInstKeyValue.Key + "'");
                    parentCadRefNodeItf.RemoveChildInstance(remInstKeyValue.Value);
                }
            }
        }

        /// <summary>
        /// Collects the existing CAD instances of one child part and the PDM instances of its
        /// relation, both keyed by instance key. The CAD instances are read from the parent
        /// reference of the first occurrence, so the occurrence dictionary must not be empty; when
        /// that parent has no reference node, both dictionaries stay empty.
        /// </summary>
        private static void GetInstanceDictionaries(string CadPartNumber, Dictionary<string, ICadOccurrenceNode> fittingCadNodeDict,
                                                     IPdmRel fittingPdmRelNode,
                                                     out Dictionary<string, ICadInstanceNode> cadInstanceDict, out Dictionary<string, IPdmInstance> pdmInstanceDict)
        {
            cadInstanceDict = new Dictionary<string, ICadInstanceNode>();
            pdmInstanceDict = new Dictionary<string, IPdmInstance>();

            // caching
            Message.Log("CAD:");
            foreach (KeyValuePair<string, ICadOccurrenceNode> cadOccurrenceEntry in fittingCadNodeDict)
            {
                Message.Log("\t'" + cadOccurrenceEntry.Key + "' -> '" + cadOccurrenceEntry.Value.InternalInfoToString() + "'");
            }
            Message.Log("PDM:'" + fittingPdmRelNode.ToString(true, true) + "'");
            ICadOccurrenceNode firstChildOccurrence = fittingCadNodeDict.ElementAt(0).Value;
            Message.Log("ProcessInstancesOfFittingChildNodes -> firstChildOccurrence:'" + firstChildOccurrence.InternalInfoToString());

            ICadOccurrenceNode parentOfFirstChildOccurrence = firstChildOccurrence.GetParentNode();
            Message.Log("ProcessInstancesOfFittingChildNodes -> parentOfFirstChildOccurrence:'" + parentOfFirstChildOccurrence.InternalInfoToString());
            bool addToCadCache = false;
            ICadReferenceNode parentReferenceNode = parentOfFirstChildOccurrence.GetReferenceNode(addToCadCache);
            if (parentReferenceNode != null)
            {
                Message.Log("SyncStructurePdmToCad.ProcessInstancesOfFittingChildNodes -> parentReferenceNode:'" + parentReferenceNode.InternalInfoToString());
                // The result maps part numbers to instance dictionaries; if it has no entry for
                // this part, the CAD side stays empty and this is only logged.
                var instanceDicList = parentReferenceNode.GetChildInstanceNodes(CadPartNumber);
                if (instanceDicList.ContainsKey(CadPartNumber))
                {
                    cadInstanceDict = instanceDicList[CadPartNumber];
                }
                else
                {
                    Message.Log("Cannot retrieve CAD instances");
                }

                Message.Log("CAD instances:");
                foreach (KeyValuePair<string, ICadInstanceNode> cadEntry in cadInstanceDict)
                {
                    Message.Log("\t'" + cadEntry.Key + "' -> '" + cadEntry.Value.InternalInfoToString() + "'");
                    Message.Log("\t" + cadEntry.Value.GetTrafoMatrix().ToString());
                }

                Message.Log("PDM instances:");
                if (fittingPdmRelNode.PwbInfoAttr.ContainsKey("CadInstanceNames"))
                {
                    Message.Log("\t" + fittingPdmRelNode.PwbInfoAttr["CadInstanceNames"]);
                }
                if (fittingPdmRelNode.PwbInfoAttr.ContainsKey("OrigCadInstanceNames"))
                {
                    Message.Log("\t" + fittingPdmRelNode.PwbInfoAttr["OrigCadInstanceNames"] + " (orig)");
                }

                // The PDM instances are read only here, after the parent reference was found.
                pdmInstanceDict = fittingPdmRelNode.GetInstances();
                foreach (KeyValuePair<string, IPdmInstance> pdmEntry in pdmInstanceDict)
                {
                    Message.Log("\t'" + pdmEntry.Key + "' -> " + pdmEntry.Value.GetTrafoMatrix().ToString());
                }

            }

        }

        /// <summary>
        /// Removes from the parent the CAD instances of child parts that have no PDM relation.
        /// Instances are fetched once with an empty part-number argument and matched first by part
        /// number, then by occurrence key, so an occurrence whose key has no instance of the same
        /// key is left alone.
        /// </summary>
        private static void ProcessSurplusCadNodeInstances(ICadReferenceNode parentCadRefNodeItf, Dictionary<string, Dictionary<string, ICadOccurrenceNode>> surplusCadNodeDict)
        {
            var instanceDict = parentCadRefNodeItf.GetChildInstanceNodes("");
            foreach(KeyValuePair<string, Dictionary<string, ICadOccurrenceNode>> entry in surplusCadNodeDict)
            {
                if(instanceDict.ContainsKey(entry.Key))
                {
                    var instanceDictOfPart = instanceDict[entry.Key];
                    foreach(KeyValuePair<string, ICadOccurrenceNode> occEntry in entry.Value)
                    {
                        if(instanceDictOfPart.ContainsKey(occEntry.Key))
                        {
                            Message.Log("SyncStructurePdmToCad.ProcessSurplusCadNodeInstances -> processing instance '" + occEntry.Key + "'");
                            parentCadRefNodeItf.RemoveChildInstance(instanceDictOfPart[occEntry.Key]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds CAD instances for PDM child relations and opens child files that are not yet in the
        /// session. Afterwards it starts a new sync of the parent with "Load", using as
        /// parentPdmObj the left object of the last relation seen, skipped relations included.
        /// </summary>
        private static void ProcessSurplusPdmNodeInstances(ICadReferenceNode parentCadRefNodeItf, List<IPdmRel> surplusChildPdmRelNodes)
        {
            IPdmObj parentPdmObj = null;

            foreach (IPdmRel pdmNode in surplusChildPdmRelNodes)
            {
                string childPdmPartNumber = "";
                IPdmObj pdmDocument = pdmNode.GetRightObject();
                if (pdmDocument.BelongsToExternalAuthoringTool())
                {
                    // For external-tool data the part number is the external file name without its
                    // extension; for example "bracket.stp" gives "bracket". Names of four
                    // characters or fewer, or with no dot after the first character, leave it
                    // empty.
                    if (pdmDocument.ExternalFilename.Count() > 4 && pdmDocument.ExternalFilename.LastIndexOf('.') > 0)
                    {
                        childPdmPartNumber = pdmDocument.ExternalFilename.Substring(0, pdmDocument.ExternalFilename.LastIndexOf('.'));
                    }
                }
                else
                {
                    childPdmPartNumber = pdmDocument.BaseFilename;
                }
                ICadReferenceNode childCadRefNodeInSession = GlobalData.GetCadRefInSessionForPartNumber(childPdmPartNumber);

                IPdmObj pdmDocumentForStructureRelation = pdmNode.GetRightObject();
                parentPdmObj = pdmNode.GetLeftObject();

                // if the CAD node has not been found, we need to open the document first
                if (childCadRefNodeInSession == null)
                {
                    Message.Log("SyncStructurePdmToCad.ProcessSurplusPdmNodeInstances -> no document found in the session for '" + childPdmPartNumber + "'");
                    string cadFileName = null;
                    // The file name only decides whether opening is tried. External-tool data uses
                    // the configured format attribute (the CAD document's for parts) or the base
                    // name plus ".prt". Other data uses the "CadFileName" info attribute, and a
                    // part without a CAD document gets "" and is skipped.
                    if (pdmDocumentForStructureRelation.BelongsToExternalAuthoringTool())
                    {
                        if (pdmDocumentForStructureRelation.GetPdmClass().StartsWith("/Part"))
                        {
                            if (pdmDocumentForStructureRelation.CorrespondingCadDocument != null && !string.IsNullOrEmpty(Settings.Instance.ImportExternalCadFormatAttribut) && pdmDocumentForStructureRelation.CorrespondingCadDocument.PdmAttr.ContainsKey(Settings.Instance.ImportExternalCadFormatAttribut))
                            {
                                cadFileName = pdmDocumentForStructureRelation.CorrespondingCadDocument.PdmAttr[Settings.Instance.ImportExternalCadFormatAttribut];
                            }
                            else
                            {
                                cadFileName = pdmDocumentForStructureRelation.BaseFilename + ".prt";
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(Settings.Instance.ImportExternalCadFormatAttribut) && pdmDocumentForStructureRelation.PdmAttr.ContainsKey(Settings.Instance.ImportExternalCadFormatAttribut))
                            {
                                cadFileName = pdmDocumentForStructureRelation.PdmAttr[Settings.Instance.ImportExternalCadFormatAttribut];
                            }
                            else
                            {
                                cadFileName = pdmDocumentForStructureRelation.BaseFilename + ".prt";
                            }
                        }
                    }
                    else
                    {
                        if (pdmDocumentForStructureRelation.GetPdmClass().StartsWith("/Part"))
                        {
                            if (pdmDocumentForStructureRelation.CorrespondingCadDocument != null)
                            {
                                cadFileName = pdmDocumentForStructureRelation.CorrespondingCadDocument.PwbInfoAttr["CadFileName"];
                            }
                            else
                            {
                                cadFileName = "";
                            }
                        }
                        else
                        {
                            cadFileName = pdmDocumentForStructureRelation.PwbInfoAttr["CadFileName"];
                        }
                    }
                    if (!string.IsNullOrEmpty(cadFileName))
                    {
                        // The absolute path is only logged; the file is opened from an Item built
                        // around the PDM object.
                        string absoluteCadPath = Settings.Instance.XmapDir + Path.DirectorySeparatorChar + cadFileName;
                        Message.Log("SyncStructurePdmToCad.ProcessSurplusPdmNodeInstances -> '" + childPdmPartNumber + "' / '" + cadFileName + "' / '" + absoluteCadPath + "'");

                        // After opening, the session is searched again; if the child is still
                        // missing, this relation is skipped and no instances are added for it.
                        NXUtilities.OpenFileInNX(new Item(null, null, null, pdmDocumentForStructureRelation, "/CAD/Mechanical/Part", null, true), false, false, false);

                        // now we try again to find the node in the session
                        childCadRefNodeInSession = GlobalData.GetCadRefInSessionForPartNumber(childPdmPartNumber);
                        if (childCadRefNodeInSession != null)
                        {
                            Message.Log("SyncStructurePdmToCad.ProcessSurplusPdmNodeInstances -> found childCadRefNodeInSession:" + childCadRefNodeInSession.InternalInfoToString());
                        }
                        else
                        {
                            Message.Log("SyncStructurePdmToCad.ProcessSurplusPdmNodeInstances -> childCadRefNodeInSession is still 'null', continuing !");
                            continue;
                        }
                    }
                    else
                    {
                        // No file name means the child cannot be opened, so the relation is left
                        // out.
                        continue;
                    }
                }

                // One CAD child instance is added per PDM instance, all under the parent
                // reference.
                foreach (KeyValuePair<string, IPdmInstance> pdmInstanceKeyValuePair in pdmNode.GetInstances())
                {
                    Message.Log("SyncStructurePdmToCad.ProcessSurplusPdmNodeInstances -> processing instance '" + pdmInstanceKeyValuePair.Key + "'");
                    parentCadRefNodeItf.AddChildNode(childCadRefNodeInSession, pdmInstanceKeyValuePair.Value);
                }
            }

            // after it, the structure should be equal - check the occurrences

            if (parentPdmObj != null && surplusChildPdmRelNodes.Count > 0)
            {
                // The parent's values are cached before the new pass.
                parentCadRefNodeItf.CacheAllValues();
                Dictionary<string, string> parentModificationInfoDict = new Dictionary<string, string>
                {
                    { "Action", "Load" }
                };
                // Re-enters SyncToCad with a fresh context whose action is "Load", wrapping the
                // parent reference and PDM object in a new Item, so the parent is linked and
                // compared again after the additions.
                SyncToCad(new Item(null, null, parentCadRefNodeItf, parentPdmObj, "/CAD/Mechanical/Part", null, true), parentModificationInfoDict);
            }
        }


    }
}
