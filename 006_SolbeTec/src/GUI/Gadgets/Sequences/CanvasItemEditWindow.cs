/*
 * A modal window that hosts an edit panel for the selected canvas items. Initialise builds the
 * "CanvasWindow_Edit" grid, subscribes SelectionChanged to the toolbox and runs it once. In single
 * mode SingleTargetChanged builds a panel for one item. In bulk mode ApplyToAllTargets builds one
 * panel for all targets, but only when every target's adapter yields the same panel type. When the
 * types differ, a "CanvasWindow_EditNotSupported" layout replaces m_gadget as the window's child,
 * and both modes swap the grid back in before building. CreateEditPanel empties "client_panel",
 * inserts the new panel and resizes the window, and Destroy disposes whichever layout is detached.
 */
namespace SolbeTec.GUI.Gadgets.Sequences
{
    using System.Collections.Generic;
    using SolbeTec.Core.Utils;
    using SolbeTec.GUI.Styles;
    using SolbeTec.Resources;
    using SolbeTec.Sequences;

    public class CanvasItemEditWindow : CanvasWindow
    {
        private CanvasItemToolboxWindow m_toolbox;

        private GUIBase m_gadget;
        private GUIBase m_clientPanel;
        private GUIBase m_bulkEditError;
        private IWindowInterface m_interface;
        private CanvasItem m_current;
        /// <summary>
        /// Starts true, so the first non-empty selection goes to ApplyToAllTargets.
        /// </summary>
        private bool m_bulkedit = true;

        public void Initialise(IWindowInterface _interface, CanvasItemToolboxWindow _toolbox)
        {
            m_interface = _interface;
            IList<IGadget> gadgets = _interface.CreateLayout("CanvasWindow_Edit");
            if (gadgets == null || gadgets.Count != 1 || !(gadgets[0] is Grid))
            {
                YYDebug.MissingLayout("CanvasWindow_Edit", "Initialise", @"D:\a\SolbeTec\SolbeTec\SolbeTec\IDE\Plugins\Alice\Gadgets\Windows\CanvasItemEditWindow.cs", 26);
                return;
            }

            m_gadget = (GUIBase)gadgets[0];
            AddChildGadget(m_gadget, true);
            _interface.SetOwner(this);
            m_toolbox = _toolbox;
            m_toolbox.OnSelectionChanged.DoEveryTime(SelectionChanged);
            // The first run against the current Targets builds the initial panel and sets the
            // size.
            SelectionChanged(m_toolbox.Targets);
            WindowFlags |= eWindowFlags.eIsModal | eWindowFlags.eAlwaysDraggable | eWindowFlags.eBlockMenuAccess;
            LayoutCreated();
        }

        private void CreateEditPanel(ICanvasEditPanel _panel, params CanvasItem[] _items)
        {
            // The panel is created before client_panel is looked up (and cached); if the lookup
            // fails, the new panel is never attached.
            GUIBase panel_gadget = _panel.CreatePanel(m_interface, _items);
            m_clientPanel ??= m_gadget.FindGadget("client_panel");
            if (m_clientPanel == null)
            {
                return;
            }

            // The loop relies on Destroy detaching child 0 from ChildGadgets; otherwise it would
            // never end.
            while (m_clientPanel.ChildGadgets.Count != 0)
            {
                ((GUIStyle)m_clientPanel.ChildGadgets[0]).Destroy();
            }

            m_clientPanel.AddChildGadget(panel_gadget);
            // Early updates run from the inside out (panel, client panel, grid, window) so
            // RelativeContentRect is current before Height and Width read it.
            m_clientPanel.EarlyUpdateChildGadget(panel_gadget, true, true);
            m_gadget.EarlyUpdateChildGadget(m_clientPanel, true, true);
            EarlyUpdateChildGadget(m_gadget, false, true);
            Height = new GUIMeasurement(m_gadget.RelativeContentRect.h + 1, eGUIMeasurementMode.ePixels);
            Width = new GUIMeasurement(m_gadget.RelativeContentRect.w, eGUIMeasurementMode.ePixels);
        }

