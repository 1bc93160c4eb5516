using Core.CoreOS.FileAPI;

namespace Core.CoreOS.FileAPI.Windows
{
    /// <summary>
    /// An interface containing common functionality of Folder Selection Dialogs for Windows.
    /// </summary>
    public interface IWindowsFolderBrowserDialog : IDialog
    {
        /// <summary>
        /// Gets or sets the path selected by the user.
        /// </summary>
        string SelectedPath { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the "Make New Folder" button appears in the folder
        /// browser dialog box.
        /// </summary>
        bool ShowNewFolderButton { get; set; }
    }
}
