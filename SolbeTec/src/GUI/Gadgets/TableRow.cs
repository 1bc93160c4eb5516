/*
 * Builds a single-row grid that places one gadget per column, turns off mouse handling on the row
 * and its cells, and returns a column's first gadget by index.
 */
using System;
using System.Linq;

namespace SolbeTec.GUI.Gadgets;

public class TableRow : Grid
{
	private string m_unselectedStyle;

	public string UnselectedStyle { get { return m_unselectedStyle; } set { m_unselectedStyle = value; } }

	public TableRow() : base() { }

	/// <summary>
	/// The column count equals the number of gadgets; a non-null _colLayouts replaces the default
	/// column layouts.
	/// </summary>
	public TableRow(GUIBase[] _gadgets, GridLayout[] _colLayouts = null)
		: base(_gadgets.Count(), 1, "extension_grid")
	{
		GridRowLayout[0] = new GridLayout(0, eGridLayoutMode.Auto);
		if(_colLayouts != null) GridColumnLayout = _colLayouts;
		for(int i = 0; i < _gadgets.Count(); i++)
		{
			GUIBase gadget = _gadgets[i];
			gadget.Left = GUIMeasurement.DpiPixels(4);
			AddGadget(gadget,0,i,1,1);
		}
		foreach(var cell in GridCells)
			cell.HandleMouseEvents = false;
		HandleMouseEvents = false;
	}

	public GUIBase GetGadget(int _column)
	{
		// Returns null when the column is out of range or its cell is empty, so with three gadgets
		// GetGadget(3) gives null.
		GUIBase tgl = null;
		if(_column >= 0 && _column < GridCells.Count) {
			var gx = GridCells[_column].Gadgets;
			if(gx.Count > 0) tgl = gx[0];
		}
		return tgl;
	}
}
