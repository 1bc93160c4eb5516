/*
 * Two content kinds; Code is zero, so an unset field reads as Code.
 */
namespace SolbeTec.GUI.Gadgets.Documents
{
	public enum eContentType
    {
		Code,
		DragAndDrop
    }
}
