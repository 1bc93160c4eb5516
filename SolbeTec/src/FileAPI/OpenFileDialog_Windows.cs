/*
 * Shows a native Windows folder browser or open-file dialog, chosen by SelectFolder and set up
 * from the base class's properties, then reports the outcome through the completion or error
 * callback. Both branches retry showing the dialog up to three times when it throws, logging the
 * message and pausing half a second between attempts.
 */
using Core.CoreOS.FileAPI;
using Core.CoreOS.FileAPI.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using SolbeTec.GUI;

namespace SolbeTec.FileAPI
{
	public class OpenFileDialog_Windows : OSOpenFileDialog
	{
		public override void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
		{
			var factory = NativeFileAPI.windowsDialoguesFactory;

			if (SelectFolder)
			{
				var dialog = factory.CreateFolderBrowserDialog();
				dialog.SelectedPath = InitialDirectory;
				dialog.ShowNewFolderButton = ShowNewFolder;

				// Three attempts in total: each exception uses one up and waits 500 ms, so after
				// three failures neither callback is called.
				var count = 3;
				while (count > 0)
				{
					try
					{
						var result = dialog.ShowDialog();
						if (result == WindowsDialogResult.OK)
						{
							var folderlist = new List<string>();
							folderlist.Add(dialog.SelectedPath);
							_oncomplete.Invoke(folderlist);
						}
						else
						{
							if (_onerror != null)
							{
								// Cancel maps to Cancelled, and any other non-OK result becomes
								// UnknownError, always with an empty message.
								var err = result == WindowsDialogResult.Cancel ? FileError.Cancelled : FileError.UnknownError;
								_onerror.Invoke(err, "");
							}
						}

						// Any attempt that finishes, successful or not, ends the loop. Exceptions
						// thrown by the callbacks land in the same catch.
						count = 0;
					}
					catch (Exception e)
					{
						Console.WriteLine(e.Message);
						count--;
						Thread.Sleep(500);
					}
				}				
			}
			else
			{
				var dialog = factory.CreateOpenFileDialog();
				dialog.InitialDirectory = InitialDirectory;
				string filter = string.Empty;
				// Each (label, pattern) pair is appended followed by a separator, e.g.
				// ("Images","*.png") and ("All","*.*") give "Images|*.png|All|*.*|".
				foreach (Tuple<string, string> tuple in Filters)
				{
					filter = filter + tuple.Item1 + "|" + tuple.Item2;
					filter += "|";
				}
				dialog.ShowHelp = false;
				dialog.AutoUpgradeEnabled = true;
				dialog.ShowReadOnly = false;
				// Trimming the trailing separator leaves "Images|*.png|All|*.*". An empty Filters
				// list gives an empty filter.
				dialog.Filter = filter.TrimEnd('|');
				dialog.Multiselect = MultiSelect;
				if (!string.IsNullOrEmpty(Title))
				{
					dialog.Title = Title;
				}

				var count = 3;
				while (count > 0)
				{
					try
					{
						var result = dialog.ShowDialog();
						if (result == WindowsDialogResult.OK)
						{
							// With multiselect, every chosen path is passed as a list; otherwise
							// only the single file name is passed.
							if (dialog.Multiselect)
							{
								_oncomplete.Invoke(dialog.FileNames.ToList());
							}
							else
							{
								_oncomplete.Invoke(dialog.FileName);
							}
						}
						else
						{
							if (_onerror != null)
							{
								var err = result == WindowsDialogResult.Cancel ? FileError.Cancelled : FileError.UnknownError;
								_onerror.Invoke(err, "");
							}
						}

						count = 0;
					}
					catch (Exception e)
					{
						Console.WriteLine(e.Message);
						count--;
						Thread.Sleep(500);
					}
				}
			}
		}
	}
}
