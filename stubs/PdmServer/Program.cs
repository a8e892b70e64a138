// Replaces the PDM Workbench server (the PWB service in front of Aras Innovator) for development and tests.
//
// Start: dotnet run --project stubs/PdmServer -- <url> <vault-dir> [<data-file>]   (in-process: new Server().Start(...))
// Wire as WIRE.md; the details it leaves open:
//
// DATA FILE (read at start; all parts optional):
//   <pdmData>
//     <database name="InnovatorSolutions"/>
//     <user name="jdoe" password="pw" id="F00D..." autonameRule="NX-#####"/>   id optional (32 hex made); rule optional
//     <o> <a name="Class">/CAD/Mechanical/Part</a> <a name="item_number">100-0001</a> <a name="native_file">..</a>
//         <a name="state">Released</a> <a name="generation">2</a> <a name="locked_by">jdoe</a> <a name="x">..</a>
//         <a name="PwbInfo"><v name="K">V</v></a> </o>
//       One <o> = one generation; OBID optional. Same Class root (/CAD, /Part) + item_number = same item (config);
//       the highest generation is current. state defaults to Preliminary, major_rev to A, locked_by = user name.
//     <r> <a name="Class">/CAD Structure/Structure</a> <a name="Left">100-0100</a> <a name="Right">100-0001</a>
//         <instance name="BRACKET_1" matrix="1 0 0 0  0 1 0 0  0 0 1 0  100.5 0 20 1"/> </r>
//       Left/Right = OBID or item_number (newest generation); the relation hangs on that Left generation and records
//       that Right generation as "as saved". matrix: 16 values, row by row (row 4 = translation); default identity.
//     <file item="100-0001" name="100-0001.prt" src="relative/path">or the content as text / CDATA</file>
//       attaches the file to the newest generation of that item (native_file set when missing).
//     <Dialog Name=".." Key="Primary" Class="/CAD" Form="Register"> <FormAttribute .../> </Dialog>   (wire shape)
//     <method name="PwbPromoteWithComment" action="promote|claim|unclaim|revise|"> <set name="description">{comment}</set>
//       </method>  custom server method: for each <o> sent, sets the attributes ({x} = value of a:x of the sent <o>),
//       then runs the action with the rules of that function.  <dialogMethod name="PwbGetDynDialog"/> = dyn-dialog
//       function name (default PwbGetDynDialog).
//   </pdmData>
//
// ANSWERS: every answer is <pwbResponse><function name=.. status=..>. status: Failed when a request-level error
//   (not logged in, unknown function/OBID, bad login) or every item was refused; Warning when some were refused;
//   else Succeeded. Refusal: <message type="Error" obid item_number key>text</message>; keys: FileIsAlreadyLocked,
//   FileIsAlreadyLockedByUser, FileIsAlreadyReleased, FileToLock, NotLoggedIn, NotCurrent, NotReleased, ItemExists.
// <o> always carries: OBID, Class, classification (Class without its first segment), config_id, item_number,
//   keyed_name, generation, major_rev, state, is_current, is_released (1/0), locked_by_id (user id or empty),
//   modified_on (yyyy-MM-ddTHH:mm:ss UTC), native_file, + stored attributes; PwbInfo: PwbClass, CadPartNumber
//   (CAD: native_file without extension, else item_number), CadFileName (native_file if a file is on the server,
//   else empty), PwbFileChecksum (MD5 uppercase hex, no dashes; only with a file), PwbIsCheckedOutBy (user name or
//   empty), PwbVersion (= generation), PwbLastUpdate (= modified_on), + stored PwbInfo. Attributes the client
//   sends with these names are ignored (computed), except item_number/native_file.
// <r> carries: OBID, Class, classification (last class segment), Left, Right, LeftIdName, RightIdName, Class1,
//   Class2; PwbInfo: PwbClass, PwbAsSavedId, PwbExpandMode (expand answers only), and when it has instances
//   CadInstanceNames, OrigCadInstanceNames (= names) and the 16 CadMatrixRC lists. Every answer that holds an <r>
//   also holds both its <o>s. Relations belong to the Left generation; a new generation copies them (new OBIDs).
//
// FUNCTIONS (session attribute required except getDatabases/login):
//   login: params user, password, database -> <session id user userId database autonameRule/>.
//   query: one <o>: Class (prefix match), other a = patterns with * (case-insensitive, empty = ignored, names match
//     attributes and PwbInfo case-insensitively); current generations only unless a generation criterion is given.
//   expand: params expandMode (default Current), relationClass (';'-list, default /CAD Structure/Structure; a class
//     matches itself, its sub classes, leading '/' ignored), direction (default LeftToRight), depth (default 1).
//     RightToLeft: relations whose Right is the node's item; Left must be current (Current), the newest released
//     (Released), or have recorded the node as saved (AsSaved).
//   claim/unclaim/promote/revise: only the current generation (else NotCurrent). promote: Preliminary -> In Review
//     -> Released. revise: new generation, major_rev +1, state Preliminary, not claimed, PwbSupersedes = old OBID.
//   delete / deleteNewestGeneration: refused when claimed by another user; answer <deleted kind=o|r>, the previous
//     generation as <o> (newest only), <filesToDelete> native_file.
//   checkOut: <o> by OBID, or Class + item_number (newest generation; add a:generation for another) -> the <o>s.
//   create: <o>s with temp OBID ("1",..) + Class + attrs, <r>s with Left/Right = temp keys or OBIDs (+ instances as
//     PwbInfo CadInstanceNames/CadMatrixRC or <instance> elements). New items: generation 1, state Preliminary,
//     claimed by the creator; CAD docs without native_file get <item_number>.prt; a file already PUT under that
//     name is attached. Any existing item_number (same Class root) -> Failed, nothing created.
//   checkIn: <o>s with OBID (+ changed attributes/PwbInfo; native_file = the file PUT before), <r>s: existing OBID ->
//     instances replaced (PwbInfo CadInstanceNames + CadMatrixRC) or merged (<cadMatrix>/<cadProperties>, matched
//     by OrigCadInstanceNames); a:Action=delete removes it; other OBID -> new relation. Needs claimed by the user
//     (FileToLock / FileIsAlreadyLocked). param newGeneration (default true; false = in place), param unclaim
//     (default false). New generation keeps the lock, answers PwbSupersedes = old OBID on <o> and its <r>s; the
//     structure relations of every checked-in item record the children's current generations as "as saved".
//   updateAttributes: <o>s -> refused when claimed by another user or released. item_number changes all generations.
//   syncPartBom: <o> CAD doc -> its Part (Part CAD, Left) gets Part BOM relations to the Parts of its CAD children,
//     with the same instances; others removed (<deleted kind="r">). Answer: Part, child Parts, BOM <r>s.
//   relateCadToPart: <o> CAD doc + <o> Part (an <o> with unknown OBID is created as in create) -> both + Part CAD <r>.
//   setConfig: param autonameRule -> <session/>. Autoname: the run of # is a counter, zero padded, first free number.
//   dyn dialog: <o> with form, key, Class, item attributes -> the <Dialog>s whose Form (or Name) = form, one per Key,
//     Class matched by prefix, the requested key first; empty FormAttribute Values filled from the <o>/stored item.
// FILES: PUT /files/<name> stores an upload (bound to a generation by create/checkIn); GET /files/<name>?obid=X =
//   the file of that generation; without obid = the file of the current generation naming it, else the upload.
//   No session is needed for files.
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
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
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
            public readonly XElement F;
            public int Ok, Refused;
            public bool Failed;
            public readonly List<string> Files = new List<string>();
            private readonly Server _s;
            private readonly HashSet<string> _seen = new HashSet<string>();

            public Answer(Server s, string name)
            {
                _s = s;
                F = new XElement("function", new XAttribute("name", name));
            }

            public void Obj(Obj o, string supersedes = null)
            {
                if (o != null && _seen.Add(o.Obid))
                {
                    F.Add(_s.ObjXml(o, supersedes));
                }
            }

            public void Rel(Rel r, Obj right, string mode = null, string supersedes = null)
            {
                Obj(_s._objs[r.Left]);
                Obj(right);
                if (_seen.Add("r" + r.Obid))
                {
                    F.Add(_s.RelXml(r, right, mode, supersedes));
                }
            }

            public void Msg(string type, Obj o, string key, string text)
            {
                Refused += type == "Error" ? 1 : 0;
                F.Add(new XElement("message", new XAttribute("type", type), new XAttribute("obid", o?.Obid ?? ""),
                    new XAttribute("item_number", o?.Number ?? ""), new XAttribute("key", key ?? ""), text));
            }

            public void Fail(string text, string key = "")
            {
                Failed = true;
                Msg("Error", null, key, text);
            }

            public XElement Done()
            {
                if (Files.Any(f => f != ""))
                {
                    F.Add(new XElement("filesToDelete", string.Join(";", Files.Where(f => f != "").Distinct())));
                }
                string status = Failed || (Refused > 0 && Ok == 0) ? "Failed" : Refused > 0 ? "Warning" : "Succeeded";
                F.Add(new XAttribute("status", status));
                return new XElement("pwbResponse", F);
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
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    lock (_lock)
                    {
                        Handle(ctx);
                    }
                }
                catch (Exception ex)
                {
                    Send(ctx, 500, Encoding.UTF8.GetBytes(ex.Message), "text/plain");
                }
            }
        }

        private static void Send(HttpListenerContext ctx, int status, byte[] body, string type)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath;
            if (path.StartsWith("/files/"))
            {
                string name = Path.GetFileName(Uri.UnescapeDataString(path.Substring(7)));
                if (req.HttpMethod == "PUT")
                {
                    using (var f = File.Create(Path.Combine(_vault, name)))
                    {
                        req.InputStream.CopyTo(f);
                    }
                    Send(ctx, 200, new byte[0], "text/plain");
                    return;
                }
                string file = FileFor(name, req.QueryString["obid"]);
                Send(ctx, file == null ? 404 : 200, file == null ? new byte[0] : File.ReadAllBytes(file), "application/octet-stream");
                return;
            }
            string body;
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8))
            {
                body = r.ReadToEnd();
            }
            XElement answer;
            try
            {
                answer = Execute(XElement.Parse(body));
            }
            catch (System.Xml.XmlException ex)
            {
                var a = new Answer(this, "unknown");
                a.Fail("bad request: " + ex.Message);
                answer = a.Done();
            }
            Send(ctx, 200, Encoding.UTF8.GetBytes(new XDocument(new XDeclaration("1.0", "utf-8", null), answer).Declaration + "\n" + answer),
                "text/xml; charset=utf-8");
        }

        private string FileFor(string name, string obid)
        {
            if (!string.IsNullOrEmpty(obid))
            {
                return _objs.TryGetValue(obid, out var o) && Path.GetFileName(o.File) == name && File.Exists(o.File) ? o.File : null;
            }
            var cur = _objs.Values.Where(o => Path.GetFileName(o.File) == name && File.Exists(o.File) && IsCurrent(o))
                .OrderBy(o => o.Modified).LastOrDefault();
            string upload = Path.Combine(_vault, name);
            return cur?.File ?? (File.Exists(upload) ? upload : null);
        }

        #endregion
    }
}
