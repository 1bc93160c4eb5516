/*
 * Shows the native NSSavePanel and turns its result into ISaveFileDialog callbacks. ShowDialog
 * configures the shared panel, runs it modally through OpenSaveFileDialogHelper_MacOS, and passes
 * the result to CompletionHandler within the same call. Filters are applied two ways. As bare
 * extensions, they are recorded in m_fileTypeList and used by the panel delegate and by extension
 * repair. As whole "*.ext" suffixes, they are sent with setAllowedFileTypes: and used to pick the
 * filter index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Core.CoreOS.System.MacOS;

namespace Core.CoreOS.FileAPI
{
	public class SaveFileDialog_MacOS : OSSaveFileDialog
	{
		private static readonly IntPtr m_sNSSavePanel = Class.Get("NSSavePanel");
		private static readonly IntPtr m_sSelSavePanel = Selector.Get("savePanel");
		private static readonly IntPtr m_sSelURL = Selector.Get("URL");
		private static readonly IntPtr m_sSelSetNameFieldStringValue = Selector.Get("setNameFieldStringValue:");
		private static readonly IntPtr m_sSelSetExtensionHidden = Selector.Get("setExtensionHidden:");

		private static readonly IntPtr m_sSelSetMessage = Selector.Get("setMessage:");

		private static readonly IntPtr m_sSelSetAllowedContentTypes =
			Selector.Get("setAllowedFileTypes:");

		/// <summary>
		/// Static, so it holds the extensions from the most recent ShowDialog of any instance;
		/// CompletionHandler reads it after the panel closes.
		/// </summary>
		private static List<string> m_fileTypeList;

		public override void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
		{
			var panel = Cocoa.SendIntPtr(m_sNSSavePanel, m_sSelSavePanel);
			Cocoa.SendVoid(panel, m_sSelSetExtensionHidden, false);

			// Only the bare name is prefilled, so "docs/report.txt" becomes "report".
			var filename = Path.GetFileNameWithoutExtension(FileName);
			if (!string.IsNullOrEmpty(filename))
			{
				var nsFilename = Cocoa.ToNSString(filename);
				Cocoa.SendVoid(panel, m_sSelSetNameFieldStringValue, nsFilename);
			}
			OpenSaveFileDialogHelper_MacOS.SetDirectoryURL(panel, InitialDirectory);

			m_fileTypeList = OpenSaveFileDialogHelper_MacOS.SetAllowedFileTypes(panel, Filters);

			IntPtr[] cocoaFilters = OsFiltersToCocoaFilters(Filters);

			if (cocoaFilters != null && cocoaFilters.Length > 0)
			{
				Cocoa.SendVoid(panel, m_sSelSetAllowedContentTypes, Cocoa.ToNSArray(cocoaFilters));
			}

			if (!string.IsNullOrEmpty(MessageString))
			{
				Cocoa.SendVoid(panel, m_sSelSetMessage, Cocoa.ToNSString(MessageString));
			}

			var result = OpenSaveFileDialogHelper_MacOS.RunModalDialog(panel);
			CompletionHandler(panel, result, _oncomplete, _onerror);
		}

		/// <summary>
		/// Returns null, meaning no restriction, when there are no filters or any pattern is exactly
		/// "*" or "*.*". Otherwise there is one slot per recognised "*.ext" pattern.
		/// </summary>
		private IntPtr[] OsFiltersToCocoaFilters(List<Tuple<string, string>> osFilters)
		{
			if (osFilters == null || osFilters.Count == 0)
			{
				return null;
			}

			// A null Item2 counts as empty and patterns are trimmed, so "*.png; *.tar.gz;notes"
			// gives png and tar.gz; "notes" is dropped because it lacks the "*." prefix.
			var rawFilters = osFilters.SelectMany(filter => (filter.Item2 ?? "").Split(';'))
				.Select(pattern => pattern.Trim()).ToList();
			var filters = new List<IntPtr>();

			for (int i = 0; i < rawFilters.Count; i++)
			{
				//Treat all filters with as allow all
				if (rawFilters[i] == "*" || rawFilters[i] == "*.*")
					return null;
				
				var filter = OsFilterToCocoaFilter(rawFilters[i]);
				if (filter != null)
				{
					filters.Add(Cocoa.ToNSString(filter));
				}
			}

			return filters.Count == 0 ? null : filters.ToArray();
		}

		/// <summary>
		/// Returns the text after "*.", or null for an empty, wildcard-only or unprefixed pattern:
		/// "*.png" gives "png", while "png" gives null.
		/// </summary>
		private string OsFilterToCocoaFilter(string osFilter)
		{
			if (string.IsNullOrEmpty(osFilter))
			{
				return null;
			}

			if (osFilter == "*" || osFilter == "*.*")
			{
				return null;
			}

			if (!osFilter.StartsWith("*."))
			{
				return null;
			}

			return osFilter.Substring(2);
		}

		private void CompletionHandler(IntPtr _dialogHandle,
			NSFileHandlingResult _result, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
		{
			if (_result == NSFileHandlingResult.NSFileHandlingPanelOKButton)
			{
				IntPtr nsUrl = Cocoa.SendIntPtr(_dialogHandle, m_sSelURL);
				string filename = Cocoa.FilePathFromNSURL(nsUrl);
				// An OK press that yields no usable path is reported as FileNotFound.
				if (string.IsNullOrEmpty(filename))
				{
					_onerror?.Invoke(FileError.FileNotFound, "", null);
					return;
				}

				// Workaround for extension. Fix incorrect extensions from mac:
				// Mac doesn't really care and keeps the extensions already typed in the file.
				if (m_fileTypeList != null && m_fileTypeList.Count > 0)
				{
					// Scans the dot-separated parts in order for one equal to an allowed
					// extension. The first match cuts the name just after that extension; if
					// nothing matches, the first allowed extension is appended.
					bool isExtensionResolved = true;

					var file = new List<string>(filename.Split('.'));
					for (int i = file.Count, j = 0; j < i; ++j)
					{
						foreach (string ext in m_fileTypeList)
						{
							// Parts must match exactly, including case; with types [txt],
							// "/u/notes.txt.bak" is rebuilt from the earlier parts as
							// "/u/notes.txt".
							if (file[j] == ext)
							{
								// Extension already exists: doesn't need fixing
								isExtensionResolved = false;
								filename = file[0];
								for (int k = 1; k < j; ++k)
								{
									filename += "." + file[k];
								}

								filename += "." + ext;
								break;
							}
						}

						if (!isExtensionResolved)
							break;
					}

					// No part matched; for example, "/u/notes.md" with types [txt] becomes
					// "/u/notes.md.txt".
					if (isExtensionResolved)
					{
						filename = filename + "." + m_fileTypeList[0];
					}
				}

				// Find filter
				int filterIndex = -1;
				// The first filter with a "*.ext" pattern that the final name ends with wins, and
				// "*.*" never matches. With [("Text","*.txt"),("All","*.*")], "a.txt" gives 0 and
				// "a.md" gives -1.
				for (int i = 0; i < Filters.Count; ++i)
				{
					string filter = Filters[i].Item2;
					bool matches = (filter ?? "").Split(';').Select(pattern => OsFilterToCocoaFilter(pattern.Trim()))
						.Any(extensionFilter => extensionFilter != null && filename.EndsWith("." + extensionFilter));
					if (matches)
					{
						filterIndex = i;
						break;
					}
				}

				// The path is passed as _result and the filter index as _userData.
				_oncomplete?.Invoke(filename, filterIndex);
			}
			else
			{
				// Any result other than OK is reported as Cancelled, with an empty message.
				_onerror?.Invoke(FileError.Cancelled, "", null);
			}
		}
	}
}
