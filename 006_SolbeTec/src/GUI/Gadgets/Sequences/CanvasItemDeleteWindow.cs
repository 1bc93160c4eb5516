/*
 * A modal confirmation window that removes tracks from the toolbox's canvas. Initialise builds the
 * "CanvasWindow_Delete" layout, wires the yes and no buttons, runs SelectionChanged once and then
 * subscribes it to the toolbox's selection event, which Destroy removes again. m_bulkedit decides
 * whether "yes" removes every toolbox target or only m_current. SelectionChanged switches between
 * ApplyToAllTargets and SingleTargetChanged, which set that flag and the label caption, and then
 * refits the window to its grid.
 */
namespace SolbeTec.GUI.Gadgets.Sequences
{
    using System.Collections.Generic;
    using SolbeTec.Core.Utils;
    using SolbeTec.Resources;

    public class CanvasItemDeleteWindow : CanvasWindow
    {
        private CanvasItemToolboxWindow m_toolbox;
        private IWindowInterface m_interface;
        private CanvasItem m_current;
        private Label m_label;
        /// <summary>
        /// Starts true, so the first non-empty selection takes the bulk path; SingleTargetChanged
        /// clears it and ApplyToAllTargets sets it again.
        /// </summary>
        private bool m_bulkedit = true;

        public void Initialise(IWindowInterface _interface, CanvasItemToolboxWindow _toolbox)
        {
            m_interface = _interface;
            m_toolbox = _toolbox;
            IList<IGadget> gadgets = _interface.CreateLayout("CanvasWindow_Delete");
            // The layout must yield exactly one Grid; otherwise the missing layout is reported and
            // nothing is wired, so the window stays empty.
            if (gadgets == null || gadgets.Count != 1 || !(gadgets[0] is Grid))
            {
                YYDebug.MissingLayout("CanvasWindow_Delete", "Initialise", @"D:\a\SolbeTec\SolbeTec\SolbeTec\IDE\Plugins\Alice\Gadgets\Windows\CanvasItemDeleteWindow.cs", 25);
                return;
            }

            GUIBase gadget = (GUIBase)gadgets[0];
            AddChildGadget(gadget, true);
            _interface.SetOwner(this);
            m_label = gadget.FindGadget<Label>("label_name");
            Button btn_yes = gadget.FindGadget<Button>("btn_yes");
            Button btn_no = gadget.FindGadget<Button>("btn_no");

            btn_yes.OnButtonClick.DoEveryTime(() =>
            {
                // Single mode removes only m_current, wrapped in a one-item array, and does
                // nothing when it is null; bulk mode removes the toolbox's Targets as they stand
                // at click time.
                if (!m_bulkedit && m_current != null)
                {
                    _toolbox.m_canvas.RemoveTracks(new[] { m_current });
                }
                else if (m_bulkedit)
                {
                    _toolbox.m_canvas.RemoveTracks(_toolbox.Targets);
                }
            });

            btn_no.OnButtonClick.DoEveryTime(() => { Close(eWindowCloseReason.eCloseButton); });

            // Runs once against the current selection so the mode and caption are set before the
            // first event arrives.
            SelectionChanged(m_toolbox.Targets);
            m_toolbox.OnSelectionChanged.DoEveryTime(SelectionChanged);
            EarlyUpdateChildGadget(gadget, false, true);
            // Sized from the grid's content after the early update, with one extra pixel of
            // height.
            Height = new GUIMeasurement(gadget.RelativeContentRect.h + 1, eGUIMeasurementMode.ePixels);
            Width = new GUIMeasurement(gadget.RelativeContentRect.w, eGUIMeasurementMode.ePixels);
            WindowFlags |= eWindowFlags.eIsModal | eWindowFlags.eAlwaysDraggable | eWindowFlags.eBlockMenuAccess;
            LayoutCreated();
        }

        /// <summary>
        /// Example: bulk on, items [A,B] gives ApplyToAllTargets; bulk off, current A, items [B,C]
        /// switches to B; current A, items [A,C] keeps A; null or empty items clear the current
        /// item.
        /// </summary>
        private void SelectionChanged(IList<CanvasItem> _items)
        {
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

            // The multi-select list appears only for two or more items, with m_current passed
            // along.
            if (_items != null && _items.Count > 1)
            {
                ShowMultiSelectItems(m_interface, _items, m_current);
            }
            else
            {
                HideMultiSelectLayout();
            }

            // Refit after the caption or the multi-select layout may have changed size.
            EarlyUpdateChildGadget(ChildGadgets[0], false, true);
            Height = new GUIMeasurement(ChildGadgets[0].RelativeContentRect.h + 1, eGUIMeasurementMode.ePixels);
            Width = new GUIMeasurement(ChildGadgets[0].RelativeContentRect.w, eGUIMeasurementMode.ePixels);
        }

        protected override void SingleTargetChanged(CanvasItem _item)
        {
            m_bulkedit = false;
            // The flag is cleared before the early return, so reselecting the same item still
            // leaves bulk mode.
            if (m_current == _item) return;
            m_current = _item;
            m_label.LocalisationCaption = "SequenceCanvas_DeleteWindow_Message";
            if (m_current != null)
            {
                // For a null item the caption changes but the previous arguments are left in
                // place.
                m_label.LocalisationArguments = [m_current.Track.name];
            }
        }

        protected override void ApplyToAllTargets()
        {
            m_bulkedit = true;
            m_label.LocalisationCaption = "SequenceCanvas_DeleteWindow_Multiselect_Message";
        }

        public override void Destroy()
        {
            // Unsubscribes so the toolbox event no longer calls into this window.
            m_toolbox.OnSelectionChanged.Remove(SelectionChanged);
            base.Destroy();
        }
    }
}
