/*
 * Declares a zoom bar move callback taking an X delta, and the two pin kinds.
 */
namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;

public delegate void DopesheetZoomBarMovedCallback(float _deltaX);

public enum eZoomPinType
{
	Start = 0,
	End = 1,
}
