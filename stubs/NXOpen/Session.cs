// Stand-in for the Siemens NX host API (namespace NXOpen): one in-memory NX session with parts, their user attributes
// and component trees. A part file is a small XML document (attributes and components) written by Save and read by Open.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NXOpen.Assemblies;

namespace NXOpen
{
    public enum Tag : uint
    {
        Null = 0
    }

    public class NXException : Exception
    {
        internal NXException(string message) : base(message) { }
    }

    public struct Point3d
    {
        public double X, Y, Z;
    }

    public struct Vector3d
    {
        public double X, Y, Z;

        public Vector3d(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }
    }

    public struct Matrix3x3
    {
        public double Xx, Xy, Xz, Yx, Yy, Yz, Zx, Zy, Zz;
    }

    public enum DisplayPartOption { AllowAdditional }
    public enum PartDisplayPartWorkPartOption { UseLast }
    public enum FileNewApplication { Modeling }
    public enum PartLoadState { NotLoaded, MinimallyLoaded, PartiallyLoaded, FullyLoaded }

    public class TaggedObject
    {
        internal TaggedObject()
        {
            Tag = Session.GetSession().Register(this);
        }

        public Tag Tag { get; }

        public override string ToString() => GetType().Name + " " + (uint)Tag;
    }

    public class NXObject : TaggedObject
    {
        public struct AttributeInformation
        {
            public string Title;
            public AttributeType Type;
            public string StringValue;
            public bool BooleanValue;
            public int IntegerValue;
            public double RealValue;
            public string ReferenceValue;
            public string TimeValue;
            public string Category;
        }

        public enum AttributeType { Null, Boolean, Integer, Real, String, Time, Reference }

        internal BasePart owner;
        internal string name;
        internal readonly List<AttributeInformation> attributes = new List<AttributeInformation>();

        internal NXObject(BasePart owner, string name = null)
        {
            this.owner = owner;
            this.name = name;
        }

        public virtual string Name => name;
        public virtual string JournalIdentifier => Name;
        public BasePart OwningPart => owner;

        public NXObject FindObject(string journalIdentifier)
        {
            return Descendants().FirstOrDefault(o => o.JournalIdentifier == journalIdentifier)
                ?? throw new NXException("No object found with this name: " + journalIdentifier);
        }

        internal virtual IEnumerable<NXObject> Descendants() => Enumerable.Empty<NXObject>();

        public AttributeInformation[] GetUserAttributes() => attributes.ToArray();
        /// <summary>
        /// includeUnset is ignored; both overloads return the same list.
        /// </summary>
        public AttributeInformation[] GetUserAttributes(bool includeUnset) => attributes.ToArray();

        public void SetUserAttribute(AttributeInformation info, Update.Option option)
        {
            int index = attributes.FindIndex(a => a.Title == info.Title);
            if (index < 0)
                attributes.Add(info);
            else
                attributes[index] = info;
            owner.Modify();
        }

        internal static XElement WriteAttribute(AttributeInformation a)
        {
            string value = a.Type switch
            {
                AttributeType.Boolean => a.BooleanValue.ToString(),
                AttributeType.Integer => a.IntegerValue.ToString(CultureInfo.InvariantCulture),
                AttributeType.Real => a.RealValue.ToString("R", CultureInfo.InvariantCulture),
                AttributeType.Reference => a.ReferenceValue,
                AttributeType.Time => a.TimeValue,
                _ => a.StringValue
            };
            return new XElement("attribute", new XAttribute("title", a.Title), new XAttribute("type", a.Type), new XAttribute("category", a.Category ?? ""), value ?? "");
        }

        internal static AttributeInformation ReadAttribute(XElement e)
        {
            var a = new AttributeInformation { Title = (string)e.Attribute("title"), Type = Enum.Parse<AttributeType>((string)e.Attribute("type")), Category = (string)e.Attribute("category") };
            switch (a.Type)
            {
                case AttributeType.Boolean: a.BooleanValue = bool.Parse(e.Value); break;
                case AttributeType.Integer: a.IntegerValue = int.Parse(e.Value, CultureInfo.InvariantCulture); break;
                case AttributeType.Real: a.RealValue = double.Parse(e.Value, CultureInfo.InvariantCulture); break;
                case AttributeType.Reference: a.ReferenceValue = e.Value; break;
                case AttributeType.Time: a.TimeValue = e.Value; break;
                default: a.StringValue = e.Value; break;
            }
            return a;
        }
    }

    public class PartCloseResponses
    {
    }

