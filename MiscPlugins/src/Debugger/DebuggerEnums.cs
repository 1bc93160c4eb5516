/*
 * Declares the debugger's view kinds, a struct grouping a desktop's three dock states with its
 * info and id, and a contract whose one member resets a debug view.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.User;

namespace SolbeTec.Plugins.MiscPlugins.Debugger
{
    public enum eDebuggerView
    {
        Source,
        Locals,
        Globals,
        Watch,
        Instance,
        AllInstances,
        SelectedInstance,
        ResourceView,
        Callstack,
        SurfacesAndTextures,
        Graph,
        Profiler,
        Buffers,
        RenderState,
    }

    internal struct DesktopBackup
    {
        public int id;
        public eDockState leftdock;
        public eDockState bottomdock;
        public eDockState rightdock;
        public UserPrefs.DesktopInfo info;
    }

    interface IDebugView
    {
        void Reset();
    }
}
