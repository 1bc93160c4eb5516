/*
 * Abstract base that holds open-dialog options, with defaults set by the constructor: single
 * selection, no folder mode, an empty filter list and apps shown as folders. InitialDirectory and
 * FindInitialDirectoryStrategy are forwarded to a private InitialPathStorage, so platform
 * subclasses only override ShowDialog.
 */
using System;
using System.Collections.Generic;

namespace Core.CoreOS.FileAPI
{
	public abstract class OSOpenFileDialog : IOpenFileDialog
	{
		readonly InitialPathStorage initialPathStorage = new InitialPathStorage();

		public OSOpenFileDialog()
		{
			Title = null;
			InitialDirectory = null;
			MultiSelect = false;
			SelectFolder = false;
			Filters = new List<Tuple<string,string>>();
			AppsAsFolder = true;
			ShowNewFolder = false;
		}

		public string Title { get; set; }

		public string InitialDirectory
		{
			get => initialPathStorage.InitialDirectory;
			set => initialPathStorage.InitialDirectory = value;
		}

		public bool MultiSelect { get; set; }
        
		public bool SelectFolder { get; set; }
        
		public List<Tuple<string,string>> Filters { get; set; }

		public bool AppsAsFolder { get; set; }

		public bool ShowNewFolder { get; set; }
		
		public Func<string> FindInitialDirectoryStrategy
		{
			get => initialPathStorage.FindInitialDirectoryStrategy;
			set => initialPathStorage.FindInitialDirectoryStrategy = value;
		}

		/// <summary>
		/// The base does nothing and invokes neither callback; a subclass must override it to show
		/// a dialog.
		/// </summary>
		public virtual void ShowDialog(
			FileOpCompleteCallback _oncomplete,
			FileOpErrorCallback _onerror)
		{
		}
	}
}