    public class BasePart : NXObject
    {
        public enum CloseAfterSave { False, True }
        public enum CloseModified { CloseModified }
        public enum CloseWholeTree { True }
        public enum SaveComponents { False }
        public enum Units { Millimeters }

        private static readonly char[] separators = { '/', '\\' };
        internal string fullPath;
        internal Units units;
        internal bool modified;
        private bool renamed;
        internal readonly List<Component> instances = new List<Component>();

        internal BasePart(string fullPath, Units units) : base(null)
        {
            owner = this;
            this.fullPath = fullPath;
            this.units = units;
            ComponentAssembly = new ComponentAssembly(this);
            UnitCollection = new UnitCollection(this);
        }

        public override string Name => Leaf;
        public string Leaf => LeafOf(fullPath);
        public string FullPath => fullPath;
        public ComponentAssembly ComponentAssembly { get; }
        public UnitCollection UnitCollection { get; }
        /// <summary>
        /// Reports only fully or partially loaded; NotLoaded and MinimallyLoaded never occur in
        /// this stub.
        /// </summary>
        public PartLoadState PartLoadState => IsFullyLoaded ? PartLoadState.FullyLoaded : PartLoadState.PartiallyLoaded;
        // fully loaded once the parts of its components are loaded too
        public bool IsFullyLoaded => instances.All(c => Session.GetSession().Parts.Find(LeafOf(c.file)) != null);
        public bool IsModified => modified;
        public Units PartUnits => units;

        public PartLoadStatus LoadFully()
        {
            var status = new PartLoadStatus();
            Session.GetSession().Parts.LoadComponents(this, status);
            return status;
        }

        /// <summary>
        /// Returns an empty status without loading anything, whereas NX loads this part fully.
        /// </summary>
        public PartLoadStatus LoadThisPartFully() => new PartLoadStatus();

        public void Save(SaveComponents saveComponents, CloseAfterSave close)
        {
            string Numbers(params double[] values) => string.Join(" ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
            new XElement("part", new XAttribute("units", units), attributes.Select(WriteAttribute),
                instances.Select(c => new XElement("component", new XAttribute("name", c.name), new XAttribute("file", c.file), new XAttribute("id", c.id),
                    new XAttribute("position", Numbers(c.pos.X, c.pos.Y, c.pos.Z)),
                    new XAttribute("orientation", Numbers(c.ori.Xx, c.ori.Xy, c.ori.Xz, c.ori.Yx, c.ori.Yy, c.ori.Yz, c.ori.Zx, c.ori.Zy, c.ori.Zz)),
                    c.attributes.Select(WriteAttribute)))).Save(fullPath);
            modified = false;
            Session.GetSession().Parts.Fire(renamed ? "SavedAs" : "Saved", this);
            renamed = false;
            if (close == CloseAfterSave.True)
                Session.GetSession().Parts.Close(this, false);
        }

        /// <summary>
        /// All three arguments are ignored: the whole tree is closed and modified parts are dropped
        /// without any response handling.
        /// </summary>
        public void Close(CloseWholeTree wholeTree, CloseModified closeModified, PartCloseResponses responses)
        {
            Session.GetSession().Parts.Close(this, true);
        }

        internal void Read()
        {
            XElement root;
            try
            {
                root = XDocument.Load(fullPath).Root;
            }
            catch (Exception ex)
            {
                throw new NXException("Cannot read the part file '" + fullPath + "': " + ex.Message);
            }
            double[] Numbers(XElement e, string name) => ((string)e.Attribute(name)).Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            units = Enum.Parse<Units>((string)root.Attribute("units"));
            attributes.AddRange(root.Elements("attribute").Select(ReadAttribute));
            foreach (XElement e in root.Elements("component"))
            {
                double[] p = Numbers(e, "position"), o = Numbers(e, "orientation");
                var component = new Component(this, (string)e.Attribute("name"), (string)e.Attribute("file"), (int)e.Attribute("id"),
                    new Point3d { X = p[0], Y = p[1], Z = p[2] },
                    new Matrix3x3 { Xx = o[0], Xy = o[1], Xz = o[2], Yx = o[3], Yy = o[4], Yz = o[5], Zx = o[6], Zy = o[7], Zz = o[8] });
                component.attributes.AddRange(e.Elements("attribute").Select(ReadAttribute));
                instances.Add(component);
            }
        }

        internal void Modify()
        {
            modified = true;
            Session.GetSession().Parts.Fire("Modified", this);
        }

        internal void Rename(string newFullPath)
        {
            fullPath = newFullPath;
            modified = renamed = true;
            Session.GetSession().Parts.Fire("Renamed", this);
        }

        internal static string FileOf(string path) => path.Substring(path.LastIndexOfAny(separators) + 1);
        internal static string SiblingPath(string path, string file) => path.Substring(0, path.LastIndexOfAny(separators) + 1) + file;

        internal static string LeafOf(string path)
        {
            string file = FileOf(path);
            return file.Contains('.') ? file.Substring(0, file.LastIndexOf('.')) : file;
        }
    }

