/*
 * Lets macOS hand files to the running IDE by registering a native NSObject subclass whose
 * application:openFile: method is backed by a managed callback, then installing it as the shared
 * application's delegate. When a file arrives, its name is checked against the document-type
 * extensions listed in the bundle's Info.plist. A match is opened at once after closing the
 * current project, or set as the splash screen's launch project, depending on whether the launch
 * project has already opened.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Core.CoreOS.Graphics.Windowing;
using Core.CoreOS.System.MacOS;
using SolbeTec.GUI;
using SolbeTec.Graphics;


namespace SolbeTec.Mac {
    public static class MacAppDelegate {
        public static void HookOpenFileHandler() {
            // Subscribed before the delegate is installed, so the loaded flag is already tracked
            // when the first open-file callback can arrive.
            SubscribeToIDEInitialization();

            IntPtr _delegate = CreateAppDelegate();
            NSApplicationAdapter.SharedApplication.Delegate = _delegate;
        }


        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate bool OpenFileDelegate(IntPtr self, IntPtr cmd, IntPtr senderApplication, IntPtr filename);
        /// <summary>
        /// Held in a static field so the delegate, and the native function pointer marshaled from
        /// it, stay reachable for the process lifetime; a collected delegate would leave the
        /// Objective-C runtime calling freed code.
        /// </summary>
        static readonly OpenFileDelegate openFileHandle = OpenFile;

        static IntPtr CreateAppDelegate() {
            // The Objective-C type encoding describes a BOOL return, self, the selector and two
            // object arguments, matching the four parameters of OpenFileDelegate.
            var _data = new ObjcMethodData(openFileHandle, "application:openFile:", "B@:@@");

            IntPtr _delegate_obj = ObjcClassRegistrator.AllocateSingleObject("AppDelegate", "NSObject", _data);

            _delegate_obj.Invoke("init");

            return _delegate_obj;
        }

        static void SubscribeToIDEInitialization() {
            SplashScreen.LaunchProjectOpened += () => {
                IDELoaded = true;
            };
        }


        /// <summary>
        /// Set by the LaunchProjectOpened handler; until then incoming files go to the splash
        /// screen instead of replacing a project.
        /// </summary>
        static bool IDELoaded = false;
        static bool OpenFile(IntPtr self, IntPtr cmd, IntPtr sender, IntPtr NSFilename) {
            DesktopManager.BringToFront(WindowManager.CurrentDesktopID);

            string _file = Cocoa.FromNSString(NSFilename);

            foreach (string _extension in FindValidExtensions()) {
                // Case is ignored, so with an extension of abc both scene.abc and Scene.ABC match;
                // the first matching extension ends the loop.
                if (_file.EndsWith(_extension, StringComparison.InvariantCultureIgnoreCase)) {
                    TryOpenFileImmediately(_file);
                    return true;
                }
            }

            return true;
        }

        static List<string> FindValidExtensions() {
            List<string> _extensions = new List<string>();

            IntPtr _documentTypes = GetInfoDictionary().Get<IntPtr>("objectForKey:", "CFBundleDocumentTypes");
            if (_documentTypes == IntPtr.Zero) {
                return _extensions;
            }


            int count = _documentTypes.Get<int>("count");
            for (int i = 0; i < count; i++) {
                IntPtr _documentType = _documentTypes.Get<IntPtr>("objectAtIndex:", i);
                if (_documentType == IntPtr.Zero) {
                    continue;
                }

                IntPtr _extensionArray = _documentType.Get<IntPtr>("objectForKey:", "CFBundleTypeExtensions");
                if (_extensionArray == IntPtr.Zero) {
                    continue;
                }

                int _extCount = _extensionArray.Get<int>("count");
                for (int j = 0; j < _extCount; j++) {
                    string _ext = _extensionArray.Get<string>("objectAtIndex:", j);

                    if (!String.IsNullOrWhiteSpace(_ext)) {
                        _extensions.Add(_ext);
                    }
                }
            }

            return _extensions;
        }

        static IntPtr GetInfoDictionary() {
            string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(IDE.GetPathToExecutable(), "../../../Info.plist"));
            return Class.Get("NSDictionary").Get<IntPtr>("dictionaryWithContentsOfFile:", path);
        }

        static IntPtr GetMainBundle() {
            return Class.Get("NSBundle").Get<IntPtr>("mainBundle");
        }

        static void TryOpenFileImmediately(string filename) {
            // Once the IDE is up, the open project is closed asynchronously and the new one is
            // opened from the close callback.
            if (IDELoaded) {
                IDE.CloseProject(() => {
                    // Open asynchronously due to some weird conflicts with the async closing process above
                    IDE.OpenProject(filename, true, false);
                }, asynchClose: true);
            }
            else {
                SplashScreen.SetLaunchProject(filename);
            }
        }

    }
}
