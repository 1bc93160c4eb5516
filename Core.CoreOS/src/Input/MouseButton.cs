/*
 * Mouse buttons numbered from 1, so Left is 1 and Extra2 is 5.
 */
namespace Core.CoreOS.Input
{
	public enum MouseButton
	{
		Left = 1,
		Middle,
		Right,
		Extra1,
		Extra2
	}
}
