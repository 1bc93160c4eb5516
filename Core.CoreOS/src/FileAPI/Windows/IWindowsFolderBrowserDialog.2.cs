/*
 * Folder picker with a settable SelectedPath and an optional new-folder button.
 */
namespace Core.CoreOS.FileAPI.Windows
{
	public interface IWindowsFolderBrowserDialog : IDialog
	{
		string SelectedPath { get; set; }
		bool ShowNewFolderButton { get; set; }
	}
}
