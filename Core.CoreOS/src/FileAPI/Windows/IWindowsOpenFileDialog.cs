namespace Core.CoreOS.FileAPI.Windows
{
    /// <summary>
    /// An interface containing functionality of File Selection Dialogs extending IWindowsFileDialog
    /// for Windows.
    /// </summary>
    public interface IWindowsOpenFileDialog : IFileDialog
    {
        /// <summary>
        /// Gets or sets a value indicating whether the user can select more than one file
        /// in the dialog box.
        /// </summary>
        bool Multiselect { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the read-only check box is selected.
        /// </summary>
        bool ShowReadOnly { get; set; }
    }
}
