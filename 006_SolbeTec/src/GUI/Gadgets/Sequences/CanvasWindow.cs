/*
 * Provides a base popup window where the user picks one canvas item, or an entry standing for all
 * items, from a combo box, and steps through the entries with two buttons. ShowMultiSelectItems
 * finds the layout row once and wires the buttons and combo on first use. Each call then refills
 * the combo from a gadget pool and selects an entry. Combo selection changes go to
 * SingleTargetChanged or ApplyToAllTargets for derived windows. The gadget shown in the closed
 * combo is rebuilt on each value change and sized to the combo's content rect, waiting for a
 * layout pass while that rect is empty.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    /// <summary>
    /// Derived windows supply the per-item and all-items behaviour. The row, combo and buttons are
    /// looked up lazily and cached in the fields below, so a window keeps the same gadgets across
    /// refills.
    /// </summary>
    public abstract class CanvasWindow : PopupWindow
    {
        /// <summary>
        /// Found by id on first use and cached; once set, the layout id passed to later calls is no
        /// longer looked up.
        /// </summary>
        private GUIBase m_cellMultiselect = null;
        private ComboBox m_comboMultiselect = null;
        /// <summary>
        /// Row height before the first collapse, kept so ShowMultiSelectItems can restore it.
        /// </summary>
        private GUIMeasurement m_cellHeight = null;

        private Button m_cycleLeft = null;
        private Button m_cycleRight = null;

        /// <summary>
        /// m_multiselectPool feeds the combo entries; m_userPool backs CreateCanvasItemUIFromPool
        /// calls made without a pool.
        /// </summary>
        private GadgetPool m_multiselectPool = null;
        private GadgetPool m_userPool = null;

        /// <summary>
        /// Interface from the last ShowMultiSelectItems call, used later to create the display
        /// gadget layout when the combo value changes.
        /// </summary>
        private IWindowInterface m_interface = null;
        /// <summary>
        /// Gadget shown in the closed combo in place of the list entry; created once and recreated
        /// only after it has been destroyed.
        /// </summary>
        private GUIBase m_displayGadget = null;

        #region Styling

        [CSS("margin_to_item", "margin to the item")]
        public GUIMeasurement MarginToItem { get; set; }

        #endregion

        public bool SupportsMultiSelect { get; set; } = true;
        public bool RightAligned { get; set; } = true;

        public bool Frozen { get; set; }

        public bool CanChangeAlignment { get; set; } = true;
        public rect FrozenAlignmentRect { get; set; }

        /// <summary>
        /// TestCanClose is bound to CanCloseWindow, which refuses every close request.
        /// </summary>
        public CanvasWindow() : base()
        {
            this.DestroyOnClose = true;
            this.ClampToView = false;
            this.CloseOnFocusLost = false;
            this.AddToWorkspace = true;
            this.HandleMouseEvents = true;

            this.TestCanClose = this.CanCloseWindow;

            this.StyleName = "canvas_window";
        }

        /// <summary>
        /// Returns false so the shortcut counts as not consumed; derived windows override this to
        /// handle their own shortcuts.
        /// </summary>
        public virtual bool ConsumeKeyboardShortcut(string _shortcut)
        {
            return false;
        }

        /// <summary>
        /// Writes the track name of the item shown in the combo. If the display gadget's Tag is not
        /// a CanvasItem, for example the empty string set by OverrideCanvasItemGadget, it writes
        /// "multi" instead. Does nothing before the combo has been built.
        /// </summary>
        public virtual void SaveLayout(XmlDocument _xmlDoc, XmlElement _parent)
        {
            if (m_comboMultiselect == null) { return; }
            CanvasItem c = m_comboMultiselect.DisplayGadget?.Tag as CanvasItem;

            if (c?.Track != null)
            {
                _parent.SetAttribute("CurrentSelection", c.Track.name);
            }
            else
            {
                _parent.SetAttribute("CurrentSelection", "multi");
            }
        }

        /// <summary>
        /// Acts only on the value "multi", and only when multiselect is supported. It selects list
        /// entry 0, which is where ShowMultiSelectItems puts the multi entry. Any other saved value
        /// leaves the selection unchanged.
        /// </summary>
        public virtual void LoadLayout(XmlNode _node)
        {
            if (m_comboMultiselect == null) { return; }

            XmlAttribute currentSelection = _node.Attributes?["CurrentSelection"];
            if (!string.IsNullOrEmpty(currentSelection?.Value))
            {
                if (SupportsMultiSelect)
                {
                    if (currentSelection.Value == "multi")
                    {
                        m_comboMultiselect.SelectionListBox.SelectListItem(0, true);
                    }
                }
            }
        }

        /// <summary>
        /// Collapses the multiselect row by marking it disabled and setting its height to zero
        /// pixels.
        /// </summary>
        protected void HideMultiSelectLayout(string _layoutid = null)
        {
            if (_layoutid == null)
            {
                _layoutid = "grid_multiselect";
            }

            m_cellMultiselect = m_cellMultiselect ?? this.FindGadget(_layoutid, true);
            if (m_cellMultiselect == null) { return; }
            m_cellMultiselect.RequestDisabled = true;

            // The original height is captured only once, so a second hide does not overwrite it
            // with the zero height set below.
            if (m_cellHeight == null)
            {
                m_cellHeight = m_cellMultiselect.Height;
            }

            //Set Height to 0 pixels, to prevent the row from taking any space in layout
            m_cellMultiselect.Height = GUIMeasurement.NativePixels(0);
        }

        /// <summary>
        /// Rebuilds the combo entries and restores the row if it was hidden. Entries are ordered
        /// with the multi entry first when SupportsMultiSelect is set, then the items in list
        /// order. Example: multiselect on, three items, _selected is the second item; the list
        /// holds 4 entries and selLoc is 2. If _selected is not found, entry 0 is chosen.
        /// </summary>
        protected void ShowMultiSelectItems(IWindowInterface _interface, IList<CanvasItem> _items, CanvasItem _selected = null, string _layoutid = null)
        {
            m_interface = _interface;

            if (_layoutid == null)
            {
                _layoutid = "grid_multiselect";
            }

            m_cellMultiselect = m_cellMultiselect ?? this.FindGadget(_layoutid, true);
            if (m_cellMultiselect == null) { return; }

            // HideMultiSelectLayout sets RequestDisabled when it zeroes the height, so here
            // m_cellHeight holds the height to put back.
            if (m_cellMultiselect.RequestDisabled)
            {
                m_cellMultiselect.RequestDisabled = false;
                m_cellMultiselect.Height = m_cellHeight;
            }

            // Buttons and combo are looked up and given their handlers only on the first call, so
            // each handler is registered once.
            if (m_cycleLeft == null)
            {
                m_cycleLeft = m_cellMultiselect.FindGadget<Button>("btn_left", true);
                m_cycleLeft.OnButtonClick.DoEveryTime(CycleLeft);
            }


            if (m_comboMultiselect == null)
            {
                m_comboMultiselect = m_cellMultiselect.FindGadget<ComboBox>("combo_items", true);
                m_comboMultiselect.SelectionListBox.StyleName = m_comboMultiselect.StyleName + "_listbox";
                m_comboMultiselect.OnSelectionChange.DoEveryTime(this.ComboBoxMultiselectChanged);
                m_comboMultiselect.OnValueChanged.DoEveryTime(this.ComboBoxPostMultiselectChanged);
                // The first build creates the pool. Later calls empty the combo and rewind the
                // pool, so the existing entry gadgets are handed out again instead of new ones
                // being created.
                m_multiselectPool = new GadgetPool("CanvasWindow_ItemMultiselectDropdown", 32);
            }
            else
            {
                m_comboMultiselect.RemoveAllItems(false);
                m_multiselectPool.Reuse();
            }

            if (m_cycleRight == null)
            {
                m_cycleRight = m_cellMultiselect.FindGadget<Button>("btn_right", true);
                m_cycleRight.OnButtonClick.DoEveryTime(CycleRight);
            }

            int count, selLoc;

            // Add a multi select item
            if (SupportsMultiSelect)
            {
                GUIBase entry = this.CreateCanvasItemUIFromPool(_interface, m_multiselectPool);
                OverrideCanvasItemGadget(entry, "SequenceCanvasWindow_Multiselect", new IconTTF( @"Canvas-Icon-Font", @"Canvas_icon_multi_select"));
                m_comboMultiselect.AddItem(entry);
            }

            // count is the number of selectable entries, including the multi entry, and decides
            // below whether cycling is enabled.
            count = this.SupportsMultiSelect ? 1 : 0;
            selLoc = 0;
            // Add each item to combo box
            foreach (CanvasItem citem in _items)
            {
                GUIBase entry = this.CreateAndSetCanvasItemUIFromPool(_interface, citem, m_multiselectPool);
                m_comboMultiselect.AddItem(entry);

                if (citem == _selected)
                {
                    // ItemCount - 1 is the index of the entry just added, and it already includes
                    // the multi entry when present.
                    selLoc = m_comboMultiselect.SelectionListBox.ItemCount - 1;
                }
                count++;
            }

            // Select currently open or first item
            if (selLoc != -1)
            {
                m_comboMultiselect.SelectionListBox.SelectListItem(selLoc, true);
            }

            // Change the behavior of the left and right buttons depending on how many items we can select
            if (count <= 1)
            {
                // With one entry or none there is nothing to cycle to, so both buttons are
                // deactivated.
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
        /// Entries whose Tag is not a CanvasItem, such as the multi entry with its empty-string
        /// Tag, go to ApplyToAllTargets. Item entries go to SingleTargetChanged.
        /// </summary>
        private void ComboBoxMultiselectChanged(GUIBase _g)
        {
            CanvasItem citem = _g.Tag as CanvasItem;
            if (citem == null)
            {
                this.ApplyToAllTargets();
                return;
            }

            this.SingleTargetChanged(citem);
        }

        /// <summary>
        /// Shows m_displayGadget in the closed combo, bound either to the chosen item or to the
        /// multi label and icon.
        /// </summary>
        private void ComboBoxPostMultiselectChanged(string _value)
        {
            // Runs after layout passes until one is updated and produces a non-empty content rect.
            // It then removes itself, so the sizing happens only once.
            void onPostLayoutUpdate(bool _upd, rect _cont, rect _clip)
            {
                if (!_upd || _cont.w == 0 || _cont.h == 0) return;
                m_comboMultiselect.OnPostLayoutUpdate.Remove(onPostLayoutUpdate);
                m_displayGadget.Width = new GUIMeasurement(m_comboMultiselect.RelativeContentRect.w, eGUIMeasurementMode.ActualValuePixels);
                m_displayGadget.Height = new GUIMeasurement(m_comboMultiselect.RelativeContentRect.h, eGUIMeasurementMode.ActualValuePixels);
                m_comboMultiselect.EarlyUpdateChildGadget(m_displayGadget, true, true);
            }

            CanvasItem citem = m_comboMultiselect.DisplayGadget?.Tag as CanvasItem;

            if (m_displayGadget == null || m_displayGadget.Destroyed)
            {
                IList<IGadget> displayList = m_interface.CreateLayout("CanvasWindow_ItemMultiselect");
                if (displayList == null || displayList.Count != 1)
                {
                    // When the layout is missing or yields anything other than one gadget, this is
                    // reported and m_displayGadget is left unchanged.
                    YYDebug.MissingLayout( @"CanvasWindow_ItemMultiselect", @"ComboBoxPostMultiselectChanged");
                }
                else
                {
                    m_displayGadget = (GUIBase)displayList[0];
                }
            }

            if (m_displayGadget != null)
            {
                // A zero-size content rect means the combo has not been laid out yet, so sizing
                // waits for onPostLayoutUpdate. Otherwise the gadget is sized to the rect in
                // actual pixels and laid out at once.
                if (m_comboMultiselect.RelativeContentRect.w == 0 || m_comboMultiselect.RelativeContentRect.h == 0)
                {
                    m_comboMultiselect.OnPostLayoutUpdate.DoEveryTime(onPostLayoutUpdate);
                }
                else
                {
                    m_displayGadget.Width = new GUIMeasurement(m_comboMultiselect.RelativeContentRect.w, eGUIMeasurementMode.ActualValuePixels);
                    m_displayGadget.Height = new GUIMeasurement(m_comboMultiselect.RelativeContentRect.h, eGUIMeasurementMode.ActualValuePixels);
                    m_comboMultiselect.EarlyUpdateChildGadget(m_displayGadget, true, true);
                }

                if (citem != null)
                {
                    BindCanvasItemToGadget(m_displayGadget, citem);
                }
                else
                {
                    OverrideCanvasItemGadget(m_displayGadget, "SequenceCanvasWindow_Multiselect", new IconTTF( @"Canvas-Icon-Font", @"Canvas_icon_multi_select"));
                }

                m_comboMultiselect.OverrideDisplayGadget(m_displayGadget);
            }
        }

        /// <summary>
        /// Selects the entry with the next higher index and wraps from the last entry back to 0.
        /// Example: with 4 entries, index 3 goes to 0.
        /// </summary>
        private void CycleLeft()
        {
            if (m_comboMultiselect == null) { return; }

            int idx = m_comboMultiselect.GetSelectedItemIndex() + 1;
            if (idx >= m_comboMultiselect.SelectionListBox.ItemCount)
            {
                idx = 0;
            }

            m_comboMultiselect.SelectionListBox.SelectListItem(idx, true);
        }

        /// <summary>
        /// Selects the entry with the next lower index and wraps from 0 to the last entry. Example:
        /// with 4 entries, index 0 goes to 3.
        /// </summary>
        private void CycleRight()
        {
            if (m_comboMultiselect == null) { return; }

            int idx = m_comboMultiselect.GetSelectedItemIndex() - 1;
            if (idx < 0)
            {
                idx = m_comboMultiselect.SelectionListBox.ItemCount - 1;
            }

            m_comboMultiselect.SelectionListBox.SelectListItem(idx, true);
        }

        #region Events

        /// <summary>
        /// Called when an item entry is chosen in the combo; does nothing by default.
        /// </summary>
        protected virtual void SingleTargetChanged(CanvasItem _item)
        {

        }

        /// <summary>
        /// Called when an entry without a CanvasItem, such as the multi entry, is chosen; does
        /// nothing by default.
        /// </summary>
        protected virtual void ApplyToAllTargets()
        {

        }

        /**************************************************************************/
        /* Events */

        /// <summary>
        /// This function always returns false because you should not close these windows 
        /// manually, ever.
        /// </summary>
        /// <returns></returns>
        private bool CanCloseWindow()
        {
            return false;
        }

        #endregion

        #region UIItem management

        /// <summary>
        /// Turns a gadget into the multi entry. Its Tag becomes an empty string, so the "as
        /// CanvasItem" checks elsewhere give null. The name uses a localisation key, and the image
        /// shows a font icon. Clearing the render listeners drops any item preview left on a pooled
        /// gadget by an earlier BindCanvasItemToGadget.
        /// </summary>
        private static void OverrideCanvasItemGadget(GUIBase g, string label, IconTTF vectorIcon)
        {
            g.Tag = string.Empty;

            Label uiName = g.FindGadget<Label>("name", true);
            if (uiName != null)
            {
                uiName.LocalisationCaption = label;
            }

            Image uiIcon = g.FindGadget<Image>("image", true);
            if (uiIcon != null)
            {
                uiIcon.Tag = null;
                uiIcon.OnClientRender.ClearListeners();
                uiIcon.FontIcon = vectorIcon;
            }
        }

        /// <summary>
        /// Ties a gadget to an item: the gadget and its image both get the item as Tag. The name's
        /// localisation key is cleared so the track name caption is shown. The image drops any font
        /// icon and draws the item preview on each render.
        /// </summary>
        private static void BindCanvasItemToGadget(GUIBase g, CanvasItem _item)
        {
            g.Tag = _item;

            Label uiName = g.FindGadget<Label>("name", true);
            if (uiName != null)
            {
                uiName.LocalisationCaption = null;
                uiName.Caption = _item.Track.name;
            }

            Image uiIcon = g.FindGadget<Image>("image", true);
            if (uiIcon != null)
            {
                uiIcon.Tag = _item;
                uiIcon.FontIcon = null;
                // Listeners are cleared first so a reused gadget does not keep an earlier item's
                // render callback.
                uiIcon.OnClientRender.ClearListeners();
                uiIcon.OnClientRender.DoEveryTime((_deltatime, _contentarea) =>
                {
                    SequenceHelper.RenderCanvasItemOnImageGadget(uiIcon, _deltatime, _contentarea, uiIcon.DPIPixelToScreenConversion);
                });
            }
        }

        protected GUIBase CreateAndSetCanvasItemUIFromPool(IWindowInterface _interface, CanvasItem _item, GadgetPool _pool = null)
        {
            GUIBase g = CreateCanvasItemUIFromPool(_interface, _pool);
            BindCanvasItemToGadget(g, _item);
            return g;
        }

        /// <summary>
        /// Returns the next gadget from the pool, or creates one from the pool's layout when every
        /// pooled gadget has been handed out since the last Reuse. A null pool means the window's
        /// own m_userPool, which is created on first need. Returns null if the layout cannot be
        /// created.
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

            // When Index is at or past Size, every gadget is in use. Add appends the new one and
            // advances Index, keeping Index equal to the number handed out. Example: after Reuse
            // on a pool of 5, the first five calls poll and the sixth creates a sixth gadget.
            if (_pool.Index >= _pool.Size)
            {
                IList<IGadget> layoutItem = _interface.CreateLayout(_pool.LayoutName);
                if (layoutItem == null || layoutItem.Count != 1)
                {
                    YYDebug.MissingLayout(_pool.LayoutName, @"CreateCanvasItemUIFromPool");
                    return null;
                }

                g = (GUIBase)layoutItem[0];
                // The render hookup is made only at creation; polled gadgets keep the registration
                // from when they were made.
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
        /// Rewinds m_userPool so its gadgets are handed out again; has no effect before the pool
        /// exists.
        /// </summary>
        protected void ReuseCanvasItemUIPool()
        {
            m_userPool?.Reuse();
        }

        /// <summary>
        /// After the base window is destroyed, every gadget that either pool has created is
        /// destroyed too.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            m_userPool?.Free();
            m_multiselectPool?.Free();
        }

        #endregion
    }

    /// <summary>
    /// Holds every gadget created from one layout. Index counts how many have been handed out since
    /// the last Reuse, so Poll is valid only while Index is below Size, which
    /// CreateCanvasItemUIFromPool checks before calling it.
    /// </summary>
    public class GadgetPool
    {
        internal readonly string LayoutName;
        private readonly IList<GUIBase> List;
        public int Index;

        public int Size { get { return List.Count; } }

        public GUIBase Poll()
        {
            return List[Index++];
        }

        public GadgetPool(string _layout, int capacity)
        {
            this.LayoutName = _layout;
            this.List = new List<GUIBase>(capacity);
            this.Index = 0;
        }

        public void Add(GUIBase g)
        {
            this.List.Add(g);
            this.Index++;
        }

        /// <summary>
        /// Clears list item delegates from each gadget and rewinds Index; the gadgets are kept for
        /// reuse.
        /// </summary>
        public void Reuse()
        {
            foreach (var g in this.List)
            {
                ListBox.ClearItemDelegates(g);
            }

            this.Index = 0;
        }

        /// <summary>
        /// Destroys each pooled gadget; the list itself is left as it is.
        /// </summary>
        public void Free()
        {
            foreach (var g in this.List)
            {
                g.Destroy();
            }
        }
    }

    /// <summary>
    /// Instead of opening its own list box, this combo reports open and close through
    /// ToggleExpanded and tracks the state in Active. A closed combo that is deactivated reports
    /// false rather than opening.
    /// </summary>
    public class RedirectedComboBox : ComboBox
    {
        public bool Active { get; set; }

        public Action<bool /*open*/> ToggleExpanded;

        protected override void ToggleListBoxVisibility()
        {
            if (!Active && !Deactivated)
            {
                this.ToggleExpanded?.Invoke(true);
                Active = true;
            }
            else
            {
                this.ToggleExpanded?.Invoke(false);
                Active = false;
            }

            this.DirtyLayout();
        }
    }
}
