namespace SolbeTec.GUI
{
    public partial class WindowManager
    {
        //---------------------------------------------------------------------------
        /// <summary>
        /// Draws a window above the others of its desktop (last in its list). With _recursive a
        /// window inside another is raised there and its owner with it, up to the desktop;
        /// _desktopToFront also makes that desktop the current one.
        /// </summary>
        public void Window2Front(GUIBase _window, bool _recursive = false, bool _desktopToFront = false)
        {
            if (_window == null)
                return;
            if (_window.parent != null)
            {
                if (_recursive)
                    _window.parent.Window2Front(_window, true);
                return;
            }
            foreach (var details in m_desktops.Values)
                details.Window2Front(_window);
            if (_desktopToFront)
            {
                int desktop = FindContainingDesktop(_window);
                if (desktop >= 0)
                    SelectDesktop(desktop);
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Draws a window beneath the others of its desktop (first in its list); with _recursive
        /// a window inside another is lowered there and its owner with it.
        /// </summary>
        public void Window2Back(GUIBase _window, bool _recursive = false)
        {
            if (_window == null)
                return;
            if (_window.parent != null)
            {
                if (_recursive)
                    _window.parent.Window2Back(_window, true);
                return;
            }
            foreach (var details in m_desktops.Values)
                details.Window2Back(_window, 0, 0);
        }
    }
}