    public class Part : BasePart
    {
        internal Part(string fullPath, Units units) : base(fullPath, units)
        {
            PlotManager = new PlotManager(this);
        }

        public BodyCollection Bodies { get; } = new BodyCollection();
        public Facet.FacetedBodyCollection FacetedBodies { get; } = new Facet.FacetedBodyCollection();
        public DrawingSheetCollection DrawingSheets { get; } = new DrawingSheetCollection();
        public MeasureManager MeasureManager { get; } = new MeasureManager();
        public MaterialManager MaterialManager { get; } = new MaterialManager();
        public PlotManager PlotManager { get; }
        public AssemblyManager AssemblyManager { get; } = new AssemblyManager();

        public void AssignPermanentName(string newFileName) => Rename(newFileName);

        // Parts carry no WAVE links and no part families in this session.
        public Part[] GetInterpartParents() => new Part[0];
        public PartLoadStatus LoadWaveLinkFeatureParents() => new PartLoadStatus();
        public PartFamily.PartFamilyManager GetPartFamilyManager() => new PartFamily.PartFamilyManager();
        public PartFamily.TemplateManager NewPartFamilyTemplateManager() => new PartFamily.TemplateManager();
    }

    public class PartLoadStatus
    {
        internal readonly List<string> unloaded = new List<string>();

        public int NumberUnloadedParts => unloaded.Count;
        public string GetPartName(int index) => unloaded[index];
    }

    public class LoadOptions
    {
        public enum LoadComponents { None, All }

        public LoadComponents ComponentsToLoad { get; set; } = LoadComponents.All;
    }

    public class PartCollection : IEnumerable
    {
        public delegate void PartCreatedHandler(BasePart part);
        public delegate void PartOpenedHandler(BasePart part);
        public delegate void PartSavedHandler(BasePart part);
        public delegate void PartSavedAsHandler(BasePart part);
        public delegate void PartClosedHandler(BasePart part);
        public delegate void PartModifiedHandler(BasePart part);
        public delegate void PartRenamedHandler(BasePart part);
        public delegate void WorkPartChangedHandler(BasePart part);

        private readonly List<Part> parts = new List<Part>();
        private readonly List<Tuple<string, Action<BasePart>>> handlers = new List<Tuple<string, Action<BasePart>>>();

        internal PartCollection() { }

        public Part Work { get; private set; }
        public Part Display { get; private set; }
        public LoadOptions LoadOptions { get; } = new LoadOptions();

        public IEnumerator GetEnumerator() => new ObjectEnumerator(parts.ToList());

        public int AddPartCreatedHandler(PartCreatedHandler h) => Add("Created", h.Invoke);
        public int AddPartOpenedHandler(PartOpenedHandler h) => Add("Opened", h.Invoke);
        public int AddPartSavedHandler(PartSavedHandler h) => Add("Saved", h.Invoke);
        public int AddPartSavedAsHandler(PartSavedAsHandler h) => Add("SavedAs", h.Invoke);
        public int AddPartClosedHandler(PartClosedHandler h) => Add("Closed", h.Invoke);
        public int AddPartModifiedHandler(PartModifiedHandler h) => Add("Modified", h.Invoke);
        public int AddPartRenamedHandler(PartRenamedHandler h) => Add("Renamed", h.Invoke);
        public int AddWorkPartChangedHandler(WorkPartChangedHandler h) => Add("WorkPartChanged", h.Invoke);

        public FileNew FileNew() => new FileNew();

        public BasePart FindObject(string journalIdentifier)
        {
            return parts.FirstOrDefault(p => p.JournalIdentifier == journalIdentifier)
                ?? throw new NXException("No object found with this name: " + journalIdentifier);
        }

        public BasePart Open(string filename, out PartLoadStatus loadStatus)
        {
            loadStatus = new PartLoadStatus();
            if (Find(BasePart.LeafOf(filename)) != null)
                throw new NXException("File already exists: a part named '" + BasePart.LeafOf(filename) + "' is loaded");
            if (!File.Exists(filename))
                throw new NXException("File not found: " + filename);
            return Load(filename, loadStatus);
        }

