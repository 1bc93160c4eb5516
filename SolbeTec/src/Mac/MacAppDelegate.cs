/*
 * Lets macOS hand document files to the running IDE by installing a native Objective-C application
 * delegate whose application:openFile: method calls back into managed code. HookOpenFileHandler
 * first subscribes to the splash screen's project-opened event, which sets the shared IDELoaded
 * flag, and then registers and installs the delegate. When Cocoa sends a file, OpenFile reads the
 * accepted extensions from the bundle's Info.plist. On a match it either closes the current
 * project and opens the file or, before the IDE has loaded, queues the file as the splash screen's
 * launch project.
 */
using Core.CoreOS.System.MacOS;
using SolbeTec.GUI;
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.Mac
{
    public static class MacAppDelegate
    {
        /// <summary>
        /// Mirrors the native method's signature: the receiver, the selector, then the two
        /// arguments of application:openFile:, with the bool return passed back to Cocoa.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        delegate bool OpenFileDelegate(IntPtr self, IntPtr cmd, IntPtr senderApplication, IntPtr filename);

        /// <summary>
        /// Kept in a static readonly field so the delegate stays reachable for the life of the
        /// process, because native code holds only a function pointer and a collected delegate
        /// would fault when Cocoa calls it.
        /// </summary>
        static readonly OpenFileDelegate openFileHandle = OpenFile;

        private static bool IDELoaded = false;
        
        public static void HookOpenFileHandler()
        {
            SubscribeToIDEInitialization();
                
            IntPtr appDelegate = CreateAppDelegate();
            NSApplicationAdapter.SharedApplication.Delegate = appDelegate;
        }

        static IntPtr CreateAppDelegate()
        {
            // Registers an NSObject subclass with one method, and its type encoding must stay
            // consistent with OpenFileDelegate's parameters and bool return.
            IntPtr appDelegateClass = ObjcClassRegistrator.AllocateSingleObject(
                "AppDelegate", 
                "NSObject", 
                new ObjcMethodData(
                    openFileHandle, 
                    "application:openFile:",
                    "B@:@@"
                )
            );

            // The returned pointer is used as an instance: it is sent init here and then installed
            // as the shared application's delegate.
            appDelegateClass.Invoke("init");

            return appDelegateClass;
        }

        static void SubscribeToIDEInitialization()
        {
            SplashScreen.LaunchProjectOpened.DoEveryTime(
                () => 
                {
                    IDELoaded = true;
                }
            );
        }

        static bool OpenFile(IntPtr self, IntPtr cmd, IntPtr sender, IntPtr NSFilename) 
        {
            DesktopManager.BringToFront(WindowManager.CurrentDesktopID);
            string filename = Cocoa.FromNSString(NSFilename);

            // Matching is case-insensitive on the end of the path, so Level.PROJ is accepted when
            // the plist lists proj, and the first match opens the file and ends the loop.
            foreach (string extension in FindValidExtensions())
            {
                if (filename.EndsWith(extension, StringComparison.InvariantCultureIgnoreCase))
                {
                    TryOpenFileImmediately(filename);
                    return true;
                }
            }

            return true;
        }

        static List<string> FindValidExtensions()
        {
            List<string> extensions = new List<string>();

            // Reads the CFBundleDocumentTypes array, and when that key is missing the list comes
            // back empty, so no file is opened.
            IntPtr documentTypes = GetInfoDictionary().Get<IntPtr>("objectForKey:", "CFBundleDocumentTypes");
            if (documentTypes == IntPtr.Zero)
            {
                return extensions;
            }

            int documentTypeCount = documentTypes.Get<int>("count");
            for (int i = 0; i < documentTypeCount; i++)
            {
                IntPtr documentType = documentTypes.Get<IntPtr>("objectAtIndex:", i);
                if (documentType == IntPtr.Zero)
                {
                    continue;
                }

                IntPtr typeExtensions = documentType.Get<IntPtr>("objectForKey:", "CFBundleTypeExtensions");
                if (typeExtensions == IntPtr.Zero)
                {
                    continue;
                }

                int extensionCount = typeExtensions.Get<int>("count");
                for (int j = 0; j < extensionCount; j++)
                {
                    string extension = typeExtensions.Get<string>("objectAtIndex:", j);
                    if (!string.IsNullOrWhiteSpace(extension))
                    {
                        extensions.Add(extension);
                    }
                }
            }

            return extensions;
        }

        static IntPtr GetInfoDictionary()
        {
            // Info.plist is located three directory levels above the path GetPathToExecutable
            // returns, normalised by GetFullPath, and it is read from disk again on every
            // file-open request.
            string pathToInfoPlist = System.IO.Path.GetFullPath(System.IO.Path.Combine(IDE.GetPathToExecutable(), "../../../Info.plist"));
            return Class.Get("NSDictionary").Get<IntPtr>("dictionaryWithContentsOfFile:", pathToInfoPlist);
        }

        static IntPtr GetMainBundle()
        {
            return Class.Get("NSBundle").Get<IntPtr>("mainBundle");
        }

        static void TryOpenFileImmediately(string filename)
        {
            // IDELoaded is set only by the LaunchProjectOpened subscription. Before that, the
            // splash screen picks up the file as its launch project; afterwards, the open runs in
            // CloseProject's callback so the current project is closed first.
            if (IDELoaded)
            {
                IDE.CloseProject(() => {
                    IDE.OpenProject(filename, "open_project");
                });
            }
            else
            {
                SplashScreen.SetLaunchProject(filename);
            }
        }
    }
}
