/*
 * Lets the editor switch a colour panel's erase-mode indicator per button index.
 */
namespace SolbeTec.Plugins.ImageEditor.ToolPanels
{
	internal interface IColourSelectToolPanel
	{
		void SetEraseModeIndicator(int _buttonIndex, bool _bEnable);
	}
}
