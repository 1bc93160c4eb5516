/*
 * Shows native file and folder pickers on Linux through the tinyfd dialog library, using the base
 * dialog's Title, InitialDirectory, Filters and MultiSelect settings. A null or empty result
 * string means the user cancelled and goes to the error callback with Cancelled; any other result
 * goes to the completion callback.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Core.CoreOS.System;

namespace Core.CoreOS.FileAPI;

public class OpenFileDialog_Linux : OSOpenFileDialog
{
	public override void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
	{
		if (SelectFolder)
		{
			OpenFolder(_oncomplete, _onerror);
			return;
		}
		OpenFiles(_oncomplete, _onerror);
	}

	private void OpenFolder( FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
	{
		var result = TinyFileDialogsHelpers.ConvertToString(tinyfd.tinyfd_selectFolderDialog(Title, InitialDirectory));
		if (string.IsNullOrEmpty(result))
		{
            _onerror?.Invoke(FileError.Cancelled, "");
		}
		else
		{
            _oncomplete(new List<string>{result}, null);
		}
    }

	private void OpenFiles(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
	{
		string[] filters = TinyFileDialogsHelpers.JoinFilters(Filters);
		List<string> files = new List<string>();
		// Filters are joined into tinyfd patterns under the fixed description "Supported files",
		// and MultiSelect is passed as an int flag.
		var result = TinyFileDialogsHelpers.ConvertToString(tinyfd.tinyfd_openFileDialog(Title, InitialDirectory, filters.Length, filters, "Supported files", TinyFileDialogsHelpers.ToInt(MultiSelect)));
		if (string.IsNullOrEmpty(result))
		{
            _onerror?.Invoke(FileError.Cancelled, "");
			return;
		}
		if (MultiSelect)
		{
			// With multiple selection, tinyfd returns every chosen path in one string separated by
			// '|', for example "/a/x.txt|/a/y.txt" gives two entries.
			files = result.Split('|').ToList();
			_oncomplete.Invoke(files, null);
		}
		else
		{
			_oncomplete.Invoke(result);
		}
    }
}
