using System;
using NXOpen;

namespace NxHost
{
    /// <summary>
    /// Does what NX does: session environment, loading the plug-in, a press of a menu button.
    /// Usage: NxHost <server url> [menu action]
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: NxHost <server url> [menu action]");
                return 2;
            }
            Environment.SetEnvironmentVariable("PWB_SOAP_TARGET_URL", args[0]);
            if (TELDEVIA.PDM.GUI.Starter.Startup() != 0)
            {
                return 1;
            }
            UI.GetUI().MenuBarManager.Press(args.Length > 1 ? args[1] : "BL_login");
            Console.WriteLine(UI.GetUI().NXMessageBox.LastMessage);
            return 0;
        }
    }
}
