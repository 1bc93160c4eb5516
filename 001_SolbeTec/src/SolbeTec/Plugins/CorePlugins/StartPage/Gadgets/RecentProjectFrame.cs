/*
 * Declares a void callback type that takes a single string path.
 */
using SolbeTec.ACore;
using SolbeTec.Core.ProjectModel;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.GUI;


namespace SolbeTec.Plugins.CorePlugins.StartPage.Gadgets
{
    public delegate void OpenRecentProjectCallback(string _path);
}
