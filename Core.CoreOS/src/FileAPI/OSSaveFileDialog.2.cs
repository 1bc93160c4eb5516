/*
 * Abstract base holding save-dialog options. FileName starts empty and Filters starts as an empty
 * list, while InitialDirectory and FindInitialDirectoryStrategy are forwarded to a private
 * InitialPathStorage.
 */
using System;
using System.Collections.Generic;

namespace Core.CoreOS.FileAPI
{
	public abstract class OSSaveFileDialog : ISaveFileDialog
	{
		readonly InitialPathStorage initialPathStorage = new();

		public OSSaveFileDialog()
		{
			FileName = string.Empty;
			InitialDirectory = null;
			Filters = new List<Tuple<string,string>>();
		}

		public string InitialDirectory
		{
			get => initialPathStorage.InitialDirectory;
			set => initialPathStorage.InitialDirectory = value;
		}


		public string FileName { get; set; }

		public List<Tuple<string, string>> Filters { get; set; }

		public string MessageString { get; set; }

		public Func<string> FindInitialDirectoryStrategy 
		{
			get => initialPathStorage.FindInitialDirectoryStrategy;
			set => initialPathStorage.FindInitialDirectoryStrategy = value;
		}

		/// <summary>
		/// _onerror has no null default here, unlike the interface, so direct callers must pass it;
		/// the base body does nothing.
		/// </summary>
		public virtual void ShowDialog(
			FileOpCompleteCallback _oncomplete,
			FileOpErrorCallback _onerror)
		{
		}
	}
}
