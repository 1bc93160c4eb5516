/*
 * Shows a horizontally scrolling strip with one item per type filter and per tag in a
 * SortFilterParams. Populate rebuilds the strip whenever that object reports a filter change.
 * Dragging with the left button scrolls the strip directly. After release, Tick is hooked to
 * WindowManager.OnPreProcess and keeps scrolling with decaying speed until it unhooks itself.
 * Hovering an item shows its close button, and clicking that button removes the item's type or tag
 * from the filter. Destroy detaches from both the filter event and the tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using Math = System.Math;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Gadgets
{
	/// <summary>
	/// This panel is designed to hold a contents of tags and resource types as buttons for quick filter changes.
	/// </summary>
	class FilterBar : ScrollPanel
	{
		#region Members

		/// <summary>
		/// Subscribed to in the constructor and unsubscribed in Destroy.
		/// </summary>
		SortFilterParams			m_sortFilter				= null;

		private StackPanel			m_stack						= null;

		IWindowInterface			WindowInterface;
		private bool				m_bMouseDown				= false;
		/// <summary>
		/// Mouse position at the last drag step; ScrollDrag updates its x as the mouse moves.
		/// </summary>
		private point				m_mousePos					= null;
		/// <summary>
		/// Horizontal delta in pixels from the last drag move, which Tick reuses as coasting speed.
		/// </summary>
		private float				m_speed						= 0.0f;
		/// <summary>
		/// Fraction of the speed left after one second of coasting.
		/// </summary>
		private static float		ms_decel					= 0.15f;
		/// <summary>
		/// Converts speed into scroll pixels per second.
		/// </summary>
		private static float		ms_speedScale				= 50.0f;

		private const string		kGrabCursor					= "grab_cursor";
		/// <summary>
		/// -1 means no grab cursor has been added.
		/// </summary>
		private int					m_cursorId					= -1;

		#endregion Members

		#region Overrides

		public FilterBar(IWindowInterface _iwin, SortFilterParams _sortFilter)
		{
			ScrollPanelFlags = 0;

			m_sortFilter   = _sortFilter;
			WindowInterface = _iwin;

			m_stack = new StackPanel();
			m_stack.ResizeMode = eStackPanelResizeMode.WrapChildren;
			m_stack.Left = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.AbsoluteFromParent);
			m_stack.Top = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.AbsoluteFromParent);
			AddChildGadget(m_stack);

			// Attach to the search filter's event
			_sortFilter.OnSortFilterChanged += SortFilterChanged;

			OnMouseDown += MouseDownEvent;
			OnMouseUp += MouseUpEvent;
			OnMouseMove += MouseMoveEvent;
			OnLeave += (float a, float b, eMouseButtons c) => { SetCursor(false); };
		}

		public override void Destroy()
		{
			base.Destroy();

			// Detach from the search filter
			m_sortFilter.OnSortFilterChanged -= SortFilterChanged;

			// Ensures we unregister the Tick callback
			WindowManager.OnPreProcess -= Tick;
		}

		private void SetCursor(bool _show)
		{
			// this should only show if we can scroll the panel
			if(TotalScrollAreaRect.w <= RelativeClipRect.w)
			{
				_show = false;
			}

			if(_show == true)
			{
				// The id check stops the same cursor from being added twice.
				if(m_cursorId < 0)
				{
					m_cursorId = WindowInterface.AddCursor(kGrabCursor);
				}
			}
			else
			{
				if(m_cursorId >= 0)
				{
					WindowInterface.RemoveCursor(m_cursorId);
					m_cursorId = -1;
				}
			}
		}

		GUIBase			m_overItem					= null;

		GUIBase OverItem
		{
			set
			{
				// Only the hovered item's close button is enabled; the previous item's button is
				// disabled again and both items are redrawn.
				if(value != m_overItem)
				{
					if(m_overItem != null)
					{
						(m_overItem.Tag as FilterItemTag).closeButton.RequestDisabled = true;
						m_overItem.RequireRender = true;
					}

					m_overItem = value;

					if(m_overItem != null)
					{
						(m_overItem.Tag as FilterItemTag).closeButton.RequestDisabled = false;
						m_overItem.RequireRender = true;
					}
				}
			}
			get { return m_overItem; }
		}

		private void Tick(TimeSpan _delta)
		{
			// Decay is exponential in time. With ms_decel 0.15, a speed of 20 falls to 3 after one
			// second and to 0.45 after two, which is below 1, so the tick stops.
			float expFactor = (float)Math.Pow(ms_decel, _delta.TotalSeconds);
			m_speed *= expFactor;

			if(Math.Abs(m_speed) < 1.0f)
			{
				// at small speeds, stop forever
				WindowManager.OnPreProcess -= Tick;
				return;
			}

			// The scroll range is 0 to (content width − visible width), so the strip never scrolls
			// past either end.
			float maxScroll = Math.Max(0, TotalScrollAreaRect.w - RelativeClipRect.w);
			float scroll = HorizontalScrollValue - m_speed * (float)_delta.TotalSeconds * ms_speedScale;
			scroll = MathHelper.Clamp(scroll, 0, maxScroll);
			Scroll(eGUIDirection.Horizontal, scroll);
		}

		private void MouseMoveEvent(float _mx, float _my, eMouseButtons _buttons)
		{
			int x = WindowManager.MouseX;
			int y = WindowManager.MouseY;
			// find what we're highlighting
			GUIBase highlightOver = null;
			// When the mouse is outside the bar, highlightOver stays null and the hover is
			// cleared.
			if (WindowManager.MouseIsOverGadget(this, x, y))
			{
				foreach (GUIBase g in m_stack.StackedGadgets)
				{
					if (WindowManager.MouseIsOverGadget(g, x, y) == true && g.Tag is FilterItemTag)
					{
						highlightOver = g;
						break;
					}
				}

				// do we need a double highlight - when we're over the button itself
				bool mouseOverButton = false;
				if (highlightOver != null)
				{
					FilterItemTag tag = highlightOver.Tag as FilterItemTag;
					mouseOverButton = WindowManager.MouseIsOverGadget(tag.closeButton, x, y);
					tag.closeButton.DrawHighlighted = mouseOverButton;
				}
				// The grab cursor shows except when the mouse is over a close button.
				SetCursor(!mouseOverButton);
			}
			OverItem = highlightOver;

			ScrollDrag();
		}

		private void MouseDownEvent(float _mx, float _my, eMouseButtons _buttons)
		{
			// get the grabbity touchy
			if (_buttons.HasFlag(eMouseButtons.Left))
			{
				m_bMouseDown = true;
				m_mousePos = new point(WindowManager.MouseX, WindowManager.MouseY);

				// tag clicky
				FilterItemTag tag = OverItem?.Tag as FilterItemTag;
				if (tag != null && WindowManager.MouseIsOverGadget(tag.closeButton, WindowManager.MouseX, WindowManager.MouseY))
				{
					if (tag.typeData != null)
					{
						m_sortFilter.RemoveType(tag.typeData.type);
					}
					else
					{
						m_sortFilter.RemoveTag(tag.tag);
					}
				}
			}
		}

		private void MouseUpEvent(float _mx, float _my, eMouseButtons _buttons)
		{
			// This acts only when the event's buttons no longer include Left. Coasting starts only
			// if the last drag step left a non-zero speed.
			if (!_buttons.HasFlag(eMouseButtons.Left))
			{
				m_bMouseDown = false;
				if (m_speed != 0.0f)
				{
					WindowManager.OnPreProcess += Tick;
				}
			}
		}

		private void ScrollDrag()
		{
			// If the button is clicked and we've moved, scroll the gadget and reset the mouse position.
			if (m_bMouseDown)
			{
				int mouseX = WindowManager.MouseX;
				// For example, moving the mouse from x 120 to 110 gives dx −10, so the scroll
				// value grows by 10 and the content follows the mouse to the left.
				if (mouseX != m_mousePos.x)
				{
					float dx = mouseX - m_mousePos.x;
					m_speed = dx;
					m_mousePos.x = mouseX;

					// apply the move
					float scroll = Math.Max(0.0f, HorizontalScrollValue - dx);
					float maxScroll = Math.Max(0.0f, TotalScrollAreaRect.w - RelativeClipRect.w);
					scroll = Math.Min(scroll, maxScroll);

					// For some bizarre reason the scroll functions on a panel will actually trigger updates on the window,
					// which causes the dragging to feel sharp.
					Scroll(eGUIDirection.Horizontal, scroll);
				}
				else
				{
					// A move with no x change resets the speed, so releasing after a pause does
					// not coast.
					m_speed = 0.0f;
				}
			}
		}

		private void SortFilterChanged(bool _sortChanged, bool _filterChanged)
		{
			// Only filter changes rebuild the strip; sort-only changes are ignored.
			if (_filterChanged)
			{
				Populate();
			}
		}

		#endregion Overrides

		#region Gadgets

		class FilterItemTag
		{
			public Button closeButton;
			public string tag;
			public IDEAssetData typeData;
		}

		private void Populate()
		{
			// Clears the old items and resets the scroll to the start.
			m_stack.RemoveStackedGadgets(true);
			HorizontalScrollValue = 0.0f;

			// we want to add the types
			List<Type> typeList = m_sortFilter.Types;
			if(typeList.Any())
			{
				// Types with no metadata are skipped, and the rest are ordered by their localised
				// display name.
				IEnumerable<IDEAssetData> typeFilters =
					from Type type in typeList
					let mdata = SerialiseInfo.GetMetaData(type.Name)
					where mdata != null
					let rdata = mdata as ResourceMetaData
					let idedata = rdata.GetUserData<IDEAssetData>()
					orderby Language.GetString(idedata.localisedName)
					select idedata;

				foreach(IDEAssetData typeData in typeFilters)
				{
					GUIBase g = CreateFilterItemGadget(null, typeData);
					m_stack.AddChildGadget(g);
				}

			}

			// we want to add the tags
			if(m_sortFilter.TagList.Any())
			{
				// Tags follow the type items and are ordered with the default string comparer.
				IEnumerable<string> tagFilters =
					from string tag in m_sortFilter.TagList
					orderby tag
					select tag;

				foreach(string tag in tagFilters)
				{
					GUIBase g = CreateFilterItemGadget(tag);
					m_stack.AddChildGadget(g);
				}

			}
		}

		private GUIBase CreateFilterItemGadget(string _tag, IDEAssetData _typeData = null)
		{
			List<IGadget> itemGadgets = WindowInterface.CreateLayout("FilterBarItem");
			GUIBase item = itemGadgets[0] as GUIBase;

			Image icon = item.FindGadget<Image>("filter_icon");
			icon.HandleMouseEvents = false;
			Label label = item.FindGadget<Label>("filter_label");

			// A non-null tag makes this a tag item; type items pass a null tag.
			if (_tag != null)
			{
				label.Caption = _tag;

				// The icon is tinted only when TagsManager returns a colour for the tag.
				Colour colour = TagsManager.GetTagColour(_tag);
				if (colour != null)
				{
					icon.ContentColour = new Colour(colour);
				}
			}
			else if(_typeData != null)
			{
				label.LocalisationCaption = _typeData.localisedName;

				if (_typeData.fontIcon != null)
				{
					icon.FontIcon = new global::Graphics.IconTTF(_typeData.fontIcon);
				}
			}

			Button closeButton = item.FindGadget<Button>("close_button");
			FilterItemTag tag = new FilterItemTag()
			{
				closeButton = closeButton,
				tag = _tag,
				typeData = _typeData,
			};

			// MouseMoveEvent and MouseDownEvent read this Tag to find the close button and to know
			// what to remove.
			item.Tag = tag;

			if (closeButton != null)
			{
				// The close button takes no mouse events itself; the bar hit-tests it instead, and
				// it stays disabled until its item is hovered.
				closeButton.HandleMouseEvents = false;
				closeButton.RequestDisabled = true;
			}

			return item;
		}
		#endregion Gadgets
	}
}
