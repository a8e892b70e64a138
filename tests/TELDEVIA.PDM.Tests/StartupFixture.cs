using TELDEVIA.PDM.NXCoreConnector;

namespace TELDEVIA.PDM.Tests
{
    /// <summary>
    /// The parts joined once, in the order of Starter.Startup, less GUI.Events.Register (WPF)
    /// </summary>
    public class StartupFixture
    {
        private static bool _joined;

        public StartupFixture()
        {
            new DataStoreFixture();
            if (!_joined)
            {
                Engine.Initialize();
                NXCoreConnector.Events.Register();
                PartCallbacks.Register();
                _joined = true;
            }
        }
    }
}
