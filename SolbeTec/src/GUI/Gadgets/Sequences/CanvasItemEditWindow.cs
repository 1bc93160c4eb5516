/*
 * Hosts the edit panel for the tracks selected in a canvas toolbox. Initialise builds the outer
 * grid and subscribes SelectionChanged, which routes to SingleTargetChanged or ApplyToAllTargets
 * depending on m_bulkedit. Both ask each track's GMTrackAdapter for an ICanvasEditPanel and hand
 * it to CreateEditPanel, which replaces the content of the client_panel gadget and resizes the
 * window. When selected tracks need different panel types, a separate not-supported layout takes
 * the place of the grid, and the two are swapped back when a single or compatible selection
 * returns.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public class CanvasItemEditWindow : CanvasWindow
    {
        private CanvasItemToolboxWindow m_toolbox;
        private GUIBase m_gadget;
        private GUIBase m_clientPanel;
        /// <summary>
        /// Not-supported layout, created on first need and kept for reuse while detached.
        /// </summary>
        private GUIBase m_bulkEditError = null;
        private IWindowInterface m_interface;
        private CanvasItem m_current;

        /// <summary>
        /// True while the window edits all targets at once; starting true sends the first non-empty
        /// selection to ApplyToAllTargets.
        /// </summary>
        private bool m_bulkedit = true;

        public void Initialise(IWindowInterface _interface, CanvasItemToolboxWindow _toolbox)
        {
            m_interface = _interface;

            var layout = _interface.CreateLayout("CanvasWindow_Edit");
            if (layout == null || layout.Count != 1 || !(layout[0] is Grid))
            {
                YYDebug.MissingLayout("CanvasWindow_Edit");
                return;
            }

            m_gadget = (GUIBase)layout[0];
            AddChildGadget(m_gadget);
            _interface.SetOwner(this);

            // Assigned only after the layout check, so m_toolbox stays null if the layout is
            // missing, which Destroy guards against.
            m_toolbox = _toolbox;
            m_toolbox.OnSelectionChanged.DoEveryTime(SelectionChanged);
            SelectionChanged(m_toolbox.Targets);

            WindowFlags |= eWindowFlags.CloseButton | eWindowFlags.DragDisabled |
                           eWindowFlags.DockingDisabled | eWindowFlags.DesktopTransferDisabled;

            LayoutCreated();
        }

        private void CreateEditPanel(ICanvasEditPanel _panel, params CanvasItem[] _items)
        {
            // The new panel is built before the old content is removed, and is still built even
            // when no client_panel exists.
            var panel = _panel.CreatePanel(m_interface, _items);
            if (m_clientPanel == null)
            {
                // Looked up lazily and cached; a missing client_panel leaves the window unchanged.
                m_clientPanel = m_gadget.FindGadget("client_panel");
            }
            if (m_clientPanel == null)
            {
                return;
            }
            // Repeatedly destroys the first child until the list is empty, clearing any previous
            // edit panel.
            while (m_clientPanel.ChildGadgets.Count > 0)
            {
                m_clientPanel.ChildGadgets[0].Destroy();
            }
            m_clientPanel.AddChildGadget(panel);
            // Layout is updated from the innermost gadget outward so each parent measures its
            // updated child before the window size is taken from the grid.
            m_clientPanel.EarlyUpdateChildGadget(panel);
            m_gadget.EarlyUpdateChildGadget(m_clientPanel);
            EarlyUpdateChildGadget(m_gadget);
            Height = new GUIAlignmentInput(m_gadget.RelativeContentRect.h + 1, eGUIAlignmentMode.Pixel);
            Width = new GUIAlignmentInput(m_gadget.RelativeContentRect.w, eGUIAlignmentMode.Pixel);
        }

        private void SelectionChanged(IList<CanvasItem> _items)
        {
            // With m_bulkedit false the current item is kept while it stays in the selection, the
            // first item replaces it otherwise, and an empty selection clears it; with m_bulkedit
            // true and any items, ApplyToAllTargets rebuilds the panel for every target.
            if (_items == null || _items.Count == 0 || m_bulkedit == false)
            {
                if (_items != null && _items.Count > 0&&(m_current == null || !_items.Contains(m_current)))
                {
                    SingleTargetChanged(_items[0]);
                }
                else if (_items == null || _items.Count == 0)
                {
                    SingleTargetChanged(null);
                }
            }
            else
            {
                ApplyToAllTargets();
            }

            if (_items != null && _items.Count > 1)
            {
                ShowMultiSelectItems(m_interface, _items, m_current);
            }
            else
            {
                HideMultiSelectLayout();
            }
            // Re-measures after the multi-select list may have been shown or hidden.
            m_gadget.EarlyUpdateChildGadget(m_clientPanel);
            EarlyUpdateChildGadget(m_gadget);
            Height = new GUIAlignmentInput(m_gadget.RelativeContentRect.h + 1, eGUIAlignmentMode.Pixel);
            Width = new GUIAlignmentInput(m_gadget.RelativeContentRect.w, eGUIAlignmentMode.Pixel);
        }

        protected override void SingleTargetChanged(CanvasItem _item)
        {
            // Restores the normal grid in place of the not-supported layout before the early
            // return, so this happens even for an unchanged item.
            m_bulkEditError?.RemoveFromParent();
            if (m_gadget != null && m_gadget.parent == null)
            {
                AddChildGadget(m_gadget);
            }
            m_bulkedit = false;
            if (m_current == _item)
            {
                return;
            }
            m_current = _item;
            // Old content is cleared before the null check, so an empty selection leaves the
            // client panel empty.
            if (m_clientPanel != null)
            {
                while (m_clientPanel.ChildGadgets.Count > 0)
                {
                    m_clientPanel.ChildGadgets[0].Destroy();
                }
            } 
            if (m_current == null)
            {
                return;
            }

            // Single mode builds the panel from this one item's track adapter.
            var panel = _item.Track.adapter<GMTrackAdapter>().getCanvasEditPanel();
            CreateEditPanel(panel, _item);
        }

        protected override void ApplyToAllTargets()
        {
            m_bulkedit = true;
            ICanvasEditPanel panel = null;
            bool first = true;
            // Takes the first target's panel and compares its runtime type with each later
            // target's. For example, two tracks whose adapters return the same panel type share
            // the first panel, but a third with another type sets panel to null and stops the
            // loop. No targets also leaves it null.
            foreach (var item in m_toolbox.Targets)
            {
                if (first)
                {
                    panel = item.Track.adapter<GMTrackAdapter>().getCanvasEditPanel();
                    first = false;
                }
                else
                {
                    var item_panel = item.Track.adapter<GMTrackAdapter>().getCanvasEditPanel();
                    if (panel.GetType() != item_panel.GetType())
                    {
                        panel = null;
                        break;
                    }
                }
            }

            if (panel == null)
            {
                // The not-supported layout is created once; if it is missing, the grid stays
                // attached and nothing changes.
                if (m_bulkEditError == null)
                {
                    var layout = m_interface.CreateLayout("CanvasWindow_EditNotSupported");
                    if (layout == null || layout.Count != 1 || !(layout[0] is Grid))
                    {
                        YYDebug.MissingLayout("CanvasWindow_EditNotSupported");
                        return;
                    }
                    m_bulkEditError = (GUIBase)layout[0];
                }
                // Detaches the grid rather than destroying it so it can be restored; Destroy
                // disposes of it if it is still detached.
                m_gadget?.RemoveFromParent();
                AddChildGadget(m_bulkEditError);
                return;
            }
            else
            {
                // Swaps back only when the error layout is attached to this window.
                if (m_bulkEditError != null && m_bulkEditError.parent == this)
                {
                    m_bulkEditError?.RemoveFromParent();
                    AddChildGadget(m_gadget);
                }
                // All targets are passed to the panel taken from the first target.
                CreateEditPanel(panel, m_toolbox.Targets.ToArray());
            }
        }

        public override void Destroy()
        {
            if (m_toolbox != null)
            {
                m_toolbox.OnSelectionChanged.Remove(SelectionChanged);
            }
            // Only detached gadgets that are not already destroyed are destroyed here; an attached
            // one stays among this window's children for base.Destroy.
            if (!m_gadget.Destroyed && m_gadget.parent == null)
            {
                m_gadget.Destroy();
            }
            if (m_bulkEditError != null && !m_bulkEditError.Destroyed && m_bulkEditError.parent == null)
            {
                m_bulkEditError.Destroy();
            }
            base.Destroy();
        }
    }
}
