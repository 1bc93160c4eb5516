using Core.CoreOS.FileAPI;

namespace Core.CoreOS.FileAPI.Windows
{
    /// <summary>
    /// An enumeration of the possible results of a dialog for Windows.
    /// </summary>
    public enum WindowsDialogResult
    {
        /// <summary>
        /// The numbers equal the Win32 dialog IDs from IDOK = 1 through IDCONTINUE = 11. Values 8
        /// and 9 have no member here, so keep explicit values when adding entries.
        /// </summary>
        None = 0,
        OK = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7,
        TryAgain = 10,
        Continue = 11
    }

    /// <summary>
    /// An interface containing functionality of File Dialogs for Windows.
    /// </summary>
    public interface IDialog
    {
        /// <summary>
        /// Shows a dialog for Windows.
        /// </summary>
        /// <returns>The result of the dialog.</returns>
        WindowsDialogResult ShowDialog();
    }
}
