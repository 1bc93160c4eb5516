/*
 * Bundles a window manager with the parameter array handed to a module, and can re-dock a
 * container found among those parameters into a root window.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins
{
    public sealed class ModulePackage
    {
        public IWindowInterface WindowManager { get; }
        public object[] Params { get; }

        public ModulePackage(IWindowInterface _window_manager, object[] _parameters)
        {
            WindowManager = _window_manager;
            Params = _parameters;
        }

        private DockContainer DockContainer
        {
            get
            {
                if (this.Params == null)
                {
                    return null;
                }

                // The first non-empty nested object array decides the result: its first element is
                // returned if it is a DockContainer, otherwise null, and later arrays are not
                // checked.
                foreach (object blah in this.Params)
                {
                    if (blah is object[])
                    {
                        object[] @params = ((object[])blah);
                        if (@params.Length > 0) { return @params[0] as DockContainer; }
                    }
                }
                return null;
            }
        }

        public void RestoreDockState(GUIBase _rootWindow)
        {
            // With no dock container in the parameters, restoring does nothing.
            DockContainer dockContainer = DockContainer;
            if (dockContainer != null)
            {
                dockContainer.ParentWindow?.UpdateLayout(false, false, null, null, null);
                // -1 is the last position
                dockContainer.DockGadget(_rootWindow, -1, false, -1, true);
            }
        }
    }
}
