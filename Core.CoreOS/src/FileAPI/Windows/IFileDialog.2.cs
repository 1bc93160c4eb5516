/*
 * Properties shared by the Windows open and save file dialogs, on top of the modal ShowDialog.
 */
namespace Core.CoreOS.FileAPI.Windows
{
	public interface IFileDialog : IDialog
	{
		string InitialDirectory { get; set; }
		bool ShowHelp { get; set; }
		bool AutoUpgradeEnabled { get; set; }
		string Filter { get; set; }
		int FilterIndex { get; set; }
		string[] FileNames { get; }
		string FileName { get; set; }
		string Title { get; set; }
	}
}
