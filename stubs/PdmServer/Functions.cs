// Replaces the PDM Workbench server (Aras Innovator) for development and tests: the functions of the wire.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PdmServer
{
    public partial class Server
    {
        #region Dispatch

        private static readonly string[] States = { "Preliminary", "In Review", "Released" };

        private XElement Execute(XElement request)
        {
            var fn = request.DescendantsAndSelf("function").FirstOrDefault() ?? new XElement("function");
            string name = (string)fn.Attribute("name") ?? "";
            var a = new Answer(this, name);
            var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in fn.Elements("param"))
            {
                p[(string)e.Attribute("name")] = e.Value;
            }
            var os = fn.Elements("o").ToList();
            var rs = fn.Elements("r").ToList();
            if (name == "getDatabases")
            {
                a.F.Add(_databases.Select(d => new XElement("database", new XAttribute("name", d))));
                return a.Done();
            }
            if (name == "login")
            {
                Login(a, Get(p, "user", ""), Get(p, "password", ""), Get(p, "database", ""));
                return a.Done();
            }
            if (!_sessions.TryGetValue((string)request.Attribute("session") ?? "", out var s))
            {
                a.Fail("not logged in", "NotLoggedIn");
                return a.Done();
            }
            switch (name)
            {
                case "logout": _sessions.Remove(s.Id); break;
                case "query": Query(a, os.FirstOrDefault() ?? new XElement("o")); break;
                case "expand": Expand(a, p, os); break;
                case "claim": Each(a, os, (x, e) => Claim(a, s, x)); break;
                case "unclaim": Each(a, os, (x, e) => Unclaim(a, s, x)); break;
                case "promote": Each(a, os, (x, e) => Promote(a, s, x)); break;
                case "revise": Each(a, os, (x, e) => Revise(a, s, x)); break;
                case "delete": Each(a, os, (x, e) => DeleteGens(a, s, x, Gens(x.ConfigId).Reverse().ToList())); break;
                case "deleteNewestGeneration": Each(a, os, (x, e) => DeleteGens(a, s, x, new List<Obj> { Current(x.ConfigId) })); break;
                case "checkOut": Each(a, os, (x, e) => { a.Obj(x); return true; }); break;
                case "create": Create(a, s, os, rs); break;
                case "checkIn": CheckIn(a, s, p, os, rs); break;
                case "updateAttributes": Each(a, os, (x, e) => UpdateAttributes(a, s, x, ReadNode(e))); break;
                case "syncPartBom": Each(a, os, (x, e) => SyncPartBom(a, s, x)); break;
                case "relateCadToPart": RelateCadToPart(a, s, os); break;
                case "setConfig":
                    s.AutonameRule = Get(p, "autonameRule", s.AutonameRule);
                    a.F.Add(SessionXml(s));
                    break;
                default:
                    if (name == _dialogMethod)
                    {
                        Dialogs(a, os.FirstOrDefault() ?? new XElement("o"));
                    }
                    else if (_methods.TryGetValue(name, out var m))
                    {
                        Each(a, os, (x, e) => Custom(a, s, x, m, ReadNode(e).Item1));
                    }
                    else
                    {
                        a.Fail("unknown function '" + name + "'");
                    }
                    break;
            }
            return a.Done();
        }

        private void Each(Answer a, List<XElement> os, Func<Obj, XElement, bool> op)
        {
            foreach (var e in os)
            {
                var x = Resolve(a, e);
                if (x != null && op(x, e))
                {
                    a.Ok++;
                }
            }
        }

        // by OBID, or by Class root + item_number (+ generation)
        private Obj Resolve(Answer a, XElement e)
        {
            var attrs = ReadNode(e).Item1;
            string id = Get(attrs, "OBID", "");
            var x = id != "" ? (_objs.TryGetValue(id, out var o) ? o : null)
                : ByNumber(RootOf(Get(attrs, "Class", "")), Get(attrs, "item_number", ""), Get(attrs, "generation", null));
            if (x == null)
            {
                a.Msg("Error", null, "NotFound", "item '" + (id != "" ? id : Get(attrs, "item_number", "")) + "' not found");
            }
            return x;
        }

        private static bool Refuse(Answer a, Obj x, string key, string text)
        {
            a.Msg("Error", x, key, x.Number + ": " + text);
            return false;
        }

        // refuses an item claimed by another user
        private static bool ByOther(Answer a, Session s, Obj x)
        {
            return x.LockedBy != "" && x.LockedBy != s.User.Name && !Refuse(a, x, "FileIsAlreadyLocked", "claimed by " + x.LockedBy);
        }

        private static XElement SessionXml(Session s)
        {
            return new XElement("session", new XAttribute("id", s.Id), new XAttribute("user", s.User.Name), new XAttribute("userId", s.User.Id),
                new XAttribute("database", s.Database), new XAttribute("autonameRule", s.AutonameRule ?? ""));
        }

        #endregion

        #region Login, query, expand

        private void Login(Answer a, string user, string password, string database)
        {
            var u = _users.FirstOrDefault(x => x.Name == user && x.Password == password);
            if (u == null)
            {
                a.Fail("wrong user name or password", "LoginFailed");
                return;
            }
            database = database == "" ? _databases.FirstOrDefault() ?? "" : database;
            if (!_databases.Contains(database))
            {
                a.Fail("unknown database '" + database + "'", "LoginFailed");
                return;
            }
            var s = new Session { Id = NewId(), User = u, Database = database, AutonameRule = u.AutonameRule };
            _sessions[s.Id] = s;
            a.F.Add(SessionXml(s));
        }

        private static bool Like(string value, string pattern)
        {
            return Regex.IsMatch(value ?? "", "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private void Query(Answer a, XElement criteria)
        {
            var crit = ReadNode(criteria).Item1.Where(kv => !string.IsNullOrEmpty(kv.Value)).ToList();
            string cls = crit.FirstOrDefault(kv => kv.Key.Equals("Class", StringComparison.OrdinalIgnoreCase)).Value;
            bool allGens = crit.Any(kv => kv.Key.Equals("generation", StringComparison.OrdinalIgnoreCase));
            foreach (var o in _objs.Values.OrderBy(o => o.Number).ThenBy(o => o.Generation).ToList())
            {
                if ((!allGens && !IsCurrent(o)) || (cls != null && !(cls.Contains('*') ? Like(o.Class, cls) : ClassMatches(o.Class, cls))))
                {
                    continue;
                }
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (k, v) in ObjAttrs(o).Concat(ObjInfo(o)))
                {
                    values.TryAdd(k, v);
                }
                if (crit.Where(kv => !kv.Key.Equals("Class", StringComparison.OrdinalIgnoreCase)).All(kv => Like(Get(values, kv.Key, ""), kv.Value)))
                {
                    a.Obj(o);
                }
            }
        }

        private void Expand(Answer a, Dictionary<string, string> p, List<XElement> os)
        {
            string mode = Get(p, "expandMode", "Current");
            mode = new[] { "Current", "AsSaved", "Released" }.FirstOrDefault(m => m.Equals(mode, StringComparison.OrdinalIgnoreCase)) ?? "Current";
            var classes = Get(p, "relationClass", "/CAD Structure/Structure").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            bool ltr = !Get(p, "direction", "LeftToRight").Equals("RightToLeft", StringComparison.OrdinalIgnoreCase);
            int depth = int.TryParse(Get(p, "depth", "1"), out int d) ? d : 1;
            var seen = new HashSet<string>();
            foreach (var e in os)
            {
                var x = Resolve(a, e);
                if (x != null)
                {
                    ExpandNode(a, x, mode, classes, ltr, depth, seen);
                    a.Ok++;
                }
            }
        }

        private Obj RightFor(Rel r, string mode)
        {
            if (mode == "AsSaved" && r.AsSaved != null && _objs.TryGetValue(r.AsSaved, out var saved))
            {
                return saved;
            }
            return mode == "Released" ? NewestReleased(r.RightConfig) : Current(r.RightConfig);
        }

        private void ExpandNode(Answer a, Obj node, string mode, string[] classes, bool ltr, int depth, HashSet<string> seen)
        {
            a.Obj(node);
            if (depth == 0 || !seen.Add(node.Obid))
            {
                return;
            }
            foreach (var r in _rels.Values.Where(r => classes.Any(c => ClassMatches(r.Class, c))).ToList())
            {
                Obj other;
                if (ltr)
                {
                    other = r.Left == node.Obid ? RightFor(r, mode) : null;
                }
                else
                {
                    var left = r.RightConfig == node.ConfigId ? _objs[r.Left] : null;
                    bool ok = left != null && (mode == "Current" ? IsCurrent(left) : mode == "Released" ? left == NewestReleased(left.ConfigId) : r.AsSaved == node.Obid);
                    other = ok ? left : null;
                }
                if (other != null)
                {
                    a.Rel(r, ltr ? other : node, mode);
                    ExpandNode(a, other, mode, classes, ltr, depth - 1, seen);
                }
            }
        }

        #endregion

        #region Claim, unclaim, promote, revise, delete

        private bool CheckCurrent(Answer a, Obj x)
        {
            return IsCurrent(x) || Refuse(a, x, "NotCurrent", "generation " + x.Generation + " is not the current generation");
        }

        private bool Claim(Answer a, Session s, Obj x)
        {
            if (!CheckCurrent(a, x))
            {
                return false;
            }
            if (x.LockedBy == s.User.Name)
            {
                a.Msg("Information", x, "FileIsAlreadyLockedByUser", x.Number + ": already claimed by you");
            }
            else if (x.LockedBy != "")
            {
                return Refuse(a, x, "FileIsAlreadyLocked", "claimed by " + x.LockedBy);
            }
            else if (x.Released)
            {
                return Refuse(a, x, "FileIsAlreadyReleased", "released; revise it first");
            }
            x.LockedBy = s.User.Name;
            a.Obj(x);
            return true;
        }

        private bool Unclaim(Answer a, Session s, Obj x)
        {
            if (ByOther(a, s, x))
            {
                return false;
            }
            x.LockedBy = "";
            a.Obj(x);
            return true;
        }

        private bool Promote(Answer a, Session s, Obj x)
        {
            if (!CheckCurrent(a, x))
            {
                return false;
            }
            if (x.LockedBy != "")
            {
                return Refuse(a, x, x.LockedBy == s.User.Name ? "FileIsAlreadyLockedByUser" : "FileIsAlreadyLocked", "claimed by " + x.LockedBy + "; unclaim it first");
            }
            if (x.Released)
            {
                return Refuse(a, x, "FileIsAlreadyReleased", "already released");
            }
            x.State = States[Math.Min(Array.IndexOf(States, x.State) + 1, 2)];
            x.Modified = DateTime.UtcNow;
            a.Obj(x);
            return true;
        }

        private bool Revise(Answer a, Session s, Obj x)
        {
            if (!CheckCurrent(a, x))
            {
                return false;
            }
            if (!x.Released)
            {
                return Refuse(a, x, "NotReleased", "only a released item can be revised");
            }
            a.Obj(NewGeneration(x, true, new Dictionary<string, Rel>()), x.Obid);
            return true;
        }

        private bool DeleteGens(Answer a, Session s, Obj x, List<Obj> gens)
        {
            var cur = Current(x.ConfigId);
            if (ByOther(a, s, cur))
            {
                return false;
            }
            foreach (var g in gens)
            {
                foreach (var r in RemoveGen(g))
                {
                    a.F.Add(new XElement("deleted", new XAttribute("kind", "r"), new XAttribute("obid", r)));
                }
                a.F.Add(new XElement("deleted", new XAttribute("kind", "o"), new XAttribute("obid", g.Obid)));
                a.Files.Add(Get(g.Attrs, "native_file", ""));
            }
            a.Obj(Current(x.ConfigId));
            return true;
        }

        #endregion

        #region Create, check-in, attributes

        // creates the objects of <o>s (temporary OBIDs); all or none: null when one is refused
        private List<Obj> CreateObjs(Answer a, Session s, List<XElement> os)
        {
            var list = new List<Obj>();
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int refused = a.Refused;
            foreach (var e in os)
            {
                var (attrs, info) = ReadNode(e);
                var o = new Obj { Obid = Get(attrs, "OBID", ""), Class = Get(attrs, "Class", ""), ConfigId = NewId(), LockedBy = s.User.Name };
                SetAttrs(o, attrs, info, true);
                if (o.Class == "")
                {
                    Refuse(a, o, "NoClass", "no Class given");
                    continue;
                }
                if (o.Number == "")
                {
                    if (string.IsNullOrEmpty(s.AutonameRule))
                    {
                        Refuse(a, o, "NoItemNumber", "no item number and no autoname rule");
                        continue;
                    }
                    o.Attrs["item_number"] = Autoname(s.AutonameRule, o.Root, taken);
                }
                else if (ByNumber(o.Root, o.Number) != null || taken.Contains(o.Root + "|" + o.Number))
                {
                    Refuse(a, o, "ItemExists", "an item with this number exists already");
                    continue;
                }
                taken.Add(o.Root + "|" + o.Number);
                if (o.Root == "/CAD" && Get(o.Attrs, "native_file", "") == "")
                {
                    o.Attrs["native_file"] = o.Number + ".prt";
                }
                list.Add(o);
            }
            if (a.Refused > refused)
            {
                a.Failed = true;
                return null;
            }
            foreach (var o in list)
            {
                string key = o.Obid;
                o.Obid = NewId();
                _objs[o.Obid] = o;
                BindUpload(o);
                a.Obj(o, key == "" ? null : key);
            }
            return list;
        }

        private void Create(Answer a, Session s, List<XElement> os, List<XElement> rs)
        {
            var made = CreateObjs(a, s, os);
            if (made == null)
            {
                return;
            }
            a.Ok += made.Count;
            var keys = new Dictionary<string, Obj>();
            for (int i = 0; i < os.Count; i++)
            {
                keys[Get(ReadNode(os[i]).Item1, "OBID", made[i].Obid)] = made[i];
            }
            foreach (var e in rs)
            {
                var (attrs, info) = ReadNode(e);
                Obj ByKey(string k) => keys.TryGetValue(k, out var o) ? o : _objs.TryGetValue(k, out o) ? o : null;
                var left = ByKey(Get(attrs, "Left", ""));
                var right = ByKey(Get(attrs, "Right", ""));
                if (left == null || right == null)
                {
                    a.Msg("Error", null, "NotFound", "relation with unknown Left/Right");
                    continue;
                }
                var r = AddRel(Get(attrs, "Class", "/CAD Structure/Structure"), left, right);
                SetRelData(r, e, attrs, info);
                string key = Get(attrs, "OBID", "");
                a.Rel(r, right, null, key == "" ? null : key);
                a.Ok++;
            }
        }

        private void CheckIn(Answer a, Session s, Dictionary<string, string> p, List<XElement> os, List<XElement> rs)
        {
            bool newGen = Get(p, "newGeneration", "true") != "false";
            var done = new Dictionary<string, Obj>();
            var sup = new Dictionary<string, string>();
            var relMap = new Dictionary<string, Rel>();
            foreach (var e in os)
            {
                var x = Resolve(a, e);
                if (x == null || !CheckCurrent(a, x))
                {
                    continue;
                }
                if (x.LockedBy != s.User.Name)
                {
                    Refuse(a, x, x.LockedBy == "" ? "FileToLock" : "FileIsAlreadyLocked", x.LockedBy == "" ? "claim it first" : "claimed by " + x.LockedBy);
                    continue;
                }
                var (attrs, info) = ReadNode(e);
                var t = newGen ? NewGeneration(x, false, relMap) : x;
                SetAttrs(t, attrs, info, false);
                SyncFileName(t);
                BindUpload(t);
                t.Modified = DateTime.UtcNow;
                t.LockedBy = s.User.Name;
                done[x.Obid] = t;
                if (newGen)
                {
                    sup[t.Obid] = x.Obid;
                }
                a.Ok++;
            }
            var changed = new List<Rel>();
            foreach (var e in rs)
            {
                var (attrs, info) = ReadNode(e);
                string id = Get(attrs, "OBID", "");
                var r = relMap.TryGetValue(id, out var c) ? c : _rels.TryGetValue(id, out c) ? c : null;
                var left = r != null ? _objs[r.Left] : Find(Get(attrs, "Left", ""), null);
                left = left != null && done.TryGetValue(left.Obid, out var t) ? t : left;
                var right = r != null ? RightFor(r, "Current") : Find(Get(attrs, "Right", ""), null);
                if (left == null || right == null)
                {
                    a.Msg("Error", null, "NotFound", "relation '" + id + "' with unknown Left/Right");
                    continue;
                }
                if (left.LockedBy != s.User.Name && !done.ContainsValue(left))
                {
                    Refuse(a, left, "FileToLock", "claim it first to change its relations");
                    continue;
                }
                if (r == null)
                {
                    r = AddRel(Get(attrs, "Class", "/CAD Structure/Structure"), left, right);
                    if (id != "")
                    {
                        sup[r.Obid] = id;
                    }
                }
                SetRelData(r, e, attrs, info);
                changed.Add(r);
            }
            foreach (var kv in relMap)
            {
                sup[kv.Value.Obid] = kv.Key;
            }
            foreach (var t in done.Values)
            {
                a.Obj(t, sup.TryGetValue(t.Obid, out var old) ? old : null);
                foreach (var r in _rels.Values.Where(r => r.Left == t.Obid))
                {
                    r.AsSaved = Current(r.RightConfig)?.Obid ?? r.AsSaved;
                    changed.Add(r);
                }
            }
            foreach (var r in changed.Where(r => _rels.ContainsKey(r.Obid)))
            {
                a.Rel(r, RightFor(r, "AsSaved"), null, sup.TryGetValue(r.Obid, out var old) ? old : null);
            }
        }

        // keeps the vault file named like native_file
        private void SyncFileName(Obj o)
        {
            string name = Get(o.Attrs, "native_file", "");
            if (o.File != "" && name != "" && System.IO.Path.GetFileName(o.File) != name && System.IO.File.Exists(o.File))
            {
                string to = GenFile(o, name);
                System.IO.File.Move(o.File, to, true);
                o.File = to;
            }
        }

        private bool UpdateAttributes(Answer a, Session s, Obj x, (Dictionary<string, string>, Dictionary<string, string>) node)
        {
            var (attrs, info) = node;
            if (ByOther(a, s, x))
            {
                return false;
            }
            if (x.Released)
            {
                return Refuse(a, x, "FileIsAlreadyReleased", "released; revise it first");
            }
            string number = Get(attrs, "item_number", "");
            if (number != "" && !number.Equals(x.Number, StringComparison.OrdinalIgnoreCase))
            {
                if (ByNumber(x.Root, number) != null)
                {
                    return Refuse(a, x, "ItemExists", "an item numbered " + number + " exists already");
                }
                foreach (var g in Gens(x.ConfigId))
                {
                    g.Attrs["item_number"] = number;
                }
            }
            SetAttrs(x, attrs, info, false);
            SyncFileName(x);
            x.Modified = DateTime.UtcNow;
            a.Obj(x);
            return true;
        }

        #endregion

        #region Part BOM, Part CAD, dialogs, custom methods

        private Obj PartOf(Obj cad)
        {
            return _rels.Values.Where(r => ClassMatches(r.Class, "Part CAD") && r.RightConfig == cad.ConfigId)
                .Select(r => _objs[r.Left]).FirstOrDefault(IsCurrent);
        }

        private bool SyncPartBom(Answer a, Session s, Obj cad)
        {
            var part = PartOf(cad);
            if (part == null)
            {
                return Refuse(a, cad, "NoPart", "no Part is related to this CAD document");
            }
            if (ByOther(a, s, part))
            {
                return false;
            }
            var want = new Dictionary<string, (Obj Part, List<(string Name, string[] M)> Inst)>();
            foreach (var r in _rels.Values.Where(r => r.Left == cad.Obid && ClassMatches(r.Class, "/CAD Structure/Structure")))
            {
                var child = Current(r.RightConfig);
                var cp = PartOf(child);
                if (cp == null)
                {
                    a.Msg("Warning", child, "NoPart", child.Number + ": no Part is related to this CAD document");
                    continue;
                }
                if (!want.ContainsKey(cp.ConfigId))
                {
                    want[cp.ConfigId] = (cp, new List<(string Name, string[] M)>());
                }
                want[cp.ConfigId].Inst.AddRange(r.Instances);
            }
            part.Modified = DateTime.UtcNow;
            a.Obj(part);
            foreach (var r in _rels.Values.Where(r => r.Left == part.Obid && ClassMatches(r.Class, "Part BOM")).ToList())
            {
                if (want.Remove(r.RightConfig, out var w))
                {
                    r.Instances = w.Inst;
                    r.AsSaved = w.Part.Obid;
                    a.Rel(r, w.Part);
                }
                else
                {
                    _rels.Remove(r.Obid);
                    a.F.Add(new XElement("deleted", new XAttribute("kind", "r"), new XAttribute("obid", r.Obid)));
                }
            }
            foreach (var w in want.Values)
            {
                var r = AddRel("Part BOM", part, w.Part);
                r.Instances = w.Inst;
                a.Rel(r, w.Part);
            }
            return true;
        }

        private void RelateCadToPart(Answer a, Session s, List<XElement> os)
        {
            var fresh = os.Where(e => !_objs.ContainsKey(Get(ReadNode(e).Item1, "OBID", ""))).ToList();
            var made = fresh.Count > 0 ? CreateObjs(a, s, fresh) : new List<Obj>();
            if (made == null)
            {
                return;
            }
            var objs = os.Select(e => _objs.TryGetValue(Get(ReadNode(e).Item1, "OBID", ""), out var o) ? o : made[fresh.IndexOf(e)]).ToList();
            var cad = objs.FirstOrDefault(o => o.Root == "/CAD");
            var part = objs.FirstOrDefault(o => o.Root == "/Part");
            if (cad == null || part == null)
            {
                a.Fail("a CAD document and a Part are needed");
                return;
            }
            var r = _rels.Values.FirstOrDefault(x => x.Left == part.Obid && x.RightConfig == cad.ConfigId && ClassMatches(x.Class, "Part CAD"))
                ?? AddRel("Part CAD", part, cad);
            a.Rel(r, cad);
            a.Ok++;
        }

        private void Dialogs(Answer a, XElement o)
        {
            var attrs = ReadNode(o).Item1;
            string form = Get(attrs, "form", ""), key = Get(attrs, "key", ""), cls = Get(attrs, "Class", "");
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (_objs.TryGetValue(Get(attrs, "OBID", ""), out var x))
            {
                foreach (var (k, v) in ObjAttrs(x))
                {
                    values[k] = v;
                }
                cls = cls == "" ? x.Class : cls;
            }
            foreach (var kv in attrs)
            {
                values[kv.Key] = kv.Value;
            }
            bool Is(XElement d, string n, string v) => v.Equals((string)d.Attribute(n) ?? "", StringComparison.OrdinalIgnoreCase);
            var groups = _dialogs.Where(d => Is(d, "Form", form) || Is(d, "Name", form)).GroupBy(d => (string)d.Attribute("Key") ?? "")
                .OrderBy(g => g.Key.Equals(key, StringComparison.OrdinalIgnoreCase) ? 0 : 1);
            foreach (var g in groups)
            {
                var pick = g.FirstOrDefault(d => cls != "" && !Is(d, "Class", "") && ClassMatches(cls, (string)d.Attribute("Class")))
                    ?? g.FirstOrDefault(d => Is(d, "Class", "")) ?? g.First();
                var copy = new XElement(pick);
                bool own = Is(pick, "Class", "") || ClassMatches(cls, (string)pick.Attribute("Class"));
                foreach (var fa in copy.Elements("FormAttribute").Where(f => own && string.IsNullOrEmpty((string)f.Attribute("Value"))))
                {
                    fa.SetAttributeValue("Value", Get(values, (string)fa.Attribute("Name") ?? "", ""));
                }
                a.F.Add(copy);
                a.Ok++;
            }
            if (a.Ok == 0)
            {
                a.Fail("no dialog '" + form + "'", "NoDialog");
            }
        }

        private bool Custom(Answer a, Session s, Obj x, XElement method, Dictionary<string, string> attrs)
        {
            if (ByOther(a, s, x))
            {
                return false;
            }
            var saved = new Dictionary<string, string>(x.Attrs, StringComparer.OrdinalIgnoreCase);
            foreach (var set in method.Elements("set").Where(e => !ComputedAttrs.Contains((string)e.Attribute("name"))))
            {
                x.Attrs[(string)set.Attribute("name")] = Regex.Replace(set.Value, @"\{(\w+)\}", m => Get(attrs, m.Groups[1].Value, Get(x.Attrs, m.Groups[1].Value, "")));
            }
            x.Modified = DateTime.UtcNow;
            bool ok = ((string)method.Attribute("action") ?? "") switch
            {
                "promote" => Promote(a, s, x),
                "claim" => Claim(a, s, x),
                "unclaim" => Unclaim(a, s, x),
                "revise" => Revise(a, s, x),
                _ => true
            };
            if (!ok)
            {
                x.Attrs = saved;
            }
            else if (method.Attribute("action") == null)
            {
                a.Obj(x);
            }
            return ok;
        }

        #endregion
    }
}
