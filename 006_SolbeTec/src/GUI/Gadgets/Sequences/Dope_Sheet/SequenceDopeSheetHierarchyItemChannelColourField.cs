/*
 * Edits one colour channel of a sequence parameter through a swatch that opens a colour dialog and
 * an eight-digit hex text box. Both routes end in UpdateColour. It stores the colour directly
 * under AutoRecord; otherwise it keeps the difference from the stored colour as a uint delta,
 * which FieldValueFinal adds back. UpdateFieldValue repaints the swatch and rewrites the text from
 * the final colour, with m_ignoreTextChange set so its own writes are not parsed as input. The
 * text shows red and blue in swapped positions, so parsing and display both swap them.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Sequences;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    /// <summary>
    /// Hierarchy item channel field type that accepts a colour input.
    /// </summary>
    public class SequenceDopeSheetHierarchyItemChannelColourField : SequenceDopeSheetHierarchyItemChannelField
    {
        private static readonly Colour COLOUR_BOX_LINE_COLOUR = new Colour("#FF535353");

        private ColourSelected m_colourBox;
        private ColourDialog m_colourDialog;
        private TextBox m_textBox;
        private bool m_ignoreTextChange;
        private string _spriteImagePath;
        public override GUIBase Field => m_colourBox;

        public override object FieldValueDefault
        {
            get
            {
                object ret = base.FieldValueDefault;
                if (ret != null)
                    return ret;

                return Colour.White;
            }
        }

        /// <summary>
        /// The delta is applied only when it is a nonzero uint; any other delta leaves the stored
        /// colour as the result.
        /// </summary>
        public override object FieldValueFinal
        {
            get
            {
                if (FieldValueDelta is uint && (uint)FieldValueDelta != 0)
                    return new Colour(((Colour)FieldValue).Value + (uint)FieldValueDelta);

                return FieldValue;
            }
        }

        /// <summary>
        /// The sprite path is only stored here.
        /// </summary>
        public SequenceDopeSheetHierarchyItemChannelColourField(SequenceParameter _param, int _channelIdx, string spriteImagePath = null)
            : base(_param, _channelIdx)
        {
            _spriteImagePath = spriteImagePath;
        }

        protected override void InitField()
        {
            base.InitField();

            m_colourBox = new ColourSelected();
            m_colourBox.HandleMouseEvents = true;
            m_colourBox.OnRenderTopLayer.DoEveryTime(RenderColourBoxOutline);
            // Only a left button press on an active swatch opens the dialog.
            m_colourBox.OnMouseDown.DoEveryTime((float _mousex, float _mousey, eMouseButtons _buttons) =>
            {
                if (!m_colourBox.Deactivated && _buttons.HasFlag(eMouseButtons.Left))
                    ShowColourDialog();
            });

            if (!string.IsNullOrEmpty(FieldStyle))
            {
                m_colourBox.StyleName = m_colourBox.ReactivatedStyle = FieldStyle;
                m_colourBox.DeactivatedStyle = FieldStyle + "_deactivated";
            }

            AddChildGadget(m_colourBox);

            m_textBox = new TextBox();
            m_textBox.OnFocus.DoEveryTime(OnTextBoxFocusChanged);
            m_textBox.OnTextChanged.DoEveryTime(OnTextBoxValueChanged);
            m_textBox.StyleName = m_textBox.ReactivatedStyle = "dope_sheet_track_hierarchy_text_channel";
            m_textBox.DeactivatedStyle = m_textBox.StyleName + "_deactivated";
            UpdateTextBoxWidth();

            AddChildGadget(m_textBox);
        }

        private void UpdateTextBoxWidth()
        {
            if (m_textBox == null)
                return;

            // The width is fixed to fit eight digits of the font, which matches the eight hex
            // digits the text box accepts.
            m_textBox.StyleConfig.DpiFont.MeasureString("88888888", out float textWidth, out float textHeight);
            m_textBox.Width = new GUIMeasurement(textWidth, eGUIMeasurementMode.ABSOLUTE);
        }

        protected override void UpdateFieldDelta()
        {
            base.UpdateFieldDelta();

            if (m_textBox != null && !m_textBox.Deactivated)
            {
                // Switching to the delta style marks unrecorded changes, and the width is measured
                // again because the new style may use another font.
                m_textBox.StyleName = HasModifications() ? "dope_sheet_track_hierarchy_text_channel_delta" : "dope_sheet_track_hierarchy_text_channel";
                UpdateTextBoxWidth();
            }
        }

        /// <summary>
        /// The delta relies on unsigned wraparound. With a stored value of 0x10 and a new value of
        /// 0x08, the delta becomes 0xFFFFFFF8, and FieldValueFinal adds it back to 0x10, which
        /// wraps to 0x08. A stored value that is not a Colour gives a zero delta.
        /// </summary>
        private void UpdateColour(Colour _col)
        {
            if (AutoRecord)
                FieldValue = _col;
            else
                FieldValueDelta = FieldValue is Colour ? _col.Value - ((Colour)FieldValue).Value : 0u;

            OnValueChanged.Throw(AutoRecord ? FieldValue : FieldValueFinal);
        }

        private void OnTextBoxValueChanged(string _value)
        {
            if (m_ignoreTextChange)
                return;

            // A partly typed or overlong value, such as seven or nine characters, is ignored until
            // exactly eight are present.
            if (_value.Length != 8) // Don't apply change until all 8 digits of the RGBA value are available.
                return;

            // Guards against re-entry if UpdateColour leads to the text box being rewritten.
            m_ignoreTextChange = true;

            // Create a colour with the red and blue channels swapped.
            // We use this unusual workaround because the input string uses #BBGGRRAA order while the Colour class uses #RRGGBBAA order.
            string swappedHex = "#" + _value;
            Colour c = new Colour(swappedHex);
            Colour swappedRBColour = new Colour(swappedHex);
            swappedRBColour.bluef = c.redf;
            swappedRBColour.redf = c.bluef;

            UpdateColour(swappedRBColour);

            m_ignoreTextChange = false;
        }

        private void OnTextBoxFocusChanged(bool _focus)
        {
            if (_focus)
                OnBeganEditing.Throw();
            else
                OnFinishedEditing.Throw();
        }

        /// <summary>
        /// The cast throws if FieldValueFinal is not a Colour. The null check only guards the text
        /// update, after the swatch has already been set.
        /// </summary>
        protected override void UpdateFieldValue()
        {
            base.UpdateFieldValue();

            Colour c = (Colour)FieldValueFinal;
            m_colourBox.SetSelectedColour(c);

            // Set so that OnTextBoxValueChanged ignores the text written here instead of parsing
            // it back as a new colour.
            m_ignoreTextChange = true;
            if (c != null)
            {
                Colour swappedRBColour = new Colour(c);
                swappedRBColour.bluef = c.redf;
                swappedRBColour.redf = c.bluef;
                // Substring(1) relies on the Colour string starting with the hash, so the
                // remaining digits match the eight-character input format.
                m_textBox.Text = swappedRBColour.ToString().Substring(1); // Remove hash symbol from the string
            }
            m_ignoreTextChange = false;
        }

        /// <summary>
        /// Fills the content area with the final colour, then draws a one-pixel grey outline over
        /// it, shifted one pixel right and down.
        /// </summary>
        private void RenderColourBoxOutline(TimeSpan _deltatime, rect _contentArea)
        {
            // Draw a coloured rect within the combobox frame.
            Colour fieldValue = (Colour)FieldValueFinal;
            Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, fieldValue);

            rect outlineBounds = new rect(_contentArea);
            outlineBounds.x += 1.0f;
            outlineBounds.y += 1.0f;

            // Draw a grey border inside the colour rect.
            Scene.DrawLine(outlineBounds.left, outlineBounds.top, outlineBounds.right, outlineBounds.top, 1.0f, COLOUR_BOX_LINE_COLOUR);
            Scene.DrawLine(outlineBounds.right, outlineBounds.top, outlineBounds.right, outlineBounds.bottom, 1.0f, COLOUR_BOX_LINE_COLOUR);
            Scene.DrawLine(outlineBounds.right, outlineBounds.bottom, outlineBounds.left, outlineBounds.bottom, 1.0f, COLOUR_BOX_LINE_COLOUR);
            Scene.DrawLine(outlineBounds.left, outlineBounds.bottom, outlineBounds.left, outlineBounds.top, 1.0f, COLOUR_BOX_LINE_COLOUR);
        }

        private void ShowColourDialog()
        {
            // Starts a colour selection dialog for the given colour field.
            if (m_colourDialog != null)
                m_colourDialog.Close(eWindowCloseReason.SYSTEM);

            // Any open dialog is closed first, so only one dialog edits this field at a time. The
            // new one starts from the final colour, including any unrecorded delta.
            m_colourDialog = new ColourDialog(null, (Colour)FieldValueFinal);
            m_colourDialog.AllowAlphaChannel = true;

            // While editing a colour in the colour dialog, this will be called for every colour change.
            m_colourDialog.OnColourChanged.DoEveryTime((Colour colour) => { EditColour(colour); });

            // When we press ok or cancel in the colour dialog, this will be called.
            m_colourDialog.Result.DoEveryTime((ColourDialog.DialogResult _result, Colour _col, Colour _initialColour) =>
            {
                // Cancel reapplies the colour the dialog opened with, which undoes the live
                // changes pushed through OnColourChanged while the user edited.
                if (_result == ColourDialog.DialogResult.OK)
                    EditColour(_col);
                else if (_result == ColourDialog.DialogResult.CANCEL)
                    EditColour(_initialColour);
            });

            // When the colour dialog is closed, reset the colour dialog.
            m_colourDialog.OnDestroyed.DoEveryTime((GUIBase _g) =>
            {
                // Only the dialog the field still holds clears the reference. A closed earlier
                // dialog whose destroy event comes after a new one was opened leaves the new
                // reference in place.
                if (_g == m_colourDialog)
                    m_colourDialog = null;
            });
        }

        /// <summary>
        /// Wraps one colour change in began and finished events. UpdateColour raises
        /// OnValueChanged, and this method raises it again with FieldValueFinal before finishing.
        /// </summary>
        private void EditColour(Colour colour)
        {
            OnBeganEditing.Throw();
            m_ignoreTextChange = true;
            UpdateColour(colour);
            m_ignoreTextChange = false;
            OnValueChanged.Throw(FieldValueFinal);
            OnFinishedEditing.Throw();
        }

        /// <summary>
        /// An unrecorded change counts only as a nonzero uint delta.
        /// </summary>
        public override bool HasModifications()
        {
            return m_fieldValueDelta is uint && (uint)m_fieldValueDelta != 0;
        }

        #region GUI Callbacks

        /// <summary>
        /// A deactivated text box is also made read-only. The width is measured again because the
        /// deactivated style may differ.
        /// </summary>
        protected override void OnDeactivated(bool _deactivated)
        {
            base.OnDeactivated(_deactivated);
            if (m_textBox != null)
            {
                m_textBox.Deactivated = _deactivated;
                m_textBox.ReadOnly = _deactivated;
            }

            if (m_colourBox != null)
                m_colourBox.Deactivated = _deactivated;

            UpdateTextBoxWidth();
        }
        #endregion
    }
}
