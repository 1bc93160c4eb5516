namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
	/// <summary>
	/// Which end of a dope sheet key the mouse is over for resizing; both ends can be set at once
	/// on a key narrower than two resize margins.
	/// </summary>
	[System.Flags]
	public enum eResizeFlags
	{
		ResizeNone = 0,
		ResizeStart = 1 << 0,
		ResizeEnd = 1 << 1,
	}
}
