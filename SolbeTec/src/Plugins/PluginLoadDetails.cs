
/*
 * Path and flags telling plug-in loading what to load.
 */
namespace SolbeTec.Plugins
{
    internal struct PluginLoadDetails
    {
        public string Path;
        public bool LoadLanguages;
        public bool LoadGUI;
    }
}
