using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.DataStore.CacheImpl;
using TELDEVIA.PDM.NXCoreConnector.CadInfoCache;

namespace TELDEVIA.PDM.NXCoreConnector
{
    using System;

    /// <summary>
    /// Helper class for accessing to the myNX NX session
    /// </summary>
    public static class NXUtilities
    {

        #region Help Fields

        /// <summary>
        /// Brace-joined list of configured attribute names, e.g. names A and B give "{A}{B}"; built
        /// by the settings loader or read back from an item, and stored under CadUDPNames. Being
        /// static, it is overwritten by every loader call.
        /// </summary>
        private static string udpName;

        /// <summary>
        /// Brace-joined display names in the same order as udpName; the split display names are the
        /// titles looked up in the NX part when SyncUserDefAttrToPlm reads values.
        /// </summary>
        private static string udpDisplayName;

        /// <summary>
        /// Brace-joined attribute values, e.g. "{10}{}" when the second value is missing;
        /// SyncUserDefAttrToPlm rebuilds it from udpValues and the item loader splits it back into
        /// udpValues.
        /// </summary>
        private static string udpValue;

        /// <summary>
        /// Brace-joined direction texts such as "{PdmToCad}{}"; each split entry is turned into an
        /// enum value by GetUDPUpdateDirection.
        /// </summary>
        private static string udpUpdateDirection;

        /// <summary>
        /// The four arrays are parallel: index i of udpNames, udpDisplayNames, udpUpdateDirections
        /// and udpValues describes the same attribute, so code filling one must keep the others in
        /// the same order.
        /// </summary>
        private static string[] udpNames;

        private static string[] udpUpdateDirections;

        private static string[] udpDisplayNames;

        /// <summary>
        /// Per-attribute values; the settings loader sets it to null, the item loader fills it by
        /// splitting udpValue, and SyncUserDefAttrToPlm allocates a fresh array sized to udpNames.
        /// </summary>
        private static string[] udpValues;

        #endregion Help Fields

        #region Public Methods

        /// <summary>
        /// Gets the major NX session version
        /// </summary>
        public static string GetNXSessionVersion()
        {
            // Reads the major version from the session's environment, so it reports what the
            // running session holds; GetNXVersion reports the version of the referenced NXOpen
            // assembly instead, and the two can differ.
            return NXOpen.Session.GetSession().GetEnvironmentVariableValue("UGII_MAJOR_VERSION");
        }

        /// <summary>
        /// Computes an axis-aligned bounding box over the solid bodies of the item's loaded part,
        /// with faceted bodies as a fallback, and stores it in item.BoundingBox. Only CAD document
        /// items are handled; if the part cannot be found the exception is logged and the item's
        /// box is left untouched.
        /// </summary>
        public static void UpdateBoundingBoxAttribute(Item item)
        {
                        
            if (item.IsCADDocument())
            {
                NXOpen.UF.UFSession ufSess = NXOpen.UF.UFSession.GetUFSession();

                NXOpen.Part prt = null;
                try
                {
                    prt = GetPartInNX(item);
                }
                catch (Exception ex)
                {
                    Message.Log(" -> caught exception '" + ex.Message + "'");
                    Message.Log(ex.StackTrace);                    
                    return;
                }

                // Layout used throughout: indexes 0 to 2 hold the minimum X, Y, Z and 3 to 5 the
                // maximum, which is why the merge loops take the smaller value for the first three
                // and the larger for the last three. A part without bodies keeps six zeros.
                double[] boundingBox = new double[6];

                //
                //  Get bounding box for bodies if available
                //
                if (prt.Bodies != null)
                {
                    System.Collections.IEnumerator enumerator = prt.Bodies.GetEnumerator();
                    // The first body seeds the box directly instead of being merged into the
                    // zero-filled array; merging into zeros would pull a box lying at positive
                    // coordinates back to the origin, e.g. 5..10 would become 0..10.
                    enumerator.MoveNext();
                    if (enumerator.Current != null)
                    {
                        double[] tempBoundingBox = new double[6];
                        NXOpen.Body body = (NXOpen.Body)enumerator.Current;
                        ufSess.Modl.AskBoundingBox(body.Tag, tempBoundingBox);
                        for (int i = 0; i < 6; i++)
                        {
                            boundingBox[i] = tempBoundingBox[i];
                        }
                        enumerator.MoveNext();
                    }
                    // Each further body widens the box. Example: a seed of (0,0,0)-(10,5,5) merged
                    // with (-2,1,0)-(8,12,3) gives (-2,0,0)-(10,12,5). The loop stops when the
                    // enumerator's Current is null.
                    while (enumerator.Current != null)
                    {
                        double[] tempBoundingBox = new double[6];
                        NXOpen.Body body = (NXOpen.Body)enumerator.Current;
                        ufSess.Modl.AskBoundingBox(body.Tag, tempBoundingBox);
                        for (int i = 0; i < 3; i++)
                        {
                            if (tempBoundingBox[i] < boundingBox[i])
                            {
                                boundingBox[i] = tempBoundingBox[i];
                            }
                        }
                        for (int i = 3; i < 6; i++)
                        {
                            if (tempBoundingBox[i] > boundingBox[i])
                            {
                                boundingBox[i] = tempBoundingBox[i];
                            }
                        }
                        enumerator.MoveNext();
                    }
                }

                //
                //  Add bounding box of faceted bodies only if there is no bounding box from body.
                //
                if (prt.FacetedBodies != null)
                {
                    System.Collections.IEnumerator enumerator = prt.FacetedBodies.GetEnumerator();
                    enumerator.MoveNext();
                    // Faceted bodies seed the box only while it is still all zeros, that is when
                    // no solid body contributed. When the box is already filled this block is
                    // skipped, and the loop below then starts at the first faceted body and widens
                    // the existing box with every faceted body.
                    if (enumerator.Current != null && boundingBox[0] == 0 && boundingBox[1] == 0 && boundingBox[2] == 0 && boundingBox[3] == 0 && boundingBox[4] == 0 && boundingBox[5] == 0)
                    {
                        double[] tempBoundingBox = new double[6];
                        NXOpen.Facet.FacetedBody facetedBody = (NXOpen.Facet.FacetedBody)enumerator.Current;
                        ufSess.Modl.AskBoundingBox(facetedBody.Tag, tempBoundingBox);
                        for (int i = 0; i < 6; i++)
                        {
                            boundingBox[i] = tempBoundingBox[i];
                        }
                        enumerator.MoveNext();
                    }
                    while (enumerator.Current != null)
                    {
                        double[] tempBoundingBox = new double[6];
                        NXOpen.Facet.FacetedBody facetedBody = (NXOpen.Facet.FacetedBody)enumerator.Current;
                        ufSess.Modl.AskBoundingBox(facetedBody.Tag, tempBoundingBox);
                        for (int i = 0; i < 3; i++)
                        {
                            if (tempBoundingBox[i] < boundingBox[i])
                            {
                                boundingBox[i] = tempBoundingBox[i];
                            }
                        }
                        for (int i = 3; i < 6; i++)
                        {
                            if (tempBoundingBox[i] > boundingBox[i])
                            {
                                boundingBox[i] = tempBoundingBox[i];
                            }
                        }
                        enumerator.MoveNext();
                    }

                }

                UnitSystem uSys = prt.ToIBasePart(false)
                    .GetUnits();

                double factor = 1.0;
                if (uSys.Equals(UnitSystem.Metric))
                {
                    factor = 25.4;
                    for (int i = 0; i < 6; i++)
                    {
                        boundingBox[i] = boundingBox[i] * factor;
                    }
                }

                // The stored array keeps the min-then-max order built above.
                item.BoundingBox = boundingBox;
            }
        }

        /// <summary>
        /// Returns the name of the product with which the application is compatible
        /// </summary>
        /// <returns>The name of the product</returns>
        public static string GetNXVersion()
        {
            // Returns the version of the loaded NXOpen assembly as a dotted version string,
            // independent of the session's environment variable read by GetNXSessionVersion.
            return System.Reflection.Assembly.GetAssembly(typeof(NXOpen.Session)).GetName().Version.ToString();
        }

        /// <summary>
        /// Returns the items selected in NX
        /// </summary>
        /// <returns>Item list</returns>
        public static List<Item> GetSelectedItemsFromNX()
        {
            // Reads the current NX selection and turns each selected component or component
            // assembly into an Item backed by its PDM object; with nothing selected it falls back
            // to the work part, looked up in Cache by leaf name. Selections without a PDM object
            // are left out, and no two returned items share ItemNumber and Class.
            NXOpen.Selection mySelection = NXOpen.UI.GetUI().SelectionManager;
            int selectedCount = mySelection.GetNumSelectedObjects();

            // Only objects whose runtime type name is one of these two are processed; any other
            // selected object, such as a body or an edge, is skipped by the check below without
            // error.
            StringCollection objKindsToProcess = new StringCollection()
            {
                "NXOpen.Assemblies.Component"
                ,"NXOpen.Assemblies.ComponentAssembly"
            };

            List<Item> itemList = new List<Item>();

            if (0 < selectedCount)
            {
                for (int i = 0; i < selectedCount; i++)
                {
                    // The comparison uses the full runtime type name, so a subclass of these NX
                    // types would not match.
                    if (objKindsToProcess.Contains(mySelection.GetSelectedTaggedObject(i).GetType().ToString()))
                    {
                        NXOpen.TaggedObject taggedObj = mySelection.GetSelectedTaggedObject(i);

                        Message.Log("NXUtilities.GetSelectedItemsFromNX -> (" + (i + 1) + "/" + selectedCount + ") -> '" + taggedObj + "'");

                        // Purely diagnostic: logs details of the selected object and builds
                        // temporary items only to print them; the item list is not touched.
                        CheckTaggedObject(taggedObj);

                        // The class path for the PDM lookup depends on the BOM part structure
                        // setting. Components get no fallback, so with "/Part" a component whose
                        // PDM object exists only under "/CAD" is not returned, unlike the assembly
                        // branch below.
                        string class_subpath = "/CAD";
                        if (Settings.Instance.UseBomPartStructure == true)
                        {
                            class_subpath = "/Part";
                        }

                        switch (mySelection.GetSelectedTaggedObject(i).GetType().ToString())
                        {
                            case "NXOpen.Assemblies.Component":
                                {
                                    NXOpen.Assemblies.Component comp = (NXOpen.Assemblies.Component)mySelection.GetSelectedTaggedObject(i);
                                    ICadOccurrenceNode cadOccNodeItf = comp.ToICadOccurrenceNode();
                                    // The component is matched to its PDM object by display name;
                                    // a component without one produces no item.
                                    IPdmObj pdmObj = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetPdmObject(comp.DisplayName, class_subpath);

                                    if (pdmObj != null)
                                    {
                                        Message.Log("NXUtilities.GetSelectedItemsFromNX -> " + mySelection.GetSelectedTaggedObject(i).GetType().ToString() + ": found corresponding PDM object:'" + pdmObj.ToString(false) + "'");

                                        // Items from components carry the occurrence node of the
                                        // selected instance, whereas items from assemblies below
                                        // are built from the PDM object alone; the class path
                                        // passed here is fixed and does not follow class_subpath.
                                        Item it = new Item(null, cadOccNodeItf, null, pdmObj, "/CAD/Mechanical/Part");

                                        // Two selected instances of the same part map to equal
                                        // ItemNumber and Class, so only the first is kept. The
                                        // continue moves on to the next selection index, not just
                                        // out of the switch.
                                        if (itemList.Exists(delegate (Item item)
                                        {
                                            return item.ItemNumber.Equals(it.ItemNumber) && item.Class.Equals(it.Class);
                                        }
                                        ))
                                        {
                                            continue;
                                        }

                                        itemList.Add(it);
                                    }
                                    continue;
                                }
                            case "NXOpen.Assemblies.ComponentAssembly":
                                {
                                    NXOpen.BasePart prt = ((NXOpen.Assemblies.ComponentAssembly)mySelection.GetSelectedTaggedObject(i)).OwningPart;

                                    // A selected assembly is resolved through its owning part's
                                    // leaf name, first under the configured class path and then
                                    // under "/CAD", so objects stored under either class are
                                    // found.
                                    IPdmObj pdmObj = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetPdmObject(prt.Leaf, class_subpath);

                                    if (pdmObj == null)
                                    {
                                        pdmObj = CadPdmLinkContainerFactory.GetCadPdmLinkContainer().GetPdmObject(prt.Leaf, "/CAD");
                                    }

                                    if (pdmObj != null)
                                    {
                                        Message.Log("NXUtilities.GetSelectedItemsFromNX -> " + mySelection.GetSelectedTaggedObject(i).GetType().ToString() + ": found corresponding PDM object:'" + pdmObj.ToString(false) + "'");

                                        Item it = new Item(null, null, null, pdmObj, "/CAD/Mechanical/Part");

                                        if (!itemList.Exists(delegate (Item item)
                                        {
                                            return item.ItemNumber.Equals(it.ItemNumber) && item.Class.Equals(it.Class);
                                        }
                                        ))
                                        {
                                            itemList.Add(it);
                                        }
                                    }
                                    continue;
                                }
                            default:
                                {
                                    throw new MyException("Invalid selection of type \"" + mySelection.GetSelectedTaggedObject(i).GetType().ToString() + "\"");
                                }
                        }
                    }
                }
            }
            else
            {
                // Nothing selected: the work part is used instead, but only when Cache knows its
                // leaf name; otherwise the list stays empty. With no work part the empty list is
                // returned at once.
                NXOpen.Part workPart = NXOpen.Session.GetSession().Parts.Work;

                if (workPart != null)
                {
                    NXOpen.BasePart prt = workPart.ComponentAssembly.OwningPart;

                    if (Cache.Exists(prt.Leaf))
                    {
                        Item item = new Item(Cache.Find(prt.Leaf));
                        itemList.Add(item);
                    }
                }
                else
                {
                    return itemList;
                }
            }

            return itemList;
        }

        /// <summary>
        /// Logs the internal state of a selected component or component assembly, including an Item
        /// built from its occurrence and reference nodes, so a maintainer can see how a selection
        /// maps to PDM data. It changes nothing.
        /// </summary>
        private static void CheckTaggedObject(NXOpen.TaggedObject taggedObj)
        {
            string objectType = taggedObj.GetType().ToString();

            Message.Log("\n");

            Message.Log("NXUtilities.CheckTaggedObject -> objectType:\'" + objectType + "\' / parts in session:" + CachedNxData.GetBasePartItfsInSessionDict().Count.ToString());

            if (objectType == "NXOpen.Assemblies.Component")
            {
                NXOpen.Assemblies.Component comp = (NXOpen.Assemblies.Component)taggedObj;

                Message.Log(comp.ToIComponent().InternalInfoToString(true) + System.Environment.NewLine);

                // The tuple may be null, in which case only the internal info above is logged for
                // the component.
                Tuple<ICadOccurrenceNode, ICadReferenceNode> cadOccRefTuple = comp.GetCadOccRefTuple();

                if (cadOccRefTuple != null)
                {
                    Item itemFromComp = new Item(null, cadOccRefTuple.Item1, cadOccRefTuple.Item2, null, "/CAD/Mechanical/Part");
                    Message.Log("NXUtilities.CheckTaggedObject -> itemFromComponent: " + itemFromComp.ToString());
                }
            }
            else if (objectType == "NXOpen.Assemblies.ComponentAssembly")
            {
                NXOpen.Assemblies.ComponentAssembly compAssyObj = (NXOpen.Assemblies.ComponentAssembly)taggedObj;

                Message.Log("compAssyObj.ToString() : \'" + compAssyObj.ToString() + "\'");
                Message.Log(compAssyObj.ToIComponentAssembly().InternalInfoToString(true) + System.Environment.NewLine);

                var cadOccRefTuple = compAssyObj.OwningPart.ToIBasePart(false).GetCadOccRefTuple();

                if (cadOccRefTuple != null)
                {
                    // An assembly's tuple may carry only one of its two nodes; an Item is built
                    // for logging only when both are present, otherwise a notice is logged.
                    if (cadOccRefTuple.Item1 != null && cadOccRefTuple.Item2 != null)
                    {
                        Item itemFromCompAssy = new Item(null, cadOccRefTuple.Item1, cadOccRefTuple.Item2, null, "/CAD/Mechanical/Part");
                        Message.Log("NXUtilities.CheckTaggedObject -> itemFromCompAssy: " + itemFromCompAssy.ToString());
                    }
                    else
                    {
                        Message.Log("NXUtilities.CheckTaggedObject -> itemFromCompAssy: Item information is missing");
                    }
                }
            }

            Message.Log("\n");
        }

