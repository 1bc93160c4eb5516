/*
 * Shows the macOS NSOpenPanel by sending Objective-C messages, configures it from the base
 * dialog's options, and runs it modally. CompletionHandler then turns the panel's URL array into
 * file system paths. A folder or multi-select request yields the whole list, a single-file request
 * yields only the first path, and a cancel yields a Cancelled error.
 */
using System;
using System.Collections.Generic;

using Core.CoreOS.System.MacOS;

namespace Core.CoreOS.FileAPI;

public class OpenFileDialog_MacOS : OSOpenFileDialog
{
	/// <summary>
	/// Class and selector handles are resolved once, on type initialisation, and are shared by all
	/// dialogs.
	/// </summary>
	private static readonly IntPtr m_sNSOpenPanel = Core.CoreOS.System.MacOS.Class.Get("NSOpenPanel");
	private static readonly IntPtr m_sSelOpenPanel = Core.CoreOS.System.MacOS.Selector.Get("openPanel");
	private static readonly IntPtr m_sSelSetCanChooseDirectories = Core.CoreOS.System.MacOS.Selector.Get("setCanChooseDirectories:");
	private static readonly IntPtr m_sSelSetCanChooseFiles = Core.CoreOS.System.MacOS.Selector.Get("setCanChooseFiles:");
	private static readonly IntPtr m_sSelSetTreatPackagesAsDirectories = Core.CoreOS.System.MacOS.Selector.Get("setTreatsFilePackagesAsDirectories:");
	private static readonly IntPtr m_sSelSetAllowsMultipleSelection = Core.CoreOS.System.MacOS.Selector.Get("setAllowsMultipleSelection:");
	private static readonly IntPtr m_sSelURLs = Core.CoreOS.System.MacOS.Selector.Get("URLs");
	private static readonly IntPtr m_sSelCount = Core.CoreOS.System.MacOS.Selector.Get("count");
	private static readonly IntPtr m_sSelObjectAtIndex = Core.CoreOS.System.MacOS.Selector.Get("objectAtIndex:");

	public override void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
	{
		IntPtr panel = Cocoa.SendIntPtr(m_sNSOpenPanel, m_sSelOpenPanel);
		// Folders and files are mutually exclusive: SelectFolder true allows only directories,
		// false allows only files.
		Cocoa.SendVoid(panel, m_sSelSetCanChooseDirectories, SelectFolder);
		Cocoa.SendVoid(panel, m_sSelSetCanChooseFiles, !SelectFolder);
		// AppsAsFolder lets the user browse into file packages, such as application bundles, as
		// though they were folders.
		Cocoa.SendVoid(panel, m_sSelSetTreatPackagesAsDirectories, AppsAsFolder);
		Cocoa.SendVoid(panel, m_sSelSetAllowsMultipleSelection, MultiSelect);
		OpenSaveFileDialogHelper_MacOS.SetDirectoryURL(panel, InitialDirectory);
		OpenSaveFileDialogHelper_MacOS.SetAllowedFileTypes(panel, Filters);
		// Blocks until the user closes the panel; the returned button decides the outcome.
		NSFileHandlingResult result = OpenSaveFileDialogHelper_MacOS.RunModalDialog(panel);
		CompletionHandler(panel, result, _oncomplete, _onerror);
	}

	// make this separate from ShowDialog in case we need it for SaveFileDialog_API
	private void CompletionHandler(nint _dialogHandle, NSFileHandlingResult _result, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
	{
        if ( _result == NSFileHandlingResult.NSFileHandlingPanelOKButton)
		{
			nint urlArray  = Cocoa.SendIntPtr(_dialogHandle, m_sSelURLs);
			int  urlsCount = Cocoa.SendInt( urlArray, m_sSelCount );
			var files      = new List<string>( urlsCount );

			for (int i = 0; i < urlsCount; i++)
			{
				// objectAtIndex: takes an unsigned NSUInteger, hence the cast to ulong.
				nint url = Cocoa.SendIntPtr(urlArray, m_sSelObjectAtIndex, (ulong)i);
				var path = Cocoa.FilePathFromNSURL(url);
				files.Add(path);
			}
			// OK with an empty selection is reported as FileNotFound rather than Cancelled.
			if (files.Count == 0)
			{
                _onerror?.Invoke(FileError.FileNotFound, "");
			}
			else if (MultiSelect || SelectFolder)
			{
                _oncomplete?.Invoke(files);
			}
			else
			{
                _oncomplete?.Invoke( files[0]);
			}
		}
		else
		{
			// Any result other than the OK button is treated as a cancel.
			_onerror?.Invoke(FileError.Cancelled, "");
		}
	}
}
