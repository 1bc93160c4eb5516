/*
 * Restarts the application by requesting a system restart, then closing the IDE.
 */
using Core.CoreOS.System;


namespace SolbeTec.Plugins.MiscPlugins
{
    public class Restart
    {
        public static void RestartApplication()
        {
            SystemRestart.RestartApplication();
            SolbeTec.IDE.Close(false);
        }

    }
}
