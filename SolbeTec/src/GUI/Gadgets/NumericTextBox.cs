/*
 * Wraps an InternalNumericTextBox in a scroll panel with optional increment and decrement buttons,
 * and forwards most settings, text and events to it. The inner box does the parsing, clamping and
 * formatting. This gadget caches the numeric value in m_value, refreshes it from the inner box's
 * OnValueChanged and steps it with the buttons through AdjustValue, raising OnUpdate when it
 * changes. As an inspector input it takes limits, type and step from bound inspectable attributes
 * and restyles itself for coalesce states. It saves itself together with its children and numeric
 * attributes.
 */
using System;
using System.Collections.Generic;

using System.Xml;

using Core.CoreOS.Input;

using SolbeTec.GUI.Layout;
using SolbeTec.Inspector;
using SolbeTec.GUI.Styles;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Core;

namespace SolbeTec.GUI.Gadgets
{
    /// <summary>
    /// Advanced text box that parses the type of user input in real-time i.e. integer, real.
    ///
    /// Optional up/down buttons to increment/decrement value set from the internal's value - passed into the textbox as a string.
    /// </summary>
    public class NumericTextBox : ScrollPanel, IInspectorInputGadget, IInputGadget
    {
        /// <summary>
        /// The buttons exist for the whole life of the gadget; they are only added or removed as
        /// children when TextBoxHasButtons changes.
        /// </summary>
        private Button m_buttonIncrement = new Button(eButtonFlags.None, "button");
        private Button m_buttonDecrement = new Button(eButtonFlags.None, "button");

        internal InternalNumericTextBox m_textBox;
        protected float m_stepIncrement = 1f;
        /// <summary>
        /// Cached number returned by Value. The Value setter, AdjustValue and TextboxValueChanged
        /// set it; it is not read back from the text on each get.
        /// </summary>
        protected float m_value;

        private string m_textboxstyle = "internal_numeric_text_box";

        public TextBox TextBox
        {
            get { return m_textBox; }
        }

        public override bool HasFocus
        {
            // Focus on the inner box also counts, so ShouldUpdateFromBoundInspectable holds off
            // inspector updates while the user edits.
            get { return base.HasFocus || m_textBox.HasFocus; }
        }

        [CSS("auto_height", " automatically set the gadget height from the font ", eCSSMode.Style)]
        public bool AutoHeight
        {
            get { return m_autoHeight; }
            set
            {
                // Turning it on subscribes to font changes and sizes the gadget at once; turning
                // it off unsubscribes. Setting the current value again does nothing, so the
                // handler is never added twice.
                if (value != m_autoHeight)
                {
                    if (value)
                    {
                        m_textBox.StyleConfig.OnFontChanged.DoEveryTime(NumericTextBox_UpdateAutoHeight);
                        NumericTextBox_UpdateAutoHeight(m_textBox.StyleConfig.Font);
                    }
                    else
                    {
                        m_textBox.StyleConfig.OnFontChanged.Remove(NumericTextBox_UpdateAutoHeight);
                    }
                }
                m_autoHeight = value;
            }
        }

        [CSS("min", "Minimum value the numeric input can represent", eCSSMode.Style)]
        public float MinValue
        {
            get { return m_textBox.MinValue; }
            set { m_textBox.MinValue = value; }
        }
        [CSS("max", "Maximum value the numeric input can represent", eCSSMode.Style)]
        public float MaxValue
        {
            get { return m_textBox.MaxValue; }
            set { m_textBox.MaxValue = value; }
        }
        [CSS("default_value", "Default value in the numeric text box.", eCSSMode.Style)]
        public float DefaultValue
        {
            get { return m_textBox.DefaultValue; }
            // Goes through the inner setter, which clears the inner text and refills it with the
            // default.
            set { m_textBox.DefaultValue = value; }
        }
        [CSS("input_type", "Integer,Real,Hex input type", eCSSMode.Style)]
        public eNumericInputType InputType
        {
            get { return m_textBox.InputType; }
            set { m_textBox.InputType = value; }
        }

        [CSS("string_format", "Format of the string convertion", eCSSMode.Style)]
        public string StringFormat
        {
            get { return m_textBox.StringFormat; }
            set { m_textBox.StringFormat = value; }
        }

        [CSS("allow_fp", "Whether or not to allow floating point input", eCSSMode.Style)]
        public bool AllowFloatingPoint
        {
            get { return m_textBox.AllowFloatingPoint; }
            set { m_textBox.AllowFloatingPoint = value; }
        }
        [CSS("enforce_valid_expression", "Whether this input gadget should enforce a valid expression syntax.", eCSSMode.Style)]
        public bool EnforceValidExpression
        {
            get { return m_textBox.EnforceValidExpression; }
            set { m_textBox.EnforceValidExpression = value; }
        }

