/*
 * Shows a popup that lists canvas items as one grid row each, with a button that draws the item's
 * thumbnail. Initialise loads a grid layout, removes its rows and then calls SetItems. SetItems
 * reuses existing rows, adds rows for extra items, trims leftover rows and then sizes the window
 * to the grid. Clicking a button passes its tagged item to the selection callback and closes the
 * window if it is still open. SetItems reads m_grid, so Initialise must succeed before it is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.Core.Settings;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Canvas.CanvasWindows;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.Sequences
{
	public class CanvasItemOverlapWindow : CanvasWindow
	{
		public CanvasItemOverlapWindow() : base()
		{
			StyleName = "canvas_window_overlap";
		}

		[CSS("row_layout", "row layout size")]
		public GridLayout RowLayout { get; set; }

		public IList<CanvasItem> CurrentItems { get; private set; } = null;

		private Grid m_grid = null;
		private IWindowInterface m_interface = null;
		private CanvasItemCallback m_onselected = null;

		public void Initialise(IWindowInterface _interface, IList<CanvasItem> _items, CanvasItemCallback _onSelected)
		{
			m_interface = _interface;
			m_onselected = _onSelected;
			IList<IGadget> layout = _interface.CreateLayout("CanvasWindow_ItemOverlap");
			// The layout must be exactly one Grid; otherwise the missing layout is reported and
			// m_grid stays null.
			if (layout == null || layout.Count != 1 || (layout[0] is Grid) == false)
			{
				YYDebug.MissingLayout("CanvasWindow_ItemOverlap");
				return;
			}
			_interface.SetOwner(this);
			m_grid = (Grid)layout[0];
			// The grid starts empty so that SetItems builds every row, because SetItems casts each
			// cell's first child to Button.
			while (m_grid.NumRows > 0)
			{
				m_grid.RemoveRow(0);
			}
			AddChildGadget(m_grid);
			SetItems(_items);
		}

		public static void RenderItemOnButton(GUIBase _sender, TimeSpan _deltatime, rect _contentarea)
		{
			float DPI = _sender.DPIPixelToScreenConversion;
			CanvasItem item = _sender.Tag as CanvasItem;
			if (item == null)
			{
				return;
			}
			// Padding is applied only when there are four values, in the order left, top, right
			// and bottom, and a null value counts as zero. For example, content from 0 to 100 with
			// 10 pixels of padding on each side gives a thumbnail rect from 10 to 90.
			GUIMeasurement[] imagePadding = (_sender as Button)?.ImagePadding ?? (_sender as Image)?.ImagePadding;
			float left = _contentarea.left, top = _contentarea.top, right = _contentarea.right, bottom = _contentarea.bottom;
			if (imagePadding != null && imagePadding.Length == 4)
			{
				left += imagePadding[0]?.ToPixels(_sender) ?? 0.0f;
				top += imagePadding[1]?.ToPixels(_sender) ?? 0.0f;
				right -= imagePadding[2]?.ToPixels(_sender) ?? 0.0f;
				bottom -= imagePadding[3]?.ToPixels(_sender) ?? 0.0f;
			}
			item.RenderThumbnail(_deltatime, new rect(left, top, right, bottom), DPI);
		}

		public void SetItems(IList<CanvasItem> _items)
		{
			for (int i = 0; i < _items.Count; ++i)
			{
				if (i < m_grid.NumRows)
				{
					Button btn = (Button)m_grid[0, i].ChildGadgets[0];
					// A row is retagged only when its item differs by reference, so unchanged rows
					// are not rendered again.
					if (btn.Tag != _items[i])
					{
						btn.ToolTipLocalisationArguments = new string[] { _items[i].Track?.name ?? Language.GetString("SequenceCanvas_UnnamedTrack") };
						btn.Tag = _items[i];
						btn.RequireRender = true;
					}
				}
				else
				{
					m_grid.InsertRow(m_grid.NumRows, RowLayout);
					Button btn = new Button();
					btn.StyleName = "canvas_overlap_button_up";
					btn.ToolTipLocalisationCaption = "SequenceCanvas_Toolbox_SelectThisItem";
					btn.ToolTipLocalisationArguments = new string[] { _items[i].Track?.name ?? Language.GetString("SequenceCanvas_UnnamedTrack") };
					btn.Tag = _items[i];
					btn.OnClientRender.DoEveryTime((_deltatime, _contentarea) =>
					{
						RenderItemOnButton(btn, _deltatime, _contentarea);
					});
					btn.OnButtonClick.DoEveryTime(() =>
					{
						// The tag is read at click time, so a reused button selects its current
						// item rather than the one it was created with.
						m_onselected((CanvasItem)btn.Tag);
						if (Destroyed == false && Closing == false)
						{
							Close();
						}
					});
					m_grid.AddChildGadget(btn, m_grid.NumRows - 1, 0, 1, 1);
				}
			}
			// For example, with 5 rows and 3 items, rows 4 and 3 are removed, the last one first.
			while (m_grid.NumRows > _items.Count)
			{
				m_grid.RemoveRow(m_grid.NumRows - 1);
			}
			// The grid is updated before its content rect is read, so the window's size includes
			// the new rows.
			EarlyUpdateChildGadget(m_grid, false, true);
			Height = new GUIMeasurement(m_grid.RelativeContentRect.h, eGUIMeasurementMode.Pixels);
			Width = new GUIMeasurement(m_grid.RelativeContentRect.w, eGUIMeasurementMode.Pixels);
			CurrentItems = _items;
		}
	}
}
