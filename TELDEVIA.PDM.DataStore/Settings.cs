/*
 * Keeps the client configuration as a process-wide singleton: the constructor sets defaults that
 * need no file, and InitializeSettings reads the XML file beside the assembly into typed
 * properties, data sources, forms, menu entries, settings, user messages, templates and derived
 * file formats. Single-valued options come from unique elements, with environment variables
 * expanded and defaults used for missing or unresolved values. The lookup methods serve forms and
 * menus filtered by PDM class, where a class pattern is a comma-separated list of classes or class
 * prefixes. A per-thread stack of stopwatches gives nested timing logs when time tracing is
 * switched on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// Client configuration, read from TELDEVIA.PDM.Settings.xml next to the assembly
    /// </summary>
    public class Settings
    {
        #region enums
        /// <summary>
        /// GetUsrMsg looks these names up as the Key text of UserMessage elements, so renaming a
        /// member needs the same change in the settings file.
        /// </summary>
        public enum UserMsgKey
        {
            DummyKeyWhenNoDefaultIsGiven,
            FileIsAlreadyLocked,
            FileIsAlreadyLockedByUser,
            FileIsAlreadyReleased,
            FileToLock
        }
        #endregion

        #region private data members
        public const string SettingsFileName = "TELDEVIA.PDM.Settings.xml";
        /// <summary>
        /// Created lazily by Instance and never replaced; reloading means calling
        /// InitializeSettings again.
        /// </summary>
        private static Settings _instance;
        /// <summary>
        /// ThreadStatic: each thread has its own stack, created on its first PushTimeTraceStack,
        /// since a field initializer would run for one thread only.
        /// </summary>
        [ThreadStatic]
        private static Stack<Tuple<string, Stopwatch>> _timeTraceStack;
        private XElement _root;
        private readonly Dictionary<string, DataSource> _dataSources = new Dictionary<string, DataSource>();
        /// <summary>
        /// Each form keeps its raw element, whose Name and ItemType attributes are read again at
        /// lookup, beside its parsed attributes.
        /// </summary>
        private readonly List<Tuple<XElement, List<FormAttribute>>> _forms = new List<Tuple<XElement, List<FormAttribute>>>();
        private readonly List<MenuEntry> _contextActions = new List<MenuEntry>();
        private readonly List<MenuEntry> _customContextActions = new List<MenuEntry>();
        /// <summary>
        /// Trimmed texts of RemoveAction elements, matched exactly by RemoveAction.
        /// </summary>
        private readonly List<string> _removedActions = new List<string>();
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _userMessages = new Dictionary<string, string>();
        private readonly List<Tuple<string, string>> _templates = new List<Tuple<string, string>>();
        private readonly List<Tuple<string, string>> _derivedFileFormats = new List<Tuple<string, string>>();
        /// <summary>
        /// Returned by GetPwbDataVersion; stays "1" until InitializeSettings reads PwbDataVersion.
        /// </summary>
        private string _pwbDataVersion = "1";
        #endregion

        #region constructors
        /// <summary>
        /// Defaults that work before the settings file is read (Message.Initialize runs first)
        /// </summary>
        private Settings()
        {
            StartupThreadId = Thread.CurrentThread.ManagedThreadId;
            StartupDir = Path.GetDirectoryName(typeof(Settings).Assembly.Location);
            ApplicationDir = StartupDir;
            // With PWB_LOG_DIR unset the text stays unexpanded, so ExpandValue falls back to a
            // TELDEVIA_PDM folder under the temp path; the directory is created right away.
            LogDir = CreateDir(ExpandValue("%PWB_LOG_DIR%", Path.Combine(Path.GetTempPath(), "TELDEVIA_PDM")));
            TraceLevel = new TraceSwitch("TraceLevel", "TELDEVIA PDM trace level", "Info");
            // Empty sources, so lookups work before the file is read.
            ItemTypes = new DataSource(null);
            Databases = new DataSource(null);
        }

        public static Settings Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Settings();
                }
                return _instance;
            }
        }
        #endregion

        #region public properties
        public int StartupThreadId { get; private set; }
        public string StartupDir { get; private set; }
        public string ApplicationDir { get; private set; }
        public string LogDir { get; private set; }
        public string XmapDir { get; private set; }
        public string Server { get; set; }
        public TraceSwitch TraceLevel { get; private set; }
        public bool TimeTraceEnabled { get; private set; }
        public int TimeTraceMinDuration { get; private set; }

        public bool UseBomPartStructure { get; private set; }
        public bool CheckForCadOwner { get; private set; }
        public bool ClaimedIsNewGen { get; private set; }
        public bool CreatePart { get; private set; }
        public bool UseCadIsMaster { get; private set; }

        public string AutoNameRule { get; set; }
        public string DynDialogServerMethod { get; private set; }
        public string ImportExternalCadFormatAttribut { get; private set; }
        public string ImportExternalCadFormat { get; private set; }
        public string OrigCADPartNumberAttribut { get; private set; }
        public string PartCadRelationClassName { get; private set; }

        public DataSource ItemTypes { get; private set; }
        public DataSource Databases { get; set; }
        public List<string> PartClasses { get; } = new List<string>();
        public List<string> CadClasses { get; } = new List<string>();
        #endregion

        #region loading
        /// <summary>
        /// Loads the settings file shipped next to the assembly
        /// </summary>
        public void LoadSchemaFile()
        {
            // XDocument.Load throws if the file is missing or not well-formed XML.
            _root = XDocument.Load(Path.Combine(StartupDir, SettingsFileName)).Root;
        }

        /// <summary>
        /// Fills the members from the loaded settings file
        /// </summary>
        public void InitializeSettings()
        {
            // The file is loaded only once; a later InitializeSettings re-reads the members from
            // the same loaded tree unless LoadSchemaFile is called first.
            if (_root == null)
            {
                LoadSchemaFile();
            }
            // The default is the log directory the constructor already chose, so a missing or
            // unresolved LogDir element keeps it.
            LogDir = CreateDir(GetValue("LogDir", LogDir));
            XmapDir = CreateDir(GetValue("XmapDir", Path.Combine(Path.GetTempPath(), "TELDEVIA_PDM", "xmap")));
            ApplicationDir = GetValue("ApplicationDir", StartupDir);
            Server = GetValue("Server", "");
            // Case-insensitive parse, e.g. "verbose" gives Verbose; an unknown level throws, and
            // int.Parse below likewise throws on a non-numeric TimeTraceMinDuration.
            TraceLevel.Level = Enum.Parse<System.Diagnostics.TraceLevel>(GetValue("TraceLevel", "Info"), true);
            TimeTraceEnabled = GetFlag("TimeTraceEnabled", false);
            TimeTraceMinDuration = int.Parse(GetValue("TimeTraceMinDuration", "0"));
            UseBomPartStructure = GetFlag("UseBomPartStructure", false);
            CheckForCadOwner = GetFlag("CheckForCadOwner", false);
            ClaimedIsNewGen = GetFlag("ClaimedIsNewGen", true);
            CreatePart = GetFlag("CreatePart", false);
            UseCadIsMaster = GetFlag("UseCadIsMaster", true);
            DynDialogServerMethod = GetValue("DynDialogServerMethod", "");
            ImportExternalCadFormatAttribut = GetValue("ImportExternalCadFormatAttribut", "");
            ImportExternalCadFormat = GetValue("ImportExternalCadFormat", "nx");
            OrigCADPartNumberAttribut = GetValue("OrigCADPartNumberAttribut", "");
            PartCadRelationClassName = GetValue("PartCadRelationClassName", "Part CAD");
            _pwbDataVersion = GetValue("PwbDataVersion", "1");

            // ItemTypes is the only required element; without it loading stops with
            // ClientConfigDefinitionMissing after the scalar members above are already set.
            XElement itemTypes = _root.Element("ItemTypes");
            if (itemTypes == null)
            {
                throw new ClientConfigDefinitionMissing("ItemTypes");
            }
            ItemTypes = new DataSource(itemTypes);
            PartClasses.Clear();
            // Only names with a further level count, e.g. "/Part/Std" is a part class but "/Part"
            // alone is not.
            PartClasses.AddRange(ItemTypes.Entries.Select(e => e.Name).Where(n => n.StartsWith("/Part/")));
            CadClasses.Clear();
            CadClasses.AddRange(ItemTypes.Entries.Select(e => e.Name).Where(n => n.StartsWith("/CAD/")));
            // A missing Databases element gives an empty source.
            Databases = new DataSource(_root.Element("Databases"));

            // Each collection is cleared first, so a second InitializeSettings replaces its
            // contents instead of appending.
            _dataSources.Clear();
            foreach (XElement ds in _root.Elements("DataSource"))
            {
                // A later DataSource with the same Name replaces the earlier one.
                _dataSources[(string)ds.Attribute("Name")] = new DataSource(ds);
            }
            _forms.Clear();
            foreach (XElement form in _root.Elements("Form"))
            {
                // Form attributes are parsed once here; GetFormAttributes hands out copies of
                // them.
                _forms.Add(Tuple.Create(form, form.Elements("FormAttribute").Select(fa => new FormAttribute(fa)).ToList()));
            }
            _contextActions.Clear();
            // Entries of all ContextActions blocks are joined in file order.
            _contextActions.AddRange(_root.Elements("ContextActions").Elements("MenuEntry").Select(me => new MenuEntry(me)));
            _customContextActions.Clear();
            _customContextActions.AddRange(_root.Elements("CustomContextActions").Elements("MenuEntry").Select(me => new MenuEntry(me)));
            _removedActions.Clear();
            _removedActions.AddRange(_root.Elements("RemoveAction").Select(ra => ra.Value.Trim()));
            _settings.Clear();
            foreach (XElement setting in _root.Elements("Setting"))
            {
                // Unlike GetValue, an unresolved variable is kept as written and a missing Value
                // becomes ""; a later Setting with the same Name wins.
                _settings[(string)setting.Attribute("Name")] = Environment.ExpandEnvironmentVariables((string)setting.Attribute("Value") ?? "");
            }
            _userMessages.Clear();
            foreach (XElement msg in _root.Elements("UserMessage"))
            {
                _userMessages[(string)msg.Attribute("Key")] = (string)msg.Attribute("Text");
            }
            _templates.Clear();
            _templates.AddRange(_root.Elements("Template").Select(t => Tuple.Create((string)t.Attribute("ItemType"), (string)t.Attribute("Name"))));
            _derivedFileFormats.Clear();
            _derivedFileFormats.AddRange(_root.Elements("DerivedFileFormat").Select(d => Tuple.Create((string)d.Attribute("Format"), (string)d.Attribute("FileType"))));
            Message.Log("Settings.InitializeSettings -> read '" + Path.Combine(StartupDir, SettingsFileName) + "', XmapDir:'" + XmapDir + "', Server:'" + Server + "'");
        }

        /// <summary>
        /// Text of a unique element, environment variables expanded; the default when it is missing, empty or names an unset variable
        /// </summary>
        private string GetValue(string tagName, string defaultValue)
        {
            // Example: <Server>%PDM_SRV%</Server> with PDM_SRV unset still holds '%' after
            // expansion, so the default is returned; two Server elements throw
            // ClientConfigDefinitionNotUnique.
            var elements = _root.Elements(tagName).ToList();
            if (elements.Count > 1)
            {
                throw new ClientConfigDefinitionNotUnique(tagName, elements.Count);
            }
            return elements.Count == 0 ? defaultValue : ExpandValue(elements[0].Value.Trim(), defaultValue);
        }

        private bool GetFlag(string tagName, bool defaultValue)
        {
            // defaultValue.ToString() gives "True" or "False", which bool.Parse accepts; any text
            // other than true or false, in any case, throws.
            return bool.Parse(GetValue(tagName, defaultValue.ToString()));
        }

        private static string ExpandValue(string value, string defaultValue)
        {
            string expanded = Environment.ExpandEnvironmentVariables(value);
            // Any '%' left after expansion is taken as an unset variable, so a value that contains
            // a literal '%' also falls back to the default.
            return (expanded.Length == 0 || expanded.Contains("%")) ? defaultValue : expanded;
        }

        private static string CreateDir(string dir)
        {
            // CreateDirectory does nothing for an existing directory and also creates missing
            // parent folders.
            Directory.CreateDirectory(dir);
            return dir;
        }
        #endregion

        #region lookups
        public string GetSetting(string name)
        {
            string value;
            if (!_settings.TryGetValue(name, out value))
            {
                // Strict variant: a missing name throws ClientConfigError, whereas the overload
                // below returns a default.
                throw new ClientConfigError("Setting '" + name + "' is not existing");
            }
            return value;
        }

        public string GetSetting(string name, string defaultValue)
        {
            string value;
            return _settings.TryGetValue(name, out value) ? value : defaultValue;
        }

        public string GetPwbDataVersion()
        {
            return _pwbDataVersion;
        }

        public DataSource GetDataSourceForAttribute(string attributeName)
        {
            DataSource ds;
            // Special-cased so forms get the current Databases source, which the public setter can
            // replace.
            if (attributeName == "Databases")
            {
                return Databases;
            }
            // An unknown name gives a new empty source, never null.
            return _dataSources.TryGetValue(attributeName, out ds) ? ds : new DataSource(null);
        }

        /// <summary>
        /// Copies of the attributes of a form; itemType may be an item type's name or display name
        /// </summary>
        public List<FormAttribute> GetFormAttributes(string form, string itemType = null)
        {
            // A display name is turned into its class name via ItemTypes; a text that is no
            // display name, such as a class name, is used as given.
            string pdmClass = itemType == null ? null : GetNameByDisplayName(ItemTypes, itemType);
            var forms = _forms.Where(f => (string)f.Item1.Attribute("Name") == form).ToList();
            // A form whose ItemType pattern matches the class wins over the generic form without
            // ItemType; among several, file order decides, and with no itemType only a generic
            // form can match.
            var match = forms.FirstOrDefault(f => pdmClass != null && f.Item1.Attribute("ItemType") != null && MatchesClass((string)f.Item1.Attribute("ItemType"), pdmClass))
                ?? forms.FirstOrDefault(f => f.Item1.Attribute("ItemType") == null);
            // Copies, so callers can set Value without changing the configured attributes.
            return match == null ? new List<FormAttribute>() : match.Item2.Select(fa => new FormAttribute(fa)).ToList();
        }

        public List<string> GetTemplateNames(string itemTypeDisplayName)
        {
            string pdmClass = GetNameByDisplayName(ItemTypes, itemTypeDisplayName);
            // A template without ItemType has a null pattern and so is offered for every item
            // type.
            return _templates.Where(t => MatchesClass(t.Item1, pdmClass)).Select(t => t.Item2).ToList();
        }

        public List<Tuple<string, string>> GetDerivedFileFormats()
        {
            // The stored list of (Format, FileType) pairs itself, so changes by a caller last
            // until the next InitializeSettings.
            return _derivedFileFormats;
        }

        public List<MenuEntry> GetContextActions(string pdmClass)
        {
            // Entries with empty ItemClasses are offered for every class.
            return _contextActions.Where(me => MatchesClass(me.ItemClasses, pdmClass)).ToList();
        }

        public List<MenuEntry> GetCustomContextActions(string pdmClass)
        {
            return _customContextActions.Where(me => MatchesClass(me.ItemClasses, pdmClass)).ToList();
        }

        public MenuEntry GetCustomContextActionsFromName(string pdmClass, string displayName)
        {
            return GetCustomContextActions(pdmClass).FirstOrDefault(me => me.DisplayName == displayName);
        }

        public MenuEntry GetCustomContextActionsFromButtonName(string pdmClass, string buttonName)
        {
            return GetCustomContextActions(pdmClass).FirstOrDefault(me => me.ButtonName == buttonName);
        }

        public bool IsConfiguredContextAction(string action, string usedIn, string pdmClass)
        {
            // UsedIn is matched as a substring, so usedIn "Query" also hits a UsedIn of
            // "Query,Assembly"; standard and custom entries both count.
            return GetContextActions(pdmClass).Concat(GetCustomContextActions(pdmClass)).Any(me => me.Name == action && me.UsedIn.Contains(usedIn));
        }

        /// <summary>
        /// True if the action is switched off
        /// </summary>
        public bool RemoveAction(string action)
        {
            return _removedActions.Contains(action);
        }

        /// <summary>
        /// pattern: comma separated classes or class prefixes ("/CAD" matches "/CAD/Mechanical/Part"); empty matches all
        /// </summary>
        private static bool MatchesClass(string pattern, string pdmClass)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                return true;
            }
            // Example: pattern "/CAD, /Part/Std" matches "/CAD/Mechanical/Part" through the prefix
            // "/CAD/", but not "/CADX/Part"; a null class matches only an empty pattern.
            return pdmClass != null && pattern.Split(',').Select(p => p.Trim()).Any(p => pdmClass == p || pdmClass.StartsWith(p + "/"));
        }

        public static string GetUsrMsg(UserMsgKey key)
        {
            string text;
            // An unconfigured key returns the member name itself, e.g. "FileToLock".
            return Instance._userMessages.TryGetValue(key.ToString(), out text) ? text : key.ToString();
        }

        public static string GetNameByDisplayName(DataSource dataSource, string displayName)
        {
            // Duplicate display names resolve to the first entry; an unknown display name is
            // returned unchanged.
            DataSourceEntry entry = dataSource.Entries.FirstOrDefault(e => e.DisplayName == displayName);
            return entry != null ? entry.Name : displayName;
        }

        public static string GetDisplayNameByName(DataSource dataSource, string name)
        {
            DataSourceEntry entry = dataSource.Entries.FirstOrDefault(e => e.Name == name);
            return entry != null ? entry.DisplayName : name;
        }

        /// <summary>
        /// Icon file of the item type of a class
        /// </summary>
        public static string GetPDMObjectIcon(Settings settings, string pdmClass, string nativeSystem)
        {
            DataSourceEntry entry = settings.ItemTypes.Entries.FirstOrDefault(e => e.Name == pdmClass);
            // Only an exact class name matches; e.g. IconNameValue "part" gives
            // ApplicationDir\part.bmp, otherwise "" is returned.
            return (entry == null || string.IsNullOrEmpty(entry.IconNameValue)) ? "" : Path.Combine(settings.ApplicationDir, entry.IconNameValue + ".bmp");
        }
        #endregion

        #region time trace
        public void PushTimeTraceStack(string context)
        {
            if (_timeTraceStack == null)
            {
                _timeTraceStack = new Stack<Tuple<string, Stopwatch>>();
            }
            _timeTraceStack.Push(Tuple.Create(context, Stopwatch.StartNew()));
        }

        public void TimeTrace(string logString)
        {
            // Logs the elapsed time of the innermost open context, indented two spaces per open
            // level; nothing is logged with tracing off or no open context on this thread.
            if (TimeTraceEnabled && _timeTraceStack != null && _timeTraceStack.Count > 0)
            {
                var top = _timeTraceStack.Peek();
                Message.Log(new string(' ', 2 * _timeTraceStack.Count) + top.Item1 + " [" + top.Item2.ElapsedMilliseconds + " ms] " + logString, 1, true);
            }
        }

        public void PopTimeTraceStack(bool observeMinDuration)
        {
            // Pops even with tracing off so pushes and pops stay balanced; each call needs an
            // earlier PushTimeTraceStack on the same thread.
            var top = _timeTraceStack.Pop();
            long duration = top.Item2.ElapsedMilliseconds;
            // Example: with TimeTraceMinDuration 50, a context that took 30 ms is logged only when
            // observeMinDuration is false.
            if (TimeTraceEnabled && (!observeMinDuration || duration >= TimeTraceMinDuration))
            {
                // Count + 1 restores the depth the popped context had, so its line is indented
                // like its TimeTrace lines.
                Message.Log(new string(' ', 2 * (_timeTraceStack.Count + 1)) + top.Item1 + " took " + duration + " ms", 1, true);
            }
        }
        #endregion
    }
}
