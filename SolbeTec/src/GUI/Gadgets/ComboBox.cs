/*
 * Implements a drop-down selector made of three parts: a display area showing the current choice,
 * a selector button, and a list box hosted in a popup window. A list selection, whether from a
 * click, a key or a label search, flows through ListBoxSelection. That method picks the display
 * gadget for the current mode, closes the popup and raises the value-changed event. In editable
 * mode a TextBox replaces the placeholder and its text is the value; in flag mode each item
 * carries a check box, and the value is a comma-joined list of checked tags or labels cached in a
 * string field. While the popup is open, a post-layout handler watches the gadget's on-screen
 * anchor and closes the popup when it moves. Layout load/save and gadget searches are extended to
 * cover the list box, because it lives in the popup rather than in this gadget's child tree.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace SolbeTec.GUI.Gadgets;

/// <summary>
/// Acts as an inspector input, a string-valued input gadget and an editing gadget for the layout
/// editor, on top of being a normal GUI gadget.
/// </summary>
public class ComboBox : GUIBase, IGadget, IInspectorInputGadget, IInputGadget, IEditingGadget
   {
      /// <summary>
      /// Builds every sub-gadget before any handler is hooked, because the handlers below reach
      /// PlaceholderGadget and DropDownSelector. A new combobox starts non-editable, with the
      /// placeholder as the drawn display area.
      /// </summary>
      public ComboBox()
         : base("comboBox")
      {
         // Localisation keys used by the flag-mode display when no item is checked, or when every
         // item is checked.
         FlagModeNoneSelectedLabel = "ComboBox_FlagMode_NoneSelected";
         FlagModeAllSelectedLabel = "ComboBox_FlagMode_AllSelected";
         StyleName = "combobox_panel";
         CreateGadgets();
         // AutoHeight is still false at this point, so this only stores the font; the height is
         // computed when AutoHeight is later switched on.
         AutoHeightFont = IDE.Font;

         AddGadget(PlaceholderGadget);
         AddGadget(DropDownSelector);

         // LayoutUpdateEvent runs on every layout update of the combobox.
         OnLayoutUpdate.DoEveryTime(LayoutUpdateEvent);
         OnRender.DoEveryTime(RenderContent);
         OnMouseDown.DoEveryTime((mx, my, buttons) =>
         {
            // When read-only, a click anywhere on the combobox opens or closes the list, since a
            // read-only text box stops taking mouse events itself.
            if (ReadOnly)
            {
               ToggleListBoxVisibility();
            }
         });
         OnDeactivatedChange.DoEveryTime((_deactivated) =>
         {
            // Deactivation is pushed down to both children so that the placeholder and the
            // selector stop reacting to input along with the combobox.
            PlaceholderGadget.Deactivated = _deactivated;
            DropDownSelector.Deactivated = _deactivated;
         });
      }

      /// <summary>
      /// Cached flag-mode value: the tags of checked items (or their labels when a tag is not a
      /// string) joined with ", ". Null or empty means nothing is checked.
      /// </summary>
      private string m_flagmodeSelection;
      private bool m_readonly;
      private bool m_editable;
      private bool m_autoHeight;
      private FontTTF m_autoheightfont;
      private GUIBase m_displayGadget;
      /// <summary>
      /// Kept so the per-frame post-layout handler registered when the popup opens can remove
      /// itself once the popup is closed.
      /// </summary>
      private SystemWeakEventRegistration<PostLayoutEvent> m_registration_PostLayoutUpdateEvent;

      //Access------------------------------------------------------------------

      public bool ReadOnly
      {
         get { return m_readonly; }
         set
         {
            m_readonly = value;
            if (DisplayGadget is TextBox db)
            {
               // A read-only text box ignores the mouse, which lets the combobox's own mouse-down
               // handler toggle the list instead.
               db.HandleMouseEvents = !m_readonly;
            }
         }
      }

      [CSS("allow_edit", "whether or not the text box portion can be modified", eCSSMode.Style)]
      public bool Editable
      {
         get { return m_editable; }
         set
         {
            // Only a real change swaps the display gadgets, so assigning the same value twice does
            // not create a second text box.
            if (m_editable != value)
            {
               m_editable = value;
               if (value)
               {
                  // The placeholder leaves the child tree; the new text box takes over as the
                  // visible, typeable display.
                  PlaceholderGadget.parent.RemoveGadget(PlaceholderGadget);
                  var _ = DisplayGadget; //Make sure it's not null
                  TextBox t = new TextBox();
                  DisplayGadget = t;
                  DisplayGadget.StyleName = TextboxStyle;
                  // The text box shows this localised default caption while it is empty.
                  t.DefaultLocalisation = m_defaultCaption;

                  (DisplayGadget as TextBox).OnKeyUp.DoEveryTime((_key, _scanCode) =>
                  {
                     // Pressing Down in the text box toggles the list unless the selector is
                     // deactivated; both sides are compared as integer key codes.
                     if ((int)_key == (int)global::Core.CoreOS.Input.Key.Down &&
                         DropDownSelector.Deactivated == false)
                     {
                        ToggleListBoxVisibility();
                     }
                  });
                  (DisplayGadget as TextBox).OnInputComplete.DoEveryTime((_string) =>
                  {
                     // Finishing text entry reports the typed string as the new value, and reports
                     // the text box as edited to editing-gadget listeners.
                     if (OnValueChanged.HasListeners)
                        OnValueChanged.Throw(_string);
                     if (OnGadgetEdited.HasListeners)
                     {
                        OnGadgetEdited.Throw(DisplayGadget);
                     }

                  });

                  // The text box is added as a child only after its handlers are wired.
                  AddGadget(DisplayGadget);
               }
               else
               {
                  // Move the current selection to be the display
                  if (DisplayGadget != null)
                     DisplayGadget.parent.RemoveGadget(DisplayGadget);
                  // Leaving editable mode puts the placeholder back and makes it the display
                  // gadget, until a later selection picks another gadget.
                  AddGadget(PlaceholderGadget);
                  DisplayGadget = PlaceholderGadget;
               }
            }
         }
      }

      /// <summary>
      /// Style applied to the text box when editable mode creates it; the setter also restyles an
      /// existing one.
      /// </summary>
      private string m_textboxStyle = "combobox_text_box";

      [CSS("textbox_style", "style for textbox in editable combobox", eCSSMode.Style)]
      public string TextboxStyle
      {
         get
         {
            return m_textboxStyle;
         }
         set
         {
            m_textboxStyle = value;
            if (DisplayGadget is TextBox tb)
            {
               tb.StyleName = m_textboxStyle;
            }
         }
      }

      private string m_defaultCaption = string.Empty;
      [CSS("localise_default_caption", "Default caption for editable combobox textbox", eCSSMode.Style)]
      public string DefaultCaption
      {
         get { return m_defaultCaption; }
         set
         {
            // If the display is already a text box, the value becomes its empty-text localisation.
            // If the display is some other gadget, the value is only stored.
            m_defaultCaption = value;
            if (DisplayGadget is TextBox tb)
            {
               tb.DefaultLocalisation = m_defaultCaption;
            }
            //If set when we're not editable it's a default label or null
            else if (DisplayGadget == null)
            {
               // With no display yet, a localised label is created so the caption is drawn until
               // something is selected.
               Label l = new Label();
               l.StyleName = "list_box_enum_label";
               l.LocalisationCaption = value;
               DisplayGadget = l;
            }
         }
      }


      /// <summary>
      /// when set true, gadget in this combobox must be a label.  used in visual scripting editor
      /// </summary>
      [CSS("label_only", "whether or not gadgets other than text (labels) can be associated with the list", eCSSMode.Style)]
      public bool LabelOnly { get; set; } = false;

      /// <summary>
      /// Pixels added to the x position of the display gadget's rect when the placeholder draws it.
      /// </summary>
      [CSS("display_margin_left", "the left margin of the displayed gadget", eCSSMode.Style)]
      public int DisplayGadgetMarginLeft { get; set; } = 0;

      [CSS("drop_down_style", "the style used for the pop up window of the drop down", eCSSMode.Style)]
      public string DropDownWindowStyle
      {
         // This and the following style properties forward straight to sub-gadgets created in
         // CreateGadgets, so they work only once construction has run.
         get { return PopupWindow.StyleName; }
         set
         {
            PopupWindow.StyleName = value;
         }
      }
      [CSS("drop_down_selector_style", "the style used for the drop down selector", eCSSMode.Style)]
      public string DropDownSelectorStyle
      {
         get { return DropDownSelector.StyleName; }
         set
         {
            DropDownSelector.StyleName = value;
         }
      }
      [CSS("drop_down_selector_icon_style", "the style used for the drop down selector icon", eCSSMode.Style)]
      public string DropDownSelectorIconStyle
      {
         get { return DropDownSelectorIcon.StyleName; }
         set
         {
            DropDownSelectorIcon.StyleName = value;
         }
      }

      [CSS("listbox_style", "the style used for the selection list box", eCSSMode.Style)]
      public string ListboxStyle
      {
         get { return SelectionListBox.StyleName; }
         set
         {
            SelectionListBox.StyleName = value;
         }
      }

      /// <summary>
      /// A null override, or one whose Value is 0, leaves the display gadget's own colour in place
      /// (see the placeholder render handler).
      /// </summary>
      [CSS("selected_override_colour", "the colour to override the display gadget colour with when rendering in the combobox display panel", eCSSMode.Style)]
      public Colour SelectedOverrideColour { get; set; }

      [CSS("auto_height", " automatically set the gadget height from the label or textbox font", eCSSMode.Style)]
      public bool AutoHeight
      {
         get => m_autoHeight;
         set
         {
            // Height is recalculated only when switching from false to true with a font set;
            // switching off keeps whatever height was last applied.
            if (value == true && m_autoHeight == false && AutoHeightFont != null)
            {
               ComboBox_UpdateAutoHeight(m_autoheightfont);
            }
            m_autoHeight = value;
         }
      }

      [CSS("autoheight_font", "Font used to determine the height of the combobox", eCSSMode.Style)]
      public FontTTF AutoHeightFont
      {
         get => m_autoheightfont;
         set
         {
            // A new font triggers a recalculation only if AutoHeight is already on; a null font
            // just clears the stored one.
            if (value != m_autoheightfont)
            {
               m_autoheightfont = value;
               if (value != null && AutoHeight == true)
               {
                  ComboBox_UpdateAutoHeight(m_autoheightfont);
               }
            }
         }
      }

      private bool m_allowLabelSearch = true;

      /// <summary>
      /// The list box's own AllowLabelSearch is copied from this field once, in CreateGadgets.
      /// Later changes here affect only the placeholder's key-press handler.
      /// </summary>
      [CSS("allow_label_search", "controls whether or not the user can type whilst the list is active and have the flow move to the label matching their text entry, default = true", eCSSMode.Style)]
      public bool AllowLabelSearch
      {
         get { return m_allowLabelSearch; }
         set
         {
            m_allowLabelSearch = value;
         }
      }

      /// <summary>
      /// When true, a selection shows the item's "enum_label" child, or else a new label built from
      /// the item's string Tag.
      /// </summary>
      [CSS("display_tag_property", "Whether to use the selected gadget's Tag property string as a display gadget", eCSSMode.Style)]
      public bool UseTagAsDisplayGadget { get; set; } = false;

      /// <summary>
      /// When set, and UseTagAsDisplayGadget is false, a selection shows the item's child with this
      /// layout id instead of the item itself.
      /// </summary>
      [CSS("display_layout_id", "The layout id of the child gadget to use as a display gadget", eCSSMode.Style)]
      public string DisplayGadgetLayoutID { get; set; } = null;

      [CSS("flag_mode", "Whether this ComboBox is in flag mode", eCSSMode.Style)]
      public bool IsFlagMode { get; set; } = false;

      /// <summary>
      /// When false, an empty flag selection in a non-empty list is replaced by checking or
      /// selecting the item at FlagModeNoneValueIndex.
      /// </summary>
      public bool FlagModeAllowNone { get; set; } = true;
      public int FlagModeNoneValueIndex { get; set; }

      /// <summary>
      /// Value reported by ValueToString in flag mode when nothing is checked; a null value falls
      /// back to an empty string.
      /// </summary>
      public string FlagModeEmptySelectionValue { get; set; }

      public string FlagModeNoneSelectedLabel { get; set; }
      public string FlagModeAllSelectedLabel { get; set; }

      public override string ToolTipCaption
      {
         set
         {
            // Tooltips are mirrored onto the selector button, so hovering either part shows the
            // same text.
            base.ToolTipCaption = value;
            DropDownSelector.ToolTipCaption = value;
         }
      }

      public override string ToolTipLocalisationCaption
      {
         set
         {
            base.ToolTipLocalisationCaption = value;
            DropDownSelector.ToolTipLocalisationCaption = value;
         }
      }

      /// <summary>
      /// Raised with the selected gadget, or with null when a selection is cleared, before the
      /// display gadget is updated.
      /// </summary>
      public WeakEventStruct<ComboBoxSelectionChange> OnSelectionChange = new WeakEventStruct<ComboBoxSelectionChange>();

      //------------------------------------------------------------------------
      //Object tree access

      public GUIBase DisplayGadget
      {
         get { return m_displayGadget; }
         protected set
         {
            if (m_displayGadget != value)
            {
               // The placeholder draws the display gadget, so changing it marks the combobox for
               // rerender.
               m_displayGadget = value;
               RequireRender = true;
            }
         }
      }
      /// <summary>
      /// Stands in for the text box when not editable: it takes clicks, focus and keys, and it
      /// renders DisplayGadget inside its own rect.
      /// </summary>
      private GUIBase PlaceholderGadget { get; set; } //Used when not editable
      public ListBox SelectionListBox { get; private set; }
      protected GUIBase DropDownSelectorIcon;
      private FlowGadget DropDownSelector;

      /// <summary>
      /// returns the currently selected GUIBase from the list
      /// </summary>
      public GUIBase SelectedItem
      {
         get
         {
            if (SelectionListBox != null)
            {
               // Uses the first gadget in the list box's selection. The result is null when there
               // is no selection or the index falls outside the item list.
               int index = GetSelectedItemIndex();
               if (index >= 0 && index < SelectionListBox.Items.Count)
               {
                  return SelectionListBox.Items[index];
               }
            }
            return null;
         }
      }

      public PopupWindow PopupWindow { get; private set; }
      /// <summary>
      /// Whether the list is visible or not
      /// </summary>
      public virtual bool ListVisible
      {
         // The list counts as open whenever the popup's disabled request is off.
         get { return (!PopupWindow.RequestDisabled); }
      }

	  /// <summary>
	  /// Passed by reference to the list box's label search, which builds up typed characters
	  /// across successive key presses.
	  /// </summary>
	  string SearchString = string.Empty; // In case we start using the search string for something else

      //------------------------------------------------------------------------
      //Object tree manipulation
      //Need to be aware of when the list should have a column for extra gadgets
      #region object tree manipulation

      //------------------------------------------------------------------------

      /// <summary>
      /// Explicitly set the display gadget
      /// </summary>
      /// <param name="gadget"></param>
      public void SetDisplayGadget(GUIBase _gadget)
         {
            //Make sure that gadget can be deleted (i.e. not in the list)
            if (_gadget != null && SelectionListBox.Items.Contains(_gadget) == false
               && _gadget != null)
            {
               // A gadget that is already a list item is not assigned here; the selection path
               // below still picks a display for it.
               DisplayGadget = _gadget;
            }
            // Runs the normal selection path with no list index. With null it clears the display,
            // the text or the flag caption. Otherwise it chooses the display for the current mode,
            // closes an open popup and raises value-changed.
            ListBoxSelection(_gadget, -1);
         }

      //------------------------------------------------------------------------

      public void AddItem(GUIBase _gadget)
      {
         // A label-only combobox rejects any non-Label item with an ArgumentException before the
         // list is touched.
         if (LabelOnly == true && !(_gadget is Label))
         {
            throw new ArgumentException("Label only combo box only accepts gadgets of type \"Label\"");
         }

         SelectionListBox.AddListItem(_gadget);

         if (IsFlagMode)
         {
            // In flag mode, the item's check box is either the item itself or its "flag" child.
            // Each toggle of it refreshes the display and raises value-changed.
            var checkBox = GetCheckBoxForItem(_gadget);
            if (checkBox != null)
            {
               checkBox.OnUpdated.DoEveryTime((_checked) =>
               {
                  UpdateFlagModeDisplay(true);
               });
            }
            // The refresh after adding an item does not raise value-changed.
            UpdateFlagModeDisplay();
         }
      }
      //------------------------------------------------------------------------

      public void RemoveItem(GUIBase _gadget)
      {
         // The display is cleared when it is the removed item, so the placeholder stops drawing a
         // gadget that has left the list.
         if (DisplayGadget == _gadget)
         {
            DisplayGadget = null;
         }

         SelectionListBox.RemoveListItem(_gadget);

         if (IsFlagMode)
         {
            UpdateFlagModeDisplay();
         }
      }
      //------------------------------------------------------------------------
      public void RemoveAllItems(bool _bDestroyItems = false)
      {
         // In editable mode the text box stays as the display with its text untouched; otherwise
         // the display is cleared.
         if (!Editable)
         {
            DisplayGadget = null;
         }

         // Removes the first item again and again until the call reports false; _bDestroyItems is
         // passed on to decide whether removed items are destroyed.
         while (SelectionListBox.RemoveListItem(0, _bDestroyItems))
         {
         }

         if (IsFlagMode)
         {
            // Checked items are gone, so the flag display is rebuilt and value-changed is raised
            // if the stored value changed.
            UpdateFlagModeDisplay(true);
         }
      }
      //------------------------------------------------------------------------
      public int GetSelectedItemIndex()
      {
         // Returns -1 when nothing is selected. Multi-select is off, so the first selection is the
         // only one.
         int iGadgetIndex = -1;
         if (SelectionListBox.GadgetSelections.Count > 0)
         {
            iGadgetIndex = SelectionListBox.GetListItemIndex(SelectionListBox.GadgetSelections[0]);
         }
         return iGadgetIndex;
      }

      //------------------------------------------------------------------------

      public GUIBase OverrideDisplayGadget(GUIBase gadget)
      {
         // Assigns and returns the new display gadget, without the list-membership check in
         // SetDisplayGadget and without raising any selection event.
         return DisplayGadget = gadget;
      }

      #endregion object tree manipulation

      //------------------------------------------------------------------------
      //Create

      private void CreateGadgets()
      {
         //The rect gadget which stores the textbox
         PlaceholderGadget = new GUIBase("dummyGadget");
         PlaceholderGadget.StyleName = "disable_mouse_on_deactivate";
         PlaceholderGadget.StyleName = "combobox_title";
         // The placeholder handlers only read the combobox state when an event fires, so they can
         // be wired before the list box exists.
         SetPlaceholderDelegates();

         //List Box (Popup)
         SelectionListBox = new ListBox();
         SelectionListBox.StyleName = "combobox_dropdown_listbox";
         // Clicking empty list space keeps the current selection, and single-select keeps
         // GadgetSelections[0] as the one value.
         SelectionListBox.ClearSelectionOnEmptyClick = false;
         SelectionListBox.MultiSelect = false;
         // This copy is taken once, at creation.
         SelectionListBox.AllowLabelSearch = AllowLabelSearch;
         SetSelectionBoxDelegates();

         //Button that makes the list appear and disappear
         DropDownSelector = new FlowGadget("dropDownSelector");
         DropDownSelector.StyleName = "disable_mouse_on_deactivate";
         DropDownSelector.StyleName = "dropdown_selector";
         SetDropDownDelegates();
         //The down pointing triangle
         DropDownSelectorIcon = new GUIBase();
         DropDownSelectorIcon.StyleName = "dropdown_selector_icon";
         // The icon draws its own content and passes mouse events through, so clicking the
         // triangle reaches the selector and toggles the list.
         DropDownSelectorIcon.OnRender.DoEveryTime(DropDownSelectorIcon.RenderContent);
         DropDownSelectorIcon.HandleMouseEvents = false;
         DropDownSelector.AddChildGadget(DropDownSelectorIcon);

         //Window
         PopupWindow = new PopupWindow();
         // The list box is a child of the popup, not of the combobox. That is why FindGadget,
         // FindGadgets, TraverseGadgets, Save and Destroy handle the list box and popup
         // explicitly.
         PopupWindow.FocusParent = this;
         PopupWindow.AddChildGadget(SelectionListBox, true);

         // Goes through the DropDownWindowStyle setter, which forwards the style to the popup.
         DropDownWindowStyle = "combobox_dropdown";
      }

      private void SetSelectionBoxDelegates()
      {
         // Every list selection, whatever its source, is routed to ListBoxSelection.
         SelectionListBox.OnGadgetSelected.DoEveryTime(ListBoxSelection);
         SelectionListBox.OnSelectionCleared.DoEveryTime(() =>
         {
            // In flag mode the value comes from check boxes rather than from the list selection,
            // so clearing the selection leaves the display alone.
            if (IsFlagMode)
            {
               return;
            }
            // A non-editable combobox drops its display gadget; an editable one keeps its text box
            // but empties the text.
            if (!Editable)
            {
               DisplayGadget = null;
            }
            else
            {
               (DisplayGadget as TextBox).ValueFromString(string.Empty);
            }
         });
         SelectionListBox.OnSelectionCancelled.DoEveryTime(() =>
         {
            // Cancelling closes an open popup. After the next layout pass, focus goes to the
            // display gadget if it sits in the tree, otherwise to the placeholder.
            if (ListVisible && !Deactivated)
            {
               PopupWindow.DeactivatePopup();
               WindowManager.OnPostLayout.DoOnce(() =>
               {
                  IDE.WindowManager.SetFocus(DisplayGadget?.parent != null
                     ? DisplayGadget
                     : PlaceholderGadget, true);
               });
            }
         });
         SelectionListBox.OnGadgetDeSelected.DoEveryTime((_g, _index) =>
         {
            // A deselection reports the current value string to value-changed listeners.
            OnValueChanged.Throw(ValueToString());
         });
      }

      private void SetDropDownDelegates()
      {
         // The selector draws its own content.
         DropDownSelector.OnRender.DoEveryTime(DropDownSelector.RenderContent);

         DropDownSelector.OnMouseDown.DoEveryTime((mx, my, buttons) =>
         {
            ToggleListBoxVisibility();
         });

         // Keyboard flow activation of the selector toggles the list just as a click does.
         DropDownSelector.OnFlowInputAccept.DoEveryTime(ToggleListBoxVisibility);
         DropDownSelector.OnKeyDown.DoEveryTime((_key, _scanCode, _modifiers, _repeat) =>
         {
            // Down or PageDown only opens a closed list and never closes it; the handler returns
            // false for every key.
            if (_key == global::Core.CoreOS.Input.Key.Down || _key == global::Core.CoreOS.Input.Key.PageDown)
            {
               if (ListVisible == false && Deactivated == false)
               {
                  ToggleListBoxVisibility();
               }
            }
            return false;
         });
      }

      private void SetPlaceholderDelegates()
      {
         PlaceholderGadget.OnMouseDown.DoEveryTime((a, b, c) =>
         {
            // Clicking the placeholder toggles the list only when not editable; in editable mode
            // the text box handles input.
            if (!Editable)
            {
               ToggleListBoxVisibility();
            }
         });
         PlaceholderGadget.OnClientRender.DoEveryTime((_dt, _rect) =>
         {
            // Draws the display gadget inside the placeholder's client rect. It temporarily moves
            // the gadget's own content rect, renders, then restores the rect and colour, so a
            // gadget that is also a list item keeps its list position. For example, with _rect.x =
            // 10 and a left margin of 4, the gadget is drawn at x = 14 and then put back.
            if (DisplayGadget != null && DisplayGadget.OnRender.HasListeners)
            {
               //positioning
               var orig = DisplayGadget.RelativeContentRect.Clone();
               // This is the live rect object and is edited in place, while orig is a clone used
               // to restore it afterwards.
               var origrect = DisplayGadget.RelativeContentRect;

               //colouring
               var overriding = SelectedOverrideColour != null && SelectedOverrideColour.Value != 0;
               var origcolor = DisplayGadget.ContentColour;
               if (overriding)
               {
                  DisplayGadget.ContentColour = SelectedOverrideColour;
               }

               CopyRect(origrect, _rect);
               origrect.x += DisplayGadgetMarginLeft;
               DisplayGadget.RenderSimple(_dt, false);
               CopyRect(origrect, orig);

               if (overriding)
               {
                  DisplayGadget.ContentColour = origcolor;
               }
            }
         });
         // Lets the placeholder take keyboard focus, so the key handlers below receive input when
         // the combobox is not editable.
         PlaceholderGadget.AcceptsFlow = true;
         PlaceholderGadget.OnKeyDown.DoEveryTime((_key, _scancode, _modifiers, _repeat) =>
         {
            if (Deactivated == false)
            {
               // Up and Down move the list selection directly, without opening the popup, unless
               // the combobox is deactivated.
               if (_key == global::Core.CoreOS.Input.Key.Up)
               {
                  SelectionListBox.SelectPreviousGadget();
               }
               else if (_key == global::Core.CoreOS.Input.Key.Down)
               {
                  SelectionListBox.SelectNextGadget();
               }
            }
            return false;
         });
         PlaceholderGadget.OnKeyPressed.DoEveryTime((_chr) =>
         {
            // Typing searches labels only while the combobox is active and label search is
            // enabled.
            if (Deactivated != false || AllowLabelSearch == false)
            {
               return;
            }

            // The typed character extends SearchString. A matching label becomes the sole
            // selection; with no match the selection is unchanged.
            var result = SelectionListBox.SearchLabelGadgets(_chr, ref SearchString);

            if (result != null)
            {
               SelectionListBox.SelectSingleGadget(result);
            }
         });
      }

      private static CheckBox GetCheckBoxForItem(GUIBase _item)
      {
         // Returns the item itself if it is a CheckBox, otherwise its child with layout id "flag",
         // or null if neither exists.
         CheckBox result = _item as CheckBox;
         if (result == null)
         {
            result = _item.FindGadget<CheckBox>("flag");
         }
         return result;
      }

      private void UpdateFlagModeDisplay(bool _throwValueChanged = false)
      {
         // Walks every item: labels of checked boxes build the display text, and tags (or labels)
         // build the value; items without a check box are ignored. Example: boxes A, B and C with
         // string tags "a", "b" and none; checking A and C gives display "A, C" and value "a, C".
         string flags = null;
         string values = null;

         // Starts true only for a non-empty list, so an empty list is never reported as
         // all-selected.
         bool allChecked = SelectionListBox.Items.Any();
         foreach (var item in SelectionListBox.Items)
         {
            var checkBox = GetCheckBoxForItem(item);
            if (checkBox != null)
            {
               if (!checkBox.Checked)
               {
                  allChecked = false;
               }
               else if (flags != null)
               {
                  flags += ", " + checkBox.Label;
                  values += ", " + (checkBox.Tag as string ?? checkBox.Label);
               }
               else
               {
                  flags = checkBox.Label;
                  values = checkBox.Tag as string ?? checkBox.Label;
               }
            }
         }

         // A partial selection shows the joined labels. When every box is checked, the localised
         // all-selected label is shown instead. When nothing is checked, the none-selected label
         // is shown if none is allowed; otherwise the display is left unchanged.
         if (!string.IsNullOrEmpty(flags) && !allChecked)
         {
            DisplayGadget = new Label(flags);
         }
         else if (allChecked)
         {
            DisplayGadget = new Label() { LocalisationCaption = FlagModeAllSelectedLabel };
         }
         else if (FlagModeAllowNone)
         {
            DisplayGadget = new Label() { LocalisationCaption = FlagModeNoneSelectedLabel };
         }

         // When none is not allowed and nothing is checked in a non-empty list, the entry at FlagModeNoneValueIndex is
         // checked or selected instead of storing the empty value; that index must be within the
         // item list.
         if (m_flagmodeSelection != values)
         {
            // The new value is stored when none is allowed, when something is checked, or when the
            // list is empty. Otherwise the fallback item is checked, or selected if it has no
            // check box, and the cached value keeps its previous content.
            if (FlagModeAllowNone || !string.IsNullOrEmpty(values) || SelectionListBox.Items.Count == 0)
            {
               m_flagmodeSelection = values;
            }
            else
            {
               var checkBox = GetCheckBoxForItem(SelectionListBox.Items[FlagModeNoneValueIndex]);
               if (checkBox == null)
               {
                  SelectionListBox.SelectListItem(FlagModeNoneValueIndex, true);
               }
               else
               {
                  checkBox.Checked = true;
               }
            }

            // Value-changed is raised only when the computed value differed from the cached one
            // and the caller asked for it.
            if (_throwValueChanged && OnValueChanged.HasListeners)
            {
               OnValueChanged.Throw(ValueToString());
            }
         }
      }

      private void UpdateFlagModeSelection(string _selection)
      {
         // Splits the value on commas and trims each part, so "a, C" becomes "a" and "C". Each
         // check box is then checked exactly when its tag (or label) matches one part, and
         // unchecked otherwise.
         string[] splitted = _selection.Split(',');
         for (int i = 0; i < splitted.Length; i++)
         {
            splitted[i] = splitted[i].Trim();
         }

         foreach (var item in SelectionListBox.Items)
         {
            var checkBox = GetCheckBoxForItem(item);
            if(checkBox != null)
            {
               string tag = checkBox.Tag as string ?? checkBox.Label;
               checkBox.Checked = splitted.Contains(tag);
            }
         }
      }

      //------------------------------------------------------------------------

      public void AddEnumListWithHelp(Type _enumType, params string[] _help)
      {
         // Enum lists show the item's "enum_label" child as the display gadget; this variant
         // passes false for the wrapped flag, unlike AddEnumListWithHelpWrapped.
         DisplayGadgetLayoutID = "enum_label";
         SelectionListBox.AddEnumListWithHelp(_enumType, false, _help);
      }

      public void AddEnumListOrderWithHelp(Type _enumType, IList<int> _order, string _helpKey)
      {
         DisplayGadgetLayoutID = "enum_label";
         // Same display rule as above; the enum values are added in the order given by _order.
         SelectionListBox.AddEnumListOrderWithHelp(_enumType, false, _order, _helpKey);
      }
      /// <summary>
      /// Add a list of Enum values to the list box, adding an "enum_label" layout ID child gadget
      /// </summary>
      /// <param name="_enumType">The enum type to list</param>
      /// <param name="_help">An optional array of helper tooltips in the order of the enum definition</param>
      public void AddEnumListWithHelpWrapped(Type _enumType, params string[] _help)
      {
         // Same as AddEnumListWithHelp except that the list box is asked for its wrapped layout.
         DisplayGadgetLayoutID = "enum_label";
         SelectionListBox.AddEnumListWithHelp(_enumType, true, _help);
      }

      public static CheckBox MakeEnumCheckBoxItem(Type _enumType, string _enumName)
      {
         // Builds a flag-mode item. The check box has layout id "flag", so GetCheckBoxForItem
         // finds it, and its Tag holds the enum name, which becomes the flag value. The label key
         // follows "ListBoxEnum_<type>_<name>": an enum named Colours with member Red gives
         // "ListBoxEnum_Colours_Red". The key is used as localised text if the language has it,
         // and as plain text otherwise.
         string helpkey = "ListBoxEnum_" + _enumType.Name + "_" + _enumName;
         CheckBox item = new CheckBox();
         item.StyleName = "checkbox_enum_label";
         item.LayoutID = new("flag");
         if (Language.HasString(helpkey))
         {
            item.LocalisedLabel = helpkey;
         }
         else
         {
            item.Label = helpkey;
         }
         item.Tag = _enumName;
         return item;
      }

      //------------------------------------------------------------------------

      protected void ComboBox_UpdateAutoHeight(FontTTF _font)
      {
         if (_font != null)
         {
            // Height is the font height plus the placeholder's top and bottom margins, in screen
            // pixels, divided back into DPI pixels. Example: font 20 with margins 2 and 2 at a
            // conversion of 2.0 gives (20 + 2 + 2) / 2 = 12.
            float dpiToScreen = DPIPixelToScreenConversion;

            GUIMeasurement height = GUIMeasurement.DpiPixels(
                  (_font.FontForCurrentDPI().FontHeight +
                  GUILayout.CalculateValue(dpiToScreen, PlaceholderGadget.MarginTop, 0, 0, 1) +
                  GUILayout.CalculateValue(dpiToScreen, PlaceholderGadget.MarginBottom, 0, 0, 1))
                     / dpiToScreen);

            // Assigns only on a real change, so an unchanged height does not touch the Height
            // property.
            if (!height.Equals(Height))
            {
               Height = height;
            }
         }
      }
      //------------------------------------------------------------------------
      //Use

      private void SelectionChanged(GUIBase _selection)
      {
         // Selection-change listeners are notified only when any exist.
         if (OnSelectionChange.HasListeners)
         {
            OnSelectionChange.Throw(_selection);
         }
      }

      private void CopyRect(rect _dest, rect _source)
      {
         // Copies fields into the existing rect object instead of swapping references, because the
         // gadget's rect is edited in place.
         _dest.x = _source.x;
         _dest.y = _source.y;
         _dest.w = _source.w;
         _dest.h = _source.h;
      }

      private void ProcessDetachedPopupWindow()
      {
         // Continues only while the combobox is alive and enabled, the popup is closed, and the
         // display gadget has not been destroyed.
         if (Destroyed || RequestDisabled || PopupWindow?.RequestDisabled != true || DisplayGadget?.Destroyed == true)
         {
            return;
         }

         //The popup window won't re-render unless it's dirty, as it's not consider as part of the main tree
         if (DisplayGadget?.Layout.DirtyLayout == true)
         {
            // A display gadget taken from the list lives inside the closed popup, so the popup is
            // laid out here to settle the gadget's dirty layout.
            DoPopupWindowLayoutPass();
         }
         if (DisplayGadget?.RequireRender == true)
         {
            // The render request moves from the display gadget to the placeholder, which is what
            // actually draws it while the popup is closed.
            PlaceholderGadget.RequireRender = true;
            DisplayGadget.RequireRender = false;
         }
      }

      ///////////////////////////////////////////////////////////////////

      //This is only for when we have a detatched popup window but still want the combobox gadget to redraw and update
      private void LayoutUpdateEvent(bool _updated, rect _contentArea, rect _clipArea)
      {
         // Runs on every layout update; the popup check comes first so a display gadget inside a
         // closed popup keeps updating.
         ProcessDetachedPopupWindow();
         if (_updated)
         {
            Window win = GetParentWindow();
            if (win != null)
            {
               // After a real layout change, the popup adopts the owner of the window that
               // contains the combobox.
               PopupWindow.Owner = win.Owner;
            }
         }

         WindowManager.OnPostLayout.DoOnce(() =>
         {
            // After this layout pass, the list box tree is marked dirty so it lays out again,
            // unless it has been destroyed.
            if (SelectionListBox != null && !SelectionListBox.Destroyed)
            {
               SelectionListBox.DirtyLayoutTree();
            }
         });
      }

      private void PostLayoutUpdateEvent()
      {
         if (!Destroyed && ListVisible)
         {
            // Runs after each layout pass while the list is open. If the combobox's bottom-left
            // anchor has moved from where the popup opened, the toggle closes the popup.
            if (new point(AbsoluteContentRect.x, AbsoluteContentRect.bottom) != m_activatedPopupPosition)
            {
               ToggleListBoxVisibility();
            }
         }
         else
         {
            // Once the list is closed or the combobox is destroyed, the handler unregisters
            // itself.
            m_registration_PostLayoutUpdateEvent?.Remove();
         }
      }

      //-----------------------------------------------------------------------

      public override void Destroy()
      {
         // Listeners are dropped first. The popup is destroyed explicitly because it is not in the
         // combobox's child tree.
         OnSelectionChange.ClearListeners();
         OnValueChanged.ClearListeners();
         //Window destroy the gadget
         PopupWindow.Destroy();
         base.Destroy();
      }

      //---------------------------------
      // IInputGadget

      public bool IsLengthyInputOperation => true;
      public bool BlockShiftShortcuts => false;

      public string ValueToString()
      {
         if (IsFlagMode)
         {
            // Flag mode reports the cached flag string; editable mode reports the text box text;
            // otherwise the list box formats its selection.
            return !string.IsNullOrEmpty(m_flagmodeSelection) ? m_flagmodeSelection : (FlagModeEmptySelectionValue ?? string.Empty);
         }

         return Editable ? (DisplayGadget as TextBox).Text : SelectionListBox.ValueToString();
      }

      public void ValueFromString(string _value)
      {
         // Editable mode writes the text directly, turning null into an empty string; the list box
         // is still asked to select the matching item.
         if (Editable)
         {
            (DisplayGadget as TextBox).Text = _value ?? string.Empty;
         }
         SelectionListBox.ValueFromString(_value);

         // In flag mode a different value is cached, check boxes are set from it, and the display
         // is rebuilt without raising value-changed.
         if (IsFlagMode && m_flagmodeSelection != _value)
         {
            m_flagmodeSelection = _value;
            UpdateFlagModeSelection(_value);
            UpdateFlagModeDisplay();
         }
      }

      /// <summary>
      /// Backing field for OnValueChanged.
      /// </summary>
      private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();

      public ref WeakEventStruct<InputValueChanged> OnValueChanged
      {
         // Returned by reference, so callers work directly on the backing field.
         get { return ref m_backing_OnValueChanged; }
      }

      public bool HookOnValueChanged => true;

      //---------------------------------
      // IInspectorInputGadget

      public eInspectorCoalesceState CurrentState { get; protected set; }

      protected override bool ShouldUpdateFromBoundInspectable()
      {
         // Bound-property refreshes are skipped during an undo action or while the list is open,
         // so an outside update cannot replace a choice in progress.
         return UndoManager.CurrentAction == null && !ListVisible;
      }

      public void ChangeInspectorState(eInspectorCoalesceState _state)
      {
         CurrentState = _state;
         RequireRender = true;

         // Resets to the plain inspector style first, so a previous differing, error or disallowed
         // style does not linger for other states.
         StyleName = "combobox_inspector_reset";

         switch (_state)
         {
            case eInspectorCoalesceState.Differing:
               StyleName = "combobox_inspector_differing";
               break;

            case eInspectorCoalesceState.Error:
               StyleName = "combobox_inspector_error";
               break;

            case eInspectorCoalesceState.Disallowed:
               StyleName = "combobox_inspector_disallowed";
               break;
         }
      }

      //------------------------------------------------------------------------
      //Protected

      protected override void SetFromBoundProperty(object _propertyValue)
      {
         // With an empty list and an enum-typed bound property, the enum values are filled in
         // before the base class applies the value.
         if (SelectionListBox.ItemCount == 0)
         {
            //Bit hacky, but not sure how this could be done rationally?
            Type propertyType = m_bindProperty.PropertyType;
            if (propertyType.IsEnum)
            {
               SelectionListBox.AddEnumList(propertyType);
            }
         }

         base.SetFromBoundProperty(_propertyValue);
      }

      private point m_activatedPopupPosition = new point();

      protected virtual void ToggleListBoxVisibility()
      {
         // Opening registers the post-layout position watcher, records the content rect's
         // bottom-left as the anchor, and opens the popup there. It then scrolls to the selection,
         // sizes the popup and resets the list's search text. In any other case the popup is
         // closed.
         if (ListVisible == false && Deactivated == false)
         {
            m_registration_PostLayoutUpdateEvent = WindowManager.OnPostLayout.DoEveryTime(PostLayoutUpdateEvent);
            rect absolute = AbsoluteContentRect;
            m_activatedPopupPosition.x = absolute.x;
            m_activatedPopupPosition.y = absolute.bottom;
            PopupWindow.ActivateAt(m_activatedPopupPosition);
            SelectionListBox.ScrollToSelectedItem();
            DoPopupWindowLayoutPass();
            SelectionListBox.SearchString = string.Empty;
         }
         else
         {
            PopupWindow.DeactivatePopup();
         }
         // Layout is dirtied after either branch.
         DirtyLayout();
      }

      /// <summary>
      /// Extra height, in native pixels, added to the computed popup height.
      /// </summary>
      protected int PopupWindowHeightAddition { get; set; }

      private void DoPopupWindowLayoutPass()
      {
         var drawn = RelativeContentRect;
         // The popup width is matched to the combobox width whenever it is unset or different.
         if (PopupWindow.Width == null || PopupWindow.Width.ToPixels(this) != drawn.w)
         {
            PopupWindow.Width = GUIMeasurement.NativePixels(drawn.w);
         }

         // Remembers whether the popup was closed at call time; an empty list closes it only if it
         // was open.
         bool disabled = PopupWindow.RequestDisabled;

         PopupWindow.OnLayoutUpdate.DoOnce((_updated, _content, _clip) =>
         {
            if (PopupWindow.Destroyed)
            {
               return;
            }

            //Ensure list box is laid out so it has valid properties
            PopupWindow.EarlyUpdateChildGadget(SelectionListBox, true, true);
            if (SelectionListBox.ItemCount > 0)
            {
               float dpiConv = DPIPixelToScreenConversion;

               //Base height on the bottom of where the children are, as it includes padding and clip information
               float height = SelectionListBox.Items[SelectionListBox.ItemCount - 1].Layout.GetRelativeAreaRect().bottom;
               if (SelectionListBox.Clip != null)
               {
                  height += GUILayout.CalculateValue(dpiConv, SelectionListBox.Clip[1], 0, 0, 1); //Top
                  height += GUILayout.CalculateValue(dpiConv, SelectionListBox.Clip[3], 0, 0, 1); //Bottom
               }

               //Add on the horizontal scroll bar
               ScrollBar horiz = SelectionListBox.ScrollBars[1];
               if (horiz != null && SelectionListBox.Layout.ChildAreaRect.right > SelectionListBox.RelativeClipRect.w)
               {
                  height += horiz.RelativeContentRect.h;
               }

               height += PopupWindowHeightAddition;

               PopupWindow.Height = GUIMeasurement.NativePixels(height);
               PopupWindow.Layout.AdjustAreaDimensions(dpiConv, 0, height - PopupWindow.RelativeContentRect.h, true);
               PopupWindow.AbovePosOffset = RelativeContentRect.h;
            }
            else if (!disabled)
            {
               // An empty list has nothing to show, so an open popup is closed and focus returns
               // to the display or the placeholder after the next layout pass.
               PopupWindow.DeactivatePopup();
               WindowManager.OnPostLayout.DoOnce(() =>
               {
                  IDE.WindowManager.SetFocus(DisplayGadget?.parent != null
                     ? DisplayGadget
                     : PlaceholderGadget, true);
               });
            }
         });

         //Trick
         PopupWindow.RequestDisabled = false;
         // The popup is marked enabled just long enough for EarlyUpdateGadget to lay it out now,
         // then its previous state is restored; this is how a closed popup still gets laid out.
         EarlyUpdateGadget(PopupWindow, true, true);
         PopupWindow.RequestDisabled = disabled;
      }

      //------------------------------------------------------------------------
      //Callbacks

      private void ListBoxSelection(GUIBase _gadget, int _listIndex)
      {
         // Selection-change listeners hear about the selection before the display is updated.
         SelectionChanged(_gadget);
         if (_gadget == null)
         {
            // A cleared flag selection shows the none-selected caption and empties the cached
            // value.
            if (IsFlagMode)
            {
               (DisplayGadget as Label).LocalisationCaption = FlagModeNoneSelectedLabel;
               m_flagmodeSelection = string.Empty;
            }
            else if (!Editable)
            {
               DisplayGadget = null;
            }
            else
            {
               (DisplayGadget as TextBox).ValueFromString(string.Empty);
            }
            return;
         }

         if (Editable)
         {
            // The text box gets the item's caption: from the item itself if it is a Label, else
            // from its first Label descendant, else from the item's type name. The cursor is then
            // moved to the end of the text.
            string caption = string.Empty;
            if (_gadget is Label)
            {
               caption = (_gadget as Label).Caption;
            }
            else
            {
               List<GUIBase> labelGadgets = new List<GUIBase>();
               _gadget.FindGadgets(typeof(Label), labelGadgets, true);
               if (labelGadgets.Count > 0)
               {
                  caption = (labelGadgets[0] as Label).Caption;
               }
               else
               {
                  caption = _gadget.GetType().ToString();
               }
            }
            (DisplayGadget as TextBox).Text = caption;
            (DisplayGadget as TextBox).SetTextCursorToEnd();
         }
         else if (IsFlagMode)
         {
            //Double clicking check boxes results in two mouse click events
            var checkBox = GetCheckBoxForItem(_gadget);
            // A click on the check box has already toggled it, so only selections made while the
            // pointer is outside the box flip it here.
            if (checkBox != null && (checkBox.SysFlags & eSystemFlags.MouseIn) == 0)
            {
               checkBox.Checked = !checkBox.Checked;
            }
         }
         else if (UseTagAsDisplayGadget == true)
         {
            // A child "enum_label" is preferred. Otherwise a new label shows the item's string
            // Tag, as a localisation key if the language has that string and as plain text if not.
            Label defaultLabelChild = _gadget.FindGadget<Label>("enum_label");
            if (defaultLabelChild != null)
            {
               DisplayGadget = defaultLabelChild;
            }
            else
            {
               Label enumlabelObj = new Label();
               DisplayGadget = enumlabelObj;
               string helpkey = _gadget.Tag as string ?? string.Empty;
               if (Language.HasString(helpkey))
               {
                  enumlabelObj.LocalisationCaption = helpkey;
               }
               else
               {
                  enumlabelObj.Caption = helpkey;
               }
            }
         }
         else if (!String.IsNullOrEmpty(DisplayGadgetLayoutID))
         {
            // If no child has that layout id, the result is null and the display is left empty.
            var gad = _gadget.FindGadget(DisplayGadgetLayoutID);
            DisplayGadget = gad;
         }
         else
         {
            DisplayGadget = _gadget;
         }

         // Flag mode keeps the popup open so several boxes can be toggled in one visit.
         if (ListVisible && !IsFlagMode)
         {
            ToggleListBoxVisibility();
         }

         if (OnValueChanged.HasListeners)
         {
            OnValueChanged.Throw(ValueToString());
         }

         // When the combobox holds focus and the display is a text box, focus moves into the text
         // box.
         if (IDE.WindowManager.ActiveGadget == this && DisplayGadget is TextBox)
         {
            IDE.WindowManager.SetFocus(DisplayGadget, true);
         }
      }

      #region LoadSave

      //Can't be inherited because the "is" in the basic methods below is a deal breaker
      public void Load(XmlElement _node)
      {
         // Uses the shared basic loader.
         LayoutManager.BasicLoad(this, _node);
      }

      public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
      {
         // After the basic layout, each "ListBoxItems" child is loaded into the list box's stack
         // panel and registered as a list item.
         LayoutManager.BasicAddLayout(this, _node, _instance, true);
         foreach (XmlElement children in _node.ChildNodes)
         {
            if (children.Name == "ListBoxItems")
            {
               LayoutManager.AddGadgets(SelectionListBox.StackPanel, children, _instance, (x) =>
               {
                  SelectionListBox.AddListItem(x);
               });
            }
         }
      }

      public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
      {
         XmlElement saveNode = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
         // Saves editable mode under the same attribute name as the Editable style property.
         saveNode.SetAttribute("allow_edit", Editable.ToString());

         // The list box is saved under this node with the combobox's owner layout. Its child
         // elements are then moved up into this node and the wrapper element is removed.
         SelectionListBox.OwnerLayout = OwnerLayout;
         XmlElement listBoxItems = SelectionListBox.Save(saveNode, _parentDocument);
         foreach (XmlElement children in listBoxItems.ChildNodes)
         {
            saveNode.AppendChild(children);
         }
         saveNode.RemoveChild(listBoxItems);
         // The display gadget is excluded from the saved contents.
         List<GUIBase> ignores = new List<GUIBase>() { DisplayGadget };
         LayoutManager.SaveContents(this, saveNode, _parentDocument, ignores);

         return saveNode;
      }

      public override GUIBase FindGadget(string _layoutid, bool _recurse = true)
      {
         // Searches the list box itself, then its descendants, then the ordinary children, because
         // the list box is outside the child tree.
         if (SelectionListBox.LayoutID != null && SelectionListBox.LayoutID.Name == _layoutid)
         {
            return SelectionListBox;
         }
         GUIBase foundChild = SelectionListBox.FindGadget(_layoutid, _recurse);
         if (foundChild != null)
         {
            return foundChild;
         }
         return base.FindGadget(_layoutid, _recurse);
      }

      public override void FindGadgets(Type _type, List<GUIBase> _gadgets,
        bool _recurse = true, bool _includederived = false, bool _includeContextMenu = true)
      {
         base.FindGadgets(_type, _gadgets, _recurse, _includederived, _includeContextMenu);
         // The list box is added on an exact type match, or on a derived match when
         // _includederived is set; its own descendants are then searched with context menus
         // included.
         if (SelectionListBox.GetType() == _type ||
               (_includederived == true && _type.IsInstanceOfType(SelectionListBox)))
         {
            _gadgets.Add(SelectionListBox);
         }
         SelectionListBox.FindGadgets(_type, _gadgets, _recurse,
                       _includederived, true);
      }

      public override void TraverseGadgets(Func<GUIBase, bool> _func, bool _includeContextMenu = true)
      {
         base.TraverseGadgets(_func, _includeContextMenu);
         // The visitor decides whether traversal descends into the list box.
         if (_func(SelectionListBox))
         {
            SelectionListBox.TraverseGadgets(_func, _includeContextMenu);
         }
      }

      #endregion LoadSave

      #region IEditingGadget

      private WeakEventStruct<EditingGadgetChanged> m_OnGadgetEdited = new WeakEventStruct<EditingGadgetChanged>();

      /// <summary>
      /// Returned by reference so callers act on the stored event field.
      /// </summary>
      public ref WeakEventStruct<EditingGadgetChanged> OnGadgetEdited => ref m_OnGadgetEdited;

      //------------------------------------------------------------------------
      //Layout and naming stuff

      public virtual List<GUIBase> SelectedForEdit(ContextMenu _menu)
      {
         // Returns null: selecting the combobox itself for editing adds nothing.
         return null;
      }

      public virtual List<GUIBase> ChildSelectedForEdit(GUIBase _gadget, ContextMenu _menu)
      {
         if (PopupWindow != null)
         {
            // While a child is being edited, the popup width is re-synced and the list scrolls to
            // that child.
            PopupWindow.Width = GUIMeasurement.NativePixels(RelativeContentRect.w);
         }

         SelectionListBox.ScrollToItem(_gadget);

         return null;
      }

      public virtual void ChildSelectedForDelete(GUIBase _gadget)
      {
         // Only a deletion of the list's stack panel is forwarded to the list box.
         if (_gadget == SelectionListBox.StackPanel)
         {
            SelectionListBox.ChildSelectedForDelete(_gadget);
         }
      }

      public virtual bool BlockHierarchyDraggingForGadget(GUIBase _gadget)
      {
         // The list's stack panel cannot be dragged in the hierarchy.
         return _gadget == SelectionListBox.StackPanel;
      }

      public virtual List<EditingGadgetProperty> GetAdditionalPropertiesForGadget(GUIBase _gadget)
      {
         return null;
      }

      public virtual void UpdateAdditionalPropertiesForGadget(GUIBase _gadget, Dictionary<string, string> _attributes)
      {
         if (_gadget != null && PopupWindow != null)
         {
            // The popup width is re-synced after the edited gadget's next layout update.
            _gadget.OnLayoutUpdate.DoOnce((_updated, _content, _clip) =>
            {
               PopupWindow.Width = GUIMeasurement.NativePixels(RelativeContentRect.w);
            });
         }
      }

      /// <summary>
      /// Example use - attaching button colour to asset
      /// </summary>
      /// <param name="_gadget"></param>
      /// <returns></returns>
      public virtual string AdditionalHierarchyInfo(GUIBase _gadget)
      {
         return null;
      }

      public virtual GUIBase FindMouseOverLayoutGadget(GUIBase _gadget)
      {
         // Hovering anywhere inside resolves to the combobox as a whole in the layout editor.
         return this;
      }
      #endregion IEditingGadget
   }