        /// <summary> Determines whether we're only dealing with a variable value expression. </summary>
        [CSS("var_value_expr", "expression type must be valid variable value expression", eCSSMode.Style)]
        public bool VarValueExpression
        {
            get { return m_textBox.VarValueExpression; }
            set { m_textBox.VarValueExpression = value; }
        }

        public string Text
        {
            get { return m_textBox.Text; }
            set
            {
                m_textBox.Text = value;
                // The first text written also becomes OriginalText, so VerifyText has a value to
                // revert to before any edit has been accepted.
                if (OriginalText == null)
                {
                    OriginalText = m_textBox.Text;
                }
            }
        }
        public bool SelectOnFlowFocus
        {
            get { return m_textBox.SelectOnFlowFocus; }
            set { m_textBox.SelectOnFlowFocus = value; }
        }
        public bool AlwaysSelectOnFocus
        {
            get{ return m_textBox.AlwaysSelectOnFocus; } 
            set{ m_textBox.AlwaysSelectOnFocus = value; } 
        }


        public string OriginalText
        {
            get { return m_textBox.OriginalText; }
            set { m_textBox.OriginalText = value; }
        }

        /// <summary>
        /// FALSE by default.
        /// Set to true in cases where users want to force an update when OnUpdate is triggered
        /// even if the value has not changed (the OnUpdate event is normally only triggered when the
        /// value has changed, this will override that behaviour).
        /// </summary>
        public bool ForceOnUpdateThrow { get; set; }

