/*
 * A list box whose items are table rows, styled with alternating even and odd row styles, a hover
 * style and a selected style. Each row added through AddRow gets enter, leave and mouse-down
 * handlers. These update the hovered row and the selection, then call UpdateRowColouring, which
 * restyles every row by index and requests a re-render. mHighlightedRow is shared between those
 * row handlers and the list's own leave handler, so the hover style follows the mouse across rows
 * and is cleared when the pointer leaves the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.GUI.Gadgets
{
	public class TableListBox : ListBox
	{
		[GUI.Styles.CSS("highlighted_style", "the style of the highlighted row", GUI.Styles.eCSSMode.Style )]
		public string HighlightedRowStyle { get; set; }

		[GUI.Styles.CSS("selected_style", "the style of the selected row", GUI.Styles.eCSSMode.Style )]
		public string SelectedRowStyle { get; set; }
		
		/// <summary>
		/// The row under the mouse, or null; UpdateRowColouring gives it HighlightedRowStyle unless
		/// it is selected and HighlightSelected is on.
		/// </summary>
		private TableRow mHighlightedRow;
		private bool mAllowHighlighting;
		
		public bool HighlightSelected { get; set; }

		private bool m_enableMouseOverHighlighting = true;
		
		public WeakEventStruct<MouseCallback> OnRowMouseDown = new WeakEventStruct<MouseCallback>();
		
		public TableListBox()
		{
			HighlightSelected = true;
			StyleName = "extension_tablegadget_content";
			Width = GUIMeasurement.Percentage(100);
			Height = GUIMeasurement.Percentage(100);

			// When HighlightSelected is true, a newly selected row takes SelectedRowStyle at once,
			// without waiting for a full recolour.
			OnGadgetSelected.DoEveryTime( delegate (GUIBase _gadget, int _index)
			{
				if ( HighlightSelected )
				{
					if ( _gadget is TableRow row )
					{
						row.StyleName = SelectedRowStyle;
					}
				}
			});
			
			OnSelectionCleared.DoEveryTime( UpdateRowColouring );
			
			// Leaving the whole list drops the hover row so no row stays highlighted.
			OnLeave.DoEveryTime( delegate (float _x, float _y, eMouseButtons _buttons)
			{
				mHighlightedRow = null;
				UpdateRowColouring();
			});
		}
		
		/// <summary>
		/// Adds a row containing the specified gadgets
		/// </summary>
		/// <returns>The row.</returns>
		/// <param name="_gadgets">Gadgets.</param>
		public TableRow AddRow( GUIBase[] _gadgets, GridLayout[] _colLayouts)
		{
			// The row is wired and added before recolouring, so its index decides its even or odd
			// style straight away.
			var newRow = new TableRow( _gadgets, _colLayouts );
			
			AddRowEvents( newRow );
			AddListItem( newRow );
			
			UpdateRowColouring();
			
			return newRow;
		}

		/// <summary>
		/// Remove a row
		/// </summary>
		/// <param name="_rowIndex">the row index to remove</param>
		/// <returns></returns>
		public bool RemoveRow( int _rowIndex )
		{
			// Later rows move up one index, so they are recoloured to keep the alternation
			// correct.
			bool result = RemoveListItem(_rowIndex, false);
			if (result)
			{
				UpdateRowColouring();					
			}
			return result;
		}

		public void AddRowEvents( TableRow _newRow )
		{
			_newRow.OnLeave.DoEveryTime( delegate (float _x, float _y, eMouseButtons _buttons)
			{
				// Leaving the row is only forwarded as a list leave when the point is outside the
				// list's client area, so moving between rows does not count as leaving the list.
				mAllowHighlighting = WindowManager.MouseIsOverGadget(_newRow, WindowManager.MouseX, WindowManager.MouseY);
				
				if ( !ClientRenderRect.Contains(_x, _y) )
				{
					MouseLeave( _x, _y, _buttons );
				}
				mHighlightedRow = null;
				UpdateRowColouring();
			});

			_newRow.OnEnter.DoEveryTime( delegate (float _x, float _y, eMouseButtons _buttons)
			{
				mHighlightedRow = _newRow;
				UpdateRowColouring();
				mAllowHighlighting = true;
			});
			
			_newRow.OnMouseDown.DoEveryTime( delegate (float _x, float _y, eMouseButtons _buttons)
			{
				// A right-click keeps the selection. Without MultiSelect, or with neither hotkey
				// held, a left click replaces the selection with this row alone. Listeners of
				// OnRowMouseDown are notified in every case.
				bool selectMultiple = Hotkey.IsPressed("Select Multiple");
				bool selectRange = Hotkey.IsPressed("Select Range");
				// We don't reset the selection on a right-click - that way we can do a right-click operation that's associated with the selection.
				if ( _buttons != eMouseButtons.Right && ( !MultiSelect || ( !selectMultiple && !selectRange ) ) )
				{
					GadgetSelections.Clear();
					GadgetSelections.Add(_newRow);
					UpdateRowColouring();
				}
				
				if ( OnRowMouseDown.HasListeners )
				{
					OnRowMouseDown.Throw(_x, _y, _buttons);
				}
			});
		}
		
		public TableRow GetRow( int _index )
		{
			TableRow row = null;
			
			if ( _index >= 0 && _index < ItemCount )
			{
				// An item that is not a TableRow yields null here, the same as an out-of-range
				// index.
				row = Items[_index] as TableRow;
			}
			
			return row;
		}
		
		public List<TableRow> GetRows()
		{
			List<TableRow> rows = new List<TableRow>();
			
			// Each item maps to one entry, so a non-TableRow item becomes a null entry and indices
			// match Items.
			foreach ( var gadget in Items )
			{
				rows.Add( gadget as TableRow );
			}
			
			return rows;
		}
		
		public GUIBase GetGadget( int _row, int _column )
		{
			GUIBase gadget = null;
			
			var row = GetRow( _row );
			// Returns the first child of the given cell, or null when the row or column is out of
			// range or the cell is empty.
			if ( row != null && _column < row.GridCells.Count )
			{
				var gadgets = row.GridCells[_column].ChildGadgets;
				if ( gadgets.Count > 0 )
				{
					gadget  = gadgets[ 0 ];
				}
			}
			
			return gadget;
		}
		
		/// <summary>
		/// Remove the selected rows and shift down all other rows.
		/// </summary>
		public void RemoveSelectedRows()
		{
			// Always takes the first selected gadget; the loop only ends once the removals have
			// emptied GadgetSelections.
			while ( GadgetSelections.Count > 0 )
			{
				GUIBase gadget = GadgetSelections.First();
				RemoveListItem( gadget );
			}
			
			UpdateRowColouring();
		}
		
		/// <summary>
		/// Styles are chosen in priority order: selected, then hovered, then the row's even or odd
		/// style. For example, index 0 gets "extension_tablegadget_row_even" and index 3 gets
		/// "extension_tablegadget_row_odd". If index 3 is selected but HighlightSelected is false,
		/// it gets the hover style if it is under the mouse, else the odd style.
		/// </summary>
		public void UpdateRowColouring()
		{
			int count = ItemCount;
			for ( int i = 0; i < count; ++i )
			{
				if ( Items[i] is TableRow row )
				{
					string style = i % 2 == 1 ? "extension_tablegadget_row_odd" : "extension_tablegadget_row_even";
                    
					row.UnselectedStyle = style;
					if ( HighlightSelected && GadgetSelections.Contains( row ) )
					{
						row.StyleName = SelectedRowStyle;
					}
					else if ( EnableMouseOverHiglighting && row == mHighlightedRow)
					{
						row.StyleName = HighlightedRowStyle;
					}
					else
					{
						row.StyleName = row.UnselectedStyle;

					}
				}

			}
			RequireRender = true;
		}

		public bool EnableMouseOverHiglighting
		{
			get
			{
				return m_enableMouseOverHighlighting;
			}
			set
			{
				// Recolours only on a real change, so setting the same value costs nothing.
				if (m_enableMouseOverHighlighting != value)
				{
					m_enableMouseOverHighlighting = value;
					UpdateRowColouring();					
				}
			}
		}
	}
}
