/*
 * Runs commands and opens files on macOS by sending Objective-C messages to Cocoa objects. The
 * class and selector handles are looked up once, when the type is first initialised, and are
 * shared by every call. ExecuteCommand builds an NSTask with a launch path, arguments and a pipe
 * for standard output, launches it, echoes its output to the console while it runs, and returns
 * its exit status. OpenLocation climbs to the nearest existing path and has ExecuteCommand run
 * /usr/bin/open -R on it. OpenFile asks the shared NSWorkspace to open the file with its
 * associated application.
 */
using System;
using IO = System.IO;

using Core.CoreOS.System.MacOS;

namespace Core.CoreOS.FileAPI;

public static class FileExplorer_MacOS
{
    private static readonly IntPtr m_sNSTask = Core.CoreOS.System.MacOS.Class.Get("NSTask");
    private static readonly IntPtr m_sNSPipe = Core.CoreOS.System.MacOS.Class.Get("NSPipe");
    private static readonly IntPtr m_sSelSetOutput = Core.CoreOS.System.MacOS.Selector.Get("setStandardOutput:");
    private static readonly IntPtr m_sSelLaunch = Core.CoreOS.System.MacOS.Selector.Get("launch");
    private static readonly IntPtr m_sSelRunning = Core.CoreOS.System.MacOS.Selector.Get("isRunning");
    private static readonly IntPtr m_sSelSetLaunchPath = Core.CoreOS.System.MacOS.Selector.Get("setLaunchPath:");
    private static readonly IntPtr m_sSelSetArguments = Core.CoreOS.System.MacOS.Selector.Get("setArguments:");
    private static readonly IntPtr m_sSelTerminationStatus = Core.CoreOS.System.MacOS.Selector.Get("terminationStatus");
    private static readonly IntPtr m_sSelPipe = Core.CoreOS.System.MacOS.Selector.Get("pipe");
    private static readonly IntPtr m_sSelFileHandle = Core.CoreOS.System.MacOS.Selector.Get("fileHandleForReading");
    private static readonly IntPtr m_sSelReadDataToEnd = Core.CoreOS.System.MacOS.Selector.Get("readDataToEndOfFile");
    private static readonly IntPtr m_sSelInitWithData = Core.CoreOS.System.MacOS.Selector.Get("initWithData:encoding:");
    /// <summary>
    /// Cocoa's value for UTF-8, used when turning the pipe's bytes into an NSString; the literal 4
    /// passed below is the same value.
    /// </summary>
    private const int NSUTF8StringEncoding = 4;

