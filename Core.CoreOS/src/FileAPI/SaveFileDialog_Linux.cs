/*
 * Shows a Linux save dialog through tinyfd titled "Save As", starting in InitialDirectory with the
 * joined Filters, and reports the chosen path or a cancel.
 */
using Core.CoreOS.System;

namespace Core.CoreOS.FileAPI;

public class SaveFileDialog_Linux : OSSaveFileDialog
{
    public override void ShowDialog( FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
    {
        string[] filters = TinyFileDialogsHelpers.JoinFilters(Filters);
        var result = TinyFileDialogsHelpers.ConvertToString(tinyfd.tinyfd_saveFileDialog("Save As", InitialDirectory, filters.Length, filters, "Supported files"));
        // An empty or null path from tinyfd means the user cancelled.
        if (string.IsNullOrEmpty(result))
        {
            _onerror(FileError.Cancelled, "");
            return;
        }
        _oncomplete(result);
    }
}
