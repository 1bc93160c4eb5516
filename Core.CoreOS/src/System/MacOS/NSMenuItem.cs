/*
 * Wraps native NSMenuItem objects so that a click on an item runs a managed EventHandler. It also
 * turns the engine's Key and KeyModifiers values into the key equivalent string and modifier mask
 * that a menu item takes. Each item built from a title gets the shared invoke_callback selector as
 * its action and itself as its target, so AppKit sends that message to the item. The static
 * OnCallback receives the message and finds the managed wrapper through ObjcLifetimeManager.
 * NsMenuItemHotkeyAdapter does the key conversion and is passed in at construction.
 */
using System;
using System.Collections.Generic;
using SDL2;
using Core.CoreOS.Input;
using System.Runtime.InteropServices;

namespace Core.CoreOS.System.MacOS
{
    public sealed class NSMenuItem : IMacMenuItemProvider, INSObject, IDisposable
    {
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void CallbackDelegate(IntPtr self, IntPtr cmd);

        /// <summary>
        /// Held in a static readonly field because its function pointer is handed to the
        /// Objective-C runtime; the field keeps the delegate referenced so the garbage collector
        /// does not collect it.
        /// </summary>
        private static readonly CallbackDelegate OnQuitHandler = OnCallback;
        /// <summary>
        /// The selector of invoke_callback, which every titled item uses as its action.
        /// </summary>
        private static readonly IntPtr callbackSelector;

        /// <summary>
        /// Null for wrappers built from a bare handle; a click that reaches such a wrapper invokes
        /// nothing.
        /// </summary>
        private readonly EventHandler clickHandler;

        public IntPtr Handle { get; }

        /// <summary>
        /// Runs once, before the first NSMenuItem is used, and adds invoke_callback to the native
        /// NSMenuItem class itself, so every native menu item answers that selector with
        /// OnCallback.
        /// </summary>
        static NSMenuItem()
        {
            // Register the callback selector
            var selector = "invoke_callback";
            callbackSelector = Selector.Get(selector);

            // Register "OnCallback" method to the callbackSelector
            Class.RegisterMethod(Class.Get(nameof(NSMenuItem)), OnQuitHandler, selector, "v@:");
        }

        /// <summary>
        /// Returns a new wrapper around AppKit's separator item; the wrapper has no click handler
        /// and no hotkey adapter.
        /// </summary>
        public static NSMenuItem SeparatorItem => new NSMenuItem(Cocoa.SendIntPtr(Class.Get(nameof(NSMenuItem)), Selector.Get("separatorItem")));

        public NSMenuItem(string name, EventHandler clickHandler, INsMenuItemHotkeyAdapter hotkeyAdapter)
        {
            Handle = Cocoa.SendIntPtr(Class.Get(nameof(NSMenuItem)), Selector.Alloc);

            // Uses the callback selector as the action and an empty key equivalent, so the item
            // has no shortcut until Key is set.
            Cocoa.SendIntPtr(Handle, Selector.Get("initWithTitle:action:keyEquivalent:"), Cocoa.ToNSString(name), callbackSelector, Cocoa.ToNSString(""));
            KeyEquivalentModifierMask = NSEventModifierMask.NoneEventModifier;

            // Register keeps the first wrapper for a handle, so this wrapper is the one OnCallback
            // later finds.
            Register();

            // Set the target of the NSMenuItem to the Handle of the NSMenuItem.
            // This is necessary for the invoke_callbacks.
            Cocoa.SendVoid(Handle, Selector.Get("setTarget:"), Handle);

            this.clickHandler = clickHandler;
            HotkeyAdapter = hotkeyAdapter;
        }

        /// <summary>
        /// Wraps an existing native item without a click handler or hotkey adapter, so Key and
        /// Modifiers can only be set on items made with the other constructor. If the handle is
        /// already registered, as with an item returned by NSMenu.ItemAt, the earlier wrapper stays
        /// the one that receives clicks.
        /// </summary>
        public NSMenuItem(IntPtr handle)
        {
            Handle = handle;
            Register();
        }

        private void Register()
        {
            ObjcLifetimeManager.Register<NSMenuItem>(this);
        }

        /// <summary>
        /// Called by the Objective-C runtime with the receiving item as self. The handler gets the
        /// registered wrapper as sender and null event args.
        /// </summary>
        private static void OnCallback(IntPtr self, IntPtr cmd)
        {

            // Returns null for a handle that was never registered or was already released, and
            // then nothing is invoked.
            var r = ObjcLifetimeManager.Get<NSMenuItem>(self);
            r?.clickHandler?.Invoke(r, null);
        }

        private INsMenuItemHotkeyAdapter HotkeyAdapter { get; }

        public string Title { set => Cocoa.SendVoid(Handle, Selector.Get("setTitle:"), Cocoa.ToNSString(value)); }
        public bool Enabled { set => Cocoa.SendVoid(Handle, Selector.Get("setEnabled:"), value); }
        public IMacMenuProvider Submenu
        {
            // Setting null passes a zero handle, which detaches any submenu.
            set => Cocoa.SendVoid(Handle, Selector.Get("setSubmenu:"), value == null ? 0 : value.Handle);
        }
        /// <summary>
        /// Both hotkey setters go through HotkeyAdapter, which only the three-argument constructor
        /// sets.
        /// </summary>
        public Core.CoreOS.Input.Key Key { set => KeyEquivalent = HotkeyAdapter.CreateKeyEquivalent(value); }
        public KeyModifiers Modifiers { set => KeyEquivalentModifierMask = HotkeyAdapter.CreateKeyModifierEquivalent(value); }
        /// <summary>
        /// The mask is sent to the native item as a uint.
        /// </summary>
        private NSEventModifierMask KeyEquivalentModifierMask { set => Cocoa.SendVoid(Handle, Selector.Get("setKeyEquivalentModifierMask:"), (uint)value); }
        private string KeyEquivalent { set => Cocoa.SendVoid(Handle, Selector.Get("setKeyEquivalent:"), Cocoa.ToNSString(value)); }


