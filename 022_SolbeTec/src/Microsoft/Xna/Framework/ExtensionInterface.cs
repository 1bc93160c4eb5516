/*
 * Gives a .NET program access to macOS from C#, in two parts. First, a module initializer passes
 * every assembly already loaded, and each one loaded later, to FNADllMapper.Initialize. Second,
 * CocoaImplementation implements the ICocoaInterface members by binding directly to the
 * Objective-C runtime and CoreGraphics. Most interface members just forward to a typed
 * objc_msgSend binding whose C# signature decides how the arguments and the return value are
 * marshalled. Its two clipboard methods chain these calls: they fetch the general pasteboard, then
 * either draw its image into a byte buffer or write an NSImage wrapped in an NSArray.
 */
using System;
using Microsoft.Xna.Framework;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Microsoft.Xna.Framework
{
    internal static class FNADllMap
    {
        /// <summary>
        /// ModuleInitializer makes the runtime call Init once, when this module loads and before
        /// other code in it runs, so assemblies are handed to the mapper without any explicit call.
        /// </summary>
        [ModuleInitializer]
        public static void Init()
        {
            // Covers the assemblies already in the AppDomain when the initializer runs.
            foreach (System.Reflection.Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                FNADllMapper.Initialize(assembly);
            }

            // Covers every assembly loaded from now on; the handler stays subscribed for the life
            // of the AppDomain.
            AppDomain.CurrentDomain.AssemblyLoad += (_, args) =>
            {
                // skip DynamicMethodTables
                if (args.LoadedAssembly.FullName == "Anonymously Hosted DynamicMethods Assembly, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null")
                {
                    // The match is on the exact full name, so every other assembly, including any
                    // other dynamic one, still reaches Initialize.
                    return;
                }

                FNADllMapper.Initialize(args.LoadedAssembly);
            };
        }
    }
}

namespace SolbeTec
{
	/// <summary>
	/// Holds the selector handles in instance fields, so every interface call on an instance reuses
	/// selectors registered at construction.
	/// </summary>
	public class CocoaImplementation : global::Core.CoreOS.System.MacOS.ICocoaInterface
	{
		/// <summary>
		/// Absolute system paths, resolved by the runtime the first time a DllImport bound to them
		/// is called.
		/// </summary>
		internal const string LibObjC = "/usr/lib/libobjc.dylib";
		internal const string Foundation = "/System/Library/Frameworks/Foundation.framework/Versions/C/Resources/BridgeSupport/Foundation.dylib";

		internal const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
		internal const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
		internal const string CoreGraphicsBridge = "/System/Library/Frameworks/CoreGraphics.framework/Versions/A/Resources/BridgeSupport/CoreGraphics.dylib";


		/// <summary>
		/// sel_registerName returns the same selector for the same name on each call, so caching or
		/// re-registering gives equal handles.
		/// </summary>
		[DllImport(LibObjC, EntryPoint = "sel_registerName")]
		private static extern IntPtr get_selector(string name);

		/// <summary>
		/// objc_getClass returns zero for an unknown name; only the interface GetClass turns that
		/// into an exception, while internal callers use the raw value.
		/// </summary>
		[DllImport(LibObjC, EntryPoint = "objc_getClass")]
		private static extern IntPtr get_class(string name);

		[DllImport(CoreGraphics, EntryPoint = "CGImageGetBitsPerPixel")]
		private static extern int CGImageGetBitsPerPixel(IntPtr cgImageRef);

		[DllImport(CoreGraphics, EntryPoint = "CGImageGetBitsPerComponent")]
		private static extern int CGImageGetBitsPerComponent(IntPtr cgImageRef);

		[DllImport(CoreGraphics, EntryPoint = "CGColorSpaceCreateDeviceRGB")]
		private static extern IntPtr CGColorSpaceCreateDeviceRGB();

		[DllImport(CoreGraphics, EntryPoint = "CGBitmapContextCreate")]
		private static extern IntPtr CGBitmapContextCreate(byte[] data, int width, int height, int bitsPerComponent, int bytesPerRow, IntPtr colourSpace, int flags);

		[DllImport(CoreGraphics, EntryPoint = "CGContextDrawImage", CallingConvention = CallingConvention.Cdecl)]
		public static extern void CGContextDrawImage(IntPtr context, ref CGRect rect, IntPtr image);

