/*
 * Compact inspector gadget that edits a FlexValue, a number paired with an eYGUnit. A numeric
 * textbox holds the number, and a small button inside it shows the unit label and opens or closes
 * a popup list of unit names. An edit in either control goes through UpdateValueFromGadget, which
 * builds a new FlexValue, raises OnValueChanged and then redraws the controls through
 * UpdateGadgetFromValue. While redrawing, m_ignoreInspectableChanged is set so the controls' own
 * change events do not feed back in. Values from the bound inspectable arrive through
 * SetFromInspectableProperty, and m_value is written back through ApplyToBoundInspectable.
 */
using System;
using System.Linq;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Utils;


namespace SolbeTec.Plugins.RoomEditor
{
    public class InspectorFlexValueCompact : ScrollPanel, IInspectorInputGadget, IInputGadget
    {

        /// <summary>
        /// These three style flags are read only by PopulateCombo, which runs once after layout
        /// creation, so changing a flag later does not rebuild the list by itself.
        /// </summary>
        [CSS("no_auto", "omit auto from unit type selection", eCSSMode.Style)]
        public bool NoAuto { get; set; }

        [CSS("no_undefined", "omit undefined from unit type selection", eCSSMode.Style)]
        public bool NoUndefined { get; set; }

        [CSS("value_help", "show help for dropdown values", eCSSMode.Style)]
        public bool ValueHelp { get; set; }

        public NumericTextBox m_textbox;
        private ListBox m_listbox;
        private Button m_button;
        private PopupWindow m_popupWin;
        /// <summary>
        /// Can become null when SetFromInspectableProperty receives something that is not a
        /// FlexValue. UpdateValueFromGadget and UpdateGadgetFromValue both check for this.
        /// </summary>
        private FlexValue m_value = new FlexValue();

        /// <summary>
        /// Assigning a value also redraws the textbox, the list selection and the button label.
        /// </summary>
        public FlexValue Value
        {
            get
            {
                return m_value;
            }
            set
            {
                m_value = value;
                UpdateGadgetFromValue();
            }
        }

        /// <summary>
        /// Property name used for px/percent conversion when no bound inspectable supplies an
        /// attached property name.
        /// </summary>
        internal string PropertyName { get; set; }

        /// <summary>
        /// Sets the width of the unit button and also the right clip of the textbox text, so the
        /// number stops short of the button.
        /// </summary>
        private static int kButtonWidth = 16;
        /// <summary>
        /// Bottom-left corner of this gadget when the popup opened. PostLayoutUpdateEvent compares
        /// against it to close the popup once the gadget moves.
        /// </summary>
        private point m_activatedPopupPosition = new point();

        private SystemWeakEventRegistration<PostLayoutEvent> m_registration_PostLayoutUpdateEvent;

        /// <summary>
        /// The popup counts as open whenever it is not RequestDisabled.
        /// </summary>
        private bool ListVisible
        {
            get
            {
                return !m_popupWin.RequestDisabled;
            }
        }

        public InspectorFlexValueCompact()
        {
            AllowInspectableBinding = true;

            Height = GUIMeasurement.DpiPixels(24f);

            m_textbox = new NumericTextBox();
            m_textbox.StyleName = "inspector_numeric_textbox";
            m_textbox.InputType = eNumericInputType.Integer;
            m_textbox.TextBoxHasButtons = false;
            m_textbox.Width = null;
            // The button is placed inside the textbox at its right edge, so the text area is
            // clipped by the same width.
            m_textbox.TextBox.Clip[(int)eGUIEdge.Right] = GUIMeasurement.DpiPixels((float)kButtonWidth);

            m_button = new Button();
            m_button.Label = "px";
            m_button.LabelColour = new Colour(0xFFFFC080);
            m_button.Width = GUIMeasurement.DpiPixels((float)kButtonWidth);
            m_button.Right = GUIMeasurement.ZeroDpiPixels;
            m_button.LabelGadget.AutoEllipsis = false;
            m_button.StyleName = "no_frame_button";
            m_button.AcceptsFlow = false;
            m_textbox.AddGadget(m_button);


            m_listbox = new ListBox();
            m_listbox.StyleName = "combobox_dropdown_listbox";

            m_popupWin = new PopupWindow();
            m_popupWin.FocusParent = this;
            m_popupWin.StyleName = "combobox_dropdown";
            m_popupWin.OnLayoutCreated.Throw();

            m_popupWin.AddChildGadget(m_listbox, true);
            m_popupWin.ClampToView = false;

            AddChildGadget(m_textbox);

            // Typing changes only the number, so no px/percent conversion is requested here.
            m_textbox.OnValueChanged.DoEveryTime((string _strVal) => this.UpdateValueFromGadget());

            m_listbox.OnValueChanged.DoEveryTime(
                delegate (string _strVal)
                {
                    if (ListVisible)
                    {
                        ToggleListBoxVisibility();
                    }

                    // The popup is closed before the value is applied. Unit conversion happens
                    // only when this preference is on, and it defaults to off.
                    bool convertMeasurement =
                        PreferencesManager.Get<bool>("cloud.Room Editor.UILayers.convertPixPercent", false);
                    UpdateValueFromGadget(convertMeasurement);
                });
            m_button.OnMouseDown.DoEveryTime(
                delegate (float _x, float _y, eMouseButtons _buttons)
                {
                    ToggleListBoxVisibility();
                });

            // The list is filled once the layout exists, after any style flags have been applied.
            OnLayoutCreated.DoOnce(PopulateCombo);
        }

