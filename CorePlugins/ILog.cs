/*
 * Logging contract in which Write and WriteLine each take an eLog level, a text and any number of
 * extra arguments through params.
 */
namespace CorePlugins
{
    public interface ILog
    {
        public enum eLog
        {
            Critical,
            Default,
            Developer,
            PluginDev,
            UserLevel,
            Verbose,
            // Levels the IDE's logger maps onto its own.
            None,
            Debug,
            Info,
            Warning,
            Error,
        }

        void Write(eLog level, string text, params object[] list);
        void WriteLine(eLog level, string text, params object[] list);
    }
}
