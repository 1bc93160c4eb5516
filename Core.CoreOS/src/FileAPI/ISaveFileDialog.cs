/*
 * Options for a save-file dialog. ShowDialog reports the chosen path through _oncomplete, and
 * callers may omit _onerror because it defaults to null.
 */
using System;
using System.Collections.Generic;

namespace Core.CoreOS.FileAPI
{
	public interface ISaveFileDialog
	{
		string InitialDirectory { get; set; }
		string FileName { get; set; }
		List<Tuple<string, string>> Filters { get; set; }
		string MessageString { get; set; }
		Func<string> FindInitialDirectoryStrategy { get; set; }

		void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror = null);
	}
}
