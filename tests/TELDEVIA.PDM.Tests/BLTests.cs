/*
 * Runs xUnit tests of the BL layer (Backend, Engine, Cache, GlobalData) against the server run by
 * ServerFixture. The "Server" collection gives every class in it one shared fixture instance and
 * keeps those classes from running in parallel. Several tests change process-wide state:
 * Settings.Instance, the PWB_SOAP_TARGET_URL variable and the login state. So each test sets up
 * the login state it needs itself and restores anything it redirects in a finally block, instead
 * of depending on test order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using NXOpen;
using TELDEVIA.PDM.BL;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.NXCoreConnector;
using Xunit;

namespace TELDEVIA.PDM.Tests
{
    /// <summary>
    /// Databases, login, logout, search and item check against the running server replacement
    /// </summary>
    [Collection("Server")]
    public class BLTests
    {
        /// <summary>
        /// Shared fixture injected by xUnit; supplies the server Url, the XmapDir working folder
        /// and Login/Logout helpers.
        /// </summary>
        private readonly ServerFixture server;

        public BLTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void StartGetsDatabasesAndFailsWithMessageWhenServerIsDown()
        {
            // Starts from a fresh DataSource so entries left by earlier tests cannot satisfy the
            // equality check below.
            Settings.Instance.Databases = new DataSource(null);
            Backend.GetDatabases();
            // Expected order: the fixture's database first, then "Training".
            Assert.Equal(new[] { ServerFixture.Database, "Training" }, Settings.Instance.Databases.Entries.Select(e => e.Name));

            // FreePort gives a port with no listener, so the next call must fail to connect.
            // InitializeSettings is called so Settings picks up the changed variable.
            Environment.SetEnvironmentVariable("PWB_SOAP_TARGET_URL", "http://127.0.0.1:" + ServerFixture.FreePort() + "/");
            Settings.Instance.InitializeSettings();
            try
            {
                // ThrowsAny also accepts types derived from MyException.
                MyException ex = Assert.ThrowsAny<MyException>(() => Backend.GetDatabases());
                Assert.Contains("not reachable", ex.Message);
            }
            finally
            {
                // Restored in finally so later tests in the collection reach the server even when
                // an assertion above fails.
                Environment.SetEnvironmentVariable("PWB_SOAP_TARGET_URL", server.Url);
                Settings.Instance.InitializeSettings();
            }
        }

        [Fact]
        public void LoginSucceedsAndWrongPasswordLeavesUserLoggedOut()
        {
            // Starts logged out so the failed login is measured from a known state.
            server.Logout();
            Credentials wrong = new Credentials() { Username = ServerFixture.User, Password = "wrong", Database = ServerFixture.Database };
            // The wrong password must raise an exception with a message and leave no login or
            // credentials behind.
            MyException ex = Assert.ThrowsAny<MyException>(() => Engine.Login(this, new NXCoreConnectorLoginEventArgs(EventType.Login, wrong)));
            Assert.False(string.IsNullOrEmpty(ex.Message));
            Assert.False(Engine.LoggedIn);
            Assert.Null(GlobalData.CredentialsOfCurrentUser);

            // Creates and opens a part before login; the assertion after login shows that login
            // registers parts already open in NX.
            FileNew fileNew = Session.GetSession().Parts.FileNew();
            fileNew.NewFileName = Path.Combine(server.XmapDir, "BL-OPEN.prt");
            BasePart openBeforeLogin = (BasePart)fileNew.Commit();
            try
            {
                server.Login();
                Assert.True(Engine.LoggedIn);
                Assert.Equal(ServerFixture.User, GlobalData.CredentialsOfCurrentUser.Username);
                Assert.Equal(ServerFixture.AutonameRule, Settings.Instance.AutoNameRule);
                Assert.NotNull(GlobalData.GetCadRefInSessionForPartNumber("BL-OPEN"));
            }
            finally
            {
                // Closes the whole tree, including modified parts, so the part does not stay in
                // the NX session for later tests.
                openBeforeLogin.Close(BasePart.CloseWholeTree.True, BasePart.CloseModified.CloseModified, null);
            }
        }

        [Fact]
        public void LogoutEndsSessionAndEmptiesGraphAndCaches()
        {
            server.Login();
            // Loads BL-0001 so the cache holds something, which makes the Empty check after logout
            // meaningful.
            Assert.NotNull(ServerFixture.Find("BL-0001"));
            // Kept so a request can be replayed with the ended session.
            string session = Backend.Instance.SessionId;

            server.Logout();
            Assert.False(Engine.LoggedIn);
            Assert.Empty(Cache.Instance.GetItems());
            Assert.Null(GlobalData.CredentialsOfCurrentUser);
            Assert.Null(Backend.Instance.SessionId);
            // Raw pwbRequest querying class /CAD, sent with the old session id.
            string request = "<pwbRequest session=\"" + session + "\"><function name=\"query\"><o><a name=\"Class\">/CAD</a></o></function></pwbRequest>";
            using (HttpClient client = new HttpClient())
            {
                string answer = new StreamReader(client.Send(new HttpRequestMessage(HttpMethod.Post, server.Url) { Content = new StringContent(request) }).Content.ReadAsStream()).ReadToEnd();
                // The server itself must answer Failed, showing that logout ended the session on
                // the server and not only in the client.
                Assert.Equal("Failed", (string)XElement.Parse(answer).Descendants("function").First().Attribute("status"));
            }
        }

        [Fact]
        public void SearchReturnsJustTheMatchingItems()
        {
            server.Login();
            // A lowercase pattern returns uppercase numbers, so matching is expected to ignore
            // case.
            List<Item> found = ServerFixture.FindAll("bl-000*");
            Assert.Equal(new[] { "BL-0001", "BL-0002", "BL-0003" }, found.Select(i => i.PDMItemNumber).OrderBy(n => n));
            Assert.Equal("Bracket", found.Single(i => i.PDMItemNumber == "BL-0001").Description);
            // A pattern with no matches yields an empty list, not null.
            Assert.Empty(ServerFixture.FindAll("XX-*"));
        }

        [Fact]
        public void CheckItemsTellsMissingUpToDateAndChangedFiles()
        {
            server.Login();
            // Sorted so items[0], [1] and [2] are BL-0001, BL-0002 and BL-0003.
            List<Item> items = ServerFixture.FindAll("BL-000*").OrderBy(i => i.PDMItemNumber).ToList();
            // Clears every local copy; File.Delete does not throw when the file is absent.
            items.ForEach(i => File.Delete(i.GetFullLocalFileName()));
            // Skip(1) leaves BL-0001 missing locally; BL-0002 and BL-0003 are downloaded fresh.
            foreach (Item item in items.Skip(1))
            {
                Backend.Instance.DownloadFile(item.Filename, item.OBID, item.GetFullLocalFileName());
            }
            // Makes BL-0003's local file differ from the server copy.
            File.AppendAllText(items[2].GetFullLocalFileName(), " changed");

            // Keyed by item number; Item2 holds the status.
            Dictionary<string, Tuple<string, DownloadStatus>> status = Backend.Instance.CheckItems(items);
            // Expected statuses: the missing file gives LOADED, the untouched download gives
            // FAILED and the edited file gives WSOUTDATED.
            Assert.Equal(DownloadStatus.LOADED, status["BL-0001"].Item2);
            Assert.Equal(DownloadStatus.FAILED, status["BL-0002"].Item2);
            Assert.Equal(DownloadStatus.WSOUTDATED, status["BL-0003"].Item2);
        }
    }
}
