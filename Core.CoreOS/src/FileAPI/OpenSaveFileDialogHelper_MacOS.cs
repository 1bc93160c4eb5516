/*
 * Cocoa calls shared by the macOS file panels, sent through selectors that are looked up once.
 * SetAllowedFileTypes reduces filter patterns to bare extensions, installs an
 * OpenSavePanelDelegate that enables matching files, and records the delegate under the dialog
 * handle. RunModalDialog then runs the panel and drops that record, so for each panel the two are
 * called in that order.
 */
using System;
using System.Collections.Generic;
using Core.CoreOS.System.MacOS;

namespace Core.CoreOS.FileAPI
{
	internal enum NSFileHandlingResult
	{
		NSFileHandlingPanelCancelButton = 0,
		NSFileHandlingPanelOKButton = 1
	}

	internal static class OpenSaveFileDialogHelper_MacOS
	{
		private static readonly IntPtr m_sSelSetDelegate = Selector.Get("setDelegate:");
		private static readonly IntPtr m_sSelSetDirectoryURL = Selector.Get("setDirectoryURL:");
		private static readonly IntPtr m_sSelRunModal = Selector.Get("runModal");
		private static Dictionary<IntPtr, OpenSavePanelDelegate> delegates = new();
		
		public static void SetDirectoryURL(IntPtr _dialogHandle,
			string _directory)
		{
			// A null or empty directory leaves the panel at its own starting location.
			if (!string.IsNullOrEmpty(_directory))
			{
				var nsString = Cocoa.FilePathToNSURL(_directory);
				Cocoa.SendVoid(_dialogHandle, m_sSelSetDirectoryURL,
					nsString);
			}
		}

		public static List<string> SetAllowedFileTypes(
			IntPtr _dialogHandle,
			List<Tuple<string, string>> _filters)
		{
			var filterStrings = new List<string>();
			int filterCount = _filters.Count;

			if (filterCount > 0)
			{
				for (int filter = 0; filter < filterCount; ++filter)
				{
					string[] filters = _filters[filter].Item2.Split(';');
					foreach (string str in filters)
					{
						// A single "*.*" pattern anywhere returns an empty list before any
						// delegate is installed, so no file type is restricted.
						if (str == "*.*")
						{
							//_workaround_ : ignore filter. Show all files instead.
							return new List<string>();
						}
						// Leading '*' and '.' characters are stripped, a multi-dot extension keeps
						// only its last part, and trailing '*' is removed, so
						// "*.png;*.tar.gz;*.jpg*" gives png, gz and jpg.
						string onlyExtensionString = str.TrimStart(new char[] {'*', '.'});

						if (onlyExtensionString.Contains("."))
						{
							//workaround KT-21141: NSSaveDialog ignores multi dot extensions
							int index = onlyExtensionString.LastIndexOf('.');
							if (index < onlyExtensionString.Length)
								onlyExtensionString = onlyExtensionString.Substring(index + 1, onlyExtensionString.Length - index - 1);
						}

						// Weird behavior for macos: *.* is interpreted as all files but *.jpg* as no file.
						onlyExtensionString = onlyExtensionString.TrimEnd('*');
						// Empty results and duplicates are skipped.
						if (onlyExtensionString.Length > 0 &&
						    !string.IsNullOrEmpty(onlyExtensionString) &&
						    !filterStrings.Contains(onlyExtensionString))
						{
							filterStrings.Add(onlyExtensionString);
						}
					}
				}

				// A delegate is installed whenever at least one filter was given, even if every
				// pattern reduced to nothing; the dictionary keeps it referenced while the panel
				// runs.
				var openSavePanelDelegate = new OpenSavePanelDelegate(filterStrings);
				Cocoa.SendVoid(_dialogHandle, m_sSelSetDelegate, openSavePanelDelegate.DelegateObjectPtr);
				delegates.Add(_dialogHandle, openSavePanelDelegate);
			}

			return filterStrings;
		}

		public static NSFileHandlingResult RunModalDialog(IntPtr _dialogHandle)
		{
			// runModal blocks until the panel closes, and its integer result is cast, so 1 means
			// OK and 0 means Cancel.
			var result = Cocoa.SendInt(_dialogHandle, m_sSelRunModal);
			if (delegates.ContainsKey(_dialogHandle))
			{
				delegates.Remove(_dialogHandle);
			}
			return (NSFileHandlingResult)result;
		}
	}
}
