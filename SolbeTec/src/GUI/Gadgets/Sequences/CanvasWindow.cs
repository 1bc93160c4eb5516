/*
 * Provides shared popup behaviour for canvas windows: a multiselect row with a combo box listing
 * canvas items plus an optional all-targets entry, cycle buttons to step through it, and pools of
 * item gadgets reused between refreshes. Subclasses call ShowMultiSelectItems or
 * HideMultiSelectLayout and override SingleTargetChanged and ApplyToAllTargets. The combo's
 * selection handler picks one of these two by whether the chosen entry's Tag is a CanvasItem. A
 * value change then rebuilds the combo's display gadget to mirror the chosen entry. SaveLayout and
 * LoadLayout persist which entry was selected, and Destroy frees both pools.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public abstract class CanvasWindow : PopupWindow
    {
        private GUIBase m_cellMultiselect;
        private ComboBox m_comboMultiselect;
        /// <summary>
        /// Height of the multiselect cell from before it was first hidden, restored when the cell
        /// is shown again.
        /// </summary>
        private GUIAlignmentInput m_cellHeight;
        private Button m_cycleLeft;
        private Button m_cycleRight;
        /// <summary>
        /// Pool for combo entries, created along with the combo and rewound on each refresh.
        /// m_userPool is a separate default pool for subclasses, created on first use.
        /// </summary>
        private GadgetPool m_multiselectPool;
        private GadgetPool m_userPool;
        private IWindowInterface m_interface;

        /// <summary>
        /// Gadget shown in the combo's closed state. It is kept across value changes and recreated
        /// only after it has been destroyed.
        /// </summary>
        private GUIBase m_displayGadget;

        public bool Frozen { get; set; } = false;

        public rect FrozenAlignmentRect { get; set; }

        [CSS("margin_to_item", "margin to the item", eCSSMode.Style)]
        public GUIAlignmentInput MarginToItem { get; set; }

        public bool SupportsMultiSelect { get; set; } = true;

        public bool RightAligned { get; set; } = true;

        public bool CanChangeAlignment { get; set; } = true;

        public CanvasWindow()
        {
            DestroyOnClose = true;
            ClampToView = false;
            CloseOnFocusLost = false;
            AddToWorkspace = true;
            HandleMouseEvents = true;
            TestCanClose = CanCloseWindow;
            StyleName = "canvas_window";
        }

        public virtual bool ConsumeKeyboardShortcut(string _shortcut)
        {
            return false;
        }

        /// <summary>
        /// Writes the displayed entry's track name as CurrentSelection, or 'multi' when the
        /// displayed entry holds no canvas item with a track, such as the all-targets entry.
        /// Nothing is written before the multiselect row has first been shown.
        /// </summary>
        public virtual void SaveLayout(XmlDocument _xmlDoc, XmlElement _parent)
        {
            if (m_comboMultiselect == null)
            {
                return;
            }

            CanvasItem item = m_comboMultiselect.DisplayGadget?.Tag as CanvasItem;
            if (item?.Track != null)
            {
                _parent.SetAttribute("CurrentSelection", ((ResourceBase) item.Track).name);
            }
            else
            {
                _parent.SetAttribute("CurrentSelection", "multi");
            }
        }

        /// <summary>
        /// Only 'multi' is acted on, by selecting entry 0, which is the all-targets entry whenever
        /// SupportsMultiSelect is set. A track name or a missing attribute changes nothing here.
        /// </summary>
        public virtual void LoadLayout(XmlNode _node)
        {
            if (m_comboMultiselect == null)
            {
                return;
            }

            XmlAttribute attr = _node.Attributes?["CurrentSelection"];

            if (string.IsNullOrEmpty(attr?.Value))
            {
                return;
            }

            if (SupportsMultiSelect && attr.Value == "multi")
            {
                m_comboMultiselect.SelectionListBox.SelectListItem(0, true);
            }
        }
        
        /// <summary>
        /// Disables the multiselect cell and collapses it to zero height, keeping its first known
        /// height for ShowMultiSelectItems. The cell is looked up once and cached, so later layout
        /// ids are ignored.
        /// </summary>
        protected void HideMultiSelectLayout(string _layoutid = null)
        {
            if (_layoutid == null)
            {
                _layoutid = "grid_multiselect";
            }

            m_cellMultiselect = m_cellMultiselect ?? FindGadget(_layoutid);
            if (m_cellMultiselect == null)
            {
                return;
            }
            
            m_cellMultiselect.RequestDisabled = true;

            if (m_cellHeight == null)
            {
                m_cellHeight = m_cellMultiselect.Height;
            }

            m_cellMultiselect.Height = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false);
        }
        
        /// <summary>
        /// Fills the combo with an optional all-targets entry followed by one entry per item. It
        /// selects _selected's entry, or entry 0 otherwise, and enables the cycle buttons only when
        /// there are at least two entries. The buttons, combo and pool are looked up or created on
        /// the first call; later calls empty the combo and rewind the pool so its gadgets are
        /// handed out again. For example, with multiselect on, three items and _selected being the
        /// second, the entries are all-targets at 0 and items at 1 to 3, entry 2 is selected, and
        /// count is 4.
        /// </summary>
        protected void ShowMultiSelectItems(IWindowInterface _interface, IList<CanvasItem> _items,
                                            CanvasItem _selected = null, string _layoutid = null)
        {
            m_interface = _interface;

            if (_layoutid == null)
            {
                _layoutid = "grid_multiselect";
            }

            m_cellMultiselect = m_cellMultiselect ?? FindGadget(_layoutid);
            if (m_cellMultiselect == null)
            {
                return;
            }

            // A cell collapsed by HideMultiSelectLayout gets its saved height back.
            if (m_cellMultiselect.RequestDisabled)
            {
                m_cellMultiselect.RequestDisabled = false;
                m_cellMultiselect.Height = new GUIAlignmentInput(m_cellHeight);
            }

            if (m_cycleLeft == null)
            {
                m_cycleLeft = m_cellMultiselect.FindGadget<Button>("btn_left");
                m_cycleLeft.OnButtonClick.DoEveryTime(CycleLeft);
            }

            if (m_comboMultiselect == null)
            {
                m_comboMultiselect = m_cellMultiselect.FindGadget<ComboBox>("combo_items");
                m_comboMultiselect.SelectionListBox.StyleName = m_comboMultiselect.StyleName + "_listbox";
                m_comboMultiselect.OnSelectionChange.DoEveryTime(ComboBoxMultiselectChanged);
                m_comboMultiselect.OnValueChanged.DoEveryTime(ComboBoxPostMultiselectChanged);
                m_multiselectPool = new GadgetPool("CanvasWindow_ItemMultiselectDropdown", 32);
            }
            else
            {
                m_comboMultiselect.RemoveAllItems(false);
                m_multiselectPool.Reuse();
            }

            if (m_cycleRight == null)
            {
                m_cycleRight = m_cellMultiselect.FindGadget<Button>("btn_right");
                m_cycleRight.OnButtonClick.DoEveryTime(CycleRight);
            }

            if (SupportsMultiSelect)
            {
                GUIBase gbase = CreateCanvasItemUIFromPool(_interface, m_multiselectPool);
                
                // The all-targets entry is a pooled gadget overridden with a caption and an icon.
                // Its Tag becomes an empty string, so ComboBoxMultiselectChanged routes it to
                // ApplyToAllTargets.
                OverrideCanvasItemGadget(gbase, "SequenceCanvasWindow_Multiselect",
                                         new IconTTF("Canvas-Icon-Font", "Canvas_icon_multi_select"));

                m_comboMultiselect.AddItem(gbase);
            }

            int count = (SupportsMultiSelect ? 1 : 0);
            int indexSelected = 0;

            foreach (CanvasItem item in _items)
            {
                GUIBase item_gbase = CreateAndSetCanvasItemUIFromPool(_interface, item, m_multiselectPool);

                m_comboMultiselect.AddItem(item_gbase);

                if (item == _selected)
                {
                    // ItemCount - 1 is the index of the entry just added, which accounts for the
                    // all-targets entry at 0.
                    indexSelected = m_comboMultiselect.SelectionListBox.ItemCount - 1;
                }

                count++;
            }

            if (indexSelected != -1)
            {
                m_comboMultiselect.SelectionListBox.SelectListItem(indexSelected, true);
            }
            
            if (count <= 1)
            {
                m_cycleLeft.Deactivated = true;
                m_cycleRight.Deactivated = true;
            }
            else
            {
                m_cycleLeft.Deactivated = false;
                m_cycleRight.Deactivated = false;
            }
        }

        /// <summary>
        /// A chosen entry whose Tag is not a CanvasItem, namely the all-targets entry, applies to
        /// all targets; any other entry is a single target.
        /// </summary>
        private void ComboBoxMultiselectChanged(GUIBase _g)
        {
            CanvasItem item = _g.Tag as CanvasItem;

            if (item == null)
            {
                ApplyToAllTargets();
            }
            else
            {
                SingleTargetChanged(item);
            }
        }

        /// <summary>
        /// After a value change, builds the display gadget from the CanvasWindow_ItemMultiselect
        /// layout if needed and sizes it to the combo's content rect. It then binds the gadget to
        /// the chosen item, or to the all-targets caption and icon, and makes it the combo's
        /// display gadget. Binding and override happen at once, while sizing may wait for layout.
        /// </summary>
        private void ComboBoxPostMultiselectChanged(string _value)
        {
            // Runs on each post-layout update until one arrives with a non-zero content size, then
            // removes itself and sizes the display gadget.
            void onPostLayoutUpdate(bool _upd, rect _cont, rect _clip)
            {
                if (!_upd || _cont.w == 0f || _cont.h == 0f)
                {
                    return;
                }

                m_comboMultiselect.OnPostLayoutUpdate.Remove(onPostLayoutUpdate);

                // The combobox content rect only becomes valid after a certain amount of layout stages
                m_displayGadget.Width = new GUIAlignmentInput(m_comboMultiselect.RelativeContentRect.w,
                                                              eGUIAlignmentMode.Pixel, false);
                m_displayGadget.Height = new GUIAlignmentInput(m_comboMultiselect.RelativeContentRect.h,
                                                               eGUIAlignmentMode.Pixel, false);
                m_comboMultiselect.EarlyUpdateChildGadget(m_displayGadget, true, true);
            }

            CanvasItem item = m_comboMultiselect.DisplayGadget?.Tag as CanvasItem;

            if (m_displayGadget == null || m_displayGadget.Destroyed)
            {
                IList<IGadget> root = m_interface.CreateLayout("CanvasWindow_ItemMultiselect");

                if (root == null || root.Count != 1)
                {
                    YYDebug.MissingLayout("CanvasWindow_ItemMultiselect", nameof(ComboBoxPostMultiselectChanged));
                }
                else
                {
                    m_displayGadget = (GUIBase) root[0];
                }
            }

            if (m_displayGadget != null)
            {
                // A combo with zero width or height has not been laid out yet, so sizing is
                // deferred to onPostLayoutUpdate.
                if (m_comboMultiselect.RelativeContentRect.w == 0f || m_comboMultiselect.RelativeContentRect.h == 0f)
                {
                    m_comboMultiselect.OnPostLayoutUpdate.DoEveryTime(onPostLayoutUpdate);
                }
                else
                {
                    // The combobox content rect only becomes valid after a certain amount of layout stages
                    m_displayGadget.Width = new GUIAlignmentInput(m_comboMultiselect.RelativeContentRect.w,
                                                                  eGUIAlignmentMode.Pixel, false);
                    m_displayGadget.Height = new GUIAlignmentInput(m_comboMultiselect.RelativeContentRect.h,
                                                                   eGUIAlignmentMode.Pixel, false);
                    m_comboMultiselect.EarlyUpdateChildGadget(m_displayGadget, true, true);
                }

                if (item != null)
                {
                    BindCanvasItemToGadget(m_displayGadget, item);
                }
                else
                {
                    OverrideCanvasItemGadget(m_displayGadget, "SequenceCanvasWindow_Multiselect",
                                             new IconTTF("Canvas-Icon-Font", "Canvas_icon_multi_select"));
                }

                m_comboMultiselect.OverrideDisplayGadget(m_displayGadget);
            }
        }

        /// <summary>
        /// Moves to the next entry, wrapping from the last entry to 0; with 4 entries, index 3 goes
        /// to 0.
        /// </summary>
        private void CycleLeft()
        {
            if (m_comboMultiselect == null)
            {
                return;
            }
            
            int index = m_comboMultiselect.GetSelectedItemIndex() + 1;
            
            if (index >= m_comboMultiselect.SelectionListBox.ItemCount)
            {
                index = 0;
            }

            m_comboMultiselect.SelectionListBox.SelectListItem(index, true);
        }

        /// <summary>
        /// Moves to the previous entry, wrapping from 0 to the last entry; with 4 entries, index 0
        /// goes to 3.
        /// </summary>
        private void CycleRight()
        {
            if (m_comboMultiselect == null)
            {
                return;
            }

            int index = m_comboMultiselect.GetSelectedItemIndex() - 1;

            if (index < 0)
            {
                index = m_comboMultiselect.SelectionListBox.ItemCount - 1;
            }

            m_comboMultiselect.SelectionListBox.SelectListItem(index, true);
        }

        protected virtual void SingleTargetChanged(CanvasItem _item)
        {

        }

        protected virtual void ApplyToAllTargets()
        {

        }

        /// <summary>
        /// Used as TestCanClose, so that check always answers false.
        /// </summary>
        private bool CanCloseWindow()
        {
            return false;
        }

        /// <summary>
        /// Turns a pooled item gadget into a plain caption-and-icon entry. Its Tag becomes an empty
        /// string rather than a CanvasItem, and the image's render listeners are cleared so a
        /// previous item's preview stops drawing before the font icon is set.
        /// </summary>
        private static void OverrideCanvasItemGadget(GUIBase g, string label, IconTTF vectorIcon)
        {
            g.Tag = string.Empty;
            Label name = g.FindGadget<Label>("name");

            if (name != null)
            {
                name.LocalisationCaption = label;
            }

            Image image = g.FindGadget<Image>("image");

            if (image != null)
            {
                image.Tag = null;
                image.OnClientRender.ClearListeners();
                image.FontIcon = vectorIcon;
            }
        }

        /// <summary>
        /// Points the gadget and its image at _item, and shows the track's resource name as a raw
        /// caption by clearing the localisation key first. It also replaces any earlier render
        /// listener with one that draws the item's preview, so a reused gadget never stacks
        /// listeners.
        /// </summary>
        private static void BindCanvasItemToGadget(GUIBase g, CanvasItem _item)
        {
            g.Tag = _item;
            Label name = g.FindGadget<Label>("name");

            if (name != null)
            {
                name.LocalisationCaption = null;
                name.Caption = ((ResourceBase) _item.Track).name;
            }

            Image image = g.FindGadget<Image>("image");

            if (image != null)
            {
                image.Tag = _item;
                image.FontIcon = null;
                image.OnClientRender.ClearListeners();
                image.OnClientRender.DoEveryTime((_deltatime, _contentarea) =>
                {
                    SequenceHelper.RenderCanvasItemOnImageGadget(image, _deltatime, _contentarea, GUILayout.DPIPixelToScreenConversion);
                });
            }
        }

        protected GUIBase CreateAndSetCanvasItemUIFromPool(IWindowInterface _interface, CanvasItem _item            ,
                                                           GadgetPool       _pool      = null
        )
        {
            GUIBase g = CreateCanvasItemUIFromPool(_interface, _pool);
            BindCanvasItemToGadget(g, _item);
            return g;
        }

        /// <summary>
        /// Hands out the next gadget from _pool, or from the lazily created default pool when no
        /// pool is given. When every pooled gadget is in use, a new one is built from the pool's
        /// layout, given its render hook and added, which also advances the index. For example,
        /// after Reuse on a pool of 2, the first two calls poll and the third creates a gadget.
        /// Returns null when the layout is missing or does not yield exactly one gadget.
        /// </summary>
        protected GUIBase CreateCanvasItemUIFromPool(IWindowInterface _interface, GadgetPool _pool = null)
        {
            if (_pool == null)
            {
                if (m_userPool == null)
                {
                    m_userPool = new GadgetPool("CanvasWindow_TargetItem", 32);
                }

                _pool = m_userPool;
            }

            GUIBase g;

            if (_pool.Index >= _pool.Size)
            {
                IList<IGadget> root = _interface.CreateLayout(_pool.LayoutName);

                if (root == null || root.Count != 1)
                {
                    YYDebug.MissingLayout(_pool.LayoutName, nameof(CreateCanvasItemUIFromPool));
                    return null;
                }

                g = (GUIBase) root[0];
                g.OnRender.DoEveryTime(g.RenderContent);
                _pool.Add(g);
            }
            else
            {
                g = _pool.Poll();
            }

            return g;
        }

        /// <summary>
        /// Rewinds only the default pool, so the next item requests reuse its gadgets from the
        /// start.
        /// </summary>
        protected void ReuseCanvasItemUIPool()
        {
            m_userPool?.Reuse();
        }

        /// <summary>
        /// Pooled gadgets are destroyed after the window itself.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            m_userPool?.Free();
            m_multiselectPool?.Free();
        }
    }
}
