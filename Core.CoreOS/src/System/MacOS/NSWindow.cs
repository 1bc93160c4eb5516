/*
 * Wraps a native window handle to read and change its style mask, and maps that mask to the
 * engine's fullscreen or normal window state.
 */
using System;

namespace Core.CoreOS.System.MacOS
{
    public class NSWindow : INSObject
    {
        public IntPtr Handle { get; }

        public NSWindow(IntPtr handle)
        {
            Handle = handle;
        }

        public NSWindowStyle Style
        {
            get => (NSWindowStyle)Cocoa.SendUint(Handle, Cocoa.GetSelector("styleMask"));
            set
            {
                var styleRequest = Cocoa.GetSelector("setStyleMask:");
                var exclusiveRequest = Cocoa.GetSelector("toggleFullScreen:");

                var oldStyle = Style;
                var newStyle = value;
                var exclusiveFlag = NSWindowStyle.FullScreenWindow;
                
                // The fullscreen change is made by toggleFullScreen:, sent only when the old and
                // new styles differ in that bit. Going from Titled|Resizable to a style that
                // contains FullScreenWindow sends one toggle and then the full new mask.
                if(oldStyle.HasFlag(exclusiveFlag) ^ newStyle.HasFlag(exclusiveFlag))
                {
                    Cocoa.SendVoid(Handle, exclusiveRequest);
                }
                
                Cocoa.SendVoid(Handle, styleRequest, (ulong)newStyle);
                return;
            }
        }

        public Graphics.WindowState State
        {
            get
            {
                var style = Style;
                // Any style without FullScreenWindow reads as Normal, so no other state is ever
                // reported.
                if (style.HasFlag(NSWindowStyle.FullScreenWindow))
                {
                    return Graphics.WindowState.Fullscreen;
                }
                else
                {
                    return Graphics.WindowState.Normal;
                }
            }
            set
            {
                // Any value other than Fullscreen applies the normal style. The fullscreen style
                // leaves out Resizable, and the normal style includes it.
                if(value == Graphics.WindowState.Fullscreen)
                {
                    Style = NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.FullScreenWindow;
                }
                else
                {
                    Style = NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable;
                }
            }
        }

    }
}
