/*
 * Wraps the Windows Forms folder, open and save dialogues behind the core file API's
 * platform-neutral interfaces. The factory builds a fresh Forms dialogue and adapter on every
 * call. Each adapter forwards its properties straight to the wrapped dialogue, so settings made
 * before ShowDialog take effect when it is shown, and results are read back afterwards. The open
 * and save adapters share their common properties through a generic base typed on the Forms
 * dialogue.
 */
using Core.CoreOS.FileAPI.Windows;

using System.Windows.Forms;

namespace WindowsAdapters
{
    internal sealed class WindowsDialoguesFactory : IWindowsDialoguesFactory
    {
        public IWindowsFolderBrowserDialog CreateFolderBrowserDialog()
            => new FileBrowserDialogAdapter(new FolderBrowserDialog());

        public IWindowsOpenFileDialog CreateOpenFileDialog()
            => new OpenFileDialogAdapter(new OpenFileDialog());

        public IWindowsSaveFileDialog CreateSaveFileDialog()
            => new SaveFileDialogAdapter(new SaveFileDialog());
    }

    internal sealed class FileBrowserDialogAdapter : IWindowsFolderBrowserDialog
    {
        private readonly FolderBrowserDialog dialog;

        public string SelectedPath { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }

        public bool ShowNewFolderButton { get => dialog.ShowNewFolderButton; set => dialog.ShowNewFolderButton = value; }

        public FileBrowserDialogAdapter(FolderBrowserDialog dialog) => this.dialog = dialog;

        /// <summary>
        /// The Forms DialogResult is cast by its underlying number, so WindowsDialogResult must use
        /// the same value for each outcome.
        /// </summary>
        public WindowsDialogResult ShowDialog() => (WindowsDialogResult)dialog.ShowDialog();
    }

    /// <summary>
    /// Generic over the concrete Forms dialogue so subclasses can reach their own extra properties
    /// through the typed dialog member without casting.
    /// </summary>
    internal class FileDialogAdapter<T> : IFileDialog where T : FileDialog
    {
        public string InitialDirectory { get => dialog.InitialDirectory; set => dialog.InitialDirectory = value; }
        public bool ShowHelp { get => dialog.ShowHelp; set => dialog.ShowHelp = value; }
        public bool AutoUpgradeEnabled { get => dialog.AutoUpgradeEnabled; set => dialog.AutoUpgradeEnabled = value; }
        public string Filter { get => dialog.Filter; set => dialog.Filter = value; }
        public int FilterIndex { get => dialog.FilterIndex; set => dialog.FilterIndex = value; }
        /// <summary>
        /// Read-only here because the Forms dialogue fills it after ShowDialog, holding every
        /// chosen file when multiple selection is on.
        /// </summary>
        public string[] FileNames => dialog.FileNames;
        public string FileName { get => dialog.FileName; set => dialog.FileName = value; }
        public string Title { get => dialog.Title; set => dialog.Title = value; }

        protected T dialog { get; }

        public FileDialogAdapter(T dialog) => this.dialog = dialog;

        public WindowsDialogResult ShowDialog() => (WindowsDialogResult)dialog.ShowDialog();
    }

    internal sealed class OpenFileDialogAdapter : FileDialogAdapter<OpenFileDialog>, IWindowsOpenFileDialog
    {
        public bool ShowReadOnly { get => dialog.ShowReadOnly; set => dialog.ShowReadOnly = value; }

        public bool Multiselect { get => dialog.Multiselect; set => dialog.Multiselect = value; }

        public OpenFileDialogAdapter(OpenFileDialog dialog) : base(dialog)
        {
        }
    }

    internal sealed class SaveFileDialogAdapter : FileDialogAdapter<SaveFileDialog>, IWindowsSaveFileDialog
    {
        public bool CreatePrompt { get => dialog.CreatePrompt; set => dialog.CreatePrompt = value; }

        public bool OverwritePrompt { get => dialog.OverwritePrompt; set => dialog.OverwritePrompt = value; }

        public SaveFileDialogAdapter(SaveFileDialog dialog) : base(dialog)
        {
        }
    }
}
