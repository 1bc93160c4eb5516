/*
 * The head pin snaps to integers and hides its key number.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
	public class HeadPin : DopeSheetTimelinePin
	{
		public HeadPin()
		{
			ShowKeyNumber = false;
			SnapToIntegers = true;
			StyleName = "dope_sheet_head_pin";
		}
	}
}
