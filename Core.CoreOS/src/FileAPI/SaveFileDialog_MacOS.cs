/*
 * Shows a Cocoa NSSavePanel modally and reports the chosen path through callbacks. ShowDialog sets
 * up the panel's name field, directory, filter delegate, allowed types and message, then runs it
 * through OpenSaveFileDialogHelper_MacOS.RunModalDialog. CompletionHandler turns the panel result
 * into a path with an extension plus the index of the matching filter. The extension list returned
 * by SetAllowedFileTypes is kept in the static m_fileTypeList, which all instances share, and
 * CompletionHandler reads it once the modal run ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.System.MacOS;

namespace Core.CoreOS.FileAPI
{
    public class SaveFileDialog_MacOS : OSSaveFileDialog
    {
        /// <summary>
        /// Class used for Save File Dialog.
        /// </summary>
        private static readonly IntPtr m_sNSSavePanel = Class.Get("NSSavePanel");

        /// <summary>
        /// Selector for "savePanel" function.
        /// </summary>
        private static readonly IntPtr m_sSelSavePanel = Selector.Get("savePanel");

        /// <summary>
        /// Selector for "URL" function.
        /// </summary>
        private static readonly IntPtr m_sSelURL = Selector.Get("URL");

        /// <summary>
        /// Selector for "setNameFieldStringValue" function.
        /// </summary>
        private static readonly IntPtr m_sSelSetNameFieldStringValue = Selector.Get("setNameFieldStringValue:");

        /// <summary>
        /// Selector for "setExtensionHidden" function.
        /// </summary>
        private static readonly IntPtr m_sSelSetExtensionHidden = Selector.Get("setExtensionHidden:");

        /// <summary>
        /// Selector for "setMessage" function.
        /// </summary>
        private static readonly IntPtr m_sSelSetMessage = Selector.Get("setMessage:");

        /// <summary>
        /// Selector for "setAllowedFileTypes" function.
        /// </summary>
        private static readonly IntPtr m_sSelSetAllowedContentTypes = Selector.Get("setAllowedFileTypes:");

        /// <summary>
        /// List of FileTypes.
        /// </summary>
        static List<string> m_fileTypeList;

        public override void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            // Sends the savePanel class message to NSSavePanel to obtain a panel instance.
            var nsSavePanelHandle = Cocoa.SendIntPtr(m_sNSSavePanel, m_sSelSavePanel);

            // Keeps file extensions visible in the panel's name field.
            Cocoa.SendVoid(nsSavePanelHandle, m_sSelSetExtensionHidden, false);

            // Get only the name part of the file name, without the extension.
            var fileName = global::System.IO.Path.GetFileNameWithoutExtension(this.FileName);
            // Only the base name is pre-filled: a FileName of "/x/report.csv" gives "report". A
            // matching extension is added on completion.
            if (!string.IsNullOrEmpty(fileName))
            {
                IntPtr fileNameString = Cocoa.ToNSString(fileName);
                Cocoa.SendVoid(nsSavePanelHandle, m_sSelSetNameFieldStringValue, fileNameString);
            }            

            OpenSaveFileDialogHelper_MacOS.SetDirectoryURL(nsSavePanelHandle, this.InitialDirectory);
            // This also installs a delegate that enables only directories and matching extensions;
            // RunModalDialog disposes it after the panel closes.
            m_fileTypeList = OpenSaveFileDialogHelper_MacOS.SetAllowedFileTypes(nsSavePanelHandle, this.Filters);

            // No list is returned when a "*" or "*.*" pattern appears or no "*.ext" pattern is
            // present, so the panel's allowed types are then left unset.
            var macOSFilters = OsFiltersToCocoaFilters(this.Filters);
            if (macOSFilters != null && macOSFilters.Length > 0)
            {
                Cocoa.SendVoid(nsSavePanelHandle, m_sSelSetAllowedContentTypes, Cocoa.ToNSArray(macOSFilters));
            }

            if(!string.IsNullOrEmpty(this.MessageString))
            {
                var ns_message_string = Cocoa.ToNSString(this.MessageString);
                Cocoa.SendVoid(nsSavePanelHandle, m_sSelSetMessage, ns_message_string);
            }

            // RunModalDialog blocks until the panel closes, so the callbacks run before ShowDialog
            // returns.
            CompletionHandler(nsSavePanelHandle, 
                OpenSaveFileDialogHelper_MacOS.RunModalDialog(nsSavePanelHandle), _oncomplete, _onerror);
        }

        /// <summary>
        /// Returns null for a null or empty list, or as soon as a "*" or "*.*" pattern is seen.
        /// Otherwise there is one entry per recognised "*.ext" pattern.
        /// </summary>
        private IntPtr[] OsFiltersToCocoaFilters(List<Tuple<string, string>> osFilters)
        {
            if (osFilters == null || osFilters.Count == 0)
            {
                return null;
            }

            // Item2 may hold several ';'-separated patterns: ("Images", "*.png; *.jpg") yields
            // "*.png" and "*.jpg". A null Item2 becomes one empty pattern, which is skipped later.
            var filters = osFilters.SelectMany(filter => (filter.Item2 ?? "").Split(';'))
                .Select(pattern => pattern.Trim()).ToList();

            var macOSFiltersArray = new List<IntPtr>();
            for (int i = 0; i < filters.Count; ++i)
            {
                // A match-all pattern means every type is allowed, so the whole list is dropped
                // rather than trimmed.
                if (filters[i] == "*" || filters[i] == "*.*")
                    return null;

                string cocoaFilter = OsFilterToCocoaFilter(filters[i]);
                if (cocoaFilter != null)
                {
                    macOSFiltersArray.Add(Cocoa.ToNSString(cocoaFilter));
                }
            }

            if (macOSFiltersArray.Count == 0)
                return null;

            return macOSFiltersArray.ToArray();
        }

        private string OsFilterToCocoaFilter(string osFilter)
        {
            if (string.IsNullOrEmpty(osFilter))
                return null;

            if (osFilter == "*" || osFilter == "*.*")
                return null;

            // Only "*.ext" patterns convert: "*.png" gives "png" and "*.tar.gz" gives "tar.gz",
            // while "png" gives null.
            if (!osFilter.StartsWith("*."))
                return null;

            var extension = osFilter.Substring(2);
            return extension;
        }

        private void CompletionHandler(IntPtr _dialogHandle, 
            NSFileHandlingResult _result, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            // Any other panel result, including Cancel, goes to _onerror as Cancelled.
            if (_result == NSFileHandlingResult.NSFileHandlingPanelOKButton)
            {
                var urlHandle = Cocoa.SendIntPtr(_dialogHandle, m_sSelURL);
                var filepathName = Cocoa.FilePathFromNSURL(urlHandle);

                // An OK with no path is reported as FileNotFound.
                if (string.IsNullOrEmpty(filepathName))
                {
                    if (_onerror != null)
                    {
                        _onerror(FileError.FileNotFound, "", null);
                    }
                }
                else if(_oncomplete != null)
                {
                    // Makes the path end in a listed extension. The path is split on '.', and the
                    // first part that equals an extension cuts off everything after it. With
                    // ["png"], "/tmp/a.png.bak" becomes "/tmp/a.png". With no match, the first
                    // listed extension is appended, so "/tmp/a" becomes "/tmp/a.png".
                    if(m_fileTypeList != null && m_fileTypeList.Count > 0)
                    {
                        bool addExt = true;

                        var pathNames = new List<string>(filepathName.Split('.'));
                        var splitLen = pathNames.Count;
                        for (int pathIndex = 0; pathIndex < splitLen; ++pathIndex)
                        {
                            foreach (var ext in m_fileTypeList)
                            {
                                if (pathNames[pathIndex] == ext)
                                {
                                    addExt = false;
                                    filepathName = pathNames[0];
                                    for (int i = 1; i < pathIndex; ++i)
                                    {
                                        filepathName = filepathName + "." + pathNames[i];
                                    }
                                    filepathName = filepathName + "." + ext;
                                    break;
                                }
                            }

                            if (!addExt)
                                break;
                        }

                        if (addExt)
                        {
                            filepathName = filepathName + "." + m_fileTypeList[0];
                        }
                    }

                    // Finds the first filter with a "*.ext" pattern that the final path ends with,
                    // or -1 when none does, for example when only "*.*" was given. The index is
                    // passed as the _userData argument of _oncomplete.
                    int filterIndex = -1;
                    for (var i = 0; i < this.Filters.Count; ++i)
                    {
                        var filter = this.Filters[i].Item2;
                        bool matches = (filter ?? "").Split(';').Select(pattern => OsFilterToCocoaFilter(pattern.Trim()))
                            .Any(cocoaFilter => cocoaFilter != null && filepathName.EndsWith("." + cocoaFilter));
                        if (matches)
                        {
                            filterIndex = i;
                            break;
                        }
                    }

                    _oncomplete(filepathName, filterIndex);
                }
            }
            else if(_onerror != null)
            {
                _onerror(FileError.Cancelled, "", null);
            }
        }
    }
}