    public static int ExecuteCommand(string _command, params string[] _args)
    {
        // The task is allocated on the NSTask class and initialised separately below, while the
        // pipe comes ready-made from the class's pipe factory.
        IntPtr task = Core.CoreOS.System.MacOS.Cocoa.SendIntPtr(m_sNSTask, Core.CoreOS.System.MacOS.Selector.Alloc);
        IntPtr pipe = Core.CoreOS.System.MacOS.Cocoa.SendIntPtr(m_sNSPipe, m_sSelPipe);
        Core.CoreOS.System.MacOS.Cocoa.SendVoid(task, Core.CoreOS.System.MacOS.Selector.Init);
        // The launch path names the executable file itself; no search path is applied, so callers
        // pass an absolute path such as /usr/bin/open.
        Core.CoreOS.System.MacOS.Cocoa.SendVoid(task, m_sSelSetLaunchPath, Core.CoreOS.System.MacOS.Cocoa.ToNSString(_command));
        int argCount = _args.Length;
        // Each argument becomes its own NSString, and the whole set is wrapped in an NSArray; with
        // no arguments the array is empty.
        IntPtr[] nsArgs = new IntPtr[argCount];
        for (int i = 0; i < argCount; i++)
        {
            nsArgs[i] = Core.CoreOS.System.MacOS.Cocoa.ToNSString(_args[i]);
        }
        Core.CoreOS.System.MacOS.Cocoa.SendVoid(task, m_sSelSetArguments, Core.CoreOS.System.MacOS.Cocoa.ToNSArray(nsArgs));
        // Output must be redirected before launch, or it would not reach the pipe read below.
        Core.CoreOS.System.MacOS.Cocoa.SendVoid(task, m_sSelSetOutput, pipe);
        Core.CoreOS.System.MacOS.Cocoa.SendVoid(task, m_sSelLaunch);
        IntPtr fileHandle = Core.CoreOS.System.MacOS.Cocoa.SendIntPtr(pipe, m_sSelFileHandle);
        // readDataToEndOfFile blocks until the pipe reaches end of file, so one pass usually
        // drains everything; if the task has already stopped at the first isRunning check, the
        // body never runs and nothing is printed.
        while (Core.CoreOS.System.MacOS.Cocoa.SendBool(task, m_sSelRunning))
        {
            IntPtr outputData = Core.CoreOS.System.MacOS.Cocoa.SendIntPtr(fileHandle, m_sSelReadDataToEnd);
            // A fresh NSString is allocated, filled from the data as UTF-8, converted to a managed
            // string for printing, and then released.
            IntPtr outputString = Core.CoreOS.System.MacOS.Cocoa.SendIntPtr(Core.CoreOS.System.MacOS.Class.NSString, Core.CoreOS.System.MacOS.Selector.Alloc);
            Console.WriteLine( Core.CoreOS.System.MacOS.Cocoa.FromNSString(Core.CoreOS.System.MacOS.Cocoa.SendIntPtr(outputString, m_sSelInitWithData, outputData, 4)));
            Core.CoreOS.System.MacOS.Cocoa.SendVoid(outputString, Core.CoreOS.System.MacOS.Selector.Release);
        }
        // The status is read only once the task no longer reports running; the task is released
        // afterwards.
        int result = Core.CoreOS.System.MacOS.Cocoa.SendInt(task, m_sSelTerminationStatus);
        Core.CoreOS.System.MacOS.Cocoa.SendVoid(task, Core.CoreOS.System.MacOS.Selector.Release);
        return result;
    }

    /// <summary>
    /// Climbs from the given path to the first ancestor that exists, for example /a/b/missing.txt
    /// becomes /a/b. Unlike the Linux version, an existing file is kept, so open -R reveals it
    /// selected in its Finder window.
    /// </summary>
    public static void OpenLocation(string _path)
    {
        string path = _path;
        while (!string.IsNullOrEmpty(path) && !IO.File.Exists(path) && !IO.Directory.Exists(path))
        {
            path = IO.Path.GetDirectoryName(path);
        }
        if (string.IsNullOrEmpty(path))
        {
            // An empty or fully nonexistent path falls back to the Documents folder.
            path = Environment.GetFolderPath( Environment.SpecialFolder.MyDocuments);
        }
        ExecuteCommand("/usr/bin/open", "-R", path);
    }

    /// <summary>
    /// Only managed exceptions thrown by the interop calls reach the catch; they are reported to
    /// the console and not rethrown.
    /// </summary>
    public static void OpenFile(string _filename)
    {
        try
        {
            // objc/Foundation interop for: [[NSWorkspace sharedWorkspace] openFile:_filename];
            IntPtr selSharedWorkspace = Core.CoreOS.System.MacOS.Cocoa.SendIntPtr(Core.CoreOS.System.MacOS.Class.Get("NSWorkspace"), Core.CoreOS.System.MacOS.Selector.Get("sharedWorkspace"));
            Core.CoreOS.System.MacOS.Cocoa.SendVoid(selSharedWorkspace, Core.CoreOS.System.MacOS.Selector.Get("openFile:"), Core.CoreOS.System.MacOS.Cocoa.ToNSString(_filename));
        }
        catch (Exception)
        {
            Console.WriteLine("Failed to open \"{0}\" Please check your file associations.", _filename );
        }
    }
}
