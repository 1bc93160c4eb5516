/*
 * Wraps the native dialogs from NativeFileAPI.windowsDialoguesFactory behind the OSOpenFileDialog
 * and OSSaveFileDialog base types, copying base-class settings such as InitialDirectory, Filters
 * and Title onto the native dialog before showing it. The open dialog chooses between a folder
 * browser and a file picker based on SelectFolder. Each ShowDialog call reports its outcome
 * through exactly one of the two callbacks: _oncomplete on OK, _onerror on any other result. If
 * showing the dialog throws, it is shown again after a short pause. If all attempts throw, neither
 * callback is called.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.Core.Utils;
using Core.CoreOS.FileAPI;
using System.Collections.Generic;
using Core.CoreOS.System.MacOS;

namespace SolbeTec.FileAPI
{
    public class OpenFileDialog_Windows : OSOpenFileDialog
    {
        #region Functions
        /// <summary>
        /// An OK result passes the chosen paths to _oncomplete as a list for folders or
        /// multi-select, or as a single string otherwise. Any other result maps to USER_CANCELLED
        /// or UNKNOWN for _onerror, which may be null.
        /// </summary>
        public override void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            var factory = NativeFileAPI.windowsDialoguesFactory;

            if (SelectFolder)
            {
                var folderBrowser = factory.CreateFolderBrowserDialog();
                folderBrowser.SelectedPath = this.InitialDirectory;
                folderBrowser.ShowNewFolderButton = ShowNewFolder;

                // we do this loop as if their is an exception it seems we can exit the dialog early, so
                // we retry, hack for stability
                int count = 3;
                // Each thrown attempt costs one of three tries and a 500 ms sleep. A normal return
                // of any result sets count to 0 and ends the loop. An exception thrown from inside
                // a callback is also caught here, so it causes the dialog to be shown again.
                while (count > 0)
                {
                    try
                    {

                        var result = folderBrowser.ShowDialog();

                        if (result == global::Core.CoreOS.FileAPI.Windows.WindowsDialogResult.OK)
                        {
                            var files = new List<string>();
                            // A folder pick still goes through the list-shaped callback, with a
                            // single entry.
                            files.Add(folderBrowser.SelectedPath);

                            _oncomplete(files, null);
                        }
                        else if (_onerror != null)
                        {
                            FileError e = (result == global::Core.CoreOS.FileAPI.Windows.WindowsDialogResult.Cancelled) ? FileError.USER_CANCELLED : FileError.UNKNOWN;
                            _onerror(e, string.Empty, null);
                        }

                        count = 0;
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception.Message);
                        count--;
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
            else
            {
                var openFileDialog = factory.CreateOpenFileDialog();

                // we do not need to set the title, the dialogue will default to "select" anyway
                openFileDialog.InitialDirectory = this.InitialDirectory;

                // building filter string
                string filterString = string.Empty;
                // Each (label, pattern) pair is appended with a trailing bar that TrimEnd removes
                // later. For example, ("Images","*.png") and ("All","*.*") become
                // "Images|*.png|All|*.*". With no filters, the result is an empty string.
                foreach (var filter in Filters)
                {
                    filterString += filter.Item1 + "|" + filter.Item2;
                    filterString += "|";
                }

                openFileDialog.ShowHelp             = false;
                openFileDialog.AutoUpgradeEnabled   = true;
                openFileDialog.ShowReadOnly         = false;
                openFileDialog.Filter               = filterString.TrimEnd('|');
                openFileDialog.Multiselect          = MultiSelect;

                if (string.IsNullOrEmpty(Title) == false)
                {
                    openFileDialog.Title = Title;
                }

                // we do this loop as if their is an exception it seems we can exit the dialog early, so
                // we retry, hack for stability
                int count = 3;
                while (count > 0)
                {
                    try
                    {
                        var result = openFileDialog.ShowDialog();

                        if (result == global::Core.CoreOS.FileAPI.Windows.WindowsDialogResult.OK)
                        {
                            if (openFileDialog.Multiselect)
                            {
                                // Multi-select returns every chosen name as a new list, while
                                // single-select below passes just the FileName string.
                                _oncomplete(new List<string>(openFileDialog.FileNames), null);
                            }
                            else
                            {
                                _oncomplete(openFileDialog.FileName, null);
                            }
                        }
                        else if (_onerror != null)
                        {
                            FileError e = (result == global::Core.CoreOS.FileAPI.Windows.WindowsDialogResult.Cancelled) ? FileError.USER_CANCELLED : FileError.UNKNOWN;
                            _onerror(e, string.Empty, null);
                        }

                        count = 0;
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception.Message);
                        count--;
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
        }

        #endregion
    }

    public class SaveFileDialog_Windows : OSSaveFileDialog
    {
        #region Functions
        public override void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            var factory = NativeFileAPI.windowsDialoguesFactory;
            var saveFileDialog = factory.CreateSaveFileDialog();

            // we do not need to set the title, the dialogue will default to "select" anyway
            saveFileDialog.InitialDirectory = this.InitialDirectory;
            // Setting FileName pre-fills the name box with the base class's suggested name.
            saveFileDialog.FileName = FileName;
            saveFileDialog.AutoUpgradeEnabled = true;
            saveFileDialog.CreatePrompt = false;
            // The native dialog asks before overwriting an existing file, so the callback only
            // sees an overwrite the user confirmed.
            saveFileDialog.OverwritePrompt = true;
            saveFileDialog.ShowHelp = false;

            string filterString = string.Empty;
            // Here the separator is inserted before every pair except the first, so no trailing
            // bar needs trimming. The resulting string matches the open dialog's format.
            foreach (var filter in Filters)
            {
                if (!string.IsNullOrEmpty(filterString))
                {
                    filterString += "|";
                }

                filterString += filter.Item1 + "|" + filter.Item2;
            }
            saveFileDialog.Filter = filterString;

            // we do this loop as if their is an exception it seems we can exit the dialog early, so
            // we retry, hack for stability
            int count = 3;
            while (count > 0)
            {
                try
                {
                    var result = saveFileDialog.ShowDialog();

                    if (result == global::Core.CoreOS.FileAPI.Windows.WindowsDialogResult.OK)
                    {
                        // The second argument is FilterIndex minus one, so a FilterIndex of 2 is
                        // reported as 1.
                        _oncomplete(saveFileDialog.FileName, saveFileDialog.FilterIndex - 1);
                    }
                    else if (_onerror != null)
                    {
                        FileError e = (result == global::Core.CoreOS.FileAPI.Windows.WindowsDialogResult.Cancelled) ? FileError.USER_CANCELLED : FileError.UNKNOWN;
                        _onerror(e, string.Empty, null);
                    }

                    count = 0;
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.Message);
                    count--;
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        #endregion
    }
}
