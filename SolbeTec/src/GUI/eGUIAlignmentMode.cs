/*
 * Two alignment units numbered from 1, so default(eGUIAlignmentMode) is 0 and matches neither.
 */
namespace SolbeTec.GUI;

public enum eGUIAlignmentMode
{
	Pixel = 1,
	Percentage = 2,
}
