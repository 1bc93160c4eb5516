using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.CommonPluginFunctionality
{
    /// <summary>
    /// The path editor module as the path spline editor calls it: the editor lives in the IDE, so
    /// the room editor's path layer can create it too (with no module), and the module's plugin
    /// implements this.
    /// </summary>
    public interface IPathEditorModule : IProvideIDE
    {
        ModulePackage ModulePackage { get; }

        WeakEvent<OnCloseDelegate> OnClose { get; }

        /// <summary>Opens the point at the given index of the path for editing.</summary>
        void EditPoint(int _index);
    }
}