        public override void Destroy()
        {
            base.Destroy();

            // The popup window is never added as a child of this gadget, so it is destroyed here
            // after the base.
            m_popupWin?.Destroy();
        }

        protected virtual void ToggleListBoxVisibility()
        {
            // Opens only when the popup is closed and this gadget is active. In every other case,
            // including a deactivated gadget, the popup is deactivated.
            if (!ListVisible && !Deactivated)
            {
                // This registration stays in place until PostLayoutUpdateEvent finds the popup
                // closed or this gadget destroyed, and then removes itself.
                m_registration_PostLayoutUpdateEvent = WindowManager.OnPostLayout.DoEveryTime(PostLayoutUpdateEvent);

                rect absoluteContentRect = AbsoluteContentRect;

                m_activatedPopupPosition.x = absoluteContentRect.x;
                m_activatedPopupPosition.y = absoluteContentRect.bottom;

                // Right-aligns the popup with this gadget. For example, a content right edge of
                // 300 and a popup MinWidth of 120 place the popup's left edge at 180.
                point position = new point(absoluteContentRect.right - m_popupWin.MinWidth.value, absoluteContentRect.bottom);
                m_popupWin.ActivateAt(position);
                m_listbox.ScrollToSelectedItem();

                DoPopupWindowLayoutPass();
            }
            else
            {
                m_popupWin.DeactivatePopup();
            }

            DirtyLayout();
        }

        /// <summary>
        /// Queues a one-off layout handler that sizes the popup to its items, then forces an early
        /// layout update so that handler runs now. RequestDisabled is cleared for that update and
        /// then restored to its earlier state.
        /// </summary>
        private void DoPopupWindowLayoutPass()
        {
            m_popupWin.OnLayoutUpdate.DoOnce((bool _updated, rect _content, rect _clip) =>
            {
                // The popup may be destroyed before this deferred callback runs.
                if (m_popupWin.Destroyed)
                {
                    return;
                }

                m_popupWin.EarlyUpdateChildGadget(m_listbox, true, true);

                int itemCount = m_listbox.ItemCount;
                // An empty list closes the popup instead of showing a zero-height window.
                if (itemCount <= 0)
                {
                    m_popupWin.DeactivatePopup();
                    return;
                }

                float screenConversion = m_listbox.DPIPixelToScreenConversion;
                // Height is the bottom of the last item, plus the list's top and bottom clip, plus
                // the horizontal scrollbar when the content is wider than the clip. For example,
                // 96 + 2 + 2 + 12 = 112.
                float popupHeight = m_listbox.Items[itemCount - 1].Layout.GetRelativeAreaRect(0).bottom;
                var listClip = m_listbox.Clip;
                if (listClip != null)
                {
                    popupHeight += GUILayout.CalculateValue(screenConversion, listClip[1], 0f, 0f, 1f);
                    popupHeight += GUILayout.CalculateValue(screenConversion, listClip[3], 0f, 0f, 1f);
                }

                ScrollBar horizontalBar = m_listbox.ScrollBars[(int)eGUIDirection.Horizontal];
                bool overflowsWidth = m_listbox.Layout.ChildAreaRect.right > m_listbox.RelativeClipRect.w;
                if (horizontalBar != null && overflowsWidth)
                {
                    popupHeight += horizontalBar.RelativeContentRect.h;
                }

                m_popupWin.Height = GUIMeasurement.DpiPixels(popupHeight);
                // Grows or shrinks the layout area by the gap between the target height and the
                // current height. For example, a target of 112 against a current 80 adds 32.
                m_popupWin.Layout.AdjustAreaDimensions(screenConversion, 0f, popupHeight - m_popupWin.RelativeContentRect.h, true);
                m_popupWin.AbovePosOffset = RelativeContentRect.h;
            });

            bool wasDisabled = m_popupWin.RequestDisabled;
            m_popupWin.RequestDisabled = false;
            EarlyUpdateGadget(m_popupWin, true, true);
            m_popupWin.RequestDisabled = wasDisabled;
        }

