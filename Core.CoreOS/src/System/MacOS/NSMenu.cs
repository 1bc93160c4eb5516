using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Core.CoreOS.System.MacOS
{
    /// <summary>
    /// A macOS NSMenu object.
    /// </summary>
    public class NSMenu : IMacMenuProvider, INSObject, IDisposable
    {
        /// <summary>
        /// IsOpen is true while the menu is open and stays true for HasJustClosedThreshold after
        /// closing, so code that reads it later in the same frame still sees the menu as open.
        /// </summary>
        private bool m_isOpen = false;
        private DateTime m_lastCloseTime = DateTime.MinValue;

        /// <summary>
        /// Indicates if the menu is opened or not
        /// </summary>
        /// <remarks>
        /// This property is true while the menu is open. Additionally, if the menu was just closed (less than 50 ms ago) then it will also return true.
        /// </remarks>
        public bool IsOpen
        {
            get => m_isOpen || HasJustClosed;
            private set
            {
                m_isOpen = value;

                // We want to save the time when the menu closed. Required for some extra logic. (IsOpen access in the middle of the frame after the menu closed)
                if (!value)
                {
                    // Only a close records a time; opening the menu leaves the last close time as
                    // it was.
                    m_lastCloseTime = DateTime.Now;
                }
            }
        }
         /// <summary>
        /// The menu was closed less than 50ms ago.
        /// </summary>
        private bool HasJustClosed => DateTime.Now - m_lastCloseTime < HasJustClosedThreshold;
        /// <summary>
        /// Shared by every menu.
        /// </summary>
        private static TimeSpan HasJustClosedThreshold { get; set; } = TimeSpan.FromMilliseconds(50d);

        public bool AutoEnablesItems { set => Cocoa.SendVoid(Handle, Cocoa.GetSelector("setAutoenablesItems:"), value); }
        public int Count => Cocoa.SendInt(Handle, Selector.Get("numberOfItems"));
        public IntPtr Handle { get; }
        public NSMenuDelegate Delegate { set => Cocoa.SendIntPtr(Handle, Selector.Get("setDelegate:"), value.Handle); }
        public string Title { get => Cocoa.FromNSString(Cocoa.SendIntPtr(Handle, Selector.Get("title"))); set => Cocoa.SendVoid(Handle, Selector.Get("setTitle:"), Cocoa.ToNSString(value)); }

        public NSMenu(string name)
        {
            // Allocate the initial NSMenu object
            Handle = Cocoa.SendIntPtr(Class.Get(nameof(NSMenu)), Selector.Alloc);

            // Init the NSMenu
            var menuName = Cocoa.ToNSString(name);
            Cocoa.SendIntPtr(Handle, Selector.Get("initWithTitle:"), menuName);

            // The delegate's native menuWillOpen: and menuDidClose: callbacks are what keep IsOpen
            // up to date.
            Delegate = new(
                onMenuWillOpen: () => { IsOpen = true; },
                onMenuDidClose: () => { IsOpen = false; });

            // With auto-enabling off, AppKit keeps each item's Enabled value as it was set.
            AutoEnablesItems = false;

            // Registration lets native callbacks map this handle back to this wrapper.
            ObjcLifetimeManager.Register(this);
        }

        public void AddItem(IMacMenuItemProvider newItem)
        {
            Cocoa.SendVoid(Handle, Selector.Get("addItem:"), newItem.Handle);
        }

        public IMacMenuItemProvider ItemAt(int index)
        {
            // Each call makes a new wrapper, but the registry keeps the first wrapper for a
            // handle. A click on this item therefore reaches the wrapper that was registered
            // first.
            return new NSMenuItem(Cocoa.SendIntPtr(Handle, Selector.Get("itemAtIndex:"), index));
        }

        public void RemoveItemAt(int index)
        {
            Cocoa.SendVoid(Handle, Selector.Get("removeItemAtIndex:"), index);
        }

        ~NSMenu()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Sends release and drops the handle from the registry, so later callbacks for this
            // handle find no wrapper.
            ObjcLifetimeManager.Release(this);
        }
    }

    public class NSMenuDelegate : INSObject
    {
        /// <summary>
        /// One native class per managed type, created the first time that type is constructed.
        /// </summary>
        private static Dictionary<Type, IntPtr> nativeClassHandlers;
        private Action OnMenuWillOpen { get; }
        private Action OnMenuWillClose { get; }

        /// <summary>
        /// These static fields keep the callback delegates reachable, so the GC cannot collect them
        /// while native code holds their function pointers.
        /// </summary>
        private static readonly MenuOpenCloseDelegate MenuWillOpenHandler;
        private static readonly MenuOpenCloseDelegate MenuDidCloseHandler;

        public IntPtr Handle { get; protected set; }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void MenuOpenCloseDelegate(IntPtr self, IntPtr cmd, IntPtr menu);

        static NSMenuDelegate()
        {
            nativeClassHandlers = new Dictionary<Type, IntPtr>();
            MenuWillOpenHandler = MenuWillOpenRawCallback;
            MenuDidCloseHandler = MenuDidCloseRawCallback;
        }

        /// <remarks>
        /// First "registers" a class everytime a class of a currently not registered type is instantiated.<br/>
        /// If the class has been registered already, then the class is not registered again.
        /// </remarks>
        /// <summary>For a delegate that overrides MenuWillOpen/MenuDidClose instead.</summary>
        protected NSMenuDelegate() : this(null, null) { }

        public NSMenuDelegate(Action onMenuWillOpen, Action onMenuDidClose)
        {
            var type = GetType();
            if (!nativeClassHandlers.ContainsKey(type))
            {
                RegisterNativeClass(type);
            }

            var classAllocated = Cocoa.SendIntPtr(nativeClassHandlers[type], Selector.Alloc);

            Handle = Cocoa.SendIntPtr(classAllocated, Selector.Get("init"));

            OnMenuWillOpen = onMenuWillOpen;
            OnMenuWillClose = onMenuDidClose;

            ObjcLifetimeManager.Register(this);
        }

        private void RegisterNativeClass(Type type)
        {
            // Uses the last dot-separated part of the type name, e.g.
            // "Core.CoreOS.System.MacOS.NSMenuDelegate" gives "NSMenuDelegate". "v@:@" means void
            // return, self, _cmd and one object argument (the menu).
            var className = type.ToString().Split('.').Last();

            var handler = new ObjcClassRegistrator();
            handler.RegisterClass(
                className,
                "NSObject",
                new ObjcMethodData(MenuWillOpenHandler, "menuWillOpen:", "v@:@"),
                new ObjcMethodData(MenuDidCloseHandler, "menuDidClose:", "v@:@")
            );

            nativeClassHandlers.Add(type, handler.ClassHandle);
        }

        private static void MenuWillOpenRawCallback(IntPtr self, IntPtr cmd, IntPtr menu)
        {
            // A delegate handle that is no longer registered makes the callback do nothing.
            GetDelegate(self)?.MenuWillOpen(GetMenu(menu));
        }
        private static void MenuDidCloseRawCallback(IntPtr self, IntPtr cmd, IntPtr menu)
        {
            GetDelegate(self)?.MenuDidClose(GetMenu(menu));
        }

        private static NSMenuDelegate GetDelegate(IntPtr delegateHandle)
        {
            return ObjcLifetimeManager.Get<NSMenuDelegate>(delegateHandle);
        }
        private static NSMenu GetMenu(IntPtr menuHandle)
        {
            return ObjcLifetimeManager.Get<NSMenu>(menuHandle);
        }

        public virtual void MenuWillOpen(NSMenu menu) => OnMenuWillOpen?.Invoke();
        /// <summary>
        /// OnMenuWillClose holds the onMenuDidClose action.
        /// </summary>
        public virtual void MenuDidClose(NSMenu menu) => OnMenuWillClose?.Invoke();
    }
}
