/*
 * Sets up a timeline pin that hides its key number and snaps to whole numbers.
 */
namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
	using Utils;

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
