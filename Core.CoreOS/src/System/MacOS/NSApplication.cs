using System;

namespace Core.CoreOS.System.MacOS
{
    /// <summary>
    /// The macOS application object ([NSApplication sharedApplication]): its delegate, main menu,
    /// key window and the hide/unhide/minimise calls of the application and Window menus.
    /// </summary>
    public class NSApplication : INSObject
    {
        public IntPtr Handle { get; }

        public NSApplication(IntPtr handle)
        {
            Handle = handle;
        }

        /// <summary>
        /// A regular application: a Dock icon and a menu bar of its own.
        /// </summary>
        public static void InitializeDefaultApplicationSettings()
        {
            Cocoa.SendVoid(NSApplicationAdapter.SharedApplication.Handle, Selector.Get("setActivationPolicy:"), (int)NSApplicationActivationPolicy.Regular);
        }

        public IntPtr Delegate
        {
            set => Cocoa.SendVoid(Handle, Selector.Get("setDelegate:"), value);
        }

        public NSMenu MainMenu
        {
            set => Cocoa.SendVoid(Handle, Selector.Get("setMainMenu:"), value != null ? value.Handle : IntPtr.Zero);
        }

        /// <summary>The window with the keyboard focus; null when none has it.</summary>
        public NSWindow KeyWindow
        {
            get
            {
                IntPtr window = Cocoa.SendIntPtr(Handle, Selector.Get("keyWindow"));
                return window != IntPtr.Zero ? new NSWindow(window) : null;
            }
        }

        public void Hide(INSObject sender) => Cocoa.SendVoid(Handle, Selector.Get("hide:"), sender.Handle);
        public void HideOtherApplications(INSObject sender) => Cocoa.SendVoid(Handle, Selector.Get("hideOtherApplications:"), sender.Handle);
        public void UnhideAllApplications(INSObject sender) => Cocoa.SendVoid(Handle, Selector.Get("unhideAllApplications:"), sender.Handle);
        public void MiniaturizeAll(INSObject sender) => Cocoa.SendVoid(Handle, Selector.Get("miniaturizeAll:"), sender.Handle);
    }

    /// <summary>
    /// Where the host reaches the shared application object.
    /// </summary>
    public static class NSApplicationAdapter
    {
        public static NSApplication SharedApplication => new NSApplication(Cocoa.SendIntPtr(Class.Get(nameof(NSApplication)), Selector.Get("sharedApplication")));
    }
}
