/*
 * Windows save-file dialog that adds create and overwrite confirmation prompts.
 */
namespace Core.CoreOS.FileAPI.Windows
{
	public interface IWindowsSaveFileDialog : IFileDialog
	{
		bool CreatePrompt { get; set; }
		bool OverwritePrompt { get; set; }
	}
}
