// Replaces the PDM Workbench server (Aras Innovator) for development and tests: the store of items, relations,
// users, sessions and vault files, the data file reader and the XML of objects and relations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PdmServer
{
    /// <summary>
    /// Keeps an in-memory PDM store of objects, relations, users, sessions, dialogs and methods,
    /// fills it from an XML data file in LoadData, and renders entries back as &lt;o&gt;/&lt;r&gt;
    /// wire XML. Objects that share a root and item_number form one configuration, and their
    /// generations are ordered by number, so the current one is the highest. A relation points left
    /// at one object's OBID and right at a configuration, with the as-saved OBID kept alongside.
    /// Reading drops the computed attribute and info names, and ObjectXml/RelationXml rebuild those
    /// names from the object's state, including is_current, an MD5 file checksum and the
    /// {..}-joined instance matrix cells. NewGeneration copies an object with its vault file and
    /// outgoing relations, and RemoveGeneration deletes a generation, its files and its relations.
    /// _vault must be set before LoadData or BindUpload run, because vault paths are combined from
    /// it.
    /// </summary>
    public class User
    {
        public string Name, Password, Id, AutonameRule;
    }

    public class Session
    {
        public string Id, Database, AutonameRule;
        public User User;
    }

    public class PdmObject
    {
        public string Obid, Class, ConfigId, State = "Preliminary", MajorRev = "A", LockedBy = "", File = "";
        public int Generation = 1;
        public DateTime Modified = DateTime.UtcNow;
        public Dictionary<string, string> Attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Info = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Root => Server.RootOf(Class);
        public string Number => Attributes.TryGetValue("item_number", out var number) ? number : "";
        public bool Released => State == "Released";
    }

    public class PdmRelation
    {
        public string Obid, Class, Left, RightConfig, AsSaved;
        public Dictionary<string, string> Attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Info = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<(string Name, string[] Matrix)> Instances = new List<(string Name, string[] Matrix)>();
    }

    public partial class Server
    {
        #region Store

        private readonly Dictionary<string, PdmObject> _objects = new Dictionary<string, PdmObject>();
        private readonly Dictionary<string, PdmRelation> _relations = new Dictionary<string, PdmRelation>();
        private readonly List<User> _users = new List<User>();
        private readonly List<string> _databases = new List<string>();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly List<XElement> _dialogs = new List<XElement>();
        private readonly Dictionary<string, XElement> _methods = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
        private string _dialogMethod = "PwbGetDynDialog";
        private string _vault;

        private static readonly HashSet<string> ComputedAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "OBID", "Class", "classification", "config_id", "keyed_name", "generation", "major_rev", "state", "is_current",
            "is_released", "locked_by_id", "locked_by", "modified_on", "Left", "Right", "LeftIdName", "RightIdName",
            "Class1", "Class2", "NodeType", "Action"
        };
        private static readonly HashSet<string> ComputedInfo = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PwbClass", "CadPartNumber", "CadFileName", "PwbFileChecksum", "PwbIsCheckedOutBy", "PwbVersion", "PwbLastUpdate",
            "PwbSupersedes", "PwbExpandMode", "PwbAsSavedId", "CadInstanceNames", "OrigCadInstanceNames", "CadUnit", "CadMatrixIndices"
        };

        public static string NewId()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        public static string RootOf(string className)
        {
            int slashIndex = (className ?? "").IndexOf('/', 1);
            return slashIndex > 0 ? className.Substring(0, slashIndex) : className ?? "";
        }

        private IEnumerable<PdmObject> Generations(string configId)
        {
            return _objects.Values.Where(item => item.ConfigId == configId).OrderBy(item => item.Generation);
        }

        private PdmObject Current(string configId)
        {
            return Generations(configId).LastOrDefault();
        }

        private PdmObject NewestReleased(string configId)
        {
            return Generations(configId).LastOrDefault(item => item.Released);
        }

        private bool IsCurrent(PdmObject item)
        {
            return Current(item.ConfigId) == item;
        }

        private PdmObject ByNumber(string root, string number, string generation = null)
        {
            var generations = _objects.Values.Where(item => (string.IsNullOrEmpty(root) || item.Root == root)
                && string.Equals(item.Number, number, StringComparison.OrdinalIgnoreCase)).OrderBy(item => item.Generation);
            return string.IsNullOrEmpty(generation) ? generations.LastOrDefault() : generations.FirstOrDefault(item => item.Generation.ToString() == generation);
        }

        private string UserId(string name)
        {
            return _users.FirstOrDefault(user => user.Name == name)?.Id ?? "";
        }

        private static bool ClassMatches(string className, string criterion)
        {
            className = className.TrimStart('/');
            criterion = criterion.Trim().TrimStart('/').TrimEnd('/');
            return className.Equals(criterion, StringComparison.OrdinalIgnoreCase) || className.StartsWith(criterion + "/", StringComparison.OrdinalIgnoreCase);
        }

        private static string LastSegment(string className)
        {
            return className.Substring(className.LastIndexOf('/') + 1);
        }

        // item type roots of the Left and Right objects of a relation class
        private static (string, string) RootsFor(string relationClass)
        {
            if (ClassMatches(relationClass, "Part BOM"))
            {
                return ("/Part", "/Part");
            }
            return ClassMatches(relationClass, "Part CAD") ? ("/Part", "/CAD") : ("/CAD", "/CAD");
        }

        #endregion

        #region Data file

        private void LoadData(string dataFile)
        {
            var root = XElement.Load(dataFile);
            string dir = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            foreach (var database in root.Elements("database"))
            {
                _databases.Add((string)database.Attribute("name"));
            }
            foreach (var user in root.Elements("user"))
            {
                _users.Add(new User { Name = (string)user.Attribute("name"), Password = (string)user.Attribute("password") ?? "",
                    Id = (string)user.Attribute("id") ?? NewId(), AutonameRule = (string)user.Attribute("autonameRule") ?? "" });
            }
            var configs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var element in root.Elements("o"))
            {
                var (attributes, info) = ReadNode(element);
                var item = new PdmObject { Obid = Get(attributes, "OBID", NewId()), Class = Get(attributes, "Class", "/CAD/Mechanical/Part") };
                item.State = Get(attributes, "state", item.State);
                item.MajorRev = Get(attributes, "major_rev", item.MajorRev);
                item.LockedBy = Get(attributes, "locked_by", "");
                string key = item.Root + "|" + Get(attributes, "item_number", "");
                item.ConfigId = configs.TryGetValue(key, out var existing) ? existing : configs[key] = NewId();
                item.Generation = int.TryParse(Get(attributes, "generation", ""), out int generation) ? generation : Generations(item.ConfigId).Count() + 1;
                SetAttributes(item, attributes, info, true);
                if (item.Root == "/CAD" && Get(item.Attributes, "native_file", "") == "")
                {
                    item.Attributes["native_file"] = item.Number + ".prt";
                }
                _objects[item.Obid] = item;
            }
            foreach (var element in root.Elements("r"))
            {
                var (attributes, info) = ReadNode(element);
                string className = Get(attributes, "Class", "/CAD Structure/Structure");
                var (leftRoot, rightRoot) = RootsFor(className);
                var left = Find(Get(attributes, "Left", ""), RootOf(Get(attributes, "Class1", leftRoot)));
                var right = Find(Get(attributes, "Right", ""), RootOf(Get(attributes, "Class2", rightRoot)));
                if (left == null || right == null)
                {
                    throw new InvalidDataException("relation with unknown Left/Right: " + element);
                }
                var relation = CreateRelation(className, left, right, Get(attributes, "OBID", NewId()));
                SetRelationData(relation, element, attributes, info);
            }
            foreach (var file in root.Elements("file"))
            {
                var item = Find((string)file.Attribute("item"), "/CAD") ?? Find((string)file.Attribute("item"), null);
                string name = (string)file.Attribute("name") ?? item.Attributes["native_file"];
                string src = (string)file.Attribute("src");
                Directory.CreateDirectory(Path.Combine(_vault, item.Obid));
                item.File = Path.Combine(_vault, item.Obid, name);
                if (src != null)
                {
                    File.Copy(Path.Combine(dir, src), item.File, true);
                }
                else
                {
                    File.WriteAllText(item.File, file.Value);
                }
                if (string.IsNullOrEmpty(Get(item.Attributes, "native_file", "")))
                {
                    item.Attributes["native_file"] = name;
                }
            }
            _dialogs.AddRange(root.Elements("Dialog"));
            foreach (var method in root.Elements("method"))
            {
                _methods[(string)method.Attribute("name")] = method;
            }
            _dialogMethod = (string)root.Element("dialogMethod")?.Attribute("name") ?? _dialogMethod;
        }

        private PdmObject Find(string key, string root)
        {
            return key != null && _objects.TryGetValue(key, out var item) ? item : ByNumber(root, key);
        }

        #endregion

        #region Reading nodes

        private static string Get(Dictionary<string, string> values, string key, string defaultValue)
        {
            return values.TryGetValue(key, out var value) && value != null ? value : defaultValue;
        }

        // a/v of a flat <o>/<r> (child <a> only; <cadMatrix>/<cadProperties> are read by SetRelationData)
        private static (Dictionary<string, string>, Dictionary<string, string>) ReadNode(XElement element)
        {
            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var info = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var attribute in element.Elements("a"))
            {
                string name = (string)attribute.Attribute("name");
                if (name == "PwbInfo")
                {
                    foreach (var value in attribute.Elements("v"))
                    {
                        info[(string)value.Attribute("name")] = value.Value;
                    }
                }
                else
                {
                    attributes[name] = attribute.Elements("v").Any() ? string.Concat(attribute.Elements("v").Select(value => value.Value + Environment.NewLine)) : attribute.Value;
                }
            }
            return (attributes, info);
        }

        // stores the attributes a client may set; item_number only when allowed
        private static void SetAttributes(PdmObject item, Dictionary<string, string> attributes, Dictionary<string, string> info, bool withNumber)
        {
            foreach (var entry in attributes.Where(entry => !ComputedAttributes.Contains(entry.Key) && (withNumber || !entry.Key.Equals("item_number", StringComparison.OrdinalIgnoreCase))))
            {
                item.Attributes[entry.Key] = entry.Value;
            }
            foreach (var entry in info.Where(entry => !ComputedInfo.Contains(entry.Key) && !entry.Key.StartsWith("CadMatrix") && entry.Key != "PwbAsSavedID"))
            {
                item.Info[entry.Key] = entry.Value;
            }
            foreach (var name in new[] { "item_number", "native_file" })
            {
                item.Attributes.TryAdd(name, "");
            }
        }

        private static string[] Split(string value)
        {
            value = (value ?? "").Trim();
            if (value.Length == 0)
            {
                return new string[0];
            }
            return value.TrimStart('{').TrimEnd('}').Split(new[] { "}{" }, StringSplitOptions.None);
        }

        private static string MatrixName(int index)
        {
            return "CadMatrix" + (index / 4 + 1) + (index % 4 + 1);
        }

        // instances of an <r>: <instance> elements, PwbInfo lists (replace) or <cadMatrix>/<cadProperties> (merge)
        private static void SetRelationData(PdmRelation relation, XElement element, Dictionary<string, string> attributes, Dictionary<string, string> info)
        {
            foreach (var entry in attributes.Where(entry => !ComputedAttributes.Contains(entry.Key)))
            {
                relation.Attributes[entry.Key] = entry.Value;
            }
            foreach (var entry in info.Where(entry => !ComputedInfo.Contains(entry.Key) && !entry.Key.StartsWith("CadMatrix")))
            {
                relation.Info[entry.Key] = entry.Value;
            }
            if (element.Elements("instance").Any())
            {
                relation.Instances = element.Elements("instance").Select(instance => ((string)instance.Attribute("name"),
                    ((string)instance.Attribute("matrix") ?? "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))).ToList();
                return;
            }
            var properties = element.Element("cadProperties");
            bool merge = properties != null;
            if (merge)
            {
                info = ReadNode(properties).Item1;
                foreach (var entry in ReadNode(element.Element("cadMatrix") ?? new XElement("x")).Item1)
                {
                    info[entry.Key] = entry.Value;
                }
            }
            var names = Split(Get(info, "CadInstanceNames", ""));
            if (names.Length == 0)
            {
                return;
            }
            var originalNames = Split(Get(info, "OrigCadInstanceNames", ""));
            var matrix = Enumerable.Range(0, 16).Select(index => Split(Get(info, MatrixName(index), ""))).ToArray();
            if (matrix.Any(cellValues => cellValues.Length != names.Length))
            {
                return;
            }
            var instances = merge ? relation.Instances : new List<(string Name, string[] Matrix)>();
            for (int k = 0; k < names.Length; k++)
            {
                int position = instances.FindIndex(existing => existing.Name == (k < originalNames.Length && originalNames[k] != "" ? originalNames[k] : names[k]));
                var instance = (names[k], matrix.Select(cellValues => cellValues[k]).ToArray());
                if (position >= 0)
                {
                    instances[position] = instance;
                }
                else
                {
                    instances.Add(instance);
                }
            }
            relation.Instances = instances;
        }

        #endregion

        #region Writing nodes

        private static XElement WireAttribute(string name, object value)
        {
            return new XElement("a", new XAttribute("name", name), value?.ToString() ?? "");
        }

        private static XElement InfoValue(string name, object value)
        {
            return new XElement("v", new XAttribute("name", name), value?.ToString() ?? "");
        }

        private static string Md5(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(MD5.Create().ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        // all attributes of an object as the wire shows them (also used to match query criteria)
        private List<(string, string)> ObjectAttributes(PdmObject item)
        {
            string modified = item.Modified.ToString("yyyy-MM-ddTHH:mm:ss");
            var list = new List<(string, string)>
            {
                ("OBID", item.Obid), ("Class", item.Class), ("classification", item.Class.Substring(item.Root.Length).TrimStart('/')),
                ("config_id", item.ConfigId), ("keyed_name", item.Number), ("generation", item.Generation.ToString()),
                ("major_rev", item.MajorRev), ("state", item.State), ("is_current", IsCurrent(item) ? "1" : "0"),
                ("is_released", item.Released ? "1" : "0"), ("locked_by_id", UserId(item.LockedBy)), ("modified_on", modified)
            };
            list.AddRange(item.Attributes.Select(entry => (entry.Key, entry.Value)));
            return list;
        }

        private List<(string, string)> ObjectInfo(PdmObject item)
        {
            string file = Get(item.Attributes, "native_file", "");
            bool hasFile = item.File != "" && File.Exists(item.File);
            var list = new List<(string, string)>
            {
                ("PwbClass", item.Class), ("CadPartNumber", item.Root == "/CAD" && file != "" ? Path.GetFileNameWithoutExtension(file) : item.Number),
                ("CadFileName", hasFile ? file : ""), ("PwbIsCheckedOutBy", item.LockedBy), ("PwbVersion", item.Generation.ToString()),
                ("PwbLastUpdate", item.Modified.ToString("yyyy-MM-ddTHH:mm:ss"))
            };
            if (hasFile)
            {
                list.Add(("PwbFileChecksum", Md5(item.File)));
            }
            list.AddRange(item.Info.Select(entry => (entry.Key, entry.Value)));
            return list;
        }

        private XElement ObjectXml(PdmObject item, string supersedes)
        {
            var info = new XElement("a", new XAttribute("name", "PwbInfo"), ObjectInfo(item).Select(pair => InfoValue(pair.Item1, pair.Item2)));
            if (supersedes != null)
            {
                info.Add(InfoValue("PwbSupersedes", supersedes));
            }
            return new XElement("o", ObjectAttributes(item).Select(pair => WireAttribute(pair.Item1, pair.Item2)), info);
        }

        private XElement RelationXml(PdmRelation relation, PdmObject right, string mode, string supersedes)
        {
            var left = _objects[relation.Left];
            var info = new XElement("a", new XAttribute("name", "PwbInfo"), InfoValue("PwbClass", relation.Class), InfoValue("PwbAsSavedId", relation.AsSaved),
                relation.Info.Select(entry => InfoValue(entry.Key, entry.Value)));
            if (mode != null)
            {
                info.Add(InfoValue("PwbExpandMode", mode));
            }
            if (supersedes != null)
            {
                info.Add(InfoValue("PwbSupersedes", supersedes));
            }
            if (relation.Instances.Count > 0)
            {
                string names = string.Concat(relation.Instances.Select(instance => "{" + instance.Name + "}"));
                info.Add(InfoValue("CadInstanceNames", names), InfoValue("OrigCadInstanceNames", names));
                info.Add(Enumerable.Range(0, 16).Select(index => InfoValue(MatrixName(index), string.Concat(relation.Instances.Select(instance => "{" + instance.Matrix[index] + "}")))));
            }
            return new XElement("r", WireAttribute("OBID", relation.Obid), WireAttribute("Class", relation.Class), WireAttribute("classification", LastSegment(relation.Class)),
                WireAttribute("Left", left.Obid), WireAttribute("Right", right.Obid), WireAttribute("LeftIdName", left.Number), WireAttribute("RightIdName", right.Number),
                WireAttribute("Class1", left.Class), WireAttribute("Class2", right.Class), relation.Attributes.Select(entry => WireAttribute(entry.Key, entry.Value)), info);
        }

        #endregion

        #region Changing the store

        private PdmRelation CreateRelation(string className, PdmObject left, PdmObject right, string obid = null)
        {
            var relation = new PdmRelation { Obid = obid ?? NewId(), Class = className, Left = left.Obid, RightConfig = right.ConfigId, AsSaved = right.Obid };
            _relations[relation.Obid] = relation;
            return relation;
        }

        private string GenerationFile(PdmObject item, string name)
        {
            Directory.CreateDirectory(Path.Combine(_vault, item.Obid));
            return Path.Combine(_vault, item.Obid, Path.GetFileName(name));
        }

        // attaches the upload named like the object's native_file, if there is one
        private void BindUpload(PdmObject item)
        {
            string name = Get(item.Attributes, "native_file", "");
            string upload = name == "" ? null : Path.Combine(_vault, Path.GetFileName(name));
            if (upload != null && File.Exists(upload))
            {
                item.File = GenerationFile(item, name);
                File.Move(upload, item.File, true);
            }
        }

        // copies a generation (attributes, file, relations); returns old relation OBID -> new relation
        private PdmObject NewGeneration(PdmObject old, bool revise, Dictionary<string, PdmRelation> relationMap)
        {
            var created = new PdmObject
            {
                Obid = NewId(), Class = old.Class, ConfigId = old.ConfigId, Generation = Current(old.ConfigId).Generation + 1,
                State = revise ? "Preliminary" : old.State, MajorRev = revise ? NextRevision(old.MajorRev) : old.MajorRev,
                LockedBy = revise ? "" : old.LockedBy,
                Attributes = new Dictionary<string, string>(old.Attributes, StringComparer.OrdinalIgnoreCase),
                Info = new Dictionary<string, string>(old.Info, StringComparer.OrdinalIgnoreCase)
            };
            old.LockedBy = "";
            if (old.File != "" && File.Exists(old.File))
            {
                created.File = GenerationFile(created, Path.GetFileName(old.File));
                File.Copy(old.File, created.File, true);
            }
            _objects[created.Obid] = created;
            foreach (var relation in _relations.Values.Where(relation => relation.Left == old.Obid).ToList())
            {
                var copy = new PdmRelation { Obid = NewId(), Class = relation.Class, Left = created.Obid, RightConfig = relation.RightConfig, AsSaved = relation.AsSaved,
                    Attributes = new Dictionary<string, string>(relation.Attributes, StringComparer.OrdinalIgnoreCase),
                    Info = new Dictionary<string, string>(relation.Info, StringComparer.OrdinalIgnoreCase), Instances = relation.Instances.ToList() };
                _relations[copy.Obid] = copy;
                relationMap[relation.Obid] = copy;
            }
            return created;
        }

        private static string NextRevision(string revision)
        {
            if (revision.Length == 1 && revision[0] >= 'A' && revision[0] < 'Z')
            {
                return ((char)(revision[0] + 1)).ToString();
            }
            return int.TryParse(revision, out int number) ? (number + 1).ToString() : revision + "A";
        }

        // removes one generation and the relations hanging on it
        private List<string> RemoveGeneration(PdmObject item)
        {
            var gone = _relations.Values.Where(relation => relation.Left == item.Obid).Select(relation => relation.Obid).ToList();
            _objects.Remove(item.Obid);
            if (Current(item.ConfigId) == null)
            {
                gone.AddRange(_relations.Values.Where(relation => relation.RightConfig == item.ConfigId).Select(relation => relation.Obid));
            }
            gone.ForEach(id => _relations.Remove(id));
            if (Directory.Exists(Path.Combine(_vault, item.Obid)))
            {
                Directory.Delete(Path.Combine(_vault, item.Obid), true);
            }
            return gone;
        }

        private string Autoname(string rule, string root, HashSet<string> taken)
        {
            var match = Regex.Match(rule ?? "", "#+");
            for (int counter = 1; ; counter++)
            {
                string number = match.Success ? rule.Substring(0, match.Index) + counter.ToString().PadLeft(match.Length, '0') + rule.Substring(match.Index + match.Length) : rule + counter;
                if (ByNumber(root, number) == null && !taken.Contains(root + "|" + number))
                {
                    return number;
                }
            }
        }

        #endregion
    }
}
