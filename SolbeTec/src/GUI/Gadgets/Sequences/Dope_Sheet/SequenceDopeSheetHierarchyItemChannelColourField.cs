/*
 * Edits one colour channel through a swatch that opens a colour dialog, and through a text box of
 * eight hex digits. Without auto-record, a change is kept in FieldValueDelta as a uint difference
 * of packed colour values and added back in FieldValueFinal; with auto-record, the colour replaces
 * FieldValue. m_ignoreTextChange keeps text written by UpdateFieldValue from being parsed as
 * input, and the text box switches to a delta style while a difference is pending.
 */
namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
	using System;
	using Core.Utils;
	using Graphics;
	using SolbeTec.Sequences;

	// Used as a container for colours.
	public class SequenceDopeSheetHierarchyItemChannelColourField : SequenceDopeSheetHierarchyItemChannelField
	{
		/// <summary>
		/// Line colour for the one-pixel outline drawn around the swatch.
		/// </summary>
		private static readonly Colour COLOUR_BOX_LINE_COLOUR = new Colour("#FF535353");

		private ColourSelected m_colourBox;
		private ColourDialog m_colourDialog;
		private TextBox m_textBox;
		private bool m_ignoreTextChange;
		private string _spriteImagePath;

		public override GUIBase Field { get { return m_colourBox; } }
		public override object FieldValueDefault
		{
			get
			{
				var def = base.FieldValueDefault;
				if (def != null)
				{
					return def;
				}

				return Colour.White;
			}
		}
		public override object FieldValueFinal
		{
			get
			{
				// The delta is the new packed value minus the stored one, so adding it back gives
				// the edited colour: stored 10, new 14 gives delta 4 and final 14.
				if (FieldValueDelta is uint && (uint)FieldValueDelta != 0)
				{
					return new Colour(((Colour)FieldValue).Value + (uint)FieldValueDelta);
				}

				return FieldValue;
			}
		}

		public SequenceDopeSheetHierarchyItemChannelColourField(
			SequenceParameter _param,
			int _channelIdx,
			string spriteImagePath = null)
			: base(_param, _channelIdx)
		{
			_spriteImagePath = spriteImagePath;
		}

		protected override void InitField()
		{
			base.InitField();

			m_colourBox = new ColourSelected();
			m_colourBox.HandleMouseEvents = true;
			m_colourBox.OnRender.DoEveryTime(RenderColourBox);
			// Only a left press on an active swatch opens the dialog.
			m_colourBox.OnMouseDown.DoEveryTime((x, y, button) =>
			{
				if (!m_colourBox.Deactivated && button.HasFlag(eMouseButtons.Left))
				{
					ShowColourDialog();
				}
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
			if (m_textBox == null) return;

			// The width fits eight digit characters in the current font and is remeasured after
			// style changes, since the font may differ.
			m_textBox.StyleConfig.Font.MeasureString("88888888", out var width, out var _);
			m_textBox.Width = new GUIAlignmentInput(width, eGUIAlignmentMode.Pixel);
		}

		protected override void UpdateFieldDelta()
		{
			base.UpdateFieldDelta();

			if (m_textBox != null && !m_textBox.Deactivated)
			{
				// The text box shows the delta style while the colour differs from the stored one.
				m_textBox.StyleName = HasModifications() ?"dope_sheet_track_hierarchy_text_channel_delta" : "dope_sheet_track_hierarchy_text_channel";
				UpdateTextBoxWidth();
			}
		}

		private void UpdateColour(Colour _col)
		{
			if (AutoRecord)
			{
				FieldValue = _col;
			}
			else
			{
				// A stored value that is not a Colour gives a zero delta.
				FieldValueDelta = FieldValue is Colour fieldColour ? _col.Value - fieldColour.Value : 0u;
			}

			// Listeners get the stored colour under auto-record, and stored plus delta otherwise.
			OnValueChanged.Throw(AutoRecord ? FieldValue : FieldValueFinal);
		}

		private void OnTextBoxValueChanged(string _value)
		{
			if (m_ignoreTextChange)
			{
				return;
			}

			// Input of any other length, including partial typing, is skipped until exactly eight
			// characters are present.
			if (_value.Length != 8)
			{
				// Too long for a colour
				return;
			}

			m_ignoreTextChange = true;

			var fromString = "#" + _value;
			Colour col = new Colour(fromString);
			Colour flip = new Colour(fromString);
			flip.bluef = col.redf; flip.redf = col.bluef; // string colour in html is BGR so convert here

			UpdateColour(flip);
			m_ignoreTextChange = false;
		}

		private void OnTextBoxFocusChanged(bool _focus)
		{
			if (_focus)
			{
				OnBeganEditing.Throw();
			}
			else
			{
				OnFinishedEditing.Throw();
			}
		}

		protected override void UpdateFieldValue()
		{
			base.UpdateFieldValue();

			var col = (Colour)FieldValueFinal;

			m_colourBox.SetSelectedColour(col);

			m_ignoreTextChange = true;
			if (col != null)
			{
				var flip = new Colour(col);
				flip.bluef = col.redf; flip.redf = col.bluef; // string colour in html is BGR, so convert here
				var strCol = flip.ToString(); // gets HTML colour format #AABBCCDD, so get rid of hash
				// Drops the leading '#', leaving the eight characters that OnTextBoxValueChanged
				// expects back.
				m_textBox.Text = strCol.Substring(1);
			}

			m_ignoreTextChange = false;
		}

		private void RenderColourBox(TimeSpan _deltatime, rect _contentArea)
		{
			var colour = (Colour) FieldValueFinal;
			Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, colour);

			// The outline is offset one pixel right and down from the filled quad.
			var colourBoundsRect = new rect(_contentArea);
			colourBoundsRect.x += 1;
			colourBoundsRect.y += 1;
			Scene.DrawLine(colourBoundsRect.left, colourBoundsRect.top, colourBoundsRect.right, colourBoundsRect.top, 1.0f, COLOUR_BOX_LINE_COLOUR);
			Scene.DrawLine(colourBoundsRect.right, colourBoundsRect.top, colourBoundsRect.right, colourBoundsRect.bottom, 1.0f, COLOUR_BOX_LINE_COLOUR);
			Scene.DrawLine(colourBoundsRect.right, colourBoundsRect.bottom, colourBoundsRect.left, colourBoundsRect.bottom, 1.0f, COLOUR_BOX_LINE_COLOUR);
			Scene.DrawLine(colourBoundsRect.left, colourBoundsRect.bottom, colourBoundsRect.left, colourBoundsRect.top, 1.0f, COLOUR_BOX_LINE_COLOUR);
		}

		private void ShowColourDialog()
		{
			// Kill any previous color dialogs
			if (m_colourDialog != null)
			{
				// Keeps at most one dialog open for this field.
				m_colourDialog.Close(eWindowCloseReason.Cancel);
			}

			// The dialog starts from the stored colour when no delta is pending, and from the
			// final colour otherwise.
			m_colourDialog = new ColourDialog(null, m_fieldValueDelta == null ? (Colour) m_fieldValue : (Colour)FieldValueFinal);
			m_colourDialog.AllowAlphaChannel = true;

			m_colourDialog.OnColourChanged.DoEveryTime((colour) =>
			{
				EditColour(colour);
			});

			// Live changes are applied as they arrive, so OK reapplies the pick and Cancel
			// restores the starting colour.
			m_colourDialog.Result.DoEveryTime((_result, _col, _initialColour) =>
			{
				if (_result == ColourDialog.DialogResult.OK)
				{
					EditColour(_col);
				}
				else if (_result == ColourDialog.DialogResult.Cancel)
				{
					EditColour(_initialColour);
				}
			});

			m_colourDialog.OnDestroyed.DoEveryTime((_g) =>
			{
				// Clears the reference only for the current dialog, so a replaced dialog destroyed
				// later does not drop the new one.
				if (_g == m_colourDialog)
				{
					m_colourDialog = null;
				}
			});
		}

		/// <summary>
		/// Wraps one dialog change as a full edit; UpdateColour also raises OnValueChanged, so
		/// listeners receive it twice per call.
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

		public override bool HasModifications()
		{
			// Only a non-zero uint delta counts as modified.
			return m_fieldValueDelta is uint && (uint)m_fieldValueDelta != 0; 
		}

		protected override void OnDeactivated(bool _deactivated)
		{
			base.OnDeactivated(_deactivated);

			if (m_textBox != null)
			{
				m_textBox.Deactivated = _deactivated;
				// Read-only while deactivated; the width is remeasured because the deactivated
				// style may use another font.
				m_textBox.ReadOnly = _deactivated;
			}

			if (m_colourBox != null)
			{
				m_colourBox.Deactivated = _deactivated;
			}

			UpdateTextBoxWidth();
		}
	}
}
