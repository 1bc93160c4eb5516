/*
 * Common contract for a modal Windows dialog that returns a WindowsDialogResult.
 */
namespace Core.CoreOS.FileAPI.Windows
{
	public interface IDialog
	{
		WindowsDialogResult ShowDialog();
	}
}
