using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.GUI
{
    public partial class WindowManager
    {
        /// <summary>
        /// Files dropped on the program from the desktop that no gadget took, with the resource
        /// container they were dropped on (null for none).
        /// </summary>
        public delegate void UnhandledOSDrop(IReadOnlyList<string> _files, IResourceContainer _targetContainer);

        public static WeakEventStruct<UnhandledOSDrop> OnUnhandledOSDrop = new WeakEventStruct<UnhandledOSDrop>();

        private GUIBase m_osDropTarget;

        //---------------------------------------------------------------------------
        /// <summary>
        /// Hands the desktop's file drags from the OS (Desktop.OSDndEvents) to the gadgets: each step
        /// goes to the gadget under the mouse that takes them (see FindOSDropTarget), which is told
        /// when the drag enters and leaves it; a drop no gadget takes goes to OnUnhandledOSDrop.
        /// </summary>
        public void TickOSDnd()
        {
            var desktop = DesktopManager.Current;
            if (desktop == null)
                return;
            foreach (var e in desktop.OSDndEvents.ToList())
            {
                int mx = (int)e.MouseX, my = (int)e.MouseY;
                var target = e.Type == eOSDndEventType.Leave ? null : FindOSDropTarget(GetMouseOverGadget(mx, my), mx, my);
                if (target != m_osDropTarget)
                {
                    if (m_osDropTarget != null && !m_osDropTarget.Destroyed)
                        SendRelative(m_osDropTarget, mx, my, MouseButtons, (g, x, y, b) => g.OSDndEvent(eOSDndEventType.Leave, x, y, e.FileNames), true);
                    m_osDropTarget = target;
                    if (target != null && e.Type != eOSDndEventType.Enter)
                        SendRelative(target, mx, my, MouseButtons, (g, x, y, b) => g.OSDndEvent(eOSDndEventType.Enter, x, y, e.FileNames), true);
                }
                if (target != null)
                    SendRelative(target, mx, my, MouseButtons, (g, x, y, b) => g.OSDndEvent(e.Type, x, y, e.FileNames), true);
                else if (e.Type == eOSDndEventType.Drop)
                    OnUnhandledOSDrop.Throw(e.FileNames, null);
                if (e.Type == eOSDndEventType.Drop)
                    m_osDropTarget = null;
            }
            desktop.OSDndEvents.Clear();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The gadget files dragged over _over go to: the first of it and its parents whose
        /// PreviewOsDropTarget names one, else the first that listens for them (OnOSDnd), else null.
        /// </summary>
        private GUIBase FindOSDropTarget(GUIBase _over, int _mx, int _my)
        {
            for (var g = _over; g != null; g = g.parent)
            {
                g.Layout.ConvertScreenPositionToRelative(_mx, _my, out var rx, out var ry);
                var preview = g.PreviewOsDropTarget(rx, ry);
                if (preview != null)
                    return preview;
            }
            for (var g = _over; g != null; g = g.parent)
            {
                if (g.OnOSDnd.HasListeners)
                    return g;
            }
            return null;
        }
    }
}
