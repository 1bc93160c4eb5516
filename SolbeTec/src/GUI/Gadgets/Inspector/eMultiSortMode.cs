namespace SolbeTec.GUI.Gadgets.Inspector
{
    public enum eMultiSortMode
    {
		/// <summary>
		/// Keep the current sort mode for the same asset type, alphabetical for different asset types
		/// </summary>
		AssetType = 0,
		/// <summary>
		/// Keep the current sort mode until the next selection
		/// </summary>
		SelectionOrder,
		/// <summary>
		/// Always sort alphabetically
		/// </summary>
		Alphabetical,

		/// <summary>
		/// Count of the modes above (3); it stays correct only while kept last.
		/// </summary>
		NumModes,
	}
}