        /// <summary>
        /// Gets the list of selected parts in NX
        /// </summary>
        /// <param name="itemList">Items of selected parts</param>
        public static List<int> GetSelectedPartInstancesFromNX(List<Item> itemList)
        {
            // Appends to the caller's itemList and returns the tags of the same selections in the
            // same order, so the entries this call appends pair up with the returned tags by
            // position. Selections whose names Cache does not know are skipped in both lists; e.g.
            // a known assembly plus an unknown component add one item and one tag.
            NXOpen.Selection mySelection = NXOpen.UI.GetUI().SelectionManager;
            int selectedCount = mySelection.GetNumSelectedObjects();

            StringCollection objKindsToProcess = new StringCollection()
            {
                "NXOpen.Assemblies.Component"
                ,"NXOpen.Assemblies.ComponentAssembly"
            };

            List<int> compTagList = new List<int>();

            if (0 < selectedCount)
            {
                for (int i = 0; i < selectedCount; i++)
                {
                    if (objKindsToProcess.Contains(mySelection.GetSelectedTaggedObject(i).GetType().ToString()))
                    {
                        switch (mySelection.GetSelectedTaggedObject(i).GetType().ToString())
                        {
                            case "NXOpen.Assemblies.ComponentAssembly":
                                {
                                    NXOpen.Assemblies.ComponentAssembly compAssy = (NXOpen.Assemblies.ComponentAssembly)mySelection.GetSelectedTaggedObject(i);
                                    NXOpen.BasePart prt = compAssy.OwningPart;

                                    // An assembly is recognised by its owning part's leaf name,
                                    // and the tag recorded is that of the ComponentAssembly
                                    // itself, not of a component.
                                    if (Cache.Exists(prt.Leaf))
                                    {
                                        Item item = new Item(Cache.Find(prt.Leaf));
                                        itemList.Add(item);

                                        // Tags are kept as int; ReplaceFilesInNX and
                                        // GetInstanceIDbyTag cast such ints back to NXOpen.Tag.
                                        int compTag = (int)compAssy.Tag;
                                        compTagList.Add(compTag);
                                    }

                                    continue;
                                }
                            case "NXOpen.Assemblies.Component":
                                {
                                    NXOpen.Assemblies.Component comp = (NXOpen.Assemblies.Component)mySelection.GetSelectedTaggedObject(i);

                                    if (Cache.Exists(comp.DisplayName))
                                    {
                                        int compTag = (int)comp.Tag;
                                        // GetItem also attaches the relations from each ancestor
                                        // that point to this part, so the item describes this
                                        // particular placement in the assembly.
                                        Item item = GetItem(comp);

                                        compTagList.Add(compTag);
                                        itemList.Add(item);
                                    }

                                    continue;
                                }
                        }
                    }
                }
            }

            return compTagList;
        }

        /// <summary>
        /// Gets the bom item of a component
        /// </summary>
        /// <param name="comp">NX session component</param>
        /// <returns>Item datastore</returns>
        public static Item GetItem(NXOpen.Assemblies.Component comp)
        {
            // Builds the Item for a component from Cache, then walks up the component's parents;
            // for each ancestor, the first child relation whose RightOBID equals the item's OBID
            // is copied into item.Relations. A component two levels deep thus gets up to two
            // relations, innermost parent first. Returns null when Cache has no entry for the
            // display name.
            Item item = null;

            if (Cache.Exists(comp.DisplayName))
            {
                item = new Item(Cache.Find(comp.DisplayName));

                NXOpen.Assemblies.Component parent = comp.Parent;
                while (parent != null)
                {
                    Item parentItem = new Item(Cache.Find(parent.DisplayName));
                    foreach (Relation rel in parentItem.Children)
                    {
                        if (rel.RightOBID == item.OBID)
                        {
                            // Only the first matching relation per ancestor is taken, even when
                            // the same part occurs several times under that ancestor.
                            Relation relation = new Relation(rel);
                            item.Relations.Add(relation);
                            break;
                        }
                    }

                    parent = parent.Parent;
                }
            }

            return item;
        }

        /// <summary>
        /// Displays the item in NX
        /// </summary>
        public static void DisplayItemInNX(Item item)
        {
            NXOpen.PartLoadStatus partLoadStatus1;

            // GetPartInNX throws ExceptionItemNotFoundInNX when the part is not loaded, so this
            // method only switches the display to an already loaded part and never opens a file.
            NXOpen.Part part = GetPartInNX(item);

            NXOpen.Session.GetSession().Parts.SetDisplay(part, false, false, out partLoadStatus1);
        }


        /// <summary>
        /// Gets the item, that is shown in NX
        /// </summary>
        public static Item GetDisplayedItemInNX()
        {
            // Returns a lightweight Item holding only the fixed class path and the displayed
            // part's leaf name, with no PDM or CAD nodes; null when nothing is displayed.
            Item item = null;

            NXOpen.Part displayedPart = NXOpen.Session.GetSession().Parts.Display;

            if (displayedPart != null)
            {
                item = new Item(null, null, null, null, "/CAD/Mechanical/Part", displayedPart.Leaf);
            }

            return item;
        }

        /// <summary>
        /// Iterates all child items of an item and adds the found to the given item list
        /// </summary>
        /// <param name="item">Parent item</param>                
        /// <param name="updateList">Item list for update</param>
        public static void IterateThroughChildItems(ref Item item
            , ref List<Item> updateList)
        {
            // With the BOM part structure on, children are collected from the corresponding part
            // when the item has one, otherwise from the item itself.
            if (Settings.Instance.UseBomPartStructure == true)
            {
                Item workItem = item;
                if (item.HasCorrespondingPart == true)
                    workItem = workItem.CorrespondingPart();

                // Children are appended without removing duplicates, so an item already in
                // updateList can appear twice and will then be processed twice by the caller.
                foreach (var child in workItem.GetAllPdmChildItems().Values)
                {
                    updateList.Add(child);
                }
            }
            else
            {
                // Each key and value is logged before appending; a null value is logged as empty
                // text and still appended.
                foreach (var child in item.GetAllPdmChildItems())
                {
                    Message.Log("NXUtilities.IterateThroughChildItems -> '" + child.Key + "' -> '" + child.Value?.ToString() + "'");
                    updateList.Add(child.Value);
                }
            }
        }

        /// <summary>
        /// Set the SaveNeeded Flag for RefNode's file
        /// </summary>
        /// <param name="items">List of items</param>
        private static void SetModifiedOnFlagForRefNode(ref List<Item> items)
        {
            foreach (var item in items)
            {
                item.SetModifiedOnFlagForRefNode();
            }
        }
        

        /// <summary>
        /// Update user defiend attributes
        /// </summary>
        /// <param name="items">List of items</param>
        public static void UpdateUserDefinedAttributes(ref List<Item> items)
        {
            // Writes attributes from each item into its NX part, one item at a time; failures are
            // caught per item inside the sync, so one failing item does not stop the rest.
            foreach (var item in items)
            {
                // A foreach variable cannot be passed by ref, hence the local copy; if the callee
                // replaced itemToSync, the list would not see it.
                Item itemToSync = item;
                SyncUserDefAttrToCAD(ref itemToSync);
            } 
        }
        #endregion Public Methods

        /// <summary>
        /// Opens the first item of the list in a web client: the URL is a base address from an
        /// environment variable followed by a start-item query with the item type and OBID, e.g.
        /// &lt;base&gt;/?StartItem=Part:&lt;OBID&gt;. Only openList[0] is used, and an empty list
        /// throws.
        /// </summary>
        public static void DoOpenInAras(List<Item> openList)
        {
            string itemType = "CAD";

            //  Check MTIO files
            if (openList[0].IsPart())
            {
                // Items for which IsPart is true are addressed with the Part type, all others with
                // CAD.
                itemType = "Part";
            }

            string itemID = openList[0].OBID;

            // The first environment variable takes precedence; the second is read only when the
            // first is missing or empty. If both are empty the URL starts directly with the query.
            string webServerURL = Environment.GetEnvironmentVariable("PWB_ARAS_CLIENT_TARGET_URL");
            if (String.IsNullOrEmpty(webServerURL))
            {
                webServerURL = Environment.GetEnvironmentVariable("PWB_SOAP_TARGET_URL");
            }
            string url = webServerURL + "/?StartItem=" + itemType + ":" + itemID;
            // With a configured browser executable, the URL is passed as its argument text and any
            // extra options are appended after a space; without one the URL is handed to the
            // shell, which opens the system's default handler.
            string browser = Environment.GetEnvironmentVariable("PWB_WEBBROWSER");
            if (!String.IsNullOrEmpty(browser))
            {
                string extArgSetting = Environment.GetEnvironmentVariable("PWB_WEBBROWSER_OPTIONS");
                if (!String.IsNullOrEmpty(extArgSetting))
                {
                    url += " " + extArgSetting;
                }
                Process.Start(browser, url);
            }
            else
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }

        }

