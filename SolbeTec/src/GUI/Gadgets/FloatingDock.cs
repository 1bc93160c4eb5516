/*
 * Floating window holding a single DockContainer, so docked tabs can live outside the main docks.
 * Each instance registers with DockManager on construction and unregisters when destroyed.
 * CreateEmpty rebuilds one from saved preferences, and CreateNew tears a dragged tab out into a
 * new one placed under the mouse. GetWindowArea computes the placement shared by CreateNew and the
 * drag preview in DesktopPostRender, which is drawn only after StaticInit has run.
 */
using System;
using System.Linq;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.User;
using rect = SolbeTec.Core.Utils.rect;

namespace SolbeTec.GUI.Gadgets
{
    public class FloatingDock : Window
    {
        private DockContainer m_dockContainer;

        /// <summary>
        /// Keeps StaticInit from registering the post-render handler more than once.
        /// </summary>
        private static bool ms_bInitialised;

        public DockContainer DockContainer => m_dockContainer;

        public static void StaticInit()
        {
            if (!ms_bInitialised)
            {
                WindowManager.OnPostRender.DoEveryTime(DesktopPostRender);
                ms_bInitialised = true;
            }
        }

        internal FloatingDock(eDockOrientation _orientation, Guid _dockId)
        : base(eWindowFlags.CloseButton | eWindowFlags.ResizeLeft | eWindowFlags.ResizeRight | eWindowFlags.ResizeTop | eWindowFlags.ResizeBottom)
        {
            m_dockContainer = new DockContainer(_orientation, this, _dockId);
            AddChildGadget(m_dockContainer);
            LocaliseTitle = "Dock_FloatingDock_Title";

            DockManager.RegisterDock(this);

            OnDestroyed.DoEveryTime(_g =>
            {
                DockManager.UnregisterDock(this);
            });
        }

        /// <summary>
        /// Position and size are copied straight from the saved info.
        /// </summary>
        internal static FloatingDock CreateEmpty(UserPrefs.DockContainerInfo _info, int _desktopId = -1)
        {
            FloatingDock dock = new FloatingDock(_info.orientation, _info.id);
            IDE.WindowManager.AddWindow(dock, false, false, _desktopId);
            dock.Left = _info.left;
            dock.Top = _info.top;
            dock.Width = _info.width;
            dock.Height = _info.height;
            return dock;
        }

        internal static void CreateNew(TabItem _dockTab, float _mx, float _my, int desktopId = -1)
        {
            // Only tabs whose Tag is a DockTabPanel can be torn off; any other tab is ignored.
            DockTabPanel dtp = _dockTab.Tag as DockTabPanel;

            if (dtp != null)
            {
                DockContainer parentDock = dtp.ParentDock;
                FloatingDock win = new FloatingDock(parentDock.DockOrientation, Guid.NewGuid());

                IDE.WindowManager.AddWindow(win, false, false, desktopId);

                rect parentDockContentArea = parentDock.RelativeContentRect;
                float desktopWidth = WindowManager.Width;
                float desktopHeight = WindowManager.Height;

                // The first guess sizes the whole window like the source dock's content area,
                // centred horizontally on the mouse with its top at the mouse.
                rect area = GetWindowArea(_mx, _my, parentDockContentArea.w, parentDockContentArea.h, desktopId);

                win.Left = GUIMeasurement.NativePixels(area.x);
                win.Top = GUIMeasurement.NativePixels(area.y);
                win.Width = GUIMeasurement.NativePixels(area.w);
                win.Height = GUIMeasurement.NativePixels(area.h);

                // After the first layout, each dimension is grown by the difference between the
                // window and its client area, so the client area ends up the size of the source
                // dock's content. Example: width 400 with a 380-pixel client area gives 420.
                win.ClientPanel.OnPostLayoutUpdate.DoOnce((_updated, _contentArea, _clipArea) =>
                {
                    float adjusted_width = area.w + (area.w - _contentArea.w);
                    float adjusted_height = area.h + (area.h - _contentArea.h);

                    rect area2 = GetWindowArea(_mx, _my, adjusted_width, adjusted_height, desktopId);

                    win.Left = GUIMeasurement.NativePixels(area2.x);
                    win.Top = GUIMeasurement.NativePixels(area2.y);
                    win.Width = GUIMeasurement.NativePixels(area2.w);
                    win.Height = GUIMeasurement.NativePixels(area2.h);
                });

                // The tab moves once the window exists, so there is a container to receive it; the
                // panel's ParentDock is then pointed at that container.
                parentDock.TransferTab(_dockTab, win.DockContainer);
                _dockTab.AnimateOffset(WindowManager.MouseX, WindowManager.MouseY);
                dtp.ParentDock = win.DockContainer;
                dtp.RequestDisabled = false;
            }
        }

        /// <summary>
        /// The third and fourth rect arguments are the right and bottom edges: the area is centred
        /// horizontally on _mx and clipped to 0 and the desktop width, with its top at _my and its
        /// bottom clipped to the desktop height. Example: _mx 100 with width 400 gives left 0 and
        /// right 300. An id of -1, or one that DesktopManager.Get returns null for, falls back to
        /// the current desktop.
        /// </summary>
        public static rect GetWindowArea(float _mx, float _my, float _width, float _height, int desktopId = -1)
        {
            Graphics.Desktop desktop = null;
            if (desktopId != -1)
            {
                desktop = Graphics.DesktopManager.Get(desktopId);
            }

            if (desktop is null)
            {
                desktop = Graphics.DesktopManager.Current;
            }

            int desktopWidth = desktop.Width;
            int desktopHeight = desktop.Height;

            float left = Math.Max(_mx - _width * 0.5f, 0.0f);
            float top = _my;

            float right = Math.Min(_mx + _width * 0.5f, desktopWidth);
            float bottom = Math.Min(_my + _height, desktopHeight);

            return new rect(left, top, right, bottom, false);
        }

        private static void DesktopPostRender(int _desktopId, TimeSpan _delta)
        {
            if (IDE.WindowManager.DragGadget is TabItem ti)
            {
                if (ti.Tag is DockTabPanel dtp)
                {
                    if (IDE.WindowManager.DesktopAcceptsGadget(ti, _desktopId))
                    {
                        //If the drag gadget gets moved away from a standard dock to make a FloatingDock, we need to adjust the expected size of the DockContainer to render
                        rect parentDockContentArea = dtp.ParentDock.RelativeContentRect;
                        // No desktop id is passed, so the preview uses the current desktop's
                        // bounds.
                        rect area = GetWindowArea(WindowManager.MouseX, WindowManager.MouseY, parentDockContentArea.w, parentDockContentArea.h);

                        Graphics.Scene.DrawQuad(area.x, area.y, area.w, area.h, new Colour(0x3080FF80));
                    }
                }
            }
        }
    }
}
