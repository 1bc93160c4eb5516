/*
 * Backs NumericTextBox with a text box that accepts only text fitting its InputType: Integer,
 * Real, Hex, Timestamp or Expression. A per-character validator on the document rejects disallowed
 * characters. VerifyText does the full check when Enter is pressed, focus is lost, a value is
 * loaded from a string or DefaultValue is set: it parses the text, clamps it to MinValue/MaxValue
 * and rewrites it in a canonical form. OriginalText holds the last accepted text. VerifyText
 * restores it when parsing fails, and compares against it to decide whether to raise
 * OnValueChanged.
 */
using System;
using System.Xml;
using System.Globalization;

using Core.CoreOS.Input;

using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.GMLParserLibrary;
using SolbeTec.TextEditor;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets
{
    /// <summary>
    /// Internal text box type used internally by NumericTextBox and verifies the structure 
    /// of the contents text i.e. should be int, real, hex etc
    /// </summary>
    class InternalNumericTextBox : TextBox
    {
        /// <summary>
        /// Both constructors write MaxValue, so this initial value only stands until one of them
        /// runs.
        /// </summary>
        private float m_maxValue = MAX_INT_IN_FLOAT;
        [CSS("min", "Minimum value the numeric input can represent", eCSSMode.Style)]
        public float MinValue { get; set; }
        [CSS("max", "Maximum value the numeric input can represent", eCSSMode.Style)]
        public float MaxValue
        {
            get { return m_maxValue; }
            set
            {
                // Values above MAX_INT_IN_FLOAT are capped to it. Lower values are stored as
                // given, including float.MinValue as set by NumericTextBox.BindInspectable.
                if (MAX_INT_IN_FLOAT < value)
                {
                    value = MAX_INT_IN_FLOAT;
                }
                m_maxValue = value;
            }
        }

        private float m_defaultValue;
        [CSS("default_value", "Default value in the numeric text box.", eCSSMode.Style)]
        public float DefaultValue 
        {
            get { return m_defaultValue; }
            set
            {
                // Clearing Text before VerifyText makes the empty-text branch of the current
                // InputType write the new default. With no limits set, Integer with 7.9 shows "7",
                // and Hex with 255 starts from "ff" and ends as "0000FF". Timestamp uses
                // ms_timestampNullValue instead, and Expression leaves the text empty.
                m_defaultValue = value;
                Text = string.Empty;
                VerifyText();   
            }
        }
        [CSS("enforce_valid_expression", "Whether this input gadget should enforce a valid expression syntax.", eCSSMode.Style)]
        public bool EnforceValidExpression { get; set; }

        /// <summary> Determines whether we're only dealing with a variable value expression. </summary>
        public bool VarValueExpression { get; set; }

        public static readonly int MAX_INT_IN_FLOAT = 16777216; // 2^24 (because it's a float that means we lose accuracy on int types)
        [CSS("input_type", "Integer,Real,Hex input type", eCSSMode.Style)]
        public eNumericInputType InputType { get; set; }

        [CSS("string_format", "Format of the string convertion", eCSSMode.Style)]
        public string StringFormat { get; set; }

        [CSS("allow_fp", "Whether or not to allow floating point input", eCSSMode.Style)]
        public bool AllowFloatingPoint
        {
            // True for every type that can hold a fraction (Real, Expression, Timestamp) and false
            // for Integer and Hex.
            get { return InputType == eNumericInputType.Real || InputType == eNumericInputType.Expression || InputType == eNumericInputType.Timestamp; }
            set 
            {
                // Timestamp keeps its type. Any other type, Hex and Expression included, becomes
                // Real on true and Integer on false.
                if (InputType != eNumericInputType.Timestamp)
                {
                    InputType = value ? eNumericInputType.Real : eNumericInputType.Integer;
                }
            }
        }

        /// <summary>
        /// Text used when a Timestamp box is empty; it matches the m\:s\.FFFFFFF parse format and
        /// reads as zero seconds.
        /// </summary>
        protected static readonly string ms_timestampNullValue = "00:00.000";
        /// <summary>
        /// Hours, minutes and seconds with up to three fractional digits; the F specifiers drop
        /// trailing zeros, so 1.5 seconds shows as "00:00:01.5".
        /// </summary>
        protected static readonly string ms_timestampDisplayFormat = @"hh\:mm\:ss\.FFF";
        /// <summary>
        /// Accepted by TimeSpan.ParseExact, so input may be h:m:s or m:s, each with or without a
        /// fraction after a '.'. NumericValueFromString turns ',' into '.' before matching.
        /// </summary>
        protected static readonly string[] ms_timestampParseFormats = new string[]{
            @"h\:m\:s\.FFFFFFF", @"h\:m\:s", @"m\:s\.FFFFFFF", @"m\:s"
        };

        /// <summary>
        /// Last text VerifyText accepted: the fallback when parsing fails, and the baseline that
        /// decides whether a change is reported. NumericTextBox also seeds it from its Text setter
        /// and from ChangeInspectorState.
        /// </summary>
        internal string OriginalText { get; set; }

        public InternalNumericTextBox(String _text, float _min, float _max, string _type = "numericTextBox")
            : base(_text, null, _type)
        {
            // MaxValue goes through its capping setter. The validator is installed here so typed
            // characters are filtered from the start.
            MaxValue = _max;
            MinValue = _min;

            m_docView.GetDocument().TextValidator = TextValidationFunc;
        }
        public InternalNumericTextBox() : base("0", null, "numericTextBox")
        {
            // With MinValue and MaxValue both 0, ClampValue treats the box as unbounded.
            MinValue = MaxValue = 0f;

            m_docView.GetDocument().TextValidator = TextValidationFunc;
        }

        /// <summary>
        /// Applies the limits in three modes. Both zero means no limits: with Min 0 and Max 0, 500
        /// stays 500. MinValue above MaxValue means only a lower bound: with Min 10 and Max
        /// float.MinValue, 3 becomes 10 and 500 stays 500. Otherwise both limits apply: with Min 0
        /// and Max 100, 500 becomes 100.
        /// </summary>
        internal float ClampValue(float _value)
        {
            if (MaxValue == 0 && MaxValue == MinValue)
            {
                // no limits
                return _value;
            }
            else if (MinValue > MaxValue)
            {
                // unset low
                return Math.Max(_value, MinValue);
            }
            // max and min set
            return MathHelper.Clamp(_value, MinValue, MaxValue);
        }

        /// <summary>
        /// Negative, infinite and NaN inputs show as zero. When the millisecond part is zero the
        /// fractional section is removed from the format, so 90 seconds gives "00:01:30" and 90.25
        /// gives "00:01:30.25".
        /// </summary>
        internal string TimestampStringFromNumericValue(float _value)
        {
            if (_value < 0f || float.IsInfinity(_value) || float.IsNaN(_value))
            {
                _value = 0f;
            }
            TimeSpan T = TimeSpan.FromSeconds(_value);
            string f = ms_timestampDisplayFormat;
            if (T.Milliseconds == 0)
            {
                f = f.Replace(@"\.FFF", "");
            }
            return T.ToString(f);
        }

        public override void ValueFromString(string _value)
        {
            // The loaded text is then parsed, clamped, formatted and reported by VerifyText
            // exactly like typed input.
            base.ValueFromString(_value);
            VerifyText();
        }

        /// <summary>
        /// Used for storing TextBox values in other gadgets that use a textbox (eg. NumericTextBox)
        /// </summary>
        public void SaveNumericTextBoxAttributes(XmlElement _node)
        {
            // Public route to the protected override, so NumericTextBox.Save can write these
            // attributes onto its own node.
            SaveTextBoxAttributes(_node);
        }

        protected override void SaveTextBoxAttributes(XmlElement _node)
        {
            // Numbers are written with the invariant culture so a saved layout reads back the same
            // under any locale; input_type is stored as the enum name.
            base.SaveTextBoxAttributes(_node);

            // textbox specific data
            _node.SetAttribute("default_value", DefaultValue.ToString(GUIBase.ms_floatingpointFormat, CultureInfo.InvariantCulture));
            _node.SetAttribute("min", MinValue.ToString(GUIBase.ms_floatingpointFormat, CultureInfo.InvariantCulture));
            _node.SetAttribute("max", MaxValue.ToString(GUIBase.ms_floatingpointFormat, CultureInfo.InvariantCulture));
            _node.SetAttribute("input_type", InputType.ToString());
            _node.SetAttribute("string_format", StringFormat);
        }


        /// <summary>
        /// A character based text validator overriden on the inner text box. Based 
        /// upon the set number type input, it will reject invalid characters straight
        /// away
        /// </summary>
        private bool TextValidationFunc(string _testString)
        {
            // Expression text gets no character filter here; only VerifyText checks it, and only
            // when enforcement is on.
            if (InputType == eNumericInputType.Expression)
            {
                // Big validation will take place after things have been written
                return true;
            }

            // Each character must be a digit or an allowed extra: '-' for every type but Hex, '.'
            // or ',' for Real and Timestamp, a-f or A-F for Hex, and ':' for Timestamp. An empty
            // string passes and positions are not checked, so "1-2" gets through here and is
            // reverted by VerifyText when int.Parse fails.
            string testString = _testString;
            for (int i = 0; i < testString.Length; i++)
            {
                char current = testString[i];
                if ((current >= '0' && current <= '9') ||
                    (current == '-' && (InputType != eNumericInputType.Hex)) ||
                    ((current == '.' || current == ',') && (InputType == eNumericInputType.Real || InputType == eNumericInputType.Timestamp)) ||
                    ((current >= 'a' && current <= 'f') && (InputType == eNumericInputType.Hex)) ||
                    ((current >= 'A' && current <= 'F') && (InputType == eNumericInputType.Hex)) ||
                    (current == ':' && (InputType == eNumericInputType.Timestamp)))
                {
                    continue;
                }

                return false;
            }
            
            return true;
        }

        /// <summary>
        /// originalText is what was on screen, used to decide whether the caret must be reset.
        /// resetText is the last accepted value, read before OriginalText is updated, used to
        /// decide whether a change is reported.
        /// </summary>
        private void VerifyText()
        {
            // Once the gadget is destroyed, no parsing, text change or event happens.
            if (Destroyed)
            {
                return;
            }

            string originalText = Text;
            string resetText = OriginalText;

            try
            {
                switch (InputType)
                {
                    case eNumericInputType.Expression:
                        // With enforcement off, or no current project, any expression text is kept
                        // as typed.
                        if (EnforceValidExpression)
                        {
                            GMProject project = ProjectManager.Current;
                            if (project != null)
                            {
                                // The project's isEcma flag chooses the GML or JavaScript parser.
                                // With either one, any parse error puts back the last accepted
                                // text.
                                if (!project.isEcma)
                                {
                                    GMLParser parser = GMLParserFactory.New();
                                    GMLInfo result;
                                    if (!VarValueExpression)
                                    {
                                        result = parser.ParseExpression(originalText, false, false);
                                    }
                                    else
                                    {
                                        // Trailing spaces and semicolons are stripped and the text
                                        // becomes the right side of an assignment, so "a+1;" is
                                        // parsed as "m=(a+1)".
                                        string trimmedText = originalText.TrimEnd(' ', ';');
                                        result = parser.ParseExpression("m=(" + trimmedText + ")", true, false);
                                    }
                                    if (result.m_errors.Count != 0)
                                    {
                                        Text = resetText;
                                    }
                                }
                                else
                                {
                                    JavaScriptParser parser = new JavaScriptParser();
                                    GMLInfo result = parser.ParseExpression(originalText);
                                    if (result.m_errors.Count != 0)
                                    {
                                        Text = resetText;
                                    }
                                }
                            }
                        }
                        break;
                    case eNumericInputType.Integer:
                        if (String.IsNullOrEmpty(Text))
                        {
                            // An empty box takes the default truncated toward zero.
                            Text = ((int)DefaultValue).ToString();
                        }

                        // int.Parse throws FormatException for text such as "-" or "1-2" and
                        // OverflowException beyond the int range; both are caught below. Values
                        // above 2^24 are capped before the limits apply.
                        int integer = int.Parse(Text);
                        if (integer > MAX_INT_IN_FLOAT)
                        {
                            integer = MAX_INT_IN_FLOAT;
                        }
                        integer = (int)ClampValue(integer);
                        Text = integer.ToString();
                        break;
                    case eNumericInputType.Hex:
                        if (String.IsNullOrEmpty(Text))
                        {
                            // Convert.ToString with base 16 gives lowercase digits; the X6
                            // formatting below turns them to uppercase.
                            Text = Convert.ToString((long)DefaultValue, 16);
                        }

                        int hex = int.Parse(Text, NumberStyles.HexNumber);
                        hex = (int)ClampValue(hex);
                        // X6 writes uppercase digits padded to at least six, so 255 becomes
                        // "0000FF".
                        Text = hex.ToString("X6");
                        break;
                    case eNumericInputType.Real:
                        if (String.IsNullOrEmpty(Text))
                        {
                            Text = DefaultValue.ToString(GUIBase.ms_floatingpointFormat, CultureInfo.InvariantCulture);
                        }
                        // spanish locale has weird ideas
                        Text = Text.Replace(',', '.');
                        // Commas were turned into dots above, so "1,5" parses as 1.5 under the
                        // invariant culture.
                        float real = float.Parse(Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
                        real = ClampValue(real);
                        if (!AllowFloatingPoint)
                        {
                            real = (float)(Math.Floor(real));
                        }
                        // StringFormat, when set, decides how the value is shown; otherwise the
                        // shared float format is used.
                        Text = real.ToString(StringFormat ?? GUIBase.ms_floatingpointFormat, CultureInfo.InvariantCulture);
                        break;
                    case eNumericInputType.Timestamp:
                        if (String.IsNullOrEmpty(Text))
                        {
                            Text = ms_timestampNullValue;
                        }
                        // NumericValueFromString falls back to a plain number when the exact
                        // formats fail, so typing "75" shows "00:01:15". Unreadable text becomes 0
                        // without an exception, so it shows "00:00:00" rather than reverting.
                        float timestamp_float = NumericValueFromString(Text);
                        Text = TimestampStringFromNumericValue(timestamp_float);
                        break;
                }
                // Reached only when parsing succeeded; the canonical text becomes the new
                // fallback.
                OriginalText = Text;
            }
            catch (FormatException)
            {
                // A failed parse restores the last accepted text and discards the edit.
                Text = OriginalText;
            }
            catch (OverflowException)
            {
                Text = OriginalText;
            }

            // Only text that was rewritten or reverted moves the caret and scroll back to the
            // start.
            if (Text != originalText)
            {
                ResetCaretPosition();
            }

            // The comparison is against the value accepted before this call, so a revert or an
            // unchanged value raises nothing. A new value updates UneditedText and raises
            // OnValueChanged with the canonical text.
            if (Text != resetText)
            {
                UneditedText = Text;
                if (OnValueChanged.HasListeners)
                {
                    OnValueChanged.Throw(Text);
                }
            }
        }

        /// <summary>
        /// Get the numeric value from a string that's supposed to be a representation of the chosen InputType.
        /// </summary>
        public float NumericValueFromString(string _stringValue)
        {
            // Timestamps try the exact h:m:s and m:s formats first, on a copy with ',' turned into
            // '.'. A match returns the total seconds, so "1:02:03.5" gives 3723.5.
            if (InputType == eNumericInputType.Timestamp)
            {
                // Timestamps need to be handled in a special way
                TimeSpan ts = new TimeSpan();
                bool noErrorOccured = true;
                string culture_agnostic_str = _stringValue.Replace(',', '.');
                try
                {
                    ts = TimeSpan.ParseExact(culture_agnostic_str, ms_timestampParseFormats, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    noErrorOccured = false;
                }

                if (noErrorOccured)
                {
                    return (float)ts.TotalSeconds;
                }
            }

            // Non-timestamp text, and timestamps that fail the exact formats, fall through to an
            // invariant-culture parse that gives 0 on failure.
            float value;
            // Might choke on invalid strings but it doesn't return its error.
            if (InputType == eNumericInputType.Hex)
            {
                int hexValue;
                // Hex text is read without a prefix; on failure TryParse leaves 0, so "zz" gives
                // 0.
                int.TryParse(_stringValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hexValue);
                value = hexValue;
            }
            else
            {
                // Every non-Hex type, and any timestamp the exact formats reject, is read as a
                // plain invariant-culture number, or 0 when that fails too.
                float.TryParse(_stringValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
            }
            
            return value;
        }

        protected void ResetCaretPosition()
        {
            // Scrolling to offset 0 with the cursor at the beginning brings the start of the
            // rewritten value into view.
            m_scrollOffset = 0;
            SetTextCursorToBeginning();
        }

        protected override bool KeyDownEvent(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
        {
            // Enter commits the edit by verifying it before the base class handles the key.
            if (_key == Key.Enter || _key == Key.NumPadEnter)
            {
                VerifyText();
            }
        
            return base.KeyDownEvent(_key, _scanCode, _modifiers, _repeat);
        }

        protected override void FocusChangeEvent(bool _focus)
        {
            // Losing focus commits the edit the same way as Enter; gaining focus does not.
            if (!_focus)
            {
                VerifyText();
            }

            base.FocusChangeEvent(_focus);
        }

        public override void Destroy()
        {
            // OnUpdate listeners are cleared before the base teardown runs.
            OnUpdate.ClearListeners();
            base.Destroy();
        }

        /// <summary>
        /// NumericTextBox exposes and raises this event through a ref accessor when its cached
        /// value changes.
        /// </summary>
        public WeakEventStruct<TextChanged> OnUpdate = new WeakEventStruct<TextChanged>();
    }
}