        public BasePart OpenActiveDisplay(string filename, DisplayPartOption option, out PartLoadStatus loadStatus)
        {
            BasePart part = Open(filename, out loadStatus);
            ShowPart(part);
            return part;
        }

        public void SetActiveDisplay(BasePart part, DisplayPartOption option, PartDisplayPartWorkPartOption workPartOption, out PartLoadStatus loadStatus)
        {
            loadStatus = new PartLoadStatus();
            ShowPart(part);
        }

        /// <summary>
        /// lockState and fitView are ignored, and the part also becomes the work part.
        /// </summary>
        public void SetDisplay(BasePart part, bool lockState, bool fitView, out PartLoadStatus loadStatus)
        {
            loadStatus = new PartLoadStatus();
            ShowPart(part);
        }

        internal Part Find(string leaf) => parts.FirstOrDefault(p => p.Leaf.Equals(leaf, StringComparison.OrdinalIgnoreCase));

        internal Part Create(string fullPath, BasePart.Units units, bool display)
        {
            if (Find(BasePart.LeafOf(fullPath)) != null)
                throw new NXException("File already exists: a part named '" + BasePart.LeafOf(fullPath) + "' is loaded");
            var part = new Part(fullPath, units);
            parts.Add(part);
            Fire("Created", part);
            if (display)
                ShowPart(part);
            return part;
        }

        // Loads a part file; its component parts come first (as load options say), then the part is reported opened.
        internal Part Load(string path, PartLoadStatus status)
        {
            Part part = Find(BasePart.LeafOf(path));
            if (part != null)
                return part;
            if (!File.Exists(path))
            {
                status.unloaded.Add(path);
                return null;
            }
            part = new Part(path, BasePart.Units.Millimeters);
            part.Read();
            parts.Add(part);
            if (LoadOptions.ComponentsToLoad == LoadOptions.LoadComponents.All)
                LoadComponents(part, status);
            Fire("Opened", part);
            return part;
        }

        internal void LoadComponents(BasePart part, PartLoadStatus status)
        {
            foreach (Component component in part.instances.ToList())
                Load(BasePart.SiblingPath(part.FullPath, component.file), status);
        }

        internal void Close(BasePart part, bool wholeTree)
        {
            if (!parts.Contains(part as Part))
                return;
            Fire("Closed", part);
            parts.Remove((Part)part);
            Session.GetSession().Forget(o => o is NXObject nxObject && nxObject.owner == part);
            if (Display == part)
                Display = parts.LastOrDefault();
            if (Work == part)
            {
                Work = Display;
                Fire("WorkPartChanged", Work);
            }
            if (wholeTree)
            {
                foreach (Part child in part.instances.Select(c => Find(BasePart.LeafOf(c.file))).Where(p => p != null).Distinct().ToList())
                {
                    if (!parts.Any(p => p.instances.Any(c => BasePart.LeafOf(c.file).Equals(child.Leaf, StringComparison.OrdinalIgnoreCase))))
                        Close(child, true);
                }
            }
        }

        internal void Fire(string name, BasePart part)
        {
            foreach (Tuple<string, Action<BasePart>> handler in handlers.Where(h => h.Item1 == name).ToList())
                handler.Item2(part);
        }

        private int Add(string name, Action<BasePart> handler)
        {
            handlers.Add(Tuple.Create(name, handler));
            return handlers.Count;
        }

        // NX fully loads the part it makes the work part
        private void ShowPart(BasePart part)
        {
            if (!part.IsFullyLoaded)
                part.LoadFully();
            Display = (Part)part;
            if (Work != part)
            {
                Work = (Part)part;
                Fire("WorkPartChanged", part);
            }
        }
    }

    public class FileNew : Builder
    {
        internal FileNew() { }

        public FileNewApplication Application { get; set; }
        public string MasterFileName { get; set; }
        public bool UseBlankTemplate { get; set; }
        public string TemplateFileName { get; set; }
        public BasePart.Units Units { get; set; }
        public string NewFileName { get; set; }
        public DisplayPartOption DisplayPartOption { get; set; }
        public bool MakeDisplayedPart { get; set; }

        public override NXObject Commit() => Session.GetSession().Parts.Create(NewFileName, Units, MakeDisplayedPart);
    }

    public class Session
    {
        public enum LibraryUnloadOption { AtTermination = 2 }
        public enum MarkVisibility { Invisible }
        public enum UndoMarkId { }

