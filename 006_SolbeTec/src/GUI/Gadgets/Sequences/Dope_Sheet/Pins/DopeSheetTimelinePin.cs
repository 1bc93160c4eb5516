/*
 * Provides a dope-sheet pin that turns mouse drags into a key position. The key can be snapped and
 * clamped to zero, to the visible range and to the pin's length. The pin's style switches
 * according to whether it has label text. CSS-exposed flags turn each clamp on or off, and the
 * subclasses preset them.
 */
using System.Linq;
using SolbeTec.GUI.Gadgets.Sequences.Timeline;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Sequences;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
	public class DopeSheetTimelinePin : DopeSheetPin
	{
		private string m_labelText;

		private string m_renderCaption;

		#region CSS Properties

		[CSS("snap_to_integers")]
		public bool SnapToIntegers { get; set; }

		public point VisibleRange { get; set; }

		public float KeyWidth { get; set; }

		[CSS("clamp_min", Description = "Whether to clamp to minimum range")]
		public bool ClampToRangeMin { get; set; }

		[CSS("clamp_max", Description = "Whether to clamp to maximum range")]
		public bool ClampToRangeMax { get; set; }

		[CSS("clamp_end", Description = "Whether to clamp to end of sheet, if such a thing is well-defined")]
		public bool ClampToEnd { get; set; }

		[CSS("line_color", Description = "the color of the line spanning across all rows")]
		public Colour LineColor { get; set; }

		[CSS("line_offset_x", Description = "the relative x offset at which to draw the line from this pin")]
		public GUIMeasurement LineOffsetX { get; set; }

		[CSS("line_offset_y", Description = "the relative y offset at which to draw the line from this pin")]
		public GUIMeasurement LineOffsetY { get; set; }

		[CSS("style_contains_text", Description = "style applied to this pin if it has label text")]
		public string StyleContainsText { get; set; }

		[CSS("style_no_text", Description = "style applied to this pin if it does not have any label text")]
		public string StyleNoText { get; set; }

		[CSS("text_colour", Description = "label text colour")]
		public Colour TextColour { get; set; }
		#endregion



		public string LabelText
		{
			get { return m_labelText; }
			set
			{
				if (m_labelText == value) return;
				m_labelText = value;
				// The style is reapplied only when the label changes, so later edits to
				// StyleNoText or StyleContainsText take effect only at the next label change.
				StyleName = (string.IsNullOrEmpty(m_labelText)) ? StyleNoText : StyleContainsText;
				OnPropertyChanged("LabelText");
			}
		}

		public string RenderCaption
		{
			get { return m_renderCaption; }
			set { m_renderCaption = value; }
		}

		#region CSS Properties
		[CSS("pin_graphic_width", Description = "the width of the base of the pin graphic")]
		public float PinGraphicWidth { get; set; }
		#endregion

		public DopeSheetTimelinePin()
		{
			SnapToIntegers = true;
			ClampToRangeMin = true;
			ClampToRangeMax = true;
			ClampToEnd = true;
			LineColor = Colour.Green;
		}

		protected override void OnMouseDragged(float _prevX, float _newX)
		{
			//_prevX, _newX are parent space
			if (ToolTipInfo?.ToolTip != null)
			{
				ToolTipInfo.ToolTip.DeactivateToolTip(false);
			}

			float newKey = 0;
			if (IntegerKeys)
			{
				// With integer keys the absolute mouse position picks the key: for KeyWidth 10 and
				// _newX 37, (37 - 5) / 10 = 3.2, which truncates to 3.
				newKey = (int)((_newX - KeyWidth * 0.5f) / KeyWidth);
			}
			else
			{
				// Otherwise the drag distance in key units is added to the key: Key 2 plus a
				// 15-pixel drag at KeyWidth 10 gives 3.5, which SnapToIntegers then passes through
				// SnapToKey with 0.5 and m_snapped.
				float assignKey = Key + (_newX - _prevX) / KeyWidth;
				newKey = SnapToIntegers ? SequenceUtils.SnapToKey(assignKey, 0.5f, ref m_snapped) : assignKey;
			}

			//clamp to zero. No point doing this early.
			if (newKey < 0) newKey = 0;

			if (Key == newKey) return;

			//Clamp to in range, or right on the edge.
			if (VisibleRange != null)
			{
				// At most one side is clamped per drag; with VisibleRange (0, 100) and no max
				// offset, a key of 120 becomes 99.9999.
				if (ClampToRangeMin && newKey < VisibleRange.x + ClampMinOffset)
				{
					newKey = VisibleRange.x + ClampMinOffset;
				}
				else if (ClampToRangeMax && newKey > VisibleRange.y - 0.0001f + ClampMaxOffset)
				{
					newKey = VisibleRange.y - 0.0001f + ClampMaxOffset;
				}
			}

			//Clamp to end of sequence, when applicable.
			//Bit weird; we allow the numeric value to exceed the sequence length, but
			//the ugly -0.0001f hack might mess with this.
			//In a sense, this is more of a "clamp to this pin's length than the sequence length"
			if (ClampToEnd && newKey > Length - 0.0001f)
			{
				newKey = Length - 0.0001f;
			}

			// The clamps can bring the key back to its current value, so the key is checked again
			// and assigned only on a real change.
			if (Key == newKey) return;
			Key = newKey;
		}
	}
}
