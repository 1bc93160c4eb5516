namespace Core.CoreOS.FileAPI.Windows
{
    /// <summary>
    /// An interface containing functionality File Selection Dialogs extending IWindowsFileDialog
    /// for Windows.
    /// </summary>
    public interface IWindowsSaveFileDialog : IFileDialog
    {
        /// <summary>
        /// Gets or sets a value indicating whether the Save As dialog box displays 
        /// a warning if the user specifies a file name that does not exist.
        /// </summary>
        bool CreatePrompt { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the Save As dialog box displays a 
        /// warning if the user specifies a file name that already exists.
        /// </summary>
        bool OverwritePrompt { get; set; }
    }
}
