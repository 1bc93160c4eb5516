using SolbeTec.Core.Utils;
using SolbeTec.Editor;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
	/// <summary>
	/// Receives only the horizontal movement.
	/// </summary>
	public delegate void DopesheetZoomBarMovedCallback(float _deltaX);

	/// <summary>
	/// Options for the pin, 
	/// </summary>
	public enum eZoomPinType
	{
		/// <summary>
		/// A pin moves either the start or the end of the range.
		/// </summary>
		Start,      // Pin affects the start of the range
		End         // Pin affects the end of the range
	}
}
