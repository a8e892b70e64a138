/*
 * Registers the business-layer handlers on the Engine's events and handles login and logout.
 * Register hooks up login and logout and then the lock, load and create handlers of the other
 * partial files, so it must run before the Engine raises these events. Login sends the credentials
 * to the server, keeps the returned session id and the current user, and fills in the autoname
 * rule when the caller gave none. Logout ends the server session if there is one and always clears
 * the session, the PDM graph and the CAD links.
 */
using System;
using System.Xml.Linq;
using TELDEVIA.PDM.DataStore;
using TELDEVIA.PDM.DataStore.CacheImpl;
using TELDEVIA.PDM.NXCoreConnector;
using TELDEVIA.PDM.NXCoreConnector.CadInfoCache;

namespace TELDEVIA.PDM.BL
{
    /// <summary>
    /// The BL handlers of the Engine's Do* events; each area adds its own in a partial file.
    /// </summary>
    public static partial class Events
    {
        #region registration
        public static void Register()
        {
            Message.Log("Events.Register -> registering the BL handlers", 1);
            Engine.DoLogin += Login;
            Engine.DoLogout += Logout;
            RegisterLock();
            RegisterLoad();
            RegisterCreate();
        }
        #endregion

        #region login and logout
        private static void Login(object sender, NXCoreConnectorLoginEventArgs args)
        {
            Credentials credentials = args.Credentials;
            Message.Log("Events.Login -> user '" + credentials.Username + "', database '" + credentials.Database + "'");
            // Cleared first, so the login request carries no session of an earlier login.
            Backend.Instance.SessionId = null;
            if (!String.IsNullOrEmpty(credentials.Server))
            {
                // Set before the request, because Execute reads the server address from Settings.
                Settings.Instance.Server = credentials.Server;
            }
            try
            {
                Backend.Instance.Execute("login", null, ("user", credentials.Username), ("password", credentials.Password), ("database", credentials.Database));
            }
            catch (MyException ex)
            {
                // Copies the failure message into args for the caller and then rethrows, so
                // SuccessfullyHandled stays unset.
                args.Message = ex.Message;
                throw;
            }
            // The session id and autoname rule come from the raw answer's session element, not
            // from the Response.
            XElement session = Backend.Instance.LastAnswer.Element("session");
            Backend.Instance.SessionId = (string)session.Attribute("id");
            GlobalData.CredentialsOfCurrentUser = credentials;
            GlobalData.NxVersion = NXUtilities.GetNXVersion();
            if (String.IsNullOrEmpty(args.AutonameRule))
            {
                args.AutonameRule = (string)session.Attribute("autonameRule");
            }
            CachedNxData.UpdatePartsInSessionDictionaries();
            args.SuccessfullyHandled = true;
            Message.Log("Events.Login -> logged in, session " + Backend.Instance.SessionId);
        }

        private static void Logout(object sender, NXCoreConnectorEventArgs args)
        {
            Message.Log("Events.Logout -> session " + Backend.Instance.SessionId);
            try
            {
                if (Backend.Instance.SessionId != null)
                {
                    Backend.Instance.Execute("logout", null);
                }
            }
            finally
            {
                Backend.Instance.SessionId = null;
                GlobalData.CredentialsOfCurrentUser = null;
                PdmGraphFactory.GetPdmGraph().Clear();
                PdmGraphFactory.RemoveTempPDMObjects();
                CadPdmLinkContainerFactory.GetCadPdmLinkContainer().Clear();
                args.SuccessfullyHandled = true;
            }
        }
        #endregion
    }
}
