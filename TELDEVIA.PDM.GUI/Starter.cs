namespace TELDEVIA.PDM.GUI
{
  using TELDEVIA.PDM.DataStore;
  using TELDEVIA.PDM.NXCoreConnector;
  using System;
  using System.Linq;

  public static class Starter
  {
    #region Methods
    /// <summary>
    /// Returns 1 when the config cannot be read, and nothing is then registered. Returns 0
    /// otherwise, even when fetching databases failed.
    /// </summary>
    public static int Startup()
    {
      Message.Initialize(string.Empty);
      try
      {
        Settings.Instance.LoadSchemaFile();
        Message.Log("Initializing");
        Settings.Instance.InitializeSettings();
      }
      catch (Exception e)
      {
        MessageWindow.ShowErrorWindow(e, "The config file could not be read due to the following error:");
        return 1; // cannot work without powerLink config
      }
      try
      {
        // The server is asked only when the settings hold no database entries. A failure there is
        // shown but does not stop startup.
        if (Settings.Instance.Databases == null || Settings.Instance.Databases.Entries.Count() == 0)
        {
          TELDEVIA.PDM.BL.Backend.GetDatabases();
        }
      }
      catch (Exception e)
      {
        MessageWindow.ShowErrorWindow(e, "Could not retrieve databases from server: ");
        // not able to get databases from server. still okay.
      }

      Engine.Initialize();
      GUI.Events.Register();
      BL.Events.Register();
      NXCoreConnector.Events.Register(); 
      PartCallbacks.Register();
      return 0;
    }

    public static int GetUnloadOption(string arg)
    {
      return (Engine.GetUnloadOption(arg));
    }

    /// <summary>
    /// Always returns 0. It only logs.
    /// </summary>
    public static int UnloadLibrary(string arg)
    {
      try
      {
        Message.Log("Starter.UnloadLibrary");

        // we don't want to call TD here. 
        // Unloading itself should suffice. startup needs to be just as quick as possible 
      }
      catch (Exception ex)
      {
        Message.Log("-> caught exception '" + ex.Message + "'");
        Message.Log(ex.StackTrace);
        Message.Log(ex);
      }

      return 0;
    }
    #endregion
  }
}
