/*
 * Wraps calls into the macOS Objective-C runtime and Core Graphics, so callers work with raw
 * IntPtr handles. A caller resolves a class and a selector by name, then passes both to the Send
 * overload whose return and argument types match the target method. Helpers convert .NET strings,
 * arrays and file paths to and from NSString, NSArray and NSURL handles, and move images to and
 * from the clipboard.
 */
using System;

using Core.CoreOS.Input;

namespace Core.CoreOS.System.MacOS
{
    /*
     * https://developer.apple.com/documentation/foundation?language=objc
     * https://developer.apple.com/documentation/appkit?language=objc
     */

    public interface ICocoaInterface
    {
        /// <summary>
        /// The selector and class handles returned here become the receiver and selector arguments
        /// of the Send overloads below.
        /// </summary>
        IntPtr GetSelector(string name);
        IntPtr GetClass(string name);

        int CGImageGetBitsPerPixel(IntPtr cgImageRef);
        int CGImageGetBitsPerComponent(IntPtr cgImageRef);

        IntPtr CGColorSpaceCreateDeviceRGB();
        /// <summary>
        /// bytesPerRow is usually width times bytes per pixel; for example, 100 pixels of 8-bit
        /// RGBA give 400.
        /// </summary>
        IntPtr CGBitmapContextCreate(byte[] data, int width, int height, int bitsPerComponent, int bytesPerRow, IntPtr colourSpace, int flags);
        
        /// <summary>
        /// Choose the overload whose return and argument types match the target method; a new
        /// method signature needs a new overload here.
        /// </summary>
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, int int1);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, ulong ulong1);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, int int1);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2, IntPtr intPtr3);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2, IntPtr intPtr3, IntPtr intPtr4, IntPtr intPtr5);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, bool p1);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, uint uint1, IntPtr intPtr1, IntPtr intPtr2, bool bool1);
        bool SendBool(IntPtr receiver, IntPtr selector);
        bool SendBool(IntPtr receiver, IntPtr selector, IntPtr intPtr1);

        bool SendBool(IntPtr receiver, IntPtr selector, int int1);
        void SendVoid(IntPtr receiver, IntPtr selector);
        void SendVoid(IntPtr receiver, IntPtr selector, uint uint1);
        void SendVoid(IntPtr receiver, IntPtr selector, ulong ulong1);
        void SendVoid(IntPtr receiver, IntPtr selector, IntPtr intPtr1);
        void SendVoid(IntPtr receiver, IntPtr selector, IntPtr intPtr1, int int1);
        void SendVoid(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2);
        void SendVoid(IntPtr receiver, IntPtr selector, int int1);
        void SendVoid(IntPtr receiver, IntPtr selector, bool bool1);

        int SendInt(IntPtr receiver, IntPtr selector);
        int SendInt(IntPtr receiver, IntPtr selector, IntPtr intPtr1);

        uint SendUint(IntPtr receiver, IntPtr selector);

        ushort SendUshort(IntPtr receiver, IntPtr selector);
        
        float SendFloat(IntPtr receiver, IntPtr selector);

        /// <summary>
        /// ToNSString and FromNSString convert in opposite directions between managed strings and
        /// NSString handles.
        /// </summary>
        IntPtr ToNSString(string str);
        string FromNSString(IntPtr handle);

        string FilePathFromNSURL(IntPtr _handle);
        IntPtr FilePathToNSURL(string _filepath);

        IntPtr ToNSArray(IntPtr[] _array);

        /// <summary>
        /// The getter returns managed bitmap info, while the setter takes an NSImage handle.
        /// </summary>
        SystemClipboardBitmapInfo GetImageFromClipboard();
        void SetClipboardImage(IntPtr nsImage);
    }
}
