/*
 * Windows open-file dialog that adds multiple selection and a read-only option.
 */
namespace Core.CoreOS.FileAPI.Windows
{
	public interface IWindowsOpenFileDialog : IFileDialog
	{
		bool Multiselect { get; set; }
		bool ShowReadOnly { get; set; }
	}
}