        /// <summary>
        /// Gets the value of user defined attribute by attribute name from actual part in NX
        /// </summary>
        /// <param name="item">Item</param>       
        /// <param name="attrName">Attribute's name</param>
        /// <returns>The value of userdefined attribute</returns>
        public static string GetUserDefAttrValueFromPartFile(Item item, string attrName)
        {
            // Looks up the title case-insensitively in the current culture and returns the first
            // match's value, or null. The BasePart overload below compares case-sensitively, so
            // the two can disagree for titles differing only in case. If the part is not loaded
            // the list is empty and null is returned.
            List<UserDefindedAttributes> prtAttrList = GetUserDefinedPartAttributes(item);

            for (int i = 0; i < prtAttrList.Count; i++)
            {
                if (prtAttrList[i].Title.Equals(attrName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return prtAttrList[i].Value;
                }
            }

            return null;
        }

        public static string GetUserDefAttrValueFromCadRefNode(ICadReferenceNode cadRefNodeItf, string attrName)
        {
            // Resolves the reference node to its original NX base part and reads the attribute
            // through the case-sensitive BasePart overload.
            var foundBasePartItf = cadRefNodeItf.GetNxBasePartItf() as IOrigBasePart;

            return GetUserDefAttrValueFromPartFile(foundBasePartItf.GetOriginalBasePart(), attrName);
        }
        /// <summary>
        /// Gets the value of user defined attribute by attribute name from actual part in NX
        /// </summary>
        /// <param name="basePrt">NX base part</param>       
        /// <param name="attrName">Attribute's name</param>
        /// <returns>The value of userdefined attribute</returns>
        public static string GetUserDefAttrValueFromPartFile(NXOpen.BasePart basePrt, string attrName)
        {
            List<UserDefindedAttributes> prtAttrList = GetUserDefinedPartAttributes(basePrt);

            for (int i = 0; i < prtAttrList.Count; i++)
            {
                // Exact, case-sensitive title match; the first match wins.
                if (prtAttrList[i].Title.Equals(attrName))
                {
                    return prtAttrList[i].Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Asks the UF part API whether the item's loaded part is a family template. Any failure,
        /// including the part not being loaded, is logged and reported as false.
        /// </summary>
        public static bool IsFamilyPartTemplate(Item item)
        {
            bool isFamilyTemplate = false;

            try
            {
                NXOpen.Part prt = GetPartInNX(item);

                NXOpen.UF.UFSession ufSess = NXOpen.UF.UFSession.GetUFSession();

                if (prt != null)
                {
                    ufSess.Part.IsFamilyTemplate(prt.Tag, out isFamilyTemplate);
                }
            }
            catch (Exception ex)
            {
                Message.Log("TELDEVIA.PDM.NXCoreConnector.NXUtilities.IsFamilyPartTemplate -> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);             
            }
            return isFamilyTemplate;
        }

        /// <summary>
        /// Copies attribute values from the item's NX part into the item's stored info attributes,
        /// then sets IsStandardPart, inertia and material data. For each configured attribute whose
        /// direction is unset or CadToPdm the value is read from the part file; for the others the
        /// previously stored value is kept. The four brace-joined strings go to the item, to its
        /// corresponding part under the BOM part structure, and to every family member when the
        /// item is a family template. Returns the same item.
        /// </summary>
        public static Item SyncUserDefAttrToPlm(Item item)
        {
            if(item.BelongsToPartFamilyRefNode == false)
            {
                if(item != null)
                {
                    try
                    {
                        // Refills the shared udp fields from settings. It clears udpName,
                        // udpDisplayName, udpUpdateDirection and udpValue first, so those four are
                        // written as empty strings below when no attribute names are configured.
                        GetUserDefinedAttributeValuesFromInnovator();

                        if (udpNames != null && udpDisplayNames != null && udpUpdateDirections != null && udpNames.Length > 0 && udpDisplayNames.Length > 0 && udpUpdateDirections.Length > 0)
                        {
                            // A fresh value array sized to the name list gives every index a slot;
                            // slots for which no value is found stay null and are joined as "{}".
                            udpValues = new string[udpNames.Length];
                            udpValue = "";

                            for (int i = 0; i < udpUpdateDirections.Length; i++)
                            {
                                var UDPupdateDirection = GetUDPUpdateDirection(udpUpdateDirections[i]);
                                // Example: for directions "" and "PdmToCad", the first attribute
                                // is read from the part file and also stored on its own under its
                                // display name, while the second is taken from the previously
                                // stored CadUDPValues.
                                if (UDPupdateDirection.Equals(UDAUpdateDirection.NoSetting) || UDPupdateDirection.Equals(UDAUpdateDirection.CadToPdm))
                                {
                                    // A null value means no attribute with that title was found,
                                    // including when the part is not loaded; the slot then stays
                                    // null.
                                    string value = GetUserDefAttrValueFromPartFile(item, udpDisplayNames[i]);
                                    if (value != null)
                                    {
                                        udpValues[i] = value;
                                        item.SetPwbInfoAttribute(udpDisplayNames[i], value);
                                    }
                                }
                                else
                                {
                                    //  Get information from pwb file
                                    if (item.PwbInfo.ContainsKey("CadUDPValues"))
                                    {
                                        // Any other direction, such as PdmToCad, keeps the value
                                        // stored on the item: the getter is called with
                                        // CadUDPValues, position i + 1 and an empty string. When
                                        // the item has no stored values, those of its
                                        // corresponding part are used if it has any, otherwise the
                                        // slot stays null.
                                        udpValues[i] = item.GetPwbInfoAttribute("CadUDPValues", (i + 1), "");
                                    }
                                    else
                                    {
                                        //  Get the cad information from bom based on part
                                        if (item.HasCorrespondingPart)
                                        {
                                            Item childItem = item.CorrespondingPart();
                                            if (childItem.PwbInfo.ContainsKey("CadUDPValues"))
                                            {
                                                udpValues[i] = childItem.GetPwbInfoAttribute("CadUDPValues", (i + 1), "");
                                            }
                                        }

                                    }
                                }

                                //  Set new information to pwb information
                                udpValue = udpValue + "{" + udpValues[i] + "}";
                            }
                        }
                        // These writes happen even when no attributes were configured, in which
                        // case the item gets the empty strings left by the loader.
                        item.SetPwbInfoAttribute("CadUDPValues", udpValue);
                        item.SetPwbInfoAttribute("CadUDPNames", udpName);
                        item.SetPwbInfoAttribute("CadUDPDisplayNames", udpDisplayName);
                        item.SetPwbInfoAttribute("CadUDPDirections", udpUpdateDirection);

                        //  Set documentpart with the same information
                        if (Settings.Instance.UseBomPartStructure && item.HasCorrespondingPart)
                        {
                            // The corresponding part receives the same four values, so both
                            // objects carry identical attribute data.
                            item.CorrespondingPart().SetPwbInfoAttribute("CadUDPValues", udpValue);
                            item.CorrespondingPart().SetPwbInfoAttribute("CadUDPNames", udpName);
                            item.CorrespondingPart().SetPwbInfoAttribute("CadUDPDisplayNames", udpDisplayName);
                            item.CorrespondingPart().SetPwbInfoAttribute("CadUDPDirections", udpUpdateDirection);
                        }

                        //  Set UDP information for containing family members
                        if (item.IsFamilyTemplate())
                        {
                            // Family members get the template's values unchanged; their own parts
                            // are not read.
                            System.Collections.Generic.Dictionary<string, Relation> familyMemberRefNodes = item.GetFamilyMembersRefNodes(false);

                            foreach (Relation rel in familyMemberRefNodes.Values)
                            {
                                rel.LeftItem.SetPwbInfoAttribute("CadUDPValues", udpValue);
                                rel.LeftItem.SetPwbInfoAttribute("CadUDPNames", udpName);
                                rel.LeftItem.SetPwbInfoAttribute("CadUDPDisplayNames", udpDisplayName);
                                rel.LeftItem.SetPwbInfoAttribute("CadUDPDirections", udpUpdateDirection);

                                //  Set documentpart with the same information
                                if (Settings.Instance.UseBomPartStructure && rel.LeftItem.HasCorrespondingPart)
                                {
                                    rel.LeftItem.CorrespondingPart().SetPwbInfoAttribute("CadUDPValues", udpValue);
                                    rel.LeftItem.CorrespondingPart().SetPwbInfoAttribute("CadUDPNames", udpName);
                                    rel.LeftItem.CorrespondingPart().SetPwbInfoAttribute("CadUDPDisplayNames", udpDisplayName);
                                    rel.LeftItem.CorrespondingPart().SetPwbInfoAttribute("CadUDPDirections", udpUpdateDirection);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Message.Log("ERROR: TELDEVIA.PDM.NXCoreConnector.NXUtilities.UpdateUserDefinedAttributes -> couldn't synch to aras file for " + item.ItemNumber);
                        Message.Log(ex.StackTrace);
                    }

                    // These three calls run after the main sync and outside its try block, so a
                    // failure above does not stop them; each catches and logs its own errors.
                    SyncIsStandardAttrToPlm(item);                    

                    GetInertiaAttributes(item); //  GetInertiaAttributes not called from OpenFileInNx anymore

                    GetMaterialsFromNXPart(item);
                }
            }

            return item;
        }


        /// <summary>
        /// Updates user defined attributes, order by database first, Neutral-File second
        /// </summary>
        /// <param name="item">Updated item on database</param>  
        /// <remarks>Called when opening file from database</remarks>
        public static void SyncUserDefAttrToCAD(ref Item item)
        {
            // Writes the configured attribute values from the item into its NX part for attributes
            // whose direction is PdmToCad or unset, then syncs IsStandardPart. New items take
            // their attribute list from settings; all others use the values stored on the item.
            if (item != null)
            {
                if (item.BelongsToPartFamilyRefNode == false)
                {
                    //  Item information
                    try
                    {
                        // For a New item the settings loader sets udpValues to null, so the check
                        // below fails and no attribute value is written; only the IsStandardPart
                        // sync at the end runs.
                        if (item.ServerState == PDMBaseObject.ServerStateType.New)
                            GetUserDefinedAttributeValuesFromInnovator();
                        else
                            GetUserDefinedAttributeValuesFromItem(item);

                        if (udpNames != null && udpDisplayNames != null && udpValues != null && udpNames.Length > 0 && udpDisplayNames.Length > 0 && udpValues.Length > 0)
                        {
                            for (int i = 0; i < udpUpdateDirections.Length; i++)
                            {
                                UDAUpdateDirection updateDirection = GetUDPUpdateDirection(udpUpdateDirections[i]);

                                // CadToPdm attributes are left untouched in the part. Example:
                                // values {1}{2} with directions {CadToPdm}{} write only the second
                                // attribute, with value 2.
                                if (updateDirection == UDAUpdateDirection.PdmToCad || updateDirection == UDAUpdateDirection.NoSetting)
                                {
                                    //  Create attribute infomation item
                                    UserDefindedAttributes uda = new UserDefindedAttributes(udpDisplayNames[i], udpValues[i], UDATypes.UDF_NX, udpNames[i], updateDirection);

                                    //  Get the part
                                    NXOpen.Part displayedPart = GetPartInNX(item);

                                    Message.Log("NXUtilities.SyncUserDefAttrToCAD -> (" + (i + 1) + "/" + udpUpdateDirections.Length + "): synching '"
                                        + udpDisplayNames[i] + "' / '" + udpValues[i] + "' / '" + udpNames[i] + "' / '" + updateDirection.ToString() + "' to NX Part " + item.ToString());

                                    //  Update 
                                    SetUserDefinedPartAttributeInNX(displayedPart, uda);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Message.Log("ERROR: TELDEVIA.PDM.NXCoreConnector.NXUtilities.SyncUserDefAttrToCAD -> couldn't synch to .prt file for " + item.ItemNumber);
                        Message.Log(ex.StackTrace);
                    }
                }

                // Runs even when the attribute sync above failed, since that failure is caught; it
                // is skipped only for a null item.
                SyncIsStandardAttrToCAD(ref item);                
            }
        }

        /// <summary>
        /// Maps a stored direction text to the enum: "PdmToCad" and "CadToPdm" by exact,
        /// case-sensitive match and the empty string to NoSetting. Null and any other text, e.g.
        /// "pdmtocad", fall to default(UDAUpdateDirection), the enum's zero value.
        /// </summary>
        public static UDAUpdateDirection GetUDPUpdateDirection(string direction)
        {
            switch (direction)
            {
                case "PdmToCad":
                    return UDAUpdateDirection.PdmToCad;

                case "CadToPdm":
                    return UDAUpdateDirection.CadToPdm;

                case "":
                    return UDAUpdateDirection.NoSetting;

                default:
                    return default(UDAUpdateDirection);
            }
        }

        /// <summary>
        /// Sets user defined part attribute in NX
        /// </summary>
        /// <param name="prt">NX process part</param>
        /// <param name="newUDA">User defined attribute with name and value</param>
        /// <param name="createIfNotExisting">Create the attribute if it does not exist in the part</param>
        public static void SetUserDefinedPartAttributeInNX(NXOpen.Part prt, UserDefindedAttributes newUDA, bool createIfNotExisting = true)
        {
            // Writes one attribute value into the part. An existing attribute with the same title
            // (case-sensitive) is written back only when its typed value differs, which avoids
            // part updates for unchanged values; a missing one is created as a String attribute
            // when createIfNotExisting is true. Errors are logged, not thrown.
            try
            {
                bool udaExists = false;
                NXOpen.NXObject.AttributeInformation[] attrInfo = prt.GetUserAttributes();

                try
                {
                    // An exception for one attribute ends the whole scan, but udaExists keeps its
                    // value, so an attribute whose new value could not be parsed still counts as
                    // existing and is not re-created below.
                    for (int i = 0; i < attrInfo.Length; i++)
                    {
                        if (attrInfo[i].Title.Equals(newUDA.Title))
                        {
                            bool arrtributeValueDiffers = false;

                            udaExists = true;

                            switch (attrInfo[i].Type)
                            {
                                case NXOpen.NXObject.AttributeType.String:
                                    {
                                        if (!attrInfo[i].StringValue.Equals(newUDA.Value))
                                        {
                                            attrInfo[i].StringValue = newUDA.Value;
                                            arrtributeValueDiffers = true;
                                        }
                                        break;
                                    }
                                case NXOpen.NXObject.AttributeType.Boolean:
                                    {
                                        // bool.Parse accepts only "True" or "False" in any letter
                                        // case; a value such as "1" throws FormatException, which
                                        // the catch below logs.
                                        if (!attrInfo[i].BooleanValue.Equals(bool.Parse(newUDA.Value)))
                                        {
                                            attrInfo[i].BooleanValue = bool.Parse(newUDA.Value);
                                            arrtributeValueDiffers = true;
                                        }
                                        break;
                                    }
                                case NXOpen.NXObject.AttributeType.Integer:
                                    {
                                        // int.Parse uses the current culture; non-numeric text
                                        // throws and is logged the same way.
                                        if (!attrInfo[i].IntegerValue.Equals(int.Parse(newUDA.Value)))
                                        {
                                            attrInfo[i].IntegerValue = int.Parse(newUDA.Value);
                                            arrtributeValueDiffers = true;
                                        }
                                        break;
                                    }
                                // Real, time and other attribute types are compared and written
                                // through their string value.
                                default:
                                    {
                                        if (!attrInfo[i].StringValue.Equals(newUDA.Value))
                                        {
                                            attrInfo[i].StringValue = newUDA.Value;
                                            arrtributeValueDiffers = true;
                                        }
                                        break;
                                    }
                            }

                            // Example: an Integer attribute holding 5 and a new value "7" set
                            // IntegerValue to 7 and write it back with an immediate update; a new
                            // value "5" writes nothing.
                            if (arrtributeValueDiffers)
                                prt.SetUserAttribute(attrInfo[i], NXOpen.Update.Option.Now);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Message.Log("TELDEVIA.PDM.NXCoreConnector.NXUtilities SetUserDefinedPartAttributeInNX -> caught exception '" + ex.Message + "'");
                    Message.Log(ex.StackTrace);
                }

                // Created attributes are always of String type, whatever the value looks like; the
                // category is set only when the UDA carries one.
                if (!udaExists && createIfNotExisting)
                {
                    NXOpen.NXObject.AttributeInformation newAttrInfo = new NXOpen.NXObject.AttributeInformation();
                    newAttrInfo.Title = newUDA.Title;
                    newAttrInfo.Type = NXOpen.NXObject.AttributeType.String;
                    newAttrInfo.StringValue = newUDA.Value;
                    if (newUDA.Category != null)
                    {
                        newAttrInfo.Category = newUDA.Category;
                    }
                    prt.SetUserAttribute(newAttrInfo, NXOpen.Update.Option.Now);
                }
            }
            catch (Exception ex)
            {
                Message.Log("TELDEVIA.PDM.NXCoreConnector.NXUtilities SetUserDefinedPartAttributeInNX -> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
            }
        }

        /// <summary>
        /// Gets the nx attribute information of the selected part.
        /// </summary>
        /// <returns>List of UserDefinedAttributes</returns>
        public static List<UserDefindedAttributes> GetNXAttributesFromSelectedPart()
        {
            // Builds four read-only pseudo attributes describing the local state of the first
            // selected item: local modification time, save-needed flag, generation and local file
            // name. At least one object must be selected; any failure while resolving it is
            // reported as MyException.
            List<UserDefindedAttributes> udaList = new List<UserDefindedAttributes>();

            int iSelCnt = NXOpen.UI.GetUI().SelectionManager.GetNumSelectedObjects();

            if (iSelCnt >= 1)                                                   //  Part selected
            {
                try
                {
                    // Uses the first item of the filtered selection; when the selection holds no
                    // component or assembly with a PDM object the list is empty, this index
                    // throws, and the catch turns it into MyException.
                    Item docItem = GetSelectedItemsFromNX()[0];

                    UserDefindedAttributes uda_loc_mtime = new UserDefindedAttributes();
                    uda_loc_mtime.Title = "Local Modification Time";
                    uda_loc_mtime.Value = docItem.LocalModificationTime.ToString();
                    udaList.Add(uda_loc_mtime);

                    UserDefindedAttributes uda_loc_changes = new UserDefindedAttributes();
                    uda_loc_changes.Title = "Save Needed";
                    uda_loc_changes.Value = docItem.SaveNeeded.ToString();
                    udaList.Add(uda_loc_changes);

                    UserDefindedAttributes uda_loc_generation = new UserDefindedAttributes();
                    uda_loc_generation.Title = "Generation";
                    uda_loc_generation.Value = docItem.Generation;
                    udaList.Add(uda_loc_generation);

                    UserDefindedAttributes uda_loc_localfilename = new UserDefindedAttributes();
                    uda_loc_localfilename.Title = "Local File Name";
                    uda_loc_localfilename.Value = docItem.GetFullLocalFileName();
                    udaList.Add(uda_loc_localfilename);

                    Message.Log("NXUtilities.GetNXAttributesFromSelectedPart -> "
                               + "udf_NX:'" + uda_loc_mtime.Value + "' / "
                               + "udf_NX_sn:'" + uda_loc_changes.Value + "' / "
                               + "udf_NX_gen:'" + uda_loc_generation.Value + "' / "
                               + "udf_NX_lfn:'" + uda_loc_localfilename.Value + "'");
                }
                catch (Exception ex)
                {
                    Message.Log("-> caught exception '" + ex.Message + "'");
                    Message.Log(ex.StackTrace);
                    throw new MyException("This document is not from PDM.");
                }
            }
            else
            {
                // Reached only when nothing at all is selected; with several selected objects only
                // the first resulting item is used.
                throw new PwbException("Please select exactly one!");
            }

            return udaList;
        }


        /// <summary>
        /// Sets the item's is_standard PDM attribute from the IsStandardPart attribute of its NX
        /// part, or of its family template's part when the item has a corresponding template
        /// reference node. A missing attribute yields "0"; a found value is copied as is and, for
        /// family templates, also to every member.
        /// </summary>
        public static Item SyncIsStandardAttrToPlm(Item item)
        {
            if (item != null && item.BelongsToPartFamilyPDM == false)
            {
                try
                {
                    // The template path reads through the case-sensitive BasePart lookup, the item
                    // path through the case-insensitive Item lookup.
                    var foundIsStandardPartUDP = (item.CorrespondingFamilyTemplateRefNode != null) ? GetUserDefAttrValueFromCadRefNode(item.CorrespondingFamilyTemplateRefNode, "IsStandardPart") : GetUserDefAttrValueFromPartFile(item, "IsStandardPart");
                    
                    if (foundIsStandardPartUDP != null)
                    {
                        item.SetPdmAttribute("is_standard", foundIsStandardPartUDP);

                        //  Set UDP information for containing family members
                        if (item.IsFamilyTemplate())
                        {
                            foreach (Relation rel in item.GetFamilyMembersRefNodes(false).Values)
                            {
                                rel.LeftItem.SetPdmAttribute("is_standard", foundIsStandardPartUDP);
                            }
                        }
                    } 
                    else
                    {
                        // No IsStandardPart attribute, or no loaded part, counts as not standard.
                        item.SetPdmAttribute("is_standard", "0");
                    }
                }
                catch (Exception ex)
                {
                    Message.Log("ERROR: TELDEVIA.PDM.NXCoreConnector.NXUtilities.SyncIsStandardAttrToPlm -> couldn't synch to aras file for " + item.ItemNumber);
                    Message.Log(ex.StackTrace);
                }
            }
            return item;
        }

        /// <summary>
        /// Syncs Is Standard attribute into actual file
        /// </summary>
        /// <param name="item">ref Item</param>
        public static void SyncIsStandardAttrToCAD(ref Item item)
        {
            // Writes the item's IsStandardPart value into its NX part. An existing attribute is
            // always updated, but a missing one is created only when the value is "1", so a part
            // that never had the attribute gains none for non-standard items.
            if (item != null && item.BelongsToPartFamilyRefNode == false)
            {
                try
                {
                    UDAUpdateDirection udaUpdateDirection = UDAUpdateDirection.NoSetting;

                    // The direction passed here is NoSetting; SetUserDefinedPartAttributeInNX
                    // reads only title, value and category.
                    UserDefindedAttributes udaItemValue = new UserDefindedAttributes("IsStandardPart", item.IsStandardPart, UDATypes.UDF_NX, "IsStandardPart", udaUpdateDirection);

                    NXOpen.Part displayedPart = GetPartInNX(item);

                    bool udaExists = false;
                    // Example: IsStandardPart "0" on a part without the attribute writes nothing;
                    // on a part whose attribute holds "1" the attribute is changed to "0".
                    if (item.IsStandardPart.Equals("1"))
                    {
                        udaExists = true;
                    }

                    SetUserDefinedPartAttributeInNX(displayedPart, udaItemValue, udaExists);
                }
                catch (Exception ex)
                {
                    Message.Log("ERROR: TELDEVIA.PDM.NXCoreConnector.NXUtilities.UpdateUserDefinedAttributes -> couldn't synch to .prt file for " + item.ItemNumber);
                    Message.Log(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Gets the user defined attributes of a selected part and its instance.
        /// </summary>
        /// <param name="ls_PartAttr">Part attribute list</param>
        /// <param name="ls_InstAttr">Instance attribute list</param>
        /// <param name="ls_OccAttr">Occurrence attribute list</param>
        public static void GetUserDefindedAttributesFromSelectedPart(List<UserDefindedAttributes> ls_PartAttr, List<UserDefindedAttributes> ls_InstAttr, List<UserDefindedAttributes> ls_OccAttr)
        {
            // Splits the user attributes of the single selected item into the part, instance and
            // occurrence lists supplied by the caller. An assembly selection fills only the part
            // list; a component selection fills all three. Errors are logged and rethrown.
            NXOpen.Selection mySelection = NXOpen.UI.GetUI().SelectionManager;

            try
            {
                // The count checked below is that of the resolved items, after filtering and
                // duplicate removal, not of the raw selection.
                List<Item> item = GetSelectedItemsFromNX();
                int iSelCnt = item.Count;

                if (iSelCnt == 1)                                               //  Part selected
                {
                    // The branch is chosen by the type of raw selection index 0, while part
                    // attributes come from the part resolved for item[0]; a type matching neither
                    // case leaves all lists unchanged.
                    switch (mySelection.GetSelectedTaggedObject(0).GetType().ToString())
                    {
                        case "NXOpen.Assemblies.ComponentAssembly":
                            {
                                NXOpen.BasePart prtBase = GetPartInNX(item[0]);
                                NXOpen.NXObject.AttributeInformation[] attrInfo = prtBase.GetUserAttributes();

                                for (int i = 0; i < attrInfo.Length; i++)
                                {
                                    UserDefindedAttributes uda = new UserDefindedAttributes();
                                    uda.AttributeType = UDATypes.UDF_NX;
                                    uda.Title = attrInfo[i].Title;
                                    SetValueForUserDefinedAttribute(attrInfo[i], ref uda);

                                    ls_PartAttr.Add(uda);
                                }

                                break;
                            }
                        case "NXOpen.Assemblies.Component":
                            {
                                NXOpen.BasePart prtBase = GetPartInNX(item[0]);
                                NXOpen.NXObject.AttributeInformation[] attrInfo = prtBase.GetUserAttributes();

                                for (int i = 0; i < attrInfo.Length; i++)
                                {
                                    UserDefindedAttributes uda = new UserDefindedAttributes();
                                    uda.AttributeType = UDATypes.UDF_NX;
                                    uda.Title = attrInfo[i].Title;
                                    SetValueForUserDefinedAttribute(attrInfo[i], ref uda);

                                    ls_PartAttr.Add(uda);
                                }

                                // Instance and occurrence attributes are read from the selected
                                // component and tagged UDF_NXINST and UDF_NXOCC, so callers can
                                // tell them apart from the part's UDF_NX attributes.
                                NXOpen.Assemblies.Component comp = (NXOpen.Assemblies.Component)mySelection.GetSelectedTaggedObject(0);

                                //  Instance
                                NXOpen.NXObject.AttributeInformation[] instanceAttrInfo = comp.GetInstanceUserAttributes();
                                for (int i = 0; i < instanceAttrInfo.Length; i++)
                                {
                                    UserDefindedAttributes uda = new UserDefindedAttributes();
                                    uda.AttributeType = UDATypes.UDF_NXINST;
                                    uda.Title = instanceAttrInfo[i].Title;
                                    SetValueForUserDefinedAttribute(instanceAttrInfo[i], ref uda);

                                    ls_InstAttr.Add(uda);
                                }

                                //  Occurrence
                                NXOpen.NXObject.AttributeInformation[] occAttrInfo = comp.GetUserAttributes();
                                for (int i = 0; i < occAttrInfo.Length; i++)
                                {
                                    UserDefindedAttributes uda = new UserDefindedAttributes();
                                    uda.AttributeType = UDATypes.UDF_NXOCC;
                                    uda.Title = occAttrInfo[i].Title;
                                    SetValueForUserDefinedAttribute(occAttrInfo[i], ref uda);

                                    ls_OccAttr.Add(uda);
                                }

                                break;
                            }
                    }

                }
                else
                {
                    throw new PwbException("Please select exactly one!");
                }


            }
            catch (Exception ex)
            {
                Message.Log("NXUtilities.GetUserDefindedAttributesFromSelectedPart -> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                // throw; rethrows the caught exception with its stack trace intact, including the
                // PwbException raised for a wrong item count.
                throw;
            }

        }

        /// <summary>
        /// Gets the user defined attributes of an item
        /// </summary>
        /// <param name="item">Item datastore</param>
        /// <returns></returns>
        public static List<UserDefindedAttributes> GetUserDefinedPartAttributes(Item item)
        {

            // Reads all user attributes of the item's loaded part as title-value pairs. If the
            // part cannot be found the exception is logged and an empty list returned, so callers
            // cannot tell a missing part from a part without attributes.
            List<UserDefindedAttributes> prtAttrList = new List<UserDefindedAttributes>();

            try
            {
                prtAttrList = GetUserDefinedPartAttributes(GetPartInNX(item));
            }
            catch (Exception ex)
            {
                Message.Log("NXUtilities.GetUserDefinedPartAttributes -> caught exception: " + ex.Message);
            }

            return prtAttrList;
        }

        /// <summary>
        /// Gets the user defined attributes of an NX part
        /// </summary>
        /// <param name="basePrt">NX base part</param>
        /// <returns>User defined attributes</returns>
        private static List<UserDefindedAttributes> GetUserDefinedPartAttributes(NXOpen.BasePart basePrt)
        {
            // Every attribute is tagged UDF_NX and its value turned into text by
            // SetValueForUserDefinedAttribute.
            List<UserDefindedAttributes> prtAttrList = new List<UserDefindedAttributes>();

            NXOpen.NXObject.AttributeInformation[] attrInfo = basePrt.GetUserAttributes(false);

            for (int i = 0; i < attrInfo.Length; i++)
            {
                UserDefindedAttributes uda = new UserDefindedAttributes();
                uda.AttributeType = UDATypes.UDF_NX;
                uda.Title = attrInfo[i].Title;
                SetValueForUserDefinedAttribute(attrInfo[i], ref uda);
                prtAttrList.Add(uda);
            }

            return prtAttrList;
        }

        /// <summary>
        /// Sets the value for the given user defiend attribute from the attribute info of NX session
        /// </summary>
        /// <param name="attInfo">Attribute information from NX session</param>
        /// <param name="uda">User defined attribute with value</param>
        public static void SetValueForUserDefinedAttribute(NXOpen.NXObject.AttributeInformation attInfo, ref UserDefindedAttributes uda)
        {
            // Converts the typed NX value to text: strings as is with null mapped to empty,
            // Null-type attributes to empty, and the other listed types through ToString. Real
            // values use the current culture, so 2.5 may read "2,5" under a comma-decimal culture.
            // Unlisted types leave uda.Value unchanged.
            switch (attInfo.Type)
            {
                case NXOpen.NXObject.AttributeType.String:
                    if (attInfo.StringValue != null)
                        uda.Value = attInfo.StringValue;
                    else
                        uda.Value = "";
                    break;
                case NXOpen.NXObject.AttributeType.Boolean:
                    uda.Value = attInfo.BooleanValue.ToString();
                    break;
                case NXOpen.NXObject.AttributeType.Integer:
                    uda.Value = attInfo.IntegerValue.ToString();
                    break;
                case NXOpen.NXObject.AttributeType.Real:
                    uda.Value = attInfo.RealValue.ToString();
                    break;
                case NXOpen.NXObject.AttributeType.Reference:
                    uda.Value = attInfo.ReferenceValue.ToString();
                    break;
                case NXOpen.NXObject.AttributeType.Time:
                    uda.Value = attInfo.TimeValue.ToString();
                    break;
                case NXOpen.NXObject.AttributeType.Null:
                    uda.Value = "";
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Loads the attribute configuration from settings into the shared udp fields:
        /// comma-separated names and display names, plus one direction per name taken from that
        /// name's own setting, and builds the brace-joined strings stored on items. Returns false
        /// when no names are configured or an error message contains "not existing", otherwise
        /// true, even after other errors.
        /// </summary>
        public static bool GetUserDefinedAttributeValuesFromInnovator()
        {
            try
            {
                string udpNameSetting = Settings.Instance.GetSetting("CadUDPNames");
                string udpDisplayNameSetting = Settings.Instance.GetSetting("CadUDPDisplayNames");

                // The joined strings and the value array are cleared before the early return
                // below, so even an unconfigured result leaves them empty; the three name and
                // direction arrays are replaced only further down and otherwise keep their earlier
                // contents.
                udpDisplayName = "";
                udpName = "";
                udpValue = "";
                udpUpdateDirection = "";
                udpValues = null;

                Message.Log("udpNameSetting:'" + udpNameSetting + "', udpDisplayNameSetting:'" + udpDisplayNameSetting + "'");
                
                if (String.IsNullOrEmpty(udpNameSetting))
                {
                    return false;
                }

                // Names are split on commas without trimming, so "A, B" yields "A" and " B"; the
                // display-name array is indexed with the same i below.
                udpNames = udpNameSetting.Split(',');
                udpDisplayNames = udpDisplayNameSetting.Split(',');
                udpValue = "";
                
                if (udpNames.Length > 0)
                {
                    udpUpdateDirections = new string[udpNames.Length];
                    for (int i = 0; i < udpUpdateDirections.Length; i++)
                    {
                        // Each attribute name is also a setting key whose value is bar-separated;
                        // only the second field is used as direction, e.g. "text|PdmToCad" gives
                        // "PdmToCad". With no bar or no setting the direction stays null.
                        string udpAccess = Settings.Instance.GetSetting(udpNames[i]);
                        if (udpAccess != null && udpAccess.Length > 0)
                        {
                            string[] values = udpAccess.Split('|');
                            if (values.Length > 1)
                            {
                                udpUpdateDirections[i] = values[1];                                
                            }
                        }
                        // Example: names A,B with directions PdmToCad and none give udpName
                        // "{A}{B}" and udpUpdateDirection "{PdmToCad}{}", since a null string
                        // concatenates as empty.
                        udpName = udpName + "{" + udpNames[i] + "}";
                        udpDisplayName = udpDisplayName + "{" + udpDisplayNames[i] + "}";
                        udpUpdateDirection = udpUpdateDirection + "{" + udpUpdateDirections[i] + "}";
                    }
                }

                Message.Log("udpName:'" + udpName + "', udpValue:'" + udpValue + "', udpUpdateDirections:'" + udpUpdateDirection + "'");

                return true;
            }
            catch (Exception ex)
            {
                Message.Log("Utilities.GetUserDefinedAttributeValuesFromInnovator -> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                // A missing-setting error, recognised only by the "not existing" text in its
                // message, yields false; any other exception still yields true and may leave the
                // fields partly filled.
                if (ex.Message.Contains("not existing"))
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Loads the attribute names, display names, values and directions stored on the item, or
        /// on its corresponding part under the BOM part structure, into the shared udp fields and
        /// splits the brace-joined strings back into arrays. Without stored names it falls back to
        /// the name settings with empty values. Return values follow the same rules as the settings
        /// loader.
        /// </summary>
        public static bool GetUserDefinedAttributeValuesFromItem(Item item)
        {
            try
            {
                Item childItem = item;
                if (Settings.Instance.UseBomPartStructure && item.HasCorrespondingPart)
                    childItem = item.CorrespondingPart();

                string attributeKey = "CadUDPNames";
                if(!childItem.PwbInfo.ContainsKey(attributeKey))
                {
                    udpName = Settings.Instance.GetSetting("CadUDPNames");
                    udpDisplayName = Settings.Instance.GetSetting("CadUDPDisplayNames");
                    udpValue = "";
                    udpUpdateDirection = "";
                }
                else
                {
                    udpName = childItem.GetPwbInfoAttribute(attributeKey);
                    udpDisplayName = childItem.GetPwbInfoAttribute("CadUDPDisplayNames");
                    udpValue = childItem.GetPwbInfoAttribute("CadUDPValues");
                    udpUpdateDirection = childItem.GetPwbInfoAttribute("CadUDPDirections");
                }

                Message.Log("udpName:'" + udpName + "', udpValue:'" + udpValue + "'");
                
                if (String.IsNullOrEmpty(udpName))
                {
                    return false;
                }

                // Splitting on "}{" leaves the outer braces on the first and last pieces: "{A}{B}"
                // becomes "{A" and "B}", which AdjustUserDefinedAttributesFromInnovator then trims
                // to "A" and "B".
                udpNames = udpName.Split(new string[] { "}{" }, System.StringSplitOptions.None);
                udpUpdateDirections = udpUpdateDirection.Split(new string[] { "}{" }, System.StringSplitOptions.None);
                udpDisplayNames = udpDisplayName.Split(new string[] { "}{" }, System.StringSplitOptions.None);
                // An empty value string splits into a single empty entry, so an item with no
                // stored values yields a one-element udpValues.
                udpValues = udpValue.Split(new string[] { "}{" }, System.StringSplitOptions.None);
                udpValue = "";

                if (udpNames != null && udpDisplayNames != null && udpValues != null && udpNames.Length > 0 && udpDisplayNames.Length > 0)
                {
                    AdjustUserDefinedAttributesFromInnovator();
                }

                return true;
            }
            catch (Exception ex)
            {
                Message.Log("Utilities.GetUserDefinedAttributeValuesFromInnovator -> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                if (ex.Message.Contains("not existing"))
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Strips the leading brace from the first element and the trailing brace from the last
        /// element of each of the four udp arrays. With a single element both apply to the same
        /// string: "{A}" becomes "A}" and then "A". Empty elements are left alone, and any
        /// exception, such as from a null array, is only logged.
        /// </summary>
        public static void AdjustUserDefinedAttributesFromInnovator()
        {
            try
            {
                Message.Log("TELDEVIA.PDM.NXCoreConnector.NXUtilities.AdjustUserDefinedAttributesFromInnovator -> " +
                    "udpDisplayName.Length:'" + udpDisplayName.Length + "', " +
                    "udpDisplayNames.Length:'" + udpDisplayNames.Length + "', " +
                    "udpNames.Length:'" + udpNames.Length + "', " +
                    "udpValues.Length:'" + udpValues.Length + "', " +
                    "udpUpdateDirections.Length:'" + udpUpdateDirections.Length + "'");

                if (udpDisplayNames[0] != null && udpDisplayNames[0].Length > 0)
                {
                    udpDisplayNames[0] = udpDisplayNames[0].Remove(0, 1);
                }
                if (udpNames[0] != null && udpNames[0].Length > 0)
                {
                    udpNames[0] = udpNames[0].Remove(0, 1);
                }
                if (udpValues[0] != null && udpValues[0].Length > 0)
                {
                    udpValues[0] = udpValues[0].Remove(0, 1);
                }
                if (udpUpdateDirections[0] != null && udpUpdateDirections[0].Length > 0)
                {
                    udpUpdateDirections[0] = udpUpdateDirections[0].Remove(0, 1);
                }

                // Runs after the first-element trim, so for a one-element array the character
                // removed here is the closing brace that is left.
                if (udpDisplayNames.Length > 0 && udpDisplayNames[(udpDisplayNames.Length) - 1] != null && udpDisplayNames[(udpDisplayNames.Length) - 1].Length > 0)
                {
                    udpDisplayNames[(udpDisplayNames.Length) - 1] = udpDisplayNames[(udpDisplayNames.Length) - 1].Remove((udpDisplayNames[(udpDisplayNames.Length) - 1].Length) - 1, 1);
                }
                if (udpNames.Length > 0 && udpNames[(udpNames.Length) - 1] != null && udpNames[(udpNames.Length) - 1].Length > 0)
                {
                    udpNames[(udpNames.Length) - 1] = udpNames[(udpNames.Length) - 1].Remove((udpNames[(udpNames.Length) - 1].Length) - 1, 1);
                }
                if (udpValues.Length > 0 && udpValues[(udpValues.Length) - 1] != null && udpValues[(udpValues.Length) - 1].Length > 0)
                {
                    udpValues[(udpValues.Length) - 1] = udpValues[(udpValues.Length) - 1].Remove((udpValues[(udpValues.Length) - 1].Length) - 1, 1);
                }
                if (udpUpdateDirections.Length > 0 && udpUpdateDirections[(udpUpdateDirections.Length) - 1] != null && udpUpdateDirections[(udpUpdateDirections.Length) - 1].Length > 0)
                {
                    udpUpdateDirections[(udpUpdateDirections.Length) - 1] = udpUpdateDirections[(udpUpdateDirections.Length) - 1].Remove((udpUpdateDirections[(udpUpdateDirections.Length) - 1].Length) - 1, 1);
                }
            }
            catch (Exception ex)
            {
                Message.Log("TELDEVIA.PDM.NXCoreConnector.NXUtilities.AdjustUserDefinedAttributesFromInnovator  -> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
            }
        }


        /// <summary>
        /// Computes mass properties of all solid bodies in the item's loaded part and stores mass,
        /// volume, area and centre of gravity as PDM attributes, converted to meters and kilograms
        /// for the units handled below. Does nothing unless the CadInertiaAttributes setting is
        /// non-empty; a part without bodies writes nothing, and any failure is only logged.
        /// </summary>
        public static void GetInertiaAttributes(Item item)
        {
            if (!String.IsNullOrEmpty(Settings.Instance.GetSetting("CadInertiaAttributes", "")))
            {
                try
                {
                    NXOpen.Part displayedPart = GetPartInNX(item);

                    System.Collections.IEnumerator enumerator = displayedPart.Bodies.GetEnumerator();
                    enumerator.Reset();
                    // The first pass only counts bodies so the array can be sized; with three
                    // bodies the loop runs three times, once per successful MoveNext.
                    bool enumMov = enumerator.MoveNext();
                    int bodyCounter = 0;
                    while (enumerator.Current != null && enumMov == true)
                    {
                        enumMov = enumerator.MoveNext();
                        bodyCounter++;
                    }

                    if (bodyCounter > 0)
                    {
                        int i = 0;
                        NXOpen.IBody[] bodies = new NXOpen.IBody[bodyCounter];
                        // The second pass after Reset copies the same bodies into the array in
                        // enumeration order.
                        enumerator.Reset();
                        enumerator.MoveNext();
                        while (enumerator.Current != null)
                        {
                            bodies[i] = (NXOpen.IBody)enumerator.Current;
                            enumerator.MoveNext();
                            i++;
                        }

                        Message.Log("TELDEVIA.PDM.NXCoreConnector.NXUtilities.GetInertiaAttributes  -> found " + bodyCounter + " bodies in " + displayedPart.Leaf);

                        // The part's base units for area, volume and mass are all required; if any
                        // is missing nothing is written and a message is logged.
                        NXOpen.Unit[] massUnits = new NXOpen.Unit[3];

                        NXOpen.Unit area = displayedPart.UnitCollection.GetBase("Area");
                        if (area != null)
                            massUnits[0] = area;
                        NXOpen.Unit volume = displayedPart.UnitCollection.GetBase("Volume");
                        if (volume != null)
                            massUnits[1] = volume;
                        NXOpen.Unit mass = displayedPart.UnitCollection.GetBase("Mass");
                        if (mass != null)
                            massUnits[2] = mass;

                        if (massUnits[0] != null && massUnits[1] != null && massUnits[2] != null)
                        {
                            NXOpen.MeasureBodies unitAnalysis = displayedPart.MeasureManager.NewMassProperties(massUnits, 0.10, bodies);

                            // Divisors bring results to meters and kilograms: lengths divide by
                            // convValue, areas by its square, volumes by its cube, mass by convKg.
                            // Example for gram-millimeter results: 2500 g gives 2.5, a volume of
                            // 1,000,000 mm³ gives 0.001 and a centroid X of 250 mm gives 0.25. An
                            // unlisted unit keeps both divisors at 1 and writes the values
                            // unconverted.
                            double convValue = 1; //  length unit to meter
                            double convKg = 1;  // mass unit to kilogram
                            if (unitAnalysis.InformationUnit.Equals(NXOpen.MeasureBodies.AnalysisUnit.GramMillimeter))  //  mm, g
                            {
                                convValue = 1000;
                                convKg = 1000;
                            }
                            else if (unitAnalysis.InformationUnit.Equals(NXOpen.MeasureBodies.AnalysisUnit.KilogramMillimeter))  // mm, kg
                            {
                                convValue = 1000;
                            }
                            else if(unitAnalysis.InformationUnit.Equals(NXOpen.MeasureBodies.AnalysisUnit.PoundFoot))
                            {
                                convValue = 1/0.3048; // ft
                                convKg = 1/0.4535;
                            }
                            else if(unitAnalysis.InformationUnit.Equals(NXOpen.MeasureBodies.AnalysisUnit.PoundInch))
                            {
                                convValue = 1/0.0254; // in
                                convKg = 1/0.4535;
                            }
                            else if (unitAnalysis.InformationUnit.Equals(NXOpen.MeasureBodies.AnalysisUnit.GramCentimeter))
                            {
                                convValue = 100; // cm
                                convKg = 1000; // gram;
                            }

                            // A fixed en-GB culture writes a dot as decimal separator, so the
                            // stored text does not depend on the machine's regional settings.
                            System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("en-GB");

                            item.SetPdmAttribute("CadMass", Convert.ToString((unitAnalysis.Weight / convKg), ci));
                            item.SetPdmAttribute("CadVolume", Convert.ToString((unitAnalysis.Volume / Math.Pow(convValue, 3)), ci));
                            item.SetPdmAttribute("CadArea", Convert.ToString((unitAnalysis.Area / Math.Pow(convValue, 2)), ci));
                            item.SetPdmAttribute("CadCOGX", Convert.ToString((unitAnalysis.Centroid.X / convValue), ci));
                            item.SetPdmAttribute("CadCOGY", Convert.ToString((unitAnalysis.Centroid.Y / convValue), ci));
                            item.SetPdmAttribute("CadCOGZ", Convert.ToString((unitAnalysis.Centroid.Z / convValue), ci));
                        }
                        else
                        {
                            Message.Log("NXUtilities.GetInertiaAttributes -> could not find units SquareMilliMeter,CubicMilliMeter and Gram.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Message.Log("NXUtilities.GetInertiaAttributes -> caught exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Stores the names of the part's physical materials as one pipe-separated string, e.g.
        /// materials M1 and M2 give "M1|M2", and a part without materials stores an empty string.
        /// Runs only when the CustomMethod_SaveUsedMaterials setting is non-empty; failures are
        /// logged.
        /// </summary>
        public static void GetMaterialsFromNXPart(Item item)
        {
            if (!String.IsNullOrEmpty(Settings.Instance.GetSetting("CustomMethod_SaveUsedMaterials", "")))
            {
                try
                {
                    NXOpen.Part nxPart = GetPartInNX(item);

                    NXOpen.Material[] materials = nxPart.MaterialManager.PhysicalMaterials.ToArray();

                    string materialString = "";
                    foreach (NXOpen.Material material in materials)
                    {
                        // Every entry is cast to PhysicalMaterial; a material of another type
                        // throws, and the attribute is then not written at all.
                        NXOpen.PhysicalMaterial physicalMaterial = (NXOpen.PhysicalMaterial)material;

                        if (String.IsNullOrEmpty(materialString))
                        {
                            materialString = physicalMaterial.Name;
                        }
                        else
                        {
                            materialString = materialString + "|" + physicalMaterial.Name;
                        }
                    }
                    item.SetPwbInfoAttribute("Materials", materialString);
                }
                catch (Exception ex)
                {
                    Message.Log("NXUtilities.GetMaterialsFromNXPart -> caught exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Opens the file of the given item in NX. If loadComponentsFromItemStr is true, all components below this item will be opened too.
        /// </summary>
        /// <param name="item">Item datastore</param>
        /// <param name="display_in_nx">Open the file in display</param>
        /// <param name="loadComponentsFromItemStr">Load all components below this item</param>
        public static void OpenFileInNX(Item item, bool display_in_nx = true, bool loadComponentsFromItemStr = false, bool loadWithLinks = false)
        {
            //  Disables Abort
            DisableAbort();

            // Opens an item's CAD file in NX, alone or with its PDM structure, optionally loads
            // link parents and shows it, then writes PDM attribute values into the parts of the
            // item and all its PDM children. Both parts and CAD documents are accepted: a part is
            // mapped to the right item of its first part-child relation.
            Item cadDocItem = null;
            if (item.IsCADDocument())
            {
                cadDocItem = item;
            }
            else if (item.HasCorrespondingCADDocument)
            {
                cadDocItem = item.PartChildren[0].RightItem;
            }

            // Neither a CAD document nor a part with one: there is no file to open.
            if (cadDocItem == null)
                throw new PwbException("NXUtilities.OpenFileInNX -> CadDocItem == null !");

            string partNumber;
            string fileName;
            // Part number and file name are resolved from the original item with the same
            // first-part-child rule, so they belong to cadDocItem.
            GetPartnumberAndFilenameFromItem(item, out partNumber, out fileName);

            string filePath = cadDocItem.GetFullLocalFileName();
            // Files from an external authoring tool are opened from XmapDir\<ImportedFilename>.prt
            // instead of the item's local file name.
            if (cadDocItem.BelongsToExternalAuthoringTool())
            {
                filePath = Settings.Instance.XmapDir + "\\" + cadDocItem.ImportedFilename + ".prt";
            }
            
            NXOpen.BasePart prt = null;
            // Without structure loading only the part itself is opened; with it, OpenItemStrInNx
            // also opens the components listed in the PDM structure.
            if (!loadComponentsFromItemStr)
                prt = OpenFileInNx(partNumber, fileName, filePath, display_in_nx);            //  Open file in NX
            else
                prt = OpenItemStrInNx(item, display_in_nx);

            // WAVE link parents are loaded only on request; GetPartInNX throws rather than
            // returning null when the part is not loaded.
            if (loadWithLinks)
            {
                NXOpen.Part workPart = GetPartInNX(item);
                if(workPart != null)
                {
                    workPart.LoadWaveLinkFeatureParents();
                }
            }

            //  Show Item in NX
            if (display_in_nx)
            {
                // The display is set explicitly, which also covers an already loaded part that the
                // open methods did not reopen.
                DisplayItemInNX(cadDocItem);
            }

            //  Remove components to prevent checkout warning messages
            if (Settings.Instance.CheckForCadOwner == false && prt != null && prt.ComponentAssembly.RootComponent != null)
            {
                // Unless CAD ownership checking is on, children that are not loaded and come from
                // an external authoring tool are deleted from the opened structure.
                RemoveUnloadedComponents(prt.ComponentAssembly.RootComponent);
            }

            // The component dictionary is refreshed after the structure and display changes and
            // before child items are collected and synced.
            CadInfoUtil.UpdateComponentDictionary();

            List<Item> updateList = new List<Item>();

            updateList.Add(item);

            // updateList holds the item first and then every PDM child, possibly with duplicates;
            // all of them get attributes written into their parts, and each sync catches its own
            // errors.
            IterateThroughChildItems(ref item, ref updateList);

            UpdateUserDefinedAttributes(ref updateList);

            foreach (Item child in updateList)
            {
                // First-generation parts are saved once here, without components, and marked
                // Unchanged, but only when cadDocItem comes from an external authoring tool; the
                // origin of the child itself is not checked.
                if (child.ModifyState.Equals(PDMBaseObject.ModifyStateType.FirstGeneration) && cadDocItem.BelongsToExternalAuthoringTool())
                {
                    NXOpen.Part childPrt = GetPartInNX(child);
                    if (childPrt != null)
                    {
                        childPrt.Save(NXOpen.BasePart.SaveComponents.False, NXOpen.BasePart.CloseAfterSave.False);
                    }
                    child.ModifyState = PDMBaseObject.ModifyStateType.Unchanged;
                }
            }

            // The modified flag is set for every collected item after all syncs and saves have
            // run.
            foreach (Item child in updateList)
            {
                child.SetModifiedOnFlagForRefNode();
            }
        }

        /// <summary>
        /// Opens file with NX
        /// </summary>
        /// <param name="partNumber">NX Part Number</param>
        /// <param name="fileName">Local file name</param>
        /// <param name="filePath">Full path local file name</param>
        /// <param name="display_in_nx">Open in display</param>
        /// <returns>NX BasePart</returns>
        public static NXOpen.BasePart OpenFileInNx(string partNumber, string fileName, string filePath, bool display_in_nx = true)
        {
            // Opens one part file without components, or brings an already loaded part with the
            // same leaf name to the display. Returns null when the part is already loaded and
            // display_in_nx is false.
            NXOpen.BasePart prt = null;
            NXOpen.Session session = NXOpen.Session.GetSession();

            // Sets the session-wide load option and leaves it at None after returning, so later
            // opens in the session also load no components unless they set it again.
            session.Parts.LoadOptions.ComponentsToLoad = NXOpen.LoadOptions.LoadComponents.None;

            // A loaded part is recognised by a leaf name equal to the part number, ignoring case;
            // the file path is not compared.
            if (OpenedInNX(partNumber))
            {
                if (display_in_nx)
                {
                    prt = ReopenFileInNx(partNumber, fileName);
                }
            }
            else
            {
                // The existence check comes before the NX call, so a missing file produces a clear
                // message instead of an NX error.
                if (!File.Exists(filePath))
                {
                    throw new MyException("Tried to open the file '" + filePath + "'\n in NX. The file is not existing.");
                }

                NXOpen.PartLoadStatus loadStatus;
                try
                {
                    if (display_in_nx)
                    {
                        prt = session.Parts.OpenActiveDisplay(filePath, NXOpen.DisplayPartOption.AllowAdditional, out loadStatus);
                    }
                    else
                    {
                        prt = session.Parts.Open(filePath, out loadStatus);
                    }
                }
                catch (NXOpen.NXException ex)
                {
                    Message.Log("-> caught exception '" + ex.Message + "'");
                    Message.Log(ex.StackTrace);
                    // Every NX open error is reported as ExceptionFileAlreadyExists, whatever its
                    // cause; the original message is only logged.
                    throw new ExceptionFileAlreadyExists();
                }

                // NX can return a part while listing parts it could not load; only when the
                // requested file itself is among them, compared by exact path text, is the open
                // treated as failed.
                if (loadStatus.NumberUnloadedParts > 0)
                {
                    for (int i = 0; i < loadStatus.NumberUnloadedParts; i++)
                    {
                        if (loadStatus.GetPartName(i) == filePath)
                        {
                            throw new MyException("The file '" + filePath + "'\n can't be opened with this version of NX.");
                        }
                    }
                }
            }
            return prt;
        }

        /// <summary>
        /// Opens the itemstr of the given item in NX.
        /// </summary>
        /// <param name="item">Item datastore</param>
        /// <param name="display_in_nx">Load part in display</param>
        /// <returns>NX BasePart</returns>
        private static NXOpen.BasePart OpenItemStrInNx(Item item, bool display_in_nx = true)
        {
            // Opens the item's file and, when it is to be displayed, explicitly opens the
            // components named in its PDM structure through all assembly levels. Child relations
            // come from the corresponding part under the BOM part structure, otherwise from the
            // item.
            Dictionary<string, Relation> dictRelations = null;

            if (Settings.Instance.UseBomPartStructure == true && item.HasCorrespondingPart == true)
                dictRelations = item.CorrespondingPart().GetDirectPdmChildNodes("", ExpandMode.ConstObjectsOnly, false);
            else
                dictRelations = item.GetDirectPdmChildNodes("", ExpandMode.ConstObjectsOnly, false);
            
            NXOpen.BasePart prt = null;

            string partNumber;
            string fileName;
            GetPartnumberAndFilenameFromItem(item, out partNumber, out fileName);

            // File path rule: external-tool items use XmapDir\<ImportedFilename>.prt of the item
            // or its CAD document; other CAD documents use their local file; parts use their CAD
            // document's local file. If none applies, filePath stays null, File.Exists returns
            // false, and MyException is thrown below.
            string filePath = null;
            if(item.BelongsToExternalAuthoringTool())
            {
                if (item.IsCADDocument() == true)                
                    filePath = Settings.Instance.XmapDir + "\\" + item.ImportedFilename + ".prt";
                else
                    filePath = Settings.Instance.XmapDir + "\\" + item.CorrespondingCADDocument(false).ImportedFilename + ".prt";
            }
            else if (item.IsCADDocument() == true)            
                filePath = item.GetFullLocalFileName();
            else if (item.HasCorrespondingCADDocument == true)
                filePath = item.CorrespondingCADDocument(false).GetFullLocalFileName();

            if (OpenedInNX(partNumber))
            {
                if (display_in_nx)
                {
                    prt = ReopenFileInNx(partNumber, fileName);
                }
            }
            else
            {
                if (!File.Exists(filePath))
                {
                    throw new MyException("Tried to open the file '" + filePath + "'\n in NX. The file is not existing.");
                }

                NXOpen.PartLoadStatus loadStatus2;
                try
                {
                    NXOpen.Session session = NXOpen.Session.GetSession();

                    if (display_in_nx)
                    {
                        // This open loads all components and leaves that session-wide option set
                        // after returning.
                        session.Parts.LoadOptions.ComponentsToLoad = NXOpen.LoadOptions.LoadComponents.All;
                        prt = session.Parts.OpenActiveDisplay(filePath, NXOpen.DisplayPartOption.AllowAdditional, out loadStatus2);

                        if(dictRelations != null && dictRelations.Count > 0)
                        {
                            foreach (var dictRelationEntry in dictRelations)
                            {
                                if (dictRelationEntry.Value.GetInstanceCount() > 0)
                                {
                                    NXOpen.Assemblies.Component[] assyComps = new NXOpen.Assemblies.Component[dictRelationEntry.Value.GetInstanceCount()];
                                    for (int j = 0; j < dictRelationEntry.Value.GetInstanceCount(); j++)
                                    {
                                        string instanceCount = Convert.ToString(j + 1);
                                        // Components are found by NX object names built from the
                                        // relation's RightID and a 1-based instance number: a
                                        // relation with RightID X and two instances looks for
                                        // "COMPONENT X 1" and "COMPONENT X 2".
                                        NXOpen.Assemblies.Component comp = (NXOpen.Assemblies.Component)prt.ComponentAssembly.RootComponent.FindObject("COMPONENT " + dictRelationEntry.Value.RightID + " " + instanceCount);
                                        assyComps[j] = comp;
                                        // Assembly children are descended into before this level's
                                        // components are opened, so deeper components are opened
                                        // first.
                                        if(dictRelationEntry.Value.RightItem.IsAssembly == true)
                                        {
                                            LoadComponents(dictRelationEntry.Value.RightItem, assyComps[j], prt);
                                        }
                                    }
                                    NXOpen.Assemblies.ComponentAssembly.OpenComponentStatus[] openStatus;
                                    // All instances of one relation are opened together; the
                                    // returned status replaces loadStatus2, so the unloaded-part
                                    // check after the try sees the last OpenComponents result
                                    // rather than the file open's.
                                    loadStatus2 = prt.ComponentAssembly.OpenComponents(NXOpen.Assemblies.ComponentAssembly.OpenOption.UseLoadOptions, assyComps, out openStatus);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A hidden open uses whatever component load option the session currently
                        // holds.
                        prt = session.Parts.Open(filePath, out loadStatus2);
                    }
                }
                catch (NXOpen.NXException ex)
                {
                    Message.Log("-> caught exception '" + ex.Message + "'");
                    Message.Log(ex.StackTrace);
                    throw new ExceptionFileAlreadyExists();
                }

                if (loadStatus2.NumberUnloadedParts > 0)
                {
                    for (int i = 0; i < loadStatus2.NumberUnloadedParts; i++)
                    {
                        if (loadStatus2.GetPartName(i) == filePath)
                        {
                            throw new MyException("The file '" + filePath + "'\n can't be opened with this version of NX.");
                        }
                    }
                }
            }

            return prt;
        }

        /// <summary>
        /// Recursively deletes child components whose parts are not loaded and whose PDM objects
        /// come from an external authoring tool, but only below a root whose own PDM object does
        /// not. Children are handled depth-first, and each level commits its own deletions.
        /// </summary>
        public static void RemoveUnloadedComponents(NXOpen.Assemblies.Component rootComponent)
        {
            IPdmObj checkStructurePdmObj = PdmGraphFactory.GetPdmGraph(false).GetFirstObjectWithBasefilename(rootComponent.DisplayName);

            if(checkStructurePdmObj != null && checkStructurePdmObj.BelongsToExternalAuthoringTool() == false)
            {
                NXOpen.Session nxSession = NXOpen.Session.GetSession();

                NXOpen.Assemblies.Component[] compChildren = rootComponent.GetChildren() ;

                bool unloadedCompDeleted = false;
                foreach (NXOpen.Assemblies.Component comp in compChildren)
                {
                    // Recursion comes before the child's own check, so deeper levels are pruned
                    // first; for a child whose PDM object is external or unknown the recursive
                    // call does nothing.
                    RemoveUnloadedComponents(comp);

                    // Loaded children and those mapped to ordinary PDM objects stay in the
                    // assembly.
                    if (!OpenedInNX(comp.DisplayName))
                    {
                        IPdmObj pdmOccObj = PdmGraphFactory.GetPdmGraph(false).GetFirstObjectWithBasefilename(comp.DisplayName);

                        if (pdmOccObj != null && pdmOccObj.BelongsToExternalAuthoringTool() == true)
                        {
                            NXOpen.TaggedObject[] objects = new NXOpen.TaggedObject[1];

                            objects[0] = comp;

                            nxSession.UpdateManager.AddObjectsToDeleteList(objects);
                            unloadedCompDeleted = true;
                        }
                    }
                }

                if (unloadedCompDeleted == true)
                {
                    try
                    {
                        // Deletion is committed under an invisible undo mark that is removed
                        // afterwards, and the delete list is cleared so queued objects are not
                        // carried into a later update. Failures are only logged.
                        NXOpen.Session.UndoMarkId mark1 = nxSession.SetUndoMark(NXOpen.Session.MarkVisibility.Invisible, "Delete");

                        nxSession.UpdateManager.DoUpdate(nxSession.NewestVisibleUndoMark);

                        nxSession.UpdateManager.ClearDeleteList();

                        nxSession.DeleteUndoMark(mark1, null);
                    }
                    catch (Exception ex)
                    {
                        Message.Log("-> caught exception '" + ex.Message + "'");
                        Message.Log(ex.StackTrace);
                    }
                }
            }            
        }

        /// <summary>
        /// Re-imports STEP files for all given items: first deletes every existing target .prt in
        /// XmapDir, then imports each one. Returns false if any import ran and produced no part
        /// file.
        /// </summary>
        public static bool ImportStepFiles(List<Item> ListItems)
        {
            bool allExists = true;

            // All deletions happen before any import because ImportStepFile skips items whose .prt
            // already exists.
            foreach (var item in ListItems)
            {
                string prtPath = Settings.Instance.XmapDir + "\\" + item.BaseFilename + ".prt";
                if (File.Exists(prtPath))
                {
                    File.Delete(prtPath);
                }
            }

            foreach (var item in ListItems)
            {
                if(!ImportStepFile(item.CorrespondingPdmObject))
                {
                    allExists = false;
                }
            }

            return allExists;
        }
        /// <summary>
        /// Imports one STEP file to XmapDir\&lt;BaseFilename&gt;.prt with the importer matching the
        /// schema in the file header; the source name comes from the PDM attribute named by
        /// ImportExternalCadFormatAttribut and is resolved in XmapDir. Returns false only when an
        /// import ran and the .prt is still missing; an existing target, a missing attribute, a
        /// missing source or an unrecognised schema all return true.
        /// </summary>
        public static bool ImportStepFile(IPdmObj pdmObj)
        {
            bool bRet = true;
            
            string prtPath = Settings.Instance.XmapDir + "\\" + pdmObj.BaseFilename + ".prt";
            if (!File.Exists(prtPath))
            {
                if (pdmObj.PdmAttr.ContainsKey(Settings.Instance.ImportExternalCadFormatAttribut))
                {
                    if (File.Exists(Settings.Instance.XmapDir + "\\" + pdmObj.PdmAttr[Settings.Instance.ImportExternalCadFormatAttribut]))
                    {
                        NXOpen.Session session1 = NXOpen.Session.GetSession();

                        NXOpen.UF.UFSession.GetUFSession().Ui.SetPrompt("Importing " + pdmObj.PdmAttr[Settings.Instance.ImportExternalCadFormatAttribut]);

                        // The schema version found in the header selects the importer class; all
                        // three importers are configured alike apart from product data.
                        string stepFileVersion = GetStepFileVersion(Settings.Instance.XmapDir + "\\" + pdmObj.PdmAttr[Settings.Instance.ImportExternalCadFormatAttribut]);

                        if (!String.IsNullOrEmpty(stepFileVersion))
                        {
                            if (stepFileVersion.Equals("242"))
                            {
                                NXOpen.Step242Importer step242Importer = session1.DexManager.CreateStep242Importer();

                                step242Importer.SimplifyGeometry = true;

                                step242Importer.ImportTo = NXOpen.Step242Importer.ImportToOption.NewPart;

                                step242Importer.OutputFile = Settings.Instance.XmapDir + "\\" + pdmObj.BaseFilename + ".prt";
                                step242Importer.ObjectTypes.Curves = true;
                                step242Importer.ObjectTypes.Surfaces = true;
                                step242Importer.ObjectTypes.Solids = true;
                                // Unlike the 214 and 203 importers, this one does not import
                                // product data.
                                step242Importer.ObjectTypes.ProductData = false;
                                step242Importer.ObjectTypes.PmiData = true;

                                step242Importer.SetMode(NXOpen.BaseImporter.Mode.NativeFileSystem);

                                step242Importer.InputFile = Settings.Instance.XmapDir + "\\" + pdmObj.PdmAttr[Settings.Instance.ImportExternalCadFormatAttribut];

                                step242Importer.FileOpenFlag = false;

                                step242Importer.ProcessHoldFlag = true;

                                // Commit runs the import; Destroy then releases the importer, so
                                // it must come last.
                                step242Importer.Commit();
                                step242Importer.Destroy();
                            }
                            else if(stepFileVersion.Equals("214"))
                            {
                                NXOpen.Step214Importer step214Importer = session1.DexManager.CreateStep214Importer();

                                step214Importer.SimplifyGeometry = true;

                                step214Importer.ImportTo = NXOpen.Step214Importer.ImportToOption.NewPart;

                                step214Importer.OutputFile = Settings.Instance.XmapDir + "\\" + pdmObj.BaseFilename + ".prt";
                                step214Importer.ObjectTypes.Curves = true;
                                step214Importer.ObjectTypes.Surfaces = true;
                                step214Importer.ObjectTypes.Solids = true;
                                step214Importer.ObjectTypes.ProductData = true;
                                step214Importer.ObjectTypes.PmiData = true;

                                step214Importer.SetMode(NXOpen.BaseImporter.Mode.NativeFileSystem);

                                step214Importer.InputFile = Settings.Instance.XmapDir + "\\" + pdmObj.PdmAttr[Settings.Instance.ImportExternalCadFormatAttribut];

                                step214Importer.FileOpenFlag = false;

                                step214Importer.ProcessHoldFlag = true;

                                step214Importer.Commit();
                                step214Importer.Destroy();
                            }
                            else if (stepFileVersion.Equals("203"))
                            {
                                NXOpen.Step203Importer step203Importer = session1.DexManager.CreateStep203Importer();

                                step203Importer.SimplifyGeometry = true;

                                step203Importer.ImportTo = NXOpen.Step203Importer.ImportToOption.NewPart;

                                step203Importer.OutputFile = Settings.Instance.XmapDir + "\\" + pdmObj.BaseFilename + ".prt";
                                step203Importer.ObjectTypes.Curves = true;
                                step203Importer.ObjectTypes.Surfaces = true;
                                step203Importer.ObjectTypes.Solids = true;
                                step203Importer.ObjectTypes.ProductData = true;
                                step203Importer.ObjectTypes.PmiData = true;

                                step203Importer.SetMode(NXOpen.BaseImporter.Mode.NativeFileSystem);

                                step203Importer.InputFile = Settings.Instance.XmapDir + "\\" + pdmObj.PdmAttr[Settings.Instance.ImportExternalCadFormatAttribut];

                                step203Importer.FileOpenFlag = false;

                                step203Importer.ProcessHoldFlag = true;

                                step203Importer.Commit();
                                step203Importer.Destroy();
                            }
                            else
                            {
                                Message.Log("-> failed to determine step file format '" + pdmObj.BaseFilename + "'");
                            }

                            // Success is judged only by whether the .prt exists now; no result
                            // from the importer is checked.
                            if (!File.Exists(prtPath))
                            {
                                bRet = false;

                                Message.Log("-> failed to import '" + pdmObj.BaseFilename + "'");
                            }
                            else
                            {
                                Message.Log("-> imported to NX '" + pdmObj.BaseFilename + "'");
                            }
                        }
                    }
                }
            }

            return bRet;
        }

        /// <summary>
        /// Finds the STEP schema by scanning lines up to the first one that starts with FILE_SCHEMA
        /// and checking it for 242, 214 and 203 in that order. Returns that number as text, or an
        /// empty string when no such line exists or it names none of the three.
        /// </summary>
        public static string GetStepFileVersion(string stepFile)
        {
            string retVersion = "";

            // ReadWrite sharing lets the file be read while another process still has it open for
            // writing.
            FileStream fileStream = File.Open(stepFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (fileStream != null)
            {
                // Reads as UTF-8 with byte-order-mark detection and a 128-byte buffer.
                StreamReader reader = new StreamReader(fileStream, System.Text.Encoding.UTF8, true, 128);

                if (reader != null)
                {
                    string sline = null;
                    while ((sline = reader.ReadLine()) != null) //   120 - 130 lines
                    {
                        // Only a line beginning with FILE_SCHEMA counts, so leading spaces prevent
                        // a match; the first such line ends the scan whatever it contains.
                        if (sline.StartsWith("FILE_SCHEMA"))
                        {
                            // Checked in this order, so a line containing both 242 and 214 returns
                            // "242".
                            if (sline.Contains("242"))
                            {
                                retVersion = "242";
                                break;
                            }
                            else if (sline.Contains("214"))
                            {
                                retVersion = "214";
                                break;
                            }
                            else if (sline.Contains("203"))
                            {
                                retVersion = "203";
                                break;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }

                    reader.Close();
                }

                fileStream.Close();
             }

            return retVersion;
        }

        /// <summary>
        /// Recursively opens the components of one assembly item placed below component: for each
        /// child relation it finds the instances by their COMPONENT name under component, descends
        /// into assembly children first, and then opens that relation's instances through the
        /// assembly of basePartToReturn, the top part opened by OpenItemStrInNx.
        /// </summary>
        public static void LoadComponents(Item item, NXOpen.Assemblies.Component component, NXOpen.BasePart basePartToReturn)
        {
            NXOpen.Session session = NXOpen.Session.GetSession();

            Dictionary<string, Relation> dictRelations = item.GetDirectPdmChildNodes("", ExpandMode.ConstObjectsOnly, false);

            if (dictRelations != null && dictRelations.Count > 0)
            {
                foreach (var dictRelationEntry in dictRelations)
                {
                    if (dictRelationEntry.Value.GetInstanceCount() > 0)
                    {
                        NXOpen.Assemblies.Component[] assyComps = new NXOpen.Assemblies.Component[dictRelationEntry.Value.GetInstanceCount()];
                        for (int j = 0; j < dictRelationEntry.Value.GetInstanceCount(); j++)
                        {
                            string instanceCount = Convert.ToString(j + 1);
                            NXOpen.Assemblies.Component comp = (NXOpen.Assemblies.Component)component.FindObject("COMPONENT " + dictRelationEntry.Value.RightID + " " + instanceCount);
                            assyComps[j] = comp;

                            if (dictRelationEntry.Value.RightItem.IsAssembly == true)
                            {
                                LoadComponents(dictRelationEntry.Value.RightItem, assyComps[j], basePartToReturn);
                            }
                        }
                        NXOpen.Assemblies.ComponentAssembly.OpenComponentStatus[] openStatus;
                        // The load status is not examined here.
                        var loadStatus2 = basePartToReturn.ComponentAssembly.OpenComponents(NXOpen.Assemblies.ComponentAssembly.OpenOption.UseLoadOptions, assyComps, out openStatus);
                    }
                }                
            }
        }

        /// <summary>
        /// Compares the item number, not the file name, with loaded part leaves.
        /// </summary>
        public static bool OpenedInNX(Item item)
        {
            return OpenedInNX(item.ItemNumber);
        }
        /// <summary>
        /// Case-insensitive (current culture) match of a leaf name against every part loaded in the
        /// session; a file of the same name loaded from another folder counts too.
        /// </summary>
        public static bool OpenedInNX(string partNumberToCheckFor)
        {
            bool partAlreadyOpened = false;
            NXOpen.Session session = NXOpen.Session.GetSession();

            NXOpen.PartCollection parts = session.Parts;

            foreach (NXOpen.Part prt in parts)
            {
                if (partNumberToCheckFor.Equals(prt.Leaf, StringComparison.CurrentCultureIgnoreCase))
                {
                    partAlreadyOpened = true;
                    break;
                }
            }

            return partAlreadyOpened;
        }

        /// <summary>
        /// Creates the new item's local file by downloading a template part and copying it,
        /// optionally opens it, and links the item to its session nodes. Throws MyException when no
        /// template name is given.
        /// </summary>
        public static void CreateFileFromTemplate(Item newFileInformations, string templateName, bool showInNX)
        {
            if(String.IsNullOrEmpty(templateName))
            {
                throw new MyException("No template has been selected");
            }

            // A temporary item names the template by its item number, takes the new item's class
            // and gets XmapDir as folder name before the download.
            Item templateItem = new Item(null, null, null, null, "/CAD/Mechanical/Part")
            {
                ItemNumber = templateName
            };
            templateItem.Class = newFileInformations.Class;

            templateItem.FolderName = Settings.Instance.XmapDir;

            Item templatePrtToCheckOut = templateItem;

            Engine.DownLoad(null, templatePrtToCheckOut, false);

            // File.Copy without the overwrite flag throws if the new item's file already exists.
            File.Copy(templatePrtToCheckOut.GetFullLocalFileName(), newFileInformations.GetFullLocalFileName());

            if (showInNX)
            {
                OpenFileInNX(newFileInformations);
            }

            // When the item has no reference node yet, it is linked through
            // GlobalData.NxPartsInSession by item number: the occurrence node is preferred and the
            // reference node used only when there is none. Nothing happens when the part is not
            // listed.
            if (newFileInformations.CorrespondingCadRefNode == null)
            {
                Dictionary<string, System.Tuple<ICadOccurrenceNode, ICadReferenceNode>> nxPartsInSession = GlobalData.NxPartsInSession;
                if (nxPartsInSession != null && nxPartsInSession.ContainsKey(newFileInformations.ItemNumber) == true)
                {
                    System.Tuple<ICadOccurrenceNode, ICadReferenceNode> prtItfTuple = nxPartsInSession[newFileInformations.ItemNumber];
                    if(prtItfTuple.Item1 != null)
                    {
                        newFileInformations.CorrespondingCadOccNode = prtItfTuple.Item1;
                    }
                    else
                    {
                        newFileInformations.CorrespondingCadRefNode = prtItfTuple.Item2;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the NX App environment to modeling, when it's not in modeling already
        /// </summary>
        /// <returns>True if the environment changed</returns>
        public static bool CheckANDSetNXViewModeToModeling()
        {
            NXOpen.UF.UFSession ufSess1 = NXOpen.UF.UFSession.GetUFSession();
            NXOpen.Session theSession = NXOpen.Session.GetSession();
            NXOpen.UI theUI = NXOpen.UI.GetUI();
            int status = 0;

            //  Query the current application module
            ufSess1.UF.AskApplicationModule(out status);
            if (status != 40)   //  modeling
            {
                //  Switch into modeling
                theSession.ApplicationSwitchImmediate("UG_APP_MODELING");
                // Returning true tells the caller a switch happened, so it can switch back
                // afterwards, as CreatePDF does.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the NX App environment to Drafting, when it's not in Drafting already
        /// </summary>
        /// <returns>True if the environment changed</returns>
        public static bool CheckANDSetNXViewModeToDrafting()
        {
            NXOpen.UF.UFSession ufSess1 = NXOpen.UF.UFSession.GetUFSession();
            NXOpen.Session theSession = NXOpen.Session.GetSession();
            NXOpen.UI theUI = NXOpen.UI.GetUI();
            int status = 0;

            //  Query the current application module
            ufSess1.UF.AskApplicationModule(out status);
            if (status != 1)    //  drafting
            {
                //  Switch into drafting
                theSession.ApplicationSwitchImmediate("UG_APP_DRAFTING");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates a new blank millimeter modeling part in XmapDir named after the item's base
        /// filename, writes the item's attributes into it, saves it and optionally closes it, then
        /// links the item to its session nodes like CreateFileFromTemplate.
        /// </summary>
        public static void CreateFile(Item newFileInformations, bool showInNX, bool closeFileAfterSave)
        {
            NXOpen.BasePart.CloseAfterSave closeAfterSave = NXOpen.BasePart.CloseAfterSave.False;

            NXOpen.FileNew fileNew1 = NXOpen.Session.GetSession().Parts.FileNew();
            
            fileNew1.Application = NXOpen.FileNewApplication.Modeling;
            fileNew1.MasterFileName = String.Empty;
            fileNew1.UseBlankTemplate = true;
            fileNew1.TemplateFileName = String.Empty;
            fileNew1.Units = NXOpen.Part.Units.Millimeters;
            // Path.Combine inserts the separator, giving XmapDir\<BaseFilename>.prt; GetPartInNX
            // later finds this part because the item's file name equals its leaf plus ".prt".
            fileNew1.NewFileName = Path.Combine(Settings.Instance.XmapDir, newFileInformations.BaseFilename + ".prt");
            fileNew1.DisplayPartOption = NXOpen.DisplayPartOption.AllowAdditional;
            if (showInNX)
            {
                fileNew1.MakeDisplayedPart = true;
            }
            else
            {
                fileNew1.MakeDisplayedPart = false;
            }

            // CloseAfterSave stays False unless closing is requested; the save below applies it.
            if (closeFileAfterSave)
            {
                closeAfterSave = NXOpen.BasePart.CloseAfterSave.True;
            }

            NXOpen.Part prt = fileNew1.Commit() as NXOpen.Part;

            // Attributes are synced before the save so the saved file already contains them; this
            // depends on GetPartInNX finding the newly committed part.
            SyncUserDefAttrToCAD(ref newFileInformations);

            prt.Save(NXOpen.BasePart.SaveComponents.False, closeAfterSave);

            // The part-opened callback runs only when the save did not close the part.
            if(closeFileAfterSave == false)
            {
                PartCallbacks.PartOpened(prt);
            }

            if (newFileInformations.CorrespondingCadRefNode == null)
            {
                Dictionary<string, System.Tuple<ICadOccurrenceNode, ICadReferenceNode>> nxPartsInSession = GlobalData.NxPartsInSession;
                if (nxPartsInSession != null && nxPartsInSession.ContainsKey(newFileInformations.ItemNumber) == true)
                {
                    System.Tuple<ICadOccurrenceNode, ICadReferenceNode> prtItfTuple = nxPartsInSession[newFileInformations.ItemNumber];
                    if (prtItfTuple.Item1 != null)
                    {
                        newFileInformations.CorrespondingCadOccNode = prtItfTuple.Item1;
                    }
                    else
                    {
                        newFileInformations.CorrespondingCadRefNode = prtItfTuple.Item2;
                    }
                }
            }
        }

        /// <summary>
        /// Renames an open part to the item's item_number when its name differs: assigns
        /// XmapDir\&lt;item_number&gt;.prt, saves, and updates the item's file name and cached
        /// name. Example: item_number "P2" on a part named "P1" gives P2.prt. Items not open in NX
        /// are ignored; NX errors are rethrown as MyException carrying NX's message.
        /// </summary>
        public static void UpdateFile(Item item)
        {
            if (OpenedInNX(item))
            {
                NXOpen.Part prt = GetPartInNX(item);

                try
                {
                    string filename = item.GetPdmAttribute("item_number");

                    if (!prt.Name.Equals(filename))
                    {
                        prt.AssignPermanentName(Settings.Instance.XmapDir + Path.DirectorySeparatorChar + filename + ".prt");
                        prt.Save(NXOpen.BasePart.SaveComponents.False, NXOpen.BasePart.CloseAfterSave.False);
                        item.Filename = filename + ".prt";
                        item.UpdateCachedName(filename);
                    }
                }
                catch (Exception ex)
                {
                    Message.Log("-> caught exception '" + ex.Message + "'");
                    Message.Log(ex.StackTrace);
                    throw new MyException("The part '" + prt.Leaf + "' could not be updated with respect to the specified file attributes. The problem returned by NX is: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Closes the loaded part whose full path equals the item's native file path exactly
        /// (case-sensitive), together with its whole tree; the CloseModified option lets parts with
        /// unsaved changes close as well. If no path matches, nothing is closed.
        /// </summary>
        public static void CloseFile(Item toClose)
        {
            Message.Log("Closing file: " + toClose.Filename);
            NXOpen.Part partToClose = null;
            NXOpen.Session session1 = NXOpen.Session.GetSession();

            foreach (NXOpen.Part prtInSession in session1.Parts)
            {
                if (prtInSession.FullPath.Equals(toClose.NativeFileInfo.FullName))
                {
                    partToClose = prtInSession;
                    break;
                }
            }

            if (partToClose != null)
            {
                partToClose.Close(NXOpen.BasePart.CloseWholeTree.True, NXOpen.BasePart.CloseModified.CloseModified, null);
            }
        }

        /// <summary>
        /// Prints drawing PDFs for a top-level item that has a drawing reference node, when pdf is
        /// among the configured derived formats; for a family template, each member found open in
        /// the session is displayed and printed too. Returns false only when there is no drawing
        /// reference node or pdf is not configured; child items return true without printing.
        /// </summary>
        public static bool CreatePDF(Item item)
        {
            if(item.HasDrawingRefNode())
            {
                //  Check whether pdf is configured as derived file format
                if (Settings.Instance.GetDerivedFileFormats().Where(tup => tup.Item1.Equals("pdf")).Count() > 0)
                {
                    // Only an item with no parent, whose corresponding part (if any) has no parent
                    // either, prints here.
                    if (item.HasParent == false && (item.HasCorrespondingPart == false || item.CorrespondingPart().HasParent == false))  //  Only first level item saving, child items are saved by using CreatePdf from NX
                    {
                        // Records whether drafting had to be switched on, so modeling is restored
                        // at the end only in that case.
                        bool switchToDrafting = NXUtilities.CheckANDSetNXViewModeToDrafting();

                        NXOpen.Part part = NXUtilities.GetPartInNX(item);

                        CreatePDF(part);

                        if (item.IsFamilyTemplate())
                        {
                            int memberCount = part.GetPartFamilyManager().GetMemberCount();

                            NXOpen.PartFamily.TemplateManager templateManager = part.NewPartFamilyTemplateManager();

                            string[] members;
                            templateManager.GetPartFamilyTemplate().GetMembers(out members);

                            for (int j = 0; j < members.Length; j++)
                            {
                                // Each member is established through the template manager before
                                // the session parts are searched by member name below; the
                                // returned row is not used.
                                NXOpen.PartFamily.Row rowToBeUsed = templateManager.EstablishFamilyInstance(members[j]);
                            }

                            NXOpen.UI uiToBeUsed = NXOpen.UI.GetUI();
                            // Warning alerts are switched off while members are displayed and
                            // printed, then set back to the saved value.
                            bool DisplayAlertBevor = uiToBeUsed.UserInterfacePreferences.DisplayAlertsOnWarnings;
                            uiToBeUsed.UserInterfacePreferences.DisplayAlertsOnWarnings = false;

                            foreach (NXOpen.Part opendPartInSession in NXOpen.Session.GetSession().Parts)
                            {
                                foreach (var memebr in members)
                                {
                                    // Member names are matched to leaf names case-insensitively
                                    // through ToLower.
                                    if (opendPartInSession.Leaf.ToLower().Equals(memebr.ToLower()))
                                    {
                                        NXOpen.PartLoadStatus loadStatus;

                                        NXOpen.Session.GetSession().Parts.SetDisplay(opendPartInSession, false, false, out loadStatus);

                                        CreatePDF(opendPartInSession);


                                    }
                                }
                            }
                            NXOpen.PartLoadStatus loadStatus2;

                            // The template part becomes the displayed part again after the members
                            // were shown.
                            NXOpen.Session.GetSession().Parts.SetDisplay(part, false, false, out loadStatus2);


                            uiToBeUsed.UserInterfacePreferences.DisplayAlertsOnWarnings = DisplayAlertBevor;

                        }

                        if (switchToDrafting)
                        {
                            NXUtilities.CheckANDSetNXViewModeToModeling();
                        }

                        return true; 
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Prints every drawing sheet of the part into one file XmapDir\&lt;leaf&gt;.pdf, black on
        /// white at scale 1, regenerating and overwriting existing output.
        /// </summary>
        private static void CreatePDF(NXOpen.Part part)
        {

            //  from NX Session help

            NXOpen.PrintPDFBuilder pdfBuilder = part.PlotManager.CreatePrintPdfbuilder();

            pdfBuilder.Relation = NXOpen.PrintPDFBuilder.RelationOption.LettersPolicy;

            pdfBuilder.DatasetType = "PDF";

            pdfBuilder.NamedReferenceType = "PDF_Reference";

            pdfBuilder.Action = NXOpen.PrintPDFBuilder.ActionOption.RegenerateOverwrite;

            pdfBuilder.Scale = 1;

            pdfBuilder.Colors = NXOpen.PrintPDFBuilder.Color.BlackOnWhite;

            pdfBuilder.Size = NXOpen.PrintPDFBuilder.SizeOption.Fixed;

            pdfBuilder.Units = NXOpen.PrintPDFBuilder.UnitsOption.Metric;

            pdfBuilder.RasterImages = true;

            pdfBuilder.ImageResolution = NXOpen.PrintPDFBuilder.ImageResolutionOption.Medium;

            NXOpen.PlotSourceBuilder plotSourceBuilder = pdfBuilder.SourceBuilder;

            // A part without drawing sheets passes an empty array.
            NXOpen.NXObject[] sourceSheets = part.DrawingSheets.ToArray();

            plotSourceBuilder.SetSheets(sourceSheets);

            pdfBuilder.Filename = Settings.Instance.XmapDir + "\\" + part.Leaf + ".pdf";
            pdfBuilder.Commit();

            // Destroy releases the builder after Commit has written the file.
            pdfBuilder.Destroy();
        }

        /// <summary>
        /// Replaces the component given by an int tag with the part of replace_Item, using NX's
        /// replace-component builder on the component's owning part. The component keeps its name
        /// and takes the reference set defined in the replacement part; the first NX error reported
        /// by the builder is thrown as MyException.
        /// </summary>
        public static void ReplaceFilesInNX(int tag_item_to_replace, Item replace_Item)
        {
            NXOpen.Part prtToReplace = GetPartInNX(replace_Item);

            if (prtToReplace == null)
            {
                OpenFileInNX(replace_Item, false);
                prtToReplace = GetPartInNX(replace_Item);
            }

            // The int tag is cast back to NXOpen.Tag; an object that is not a Component makes the
            // cast throw InvalidCastException.
            NXOpen.Assemblies.Component componentToReplace = (NXOpen.Assemblies.Component)NXOpen.Utilities.NXObjectManager.Get((NXOpen.Tag)tag_item_to_replace);
            if (componentToReplace != null)
            {
                NXOpen.Assemblies.ReplaceComponentBuilder replaceComponentBuilderRC = ((NXOpen.Part)componentToReplace.OwningPart).AssemblyManager.CreateReplaceComponentBuilder();
                replaceComponentBuilderRC.ComponentName = componentToReplace.Name;
                if (componentToReplace != null)
                {
                    replaceComponentBuilderRC.ComponentsToReplace.Add(componentToReplace);
                    replaceComponentBuilderRC.ReplacementPart = prtToReplace.FullPath;
                    replaceComponentBuilderRC.SetComponentReferenceSetType(NXOpen.Assemblies.ReplaceComponentBuilder.ComponentReferenceSet.AsSpecifiedInReplacementPart, null);
                    replaceComponentBuilderRC.RegisterReplacePartLoadStatus();

                    replaceComponentBuilderRC.Commit();

                    // The error list is read before Destroy, since Destroy releases the builder.
                    NXOpen.ErrorList nXErrorList = replaceComponentBuilderRC.GetErrorList();

                    replaceComponentBuilderRC.Destroy();

                    if(nXErrorList != null && nXErrorList.Length > 0)
                    {
                        throw new MyException(nXErrorList.GetErrorInfo(0).Description);
                    }
                }
            }
        }

        /// <summary>
        /// Decides where a new component goes: tag 0 means the work part's assembly; a
        /// ComponentAssembly tag is used directly; a Component tag maps to the assembly of the part
        /// the component instantiates, so the new component is added inside that child part. Other
        /// object types, or no work part, give null.
        /// </summary>
        private static NXOpen.Assemblies.ComponentAssembly GetCompAssyToAddTo(int tagOfParentNodeToAddTo)
        {
            NXOpen.Assemblies.ComponentAssembly compAssyToAddTo = null;
            if (tagOfParentNodeToAddTo != 0) //  0 == Remark: that is a constant within the whole NX API documentation for objects with no tag yet (not committed)
            {
                NXOpen.TaggedObject taggedObjectToAddTo = NXOpen.Utilities.NXObjectManager.Get((NXOpen.Tag)tagOfParentNodeToAddTo);

                Type typeOfTaggedObjectToAddTo = taggedObjectToAddTo.GetType();
                if (typeOfTaggedObjectToAddTo.ToString().CompareTo("NXOpen.Assemblies.ComponentAssembly") == 0)
                {
                    compAssyToAddTo = (NXOpen.Assemblies.ComponentAssembly)taggedObjectToAddTo;
                }
                else if (typeOfTaggedObjectToAddTo.ToString().CompareTo("NXOpen.Assemblies.Component") == 0)
                {
                    compAssyToAddTo = ((NXOpen.Assemblies.Component)taggedObjectToAddTo).Prototype.OwningPart.ComponentAssembly;
                }
            }
            else
            {
                NXOpen.Part workPart = NXOpen.Session.GetSession().Parts.Work;

                if (workPart != null)
                {
                    compAssyToAddTo = workPart.ComponentAssembly;
                }
            }

            return compAssyToAddTo;
        }

        /// <summary>
        /// Adds the item's loaded part as a component under the given parent tag and links the item
        /// to the new component's occurrence node. Position defaults to the origin and orientation
        /// to identity.
        /// </summary>
        public static Item AddComponent(int componentFather_Tag, Item componentToAdd_Item, NXOpen.Point3d basePoint1 = new NXOpen.Point3d(), NXOpen.Matrix3x3 orientation1 = new NXOpen.Matrix3x3())
        {
            NXOpen.Part prt = GetPartInNX(componentToAdd_Item);

            if (prt == null)
            {
                OpenFileInNX(componentToAdd_Item, false);
                prt = GetPartInNX(componentToAdd_Item);
            }

            NXOpen.Assemblies.Component addedComp = AddComponent(componentFather_Tag, prt, basePoint1, orientation1);

            // A null result means the parent could not be resolved; the item is then returned
            // without a new occurrence node.
            if (addedComp != null)
            {
                IComponent addedCompItf = addedComp.ToIComponent();
                componentToAdd_Item.CorrespondingCadOccNode = addedCompItf.ToICadOccurrenceNode();
            }

            return componentToAdd_Item;
        }

        /// <summary>
        /// Add a component below a parent node
        /// </summary>
        /// <param name="tagOfParentNodeToAddTo">tag of the current parent component</param>
        /// <param name="basePartOnChildNodeToAdd">Assembly to add as component</param>
        /// <param name="basePoint1">Setting the component position</param>
        /// <param name="orientation1">Setting the component orientation</param>
        public static NXOpen.Assemblies.Component AddComponent(int tagOfParentNodeToAddTo, NXOpen.BasePart basePartOnChildNodeToAdd, NXOpen.Point3d basePoint1 = new NXOpen.Point3d(), NXOpen.Matrix3x3 orientation1 = new NXOpen.Matrix3x3())
        {
            return AddComponent(GetCompAssyToAddTo(tagOfParentNodeToAddTo), basePartOnChildNodeToAdd, basePoint1, orientation1);
        }

        public static NXOpen.Assemblies.Component AddComponent(NXOpen.Assemblies.ComponentAssembly compAssyToAddTo, NXOpen.BasePart basePartOnChildNodeToAdd, NXOpen.Point3d basePoint1 = new NXOpen.Point3d(), NXOpen.Matrix3x3 orientation1 = new NXOpen.Matrix3x3())
        {
            // A null assembly, e.g. from GetCompAssyToAddTo for an unsupported tag, is logged and
            // yields null instead of throwing.
            if(compAssyToAddTo == null)
            {
                Message.Log("NXUtilities.AddComponent(ComponentAssembly) -> compAssyToAddTo == null -> returning !");
                return null;
            }

            //  Initialize matrix if not set
            if (orientation1.Equals(new NXOpen.Matrix3x3()))
            {
                // A default Matrix3x3 is all zeros, which is no valid orientation; it is replaced
                // with the identity so the component keeps the parent's axes. Any other matrix is
                // passed on as given.
                orientation1.Xx = 1;
                orientation1.Xy = 0;
                orientation1.Xz = 0;
                orientation1.Yx = 0;
                orientation1.Yy = 1;
                orientation1.Yz = 0;
                orientation1.Zx = 0;
                orientation1.Zy = 0;
                orientation1.Zz = 1;
            }

            NXOpen.PartLoadStatus partLoadStatus1;

            // The component is added with the MODEL reference set and named after the part.
            NXOpen.Assemblies.Component addedComp = compAssyToAddTo.AddComponent(basePartOnChildNodeToAdd, "MODEL", basePartOnChildNodeToAdd.Name, basePoint1, orientation1, -1, out partLoadStatus1);

            Message.Log("NXUtilities.AddComponent(ComponentAssembly) -> addedComp:'" + addedComp.ToString() + "', partLoadStatus1:'" + partLoadStatus1.ToString() + "'");
            
            return addedComp;
        }

        public static void DisableAbort()
        {
            //  Disables Abort
            NXOpen.UF.UFSession.GetUFSession().Abort.DisableAbort();
        }

        /// <summary>
        /// Get the part displayed in NX
        /// </summary>
        /// <param name="item"></param>
        /// <returns>One part of NXUtilities.GetPartListInNX()</returns>
        /// <remarks>If the item has no NXPart, the first child item is used, to get this part</remarks>
        public static NXOpen.Part GetPartInNX(Item item)
        {
            // Resolves the item to a loaded NX part by part number or file name; GetPartInNx
            // throws ExceptionItemNotFoundInNX when neither matches, so this never returns null.
            string partNumber;
            string fileName;
            GetPartnumberAndFilenameFromItem(item, out partNumber, out fileName);
            return GetPartInNx(partNumber, fileName);
        }

        /// <summary>
        /// Chooses the CAD document item (the right item of the first part-child relation when the
        /// item has a corresponding CAD document, else the item itself) and returns its item number
        /// and file name. Example: base filename P1 gives "P1.prt"; external-tool items use
        /// ImportedFilename as stored. A null cadDocItem leaves both as empty strings.
        /// </summary>
        private static void GetPartnumberAndFilenameFromItem(Item item, out string partNumber, out string fileName)
        {
            Item cadDocItem;
            if (item.HasCorrespondingCADDocument)
            {
                cadDocItem = item.PartChildren[0].RightItem;
            }
            else
            {
                cadDocItem = item;
            }

            partNumber = "";
            fileName = "";
            if (cadDocItem != null)
            {
                partNumber = cadDocItem.ItemNumber;

                if (cadDocItem.BelongsToExternalAuthoringTool())
                {
                    fileName = cadDocItem.ImportedFilename;
                }
                else
                {
                    fileName = cadDocItem.BaseFilename + ".prt";
                }
            }
        }

        /// <summary>
        /// Returns the first loaded part whose leaf equals the part number exactly (case-sensitive,
        /// unlike OpenedInNX) or whose leaf plus ".prt" equals the file name. Errors during the
        /// scan and a failed search both throw ExceptionItemNotFoundInNX.
        /// </summary>
        private static NXOpen.Part GetPartInNx(string partNumber, string fileName)
        {
            try
            {
                foreach (NXOpen.Part nxOpenPart in NXOpen.Session.GetSession().Parts)  //  Partnumber search
                {
                    // Example: for part number "A1" and file name "A1_x.prt", a part with leaf
                    // "A1" or with leaf "A1_x" matches.
                    if (partNumber == nxOpenPart.Leaf || fileName == nxOpenPart.Leaf + ".prt") //  +".prt", neccessary, because filenames always saved whit extension .prt
                    {
                        return nxOpenPart;
                    }
                }
            }
            catch (Exception ex)
            {
                Message.Log("TELDEVIA.PDM.NXCoreConnector.NXUtilities -> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                throw new ExceptionItemNotFoundInNX(partNumber);
            }
            throw new ExceptionItemNotFoundInNX(partNumber);
        }

        /// <summary>
        /// Search a component by item number in components parents
        /// </summary>
        /// <param name="CompFather">NXOpen defined component</param>
        /// <param name="item">Item datastore</param>
        /// <returns>Found component</returns>
        public static NXOpen.Assemblies.Component SearchComponent(NXOpen.Assemblies.Component CompFather, Item item)
        {
            // Depth-first, pre-order search below CompFather for the first component whose display
            // name equals the item number exactly; CompFather itself is not compared. Returns null
            // when nothing matches.
            NXOpen.Assemblies.Component retVal = null;

            foreach (NXOpen.Assemblies.Component comp in CompFather.GetChildren())
            {
                if (comp.DisplayName.Equals(item.ItemNumber))
                {
                    retVal = comp;
                    break;
                }
                else
                {
                    retVal = SearchComponent(comp, item);

                    if (retVal != null)
                        break;
                }

            }

            return retVal;
        }

        /// <summary>
        /// Gets a component by a given item datastore
        /// </summary>
        /// <param name="item">Item datastore</param>
        /// <returns>Item coresponding component</returns>
        public static NXOpen.Assemblies.Component GetComponentInNX(Item item)
        {
            // Searches the displayed part's assembly: the root component itself if its display
            // name equals the item number, otherwise the first match from SearchComponent. Returns
            // null when there is no root component or no match; an exception, e.g. from a missing
            // display part, becomes ExceptionItemNotFoundInNX.
            NXOpen.Assemblies.Component comp = null;
            try
            {
                NXOpen.Part dispPart = NXOpen.Session.GetSession().Parts.Display;
                NXOpen.Assemblies.Component rootComp = dispPart.ComponentAssembly.RootComponent;

                if (rootComp != null)
                {
                    if (rootComp.DisplayName.Equals(item.ItemNumber))
                    {
                        comp = rootComp;
                    }
                    else
                    {
                        comp = SearchComponent(rootComp, item);
                    }
                }
            }
            catch (Exception ex)
            {
                Message.Log("TELDEVIA.PDM.NXCoreConnector.NXUtilities -> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                throw new ExceptionItemNotFoundInNX(item);
            }

            return comp;
        }

        /// <summary>
        /// Turns a component tag into its persistent handle and decomposes the handle, returning
        /// only its instance id. A tag of a non-component object makes the cast throw.
        /// </summary>
        public static uint GetInstanceIDbyTag(int tag)
        {
            NXOpen.UF.UFSession ufSess = NXOpen.UF.UFSession.GetUFSession();

            string handle;
            ufSess.Tag.AskHandleFromTag(((NXOpen.Assemblies.Component)NXOpen.Utilities.NXObjectManager.Get((NXOpen.Tag)tag)).Tag, out handle);

            string fileData;
            uint instanceID;
            uint version;
            ufSess.Tag.DecomposeHandle(handle, out fileData, out instanceID, out version);
            return instanceID;
        }

        /// <summary>
        /// Makes an already loaded part the active display part, keeping the last work part. A part
        /// that is not loaded throws ExceptionItemNotFoundInNX from GetPartInNx, which is not
        /// caught here; only NX errors become ExceptionFileAlreadyExists. Unloaded assembly members
        /// are logged and do not fail the call.
        /// </summary>
        private static NXOpen.BasePart ReopenFileInNx(string partNumber, string fileName)
        {
            NXOpen.BasePart prt = null;
            NXOpen.Session session = NXOpen.Session.GetSession();
            NXOpen.PartCollection parts = session.Parts;
            try
            {
                prt = GetPartInNx(partNumber, fileName);
                NXOpen.PartLoadStatus openStatus;
                // The path is captured before the display switch and used only in the log message.
                string pathCheck = prt.FullPath;
                session.Parts.SetActiveDisplay(prt, NXOpen.DisplayPartOption.AllowAdditional, NXOpen.PartDisplayPartWorkPartOption.UseLast, out openStatus);
                if (openStatus.NumberUnloadedParts > 0)
                {
                    Message.Log("-> Assembly structure is not loaded completly '" + pathCheck + "'");
                }
            }
            catch (NXOpen.NXException ex)
            {
                Message.Log("-> caught exception '" + ex.Message + "'");
                Message.Log(ex.StackTrace);
                throw new ExceptionFileAlreadyExists();
            }
            return prt;
        }

        /// <summary>
        /// Checks that the matrix is a proper rotation: its transpose (held in invMatrix) times the
        /// matrix must give the identity within 0.0001 per element, and the determinant must not be
        /// negative. Example: the identity returns true; a mirror with -1 in Xx passes the product
        /// test but has determinant -1 and returns false; a matrix scaled by 2 gives 4 on the
        /// diagonal and returns false.
        /// </summary>
        public static bool CheckMatrix(NXOpen.Matrix3x3 posMatrix)
        {
            NXOpen.Matrix3x3 invMatrix;
            invMatrix = new NXOpen.Matrix3x3();
            // A transpose suffices because for a rotation the transpose is the inverse, which is
            // exactly what the product below tests.
            invMatrix.Xx = posMatrix.Xx;
            invMatrix.Xy = posMatrix.Yx;
            invMatrix.Xz = posMatrix.Zx;
            invMatrix.Yx = posMatrix.Xy;
            invMatrix.Yy = posMatrix.Yy;
            invMatrix.Yz = posMatrix.Zy;
            invMatrix.Zx = posMatrix.Xz;
            invMatrix.Zy = posMatrix.Yz;
            invMatrix.Zz = posMatrix.Zz;

            // Now multipy this matrix with it's inverse (Orientation Matrix). The result should be the unit matrix
            NXOpen.Matrix3x3 resultMatrix;
            resultMatrix = new NXOpen.Matrix3x3();
            resultMatrix.Xx = (invMatrix.Xx * posMatrix.Xx + invMatrix.Xy * posMatrix.Yx + invMatrix.Xz * posMatrix.Zx);
            resultMatrix.Xy = (invMatrix.Xx * posMatrix.Xy + invMatrix.Xy * posMatrix.Yy + invMatrix.Xz * posMatrix.Zy);
            resultMatrix.Xz = (invMatrix.Xx * posMatrix.Xz + invMatrix.Xy * posMatrix.Yz + invMatrix.Xz * posMatrix.Zz);
            resultMatrix.Yx = (invMatrix.Yx * posMatrix.Xx + invMatrix.Yy * posMatrix.Yx + invMatrix.Yz * posMatrix.Zx);
            resultMatrix.Yy = (invMatrix.Yx * posMatrix.Xy + invMatrix.Yy * posMatrix.Yy + invMatrix.Yz * posMatrix.Zy);
            resultMatrix.Yz = (invMatrix.Yx * posMatrix.Xz + invMatrix.Yy * posMatrix.Yz + invMatrix.Yz * posMatrix.Zz);
            resultMatrix.Zx = (invMatrix.Zx * posMatrix.Xx + invMatrix.Zy * posMatrix.Yx + invMatrix.Zz * posMatrix.Zx);
            resultMatrix.Zy = (invMatrix.Zx * posMatrix.Xy + invMatrix.Zy * posMatrix.Yy + invMatrix.Zz * posMatrix.Zy);
            resultMatrix.Zz = (invMatrix.Zx * posMatrix.Xz + invMatrix.Zy * posMatrix.Yz + invMatrix.Zz * posMatrix.Zz);

            // Check the unit matrix

            bool identicalMatrix = true;
            double epsilonToCompareWith = 0.0001;
            if (Math.Abs(resultMatrix.Xx - 1) < epsilonToCompareWith && Math.Abs(resultMatrix.Yy - 1) < epsilonToCompareWith &&  Math.Abs(resultMatrix.Zz - 1) < epsilonToCompareWith
                && Math.Abs(resultMatrix.Xy - 0) < epsilonToCompareWith && Math.Abs(resultMatrix.Yx - 0) < epsilonToCompareWith && Math.Abs(resultMatrix.Zx - 0) < epsilonToCompareWith
                && Math.Abs(resultMatrix.Xz - 0) < epsilonToCompareWith && Math.Abs(resultMatrix.Yz - 0) < epsilonToCompareWith && Math.Abs(resultMatrix.Zy - 0) < epsilonToCompareWith
                )
            {
                identicalMatrix = true;
            }
            else
            {
                identicalMatrix = false;
            }

            // Determinant

            bool isOrtogal = false;
            // Determinant by the rule of Sarrus; isOrtogal is set when it is negative, meaning the
            // matrix mirrors space.
            if ((((posMatrix.Xx * posMatrix.Yy * posMatrix.Zz + posMatrix.Xy * posMatrix.Yz * posMatrix.Zx + posMatrix.Xz
                                                   * posMatrix.Yx * posMatrix.Zy)
                                              - (posMatrix.Xx * posMatrix.Yz * posMatrix.Zy + posMatrix.Xy * posMatrix.Yx * posMatrix.Zz
                                                 + posMatrix.Xz * posMatrix.Yy * posMatrix.Zx)) < 0))
            {
                isOrtogal = true;
            }

            return (identicalMatrix && !isOrtogal);

        }
    }

    
}
