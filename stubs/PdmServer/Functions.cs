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
            var function = request.DescendantsAndSelf("function").FirstOrDefault() ?? new XElement("function");
            string name = (string)function.Attribute("name") ?? "";
            var answer = new Answer(this, name);
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var element in function.Elements("param"))
            {
                parameters[(string)element.Attribute("name")] = element.Value;
            }
            var objectNodes = function.Elements("o").ToList();
            var relationNodes = function.Elements("r").ToList();
            if (name == "getDatabases")
            {
                answer.Function.Add(_databases.Select(database => new XElement("database", new XAttribute("name", database))));
                return answer.Done();
            }
            if (name == "login")
            {
                Login(answer, Get(parameters, "user", ""), Get(parameters, "password", ""), Get(parameters, "database", ""));
                return answer.Done();
            }
            if (!_sessions.TryGetValue((string)request.Attribute("session") ?? "", out var session))
            {
                answer.Fail("not logged in", "NotLoggedIn");
                return answer.Done();
            }
            switch (name)
            {
                case "logout": _sessions.Remove(session.Id); break;
                case "query": Query(answer, objectNodes.FirstOrDefault() ?? new XElement("o")); break;
                case "expand": Expand(answer, parameters, objectNodes); break;
                case "claim": Each(answer, objectNodes, (item, element) => Claim(answer, session, item)); break;
                case "unclaim": Each(answer, objectNodes, (item, element) => Unclaim(answer, session, item)); break;
                case "promote": Each(answer, objectNodes, (item, element) => Promote(answer, session, item)); break;
                case "revise": Each(answer, objectNodes, (item, element) => Revise(answer, session, item)); break;
                case "delete": Each(answer, objectNodes, (item, element) => DeleteGenerations(answer, session, item, Generations(item.ConfigId).Reverse().ToList())); break;
                case "deleteNewestGeneration": Each(answer, objectNodes, (item, element) => DeleteGenerations(answer, session, item, new List<PdmObject> { Current(item.ConfigId) })); break;
                case "checkOut": Each(answer, objectNodes, (item, element) => { answer.AddObject(item); return true; }); break;
                case "create": Create(answer, session, objectNodes, relationNodes); break;
                case "checkIn": CheckIn(answer, session, parameters, objectNodes, relationNodes); break;
                case "updateAttributes": Each(answer, objectNodes, (item, element) => UpdateAttributes(answer, session, item, ReadNode(element))); break;
                case "syncPartBom": Each(answer, objectNodes, (item, element) => SyncPartBom(answer, session, item)); break;
                case "relateCadToPart": RelateCadToPart(answer, session, objectNodes); break;
                case "setConfig":
                    session.AutonameRule = Get(parameters, "autonameRule", session.AutonameRule);
                    answer.Function.Add(SessionXml(session));
                    break;
                default:
                    if (name == _dialogMethod)
                    {
                        Dialogs(answer, objectNodes.FirstOrDefault() ?? new XElement("o"));
                    }
                    else if (_methods.TryGetValue(name, out var method))
                    {
                        Each(answer, objectNodes, (item, element) => Custom(answer, session, item, method, ReadNode(element).Item1));
                    }
                    else
                    {
                        answer.Fail("unknown function '" + name + "'");
                    }
                    break;
            }
            return answer.Done();
        }

        private void Each(Answer answer, List<XElement> objectNodes, Func<PdmObject, XElement, bool> operation)
        {
            foreach (var element in objectNodes)
            {
                var item = Resolve(answer, element);
                if (item != null && operation(item, element))
                {
                    answer.Handled++;
                }
            }
        }

        // by OBID, or by Class root + item_number (+ generation)
        private PdmObject Resolve(Answer answer, XElement element)
        {
            var attributes = ReadNode(element).Item1;
            string id = Get(attributes, "OBID", "");
            var item = id != "" ? (_objects.TryGetValue(id, out var found) ? found : null)
                : ByNumber(RootOf(Get(attributes, "Class", "")), Get(attributes, "item_number", ""), Get(attributes, "generation", null));
            if (item == null)
            {
                answer.AddMessage("Error", null, "NotFound", "item '" + (id != "" ? id : Get(attributes, "item_number", "")) + "' not found");
            }
            return item;
        }

        private static bool Refuse(Answer answer, PdmObject item, string key, string text)
        {
            answer.AddMessage("Error", item, key, item.Number + ": " + text);
            return false;
        }

        // refuses an item claimed by another user
        private static bool ClaimedByOther(Answer answer, Session session, PdmObject item)
        {
            return item.LockedBy != "" && item.LockedBy != session.User.Name && !Refuse(answer, item, "FileIsAlreadyLocked", "claimed by " + item.LockedBy);
        }

        private static XElement SessionXml(Session session)
        {
            return new XElement("session", new XAttribute("id", session.Id), new XAttribute("user", session.User.Name), new XAttribute("userId", session.User.Id),
                new XAttribute("database", session.Database), new XAttribute("autonameRule", session.AutonameRule ?? ""));
        }

        #endregion

        #region Login, query, expand

        private void Login(Answer answer, string user, string password, string database)
        {
            var account = _users.FirstOrDefault(candidate => candidate.Name == user && candidate.Password == password);
            if (account == null)
            {
                answer.Fail("wrong user name or password", "LoginFailed");
                return;
            }
            database = database == "" ? _databases.FirstOrDefault() ?? "" : database;
            if (!_databases.Contains(database))
            {
                answer.Fail("unknown database '" + database + "'", "LoginFailed");
                return;
            }
            var session = new Session { Id = NewId(), User = account, Database = database, AutonameRule = account.AutonameRule };
            _sessions[session.Id] = session;
            answer.Function.Add(SessionXml(session));
        }

        private static bool Like(string value, string pattern)
        {
            return Regex.IsMatch(value ?? "", "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private void Query(Answer answer, XElement criteria)
        {
            var conditions = ReadNode(criteria).Item1.Where(entry => !string.IsNullOrEmpty(entry.Value)).ToList();
            string className = conditions.FirstOrDefault(entry => entry.Key.Equals("Class", StringComparison.OrdinalIgnoreCase)).Value;
            bool allGenerations = conditions.Any(entry => entry.Key.Equals("generation", StringComparison.OrdinalIgnoreCase));
            foreach (var item in _objects.Values.OrderBy(item => item.Number).ThenBy(item => item.Generation).ToList())
            {
                if ((!allGenerations && !IsCurrent(item)) || (className != null && !(className.Contains('*') ? Like(item.Class, className) : ClassMatches(item.Class, className))))
                {
                    continue;
                }
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (name, value) in ObjectAttributes(item).Concat(ObjectInfo(item)))
                {
                    values.TryAdd(name, value);
                }
                if (conditions.Where(entry => !entry.Key.Equals("Class", StringComparison.OrdinalIgnoreCase)).All(entry => Like(Get(values, entry.Key, ""), entry.Value)))
                {
                    answer.AddObject(item);
                }
            }
        }

        private void Expand(Answer answer, Dictionary<string, string> parameters, List<XElement> objectNodes)
        {
            string mode = Get(parameters, "expandMode", "Current");
            mode = new[] { "Current", "AsSaved", "Released" }.FirstOrDefault(known => known.Equals(mode, StringComparison.OrdinalIgnoreCase)) ?? "Current";
            var classes = Get(parameters, "relationClass", "/CAD Structure/Structure").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            bool leftToRight = !Get(parameters, "direction", "LeftToRight").Equals("RightToLeft", StringComparison.OrdinalIgnoreCase);
            int depth = int.TryParse(Get(parameters, "depth", "1"), out int parsedDepth) ? parsedDepth : 1;
            var seen = new HashSet<string>();
            foreach (var element in objectNodes)
            {
                var item = Resolve(answer, element);
                if (item != null)
                {
                    ExpandNode(answer, item, mode, classes, leftToRight, depth, seen);
                    answer.Handled++;
                }
            }
        }

        private PdmObject RightFor(PdmRelation relation, string mode)
        {
            if (mode == "AsSaved" && relation.AsSaved != null && _objects.TryGetValue(relation.AsSaved, out var saved))
            {
                return saved;
            }
            return mode == "Released" ? NewestReleased(relation.RightConfig) : Current(relation.RightConfig);
        }

        private void ExpandNode(Answer answer, PdmObject node, string mode, string[] classes, bool leftToRight, int depth, HashSet<string> seen)
        {
            answer.AddObject(node);
            if (depth == 0 || !seen.Add(node.Obid))
            {
                return;
            }
            foreach (var relation in _relations.Values.Where(relation => classes.Any(className => ClassMatches(relation.Class, className))).ToList())
            {
                PdmObject other;
                if (leftToRight)
                {
                    other = relation.Left == node.Obid ? RightFor(relation, mode) : null;
                }
                else
                {
                    var left = relation.RightConfig == node.ConfigId ? _objects[relation.Left] : null;
                    bool ok = left != null && (mode == "Current" ? IsCurrent(left) : mode == "Released" ? left == NewestReleased(left.ConfigId) : relation.AsSaved == node.Obid);
                    other = ok ? left : null;
                }
                if (other != null)
                {
                    answer.AddRelation(relation, leftToRight ? other : node, mode);
                    ExpandNode(answer, other, mode, classes, leftToRight, depth - 1, seen);
                }
            }
        }

        #endregion

        #region Claim, unclaim, promote, revise, delete

        private bool CheckCurrent(Answer answer, PdmObject item)
        {
            return IsCurrent(item) || Refuse(answer, item, "NotCurrent", "generation " + item.Generation + " is not the current generation");
        }

        private bool Claim(Answer answer, Session session, PdmObject item)
        {
            if (!CheckCurrent(answer, item))
            {
                return false;
            }
            if (item.LockedBy == session.User.Name)
            {
                answer.AddMessage("Information", item, "FileIsAlreadyLockedByUser", item.Number + ": already claimed by you");
            }
            else if (item.LockedBy != "")
            {
                return Refuse(answer, item, "FileIsAlreadyLocked", "claimed by " + item.LockedBy);
            }
            else if (item.Released)
            {
                return Refuse(answer, item, "FileIsAlreadyReleased", "released; revise it first");
            }
            item.LockedBy = session.User.Name;
            answer.AddObject(item);
            return true;
        }

        private bool Unclaim(Answer answer, Session session, PdmObject item)
        {
            if (ClaimedByOther(answer, session, item))
            {
                return false;
            }
            item.LockedBy = "";
            answer.AddObject(item);
            return true;
        }

        private bool Promote(Answer answer, Session session, PdmObject item)
        {
            if (!CheckCurrent(answer, item))
            {
                return false;
            }
            if (item.LockedBy != "")
            {
                return Refuse(answer, item, item.LockedBy == session.User.Name ? "FileIsAlreadyLockedByUser" : "FileIsAlreadyLocked", "claimed by " + item.LockedBy + "; unclaim it first");
            }
            if (item.Released)
            {
                return Refuse(answer, item, "FileIsAlreadyReleased", "already released");
            }
            item.State = States[Math.Min(Array.IndexOf(States, item.State) + 1, 2)];
            item.Modified = DateTime.UtcNow;
            answer.AddObject(item);
            return true;
        }

        private bool Revise(Answer answer, Session session, PdmObject item)
        {
            if (!CheckCurrent(answer, item))
            {
                return false;
            }
            if (!item.Released)
            {
                return Refuse(answer, item, "NotReleased", "only a released item can be revised");
            }
            answer.AddObject(NewGeneration(item, true, new Dictionary<string, PdmRelation>()), item.Obid);
            return true;
        }

        private bool DeleteGenerations(Answer answer, Session session, PdmObject item, List<PdmObject> generations)
        {
            var current = Current(item.ConfigId);
            if (ClaimedByOther(answer, session, current))
            {
                return false;
            }
            foreach (var generation in generations)
            {
                foreach (var relationObid in RemoveGeneration(generation))
                {
                    answer.Function.Add(new XElement("deleted", new XAttribute("kind", "r"), new XAttribute("obid", relationObid)));
                }
                answer.Function.Add(new XElement("deleted", new XAttribute("kind", "o"), new XAttribute("obid", generation.Obid)));
                answer.Files.Add(Get(generation.Attributes, "native_file", ""));
            }
            answer.AddObject(Current(item.ConfigId));
            return true;
        }

        #endregion

        #region Create, check-in, attributes

        // creates the objects of <o>s (temporary OBIDs); all or none: null when one is refused
        private List<PdmObject> CreateObjects(Answer answer, Session session, List<XElement> objectNodes)
        {
            var list = new List<PdmObject>();
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int refused = answer.Refused;
            foreach (var element in objectNodes)
            {
                var (attributes, info) = ReadNode(element);
                var item = new PdmObject { Obid = Get(attributes, "OBID", ""), Class = Get(attributes, "Class", ""), ConfigId = NewId(), LockedBy = session.User.Name };
                SetAttributes(item, attributes, info, true);
                if (item.Class == "")
                {
                    Refuse(answer, item, "NoClass", "no Class given");
                    continue;
                }
                if (item.Number == "")
                {
                    if (string.IsNullOrEmpty(session.AutonameRule))
                    {
                        Refuse(answer, item, "NoItemNumber", "no item number and no autoname rule");
                        continue;
                    }
                    item.Attributes["item_number"] = Autoname(session.AutonameRule, item.Root, taken);
                }
                else if (ByNumber(item.Root, item.Number) != null || taken.Contains(item.Root + "|" + item.Number))
                {
                    Refuse(answer, item, "ItemExists", "an item with this number exists already");
                    continue;
                }
                taken.Add(item.Root + "|" + item.Number);
                if (item.Root == "/CAD" && Get(item.Attributes, "native_file", "") == "")
                {
                    item.Attributes["native_file"] = item.Number + ".prt";
                }
                list.Add(item);
            }
            if (answer.Refused > refused)
            {
                answer.Failed = true;
                return null;
            }
            foreach (var item in list)
            {
                string key = item.Obid;
                item.Obid = NewId();
                _objects[item.Obid] = item;
                BindUpload(item);
                answer.AddObject(item, key == "" ? null : key);
            }
            return list;
        }

        private void Create(Answer answer, Session session, List<XElement> objectNodes, List<XElement> relationNodes)
        {
            var made = CreateObjects(answer, session, objectNodes);
            if (made == null)
            {
                return;
            }
            answer.Handled += made.Count;
            var keys = new Dictionary<string, PdmObject>();
            for (int i = 0; i < objectNodes.Count; i++)
            {
                keys[Get(ReadNode(objectNodes[i]).Item1, "OBID", made[i].Obid)] = made[i];
            }
            foreach (var element in relationNodes)
            {
                var (attributes, info) = ReadNode(element);
                PdmObject ByKey(string reference) => keys.TryGetValue(reference, out var item) ? item : _objects.TryGetValue(reference, out item) ? item : null;
                var left = ByKey(Get(attributes, "Left", ""));
                var right = ByKey(Get(attributes, "Right", ""));
                if (left == null || right == null)
                {
                    answer.AddMessage("Error", null, "NotFound", "relation with unknown Left/Right");
                    continue;
                }
                var relation = CreateRelation(Get(attributes, "Class", "/CAD Structure/Structure"), left, right);
                SetRelationData(relation, element, attributes, info);
                string key = Get(attributes, "OBID", "");
                answer.AddRelation(relation, right, null, key == "" ? null : key);
                answer.Handled++;
            }
        }

        private void CheckIn(Answer answer, Session session, Dictionary<string, string> parameters, List<XElement> objectNodes, List<XElement> relationNodes)
        {
            bool newGeneration = Get(parameters, "newGeneration", "true") != "false";
            var done = new Dictionary<string, PdmObject>();
            var superseded = new Dictionary<string, string>();
            var relationMap = new Dictionary<string, PdmRelation>();
            foreach (var element in objectNodes)
            {
                var item = Resolve(answer, element);
                if (item == null || !CheckCurrent(answer, item))
                {
                    continue;
                }
                if (item.LockedBy != session.User.Name)
                {
                    Refuse(answer, item, item.LockedBy == "" ? "FileToLock" : "FileIsAlreadyLocked", item.LockedBy == "" ? "claim it first" : "claimed by " + item.LockedBy);
                    continue;
                }
                var (attributes, info) = ReadNode(element);
                var target = newGeneration ? NewGeneration(item, false, relationMap) : item;
                SetAttributes(target, attributes, info, false);
                SyncFileName(target);
                BindUpload(target);
                target.Modified = DateTime.UtcNow;
                target.LockedBy = session.User.Name;
                done[item.Obid] = target;
                if (newGeneration)
                {
                    superseded[target.Obid] = item.Obid;
                }
                answer.Handled++;
            }
            var changed = new List<PdmRelation>();
            foreach (var element in relationNodes)
            {
                var (attributes, info) = ReadNode(element);
                string id = Get(attributes, "OBID", "");
                var relation = relationMap.TryGetValue(id, out var found) ? found : _relations.TryGetValue(id, out found) ? found : null;
                var left = relation != null ? _objects[relation.Left] : Find(Get(attributes, "Left", ""), null);
                left = left != null && done.TryGetValue(left.Obid, out var target) ? target : left;
                var right = relation != null ? RightFor(relation, "Current") : Find(Get(attributes, "Right", ""), null);
                if (left == null || right == null)
                {
                    answer.AddMessage("Error", null, "NotFound", "relation '" + id + "' with unknown Left/Right");
                    continue;
                }
                if (left.LockedBy != session.User.Name && !done.ContainsValue(left))
                {
                    Refuse(answer, left, "FileToLock", "claim it first to change its relations");
                    continue;
                }
                if (relation == null)
                {
                    relation = CreateRelation(Get(attributes, "Class", "/CAD Structure/Structure"), left, right);
                    if (id != "")
                    {
                        superseded[relation.Obid] = id;
                    }
                }
                SetRelationData(relation, element, attributes, info);
                changed.Add(relation);
            }
            foreach (var entry in relationMap)
            {
                superseded[entry.Value.Obid] = entry.Key;
            }
            foreach (var target in done.Values)
            {
                answer.AddObject(target, superseded.TryGetValue(target.Obid, out var old) ? old : null);
                foreach (var relation in _relations.Values.Where(relation => relation.Left == target.Obid))
                {
                    relation.AsSaved = Current(relation.RightConfig)?.Obid ?? relation.AsSaved;
                    changed.Add(relation);
                }
            }
            foreach (var relation in changed.Where(relation => _relations.ContainsKey(relation.Obid)))
            {
                answer.AddRelation(relation, RightFor(relation, "AsSaved"), null, superseded.TryGetValue(relation.Obid, out var old) ? old : null);
            }
        }

        // keeps the vault file named like native_file
        private void SyncFileName(PdmObject item)
        {
            string name = Get(item.Attributes, "native_file", "");
            if (item.File != "" && name != "" && System.IO.Path.GetFileName(item.File) != name && System.IO.File.Exists(item.File))
            {
                string to = GenerationFile(item, name);
                System.IO.File.Move(item.File, to, true);
                item.File = to;
            }
        }

        private bool UpdateAttributes(Answer answer, Session session, PdmObject item, (Dictionary<string, string>, Dictionary<string, string>) node)
        {
            var (attributes, info) = node;
            if (ClaimedByOther(answer, session, item))
            {
                return false;
            }
            if (item.Released)
            {
                return Refuse(answer, item, "FileIsAlreadyReleased", "released; revise it first");
            }
            string number = Get(attributes, "item_number", "");
            if (number != "" && !number.Equals(item.Number, StringComparison.OrdinalIgnoreCase))
            {
                if (ByNumber(item.Root, number) != null)
                {
                    return Refuse(answer, item, "ItemExists", "an item numbered " + number + " exists already");
                }
                foreach (var generation in Generations(item.ConfigId))
                {
                    generation.Attributes["item_number"] = number;
                }
            }
            SetAttributes(item, attributes, info, false);
            SyncFileName(item);
            item.Modified = DateTime.UtcNow;
            answer.AddObject(item);
            return true;
        }

        #endregion

        #region Part BOM, Part CAD, dialogs, custom methods

        private PdmObject PartOf(PdmObject cad)
        {
            return _relations.Values.Where(relation => ClassMatches(relation.Class, "Part CAD") && relation.RightConfig == cad.ConfigId)
                .Select(relation => _objects[relation.Left]).FirstOrDefault(IsCurrent);
        }

        private bool SyncPartBom(Answer answer, Session session, PdmObject cad)
        {
            var part = PartOf(cad);
            if (part == null)
            {
                return Refuse(answer, cad, "NoPart", "no Part is related to this CAD document");
            }
            if (ClaimedByOther(answer, session, part))
            {
                return false;
            }
            var want = new Dictionary<string, (PdmObject Part, List<(string Name, string[] Matrix)> Instances)>();
            foreach (var relation in _relations.Values.Where(relation => relation.Left == cad.Obid && ClassMatches(relation.Class, "/CAD Structure/Structure")))
            {
                var child = Current(relation.RightConfig);
                var childPart = PartOf(child);
                if (childPart == null)
                {
                    answer.AddMessage("Warning", child, "NoPart", child.Number + ": no Part is related to this CAD document");
                    continue;
                }
                if (!want.ContainsKey(childPart.ConfigId))
                {
                    want[childPart.ConfigId] = (childPart, new List<(string Name, string[] Matrix)>());
                }
                want[childPart.ConfigId].Instances.AddRange(relation.Instances);
            }
            part.Modified = DateTime.UtcNow;
            answer.AddObject(part);
            foreach (var relation in _relations.Values.Where(relation => relation.Left == part.Obid && ClassMatches(relation.Class, "Part BOM")).ToList())
            {
                if (want.Remove(relation.RightConfig, out var wanted))
                {
                    relation.Instances = wanted.Instances;
                    relation.AsSaved = wanted.Part.Obid;
                    answer.AddRelation(relation, wanted.Part);
                }
                else
                {
                    _relations.Remove(relation.Obid);
                    answer.Function.Add(new XElement("deleted", new XAttribute("kind", "r"), new XAttribute("obid", relation.Obid)));
                }
            }
            foreach (var wanted in want.Values)
            {
                var relation = CreateRelation("Part BOM", part, wanted.Part);
                relation.Instances = wanted.Instances;
                answer.AddRelation(relation, wanted.Part);
            }
            return true;
        }

        private void RelateCadToPart(Answer answer, Session session, List<XElement> objectNodes)
        {
            var fresh = objectNodes.Where(element => !_objects.ContainsKey(Get(ReadNode(element).Item1, "OBID", ""))).ToList();
            var made = fresh.Count > 0 ? CreateObjects(answer, session, fresh) : new List<PdmObject>();
            if (made == null)
            {
                return;
            }
            var resolved = objectNodes.Select(element => _objects.TryGetValue(Get(ReadNode(element).Item1, "OBID", ""), out var item) ? item : made[fresh.IndexOf(element)]).ToList();
            var cad = resolved.FirstOrDefault(item => item.Root == "/CAD");
            var part = resolved.FirstOrDefault(item => item.Root == "/Part");
            if (cad == null || part == null)
            {
                answer.Fail("a CAD document and a Part are needed");
                return;
            }
            var relation = _relations.Values.FirstOrDefault(existing => existing.Left == part.Obid && existing.RightConfig == cad.ConfigId && ClassMatches(existing.Class, "Part CAD"))
                ?? CreateRelation("Part CAD", part, cad);
            answer.AddRelation(relation, cad);
            answer.Handled++;
        }

        private void Dialogs(Answer answer, XElement objectNode)
        {
            var attributes = ReadNode(objectNode).Item1;
            string form = Get(attributes, "form", ""), key = Get(attributes, "key", ""), className = Get(attributes, "Class", "");
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (_objects.TryGetValue(Get(attributes, "OBID", ""), out var item))
            {
                foreach (var (name, value) in ObjectAttributes(item))
                {
                    values[name] = value;
                }
                className = className == "" ? item.Class : className;
            }
            foreach (var entry in attributes)
            {
                values[entry.Key] = entry.Value;
            }
            bool AttributeIs(XElement dialog, string attributeName, string value) => value.Equals((string)dialog.Attribute(attributeName) ?? "", StringComparison.OrdinalIgnoreCase);
            var groups = _dialogs.Where(dialog => AttributeIs(dialog, "Form", form) || AttributeIs(dialog, "Name", form)).GroupBy(dialog => (string)dialog.Attribute("Key") ?? "")
                .OrderBy(group => group.Key.Equals(key, StringComparison.OrdinalIgnoreCase) ? 0 : 1);
            foreach (var group in groups)
            {
                var pick = group.FirstOrDefault(dialog => className != "" && !AttributeIs(dialog, "Class", "") && ClassMatches(className, (string)dialog.Attribute("Class")))
                    ?? group.FirstOrDefault(dialog => AttributeIs(dialog, "Class", "")) ?? group.First();
                var copy = new XElement(pick);
                bool own = AttributeIs(pick, "Class", "") || ClassMatches(className, (string)pick.Attribute("Class"));
                foreach (var formAttribute in copy.Elements("FormAttribute").Where(attribute => own && string.IsNullOrEmpty((string)attribute.Attribute("Value"))))
                {
                    formAttribute.SetAttributeValue("Value", Get(values, (string)formAttribute.Attribute("Name") ?? "", ""));
                }
                answer.Function.Add(copy);
                answer.Handled++;
            }
            if (answer.Handled == 0)
            {
                answer.Fail("no dialog '" + form + "'", "NoDialog");
            }
        }

        private bool Custom(Answer answer, Session session, PdmObject item, XElement method, Dictionary<string, string> attributes)
        {
            if (ClaimedByOther(answer, session, item))
            {
                return false;
            }
            var saved = new Dictionary<string, string>(item.Attributes, StringComparer.OrdinalIgnoreCase);
            foreach (var set in method.Elements("set").Where(setElement => !ComputedAttributes.Contains((string)setElement.Attribute("name"))))
            {
                item.Attributes[(string)set.Attribute("name")] = Regex.Replace(set.Value, @"\{(\w+)\}", match => Get(attributes, match.Groups[1].Value, Get(item.Attributes, match.Groups[1].Value, "")));
            }
            item.Modified = DateTime.UtcNow;
            bool ok = ((string)method.Attribute("action") ?? "") switch
            {
                "promote" => Promote(answer, session, item),
                "claim" => Claim(answer, session, item),
                "unclaim" => Unclaim(answer, session, item),
                "revise" => Revise(answer, session, item),
                _ => true
            };
            if (!ok)
            {
                item.Attributes = saved;
            }
            else if (method.Attribute("action") == null)
            {
                answer.AddObject(item);
            }
            return ok;
        }

        #endregion
    }
}
