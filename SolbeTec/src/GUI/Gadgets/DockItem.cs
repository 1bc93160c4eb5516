using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A window docked into a dock panel: the item holds the source window (filling its client
    /// panel) under its own title bar, can be collapsed to its title in a stacked dock, and gives
    /// the window back when it is undocked.
    /// </summary>
    public class DockItem : Window
    //---------------------------------------------------------------------------
    {
        private Button m_collapseButton;

        public Window SourceWindow { get; private set; }
        public DockTabPanel Container { get; set; }
        public bool IsCollapsed { get; private set; }

        /// <summary>
        /// The share (percent) of the stack the item takes when expanded.
        /// </summary>
        public float ExpandSizePercent { get; set; } = 100.0f;

        //---------------------------------------------------------------------------
        public DockItem(DockTabPanel _container)
            : base(eWindowFlags.DragDisabled)
        {
            Container = _container;
        }

        //---------------------------------------------------------------------------
        public string DockTitle => SourceWindow == null ? Title : (SourceWindow.DockTitle ?? SourceWindow.Title);

        //---------------------------------------------------------------------------
        /// <summary>
        /// Docks _gadget (a window) in the item: it fills the item's client area and its title
        /// becomes the item's.
        /// </summary>
        public void SetContent(GUIBase _gadget)
        {
            SourceWindow = _gadget as Window;
            _gadget.RemoveFromParent();
            _gadget.Left = GUIMeasurement.ZeroNativePixels;
            _gadget.Top = GUIMeasurement.ZeroNativePixels;
            _gadget.Right = GUIMeasurement.ZeroNativePixels;
            _gadget.Bottom = GUIMeasurement.ZeroNativePixels;
            _gadget.Width = null;
            _gadget.Height = null;
            if (SourceWindow != null)
            {
                SourceWindow.Docked = true;
                if (!string.IsNullOrEmpty(SourceWindow.LocaliseTitle))
                    LocaliseTitle = SourceWindow.LocaliseTitle;
                else
                    Title = SourceWindow.Title;
            }
            AddChildGadget(_gadget, true);
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Gives the window back (it is already placed by the caller) and removes the item.
        /// </summary>
        public void RestoreWindow(Window _window)
        {
            if (_window != null)
                _window.Docked = false;
            if (_window == SourceWindow)
                SourceWindow = null;
            Container?.RemoveItem(this);
            Destroy();
        }

        //---------------------------------------------------------------------------
        public void SetCollapsedState(bool _collapsed)
        {
            if (IsCollapsed == _collapsed)
                return;
            IsCollapsed = _collapsed;
            if (m_collapseButton != null)
                m_collapseButton.Pressed = _collapsed;
            RequireRender = true;
        }

        //---------------------------------------------------------------------------
        public void ShowCollapseButton(bool _show)
        {
            if (_show && m_collapseButton == null && WindowTitleBar != null)
            {
                m_collapseButton = new Button(eButtonFlags.None, "dock_item_collapse_button");
                m_collapseButton.Right = GUIMeasurement.ZeroNativePixels;
                m_collapseButton.OnButtonClick.DoEveryTime(() => Container?.DockItemCollapseClick(this));
                WindowTitleBar.AddGadget(m_collapseButton);
            }
            if (m_collapseButton != null)
                m_collapseButton.RequestDisabled = !_show;
        }
    }
}