		/// <summary>
		/// Registered while the object is constructed, so building an instance already calls into
		/// libobjc.
		/// </summary>
		private readonly IntPtr selUTF8String = get_selector("UTF8String");
		private readonly IntPtr selFileSystemRepresentation = get_selector("fileSystemRepresentation");
		private readonly IntPtr selURLWithString = get_selector("URLWithString:");
		private readonly IntPtr selArrayWithObjects = get_selector("arrayWithObjects:count:");
		private readonly IntPtr Alloc = get_selector("alloc");


		/// <summary>
		/// Every send_* overload binds the same objc_msgSend symbol; the overload picked by the C#
		/// argument types sets the native argument layout, so the types passed must match the
		/// target method's Objective-C signature.
		/// </summary>
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern IntPtr send_int_ptr(IntPtr receiver, IntPtr selector);

		/// <summary>
		/// Passes the CGRect struct by value ahead of the two pointer arguments.
		/// </summary>
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern IntPtr send_int_ptr(IntPtr receiver, IntPtr selector, CGRect cgRect, IntPtr arg1, IntPtr arg2);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern IntPtr send_int_ptr(IntPtr receiver, IntPtr selector, int int1);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern IntPtr send_int_ptr(IntPtr receiver, IntPtr selector, ulong ulong1);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		public static extern IntPtr send_int_ptr(IntPtr receiver, IntPtr selector, IntPtr intPtr1);
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern IntPtr send_int_ptr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, int int1);
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern IntPtr send_int_ptr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		public static extern IntPtr send_int_ptr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2, IntPtr intPtr3);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern IntPtr send_int_ptr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2, IntPtr intPtr3, IntPtr intPtr4, IntPtr intPtr5);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern IntPtr send_int_ptr(IntPtr receiver, IntPtr selector, bool p1);
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern IntPtr send_int_ptr(IntPtr receiver, IntPtr selector, uint uint1, IntPtr intPtr1, IntPtr intPtr2, bool bool1);
		/// <summary>
		/// The bool return is marshalled from the native return value; callers expecting BOOL rely
		/// on this overload rather than send_int.
		/// </summary>
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern bool send_bool(IntPtr receiver, IntPtr selector);
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern bool send_bool(IntPtr receiver, IntPtr selector, IntPtr intPtr1);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		public static extern bool send_bool(IntPtr receiver, IntPtr selector, int int1);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern void send_void(IntPtr receiver, IntPtr selector);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern void send_void(IntPtr receiver, IntPtr selector, uint uint1);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern void send_void(IntPtr receiver, IntPtr selector, ulong ulong1);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern void send_void(IntPtr receiver, IntPtr selector, IntPtr intPtr1);
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern void send_void(IntPtr receiver, IntPtr selector, IntPtr intPtr1, int int1);
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern void send_void(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		public static extern void send_void(IntPtr receiver, IntPtr selector, int int1);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern void send_void(IntPtr receiver, IntPtr selector, bool bool1);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		public static extern int send_int(IntPtr receiver, IntPtr selector);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		public static extern int send_int(IntPtr receiver, IntPtr selector, IntPtr intPtr1);
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern uint send_uint(IntPtr receiver, IntPtr selector);

		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern ushort send_ushort(IntPtr receiver, IntPtr selector);

		/// <summary>
		/// On 32-bit Intel, Objective-C methods returning float must be sent through
		/// objc_msgSend_fpret, because the result comes back on the x87 stack.
		/// </summary>
		[DllImport(LibObjC, EntryPoint = "objc_msgSend_fpret")]
		private static extern float send_float_i386(IntPtr receiver, IntPtr selector);
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern float send_float(IntPtr receiver, IntPtr selector);

		/// <summary>
		/// Loaded from a path relative to the process, and the call GetImageFromClipboard uses to
		/// draw into its bitmap context.
		/// </summary>
		[DllImport("./Mac/objcWrapper", EntryPoint = "objc_CGContextDrawImage")]
		public static extern void objc_CGContextDrawImage(IntPtr cgContextRef, ref CGRect rect, IntPtr cgImage);

		#region Cocoa bridge implementation

		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.GetSelector(string name)
		{
			return get_selector(name);
		}

		/// <summary>
		/// Unlike GetSelector, which returns whatever sel_registerName gives, this rejects a
		/// missing class with ArgumentException naming it.
		/// </summary>
		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.GetClass(string name)
		{
			IntPtr cls = get_class(name);
			if (cls == IntPtr.Zero)
				throw new ArgumentException("Unknown class: " + name);

			return cls;
		}

		int global::Core.CoreOS.System.MacOS.ICocoaInterface.CGImageGetBitsPerPixel(IntPtr cgImageRef)
		{
			return CGImageGetBitsPerPixel(cgImageRef);
		}
		int global::Core.CoreOS.System.MacOS.ICocoaInterface.CGImageGetBitsPerComponent(IntPtr cgImageRef)
		{
			return CGImageGetBitsPerComponent(cgImageRef);
		}
		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.CGColorSpaceCreateDeviceRGB()
		{
			return CGColorSpaceCreateDeviceRGB();
		}
		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.CGBitmapContextCreate(byte[] data, int width, int height, int bitsPerComponent, int bytesPerRow, IntPtr colourSpace, int flags)
		{
			return CGBitmapContextCreate(data, width, height, bitsPerComponent, bytesPerRow, colourSpace, flags);
		}

		/// <summary>
		/// Each SendIntPtr, SendBool, SendVoid, SendInt, SendUint and SendUshort member below
		/// forwards unchanged to the matching native overload.
		/// </summary>
		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector)
		{
			return send_int_ptr(receiver, selector);
		}

		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, int int1)
		{
			return send_int_ptr(receiver, selector, int1);
		}

		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, ulong ulong1)
		{
			return send_int_ptr(receiver, selector, ulong1);
		}

		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1)
		{
			return send_int_ptr(receiver, selector, intPtr1);
		}
		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, int int1)
		{
			return send_int_ptr(receiver, selector, intPtr1, int1);
		}
		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2)
		{
			return send_int_ptr(receiver, selector, intPtr1, intPtr2);
		}

		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2, IntPtr intPtr3)
		{
			return send_int_ptr(receiver, selector, intPtr1, intPtr2, intPtr3);
		}

		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2, IntPtr intPtr3, IntPtr intPtr4, IntPtr intPtr5)
		{
			return send_int_ptr(receiver, selector, intPtr1, intPtr2, intPtr3, intPtr4, intPtr5);
		}

		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, bool p1)
		{
			return send_int_ptr(receiver, selector, p1);
		}
		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, uint uint1, IntPtr intPtr1, IntPtr intPtr2, bool bool1)
		{
			return send_int_ptr(receiver, selector, uint1, intPtr1, intPtr2, bool1);
		}

		bool global::Core.CoreOS.System.MacOS.ICocoaInterface.SendBool(IntPtr receiver, IntPtr selector)
		{
			return send_bool(receiver, selector);
		}

		bool global::Core.CoreOS.System.MacOS.ICocoaInterface.SendBool(IntPtr receiver, IntPtr selector, IntPtr intPtr1)
		{
			return send_bool(receiver, selector, intPtr1);
		}

		bool global::Core.CoreOS.System.MacOS.ICocoaInterface.SendBool(IntPtr receiver, IntPtr selector, int int1)
		{
			return send_bool(receiver, selector, int1);
		}

		void global::Core.CoreOS.System.MacOS.ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector)
		{
			send_void(receiver, selector);
		}

		void global::Core.CoreOS.System.MacOS.ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector, uint uint1)
		{
			send_void(receiver, selector, uint1);
		}

		void global::Core.CoreOS.System.MacOS.ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector, ulong ulong1)
		{
			send_void(receiver, selector, ulong1);
		}

		void global::Core.CoreOS.System.MacOS.ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector, IntPtr intPtr1)
		{
			send_void(receiver, selector, intPtr1);
		}
		void global::Core.CoreOS.System.MacOS.ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector, IntPtr intPtr1, int int1)
		{
			send_void(receiver, selector, intPtr1, int1);
		}
		void global::Core.CoreOS.System.MacOS.ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2)
		{
			send_void(receiver, selector, intPtr1, intPtr2);
		}

		void global::Core.CoreOS.System.MacOS.ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector, int int1)
		{
			send_void(receiver, selector, int1);
		}

		void global::Core.CoreOS.System.MacOS.ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector, bool bool1)
		{
			send_void(receiver, selector, bool1);
		}

		int global::Core.CoreOS.System.MacOS.ICocoaInterface.SendInt(IntPtr receiver, IntPtr selector)
		{
			return send_int(receiver, selector);
		}

		int global::Core.CoreOS.System.MacOS.ICocoaInterface.SendInt(IntPtr receiver, IntPtr selector, IntPtr intPtr1)
		{
			return send_int(receiver, selector, intPtr1);
		}

		uint global::Core.CoreOS.System.MacOS.ICocoaInterface.SendUint(IntPtr receiver, IntPtr selector)
		{
			return send_uint(receiver, selector);
		}

		ushort global::Core.CoreOS.System.MacOS.ICocoaInterface.SendUshort(IntPtr receiver, IntPtr selector)
		{
			return send_ushort(receiver, selector);
		}

		float global::Core.CoreOS.System.MacOS.ICocoaInterface.SendFloat(IntPtr receiver, IntPtr selector)
		{
			// IntPtr.Size of 4 means a 32-bit process, so it picks the fpret entry point; 64-bit
			// processes use plain objc_msgSend.
			if (IntPtr.Size == 4)
			{
				return send_float_i386(receiver, selector);
			}
			return send_float(receiver, selector);
		}

		[Flags]
		private enum CGBitmapFlags
		{
			/// <summary>
			/// CoreGraphics bitmap-info bits: 4 &lt;&lt; 12 is 16384 for 32-bit big-endian byte
			/// order, and 2 puts a premultiplied alpha last, so together they pass 16386.
			/// </summary>
			ByteOrder32Big = (4 << 12),
			/* for RGBA */
			PremultipliedLast = 2
		}

		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.ToNSString(string str)
		{
			return to_ns_string(str);
		}

		/// <summary>
		/// Sends UTF8String to the handle and copies the returned C string into a managed string.
		/// </summary>
		string global::Core.CoreOS.System.MacOS.ICocoaInterface.FromNSString(IntPtr handle)
		{
			return Marshal.PtrToStringAuto(send_int_ptr(handle, selUTF8String));
		}

		/// <summary>
		/// fileSystemRepresentation yields the URL's path as a C string, which is copied into a
		/// managed string.
		/// </summary>
		string global::Core.CoreOS.System.MacOS.ICocoaInterface.FilePathFromNSURL(IntPtr _handle)
		{
			return Marshal.PtrToStringAuto(send_int_ptr(_handle, selFileSystemRepresentation));
		}

		/// <summary>
		/// Builds an NSString from the path, then sends fileURLWithPath: to the NSURL class.
		/// </summary>
		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.FilePathToNSURL(string _filepath)
		{
			return send_int_ptr(get_class("NSURL"), get_selector("fileURLWithPath:"), to_ns_string(_filepath));
		}
		IntPtr global::Core.CoreOS.System.MacOS.ICocoaInterface.ToNSArray(IntPtr[] _array)
		{
			int count = _array.Length;
			// An unmanaged buffer of pointer-sized slots; for 3 objects on a 64-bit process that
			// is 24 bytes, with slot k at offset k * 8.
			IntPtr ptrArray = Marshal.AllocHGlobal(count * IntPtr.Size);
			IntPtr nsArray = IntPtr.Zero;

			try
			{
				for (int k = 0; k < count; k++)
				{
					Marshal.WriteIntPtr(ptrArray, (k * IntPtr.Size), _array[k]);
				}

				// arrayWithObjects:count: copies the pointers out of the C buffer into the new
				// array, which is why the buffer can be freed right after.
				nsArray = send_int_ptr(get_class("NSArray"), selArrayWithObjects, ptrArray, count);
			}
			finally
			{
				// Runs even if a send throws, so the unmanaged buffer is released on every path;
				// nsArray stays zero if the call did not complete.
				Marshal.FreeHGlobal(ptrArray);
			}

			return nsArray;
		}

		/// <summary>
		/// Reads the pasteboard image as an NSImage, draws it into a 4-bytes-per-pixel bitmap,
		/// reorders each pixel's bytes and returns width, height and pixel data; returns null when
		/// the pasteboard yields no image.
		/// </summary>
		public global::Core.CoreOS.System.SystemClipboardBitmapInfo GetImageFromClipboard ()
		{
			int width = 0;
			int height = 0;
			byte[] pixels = null;

			IntPtr pasteboard = send_int_ptr(get_class("NSPasteboard"), get_selector("generalPasteboard"));
			IntPtr handle = send_int_ptr(get_class("NSImage"), Alloc);

			// initWithPasteboard: returns zero when no image can be made from the pasteboard,
			// which the next check turns into a null result.
			IntPtr nsImage = send_int_ptr(handle, get_selector("initWithPasteboard:"), pasteboard);
			if (nsImage == IntPtr.Zero)
			{
				return null;
			}
			// The size comes from the first image representation in pixels, not points, so the
			// bitmap matches the image's pixel dimensions.
			IntPtr imageRep = send_int_ptr(send_int_ptr(handle, get_selector("representations")), get_selector("firstObject"));
			width = send_int(imageRep, get_selector("pixelsWide"));
			height = send_int(imageRep, get_selector("pixelsHigh"));
			// A rectangle at the origin covering the full pixel size, so the drawn image fills the
			// whole bitmap.
			var cgReference = new CGRect() { Height = (global::Core.CoreOS.System.MacOS.NSFloat)(float)height, Width = (global::Core.CoreOS.System.MacOS.NSFloat)(float)width, X = (global::Core.CoreOS.System.MacOS.NSFloat).0f, Y = (global::Core.CoreOS.System.MacOS.NSFloat).0f };

			// All-zero arguments ask for a CGImage without a proposed rect, context or hints.
			var cgImage = send_int_ptr(nsImage, get_selector("CGImageForProposedRect:context:hints:"), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

			int bitsPerPixel = CGImageGetBitsPerPixel(cgImage);
			int bitsPerComponent = CGImageGetBitsPerComponent(cgImage);

			// Fixed at 4 bytes per pixel; a 100 by 50 image gives 400 bytes per row and a
			// 20000-byte buffer.
			int bytesPerRow = 4 * width;

			pixels = new byte[bytesPerRow * height];

			IntPtr colorSpace = CGColorSpaceCreateDeviceRGB();

			CocoaImplementation.CGBitmapFlags bitmapflags = CocoaImplementation.CGBitmapFlags.ByteOrder32Big | CocoaImplementation.CGBitmapFlags.PremultipliedLast;

			// The context is created over the pixels array with 8 bits per component, the row
			// stride above, device RGB, and the flags giving big-endian byte order with
			// premultiplied alpha last.
			var context = CGBitmapContextCreate(pixels, width, height, 8, bytesPerRow, colorSpace, (int)bitmapflags);

			objc_CGContextDrawImage(context, ref cgReference, cgImage);

			byte[] bgraArray = new byte[bytesPerRow * height];
			// Rotates each 4-byte group left by one: bytes 10, 20, 30, 40 at offsets i to i+3
			// become 20, 30, 40, 10. Because bytesPerRow is 4 * width, the length is always a
			// multiple of 4 and i + 3 stays in range.
			for (int i = 0; i < pixels.Length; i += 4)
			{
				bgraArray[i] = pixels[i + 1];
				bgraArray[i + 1] = pixels[i + 2];
				bgraArray[i + 2] = pixels[i + 3];
				bgraArray[i + 3] = pixels[i + 0];
			}

			// The returned info takes its width, height and pixel data from this object rather
			// than from the local values.
			var img = new SolbeTec.Core.Utils.TelvoTia(width, height, bgraArray);

			return new global::Core.CoreOS.System.SystemClipboardBitmapInfo()
			{
				Width = img.Width,
				Height = img.Height,
				BgraData = img.GetPixelsUint(0)
			};
		}


		/// <summary>
		/// Replaces the pasteboard contents with the given NSImage.
		/// </summary>
		public void SetClipboardImage(IntPtr nsImage)
		{
			IntPtr pasteboard = send_int_ptr(get_class("NSPasteboard"), get_selector("generalPasteboard"));
			// clearContents runs first so the write below replaces, rather than adds to, what the
			// pasteboard already holds.
			send_void(pasteboard, get_selector("clearContents"));
			// writeObjects: takes an NSArray, so the single image is wrapped through ToNSArray;
			// the C# array only holds that one NSArray handle.
			IntPtr[] objectsArr = { ((global::Core.CoreOS.System.MacOS.ICocoaInterface)this).ToNSArray(new IntPtr[] { nsImage }) };
			send_void(pasteboard, get_selector("writeObjects:"), objectsArr[0]);
		}
		#endregion
	}
}
