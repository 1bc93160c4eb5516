/*
 * Builds one row of a channel list for an animation curve from a named layout, finds its child
 * gadgets by name, and wires their input to the owning ChannelStack. Whether a row is expanded is
 * stored in the owner's shared set, keyed by channel index, rather than on the row. Init binds the
 * row to a channel and subscribes to its change notifications, and Destroy or RemoveEventHandlers
 * unsubscribes. When the point list changes, the row either refreshes its child point rows or
 * rebuilds them. Visibility edits go through the undo manager, and renames are checked by
 * ValidateChannelName.
 */
using System;
using System.Collections.Generic;
using Core.CoreOS.Input;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

using Point = SolbeTec.Resources.Point;

namespace SolbeTec.Plugins.CorePlugins.AnimCurveEditor
{
	public class ChannelItem : Grid
	{
		public ChannelStack m_owner = null;
		public GUIBase m_colRect = null;
		public Image m_expandIcon = null;
		public Label m_nameLabel = null;
		public CheckBox m_visCheck = null;
		public Button m_trashButton = null;
		public int ChildCount = 0;
		public GMAnimCurve m_animCurve = null;
		public GMAnimCurveChannel m_channel = null;
		public int m_channelIndex = -1;

		public GUIBase m_disabledOverlay = null;
		public List<ChannelPointItem> m_childItems = null;

		public bool Expanded
		{
			get
			{
				// Because the state is keyed by channel index in the owner, it survives when rows
				// are destroyed and recreated for the same index.
				return m_owner.m_expandState.Contains(m_channelIndex);
			}
			set
			{
				if (value)
					m_owner.m_expandState.Add(m_channelIndex);
				else
					m_owner.m_expandState.Remove(m_channelIndex);

				// The icon shows the action a click would take, so an expanded row shows the
				// collapse style.
				if (m_expandIcon != null) m_expandIcon.StyleName = value ? "animcurve_item_collapse" : "animcurve_item_expand";
			}
		}

		public ChannelItem(ChannelStack _owner, int _channelIndex, string _itemStyleName, string _itemContentLayout)
		{
			StyleName = _itemStyleName;
			m_owner = _owner;
			m_channelIndex = _channelIndex;
			m_animCurve = _owner.m_animCurve;
			// The channel is taken from the owner's curve here, and Init can later rebind the row
			// to another curve.
			m_channel = m_animCurve.channels[_channelIndex];

			_owner.WindowInterface.AddLayout(this, LayoutManager.RetrieveLayoutID(_itemContentLayout));

			m_colRect = FindGadget("colour_rect", canContainMe: true);
			m_expandIcon = FindGadget<Image>("expand_image", canContainMe: true);
			m_nameLabel = FindGadget<Label>("name_label", canContainMe: true);
			m_nameLabel.AllowEditInPlace = true;

			m_visCheck = FindGadget<CheckBox>("vis_check", canContainMe: true);
			m_trashButton = FindGadget<Button>("trash_button", canContainMe: true);

			// When adding and removing channels is not allowed, the trash button is destroyed and
			// nulled, so its click handler is never attached further down.
			if (!_owner.m_module.AllowAddRemoveChannels)
				if (m_trashButton != null)
				{
					m_trashButton.Destroy();
					m_trashButton = null;
				}

			if (m_expandIcon != null)
			{
				m_expandIcon.OnMouseDown += delegate (float _mx, float _my, eMouseButtons _buttons)
				{
					Expanded = !Expanded;
					// Expanded is toggled before ExpandCollapse is called, so the owner already
					// sees the new state.
					m_owner.ExpandCollapse(this, Expanded);
				};
				m_expandIcon.OnKeyDown += delegate (Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat)
				{
					if (WindowManager.FlowAcceptKey.Contains(_key))
					{
						Expanded = !Expanded;
						m_owner.ExpandCollapse(this, Expanded);
					}
					return false;
				};
			}


			// A slow double-click and a normal double-click both start an in-place rename.
			OnMouseSlowLeftDoubleClick += delegate (float _mx, float _my, eMouseButtons _buttons)
			{
				Rename();
			};
			OnMouseLeftDoubleClick += delegate (float _mx, float _my, eMouseButtons _buttons)
			{
				Rename();
			};
			OnMouseDown += delegate (float _mx, float _my, eMouseButtons _buttons)
			{
				var left = _buttons.HasFlag(eMouseButtons.Left);
				var right = _buttons.HasFlag(eMouseButtons.Right);
				if (left || right)
				{
					// Select channel on mouse down
					m_owner.SelectChannel(m_channel, true);
				}
			};

			if (m_visCheck != null)
			{
				m_visCheck.OnUpdated += delegate (bool _checked)
				{
					// Wrapping the assignment in an undoable action on m_channel lets undo restore
					// the previous visibility.
					UndoManager.DoUndoableAction("Channel Visible", m_channel,
									() => { m_channel.visible = _checked; });
				};
			}

			if (m_trashButton != null)
			{
				m_trashButton.OnButtonClick += delegate
				{
					m_owner.DeleteChannel(this);
				};
			}

			// colour rectangle gets Left-double-clicks to open a colour picker
			m_colRect.OnMouseLeftDoubleClick += delegate (float _mx, float _my, eMouseButtons _buttons)
			{
				m_owner.ShowChannelColourPicker(m_channel);
			};

			// Register as a child of the Stack so we get the escape/backtick handling for context menus
			m_owner.m_contextMenu.AttachToGadget(this, true);
		}

