// Replaces the PDM Workbench server (the PWB service in front of Aras Innovator) for development and tests.
// Start: dotnet run --project stubs/PdmServer -- <url> <vault-dir> [<data-file>]; in-process: new Server().Start(..).
// Wire: the XML of the client (TELDEVIA.PDM.BL Backend); its details:
//
// DATA FILE (all parts optional; sample-data.xml):
//   <pdmData> <database name="Db"/> <user name="jdoe" password="pw" id="32 hex, optional" autonameRule="NX-#####"/>
//   <o> a/v as on the wire: Class, item_number, native_file, state, generation, locked_by (user name), any attribute,
//     PwbInfo </o>  one <o> = one generation, OBID optional; same Class root (/CAD, /Part) + item_number = same
//     item (config id); the highest generation is current. Defaults: state Preliminary, major_rev A.
//   <r> a: Class, Left, Right (OBID or item_number), <instance name="X_1" matrix="16 values row by row, row 4 =
//     translation; default identity"/> </r>  hangs on that Left generation, records that Right generation as saved.
//   <file item="100-0001" name="optional" src="path relative to the data file">or the content as text</file>
//     = the file of the newest generation (CAD item preferred).
//   <Dialog Name Key Class Form> FormAttribute/DataSourceEntry as on the wire </Dialog>
//   <method name="PwbPromoteWithComment" action="promote|claim|unclaim|revise"><set name="attr">{comment}</set></method>
//     custom method: per <o> sent, sets the attributes ({x} = a:x of the sent <o>), then the action (its rules).
//   <dialogMethod name="PwbGetDynDialog"/> name of the dyn-dialog function (this is the default). </pdmData>
//
// ANSWERS: status Failed = request error (not logged in, bad login, unknown function) or every item refused;
//   Warning = some refused; else Succeeded. Refused item: <message type="Error" obid item_number key>, not in the
//   <o>s. Keys: FileIsAlreadyLocked, FileIsAlreadyLockedByUser, FileIsAlreadyReleased, FileToLock, NotCurrent,
//   NotReleased, NotFound, ItemExists, NoItemNumber, NoClass, NoPart, NoDialog, LoginFailed, NotLoggedIn.
// <o>: OBID, Class, classification (Class less its first segment), config_id, keyed_name, generation, major_rev,
//   state, is_current, is_released (1/0), locked_by_id (user id or ""), modified_on (yyyy-MM-ddTHH:mm:ss UTC),
//   item_number, native_file, stored attributes; PwbInfo: PwbClass, CadPartNumber (CAD: native_file less extension,
//   else item_number), CadFileName (native_file when its file is on the server, else ""), PwbIsCheckedOutBy (user
//   name or ""), PwbVersion (= generation), PwbLastUpdate, PwbFileChecksum (only with a file: MD5 uppercase hex,
//   no dashes), stored PwbInfo. Those names are computed: sent values are ignored (item_number: create/update only).
// <r>: OBID, Class, classification (last segment), Left, Right, LeftIdName, RightIdName, Class1, Class2; PwbInfo:
//   PwbClass, PwbAsSavedId, PwbExpandMode (expand only), with instances CadInstanceNames, OrigCadInstanceNames
//   (= names), 16 CadMatrixRC. An answer with an <r> holds both its <o>s. Relations hang on the Left generation;
//   a new generation copies them (new OBIDs, PwbSupersedes = old relation OBID in check-in answers).
//
// FUNCTIONS (pwbRequest@session needed except getDatabases, login):
//   login: params user, password, database (empty = first) -> <session id user userId database autonameRule/>.
//   query: one <o>: Class = prefix (or * pattern), other a = * patterns on attributes/PwbInfo, case-insensitive,
//     empty ones ignored; current generations only unless a generation criterion is given.
//   expand: params expandMode (Current), relationClass (';'-list; a class matches its sub classes; leading '/'
//     ignored; default /CAD Structure/Structure), direction (LeftToRight), depth (1; -1 all). RightToLeft: Left
//     must be current (Current), newest released (Released) or have saved the node (AsSaved).
//   claim: already mine -> <o> + Information message FileIsAlreadyLockedByUser. claim/promote/revise: current
//     generation only. promote: Preliminary -> In Review -> Released. revise: new generation, major_rev + 1,
//     Preliminary, unclaimed, PwbSupersedes = old OBID. delete / deleteNewestGeneration (refused only when claimed
//     by another user): <deleted kind=o|r>, the now current generation as <o>, <filesToDelete>native_file.
//   checkOut: <o> by OBID, or Class + item_number (+ generation) -> the <o>s.
//   create: <o>s (temp OBID, Class, attributes) + <r>s (Left/Right temp keys or OBIDs; instances as PwbInfo
//     lists or <instance>). New: generation 1, claimed by the creator; CAD without native_file gets
//     <item_number>.prt; a file PUT under native_file is attached. Existing item_number (same root) -> Failed,
//     nothing created. Autoname: the run of # = first free counter, zero padded (no # = appended).
//   checkIn: <o>s by OBID (changed attributes/PwbInfo; the file PUT under native_file is attached) + <r>s: known
//     OBID -> PwbInfo lists replace the instances, <cadMatrix>/<cadProperties> merge
//     them (by OrigCadInstanceNames); unknown OBID -> new relation. Needs the claim (FileToLock /
//     FileIsAlreadyLocked). params newGeneration (true; false = in place). Structure of the
//     checked-in items records the children's current generations as saved. Answer: <o>s (PwbSupersedes) + <r>s.
//   updateAttributes: refused when claimed by another or released; item_number applies to all generations.
//   syncPartBom: <o> CAD doc -> its Part (Part CAD Left) gets one Part BOM <r> per child Part (Part CAD of the CAD
//     children) with their instances, others removed (<deleted kind="r">); child without Part -> Warning.
//   relateCadToPart: <o> CAD doc + <o> Part (unknown OBID = created as in create) -> both + the Part CAD <r>.
//   setConfig: param autonameRule -> <session/>.
//   dyn dialog: <o> form, key, Class or OBID, attributes -> one <Dialog> per Key of that Form (or Name), Class
//     matched by prefix, requested key first; empty Values of the item's own dialog filled from the item.
// FILES (no session): PUT /files/<name> = an upload, attached by create/checkIn; GET /files/<name>?obid=X = that
//   generation's file; without obid = the current generation's file of that name, else the upload; 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace PdmServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: PdmServer <url> <vault-dir> [<data-file>]");
                return;
            }
            var server = new Server();
            server.Start(args[0], args[1], args.Length > 2 ? args[2] : null);
            Console.WriteLine("PDM server replacement listening on " + args[0] + " (Ctrl+C to stop)");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, eventArgs) => { eventArgs.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
        }
    }

    public partial class Server
    {
        #region Answer

        // one answer: the <function> element, counts of done and refused items
        private class Answer
        {
            public readonly XElement Function;
            public int Handled, Refused;
            public bool Failed;
            public readonly List<string> Files = new List<string>();
            private readonly Server _server;
            private readonly HashSet<string> _seen = new HashSet<string>();

            public Answer(Server server, string name)
            {
                _server = server;
                Function = new XElement("function", new XAttribute("name", name));
            }

            public void AddObject(PdmObject item, string supersedes = null)
            {
                if (item != null && _seen.Add(item.Obid))
                {
                    Function.Add(_server.ObjectXml(item, supersedes));
                }
            }

            public void AddRelation(PdmRelation relation, PdmObject right, string mode = null, string supersedes = null)
            {
                AddObject(_server._objects[relation.Left]);
                AddObject(right);
                if (_seen.Add("r" + relation.Obid))
                {
                    Function.Add(_server.RelationXml(relation, right, mode, supersedes));
                }
            }

            public void AddMessage(string type, PdmObject item, string key, string text)
            {
                Refused += type == "Error" ? 1 : 0;
                Function.Add(new XElement("message", new XAttribute("type", type), new XAttribute("obid", item?.Obid ?? ""),
                    new XAttribute("item_number", item?.Number ?? ""), new XAttribute("key", key ?? ""), text));
            }

            public void Fail(string text, string key = "")
            {
                Failed = true;
                AddMessage("Error", null, key, text);
            }

            public XElement Done()
            {
                if (Files.Any(file => file != ""))
                {
                    Function.Add(new XElement("filesToDelete", string.Join(";", Files.Where(file => file != "").Distinct())));
                }
                string status = Failed || (Refused > 0 && Handled == 0) ? "Failed" : Refused > 0 ? "Warning" : "Succeeded";
                Function.Add(new XAttribute("status", status));
                return new XElement("pwbResponse", Function);
            }
        }

        #endregion

        #region HTTP

        private HttpListener _listener;
        private Thread _thread;
        private readonly object _lock = new object();

        public void Start(string url, string vaultDir, string dataFile)
        {
            _vault = Path.GetFullPath(vaultDir);
            Directory.CreateDirectory(_vault);
            if (!string.IsNullOrEmpty(dataFile))
            {
                LoadData(dataFile);
            }
            _listener = new HttpListener();
            _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true, Name = "PdmServer" };
            _thread.Start();
        }

        public void Stop()
        {
            _listener?.Close();
            _thread?.Join(2000);
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    lock (_lock)
                    {
                        Handle(context);
                    }
                }
                catch (Exception ex)
                {
                    Send(context, 500, Encoding.UTF8.GetBytes(ex.Message), "text/plain");
                }
            }
        }

        private static void Send(HttpListenerContext context, int status, byte[] body, string type)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            if (path.StartsWith("/files/"))
            {
                string name = Path.GetFileName(Uri.UnescapeDataString(path.Substring(7)));
                if (request.HttpMethod == "PUT")
                {
                    using (var upload = File.Create(Path.Combine(_vault, name)))
                    {
                        request.InputStream.CopyTo(upload);
                    }
                    Send(context, 200, new byte[0], "text/plain");
                    return;
                }
                string file = FileFor(name, request.QueryString["obid"]);
                Send(context, file == null ? 404 : 200, file == null ? new byte[0] : File.ReadAllBytes(file), "application/octet-stream");
                return;
            }
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            XElement answer;
            try
            {
                answer = Execute(XElement.Parse(body));
            }
            catch (System.Xml.XmlException ex)
            {
                var badRequest = new Answer(this, "unknown");
                badRequest.Fail("bad request: " + ex.Message);
                answer = badRequest.Done();
            }
            Send(context, 200, Encoding.UTF8.GetBytes(new XDocument(new XDeclaration("1.0", "utf-8", null), answer).Declaration + "\n" + answer),
                "text/xml; charset=utf-8");
        }

        private string FileFor(string name, string obid)
        {
            if (!string.IsNullOrEmpty(obid))
            {
                return _objects.TryGetValue(obid, out var item) && Path.GetFileName(item.File) == name && File.Exists(item.File) ? item.File : null;
            }
            var current = _objects.Values.Where(item => Path.GetFileName(item.File) == name && File.Exists(item.File) && IsCurrent(item))
                .OrderBy(item => item.Modified).LastOrDefault();
            string upload = Path.Combine(_vault, name);
            return current?.File ?? (File.Exists(upload) ? upload : null);
        }

        #endregion
    }
}
