/*
 * A drag-and-drop argument gadget that edits a plain text value through a single TextBox. Typing
 * sets InputValue, and InputValue changes are written back to the textbox under the
 * m_ignoreTextBox guard so the two do not echo each other. HasMaximumLength and Pattern add or
 * remove a length constraint and a pattern constraint in InputConstraints. Declined values turn
 * the text red, and accepted values restore the style's colour. XML load resets the value to the
 * default, and save writes the constraint settings as attributes.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Constraints;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

namespace SolbeTec.DnD.Arguments
{
    /// <summary>
    /// Gadget used to enter a text value.
    /// </summary>
    public sealed class DnDTextInput : DnDGadget<string>
    {
        private TextLengthConstraint m_lengthConstraint;
        private TextPatternConstraint m_patternConstraint;

        private readonly TextBox m_textBox;
        private bool m_ignoreTextBox;
        private readonly Colour m_errorColour = Colour.Red;
        private Colour m_defaultColour = Colour.White;

        private string m_pattern;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DnDTextInput()
        {
            IList<IGadget> layout = ApplyLayout("DnD_TextInput");
            m_textBox = layout[0] as TextBox;

            if (m_textBox != null)
            {
                // Typing sets InputValue, except while the gadget itself is writing the textbox.
                m_textBox.OnTextChanged.DoEveryTime(_value =>
                {
                    if (!m_ignoreTextBox)
                    {
                        InputValue = m_textBox.Text;
                    }
                });

                // The style's original text colour is captured so an accepted value can restore
                // it.
                m_defaultColour = m_textBox.ContentColour;

                AcceptSize(m_textBox);
            }

            OnInputValueChanged.DoEveryTime(InputValueChanged);
            OnInputValueDeclined.DoEveryTime(InputValueDeclined);
            OnInputValueAccepted.DoEveryTime(InputValueAccepted);
        }

        protected override void DeactivatedChanged(bool _deactivated)
        {
            if (m_textBox != null)
                m_textBox.Deactivated = _deactivated;
        }

        private void InputValueAccepted(string _acceptedvalue)
        {
            if (m_textBox == null) return;
            m_textBox.ContentColour = m_defaultColour;
        }

        /// <summary>
        /// Declined input is shown in red and kept in the textbox under the guard. While the guard
        /// is already set, the method returns without recolouring.
        /// </summary>
        private void InputValueDeclined(string _declinedvalue)
        {
            if (m_ignoreTextBox)
                return;

            m_textBox.ContentColour = m_errorColour;
            m_ignoreTextBox = true;
            m_textBox.Text = _declinedvalue;

            m_ignoreTextBox = false;
        }

        private void InputValueChanged(string _oldvalue, string _newvalue)
        {
            if (m_textBox != null && m_textBox.Text != _newvalue)
            {
                m_ignoreTextBox = true;
                // A null new value falls back to the old value, then to empty. For example, new
                // null and old "abc" shows "abc".
                m_textBox.Text = _newvalue ?? _oldvalue ?? string.Empty;
                m_ignoreTextBox = false;
            }
        }

        [CSS(
            "has_max_length",
            "Whether this input has a maximum length."
            )]
        public bool HasMaximumLength
        {
            // Reports true whenever a length constraint exists. Enabling adds a fresh constraint
            // only if none is in the list, and disabling removes the constraint and clears the
            // field.
            get => m_lengthConstraint != null;
            set
            {
                if (value)
                {
                    if (m_lengthConstraint == null || !InputConstraints.Contains(m_lengthConstraint))
                    {
                        InputConstraints.Add(m_lengthConstraint = new TextLengthConstraint());
                    }
                }
                else
                {
                    if (m_lengthConstraint != null && InputConstraints.Contains(m_lengthConstraint))
                    {
                        InputConstraints.Remove(m_lengthConstraint);
                        m_lengthConstraint = null;
                    }
                }
            }
        }

        [CSS(
            "max_length",
            "Maximum input length."
            )]
        public int MaxLength
        {
            // Reads 0 when no length limit is set. Assignments are dropped until HasMaximumLength
            // is true, so HasMaximumLength must be set before MaxLength.
            get => HasMaximumLength ? (m_lengthConstraint?.MaxLength ?? 0) : 0;
            set
            {
                if (HasMaximumLength && m_lengthConstraint != null)
                {
                    m_lengthConstraint.MaxLength = value;
                }
            }
        }

        [CSS(
            "pattern",
            "The pattern to enforce on this input."
            )]
        public string Pattern
        {
            get => m_pattern;
            set
            {
                // A non-empty pattern reuses or creates the pattern constraint and updates it.
                // Null or empty removes the constraint, and the raw value is stored in m_pattern
                // either way.
                if (!string.IsNullOrEmpty(value))
                {
                    if (m_patternConstraint == null || !InputConstraints.Contains(m_patternConstraint))
                    {
                        InputConstraints.Add(m_patternConstraint = new TextPatternConstraint());
                    }

                    m_patternConstraint.Pattern = value;
                }
                else
                {
                    if (m_patternConstraint != null && InputConstraints.Contains(m_patternConstraint))
                    {
                        InputConstraints.Remove(m_patternConstraint);
                        m_patternConstraint = null;
                    }
                }

                m_pattern = value;
            }
        }

        public override List<PropertyInfo> GetEditableProperties()
        {
            var props = base.GetEditableProperties();

            var type = GetType();

            props.AddRange(new List<PropertyInfo>()
            {
                type.GetProperty("HasMaximumLength"),
                type.GetProperty("MaxLength"),
                type.GetProperty("Pattern"),
            });

            return props;
        }
        
        public override string Name => "DnD_TextInput";
        public override string Organization => "Sample Vendor";
        public override string LocalisedGadgetName { get { return "GMLVisual_Gadget_TextInput"; } }

        public override string GetCodeString()
        {
            return InputValue;
        }

        public override void LoadFromCodeString(string _codeString)
        {
            // Null becomes an empty string; there is no fallback to DefaultValue here.
            InputValue = _codeString ?? string.Empty;
        }

        public override string SaveSupplementaryInfo()
        {
            return null;
        }

        public override void LoadSupplementaryInfo(string _info)
        {
        }

        public override void Load(XmlElement _node)
        {
            base.Load(_node);

            // After the base class loads attributes, the current value is always reset to
            // DefaultValue.
            InputValue = DefaultValue;
        }

        public override XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            XmlElement el = base.Save(_parentNode, _document);

            el.SetAttribute("default_value", DefaultValue);
            el.SetAttribute("has_max_length", HasMaximumLength.ToString());
            // Written as 0 when there is no length limit.
            el.SetAttribute("max_length", MaxLength.ToString());

            // The pattern attribute is omitted entirely when no pattern is set.
            if (!string.IsNullOrEmpty(Pattern))
            {
                el.SetAttribute("pattern", Pattern);
            }

            return el;
        }

        public override bool IsLengthyInputOperation => false; // This is referring to text box contents, not the input values to the arguments

        public override FendaRen.DocumentView GetDocumentView()
        {
            return m_textBox.m_docView;
        }
    }
}
