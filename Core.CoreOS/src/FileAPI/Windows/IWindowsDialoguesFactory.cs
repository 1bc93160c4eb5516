namespace Core.CoreOS.FileAPI.Windows
{
    /// <summary>
    /// Factory for various Windows dialogues.
    /// </summary>
    public interface IWindowsDialoguesFactory
    {
        /// <summary>
        /// Creates desktop folder browser dialog.
        /// </summary>
        /// <returns>Returns desktop folder browser dialog.</returns>
        IWindowsFolderBrowserDialog CreateFolderBrowserDialog();

        /// <summary>
        /// Creates desktop open file dialog.
        /// </summary>
        /// <returns>Returns desktop open file dialog.</returns>
        IWindowsOpenFileDialog CreateOpenFileDialog();

        /// <summary>
        /// Creates desktop save file dialog.
        /// </summary>
        /// <returns>Returns desktop save file dialog.</returns>
        IWindowsSaveFileDialog CreateSaveFileDialog();
    }
}