		public override void Destroy()
		{
			// The handler is removed before the base teardown so that channel changes no longer
			// call into this destroyed row.
			if (m_channel != null)
				m_channel.StopWatchingForChange(OnChannelChangeEvent);

			base.Destroy();
		}

		private void OnChannelChangeEvent(object _sender, string _propertyName)
		{
			// A change to "points" matters only while child rows exist, which is when the row is
			// expanded; any other property name refreshes the colour, visibility, name and icon.
			if (_propertyName == "points")
			{
				if (Expanded)
				{
					UpdatePoints();
				}
			}
			else
			{
				UpdateGadgets();
			}
		}

		public void UpdatePoints()
		{
			if (m_childItems == null)
			{
				// No child items to update
				return;
			}

			// If a channel grows from 3 to 4 points, the 3 existing child rows cannot show the new
			// point, so a collapse followed by an expand rebuilds them; with an unchanged count,
			// only the text is refreshed.
			if (Points.Count != m_childItems.Count)
			{
				// Collapse & expand to rebuild the child gadgets
				m_owner.ExpandCollapse(this, false);
				m_owner.ExpandCollapse(this, true);
			}
			else
			{
				foreach (var childItem in m_childItems)
				{
					childItem.UpdatePointLabels();
				}
			}
		}

		public void Init(GMAnimCurve _animCurve, int _channelIndex, bool _bDisabled = false)
		{
			m_animCurve = _animCurve;

			m_channelIndex = _channelIndex;
			m_channel = m_animCurve.channels[_channelIndex];

			if (_bDisabled)
			{
				// The overlay is created only once, however often Init is called with the disabled
				// flag, and is destroyed when the row is enabled again.
				if (m_disabledOverlay == null)
				{
					// This gadget blocks all mouse events
					m_disabledOverlay = new ScrollPanel();
					var colour = new Colour(StyleManager.DefaultBGColour);
					// The default background at 75% alpha dims the row beneath the overlay.
					colour.alphaf = 0.75f;
					m_disabledOverlay.ContentColour = colour;
					m_disabledOverlay.HandleMouseEvents = true;
					this.AddGadget(m_disabledOverlay);
				}

				// A disabled row is forced closed and its visibility box is disabled.
				Expanded = false;
				if (m_visCheck != null) m_visCheck.RequestDisabled = true;
			}
			else
			{
				if (m_disabledOverlay != null)
				{
					m_disabledOverlay.Destroy();
					m_disabledOverlay = null;
				}
				if (m_visCheck != null) m_visCheck.RequestDisabled = false;
			}

			UpdateGadgets();

			// Init subscribes to the channel that is current at that moment, and
			// RemoveEventHandlers and Destroy unsubscribe from whatever m_channel is at the time
			// they run.
			m_channel.StartWatchingForChange(OnChannelChangeEvent);
		}

		public void RemoveEventHandlers()
		{
			m_channel.StopWatchingForChange(OnChannelChangeEvent);
		}

		private void UpdateGadgets()
		{
			m_colRect.ContentColour = new Colour(m_channel.colour);
			if (m_visCheck != null)
				m_visCheck.SetChecked(m_channel.visible);
			m_nameLabel.Caption = m_channel.name;

			if (m_expandIcon != null)
				m_expandIcon.StyleName = Expanded ? "animcurve_item_collapse" : "animcurve_item_expand";
		}

		public IList<CurvePoint> Points
		{
			get { return m_channel.points; }
		}

		public void Rename()
		{
			m_nameLabel.EditLabelInPlace(autoselect: true);

			var textbox = m_nameLabel.EditBox as TextBox;
			if (textbox != null)
			{
				// The text is captured when editing starts, so an unchanged result is ignored and
				// a name rejected by ValidateChannelName puts the old caption back.
				string original = textbox.Text;

				textbox.OnInputComplete += delegate (string _output)
				{
					if (_output != original)
					{
						if (AnimCurveEditorModule.ValidateChannelName(m_animCurve, _output))
						{
							m_channel.name = _output;
						}
						else
							m_nameLabel.Caption = original;
					}
				};
			}
		}
	}
}