        private void SelectionChanged(IList<CanvasItem> _items)
        {
            // Example: bulk on, items [A,B] gives ApplyToAllTargets; bulk off, current A, items
            // [B,C] switches to B; current A still listed keeps it; null or empty items clear the
            // current item.
            if (m_bulkedit && _items != null && _items.Count > 0)
            {
                ApplyToAllTargets();
            }
            else if (_items != null && _items.Count > 0 && (m_current == null || !_items.Contains(m_current)))
            {
                SingleTargetChanged(_items[0]);
            }
            else if (_items == null || _items.Count == 0)
            {
                SingleTargetChanged(null);
            }

            if (_items != null && _items.Count > 1)
            {
                ShowMultiSelectItems(m_interface, _items, m_current);
            }
            else
            {
                HideMultiSelectLayout();
            }

            // Refits even when no panel was rebuilt, since the multi-select layout may have been
            // shown or hidden.
            m_gadget.EarlyUpdateChildGadget(m_clientPanel, true, true);
            EarlyUpdateChildGadget(m_gadget, false, true);
            Height = new GUIMeasurement(m_gadget.RelativeContentRect.h + 1, eGUIMeasurementMode.ePixels);
            Width = new GUIMeasurement(m_gadget.RelativeContentRect.w, eGUIMeasurementMode.ePixels);
        }

        protected override void SingleTargetChanged(CanvasItem _item)
        {
            // Any not-supported notice is dropped here, and m_gadget is re-added if it was swapped out.
            if (m_bulkEditError != null && m_bulkEditError.parent == this)
            {
                m_bulkEditError.RemoveFromParent();
                AddChildGadget(m_gadget, true);
            }
            else
            {
                m_bulkEditError?.RemoveFromParent();
            }
            // Cleared before the early return, so reselecting the same item still ends bulk mode.
            m_bulkedit = false;
            if (m_current == _item)
            {
                return;
            }

            m_current = _item;
            // Old panels are destroyed even when the new item is null, leaving the client panel
            // empty.
            if (m_clientPanel != null)
            {
                while (m_clientPanel.ChildGadgets.Count > 0)
                {
                    ((GUIStyle)m_clientPanel.ChildGadgets[0]).Destroy();
                }
            }

            if (m_current == null)
            {
                return;
            }

            // The panel type comes from the track's GMTrackAdapter.
            ICanvasEditPanel panel = _item.Track.adapter<GMTrackAdapter>().getCanvasEditPanel();
            CreateEditPanel(panel, _item);
        }

        protected override void ApplyToAllTargets()
        {
            m_bulkedit = true;
            ICanvasEditPanel panel = null;
            bool first = true;
            // Each target's panel type is compared with the first one's. Example: types P, P, Q
            // set panel to null at the third target and stop. A single target keeps its panel, and
            // empty Targets leave panel null, so the notice is shown.
            foreach (CanvasItem item in m_toolbox.Targets)
            {
                if (first)
                {
                    // Do not create the panel just quite yet!
                    panel = item.Track.adapter<GMTrackAdapter>().getCanvasEditPanel();
                    first = false;
                    continue;
                }

                ICanvasEditPanel panel2 = item.Track.adapter<GMTrackAdapter>().getCanvasEditPanel();
                if (panel.GetType() != panel2.GetType())
                {
                    // Only the first target's panel instance is kept; the others are used just for
                    // the type check.
                    panel = null;
                    break;
                }
            }

            if (panel == null)
            {
                // The notice layout is created once and cached; if it is missing, the window is
                // left unchanged.
                if (m_bulkEditError == null)
                {
                    IList<IGadget> gadgets = m_interface.CreateLayout("CanvasWindow_EditNotSupported");
                    if (gadgets == null || gadgets.Count != 1 || !(gadgets[0] is Grid))
                    {
                        YYDebug.MissingLayout("CanvasWindow_EditNotSupported", "ApplyToAllTargets", @"D:\a\SolbeTec\SolbeTec\SolbeTec\IDE\Plugins\Alice\Gadgets\Windows\CanvasItemEditWindow.cs", 155);
                        return;
                    }

                    m_bulkEditError = (GUIBase)gadgets[0];
                }

                // The grid is detached, not destroyed, so it can be re-added when the panel types
                // match again.
                m_gadget?.RemoveFromParent();
                AddChildGadget(m_bulkEditError, true);
                return;
            }

            // Coming back from the notice, the grid is restored before the panel is built into it.
            if (m_bulkEditError != null && m_bulkEditError.parent == this)
            {
                m_bulkEditError?.RemoveFromParent();
                AddChildGadget(m_gadget, true);
            }

            // The shared panel is given every target.
            CreateEditPanel(panel, m_toolbox.Targets.ToArray());
        }

        public override void Destroy()
        {
            m_toolbox?.OnSelectionChanged.Remove(SelectionChanged);
            // Only a layout that is undestroyed and has no parent is destroyed here; this covers
            // whichever of m_gadget and the notice was swapped out.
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
