/*
 * Base class for platform save-file dialogs that holds the settings of ISaveFileDialog. ShowDialog
 * is an empty virtual method for subclasses to override. The initial directory and its fallback
 * strategy go through an InitialPathStorage owned by each dialog.
 */
using System;
using System.Collections.Generic;

namespace Core.CoreOS.FileAPI
{
    public abstract class OSSaveFileDialog : ISaveFileDialog
    {
        private readonly InitialPathStorage initialPathStorage = new InitialPathStorage();

        public OSSaveFileDialog()
        {
            // FileName starts as an empty string rather than null, and MessageString is left null.
            FileName         = String.Empty;
            InitialDirectory = null;
            Filters          = new List<Tuple<string, string>>();
        }

        public string InitialDirectory
        {
            get => initialPathStorage.InitialDirectory;
            set => initialPathStorage.InitialDirectory = value;
        }

        public string                      FileName      { get; set; }
        public List<Tuple<string, string>> Filters       { get; set; }
        public string                      MessageString { get; set; }

        /// <summary>
        /// Unless a subclass overrides it, this does nothing and neither callback fires.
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
