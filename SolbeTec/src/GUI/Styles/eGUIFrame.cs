/*
 * Frame bits; GUIFrame.RenderFrame scales border sizes by DPI only when Frame_DPI_Stretch is set.
 */
namespace SolbeTec.GUI.Styles
{
    [System.Flags]
	public enum eGUIFrame
	{
		Top_Edge_Repeat  = 0x1,
		Bottom_Edge_Repeat = 0x2,
		Left_Edge_Repeat  = 0x4,
		Right_Edge_Repeat = 0x8,
		Center_Repeat  = 0x10,
		Frame_DPI_Stretch  = 0x20,
		uvmode_stretch = 0,
	}
}