        public float Value
        {
            get 
            {
                return m_value; 
            }
            set
            {
                // Clamps and, for Integer and Hex, floors before caching, then writes the text
                // directly. With Integer, Min 0 and Max 10, setting 12.7 caches and shows 10, and
                // setting 3.7 gives 3. Timestamp gets a time string instead of a number.
                m_value = m_textBox.ClampValue(value);
                if (!AllowFloatingPoint)
                {
                    m_value = (float)(Math.Floor(m_value));
                }
                if (InputType != eNumericInputType.Timestamp)
                {
                    m_textBox.Text = m_value.ToString(GUIBase.ms_floatingpointFormat, System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    m_textBox.Text = m_textBox.TimestampStringFromNumericValue(m_value);
                }
            }
        }

        [CSS("step_increment", "value change on arrow button press", eCSSMode.Style)]
        public float StepIncrement
        {
            get { return m_stepIncrement; }
            set { m_stepIncrement = value; }
        }

        [CSS("has_buttons", "should the text box be shown with buttons to change the value", eCSSMode.Style)]
        public bool TextBoxHasButtons
        {
            get { return m_hasButtons; }
            set 
            {
                // ButtonValueChanged runs only on a real change.
                if (m_hasButtons != value)
                {
                    m_hasButtons = value;
                    ButtonValueChanged(m_hasButtons);
                }
            }
        }
        private bool m_hasButtons;

        [CSS("button_increment_style", "Style applied to the increment button", eCSSMode.Style)]
        public string Button_Increment_StyleName
        {
            get { return m_buttonIncrement.StyleName;}
            set { m_buttonIncrement.StyleName = value; }
        }

        [CSS("button_decrement_style", "Style applied to the decrement button", eCSSMode.Style)]
        public string Button_Decrement_StyleName
        {
            get { return m_buttonDecrement.StyleName; }
            set { m_buttonDecrement.StyleName = value; }
        }

        [CSS("textbox_style", "Style applied to the internal textbox", eCSSMode.Style)]
        public string TextBox_StyleName
        {
            get { return m_textboxstyle; }
            // Stores the base name and applies it again, so the "_buttons" suffix stays in step
            // with TextBoxHasButtons.
            set { m_textboxstyle = value; ApplyTextboxStyle(); }
        }
        private bool m_autoHeight;

        public override string ToolTipCaption
        {
            set
            {
                base.ToolTipCaption = value;
                // The tooltip is set on the inner box as well, so it also shows over the text
                // area.
                this.TextBox.ToolTipCaption = value;
            }
        }

        public override string ToolTipLocalisationCaption
        {
            set
            {
                base.ToolTipLocalisationCaption = value;
                this.TextBox.ToolTipLocalisationCaption = value;
            }
        }

        /// <summary>
        /// Returned by ref so subscriptions and throws act on the inner box's own field; all four
        /// event accessors work this way.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged
        {
            get { return ref m_textBox.OnValueChanged; }
        }

        public ref WeakEventStruct<InputValueChanged> OnTextChanged
        {
            get { return ref m_textBox.OnTextChanged; }
        }

        public ref WeakEventStruct<InputValueChanged> OnInputComplete
        {
            get { return ref m_textBox.OnInputComplete; }
        }

        public ref WeakEventStruct<TextChanged> OnUpdate
        {
            get { return ref m_textBox.OnUpdate; }
        }


        public NumericTextBox(String _text, float _min, float _max, rect _region, string _type = "numeric_text")
            : base(_type)
        {
            // The inner box is built before Initialise, which needs it. _type names both this
            // panel's type and the inner box's, and the region then fixes position and size in
            // pixels.
            m_textBox = new InternalNumericTextBox(_text, _min, _max, _type);
            Initialise();

            Left = new GUIMeasurement(_region.left, eGUIMeasurementMode.Pixel);
            Width = new GUIMeasurement(_region.w, eGUIMeasurementMode.Pixel);
            Top = new GUIMeasurement(_region.top, eGUIMeasurementMode.Pixel);
            Height = new GUIMeasurement(_region.h, eGUIMeasurementMode.Pixel);
        }

        public NumericTextBox() : base("numeric_text")
        {
            // The parameterless inner box is unbounded and starts at "0".
            m_textBox = new InternalNumericTextBox();
            Initialise();
        }

        public override void Destroy()
        {
            base.Destroy();

            // The buttons are destroyed here too, whether or not they are currently children of
            // the panel; one already destroyed is skipped.
            if (m_buttonIncrement != null && !m_buttonIncrement.Destroyed)
            {
                m_buttonIncrement.Destroy();
            }
            if (m_buttonDecrement != null && !m_buttonDecrement.Destroyed)
            {
                m_buttonDecrement.Destroy();
            }
        }

        /// <summary>
        /// The inner box must already exist, and its type is set to Integer before it is added.
        /// ButtonValueChanged is called directly because TextBoxHasButtons = false equals the field
        /// default and would not trigger it.
        /// </summary>
        private void Initialise()
        {
            ScrollPanelFlags = eScrollPanelFlags.None;

            TextBoxHasButtons = false;
            m_textBox.StyleName = m_textboxstyle;

            // Flow order: the text box first, then increment, then decrement.
            m_textBox.FlowIndex = 0;
            m_buttonIncrement.FlowIndex = 1;
            m_buttonDecrement.FlowIndex = 2;

            m_buttonIncrement.StyleName = "numeric_text_box_increment_button";
            m_buttonDecrement.StyleName = "numeric_text_box_decrement_button";
            m_buttonIncrement.OnButtonClick.DoEveryTime(IncrementButtonPressed);
            m_buttonDecrement.OnButtonClick.DoEveryTime(DecrementButtonPressed);

            StyleName = "numeric_text_box";
            // Every new box starts as Integer; a style or caller switches it afterwards.
            m_textBox.InputType = eNumericInputType.Integer;
            AddChildGadget(m_textBox);

            ButtonValueChanged(m_hasButtons);

            // Keeps m_value in step with the accepted text and raises OnUpdate through
            // TextboxValueChanged.
            m_textBox.OnValueChanged.DoEveryTime(TextboxValueChanged);

            OnDeactivatedChange.DoEveryTime(ToggleTextBoxActivated);
            OnFocus.DoEveryTime(NumericTextBox_OnFocus);
        }

        private void NumericTextBox_OnFocus(bool focus)
        {
            // Focus on the panel is passed to the inner box with the cursor at the end, so typing
            // appends.
            if (focus)
            {
                IDE.WindowManager.SetFocus(m_textBox, true);
                SetTextCursorToEnd();
            }
        }

        private void ToggleTextBoxActivated(bool _activated)
        {
            // The flag is passed straight to the inner box's Deactivated, so the inner box is
            // disabled together with the panel.
            m_textBox.Deactivated = _activated;
        }

        public void SelectAll()
        {
            if (m_textBox == null)
            {
                return;
            }
            m_textBox.SelectAll();
        }

        /// <summary>
        /// Adds or removes both buttons as a pair, then applies the text box style again, since it
        /// depends on whether buttons are shown.
        /// </summary>
        protected void ButtonValueChanged(bool _hasButtons)
        {
            // clean up the gadgets if we need to
            if (_hasButtons)
            {
                AddGadget(m_buttonIncrement);
                AddGadget(m_buttonDecrement);
            }
            else
            {
                RemoveGadget(m_buttonIncrement);
                RemoveGadget(m_buttonDecrement);
            }

            ApplyTextboxStyle();
        }

        /// <summary>
        /// Uses the base style name, with "_buttons" appended when buttons are shown:
        /// "internal_numeric_text_box" becomes "internal_numeric_text_box_buttons".
        /// </summary>
        protected void ApplyTextboxStyle()
        {
            if (m_textBox != null)
            {
                if (m_hasButtons)
                {
                    m_textBox.StyleName = m_textboxstyle + "_buttons";
                }
                else
                {
                    m_textBox.StyleName = m_textboxstyle;
                }
            }
        }

        /// <summary>
        /// Converts the accepted text with the inner box's rules and raises OnUpdate only when the
        /// number differs from m_value, so "5" verified again as "5" raises nothing.
        /// ForceOnUpdateThrow raises it even then.
        /// </summary>
        protected void TextboxValueChanged(string _newValue)
        {
            float newValue = m_textBox.NumericValueFromString(_newValue);
            if (m_value != newValue)
            {
                m_value = newValue;
                if (OnUpdate.HasListeners)
                {
                    OnUpdate.Throw();
                }
            }
            else if (ForceOnUpdateThrow)
            {
                OnUpdate.Throw();
            }
        }

        protected void IncrementButtonPressed()
        {
            AdjustValue(StepIncrement);
        }

        protected void DecrementButtonPressed()
        {
            AdjustValue(-StepIncrement);
        }

        /// <summary>
        /// Steps from the number in the text rather than m_value, so typed but unaccepted text
        /// counts. Text "5", step 1, Min 0, Max 5 gives 6, clamped to 5. m_value is set before the
        /// text is pushed, so the TextboxValueChanged handler compares against the stepped value.
        /// </summary>
        protected void AdjustValue(float _changeAmount)
        {
            float uiValue = m_textBox.NumericValueFromString(m_textBox.Text);
            uiValue += _changeAmount;
            // m_value and the text both use the clamped result, floored for non-fractional types.
            // ValueFromString then runs VerifyText, which clamps and formats it again.
            uiValue = m_textBox.ClampValue(uiValue);
            if (!AllowFloatingPoint)
            {
                uiValue = (float)(Math.Floor(uiValue));
            }
            m_value = uiValue;

            string format = StringFormat ?? GUIBase.ms_floatingpointFormat;
            // Going through ValueFromString makes VerifyText parse, clamp and format the stepped
            // text like any loaded value.
            m_textBox.ValueFromString(uiValue.ToString(format, System.Globalization.CultureInfo.InvariantCulture));

            // Listeners receive the stepped value in the same invariant format as the string
            // pushed to the inner box.
            if (OnValueChanged.HasListeners)
            {
                OnValueChanged.Throw(uiValue.ToString(format, System.Globalization.CultureInfo.InvariantCulture));
            }

        }

        public void ValueFromString(string _value)
        {
            m_textBox.ValueFromString(_value);
        }

        #region IInspectorInputGadget
        /// <summary>
        /// Fixed answers to the inspector: input counts as lengthy, Shift shortcuts are blocked,
        /// and OnValueChanged is hooked.
        /// </summary>
        public bool IsLengthyInputOperation
        {
            get { return true; }
        }

        public bool BlockShiftShortcuts
        {
            get { return true; }
        }

        protected override bool ShouldUpdateFromBoundInspectable()
        {
            // Inspector values are not pushed in while this gadget or its inner box has focus.
            return !HasFocus;
        }
         
        /// <summary>
        /// Handles string conversion from our data structures
        /// </summary>
        public string ValueToString()
        {
            return m_textBox.ValueToString();
        }

        /// <summary>
        /// The step is taken only when positive. Bindings are checked as range, then lower bound,
        /// then upper bound, so only one kind applies. A range sets both limits and picks Integer
        /// or Real. A lower bound sets MaxValue to float.MinValue, leaving MinValue above it so
        /// ClampValue applies only the lower bound. An upper bound sets only MaxValue.
        /// </summary>
        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            if (_inspectable != null)
            {
                if (_inspectable.StepIncrement > 0f)
                {
                    StepIncrement = _inspectable.StepIncrement;
                }

                InspectableRangeAttribute rangeAttrib = _inspectable as InspectableRangeAttribute;
                if (rangeAttrib != null)
                {
                    MinValue = rangeAttrib.MinRange;
                    MaxValue = rangeAttrib.MaxRange;
                    InputType = rangeAttrib.DataType == SolbeTec.Inspector.eInspectorRangeType.Integer ? eNumericInputType.Integer : eNumericInputType.Real;
                }
                else
                {
                    InspectableLowerBoundAttribute lowerBoundAttrib = _inspectable as InspectableLowerBoundAttribute;
                    if (lowerBoundAttrib != null)
                    {
                        MinValue = lowerBoundAttrib.LowerBound;
                        MaxValue = float.MinValue;
                    }
                    else
                    {
                        InspectableUpperBoundAttribute upperBoundAttrib = _inspectable as InspectableUpperBoundAttribute;
                        if (upperBoundAttrib != null)
                        {
                            MaxValue = upperBoundAttrib.UpperBound;
                        }
                    }
                }
            }
            base.BindInspectable(_inspectable, _recurse);
        }

