/*
 * Expands, downloads, replaces and adds components for the Engine's load events. Each expand
 * handler picks a relation class, direction and depth from the event type and context. ExpandItems
 * then sends one expand request for the items that come from the server and collects the OBIDs of
 * the nodes on the parent side of the returned relations. DownloadFiles checks out all given
 * items, binding templates to the objects the server returns, and downloads each file its status
 * allows. It collects every problem into one exception at the end. Replace and AddComponent go
 * through LoadPart, which expands, downloads, opens and links the new part before the NX change
 * and the cache refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.DataStore.CacheImpl;
using TELDEVIA.PDM.NXCoreConnector;
using TELDEVIA.PDM.NXCoreConnector.CadInfoCache;

namespace TELDEVIA.PDM.BL
{
    /// <summary>
    /// Expand, download, replace and add component.
    /// </summary>
    public static partial class Events
    {
        #region registration
        private static void RegisterLoad()
        {
            Message.Log("Events.RegisterLoad -> registering expand, download, replace and add component", 1);
            Engine.DoExpandCurrent += ExpandCurrent;
            Engine.DoExpandAsSaved += ExpandAsSaved;
            Engine.DoExpandReleased += ExpandReleased;
            Engine.DoDownload += Download;
            Engine.DoDownloadStructure += DownloadStructure;
            Engine.DoReplace += Replace;
            Engine.DoAddComponent += AddComponent;
        }
        #endregion

        #region expand
        private static void ExpandCurrent(object sender, NXCoreConnectorEventArgs args)
        {
            Expand(args, "Current");
        }

        private static void ExpandAsSaved(object sender, NXCoreConnectorEventArgs args)
        {
            Expand(args, "AsSaved");
        }

        private static void ExpandReleased(object sender, NXCoreConnectorEventArgs args)
        {
            Expand(args, "Released");
        }

        /// <summary>
        /// The defaults are the CAD structure relation, read left to right, with depth sent as
        /// "-1". The event types below override them.
        /// </summary>
        private static void Expand(NXCoreConnectorEventArgs args, string expandMode)
        {
            string relationClass = "/CAD Structure/Structure";
            bool leftToRight = true;
            int depth = -1;
            switch (args.Type)
            {
                case EventType.ExpandNXData: // LOAD_TYPE_TCVIS: the CAD documents of a Part
                    relationClass = "Part CAD";
                    depth = 1;
                    break;
                case EventType.ExpandAsBOM: // LOAD_TYPE_PART_BOM
                    // Several relation classes are joined with ';' into one parameter.
                    relationClass = "Part BOM;Part CAD";
                    break;
                case EventType.ExpandFamilyMembers: // LOAD_TYPE_FAMILY_EXPAND: the member is Left
                    relationClass = "/CAD Structure/Family";
                    leftToRight = false;
                    depth = 1;
                    break;
                case EventType.ExpandPartParent: // SEND_RC_ATTS: the Part of a CAD document
                    relationClass = "Part CAD";
                    leftToRight = false;
                    depth = 1;
                    break;
            }
            if (args.Context == EventContext.LoadWithLinks) // CONTEXT_BOTH
            {
                // For example, ExpandAsBOM with LoadWithLinks sends "Part BOM;Part CAD;/CAD
                // Structure/Reference".
                relationClass += ";/CAD Structure/Reference";
            }
            Message.Log("Events.Expand -> " + args.Type + " / " + expandMode + " / '" + relationClass + "', " + args.InputItems.Count + " item(s)");

            // Items not retrieved from PDM are neither sent nor reported.
            List<Item> roots = args.InputItems.Where(it => it.IsRetrievedFromPDM).ToList();
            HashSet<string> expanded = ExpandItems(roots, expandMode, relationClass, leftToRight, depth);
            foreach (Item root in roots)
            {
                args.Results.Add(new EventResult(root, true, expanded.Contains(root.OBID) ? "expanded" : "nothing to expand"));
            }
            // loading a structure (children, or with links) of items without one: the caller loads them as single parts
            if (expanded.Count == 0 && (args.Context == EventContext.Load || args.Context == EventContext.LoadWithLinks) && args.InputItems.Count > 0)
            {
                // Thrown only in a load context when no root had any relation. SuccessfullyHandled
                // then stays unset.
                throw new ExceptionItemNotExpandable(args.InputItems[0]);
            }
            args.SuccessfullyHandled = true;
        }

        /// <summary>
        /// Asks the server for the related objects of the roots and returns the OBIDs of the nodes that have some.
        /// </summary>
        private static HashSet<string> ExpandItems(List<Item> roots, string expandMode, string relationClass, bool leftToRight, int depth)
        {
            HashSet<string> expanded = new HashSet<string>();
            // An empty root list sends no request.
            if (roots.Count == 0)
            {
                return expanded;
            }
            Backend.Instance.Execute("expand", roots.Select(it => new XElement("o", Backend.NewA("OBID", it.OBID))),
                ("expandMode", expandMode), ("relationClass", relationClass),
                ("direction", leftToRight ? "LeftToRight" : "RightToLeft"), ("depth", depth.ToString()));
            foreach (XElement r in Backend.Instance.LastAnswer.Elements("r"))
            {
                // The parent side is Left for LeftToRight and Right for RightToLeft. For example,
                // a Part CAD relation read right to left from a CAD document records the
                // document's OBID. With a deeper depth, nodes below the roots can appear here as
                // well.
                expanded.Add(Backend.ValueOfA(r, leftToRight ? "Left" : "Right"));
            }
            return expanded;
        }
        #endregion

        #region download
        private static void Download(object sender, IEnumerable<Item> items, bool loadWithLinks)
        {
            DownloadFiles(items.ToList());
        }

        private static void DownloadStructure(object sender, IEnumerable<Item> items, bool loadWithLinks)
        {
            List<Item> files = new List<Item>();
            foreach (Item item in items)
            {
                // Related CAD items are merged by item number, and the first one found wins. The
                // merged list is downloaded in one call.
                foreach (Item related in item.GetListOfRelatedCADItemsFromPDM(loadWithLinks, true))
                {
                    if (!files.Exists(it => it.ItemNumber == related.ItemNumber))
                    {
                        files.Add(related);
                    }
                }
            }
            DownloadFiles(files);
        }

        /// <summary>
        /// Fetches the native files of the CAD documents into their folder (XmapDir), as their download status allows.
        /// Items not from the server (templates) are looked up by class and item number.
        /// </summary>
        private static void DownloadFiles(List<Item> items)
        {
            Message.Log("Events.DownloadFiles -> " + items.Count + " item(s) to " + Settings.Instance.XmapDir);
            if (items.Count == 0)
            {
                return;
            }
            // Items not from the server are sent by class and item number. All other items are
            // sent by OBID, in one checkOut request.
            List<Item> templates = items.Where(it => !it.IsRetrievedFromPDM).ToList();
            Backend.Instance.Execute("checkOut", items.Select(it => templates.Contains(it)
                ? new XElement("o", Backend.NewA("Class", it.Class), Backend.NewA("item_number", it.ItemNumber))
                : new XElement("o", Backend.NewA("OBID", it.OBID))));
            IPdmGraph graph = PdmGraphFactory.GetPdmGraph();
            foreach (Item item in templates)
            {
                // A template is matched case-insensitively on item_number. Its object is then
                // looked up in the graph, which Execute has just updated from this answer.
                XElement o = Backend.Instance.LastAnswer.Elements("o").FirstOrDefault(el => String.Equals(Backend.ValueOfA(el, "item_number"), item.ItemNumber, StringComparison.OrdinalIgnoreCase));
                if (o != null)
                {
                    item.SetCorrespondingPdmObject(graph.GetObjectFromKey(Backend.ValueOfA(o, "OBID")));
                }
            }

            List<string> problems = new List<string>();
            foreach (Item item in items)
            {
                // Problems are collected rather than thrown, so the remaining items are still
                // downloaded.
                if (!item.FileExistsOnServer())
                {
                    problems.Add(item.ItemNumber + ": there is no file on the server.");
                    continue;
                }
                Tuple<string, DownloadStatus> status = item.GetDownloadStatus();
                Message.Log("Events.DownloadFiles -> " + item.ItemNumber + ": " + status.Item2 + " (" + status.Item1 + ")");
                // Downloaded items are skipped, and DownloadNotPossible is reported with its
                // status text. Every other status, including DownloadAfterUserDecision and
                // WrongApplication, is downloaded here.
                if (status.Item2 == DownloadStatus.Downloaded)
                {
                    continue;
                }
                if (status.Item2 == DownloadStatus.DownloadNotPossible)
                {
                    problems.Add(item.ItemNumber + ": " + status.Item1);
                    continue;
                }
                // Items of an external authoring tool are fetched by their external file name.
                Backend.Instance.DownloadFile(item.BelongsToExternalAuthoringTool() ? item.ExternalFilename : item.Filename, item.OBID, item.GetFullLocalFileName());
                item.LocalModificationTimeUpdate();
            }
            if (problems.Count > 0)
            {
                // Raised once after the loop, listing one line per item that was not downloaded.
                throw new MyException("Not downloaded:\n" + String.Join("\n", problems));
            }
        }
        #endregion

        #region replace and add component
        private static void Replace(object sender, NXCoreConnectorReplaceEventArgs args)
        {
            Message.Log("Events.Replace -> component " + args.ComponentToReplace + " of '" + args.ComponentFatherItem?.ItemNumber + "' by '" + args.ReplaceItem.ItemNumber + "'");
            // The new part is loaded and open before NX replaces the component. The NX caches are
            // refreshed after the change.
            LoadPart(args.ReplaceItem);
            NXUtilities.ReplaceFilesInNX(args.ComponentToReplace, args.ReplaceItem);
            CadInfoUtil.UpdateComponentDictionary();
            CadInfoUtil.UpdateCachedNames(true);
            // the component now stands for the other part: its cached values are read again
            CadInfoUtil.ToIComponent((NXOpen.Assemblies.Component)NXOpen.Utilities.NXObjectManager.Get((NXOpen.Tag)args.ComponentToReplace), true);
            args.Results.Add(new EventResult(args.ReplaceItem, true, "replaced"));
            args.SuccessfullyHandled = true;
        }

        private static void AddComponent(object sender, NXCoreConnectorAddComponentEventArgs args)
        {
            Message.Log("Events.AddComponent -> '" + args.ComponentToAdd.ItemNumber + "' under '" + args.ComponentFather_Item?.ItemNumber + "' (" + args.ComponentFather_Tag + ")");
            // The part is loaded before NX adds it under the parent tag, and the component cache
            // is refreshed afterwards.
            LoadPart(args.ComponentToAdd);
            NXUtilities.AddComponent(args.ComponentFather_Tag, args.ComponentToAdd);
            CadInfoUtil.UpdateComponentDictionary();
            args.Results.Add(new EventResult(args.ComponentToAdd, true, "added"));
            args.SuccessfullyHandled = true;
        }

        /// <summary>
        /// Downloads the item with its current structure, opens it in NX without displaying it and links it to the item.
        /// </summary>
        private static void LoadPart(Item item)
        {
            // The expand runs first so that its relations are merged into the graph before
            // DownloadStructure collects the related CAD items.
            ExpandItems(new List<Item>() { item }, "Current", "/CAD Structure/Structure", true, -1);
            DownloadStructure(null, new List<Item>() { item }, false);
            // The part is opened without display only when it is not open in NX already.
            if (!NXUtilities.OpenedInNX(item))
            {
                NXUtilities.OpenFileInNX(item, false);
            }
            LinkToCad(item);
        }

        /// <summary>
        /// Links the item's NX part, and the components of it that are PDM children, to their items without changing the part.
        /// </summary>
        private static void LinkToCad(Item item)
        {
            SyncStructurePdmToCad.SyncToCad(item, new Dictionary<string, string>() { { "Action", "Update" } });
        }
        #endregion
    }
}