        private static readonly Session theSession = new Session();
        private readonly Dictionary<Tag, TaggedObject> objects = new Dictionary<Tag, TaggedObject>();
        private readonly List<UndoMarkId> undoMarks = new List<UndoMarkId>();
        private uint lastTag;
        private int lastMark;
        internal int applicationModule = 40;

        private Session() { }

        public static Session GetSession() => theSession;

        public PartCollection Parts { get; } = new PartCollection();
        public Update UpdateManager { get; } = new Update();
        public DexManager DexManager { get; } = new DexManager();
        public UndoMarkId NewestVisibleUndoMark => undoMarks.LastOrDefault();

        public string GetEnvironmentVariableValue(string name) => Environment.GetEnvironmentVariable(name) ?? "";

        public void ApplicationSwitchImmediate(string appName)
        {
            applicationModule = appName == "UG_APP_DRAFTING" ? 1 : 40;
        }

        /// <summary>
        /// Records only an increasing id, and ignores visibility and name; no undo state is kept
        /// for it.
        /// </summary>
        public UndoMarkId SetUndoMark(MarkVisibility visibility, string name)
        {
            undoMarks.Add((UndoMarkId)(++lastMark));
            return undoMarks.Last();
        }

        public void DeleteUndoMark(UndoMarkId markId, string markName) => undoMarks.Remove(markId);

        internal Tag Register(TaggedObject o)
        {
            objects.Add((Tag)(++lastTag), o);
            return (Tag)lastTag;
        }

        internal TaggedObject Get(Tag tag) => objects.TryGetValue(tag, out TaggedObject o) ? o : throw new NXException("Invalid object tag " + (uint)tag);

        internal void Forget(Func<TaggedObject, bool> which)
        {
            foreach (Tag tag in objects.Where(e => which(e.Value)).Select(e => e.Key).ToList())
                objects.Remove(tag);
        }
    }

    public class Update
    {
        public enum Option { Now }

        private readonly List<TaggedObject> deleteList = new List<TaggedObject>();

        internal Update() { }

        public void AddObjectsToDeleteList(TaggedObject[] objects) => deleteList.AddRange(objects);
        public void ClearDeleteList() => deleteList.Clear();

        /// <summary>
        /// Deletes only the Component objects on the delete list and always returns 0, whereas NX
        /// deletes every listed object and returns the number of errors.
        /// </summary>
        public int DoUpdate(Session.UndoMarkId markId)
        {
            foreach (Component component in deleteList.OfType<Component>().ToList())
                component.Delete();
            return 0;
        }
    }

    public class UI
    {
        private static readonly UI theUI = new UI();

        private UI() { }

        public static UI GetUI() => theUI;

        public Selection SelectionManager { get; } = new Selection();
        public UserInterfacePreferences UserInterfacePreferences { get; } = new UserInterfacePreferences();
        public NXMessageBox NXMessageBox { get; } = new NXMessageBox();
        public MenuBar.MenuBarManager MenuBarManager { get; } = new MenuBar.MenuBarManager();
    }

    public class Selection
    {
        private readonly List<TaggedObject> selected = new List<TaggedObject>();

        internal Selection() { }

        public int GetNumSelectedObjects() => selected.Count;
        public TaggedObject GetSelectedTaggedObject(int index) => selected[index];

        // Host side: the user selects these objects (replacing the former selection).
        public void Select(params TaggedObject[] objects)
        {
            selected.Clear();
            selected.AddRange(objects);
        }
    }

    public class NXMessageBox
    {
        public enum DialogType { Warning, Information }

        internal NXMessageBox() { }

        // Host side: what the last message box showed.
        public string LastMessage { get; private set; }

        /// <summary>
        /// Shows nothing and always returns 1, whereas NX shows the dialog to the user; the text is
        /// only kept in LastMessage.
        /// </summary>
        public int Show(string title, DialogType type, string message)
        {
            LastMessage = message;
            return 1;
        }
    }

    public class UserInterfacePreferences
    {
        internal UserInterfacePreferences() { }

        public bool DisplayAlertsOnWarnings { get; set; } = true;
    }

    // Enumerates a snapshot; like NX collections, Current is null past the end.
    internal class ObjectEnumerator : IEnumerator
    {
        private readonly IList items;
        private int index = -1;

        internal ObjectEnumerator(IList items)
        {
            this.items = items;
        }

        public object Current => index >= 0 && index < items.Count ? items[index] : null;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() => index = -1;
    }
}