        public bool HookOnValueChanged
        {
            get { return true; }
        }

        public eInspectorCoalesceState CurrentState { get; protected set; }

        public void ChangeInspectorState(eInspectorCoalesceState _state)
        {
            // The style is reset first and then replaced by the state's own style; a state without
            // a case keeps the reset style.
            CurrentState = _state;
            RequireRender = true;
            TextBox_StyleName = "text_box_inspector_reset";

            switch (_state)
            {
                case eInspectorCoalesceState.Error:
                    TextBox_StyleName = "text_box_inspector_error";
                    break;
                case eInspectorCoalesceState.Identical:
                    TextBox_StyleName = "text_box_inspector_identical";
                    break;
                case eInspectorCoalesceState.Differing:
                    TextBox_StyleName = "text_box_inspector_differing";
                    break;
                case eInspectorCoalesceState.Disallowed:
                    TextBox_StyleName = "text_box_inspector_disallowed";
                    break;
            }

            // Read-only bindings and the Disallowed and Error states disable both the panel and
            // the inner box and stop its mouse handling.
            bool readOnlyDeactivate = BoundInspectable is InspectableReadOnlyAttribute;
            bool deactivated = readOnlyDeactivate || _state == eInspectorCoalesceState.Disallowed
                || _state == eInspectorCoalesceState.Error;
            Deactivated = m_textBox.Deactivated = deactivated;
            m_textBox.HandleMouseEvents = !deactivated;
            
            // The current text becomes both the revert target and the unedited baseline, so
            // VerifyText reports only edits made after this.
            m_textBox.OriginalText = m_textBox.UneditedText = Text;
        }