        ~NSMenuItem()
        {
            Dispose();
        }

        public void Dispose()
        {
            // It seems close to impossible to find a time to actually release (or autorelease) the allocated objects
        }
    }

    /// <summary>
    /// Turns engine keys and modifier flags into AppKit key equivalents and modifier masks.
    /// </summary>
    public class NsMenuItemHotkeyAdapter : INsMenuItemHotkeyAdapter
    {
        /// <summary>
        /// Left and right variants of a modifier key map to the same string, so the side is not
        /// distinguished. Keys not listed fall back to their name in CreateKeyEquivalent.
        /// </summary>
        private static Dictionary<Key, string> KeySymbolLookup { get; } = new()
        {
            {Key.LeftControl, "⌃"},
            {Key.LeftShift, "⇧"},
            {Key.LeftAlt, "⌥"},
            {Key.LeftWindows, "⌘"},
            {Key.RightControl, "⌃"},
            {Key.RightShift, "⇧"},
            {Key.RightAlt, "⌥"},
            {Key.RightWindows, "⌘"},

            {Key.Up, "\uF700"},
            {Key.Down, "\uF701"},
            {Key.Left, "\uF702"},
            {Key.Right, "\uF703"},
            {Key.Enter, "\r"},
            {Key.Escape, "\u001B"},
            {Key.Space, " "},
            {Key.Tab, "\t"},
            {Key.BackSpace, "\b"},
            {Key.Delete, "\uF728"},
            {Key.PageUp, "\uF72C"},
            {Key.PageDown, "\uF72D"},
            {Key.Home, "\uF729"},
            {Key.End, "\uF72B"},
            {Key.CapsLock, "⇪"},
            {Key.Clear, "\uF739"},
            {Key.Comma, ","},
            {Key.F1, "\uF704"},
            {Key.F2, "\uF705"},
            {Key.F3, "\uF706"},
            {Key.F4, "\uF707"},
            {Key.F5, "\uF708"},
            {Key.F6, "\uF709"},
            {Key.F7, "\uF70A"},
            {Key.F8, "\uF70B"},
            {Key.F9, "\uF70C"},
            {Key.F10, "\uF70D"},
            {Key.F11, "\uF70E"},
            {Key.F12, "\uF70F"},
            {Key.F13, "\uF710"},
            {Key.F14, "\uF711"},
            {Key.F15, "\uF712"},
            {Key.F16, "\uF713"},
            {Key.F17, "\uF714"},
            {Key.F18, "\uF715"},
            {Key.F19, "\uF716"},
            {Key.F20, "\uF717"},
            {Key.F21, "\uF718"},
            {Key.F22, "\uF719"},
            {Key.F23, "\uF71A"},
            {Key.F24, "\uF71B"}
        };
        /// <summary>
        /// Sided and combined flags both map to one AppKit mask, so LeftShift, RightShift and Shift
        /// all become ShiftKeyMask.
        /// </summary>
        private static readonly Dictionary<KeyModifiers, NSEventModifierMask> ModifierToMaskLookup = new()
        {
            { KeyModifiers.None, NSEventModifierMask.NoneEventModifier },
            { KeyModifiers.LeftControl, NSEventModifierMask.ControlKeyMask },
            { KeyModifiers.LeftShift, NSEventModifierMask.ShiftKeyMask },
            { KeyModifiers.LeftAlt, NSEventModifierMask.AlternateKeyMask },
            { KeyModifiers.LeftMeta, NSEventModifierMask.CommandKeyMask },
            { KeyModifiers.RightControl, NSEventModifierMask.ControlKeyMask },
            { KeyModifiers.RightShift, NSEventModifierMask.ShiftKeyMask },
            { KeyModifiers.RightAlt, NSEventModifierMask.AlternateKeyMask },
            { KeyModifiers.RightMeta, NSEventModifierMask.CommandKeyMask },
            { KeyModifiers.Control, NSEventModifierMask.ControlKeyMask },
            { KeyModifiers.Shift, NSEventModifierMask.ShiftKeyMask },
            { KeyModifiers.Alt, NSEventModifierMask.AlternateKeyMask },
            { KeyModifiers.Windows, NSEventModifierMask.CommandKeyMask },
        };

        public string CreateKeyEquivalent(Key key)
        {
            if (KeySymbolLookup.TryGetValue(key, out string symbol))
            {
                return symbol;
            }
            else
            {
                // Lowercased because AppKit reads an uppercase key equivalent as also requiring
                // Shift; a key named "A" gives "a".
                return SystemPlatform.GetKeyName(key).ToLowerInvariant();
            }
        }

        public NSEventModifierMask CreateKeyModifierEquivalent(KeyModifiers modifier)
        {
            NSEventModifierMask mask = NSEventModifierMask.NoneEventModifier;

            // Splits a combined value into single flags and ORs their masks, skipping flags that
            // have no entry. For LeftControl | RightShift the result is ControlKeyMask |
            // ShiftKeyMask, and LeftShift | RightShift collapses to ShiftKeyMask alone.
            foreach (var separatedModifier in modifier.GetIndividualModifierFlags())
            {
                if (ModifierToMaskLookup.TryGetValue(separatedModifier, out var mod))
                {
                    mask |= mod;
                }
            }

            // An input with no mapped flag returns NoneEventModifier.
            return mask;
        }
    }
}
