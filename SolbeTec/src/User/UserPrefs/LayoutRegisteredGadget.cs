using SolbeTec.Plugins;

namespace SolbeTec.User.UserPrefs
{
    /// <summary>
    /// A Layoutable that was registered to the LayoutController.
    /// </summary>
    internal class LayoutRegisteredGadget
    {
        /// <summary>
        /// A Delegate callback, supplied by the registering plugin to 
        /// be invoked when the layout should be saved.  
        /// </summary>
        internal SaveProjectLayout SaveLayoutDelegate { get; private set; }

        /// <summary>
        /// The Plugin command to invoke when the load process is triggered.
        /// </summary>
        internal string LoadCommand { get; private set; }

        /// <summary>
        /// The claimed Owner, through the Registration process.
        /// </summary>
        internal IProvideIDE OwnerModule { get; private set; }

        /// <summary>
        /// Create an instance of a RegisteredLayoutable.
        /// </summary>
        /// <param name="_ownerModule">the calling module</param>
        /// <param name="_saveDelegate">a Delegate callback, called to save a layout</param>
        /// <param name="_loadCmd">The plugin load command to invoke. As registered by the plugin. </param>
        internal LayoutRegisteredGadget(IProvideIDE _ownerModule, SaveProjectLayout _saveDelegate, string _loadCmd)
        {
            // All three values are set once here and exposed with private setters only.
            SaveLayoutDelegate = _saveDelegate;
            LoadCommand = _loadCmd;
            OwnerModule = _ownerModule;
        }
    }
}
