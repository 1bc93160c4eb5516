/*
 * Options for an open-file dialog, plus ShowDialog, which reports the outcome through either
 * callback. The macOS helpers split each filter's Item2 on ';' into patterns.
 */
using System;
using System.Collections.Generic;

namespace Core.CoreOS.FileAPI
{
	public interface IOpenFileDialog
	{
		string InitialDirectory { get; set; }
		bool MultiSelect { get; set; }
		bool SelectFolder { get; set; }
		string Title { get; set; }
		bool AppsAsFolder { get; set; }
		bool ShowNewFolder { get; set; }
		Func<string> FindInitialDirectoryStrategy { get; set; }
		List<Tuple<string, string>> Filters { get; set; }

		void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror);
	}
}
