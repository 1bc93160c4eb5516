/*
 * Shows one point of a curve channel as a row: a 1-based index label and two editable text boxes
 * for x and y. Init binds the row to a parent ChannelItem and a point index, then fills the boxes
 * with x as is and y multiplied by the editor's ValueDisplayScale, to at most three decimals.
 * Without a supplied edit handler, text edits go through EditPoint, and mouse presses and text-box
 * focus are passed to the owning stack. With a handler, only the two text boxes are wired, to that
 * handler.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.AnimCurveEditor
{
	public class ChannelPointItem : Grid
	{
		public delegate void TextEditHandler(string _value, TextBox _textbox);

		public Label	m_nameLabel;
		public TextBox	m_htext;
		public TextBox	m_vtext;

		public int		m_ptIndex;	//this is zero indexed

		public ChannelItem	m_parentItem;

		public IAnimCurveEditor ACEditor => m_parentItem.m_owner.m_module;

		/// <summary>
		/// Needs m_parentItem, so it is valid only after Init.
		/// </summary>
		public SolbeTec.Resources.PointIndex PointIndex => new PointIndex(m_ptIndex, m_parentItem.m_channelIndex);

		//--------------------------------------------------------------------------------------
		public ChannelPointItem(IWindowInterface _iwin, TextEditHandler _editHandler = null) : base()
		{
			this.StyleName = "channel_child_grid_alt";

			_iwin.AddLayout(this, LayoutManager.RetrieveLayoutID("ChannelChildItemContentAlt"));

			m_nameLabel	= this.FindGadget<Label>("name_label", true);
			m_htext		= this.FindGadget<TextBox>("htext", true);
			m_vtext		= this.FindGadget<TextBox>("vtext", true);

			if (_editHandler == null) {

				m_htext.OnTextUpdated.DoEveryTime(
					(string _value) =>
					{
						EditPoint(_value, m_htext);
					}
				);

				m_vtext.OnTextUpdated.DoEveryTime(
					(string _value) =>
					{
						EditPoint(_value, m_vtext);
					}
				);

				this.OnMouseDown.DoEveryTime(
					(float _mx, float _my, eMouseButtons _buttons) =>
					{
						m_parentItem.m_owner.PointMouseDown(this, _buttons);
					}
				);

				this.OnMouseUp.DoEveryTime(
					(float _mx, float _my, eMouseButtons _buttons) =>
					{
						m_parentItem.m_owner.PointMouseUp(this, _buttons);
					}
				);

				// Focusing either text box counts as a left press on the row.
				m_htext.OnFocus.DoEveryTime(TextBoxFocus);
				m_vtext.OnFocus.DoEveryTime(TextBoxFocus);

			} else {
				//we can share the editing of the points
				m_htext.OnTextUpdated.DoEveryTime(
					(string _value) =>
					{
						_editHandler(_value, m_htext);
					}
				);

				m_vtext.OnTextUpdated.DoEveryTime(
					(string _value) =>
					{
						_editHandler(_value, m_vtext);
					}
				);
			}

			this.HandleMouseEvents	= true;
		}

		public void TextBoxFocus(bool _focused) {
			if (_focused) {
				m_parentItem.m_owner.PointMouseDown(this, eMouseButtons.Left);
			}
		}

		public void Init(ChannelItem _parentItem, int _ptIndex)
		{
			m_ptIndex		= _ptIndex;
			m_parentItem	= _parentItem;
			// The label is 1-based: m_ptIndex 0 shows "1:".
			SetName((m_ptIndex + 1).ToString());

			UpdatePointLabels();
		}

		public void SetName(string _newName, string _padding = null)
		{
			m_nameLabel.Caption = _newName + ":";
			if (!string.IsNullOrEmpty(_padding)) {
				m_nameLabel.Caption += _padding;
			}
		}

		//--------------------------------------------------------------------------------------
		public void UpdatePointLabels()
		{
			if (m_parentItem != null) {
				UpdatePointLabels((Resources.Point)m_parentItem.Points[m_ptIndex], this.ACEditor.ValueDisplayScale);
			}
		}

		public void UpdatePointLabels(Resources.Point pt, float ValueDisplayScale)
		{
			// Trims to three decimals and drops trailing zeros. For example, x 1.23456 shows
			// "1.235", and y 0.5 with a scale of 100 shows "50".
			m_htext.Text		= string.Format("{0:0.###}", pt.x);
			m_vtext.Text		= string.Format("{0:0.###}", pt.y * ValueDisplayScale);
		}

		//--------------------------------------------------------------------------------------
		public void EditPoint(string _value, TextBox _textbox, GMAnimCurve animCurve, int _channelIndex, int _ptIndex, IAnimCurveEditor module)
		{
			// Returns without any change when editing is not allowed or when the channel or point
			// index is out of range.
			if (!module.AllowEdit())
				return;

			if (_channelIndex < 0 || _channelIndex >= animCurve.channels.Count)
				return;

			GMAnimCurveChannel	channel	= animCurve.channels[_channelIndex];

			if (_ptIndex < 0 || _ptIndex >= channel.points.Count)
				return;

			// SuppressRangeFit stays set for the whole edit and is cleared after the block.
			module.SuppressRangeFit = true;
			{
				UndoManager.SetContext(module.ContextModule);

				Resources.Point	pt		= channel.points[_ptIndex];
				float			val		= 0.0f;
				// Parses the text box's current text, not _value. On a parse failure the boxes are
				// refilled from the stored point and the cursor moves to the start.
				if (float.TryParse(_textbox.Text, out val)) {

					float px	= pt.x;
					float py	= pt.y;

					if (_textbox == this.m_htext) {
						px = val;
					} else {
						// Converts the shown value back to stored units: typing 50 with a scale of
						// 100 stores 0.5. OnPointYEdited receives this stored value.
						py = val / module.ValueDisplayScale;
						m_parentItem?.m_owner?.OnPointYEdited.Throw(py);
					}

					// An undo entry is recorded only when x or y actually changes, so retyping the
					// same number adds nothing.
					if (px != pt.x || py != pt.y) {
						UndoManager.DoUndoableAction("Edit point", animCurve.channels,
							delegate
							{
								animCurve.adapter<GMAnimCurveAdapter>().UpdateChannelPoint(_channelIndex, _ptIndex, px, py);
							}
						);

						_textbox.SetTextCursorToEnd();
					}
				} else {
					UpdatePointLabels(pt, module.ValueDisplayScale);
					_textbox.SetTextCursorToBeginning();
				}

			}
			module.SuppressRangeFit = false;
		}

		public void EditPoint(string _value, TextBox _textbox)
		{
			// This overload needs the full parent, owner and module chain, and does nothing
			// without it.
			if (this.m_parentItem?.m_owner?.m_module == null) {
				return;
			}

			EditPoint(_value, _textbox, m_parentItem.m_animCurve, m_parentItem.m_channelIndex, m_ptIndex, m_parentItem.m_owner.m_module);
		}
	}
}
