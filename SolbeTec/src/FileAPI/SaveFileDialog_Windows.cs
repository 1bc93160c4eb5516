/*
 * Shows a native Windows save dialog that asks before overwriting, builds its filter from Filters,
 * and reports the chosen path with the selected filter index, or a failure. Showing the dialog is
 * retried up to three times when it throws.
 */
using Core.CoreOS.FileAPI;
using System;
using SolbeTec.GUI;
using System.Runtime.Versioning;
using Core.CoreOS.FileAPI.Windows;
using System.Threading;

namespace SolbeTec.FileAPI
{
	public class SaveFileDialog_Windows : OSSaveFileDialog
	{		
		public override void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
		{
			var dialog = NativeFileAPI.windowsDialoguesFactory.CreateSaveFileDialog();
			dialog.InitialDirectory = InitialDirectory;
			dialog.FileName = FileName;
			dialog.AutoUpgradeEnabled = true;
			dialog.CreatePrompt = false;
			dialog.OverwritePrompt = true;
			dialog.ShowHelp = false;
			var filter = string.Empty;
			foreach (var tuple in Filters)
			{
				// The separator goes only between pairs, so ("Text","*.txt") and ("CSV","*.csv")
				// give "Text|*.txt|CSV|*.csv".
				if (!string.IsNullOrEmpty(filter))
				{
					filter += "|";
				}
				filter = filter + tuple.Item1 + "|" + tuple.Item2;
			}
			dialog.Filter = filter;

			var count = 3;
			while (count > 0)
			{
				try
				{
					var result = dialog.ShowDialog();
					if (result == WindowsDialogResult.OK)
					{
						// FilterIndex counts from 1, so subtracting one gives a zero-based
						// position in Filters.
						_oncomplete.Invoke(dialog.FileName, dialog.FilterIndex - 1);
					}
					else
					{
						// Every non-OK result, including Cancel, is reported as UnknownError.
						_onerror?.Invoke(FileError.UnknownError, "");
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
