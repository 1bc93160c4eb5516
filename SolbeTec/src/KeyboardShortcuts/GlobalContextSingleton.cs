using SolbeTec.GUI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.KeyboardShortcuts
{
    /// <summary>
    /// This class is a singleton that implements the IShortcutContext interface. It is used as a global context for keyboard shortcuts that should work throughout the application.
    /// </summary>
    public sealed class GlobalContextSingleton : IShortcutContext
    {
        /// <summary>
        /// Created eagerly at type initialisation, so every caller shares this one context.
        /// </summary>
        private static readonly GlobalContextSingleton instance = new GlobalContextSingleton();

        public static GlobalContextSingleton Instance
        {
            get
            {
                return instance;
            }
        }
    }
}
