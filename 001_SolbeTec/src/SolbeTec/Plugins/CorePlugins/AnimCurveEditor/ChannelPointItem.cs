using Core.CoreOS.Input;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Input;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

using Point = SolbeTec.Resources.Point;

namespace SolbeTec.Plugins.CorePlugins.AnimCurveEditor
{
	/// <summary>
	/// Row for one key point of a channel, with editable time and value fields.
	/// </summary>
	public class ChannelPointItem : Grid
	{
		public Label m_nameLabel;
		public TextBox m_htext;
		public TextBox m_vtext;
		public int m_ptIndex;
		public ChannelItem m_parentItem;

		public AnimCurveEditorModule ACEditor { get { return m_parentItem.m_owner.m_module; } }

		public PointIndex PointIndex
		{
			get { return new PointIndex(m_ptIndex, m_parentItem.m_channelIndex); }
		}

		public delegate void TextEditHandler(string _value, TextBox _textbox);

		/// <summary>
		/// With no edit handler the fields edit the parent channel's point and mouse and focus
		/// events go to the stack; with a handler the text is only passed on and no mouse or focus
		/// wiring is made.
		/// </summary>
		public ChannelPointItem(IWindowInterface _iwin, TextEditHandler _editHandler = null)
		{
			StyleName = "channel_child_grid";
			_iwin.AddLayout(this, LayoutManager.RetrieveLayoutID("ChannelChildItemContent"));

			m_nameLabel = FindGadget<Label>("name_label", canContainMe: true);
			m_htext = FindGadget<TextBox>("htext", canContainMe: true);
			m_vtext = FindGadget<TextBox>("vtext", canContainMe: true);

			if (_editHandler == null)
			{
				m_htext.OnTextUpdated += delegate (string _value)
				{
					EditPoint(_value, m_htext);
				};

				m_vtext.OnTextUpdated += delegate (string _value)
				{
					EditPoint(_value, m_vtext);
				};

				OnMouseDown += delegate (float _mx, float _my, eMouseButtons _buttons)
				{
					m_parentItem.m_owner.PointMouseDown(this, _buttons);
				};

				OnMouseUp += delegate (float _mx, float _my, eMouseButtons _buttons)
				{
					m_parentItem.m_owner.PointMouseUp(this, _buttons);
				};

				m_htext.OnFocus += TextBoxFocus;
				m_vtext.OnFocus += TextBoxFocus;
			}
			else
			{
				m_htext.OnTextUpdated += delegate (string _value)
				{ _editHandler(_value, m_htext); };

				m_vtext.OnTextUpdated += delegate (string _value)
				{ _editHandler(_value, m_vtext); };
			}

			this.HandleMouseEvents = true;
		}

		/// <summary>
		/// Focusing a field counts as a left mouse down on the point, so it gets selected.
		/// </summary>
		public void TextBoxFocus(bool _focused)
		{
			// notify the parent
			if (_focused)
			{
				m_parentItem.m_owner.PointMouseDown(this, eMouseButtons.Left);
			}
		}

		public void Init(ChannelItem _parentItem, int _ptIndex)
		{
			m_ptIndex = _ptIndex;
			m_parentItem = _parentItem;

			// Labels count from one, so point index 2 shows as "3:".
			SetName((m_ptIndex + 1).ToString());

			UpdatePointLabels();
		}

		public void SetName(string _newName)
		{
			m_nameLabel.Caption = _newName + ":";
		}

		public void UpdatePointLabels()
		{
			if (m_parentItem != null)
			{
				UpdatePointLabels(m_parentItem.Points[m_ptIndex], ACEditor.ValueDisplayScale);
			}
		}

		/// <summary>
		/// The value field shows y times the display scale; with y 0.5 and scale 100 it reads "50".
		/// Both fields take at most three decimals.
		/// </summary>
		public void UpdatePointLabels(Point pt, float ValueDisplayScale)
		{
			// NOTE - we WANT to set both controls
			m_htext.Text = string.Format("{0:0.###}", pt.x);
			m_vtext.Text = string.Format("{0:0.###}", pt.y * ValueDisplayScale);
		}

		public void EditPoint(string _value, TextBox _textbox, GMAnimCurve animCurve, int _channelIndex, int _ptIndex, AnimCurveEditorModule module)
		{
			if (!module.AllowEdit())
				return;		// go away!

			if ((_channelIndex < 0) || (_channelIndex >= animCurve.channels.Count))
				return; // no such channel!

			var channel = animCurve.channels[_channelIndex];
			if ((_ptIndex < 0) || (_ptIndex >= channel.points.Count))
				return;		// no such point!

			// Range fitting stays off for the edit so the range set below is not overridden; it is
			// turned back on at the end of the method.
			module.SuppressRangeFit = true;

			UndoManager.SetContext(module.ContextModule);

			var pt = channel.points[_ptIndex];
			float newValue = 0;
			// The box text is parsed, not the value passed in.
			if (float.TryParse(_textbox.Text, out newValue))
			{
				// Success - we got a valid float

				float px = pt.x;
				float py = pt.y;

				// New value - 1st check the range to see if we need to adjust that
				if (_textbox == m_htext)
				{
					px = newValue;
				}
				else
				{
					// Typed values are in display units, so they are divided back; typing 150 at
					// scale 100 stores 1.5 and, with range max 1, raises it to 1.5.
					py = newValue / module.ValueDisplayScale;

					if (py > module.RangeMax)
						module.SetRange(module.RangeMin, py);
					else if (py < module.RangeMin)
						module.SetRange(py, module.RangeMax);
					// else we're within the range anyway, no need to readjust
				}

				// Only a real change makes an undo step, so retyping the same number adds nothing.
				if ((px != pt.x) || (py != pt.y))
				{
					UndoManager.DoUndoableAction("Edit point", animCurve.channels
					, () =>
					{
						animCurve.adapter<GMAnimCurveAdapter>().UpdateChannelPoint(_channelIndex, _ptIndex, px, py);
					});

					// Move text cursor to end of the numbers entered, rather than sitting at the beginning of the string or wherever
					_textbox.SetTextCursorToEnd();
				}
			}
			else
			{
				// Failure - sounds like an erroneous number type input - kick the input string by resetting it to the point values!
				UpdatePointLabels(pt, module.ValueDisplayScale);

				// Move caret to beginning, so the user isn't confused
				_textbox.SetTextCursorToBeginning();
			}

			module.SuppressRangeFit = false;
		}

		public void EditPoint(string _value, TextBox _textbox)
		{
			if (m_parentItem?.m_owner?.m_module == null) return;
			EditPoint(_value, _textbox, m_parentItem.m_animCurve, m_parentItem.m_channelIndex, m_ptIndex, m_parentItem.m_owner.m_module);
		}
	}
}
