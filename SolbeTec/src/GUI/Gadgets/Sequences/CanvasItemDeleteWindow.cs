/*
 * Shows a confirmation window for deleting the tracks selected in a canvas toolbox. Initialise
 * builds the layout, wires the yes and no buttons, and subscribes SelectionChanged to the toolbox
 * so the message follows the selection, and Destroy unsubscribes it. The m_bulkedit flag decides
 * which caption is shown. It also decides whether confirming deletes only m_current or every
 * toolbox target.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    /// <summary>
    /// Keeps either one current item or bulk mode, switched through the overridden single-target
    /// and all-targets hooks.
    /// </summary>
    public class CanvasItemDeleteWindow : CanvasWindow
    {
        private CanvasItemToolboxWindow m_toolbox;
        private IWindowInterface m_interface;
        private CanvasItem m_current;
        private Label m_label;

        //bool for determining if we are in multiedit or not
        private bool m_bulkedit = true;

        public void Initialise(IWindowInterface _interface, CanvasItemToolboxWindow _toolbox)
        {
            m_interface = _interface;
            m_toolbox = _toolbox;

            var layout = _interface.CreateLayout("CanvasWindow_Delete");
            // The layout must be exactly one Grid; otherwise the miss is reported and the window
            // is left without content or button handlers.
            if (layout == null || layout.Count != 1 || !(layout[0] is Grid))
            {
                YYDebug.MissingLayout("CanvasWindow_Delete");
                return;
            }

            var gadget = (GUIBase)layout[0];
            AddChildGadget(gadget);
            _interface.SetOwner(this);

            //get our bits
            m_label = gadget.FindGadget<Label>("label_name");
            var yesButton = gadget.FindGadget<Button>("btn_yes");
            var noButton = gadget.FindGadget<Button>("btn_no");

            //set up yes and no buttons
            yesButton.OnButtonClick.DoEveryTime(() =>
                            {
                    if (!m_bulkedit)
                        {
                        if (m_current != null)
                        {
                            _toolbox.m_canvas.RemoveTracks(new[] { m_current });
                        }
                    }
                    else
                    {
                        if (m_bulkedit == true)
                        {
                            _toolbox.m_canvas.RemoveTracks(_toolbox.Targets);
                        }
                    }
                    Close();
                });
            noButton.OnButtonClick.DoEveryTime(() =>
            {
                Close();
            });

            // Applies the current selection once before subscribing, so the caption is right when
            // the window first appears.
            SelectionChanged(m_toolbox.Targets);
            m_toolbox.OnSelectionChanged.DoEveryTime(SelectionChanged);

            EarlyUpdateChildGadget(gadget);
            // Size is read after EarlyUpdateChildGadget has laid out the grid, so the window fits
            // the content and is one pixel taller than it.
            Height = new GUIAlignmentInput(gadget.RelativeContentRect.h + 1, eGUIAlignmentMode.Pixel);
            Width = new GUIAlignmentInput(gadget.RelativeContentRect.w, eGUIAlignmentMode.Pixel);

            WindowFlags |= eWindowFlags.CloseButton | eWindowFlags.DragDisabled | eWindowFlags.DockingDisabled | eWindowFlags.DesktopTransferDisabled;

            LayoutCreated();
        }
        private void SelectionChanged(IList<CanvasItem> _items)
        {
            // Example: with m_bulkedit false, m_current B and a new selection [A, B], B stays
            // current; with [A, C] A becomes current; an empty or null selection clears it. With
            // m_bulkedit true and any items, bulk mode is reapplied.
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
            // Relies on the grid added in Initialise being the first child, and re-measures it
            // because the caption or multi-select list may have changed.
            EarlyUpdateChildGadget(ChildGadgets[0]);
            Height = new GUIAlignmentInput(ChildGadgets[0].RelativeContentRect.h + 1, eGUIAlignmentMode.Pixel);
            Width = new GUIAlignmentInput(ChildGadgets[0].RelativeContentRect.w, eGUIAlignmentMode.Pixel);
        }

        //title, just show name
        protected override void SingleTargetChanged(CanvasItem _item)
        {
            m_bulkedit = false;
            // The mode is switched before the early return, so reselecting the same item still
            // leaves bulk mode.
            if (m_current == _item)
            {
                return;
            }
            m_current = _item;
            m_label.LocalisationCaption = "SequenceCanvas_DeleteWindow_Message";
            if (m_current != null)
            {
                // The track name fills the message's argument; with a null item only the caption
                // is set.
                m_label.LocalisationArguments = new []{ m_current.Track.name };

            }
        }

        //Multiedit
        protected override void ApplyToAllTargets()
        {
            m_bulkedit = true;
            m_label.LocalisationCaption = "SequenceCanvas_DeleteWindow_Multiselect_Message";
        }
            

        public override void Destroy()
        {
            // Unhooks the handler added in Initialise so the toolbox no longer calls into a
            // destroyed window.
            m_toolbox.OnSelectionChanged.Remove(SelectionChanged);
            base.Destroy();
        }
    }
}
