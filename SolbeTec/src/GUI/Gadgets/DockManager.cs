using System.Collections.Generic;
using SolbeTec.User.UserPrefs;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// Keeps the docks of one desktop (left, right and bottom, each DockContainer made with this
    /// manager) and, for the whole program, the floating docks and the dock a dragged tab is
    /// over.
    /// </summary>
    public class DockManager
    //---------------------------------------------------------------------------
    {
        private static readonly List<FloatingDock> ms_floatingDocks = new List<FloatingDock>();

        /// <summary>
        /// The dock that a window being dragged would drop into this frame, or null. Each frame's
        /// pre-process clears it, so the docks claim it afresh.
        /// </summary>
        public static DockContainer DockTargetGadget { get; set; }

        public static IReadOnlyList<FloatingDock> FloatingDocks => ms_floatingDocks;

        public int DesktopId { get; }

        private readonly Dictionary<eDockContainerType, DockContainer> m_docks = new Dictionary<eDockContainerType, DockContainer>();
        private int m_tabCount;

        //---------------------------------------------------------------------------
        public DockManager(int _desktopId)
        {
            DesktopId = _desktopId;
        }

        //---------------------------------------------------------------------------
        public static void Initialise()
        {
            FloatingDock.StaticInit();
            WindowManager.OnPreProcess.DoEveryTime(ClearDockTarget);
        }

        private static void ClearDockTarget(System.TimeSpan _delta)
        {
            DockTargetGadget = null;
        }

        //---------------------------------------------------------------------------
        public static void RegisterDock(FloatingDock _dock)
        {
            if (!ms_floatingDocks.Contains(_dock))
                ms_floatingDocks.Add(_dock);
        }

        //---------------------------------------------------------------------------
        public static void UnregisterDock(FloatingDock _dock)
        {
            ms_floatingDocks.Remove(_dock);
            if (DockTargetGadget != null && DockTargetGadget == _dock.DockContainer)
                DockTargetGadget = null;
        }

        //---------------------------------------------------------------------------
        public static IDockContainer CreateFloatingDock(DockContainerInfo _info, int _desktopId)
        {
            return FloatingDock.CreateEmpty(_info, _desktopId).DockContainer;
        }

        //---------------------------------------------------------------------------
        internal void AddDock(DockContainer _dock)
        {
            m_docks[_dock.DockType] = _dock;
        }

        //---------------------------------------------------------------------------
        public DockContainer GetDock(eDockContainerType _type)
        {
            m_docks.TryGetValue(_type, out var dock);
            return dock;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Names a tab that came with no title "Tab n", counting per desktop.
        /// </summary>
        public void SetDefaultTabName(TabItem _tab)
        {
            _tab.LocalisedLabel = "Dock_TabTitle";
            _tab.LocalisationArguments = new[] { (++m_tabCount).ToString() };
        }
    }
}
