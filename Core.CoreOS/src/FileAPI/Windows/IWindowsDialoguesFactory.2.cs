/*
 * Creates the Windows folder-browser, open-file and save-file dialog abstractions.
 */
namespace Core.CoreOS.FileAPI.Windows
{
	public interface IWindowsDialoguesFactory
	{
		IWindowsFolderBrowserDialog CreateFolderBrowserDialog();
		IWindowsOpenFileDialog CreateOpenFileDialog();
		IWindowsSaveFileDialog CreateSaveFileDialog();
	}
}