        public void SetTextCursorToEnd()
        {
            m_textBox.SetTextCursorToEnd();
        }

        public void SetTextCursorToBeginning()
        {
            m_textBox.SetTextCursorToBeginning();
        }
        #endregion

        /// <summary>
        /// Height is the font's height at the current DPI plus the inner box's top and bottom
        /// inner-border clips converted to pixels; it is assigned only when it differs from the
        /// current Height.
        /// </summary>
        protected void NumericTextBox_UpdateAutoHeight(FontTTF _font)
        {
            if (_font != null)
            {
                float val = _font.FontForCurrentDPI().FontHeight;
                var clips = m_textBox.Clip;
                float pixelRatio = DPIPixelToScreenConversion;
                if (clips != null)
                {
                    val +=  GUILayout.CalculateValue(pixelRatio, clips[(int)eInnerBorder.Top], 0, 0, 1) + GUILayout.CalculateValue(pixelRatio, clips[(int)eInnerBorder.Bottom], 0, 0, 1); ;
                }
                GUIMeasurement height = new GUIMeasurement(val, eGUIMeasurementMode.Pixel);
                if (!height.Equals(Height))
                {
                    Height = height;
                }
            }
        }

        /// <summary>
        /// Writes the gadget, then all three children whether or not the buttons are shown, then
        /// its own attributes and the inner box's numeric ones on the same node. textbox_style is
        /// saved as the base name, without the "_buttons" suffix.
        /// </summary>
        public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement node = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);

            // save the children
            List<GUIBase> gadgets = new List<GUIBase>();
            gadgets.Add(m_textBox);
            gadgets.Add(m_buttonIncrement);
            gadgets.Add(m_buttonDecrement);

            SavePanelContents(node, _parentDocument, gadgets);

            node.SetAttribute("textbox_style", TextBox_StyleName);
            node.SetAttribute("has_buttons",TextBoxHasButtons.ToString());
            node.SetAttribute("increment_button_style", Button_Increment_StyleName);
            node.SetAttribute("decrement_button_style",Button_Decrement_StyleName);
            node.SetAttribute("step_increment", StepIncrement.ToString(ms_floatingpointFormat, System.Globalization.CultureInfo.InvariantCulture));

            m_textBox.SaveNumericTextBoxAttributes(node);

            return node;
        }

    }
}
