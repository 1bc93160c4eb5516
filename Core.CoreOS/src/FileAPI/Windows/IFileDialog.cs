namespace Core.CoreOS.FileAPI.Windows
{
    /// <summary>
    /// An interface containing common functionality of File Selection Dialogs for Windows.
    /// </summary>
    public interface IFileDialog : IDialog
    {   
        /// <summary>
        /// Gets or sets the initial directory displayed by the file dialog box.
        /// </summary>
        string InitialDirectory { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the Help button is displayed in the file dialog.
        /// </summary>
        bool ShowHelp { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the dialog box automatically upgrades to newer,
        /// more efficient version when appropriate.
        /// </summary>
        bool AutoUpgradeEnabled { get; set; }

        /// <summary>
        /// Gets or sets the current file name filter string, which specifies the choices that appear in
        /// the "Save as file type" or "Files of type" box.
        /// </summary>
        string Filter { get; set; }

        /// <summary>
        /// Gets or sets the index of the filter currently selected in the file dialog box.
        /// </summary>
        int FilterIndex { get; set; }

        /// <summary>
        /// Gets an array of strings containing one file name for each selected file.
        /// </summary>
        string[] FileNames { get; }

        /// <summary>
        /// Gets or sets a string containing the full path and file names of the selected file.
        /// </summary>
        string FileName { get; set; }

        /// <summary>
        /// Gets or sets the title of the current file dialog window.
        /// </summary>
        string Title { get; set; }


    }
}
