using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.NXCoreConnector;
using TELDEVIA.PDM.NXCoreConnector.CadInfoCache;
using Xunit;

namespace TELDEVIA.PDM.Tests
{
    /// <summary>
    /// Starts the PDM server replacement on a free loopback port, with the users below and the items of every
    /// ServerData/*.xml (children of their root element, the server's data file shape), points the settings at it
    /// and joins the plug-in as Starter.Startup does, less GUI.Events.Register.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string User = "jdoe", Password = "pw", OtherUser = "asmith", OtherPassword = "pw2";
        public const string Database = "InnovatorSolutions", AutonameRule = "NX-#####";

        public PdmServer.Server Server { get; }
        public string Url { get; }
        public string RootDir { get; }
        public string XmapDir => Settings.Instance.XmapDir;

        public ServerFixture()
        {
            RootDir = Directory.CreateTempSubdirectory("pdm-tests-").FullName;
            XElement data = new XElement("pdmData",
                new XElement("database", new XAttribute("name", Database)),
                new XElement("database", new XAttribute("name", "Training")),
                new XElement("user", new XAttribute("name", User), new XAttribute("password", Password), new XAttribute("autonameRule", AutonameRule)),
                new XElement("user", new XAttribute("name", OtherUser), new XAttribute("password", OtherPassword)));
            string dataDir = Path.Combine(AppContext.BaseDirectory, "ServerData");
            if (Directory.Exists(dataDir))
            {
                foreach (string file in Directory.GetFiles(dataDir, "*.xml"))
                {
                    // Only the children of each file's root element are copied, so every file's
                    // items sit directly under pdmData beside the users.
                    data.Add(XElement.Load(file).Elements());
                }
            }
            string dataFile = Path.Combine(RootDir, "data.xml");
            data.Save(dataFile);

            Url = "http://127.0.0.1:" + FreePort() + "/";
            Server = new PdmServer.Server();
            Server.Start(Url, Directory.CreateDirectory(Path.Combine(RootDir, "vault")).FullName, dataFile);

            // Set before InitializeSettings so the settings point at this server and at an xmap
            // directory under RootDir.
            Environment.SetEnvironmentVariable("PWB_SOAP_TARGET_URL", Url);
            Environment.SetEnvironmentVariable("PWB_XMAP_DIR", Path.Combine(RootDir, "xmap"));
            new DataStoreFixture();
            Settings.Instance.InitializeSettings();
            BL.Backend.GetDatabases();
            Engine.Initialize();
            BL.Events.Register();
            NXCoreConnector.Events.Register();
            PartCallbacks.Register();
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port; the listener is stopped so the
        /// server can bind that port itself.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Logs in through Engine.Login as the given user (after logging out another one)
        /// </summary>
        public void Login(string user = User, string password = Password)
        {
            // Only the user name is compared, so a second login as the same user with another
            // password is skipped.
            if (Engine.LoggedIn && GlobalData.CredentialsOfCurrentUser?.Username == user)
            {
                return;
            }
            // Logging out first lets a different user replace the current session.
            Logout();
            Engine.Login(this, new NXCoreConnectorLoginEventArgs(EventType.Login, new Credentials() { Username = user, Password = password, Database = Database, Server = Url }));
        }

        /// <summary>
        /// The current items whose number matches the pattern, through Backend.DoFindItems
        /// </summary>
        public static List<Item> FindAll(string itemNumberPattern, string pdmClass = "/CAD")
        {
            Item criteria = new Item(null, null, null, null, pdmClass, "*");
            criteria.SetPdmAttribute("item_number", itemNumberPattern);
            return BL.Backend.Instance.DoFindItems(criteria);
        }

        /// <summary>
        /// The current item of the number, or null
        /// </summary>
        public static Item Find(string itemNumber, string pdmClass = "/CAD")
        {
            // SingleOrDefault throws if more than one current item matches, so pass an exact
            // number, not a wildcard pattern.
            return FindAll(itemNumber, pdmClass).SingleOrDefault();
        }

        /// <summary>
        /// Loads the current structure of the number as the query window's load does: expand, download and show in NX, sync to CAD
        /// </summary>
        public static Item LoadStructure(string itemNumber)
        {
            Item root = Find(itemNumber);
            Engine.ExpandCurrent(null, new NXCoreConnectorEventArgs(EventType.ExpandCurrent, new[] { root }, EventContext.Load));
            Engine.DownLoadStructure(null, root, true, true, true);
            SyncStructurePdmToCad.SyncToCad(root, new Dictionary<string, string>() { { "Action", "Load" } });
            return root;
        }

        /// <summary>
        /// Numbers of the items NXUtilities.GetSelectedItemsFromNX finds for the NX selection (nothing selected: the work part)
        /// </summary>
        public static string[] SelectedItems(params NXOpen.TaggedObject[] selection)
        {
            NXOpen.UI.GetUI().SelectionManager.Select(selection);
            string[] numbers = NXUtilities.GetSelectedItemsFromNX().Select(it => it.ItemNumber).ToArray();
            // Clears the selection again, so later calls with nothing selected get the work part.
            NXOpen.UI.GetUI().SelectionManager.Select();
            return numbers;
        }

        public void Logout()
        {
            if (Engine.LoggedIn)
            {
                Engine.Logout(this, new NXCoreConnectorEventArgs(EventType.Logout));
            }
        }

        public void Dispose()
        {
            Logout();
            Server.Stop();
            // An IOException from a file still held open is swallowed so teardown does not fail;
            // the temp directory may then remain.
            try
            {
                Directory.Delete(RootDir, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Every test class in the "Server" collection shares one ServerFixture, and xUnit runs that
    /// collection's tests one after another, since the environment variables and settings are
    /// process-wide.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
