/*
 * Shows the active type and tag filters of a SortFilterParams as a horizontal row of items, each
 * with a close button. Populate rebuilds the row whenever the filter changes. A click on an item's
 * close button removes that filter. The row can be dragged sideways. On release, a per-frame Tick
 * keeps it scrolling and slows it down until it stops. The bar is 1 native pixel tall when empty.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using Graphics;
using System;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.AssetBrowser.Gadgets
{
	class FilterBar : ScrollPanel
	{
		SortFilterParams m_sortFilter;
		StackPanel m_stack = null;
		IWindowInterface WindowInterface;
		bool m_bMouseDown;
		/// <summary>
		/// Last mouse position seen while dragging; each move scrolls by its horizontal difference
		/// from this.
		/// </summary>
		point m_mousePos; //Mouse position for scrolling
		/// <summary>
		/// Horizontal mouse movement of the last drag step in pixels, used as the starting momentum
		/// on release.
		/// </summary>
		float m_speed;

		const string kGrabCursor = "grab_cursor"; // cursor to show when capable of grabbing

		/// <summary>
		/// -1 means no grab cursor is currently added to the window interface.
		/// </summary>
		int m_cursorId = -1;

		private static float ms_decel = 0.15f; // the speed at which the pane slows down once released
		/// <summary>
		/// Multiplies m_speed per second of momentum scrolling.
		/// </summary>
		private static float ms_speedScale = 50f;

		/// <summary>
		/// Stored in each item's Tag. A non-null typeData marks a type filter; otherwise tag names
		/// the tag filter.
		/// </summary>
		class FilterItemTag
		{
			public Button closeButton;
			public string tag;
			public IDEAssetData typeData;
		}
		GUIBase m_overItem = null;

		const int kHeightDpiPx = 22;
		SystemWeakEventRegistration<PreProcessEvent> m_registration_Tick;

		public FilterBar(IWindowInterface _iwin, SortFilterParams _sortFilter)
		{
			ScrollPanelFlags = 0;
			m_sortFilter = _sortFilter;

			WindowInterface = _iwin;
			Height = GUIMeasurement.NativePixels(1);

			m_stack = new StackPanel();
			m_stack.ResizeMode = eStackPanelResizeMode.ResizeWidth;
			m_stack.Left = GUIMeasurement.NativePixels(0);
			m_stack.Top = GUIMeasurement.NativePixels(0);

			AddChildGadget(m_stack);

			_sortFilter.OnSortFilterChanged.DoEveryTime(SortFilterChanged);

			OnMouseDown.DoEveryTime(MouseDownEvent);
			OnMouseUp.DoEveryTime(MouseUpEvent);
			OnMouseMove.DoEveryTime(MouseMoveEvent);
			OnLeave.DoEveryTime((float a, float b, eMouseButtons c) =>
			{
				SetCursor(false);
			});

		}
		public override void Destroy()
		{
			// Unsubscribes from the filter event and stops any momentum tick, so neither can call
			// into the destroyed bar.
			base.Destroy();
			m_sortFilter.OnSortFilterChanged.Remove(SortFilterChanged);
			m_registration_Tick?.Remove();
		}
		void SetCursor(bool _show)
		{
			// The grab cursor is never shown when the content fits in the visible width, since
			// there is nothing to drag.
			if (TotalScrollAreaRect.w <= RelativeClipRect.w)
				_show = false;

			if (_show)
			{
				if (m_cursorId < 0)
				{
					m_cursorId = WindowInterface.AddCursor(kGrabCursor);
				}
			}
			else if (m_cursorId >= 0)
			{
				WindowInterface.RemoveCursor(m_cursorId);
				m_cursorId = -1;
			}
		}
		GUIBase OverItem
		{
			get {
				return m_overItem;
			}
			set {
				// Only the hovered item's close button is enabled; moving to another item disables
				// the previous one.
				if (value != m_overItem)
				{
					if (m_overItem != null)
					{
						(m_overItem.Tag as FilterItemTag).closeButton.RequestDisabled = true;
						m_overItem.RequireRender = true;
					}
					m_overItem = value;
					if (m_overItem != null)
					{
						(m_overItem.Tag as FilterItemTag).closeButton.RequestDisabled = false;
						m_overItem.RequireRender = true;
					}
				}
			}
		}

		private void Tick(TimeSpan _delta)
		{
			// The speed decays to 15% per second whatever the frame rate. At 16 ms per frame the
			// factor is about 0.97.
			float decelAmount = (float)Math.Pow(ms_decel, _delta.TotalSeconds);
			m_speed *= decelAmount;

			// Momentum ends, and the tick unregisters itself, once the speed drops below 1.
			if (Math.Abs(m_speed) < 1)
			{
				m_registration_Tick.Remove();
				return;
			}

			float maxScroll = Math.Max(0f, TotalScrollAreaRect.w- RelativeClipRect.w);

			// For example, speed 10 over 16 ms with scale 50 scrolls 8 px, clamped to the
			// scrollable range.
			float newScrollValue = HorizontalScrollValue - (m_speed * (float)_delta.TotalSeconds * ms_speedScale);
			newScrollValue = MathHelper.Clamp(newScrollValue, 0, maxScroll);

			Scroll(eGUIDirection.Horizontal, newScrollValue);
		}
		void MouseMoveEvent(float _mx, float _my, eMouseButtons _buttons)
		{
			int mx = WindowManager.MouseX;
			int my = WindowManager.MouseY;
			GUIBase overItem = null;
			if (WindowManager.MouseIsOverGadget(this, mx, my))
			{
				foreach (var item in m_stack.StackedGadgets)
				{
					if (WindowManager.MouseIsOverGadget(item, mx, my) && item.Tag is FilterItemTag)
					{
						overItem = item;
						break;
					}
				}
				bool overClose = false;
				if (overItem != null)
				{
					FilterItemTag tag = overItem.Tag as FilterItemTag;
					overClose = WindowManager.MouseIsOverGadget(tag.closeButton, mx,my);
					tag.closeButton.DrawHighlighted = overClose;
				}
				// The grab cursor is hidden while over a close button, which is clicked rather
				// than dragged.
				SetCursor(!overClose);
			}
			// Set to null when the mouse is off the bar, which disables the last hovered close
			// button.
			OverItem = overItem;
			ScrollDrag();
		}

		void MouseDownEvent(float _mx, float _my, eMouseButtons _buttons)
		{
			if (_buttons.HasFlag(eMouseButtons.Left))
			{
				m_bMouseDown = true;
				// Anchors a possible drag; the same press also removes a filter when it lands on
				// the hovered close button.
				m_mousePos = new point(WindowManager.MouseX, WindowManager.MouseY);

				FilterItemTag tag = OverItem?.Tag as FilterItemTag;
				if (tag != null && WindowManager.MouseIsOverGadget(tag.closeButton, WindowManager.MouseX, WindowManager.MouseY))
				{
					if (tag.typeData != null)
						m_sortFilter.RemoveType(tag.typeData.type);
					else
						m_sortFilter.RemoveTag(tag.tag);
				}
			}
		}

		void MouseUpEvent(float _mx, float _my, eMouseButtons _buttons)
		{
			if (!_buttons.HasFlag(eMouseButtons.Left))
			{
				m_bMouseDown = false;
				if (m_speed != 0)
				{
					// Momentum starts only if the last drag step moved.
					m_registration_Tick = WindowManager.OnPreProcess.DoEveryTime(Tick);
				}
			}
		}
		// This method is called to perform dragging of panel
		void ScrollDrag()
		{
			// Dragging left by 10 px gives speed -10 and raises the scroll value by 10, so the
			// content follows the pointer.
			if (m_bMouseDown)
			{
				int mouseX = WindowManager.MouseX;

				//If mouse has moved
				if (mouseX != m_mousePos.x)
				{
					float speed = mouseX - m_mousePos.x;
					m_speed = speed;
					m_mousePos.x = mouseX;

					float newX = Math.Max(0, HorizontalScrollValue - speed);
					float maxX = Math.Max(0, TotalScrollAreaRect.w - RelativeClipRect.w);

					newX = Math.Min(newX, maxX);
					Scroll(eGUIDirection.Horizontal, newX);
				}
				else
				{
					// A move event with no horizontal change resets the speed, so a pause before
					// release gives no momentum.
					m_speed = 0;
				}
			}
		}
		void SortFilterChanged(bool _sortChanged, bool _filterChanged)
		{
			// Sort-only changes leave the row as it is.
			if (_filterChanged)
			{
				Populate();
			}
		}

		void Populate()
		{
			m_stack.RemoveStackedGadgets();
			// Resets the scroll so the rebuilt row starts at its left end.
			HorizontalScrollValue = 0;

			var types = m_sortFilter.Types;
			if (types.Any())
			{
				// Types with no metadata are dropped. The rest are ordered by their localised name
				// and placed before the tags, which are ordered alphabetically.
				var resourceData = from type in types
								  select SerialiseInfo.GetMetaData(type.Name) into meta
								  where meta != null
								  select meta as ResourceMetaData into resource
								  select resource.GetUserData<IDEAssetData>() into ideResource
								  orderby Language.GetString(ideResource.localisedName)
								  select ideResource;

				foreach (var type in resourceData)
				{
					GUIBase itemGadget = CreateFilterItemGadget(null, type);
					m_stack.AddChildGadget(itemGadget);
				}
			}

			var tags = m_sortFilter.TagList;

			if (tags.Any())
			{
				foreach (var tag in from tag in tags orderby tag select tag)
				{
					GUIBase itemGadget = CreateFilterItemGadget(tag);
					m_stack.AddChildGadget(itemGadget);
				}
			}

			if (!m_stack.StackedGadgets.Any())
			{
				Height = GUIMeasurement.NativePixels(1);
			}
			else
			{
				Height = GUIMeasurement.DpiPixels(kHeightDpiPx);
			}
		}

		GUIBase CreateFilterItemGadget(string _tag, IDEAssetData _typeData=null)
		{
			// A tag takes precedence over type data when both are given.
			GUIBase panel = WindowInterface.CreateLayout("FilterBarItem")[0] as GUIBase;

			Image onlyIcon = panel.FindGadget<Image>("filter_icon");
			onlyIcon.HandleMouseEvents = false;

			Label onlyLabel = panel.FindGadget<Label>("filter_label");
			if (_tag != null)
			{
				onlyLabel.Caption = _tag;
				Colour tagColour = TagsManager.GetTagColour(_tag);
				if (tagColour!=null)
				{
					onlyIcon.ContentColour = new Colour(tagColour);
				}
			}
			else if(_typeData!=null)
			{
				onlyLabel.LocalisationCaption = _typeData.localisedName;
				if(_typeData.fontIcon!=null)
				{
					onlyIcon.FontIcon = new IconTTF(_typeData.fontIcon);
				}
			}

			Button button= panel.FindGadget<Button>("close_button");
			FilterItemTag tag = new FilterItemTag();
			tag.closeButton = button;
			tag.tag = _tag;
			tag.typeData = _typeData;
			panel.Tag = tag;

			if (button!=null)
			{
				// The close button ignores the mouse, so the bar's own handlers hit-test it. It
				// stays disabled until its item is hovered.
				button.HandleMouseEvents = false;
				button.RequestDisabled = true;
			}

			return panel;
		}
	}
}