        /// <summary>
        /// While the popup is open and the anchor corner has moved, toggling closes it. Once the
        /// popup is closed or this gadget is destroyed, the handler unregisters itself.
        /// </summary>
        private void PostLayoutUpdateEvent()
        {
            if (!Destroyed && ListVisible)
            {
                if (new point(AbsoluteContentRect.x, AbsoluteContentRect.bottom) != m_activatedPopupPosition)
                {
                    ToggleListBoxVisibility();
                }
            }
            else
            {
                m_registration_PostLayoutUpdateEvent?.Remove();
            }
        }


        /// <summary>
        /// Rebuilds the list from every eYGUnit name, skipping Auto and Undefined when the matching
        /// flags are set. With ValueHelp, each item is wrapped with the help key
        /// "Help_eYGUnit_&lt;name&gt;".
        /// </summary>
        public void PopulateCombo()
        {
            m_listbox.RemoveAllListItems(true);

            Type enumType = typeof(eYGUnit);
            foreach (var name in Enum.GetNames(enumType))
            {
                if (NoAuto)
                    if (name == eYGUnit.Auto.ToString())
                        continue;
                if (NoUndefined)
                    if (name == eYGUnit.Undefined.ToString())
                        continue;

                GUIBase item = ListBox.MakeEnumItem(enumType, name);
                if (ValueHelp)
                {
                    var helptext = "Help_" + enumType.Name + "_" + name;

                    m_listbox.AddListItem(ListBox.CreateListItemWithHelp(name, helptext, true, item));
                }
                else
                {
                    m_listbox.AddListItem(item);
                }
            }
        }

        /// <summary>
        /// Stores a list copy of the targets. The first target is used as the resource for
        /// px/percent conversion.
        /// </summary>
        internal void SetTargets(System.Collections.Generic.IList<object> _targets)
        {
            this.InspectableInvocationTargets = _targets.ToList();
        }

        /// <summary>
        /// Turns the current list selection and textbox number into a new FlexValue. It does
        /// nothing while UpdateGadgetFromValue is writing to the controls.
        /// </summary>
        private void UpdateValueFromGadget(bool _convertPxPercent = false)
        {
            if (m_ignoreInspectableChanged)
            {
                return;
            }

            // The parse ignores case. If it fails, gadgetSelected is the enum's default value.
            Enum.TryParse(m_listbox.ValueToString(), true, out eYGUnit gadgetSelected);

            if (m_value == null)
            {
                m_value = new FlexValue();
            }

            float gadgetValue;
            // For Undefined and Auto the textbox shows "none" or "auto" instead of a number, so
            // the stored number is kept rather than read back.
            if (m_value.unit == eYGUnit.Undefined || m_value.unit == eYGUnit.Auto)
            {
                gadgetValue = m_value.value;

            }
            else
            {
                gadgetValue = m_textbox.Value;
            }

            bool selectionDifferFromCurrent = m_value.unit != gadgetSelected;
            // A changed number counts only when the selected unit carries a number.
            bool valueDifferFromCurrent = m_value.value != gadgetValue && gadgetSelected != eYGUnit.Undefined && gadgetSelected != eYGUnit.Auto;
            // A Differing state, such as a multi-selection with mixed values, forces a write so
            // every target gets the same value.
            if (CurrentState == eInspectorCoalesceState.Differing || selectionDifferFromCurrent || valueDifferFromCurrent)
            {
                // Converts the number only on a unit change between Point and Percent. It needs
                // the active room UI manager, a ResourceBase as first target and a property name.
                // For any other unit pair the number is kept unchanged.
                if (_convertPxPercent && selectionDifferFromCurrent)
                {
                    var uiMan = Plugins.RoomEditor.RoomEditorModule.ActiveModule?.RoomUIMan;
                    if (uiMan != null)
                    {
                        if (InspectableInvocationTargets?.FirstOrDefault() is ResourceBase resBase &&
                            (BoundInspectable?.AttachedProperty?.Name ?? PropertyName) is string propName)
                        {

                            if (m_value.unit == eYGUnit.Point && gadgetSelected == eYGUnit.Percent)
                            {
                                gadgetValue = uiMan.ConvertPxToPercent(gadgetValue, resBase, propName);
                            }
                            else if (m_value.unit == eYGUnit.Percent && gadgetSelected == eYGUnit.Point)
                            {
                                gadgetValue = uiMan.ConvertPercentToPx(gadgetValue, resBase, propName);
                            }
                        }

                    }
                }

                // A new FlexValue is created rather than changing the existing one in place.
                m_value = new FlexValue(gadgetValue, gadgetSelected);

                OnValueChanged.Throw(String.Empty);

                // Redraws the controls so the textbox state and button label match the new unit.
                UpdateGadgetFromValue();
            }
        }

