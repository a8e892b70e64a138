/*
 * Sends requests to a PDM server over HTTP and turns its XML answers into Response objects.
 * Execute wraps a function name, its parameters and any content in a pwbRequest document, adds the
 * session id once login has set one, posts it to the configured server URL and reads the first
 * function element of the answer. That element is kept in LastAnswer so that callers can read
 * parts of the answer the Response does not carry. Objects and relations in the answer are merged
 * into the shared PDM graph before they are wrapped as items and as relations sorted by class.
 * DownloadFile and UploadFile move native files through the server's files/ path, and every
 * request goes through Send, which turns transport errors and non-success statuses into
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.DataStore.CacheImpl;

namespace TELDEVIA.PDM.BL
{
    /// <summary>
    /// Connection to the PDM server: one XML request per call, answers merged into the PDM graph.
    /// </summary>
    public class Backend
    {
        #region singleton
        /// <summary>
        /// Created on the first read of Instance and reused after that.
        /// </summary>
        private static Backend instance;
        /// <summary>
        /// One static HttpClient serves every request of every caller.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public static Backend Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Backend();
                }
                return instance;
            }
        }

        /// <summary>
        /// Set from the session element of the login answer and reset to null at login start and at
        /// logout. While it is null or empty, requests go out without a session attribute.
        /// </summary>
        public string SessionId { get; internal set; }

        /// <summary>
        /// The function element of the latest answer. It is null while a call is running and after
        /// a call that failed before its answer was read.
        /// </summary>
        public XElement LastAnswer { get; private set; }
        #endregion

        #region server calls
        /// <summary>
        /// Posts one function call and returns its parsed answer. It throws ExceptionServerError
        /// when the server reports Failed or answers with a non-success HTTP status, and
        /// ExceptionClientError when no server is configured or the server is unreachable.
        /// </summary>
        public Response Execute(string function, IEnumerable<XElement> content, params (string Name, string Value)[] parameters)
        {
            Message.Log("Backend.Execute -> " + function);
            // Cleared first, so a call that fails in transport leaves no earlier answer behind for
            // callers to read.
            LastAnswer = null;
            // For example, Execute("login", null, ("user", "u")) builds pwbRequest > function
            // name="login" > param name="user" with text u. A null content list adds nothing to
            // the function element.
            XElement request = new XElement("pwbRequest",
                new XElement("function", new XAttribute("name", function),
                    parameters.Select(p => new XElement("param", new XAttribute("name", p.Name), p.Value)),
                    content));
            if (!String.IsNullOrEmpty(SessionId))
            {
                request.SetAttributeValue("session", SessionId);
            }

            XElement answer;
            using (HttpResponseMessage httpResponse = Send(HttpMethod.Post, ServerUrl(), new StringContent(request.ToString(), Encoding.UTF8, "application/xml")))
            {
                answer = XElement.Load(httpResponse.Content.ReadAsStream());
            }
            // First throws when the answer contains no function element.
            XElement functionElem = answer.Descendants("function").First();
            LastAnswer = functionElem;

            Response response = new Response();
            response.Function = (string)functionElem.Attribute("name");
            // A missing status attribute counts as Succeeded. Enum.Parse throws for a status name
            // that the enum does not define.
            response.Status = (Response.PDMResponseStatus)Enum.Parse(typeof(Response.PDMResponseStatus), (string)functionElem.Attribute("status") ?? "Succeeded");
            foreach (XElement msg in functionElem.Elements("message"))
            {
                // A message without a type attribute is read as Information.
                response.PdmMessages.Add(new PdmMessage((PdmMessage.PdmMessageType)Enum.Parse(typeof(PdmMessage.PdmMessageType), (string)msg.Attribute("type") ?? "Information"), msg.Value));
            }
            // LastAnswer is already set at this point, so the failed answer stays readable after
            // the throw. The graph is not updated for a failed call.
            if (response.Status == Response.PDMResponseStatus.Failed)
            {
                Message.LogError("Backend.Execute -> " + function + " failed: " + response.GetPDMMessagesAsString());
                // The exception text is the messages joined by line breaks, or "<function> failed"
                // when the server sent no message.
                throw new ExceptionServerError(response.PdmMessages.Count > 0 ? String.Join(Environment.NewLine, response.PdmMessages.Select(m => m.Content)) : function + " failed");
            }

            // The graph is updated before the Item and Relation wrappers are built from the same
            // elements. A relation whose CorrespondingPdmRelation is still null is left out of
            // every list.
            if (functionElem.Elements("o").Any() || functionElem.Elements("r").Any())
            {
                PdmGraphFactory.GetPdmGraph().UpdateFromResponseXml(answer, response.NewPdmObjects, response.NewPdmRelations);
            }
            foreach (XElement o in functionElem.Elements("o"))
            {
                response.Items.Add(new Item(o));
            }
            foreach (XElement r in functionElem.Elements("r"))
            {
                Relation relation = new Relation(r);
                if (relation.CorrespondingPdmRelation == null)
                {
                    continue;
                }
                // Relations are sorted by the ending of their Class value. For example, "/CAD
                // Structure/Family" goes to FamilyRelations, "/CAD Structure/Reference" to
                // WaveLinkRelations, and "/CAD Structure/Structure" falls through to Relations.
                string relationClass = ValueOfA(r, "Class");
                if (relationClass.EndsWith("Part CAD"))
                {
                    response.PartRelations.Add(relation);
                }
                else if (relationClass.EndsWith("Part BOM"))
                {
                    response.PartBomRelations.Add(relation);
                }
                else if (relationClass.EndsWith("Family"))
                {
                    response.FamilyRelations.Add(relation);
                }
                else if (relationClass.EndsWith("Reference"))
                {
                    response.WaveLinkRelations.Add(relation);
                }
                else
                {
                    response.Relations.Add(relation);
                }
            }
            // Each Dialog element becomes a Dialog that carries its FormAttribute children in
            // document order.
            foreach (XElement dialogElem in functionElem.Elements("Dialog"))
            {
                Dialog dialog = new Dialog() { Name = (string)dialogElem.Attribute("Name"), Key = (string)dialogElem.Attribute("Key"), Class = (string)dialogElem.Attribute("Class"), Form = (string)dialogElem.Attribute("Form") };
                dialog.FormAttributes.AddRange(dialogElem.Elements("FormAttribute").Select(fa => new FormAttribute(fa)));
                response.Dialogs.Add(dialog);
            }
            // This is the text of the filesToDelete element, or null when the answer has none.
            response.FilesToDelete = (string)functionElem.Element("filesToDelete");
            // A deleted element with kind "r" lists a relation. Any other kind, or a missing one,
            // is taken as an item.
            foreach (XElement deleted in functionElem.Elements("deleted"))
            {
                ((string)deleted.Attribute("kind") == "r" ? response.RelationObidsToDelete : response.ItemObidsToDelete).Add((string)deleted.Attribute("obid"));
            }
            Message.Log("Backend.Execute -> " + function + ": " + response.Status + ", " + response.Items.Count + " items");
            return response;
        }

        /// <summary>
        /// Writes every PDM attribute of the item as an a element, then one a element named PwbInfo
        /// with a v child for each PwbInfo entry. This is the object shape the create, checkIn and
        /// dialog requests send.
        /// </summary>
        public static XElement ToXml(Item item)
        {
            XElement o = new XElement("o");
            foreach (KeyValuePair<string, string> attr in item.PDMAttributes)
            {
                o.Add(NewA(attr.Key, attr.Value));
            }
            o.Add(new XElement("a", new XAttribute("name", "PwbInfo"),
                item.PwbInfo.Select(v => new XElement("v", new XAttribute("name", v.Key), v.Value))));
            return o;
        }

        public void DownloadFile(string fileName, string obid, string targetPath)
        {
            Message.Log("Backend.DownloadFile -> '" + fileName + "' to '" + targetPath + "'");
            // For example, file name "a b.prt" with obid 42 gives files/a%20b.prt?obid=42 under
            // the server URL. With no obid, the query part is left off.
            string url = ServerUrl() + "files/" + Uri.EscapeDataString(fileName) + (String.IsNullOrEmpty(obid) ? "" : "?obid=" + obid);
            // The request is sent before the target file is created, so a refused download leaves
            // no file at targetPath. An existing file at that path is overwritten.
            using (HttpResponseMessage httpResponse = Send(HttpMethod.Get, url, null))
            using (FileStream file = File.Create(targetPath))
            {
                httpResponse.Content.ReadAsStream().CopyTo(file);
            }
        }

        public void UploadFile(string localPath, string fileName)
        {
            Message.Log("Backend.UploadFile -> '" + localPath + "' as '" + fileName + "'");
            // The response is only disposed here. Send has already thrown on a non-success status,
            // so reaching the end of this block means the server accepted the upload.
            using (FileStream file = File.OpenRead(localPath))
            using (Send(HttpMethod.Put, ServerUrl() + "files/" + Uri.EscapeDataString(fileName), new StreamContent(file)))
            {
            }
        }

        private static string ServerUrl()
        {
            string url = Settings.Instance.Server;
            if (String.IsNullOrEmpty(url))
            {
                throw new ExceptionClientError("no PDM server configured (PWB_SOAP_TARGET_URL)");
            }
            // The trailing slash makes "files/" and later paths join the server address as path
            // segments.
            return url.EndsWith("/") ? url : url + "/";
        }

        /// <summary>
        /// Sends synchronously and hands the open response to the caller, who must dispose it.
        /// </summary>
        private static HttpResponseMessage Send(HttpMethod method, string url, HttpContent content)
        {
            HttpResponseMessage httpResponse;
            try
            {
                httpResponse = client.Send(new HttpRequestMessage(method, url) { Content = content });
            }
            catch (HttpRequestException ex)
            {
                Message.LogError("Backend.Send -> " + url + ": " + ex.Message);
                throw new ExceptionClientError("PDM server " + url + " is not reachable: " + ex.Message);
            }
            if (!httpResponse.IsSuccessStatusCode)
            {
                // On a non-success status the response is disposed here, because the caller never
                // receives it.
                httpResponse.Dispose();
                throw new ExceptionServerError(method + " " + url + ": " + (int)httpResponse.StatusCode + " " + httpResponse.ReasonPhrase);
            }
            return httpResponse;
        }
        #endregion

        #region queries
        /// <summary>
        /// Reads the database list from the raw answer's database elements and stores it in
        /// Settings. It works before login, as no session id is required.
        /// </summary>
        public static void GetDatabases()
        {
            Message.Log("Backend.GetDatabases -> " + Settings.Instance.Server);
            Instance.Execute("getDatabases", null);
            DataSource databases = new DataSource(null) { Name = "Databases" };
            foreach (XElement db in Instance.LastAnswer.Elements("database"))
            {
                databases.Entries.Add(new DataSourceEntry() { Name = (string)db.Attribute("name"), DisplayName = (string)db.Attribute("name") });
            }
            Settings.Instance.Databases = databases;
        }

        // the load dialog downloads LOADED items, asks for WSOUTDATED/NXDATAMISSING, refuses WSAHEAD and opens FAILED ones as they are
        private static readonly Dictionary<DownloadStatus, DownloadStatus> workspaceStatus = new Dictionary<DownloadStatus, DownloadStatus>()
        {
            { DownloadStatus.Download, DownloadStatus.LOADED },
            { DownloadStatus.DownloadAfterUserDecision, DownloadStatus.WSOUTDATED },
            { DownloadStatus.WrongApplication, DownloadStatus.NXDATAMISSING },
            { DownloadStatus.Downloaded, DownloadStatus.FAILED },
            { DownloadStatus.DownloadNotPossible, DownloadStatus.WSAHEAD }
        };

        /// <summary>
        /// Sends the criteria item as a query object. OBID and empty attributes are left out, so
        /// only filled-in values are sent.
        /// </summary>
        public List<Item> DoFindItems(Item criteria)
        {
            Message.Log("Backend.DoFindItems -> " + criteria.Class);
            XElement o = new XElement("o", criteria.PDMAttributes
                .Where(attr => attr.Key != "OBID" && !String.IsNullOrEmpty(attr.Value))
                .Select(attr => NewA(attr.Key, attr.Value)));
            return Execute("query", new[] { o }).Items;
        }

        /// <summary>
        /// Maps each item number to the download status text and to the workspace status from the
        /// table above. A Part with a CAD document reports its document's status. A repeated item
        /// number keeps the last entry. A status missing from the table makes the indexer throw.
        /// </summary>
        public Dictionary<string, Tuple<string, DownloadStatus>> CheckItems(List<Item> items)
        {
            Dictionary<string, Tuple<string, DownloadStatus>> result = new Dictionary<string, Tuple<string, DownloadStatus>>();
            foreach (Item item in items)
            {
                Item fileItem = item.IsPart() && item.HasCorrespondingCADDocument ? item.CorrespondingCADDocument() : item;
                Tuple<string, DownloadStatus> status = fileItem.GetDownloadStatus();
                result[item.ItemNumber] = new Tuple<string, DownloadStatus>(status.Item1, workspaceStatus[status.Item2]);
                Message.Log("Backend.CheckItems -> " + item.ItemNumber + ": " + result[item.ItemNumber].Item2);
            }
            return result;
        }
        #endregion

        #region helpers
        internal static XElement NewA(string name, string value)
        {
            return new XElement("a", new XAttribute("name", name), value);
        }

        /// <summary>
        /// Returns the text of the first a element with that name, or null when there is none.
        /// </summary>
        internal static string ValueOfA(XElement element, string name)
        {
            return (string)element.Elements("a").FirstOrDefault(a => (string)a.Attribute("name") == name);
        }
        #endregion
    }
}
