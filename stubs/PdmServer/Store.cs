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
    public class User
    {
        public string Name, Password, Id, AutonameRule;
    }

    public class Session
    {
        public string Id, Database, AutonameRule;
        public User User;
    }

    public class Obj
    {
        public string Obid, Class, ConfigId, State = "Preliminary", MajorRev = "A", LockedBy = "", File = "";
        public int Generation = 1;
        public DateTime Modified = DateTime.UtcNow;
        public Dictionary<string, string> Attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Info = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Root => Server.RootOf(Class);
        public string Number => Attrs.TryGetValue("item_number", out var n) ? n : "";
        public bool Released => State == "Released";
    }

    public class Rel
    {
        public string Obid, Class, Left, RightConfig, AsSaved;
        public Dictionary<string, string> Attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Info = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<(string Name, string[] M)> Instances = new List<(string Name, string[] M)>();
    }

    public partial class Server
    {
        #region Store

        private readonly Dictionary<string, Obj> _objs = new Dictionary<string, Obj>();
        private readonly Dictionary<string, Rel> _rels = new Dictionary<string, Rel>();
        private readonly List<User> _users = new List<User>();
        private readonly List<string> _databases = new List<string>();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly List<XElement> _dialogs = new List<XElement>();
        private readonly Dictionary<string, XElement> _methods = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
        private string _dialogMethod = "PwbGetDynDialog";
        private string _vault;

        private static readonly HashSet<string> ComputedAttrs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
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

        public static string RootOf(string cls)
        {
            int i = (cls ?? "").IndexOf('/', 1);
            return i > 0 ? cls.Substring(0, i) : cls ?? "";
        }

        private IEnumerable<Obj> Gens(string configId)
        {
            return _objs.Values.Where(o => o.ConfigId == configId).OrderBy(o => o.Generation);
        }

        private Obj Current(string configId)
        {
            return Gens(configId).LastOrDefault();
        }

        private Obj NewestReleased(string configId)
        {
            return Gens(configId).LastOrDefault(o => o.Released);
        }

        private bool IsCurrent(Obj o)
        {
            return Current(o.ConfigId) == o;
        }

        private Obj ByNumber(string root, string number, string generation = null)
        {
            var gens = _objs.Values.Where(o => (string.IsNullOrEmpty(root) || o.Root == root)
                && string.Equals(o.Number, number, StringComparison.OrdinalIgnoreCase)).OrderBy(o => o.Generation);
            return string.IsNullOrEmpty(generation) ? gens.LastOrDefault() : gens.FirstOrDefault(o => o.Generation.ToString() == generation);
        }

        private string UserId(string name)
        {
            return _users.FirstOrDefault(u => u.Name == name)?.Id ?? "";
        }

        private static bool ClassMatches(string cls, string crit)
        {
            cls = cls.TrimStart('/');
            crit = crit.Trim().TrimStart('/').TrimEnd('/');
            return cls.Equals(crit, StringComparison.OrdinalIgnoreCase) || cls.StartsWith(crit + "/", StringComparison.OrdinalIgnoreCase);
        }

        private static string LastSegment(string cls)
        {
            return cls.Substring(cls.LastIndexOf('/') + 1);
        }

        // item type roots of the Left and Right objects of a relation class
        private static (string, string) RootsFor(string relClass)
        {
            if (ClassMatches(relClass, "Part BOM"))
            {
                return ("/Part", "/Part");
            }
            return ClassMatches(relClass, "Part CAD") ? ("/Part", "/CAD") : ("/CAD", "/CAD");
        }

        #endregion

        #region Data file

        private void LoadData(string dataFile)
        {
            var root = XElement.Load(dataFile);
            string dir = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            foreach (var d in root.Elements("database"))
            {
                _databases.Add((string)d.Attribute("name"));
            }
            foreach (var u in root.Elements("user"))
            {
                _users.Add(new User { Name = (string)u.Attribute("name"), Password = (string)u.Attribute("password") ?? "",
                    Id = (string)u.Attribute("id") ?? NewId(), AutonameRule = (string)u.Attribute("autonameRule") ?? "" });
            }
            var configs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in root.Elements("o"))
            {
                var (attrs, info) = ReadNode(e);
                var o = new Obj { Obid = Get(attrs, "OBID", NewId()), Class = Get(attrs, "Class", "/CAD/Mechanical/Part") };
                o.State = Get(attrs, "state", o.State);
                o.MajorRev = Get(attrs, "major_rev", o.MajorRev);
                o.LockedBy = Get(attrs, "locked_by", "");
                string key = o.Root + "|" + Get(attrs, "item_number", "");
                o.ConfigId = configs.TryGetValue(key, out var c) ? c : configs[key] = NewId();
                o.Generation = int.TryParse(Get(attrs, "generation", ""), out int g) ? g : Gens(o.ConfigId).Count() + 1;
                SetAttrs(o, attrs, info, true);
                if (o.Root == "/CAD" && Get(o.Attrs, "native_file", "") == "")
                {
                    o.Attrs["native_file"] = o.Number + ".prt";
                }
                _objs[o.Obid] = o;
            }
            foreach (var e in root.Elements("r"))
            {
                var (attrs, info) = ReadNode(e);
                string cls = Get(attrs, "Class", "/CAD Structure/Structure");
                var (lr, rr) = RootsFor(cls);
                var left = Find(Get(attrs, "Left", ""), RootOf(Get(attrs, "Class1", lr)));
                var right = Find(Get(attrs, "Right", ""), RootOf(Get(attrs, "Class2", rr)));
                if (left == null || right == null)
                {
                    throw new InvalidDataException("relation with unknown Left/Right: " + e);
                }
                var r = AddRel(cls, left, right, Get(attrs, "OBID", NewId()));
                SetRelData(r, e, attrs, info);
            }
            foreach (var f in root.Elements("file"))
            {
                var o = Find((string)f.Attribute("item"), "/CAD") ?? Find((string)f.Attribute("item"), null);
                string name = (string)f.Attribute("name") ?? o.Attrs["native_file"];
                string src = (string)f.Attribute("src");
                Directory.CreateDirectory(Path.Combine(_vault, o.Obid));
                o.File = Path.Combine(_vault, o.Obid, name);
                if (src != null)
                {
                    File.Copy(Path.Combine(dir, src), o.File, true);
                }
                else
                {
                    File.WriteAllText(o.File, f.Value);
                }
                if (string.IsNullOrEmpty(Get(o.Attrs, "native_file", "")))
                {
                    o.Attrs["native_file"] = name;
                }
            }
            _dialogs.AddRange(root.Elements("Dialog"));
            foreach (var m in root.Elements("method"))
            {
                _methods[(string)m.Attribute("name")] = m;
            }
            _dialogMethod = (string)root.Element("dialogMethod")?.Attribute("name") ?? _dialogMethod;
        }

        private Obj Find(string key, string root)
        {
            return key != null && _objs.TryGetValue(key, out var o) ? o : ByNumber(root, key);
        }

        #endregion

        #region Reading nodes

        private static string Get(Dictionary<string, string> d, string key, string def)
        {
            return d.TryGetValue(key, out var v) && v != null ? v : def;
        }

        // a/v of a flat <o>/<r> (child <a> only; <cadMatrix>/<cadProperties> are read by SetRelData)
        private static (Dictionary<string, string>, Dictionary<string, string>) ReadNode(XElement e)
        {
            var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var info = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in e.Elements("a"))
            {
                string name = (string)a.Attribute("name");
                if (name == "PwbInfo")
                {
                    foreach (var v in a.Elements("v"))
                    {
                        info[(string)v.Attribute("name")] = v.Value;
                    }
                }
                else
                {
                    attrs[name] = a.Elements("v").Any() ? string.Concat(a.Elements("v").Select(v => v.Value + Environment.NewLine)) : a.Value;
                }
            }
            return (attrs, info);
        }

        // stores the attributes a client may set; item_number only when allowed
        private static void SetAttrs(Obj o, Dictionary<string, string> attrs, Dictionary<string, string> info, bool withNumber)
        {
            foreach (var kv in attrs.Where(kv => !ComputedAttrs.Contains(kv.Key) && (withNumber || !kv.Key.Equals("item_number", StringComparison.OrdinalIgnoreCase))))
            {
                o.Attrs[kv.Key] = kv.Value;
            }
            foreach (var kv in info.Where(kv => !ComputedInfo.Contains(kv.Key) && !kv.Key.StartsWith("CadMatrix") && kv.Key != "PwbAsSavedID"))
            {
                o.Info[kv.Key] = kv.Value;
            }
            foreach (var n in new[] { "item_number", "native_file" })
            {
                o.Attrs.TryAdd(n, "");
            }
        }

        private static string[] Split(string v)
        {
            v = (v ?? "").Trim();
            if (v.Length == 0)
            {
                return new string[0];
            }
            return v.TrimStart('{').TrimEnd('}').Split(new[] { "}{" }, StringSplitOptions.None);
        }

        private static string MatrixName(int i)
        {
            return "CadMatrix" + (i / 4 + 1) + (i % 4 + 1);
        }

        // instances of an <r>: <instance> elements, PwbInfo lists (replace) or <cadMatrix>/<cadProperties> (merge)
        private static void SetRelData(Rel r, XElement e, Dictionary<string, string> attrs, Dictionary<string, string> info)
        {
            foreach (var kv in attrs.Where(kv => !ComputedAttrs.Contains(kv.Key)))
            {
                r.Attrs[kv.Key] = kv.Value;
            }
            foreach (var kv in info.Where(kv => !ComputedInfo.Contains(kv.Key) && !kv.Key.StartsWith("CadMatrix")))
            {
                r.Info[kv.Key] = kv.Value;
            }
            if (e.Elements("instance").Any())
            {
                r.Instances = e.Elements("instance").Select(i => ((string)i.Attribute("name"),
                    ((string)i.Attribute("matrix") ?? "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))).ToList();
                return;
            }
            var props = e.Element("cadProperties");
            bool merge = props != null;
            if (merge)
            {
                info = ReadNode(props).Item1;
                foreach (var kv in ReadNode(e.Element("cadMatrix") ?? new XElement("x")).Item1)
                {
                    info[kv.Key] = kv.Value;
                }
            }
            var names = Split(Get(info, "CadInstanceNames", ""));
            if (names.Length == 0)
            {
                return;
            }
            var orig = Split(Get(info, "OrigCadInstanceNames", ""));
            var m = Enumerable.Range(0, 16).Select(i => Split(Get(info, MatrixName(i), ""))).ToArray();
            if (m.Any(x => x.Length != names.Length))
            {
                return;
            }
            var list = merge ? r.Instances : new List<(string Name, string[] M)>();
            for (int k = 0; k < names.Length; k++)
            {
                int at = list.FindIndex(x => x.Name == (k < orig.Length && orig[k] != "" ? orig[k] : names[k]));
                var inst = (names[k], m.Select(x => x[k]).ToArray());
                if (at >= 0)
                {
                    list[at] = inst;
                }
                else
                {
                    list.Add(inst);
                }
            }
            r.Instances = list;
        }

        #endregion

        #region Writing nodes

        private static XElement A(string name, object value)
        {
            return new XElement("a", new XAttribute("name", name), value?.ToString() ?? "");
        }

        private static XElement V(string name, object value)
        {
            return new XElement("v", new XAttribute("name", name), value?.ToString() ?? "");
        }

        private static string Md5(string path)
        {
            using (var s = File.OpenRead(path))
            {
                return BitConverter.ToString(MD5.Create().ComputeHash(s)).Replace("-", string.Empty);
            }
        }

        // all attributes of an object as the wire shows them (also used to match query criteria)
        private List<(string, string)> ObjAttrs(Obj o)
        {
            string modified = o.Modified.ToString("yyyy-MM-ddTHH:mm:ss");
            var list = new List<(string, string)>
            {
                ("OBID", o.Obid), ("Class", o.Class), ("classification", o.Class.Substring(o.Root.Length).TrimStart('/')),
                ("config_id", o.ConfigId), ("keyed_name", o.Number), ("generation", o.Generation.ToString()),
                ("major_rev", o.MajorRev), ("state", o.State), ("is_current", IsCurrent(o) ? "1" : "0"),
                ("is_released", o.Released ? "1" : "0"), ("locked_by_id", UserId(o.LockedBy)), ("modified_on", modified)
            };
            list.AddRange(o.Attrs.Select(kv => (kv.Key, kv.Value)));
            return list;
        }

        private List<(string, string)> ObjInfo(Obj o)
        {
            string file = Get(o.Attrs, "native_file", "");
            bool hasFile = o.File != "" && File.Exists(o.File);
            var list = new List<(string, string)>
            {
                ("PwbClass", o.Class), ("CadPartNumber", o.Root == "/CAD" && file != "" ? Path.GetFileNameWithoutExtension(file) : o.Number),
                ("CadFileName", hasFile ? file : ""), ("PwbIsCheckedOutBy", o.LockedBy), ("PwbVersion", o.Generation.ToString()),
                ("PwbLastUpdate", o.Modified.ToString("yyyy-MM-ddTHH:mm:ss"))
            };
            if (hasFile)
            {
                list.Add(("PwbFileChecksum", Md5(o.File)));
            }
            list.AddRange(o.Info.Select(kv => (kv.Key, kv.Value)));
            return list;
        }

        private XElement ObjXml(Obj o, string supersedes)
        {
            var info = new XElement("a", new XAttribute("name", "PwbInfo"), ObjInfo(o).Select(x => V(x.Item1, x.Item2)));
            if (supersedes != null)
            {
                info.Add(V("PwbSupersedes", supersedes));
            }
            return new XElement("o", ObjAttrs(o).Select(x => A(x.Item1, x.Item2)), info);
        }

        private XElement RelXml(Rel r, Obj right, string mode, string supersedes)
        {
            var left = _objs[r.Left];
            var info = new XElement("a", new XAttribute("name", "PwbInfo"), V("PwbClass", r.Class), V("PwbAsSavedId", r.AsSaved),
                r.Info.Select(kv => V(kv.Key, kv.Value)));
            if (mode != null)
            {
                info.Add(V("PwbExpandMode", mode));
            }
            if (supersedes != null)
            {
                info.Add(V("PwbSupersedes", supersedes));
            }
            if (r.Instances.Count > 0)
            {
                string names = string.Concat(r.Instances.Select(i => "{" + i.Name + "}"));
                info.Add(V("CadInstanceNames", names), V("OrigCadInstanceNames", names));
                info.Add(Enumerable.Range(0, 16).Select(k => V(MatrixName(k), string.Concat(r.Instances.Select(i => "{" + i.M[k] + "}")))));
            }
            return new XElement("r", A("OBID", r.Obid), A("Class", r.Class), A("classification", LastSegment(r.Class)),
                A("Left", left.Obid), A("Right", right.Obid), A("LeftIdName", left.Number), A("RightIdName", right.Number),
                A("Class1", left.Class), A("Class2", right.Class), r.Attrs.Select(kv => A(kv.Key, kv.Value)), info);
        }

        #endregion

        #region Changing the store

        private Rel AddRel(string cls, Obj left, Obj right, string obid = null)
        {
            var r = new Rel { Obid = obid ?? NewId(), Class = cls, Left = left.Obid, RightConfig = right.ConfigId, AsSaved = right.Obid };
            _rels[r.Obid] = r;
            return r;
        }

        private string GenFile(Obj o, string name)
        {
            Directory.CreateDirectory(Path.Combine(_vault, o.Obid));
            return Path.Combine(_vault, o.Obid, Path.GetFileName(name));
        }

        // attaches the upload named like the object's native_file, if there is one
        private void BindUpload(Obj o)
        {
            string name = Get(o.Attrs, "native_file", "");
            string upload = name == "" ? null : Path.Combine(_vault, Path.GetFileName(name));
            if (upload != null && File.Exists(upload))
            {
                o.File = GenFile(o, name);
                File.Move(upload, o.File, true);
            }
        }

        // copies a generation (attributes, file, relations); returns old relation OBID -> new relation
        private Obj NewGeneration(Obj old, bool revise, Dictionary<string, Rel> relMap)
        {
            var n = new Obj
            {
                Obid = NewId(), Class = old.Class, ConfigId = old.ConfigId, Generation = Current(old.ConfigId).Generation + 1,
                State = revise ? "Preliminary" : old.State, MajorRev = revise ? NextRev(old.MajorRev) : old.MajorRev,
                LockedBy = revise ? "" : old.LockedBy,
                Attrs = new Dictionary<string, string>(old.Attrs, StringComparer.OrdinalIgnoreCase),
                Info = new Dictionary<string, string>(old.Info, StringComparer.OrdinalIgnoreCase)
            };
            old.LockedBy = "";
            if (old.File != "" && File.Exists(old.File))
            {
                n.File = GenFile(n, Path.GetFileName(old.File));
                File.Copy(old.File, n.File, true);
            }
            _objs[n.Obid] = n;
            foreach (var r in _rels.Values.Where(r => r.Left == old.Obid).ToList())
            {
                var c = new Rel { Obid = NewId(), Class = r.Class, Left = n.Obid, RightConfig = r.RightConfig, AsSaved = r.AsSaved,
                    Attrs = new Dictionary<string, string>(r.Attrs, StringComparer.OrdinalIgnoreCase),
                    Info = new Dictionary<string, string>(r.Info, StringComparer.OrdinalIgnoreCase), Instances = r.Instances.ToList() };
                _rels[c.Obid] = c;
                relMap[r.Obid] = c;
            }
            return n;
        }

        private static string NextRev(string rev)
        {
            if (rev.Length == 1 && rev[0] >= 'A' && rev[0] < 'Z')
            {
                return ((char)(rev[0] + 1)).ToString();
            }
            return int.TryParse(rev, out int i) ? (i + 1).ToString() : rev + "A";
        }

        // removes one generation and the relations hanging on it
        private List<string> RemoveGen(Obj o)
        {
            var gone = _rels.Values.Where(r => r.Left == o.Obid).Select(r => r.Obid).ToList();
            _objs.Remove(o.Obid);
            if (Current(o.ConfigId) == null)
            {
                gone.AddRange(_rels.Values.Where(r => r.RightConfig == o.ConfigId).Select(r => r.Obid));
            }
            gone.ForEach(id => _rels.Remove(id));
            if (Directory.Exists(Path.Combine(_vault, o.Obid)))
            {
                Directory.Delete(Path.Combine(_vault, o.Obid), true);
            }
            return gone;
        }

        private string Autoname(string rule, string root, HashSet<string> taken)
        {
            var m = Regex.Match(rule ?? "", "#+");
            for (int n = 1; ; n++)
            {
                string number = m.Success ? rule.Substring(0, m.Index) + n.ToString().PadLeft(m.Length, '0') + rule.Substring(m.Index + m.Length) : rule + n;
                if (ByNumber(root, number) == null && !taken.Contains(root + "|" + number))
                {
                    return number;
                }
            }
        }

        #endregion
    }
}