        /// <summary>
        /// Pushes m_value into the controls. Undefined and Auto show fixed text with the textbox
        /// deactivated, Point and Percent show the number, and the button gets a short unit label.
        /// </summary>
        private void UpdateGadgetFromValue()
        {
            if (m_value == null)
            {
                return;
            }
            m_ignoreInspectableChanged = true;

            if (m_value.unit == eYGUnit.Undefined)
            {
                m_textbox.Text = "none";
                m_textbox.Deactivated = true;
            }
            else if (m_value.unit == eYGUnit.Auto)
            {
                m_textbox.Text = "auto";
                m_textbox.Deactivated = true;
            }
            else
            {
                m_textbox.Value = m_value.value;
                m_textbox.Deactivated = false;

            }
            // Setting the textbox and the list can raise their change events. The flag set above
            // makes UpdateValueFromGadget return early for them.
            m_listbox.ValueFromString(m_value.unit.ToString());

            string label;
            switch (m_value.unit)
            {
                case eYGUnit.Auto:
                    label = "A";
                    break;
                case eYGUnit.Point:
                    label = "px";
                    break;
                case eYGUnit.Percent:
                    label = "%";
                    break;
                default:
                    label = "-";
                    break;
            }
            m_button.Label = label;

            m_ignoreInspectableChanged = false;
        }

        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            base.BindInspectable(_inspectable, _recurse);
        }

        public override void SetInspectableTargets(System.Collections.Generic.IEnumerable<object> _objects, bool _recurse = true)
        {
            base.SetInspectableTargets(_objects, _recurse);
        }

        /// <summary>
        /// A value that is not a FlexValue leaves m_value null, and the controls are then left as
        /// they were.
        /// </summary>
        protected override void SetFromInspectableProperty(object _value)
        {
            m_value = _value as FlexValue;
            UpdateGadgetFromValue();
        }

        /// <summary>
        /// The argument is ignored, and the current m_value is always applied.
        /// </summary>
        protected override object ApplyToBoundInspectable(object _newvalue = null)
        {
            return ApplyToBoundInspectableTyped(m_value);
        }

        /// <summary>
        /// A null m_value differs from any non-null value. Otherwise a value of another type
        /// compares as null against m_value.
        /// </summary>
        protected override bool InspectableDiffersFromCurrent(object _value)
        {
            FlexValue newFlexValue = _value as FlexValue;
            if (m_value is null)
            {
                return !(_value is null);
            }
            return !m_value.Equals(newFlexValue);
        }

        /// <summary>
        /// Values from the bound inspectable are not taken while the popup is open.
        /// </summary>
        protected override bool ShouldUpdateFromBoundInspectable()
        {
            return !this.ListVisible;
        }

        #region IInputGadget
        public bool IsLengthyInputOperation => false;

        public bool BlockShiftShortcuts => false;

        public string ValueToString()
        {
            return null;
        }

        public void ValueFromString(string _value)
        {
        }

        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
        public bool HookOnValueChanged => true;
        #endregion

        #region IInspectorInputGadget

        public eInspectorCoalesceState CurrentState { get; protected set; }

        /// <summary>
        /// The state is forwarded to the textbox so it can show the same coalesce state.
        /// </summary>
        public void ChangeInspectorState(eInspectorCoalesceState _state)
        {
            CurrentState = _state;
            m_textbox.ChangeInspectorState(_state);
        }

        #endregion
    }
}
