/*
 * Base class for platform open-file dialogs that holds the settings of IOpenFileDialog, while
 * subclasses supply the actual ShowDialog. The initial directory and its fallback strategy are not
 * kept in fields; both go through one InitialPathStorage owned by each dialog.
 */
using System;
using System.Collections.Generic;

namespace Core.CoreOS.FileAPI
{
    public abstract class OSOpenFileDialog : IOpenFileDialog
    {
        private readonly InitialPathStorage initialPathStorage = new InitialPathStorage();

        /// <summary>
        /// Defaults are no title, no initial directory, single selection, files rather than
        /// folders, an empty filter list, applications shown as folders and no new-folder button.
        /// </summary>
        public OSOpenFileDialog()
        {
            Title              = null;
            InitialDirectory   = null;
            MultiSelect        = false;
            SelectFolder       = false;
            Filters            = new List<Tuple<string, string>>();
            AppsAsFolder       = true;
            ShowNewFolder      = false;
        }

        public string Title { get; set; }
        public string InitialDirectory
        {
            // Reads and writes go through initialPathStorage, which also holds
            // FindInitialDirectoryStrategy, so both settings live in one object.
            get => initialPathStorage.InitialDirectory;
            set => initialPathStorage.InitialDirectory = value;
        }

        public bool                      MultiSelect   { get; set; }
        public bool                      SelectFolder  { get; set; }
        public List<Tuple<string, string>> Filters       { get; set; }
        public bool                      AppsAsFolder  { get; set; }
        public bool                      ShowNewFolder { get; set; }

        /// <summary>
        /// Does nothing here, so neither callback is ever called unless a subclass overrides it.
        /// </summary>
        public virtual void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
        }

        public Func<string> FindInitialDirectoryStrategy
        {
            get => initialPathStorage.FindInitialDirectoryStrategy;
            set => initialPathStorage.FindInitialDirectoryStrategy = value;
        }
    }
}
