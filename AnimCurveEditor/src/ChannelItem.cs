/*
 * Shows one channel of an animation curve as a row: it loads a layout, binds the colour swatch,
 * expand icon, name label, visibility checkbox and optional delete button, and passes clicks on to
 * the owning ChannelStack. Whether the row is expanded is kept in the owner's m_expandState, keyed
 * by channel index, so the state outlives any single row object. Init must run after construction.
 * It rebinds the channel, applies the disabled state, refreshes the gadgets and subscribes to
 * channel changes. Destroy or RemoveEventHandlers ends that subscription. A "points" change
 * refreshes the child point rows only while expanded, and any other property change refreshes the
 * row's own gadgets.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.AnimCurveEditor
{
	public class ChannelItem : Grid
	{
		public ChannelStack			m_owner;
		public GUIBase				m_colRect;
		public Image				m_expandIcon;
		public Label				m_nameLabel;
		public CheckBox				m_visCheck;
		public Button				m_trashButton;
		public int					ChildCount;

		public GMAnimCurve			m_animCurve;
		public GMAnimCurveChannel	m_channel;
		public int					m_channelIndex;
		public GUIBase				m_disabledOverlay;

		public List<ChannelPointItem>	m_childItems;

		/// <summary>
		/// Reads and writes the owner's shared set rather than a local field, and keeps the icon
		/// style in step on set. It does not add or remove child rows itself, so callers follow it
		/// with ExpandCollapse.
		/// </summary>
		public bool					Expanded
		{
			get { return m_owner.m_expandState.Contains(m_channelIndex); }
			set
			{
				if (value == true) {
					m_owner.m_expandState.Add(m_channelIndex);
				} else {
					m_owner.m_expandState.Remove(m_channelIndex);
				}
				if (m_expandIcon != null)
					m_expandIcon.StyleName = value ? "animcurve_item_collapse" : "animcurve_item_expand";
			}
		}

		//--------------------------------------------------------------------------------------
		public ChannelItem(ChannelStack _owner, int _channelIndex, string _itemStyleName, string _itemContentLayout) : base()
		{
			this.StyleName = _itemStyleName;

			m_owner			= _owner;
			m_channelIndex	= _channelIndex;
			m_animCurve		= _owner.m_animCurve;
			// The channel is looked up by index, so _channelIndex must be valid for the owner's
			// curve.
			m_channel		= m_animCurve.channels[_channelIndex];

			var	iwin	= _owner.WindowInterface;

			iwin.AddLayout(this, LayoutManager.RetrieveLayoutID(_itemContentLayout));

			// The colour rect and name label are used later without null checks, so the layout
			// must supply them. The expand image, visibility check and trash button are optional
			// and checked for null before use.
			m_colRect		= this.FindGadget("colour_rect", true);
			m_expandIcon	= this.FindGadget<Image>("expand_image", true);
			m_nameLabel		= this.FindGadget<Label>("name_label", true);
			{
				m_nameLabel.AllowEditInPlace = true;
			}
			m_visCheck		= this.FindGadget<CheckBox>("vis_check", true);
			m_trashButton	= this.FindGadget<Button>("trash_button", true);
			// When the module forbids adding or removing channels, the delete button is destroyed
			// and nulled, so the click hookup below is skipped.
			if (_owner.m_module.AllowAddRemoveChannels == false && m_trashButton != null) {
				m_trashButton.Destroy();
				m_trashButton = null;
			}

			if (m_expandIcon != null) {
				m_expandIcon.OnMouseDown.DoEveryTime(
					(float _mx, float _my, eMouseButtons _buttons) =>
					{
						// Toggles first, then passes the new state to the owner so it can add or
						// remove the child rows. Keyboard focus-accept below does the same.
						Expanded = !Expanded;
						m_owner.ExpandCollapse(this, Expanded);
					}
				);

				m_expandIcon.OnFocusAccept.DoEveryTime(
					() =>
					{
						Expanded = !Expanded;
						m_owner.ExpandCollapse(this, Expanded);
					}
				);
			}

			// Both slow and normal double-clicks start an in-place rename.
			OnMouseSlowLeftDoubleClick.DoEveryTime(
				(float _mx, float _my, eMouseButtons _buttons) =>
				{
					Rename();
				}
			);

			OnMouseLeftDoubleClick.DoEveryTime(
				(float _mx, float _my, eMouseButtons _buttons) =>
				{
					Rename();
				}
			);

			OnMouseDown.DoEveryTime(
				(float _mx, float _my, eMouseButtons _buttons) =>
				{
					bool bL	= _buttons.HasFlag(eMouseButtons.Left);
					bool bR	= _buttons.HasFlag(eMouseButtons.Right);
					// Either a left or a right press selects the channel, so a right-click context
					// menu acts on this channel.
					if (bL || bR) {
						m_owner.SelectChannel(m_channel, true);
					}
				}
			);

			if (m_visCheck != null) {
				m_visCheck.OnUpdated.DoEveryTime(
					(bool _checked) =>
					{
						// The visibility change is recorded as an undoable action against the
						// channel.
						UndoManager.DoUndoableAction("Channel Visible", m_channel,
							delegate
							{
								m_channel.visible = _checked;
							}
						);
					}
				);
			}

			if (m_trashButton != null) {
				m_trashButton.OnButtonClick.DoEveryTime(
					() =>
					{
						m_owner.DeleteChannel(this);
					}
				);
			}

			m_colRect.OnMouseLeftDoubleClick.DoEveryTime(
				(float _mx, float _my, eMouseButtons _buttons) =>
				{
					m_owner.ShowChannelColourPicker(m_channel);
				}
			);

			m_owner.m_contextMenu.AttachToGadget(this, true);
		}

		//--------------------------------------------------------------------------------------
		public override void Destroy()
		{
			if (m_channel != null) {
				// Unsubscribes from channel changes before the gadget is torn down.
				m_channel.StopWatchingForChange(OnChannelChangeEvent);
			}

			base.Destroy();
		}

		//--------------------------------------------------------------------------------------
		private void OnChannelChangeEvent(object _sender, String _propertyName)
		{
			if (_propertyName == "points") {
				if (Expanded)
					UpdatePoints();
			} else {
				UpdateGadgets();
			}
		}

		//--------------------------------------------------------------------------------------
		public void UpdatePoints()
		{
			if (m_childItems == null)
				return;

			// When the number of points differs from the number of child rows, the rows are
			// rebuilt by collapsing and re-expanding through the owner. For example, 4 rows and 5
			// points means a rebuild. Otherwise the existing rows only refresh their labels.
			if (this.Points.Count != this.m_childItems.Count) {
				m_owner.ExpandCollapse(this, false);
				m_owner.ExpandCollapse(this, true);
				return;
			}

			foreach (ChannelPointItem x in this.m_childItems) {
				x.UpdatePointLabels();
			}
		}

		//--------------------------------------------------------------------------------------
		public void Init(GMAnimCurve _animCurve, int _channelIndex, bool _bDisabled = false)
		{
			m_animCurve		= _animCurve;
			m_channelIndex	= _channelIndex;
			m_channel		= m_animCurve.channels[_channelIndex];

			if (_bDisabled) {
				// The overlay is created once and reused on repeated disabled Inits. It is the
				// default background colour at 0.75 alpha and takes mouse events itself.
				if (m_disabledOverlay == null) {
					m_disabledOverlay = new ScrollPanel();
					m_disabledOverlay.ContentColour = new Colour(StyleManager.DefaultBGColour) { alphaf = 0.75f };
					m_disabledOverlay.HandleMouseEvents = true;
					this.AddGadget(m_disabledOverlay);
				}

				// Disabled rows are forced to collapse and their checkbox is disabled.
				Expanded = false;
				if (m_visCheck != null) {
					m_visCheck.RequestDisabled = true;
				}
			} else {
				if (m_disabledOverlay != null) {
					m_disabledOverlay.Destroy();
					m_disabledOverlay = null;
				}
				if (m_visCheck != null) {
					m_visCheck.RequestDisabled = false;
				}
			}

			UpdateGadgets();

			// Destroy or RemoveEventHandlers removes this subscription.
			m_channel.StartWatchingForChange(OnChannelChangeEvent);
		}

		//--------------------------------------------------------------------------------------
		public void RemoveEventHandlers()
		{
			m_channel.StopWatchingForChange(OnChannelChangeEvent);
		}

		//--------------------------------------------------------------------------------------
		private void UpdateGadgets()
		{
			m_colRect.ContentColour = new Colour(m_channel.colour);
			if (m_visCheck != null) {
				m_visCheck.SetChecked(m_channel.visible);
			}
		
			m_nameLabel.Caption = m_channel.name;

			if (m_expandIcon != null) {
				m_expandIcon.StyleName = Expanded ? "animcurve_item_collapse" : "animcurve_item_expand";
			}
		}

		public IList<CurvePoint> Points => this.m_channel.points;

		//--------------------------------------------------------------------------------------
		public void Rename()
		{
			// Remembers the text as editing starts. On completion an unchanged name is ignored, a
			// valid name is written to the channel, and a name rejected by ValidateChannelName
			// puts the old caption back on the label.
			m_nameLabel.EditLabelInPlace(true);
			if (m_nameLabel.EditBox is TextBox textBox)
			{
				var original = textBox.Text;
				textBox.OnInputComplete.DoEveryTime(
					(string _output) =>
					{
						if (_output != original)
						{
							var validName = GMAnimCurveAdapter.ValidateChannelName(m_animCurve, _output);
							if (validName)
							{
								m_channel.name = _output;
							}
							else
							{
								m_nameLabel.Caption = original;
							}
						}
					}
				);
			}
		}
	}
}
