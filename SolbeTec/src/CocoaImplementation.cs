/*
 * Wraps the Objective-C runtime and a few CoreGraphics functions behind ICocoaInterface, so
 * callers can message Cocoa objects from C#. Each objc_msgSend declaration fixes one shape of
 * arguments and return value, and the interface methods forward to them unchanged. Helpers build
 * NSString, NSURL and NSArray handles on top of those calls, and some selector handles are looked
 * up once per instance in field initializers. Reading the clipboard wraps the general pasteboard's
 * contents in an NSImage, draws it through a bitmap context over a byte buffer and reorders each
 * pixel. Writing clears the pasteboard, then puts an array holding one image on it.
 */
using System;
using System.Runtime.InteropServices;
using SolbeTec;
using Core.CoreOS.System;
using Core.CoreOS.System.MacOS;

namespace SolbeTec
{
	/// <summary>
	/// Interface members are implemented explicitly, so they can be reached only through an
	/// ICocoaInterface reference; the public clipboard and extern members can be reached on the
	/// class itself.
	/// </summary>
	public class CocoaImplementation : ICocoaInterface
	{
		/// <summary>
		/// Absolute macOS library paths used by the DllImport attributes below.
		/// </summary>
		internal const string LibObjC = "/usr/lib/libobjc.dylib";
		internal const string Foundation = "/System/Library/Frameworks/Foundation.framework/Versions/C/Resources/BridgeSupport/Foundation.dylib";
		internal const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
		internal const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
		internal const string CoreGraphicsBridge = "/System/Library/Frameworks/CoreGraphics.framework/Versions/A/Resources/BridgeSupport/CoreGraphics.dylib";

		/// <summary>
		/// sel_registerName returns the selector handle for a name and registers it if it is new,
		/// so the same name always yields the same handle.
		/// </summary>
		[DllImport(LibObjC, EntryPoint="sel_registerName")]
		private static extern IntPtr get_selector(string name);
		[DllImport(LibObjC, EntryPoint="objc_getClass")]
		private static extern IntPtr get_class(string name);
		
		
		[DllImport(CoreGraphics, EntryPoint="CGImageGetBitsPerPixel")]
		private static extern int CGImageGetBitsPerPixel (nint cgImageRef);
		[DllImport(CoreGraphics, EntryPoint="CGImageGetBitsPerComponent")]
		private static extern int CGImageGetBitsPerComponent (nint cgImageRef);
		[DllImport(CoreGraphics, EntryPoint="CGColorSpaceCreateDeviceRGB")]
		private static extern nint CGColorSpaceCreateDeviceRGB ();
		[DllImport(CoreGraphics, EntryPoint="CGBitmapContextCreate")]
		private static extern nint CGBitmapContextCreate (byte[] data, int width, int height, int bitsPerComponent, int bytesPerRow, nint colourSpace, int flags);
		
		/// <summary>
		/// Passing the rectangle by ref hands the native side a pointer to the CGRect rather than
		/// the struct by value.
		/// </summary>
		[DllImport(CoreGraphics, EntryPoint="CGContextDrawImage", CallingConvention = CallingConvention.Cdecl)]
		public static extern void CGContextDrawImage(nint context, ref CGRect rect, nint image);
		
		
		/// <summary>
		/// objc_msgSend must be called with the exact C signature of the target method, so each
		/// overload below fixes one combination of argument and return types. An overload whose
		/// types differ from the selector's signature passes arguments in the wrong registers or
		/// stack slots.
		/// </summary>
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern IntPtr send_int_ptr(IntPtr receiver, IntPtr selector);
		/// <summary>
		/// The CGRect goes by value ahead of the two pointer arguments.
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
		
		[DllImport(LibObjC, EntryPoint="objc_msgSend")]
		private static extern bool send_bool(IntPtr receiver, IntPtr selector);
		[DllImport(LibObjC, EntryPoint="objc_msgSend")]
		private static extern bool send_bool(IntPtr receiver, IntPtr selector, IntPtr intPtr1);
		[DllImport(LibObjC, EntryPoint="objc_msgSend")]
		public static extern bool send_bool(IntPtr receiver, IntPtr selector, int int1);

		
		[DllImport(LibObjC, EntryPoint="objc_msgSend")]
		private static extern void send_void(IntPtr receiver, IntPtr selector);
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern void send_void(IntPtr receiver, IntPtr selector, uint uint1);
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern void send_void(IntPtr receiver, IntPtr selector, ulong ulong1);
		[DllImport(LibObjC, EntryPoint="objc_msgSend")]
		private static extern void send_void(IntPtr receiver, IntPtr selector, IntPtr intPtr1);
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern void send_void(IntPtr receiver, IntPtr selector, IntPtr intPtr1, int int1);
		[DllImport(LibObjC, EntryPoint = "objc_msgSend")]
		private static extern void send_void(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2);
		[DllImport(LibObjC, EntryPoint="objc_msgSend")]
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
		private static extern unsafe ushort send_ushort(IntPtr receiver, IntPtr selector);
		
		/// <summary>
		/// On 32-bit x86 a float result comes back on the FPU stack and needs the _fpret entry
		/// point; SendFloat chooses between this one and the plain objc_msgSend.
		/// </summary>
		[DllImport (LibObjC, EntryPoint = "objc_msgSend_fpret")]
		private static extern float send_float_i386 (IntPtr receiver, IntPtr selector);
		[DllImport (LibObjC, EntryPoint = "objc_msgSend")]
		private static extern float send_float (IntPtr receiver, IntPtr selector);
		
		IntPtr ICocoaInterface.GetSelector(string name)
		{
			return get_selector(name);
		}

		IntPtr ICocoaInterface.GetClass(string name)
		{
			IntPtr p = get_class(name);
			// objc_getClass gives nil when no class by that name is registered, and that case
			// becomes an exception here; the helpers in this class call get_class directly and do
			// not go through this check.
			if (p == IntPtr.Zero)
			{
				throw new ArgumentException("Unknown class: " + name);
			}
			return p;
		}

		
		int ICocoaInterface.CGImageGetBitsPerPixel(nint cgImageRef)
		{
			return CGImageGetBitsPerPixel(cgImageRef);
		}

		
		int ICocoaInterface.CGImageGetBitsPerComponent(nint cgImageRef)
		{
			return CGImageGetBitsPerComponent(cgImageRef);
		}

		
		nint ICocoaInterface.CGColorSpaceCreateDeviceRGB()
		{
			return CGColorSpaceCreateDeviceRGB();
		}

		
		nint ICocoaInterface.CGBitmapContextCreate(byte[] data, int width, int height, int bitsPerComponent, int bytesPerRow, nint colourSpace, int flags)
		{
			return CGBitmapContextCreate(data, width, height, bitsPerComponent, bytesPerRow, colourSpace, flags);
		}


		nint ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector)
		{
			return send_int_ptr(receiver, selector);
		}
		
		nint ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, int int1)
		{
			return send_int_ptr(receiver, selector, int1);
		}
		
		nint ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, ulong ulong1)
		{
			return send_int_ptr(receiver, selector, ulong1);
		}
		
		nint ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, nint intPtr1)
		{
			return send_int_ptr(receiver, selector, intPtr1);
		}
		
		nint ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, nint intPtr1, int int1)
		{
			return send_int_ptr(receiver, selector, intPtr1, int1);
		}

		
		nint ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, nint intPtr1, nint intPtr2)
		{
			return send_int_ptr(receiver, selector, intPtr1, intPtr2);
		}

		
		nint ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, nint intPtr1, nint intPtr2, nint intPtr3)
		{
			return send_int_ptr(receiver, selector, intPtr1, intPtr2, intPtr3);
		}

		
		nint ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, nint intPtr1, nint intPtr2, nint intPtr3, nint intPtr4, nint intPtr5)
		{
			return send_int_ptr(receiver, selector, intPtr1, intPtr2, intPtr3, intPtr4, intPtr5);
		}

		nint ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, bool p1)
		{
			return send_int_ptr(receiver, selector, p1);
		}

		
		nint ICocoaInterface.SendIntPtr(IntPtr receiver, IntPtr selector, uint uint1, nint intPtr1, nint intPtr2, bool bool1)
		{
			return send_int_ptr(receiver, selector, uint1, intPtr1, intPtr2, bool1);
		}

		
		bool ICocoaInterface.SendBool(IntPtr receiver, IntPtr selector)
		{
			return send_bool(receiver, selector);
		}

		
		bool ICocoaInterface.SendBool(IntPtr receiver, IntPtr selector, nint intPtr1)
		{
			return send_bool(receiver, selector, intPtr1);
		}

		
		bool ICocoaInterface.SendBool(IntPtr receiver, IntPtr selector, int int1)
		{
			return send_bool(receiver, selector, int1);
		}


		void ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector)
		{
			send_void(receiver, selector);
		}
		
		void ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector, uint uint1)
		{
			send_void(receiver, selector, uint1);
		}
		
		void ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector, ulong ulong1)
		{
			send_void(receiver, selector, ulong1);
		}
		
		void ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector, nint intPtr1)
		{
			send_void(receiver, selector, intPtr1);
		}
		
		void ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector, nint intPtr1, int int1)
		{
			send_void(receiver, selector, intPtr1, int1);
		}
		
		void ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector, nint intPtr1, nint intPtr2)
		{
			send_void(receiver, selector, intPtr1, intPtr2);
		}
		
		void ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector, int int1)
		{
			send_void(receiver, selector, int1);
		}
		
		void ICocoaInterface.SendVoid(IntPtr receiver, IntPtr selector, bool bool1)
		{
			send_void(receiver, selector, bool1);
		}
		
		int ICocoaInterface.SendInt(IntPtr receiver, IntPtr selector)
		{
			return send_int(receiver, selector);
		}
		
		int ICocoaInterface.SendInt(IntPtr receiver, IntPtr selector, nint intPtr1)
		{
			return send_int(receiver, selector, intPtr1);
		}

		uint ICocoaInterface.SendUint(IntPtr receiver, IntPtr selector)
		{
			return send_uint(receiver, selector);
		}
		

		unsafe ushort ICocoaInterface.SendUshort(IntPtr receiver, IntPtr selector)
		{
			return send_ushort(receiver, selector);
		}
		
		float ICocoaInterface.SendFloat(IntPtr receiver, IntPtr selector)
		{
			// An IntPtr.Size of 4 means a 32-bit process, and that is the only case routed to
			// objc_msgSend_fpret.
			if (IntPtr.Size == 4)
				return send_float_i386(receiver, selector);
			else
				return send_float(receiver, selector);
		}

		/// <summary>
		/// The values match CoreGraphics bitmap info: 4 &lt;&lt; 12 is 16384 for 32-bit big-endian
		/// byte order, and 2 is premultiplied alpha in the last byte, so the OR used below is
		/// 16386.
		/// </summary>
		[Flags]
		private enum CGBitmapFlags
		{
			ByteOrder32Big = 4 << 12,
			PremultipliedLast = 2 << 0,
		}
		

		/// <summary>
		/// Builds a new NSString by sending alloc and then initWithCharacters:length:, reading the
		/// string's UTF-16 code units directly; a null input gives a null handle without any
		/// message being sent.
		/// </summary>
		unsafe private IntPtr to_ns_string(string str)
		{
			if (str == null)
			{
				return IntPtr.Zero;
			}

			// fixed pins the managed string so the GC cannot move its characters while the native
			// call reads them; the length passed counts UTF-16 units, e.g. 5 for "hello".
			fixed (char *ptr = str)
			{
				return send_int_ptr(send_int_ptr(get_class("NSString"), Alloc), get_selector("initWithCharacters:length:"), (IntPtr)ptr, str.Length);
			}
		}

		nint ICocoaInterface.ToNSString(string str)
		{
			return to_ns_string(str);
		}
		
		/// <summary>
		/// UTF8String yields a C string pointer, and on non-Windows platforms PtrToStringAuto reads
		/// it as UTF-8 up to the terminating zero.
		/// </summary>
		string ICocoaInterface.FromNSString(nint handle)
		{
			return Marshal.PtrToStringAuto(send_int_ptr(handle, selUTF8String));
		}

		/// <summary>
		/// fileSystemRepresentation yields the URL's path as a C string, which is decoded the same
		/// way as in FromNSString.
		/// </summary>
		string ICocoaInterface.FilePathFromNSURL(nint _handle)
		{
			return Marshal.PtrToStringAuto(send_int_ptr(_handle, selFileSystemRepresentation));
		}

		nint ICocoaInterface.FilePathToNSURL(string _filepath)
		{
			// fileURLWithPath: treats the text as a file path and gives a file URL, so characters
			// such as spaces are escaped as needed.
			return send_int_ptr(get_class("NSURL"), get_selector("fileURLWithPath:"), to_ns_string(_filepath));
		}

		/// <summary>
		/// Copies the handles into an unmanaged buffer laid out as a C array of pointers, then
		/// builds the NSArray from that buffer and the count; e.g. three handles in a 64-bit
		/// process take 24 bytes, with the second one at offset 8.
		/// </summary>
		nint ICocoaInterface.ToNSArray(nint[] _array)
		{
			int count = _array.Length;
			nint array = Marshal.AllocHGlobal(count * IntPtr.Size);
			nint result = IntPtr.Zero;

			try
			{
				for (int i = 0; i < count; i++)
				{
					Marshal.WriteIntPtr(array, i * IntPtr.Size, _array[i]);
				}

				result = send_int_ptr(get_class("NSArray"), selArrayWithObjects, array, count);
			}
			finally
			{
				// The buffer is released in finally so it is freed even when the message send
				// throws.
				Marshal.FreeHGlobal(array);
			}
			return result;
		}

		/// <summary>
		/// Resolved once when an instance is constructed and reused by the methods above instead of
		/// looking the selector up on every call.
		/// </summary>
		private readonly IntPtr selUTF8String = get_selector("UTF8String");
		private readonly IntPtr selFileSystemRepresentation = get_selector("fileSystemRepresentation");
		private readonly IntPtr selURLWithString = get_selector("URLWithString:");
		private readonly IntPtr selArrayWithObjects = get_selector("arrayWithObjects:count:");

		private readonly IntPtr Alloc = get_selector("alloc");



		[DllImport("./Mac/objcWrapper", EntryPoint="objc_CGContextDrawImage")]
		public static extern void objc_CGContextDrawImage(nint cgContextRef, ref CGRect rect, nint cgImage);

		/// <summary>
		/// Width and height come from the first image representation's pixel counts, so the image
		/// is read at its full pixel size and not at its point size.
		/// </summary>
		public SystemClipboardBitmapInfo? GetImageFromClipboard()
		{
			int width = 0,
				height = 0;
			byte[]? data = null;
			
			nint _pasteboard = send_int_ptr(get_class("NSPasteboard"), get_selector("generalPasteboard"));
			nint _nsimage = send_int_ptr(get_class("NSImage"), Alloc);
			// initWithPasteboard: gives nil when no image can be read from the pasteboard, which
			// is the only case that returns null before any drawing.
			nint _image = send_int_ptr(_nsimage, get_selector("initWithPasteboard:"), _pasteboard);

			if (_image == IntPtr.Zero)
				return null;

			
			nint _pasteboardRepr = send_int_ptr(send_int_ptr(_nsimage, get_selector("representations")), get_selector("firstObject"));
			width  = send_int(_pasteboardRepr, get_selector("pixelsWide"));
			height = send_int(_pasteboardRepr, get_selector("pixelsHigh"));

			CGRect imageRect = new CGRect()
			{
				X = 0,
				Y = 0,
				Width = width,
				Height = height
			};
			
			// Null rect, context and hints ask the NSImage for a CGImage at its default size.
			nint _cgimage = send_int_ptr(_image, get_selector("CGImageForProposedRect:context:hints:"), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
			int bitsPerPixel = CGImageGetBitsPerPixel(_cgimage);
			int bitsPerComponent = CGImageGetBitsPerComponent(_cgimage);
			// The context always uses 4 bytes per pixel with no row padding, whatever the source
			// format; for example width 100 gives 400 bytes per row.
			int bytesPerRow = 4 * width;
			// For a 100 by 50 image this is 400 bytes per row times 50 rows, or 20000 bytes.
			data = new byte[bytesPerRow * height];

			nint colourSpace = CGColorSpaceCreateDeviceRGB();
			CGBitmapFlags flags = CGBitmapFlags.ByteOrder32Big | CGBitmapFlags.PremultipliedLast;
			// The context is created over data with device RGB, 8 bits per component, the row size
			// above and the flags value 16386.
			nint cgcontext = CGBitmapContextCreate(data, width, height, 8, bytesPerRow, colourSpace, (int)flags);

			// The rectangle spans the full pixel width and height, so the image is drawn over the
			// whole context.
			objc_CGContextDrawImage(cgcontext, ref imageRect, _cgimage);
			
			// convert ARGB (expected from Draw.dll) to RGBA
			byte[] dataCopy = new byte[bytesPerRow * height];
			// Each pass handles one 4-byte pixel, so bytes [a, b, c, d] become [b, c, d, a];
			// stepping by 4 always lands on the start of a pixel because the length is 4 times
			// width times height.
			for (int i = 0; i < data.Length; i += 4)
			{
				dataCopy[i    ] = data[i + 1]; // R
				dataCopy[i + 1] = data[i + 2]; // G
				dataCopy[i + 2] = data[i + 3]; // B
				dataCopy[i + 3] = data[i    ]; // A
			}

			// The reordered buffer is handed to TelvoTia, whose pixels fill BgraData below.
			var image = new SolbeTec.Core.Utils.TelvoTia(width, height, dataCopy);

			// Width and height are read back from the image object, and the pixel data is whatever
			// GetPixelsUint(0) returns.
			return new SystemClipboardBitmapInfo()
			{
				Width    = image.Width,
				Height   = image.Height,
				BgraData = image.GetPixelsUint(0)
			};
		}

		/// <summary>
		/// Replaces the general pasteboard's contents with the single given image handle.
		/// </summary>
		public void SetClipboardImage(nint nsImage)
		{
			nint _pasteboard = send_int_ptr(get_class("NSPasteboard"), get_selector("generalPasteboard"));
			
			// clearContents comes before writeObjects:, because the pasteboard takes new objects
			// only after it has been cleared.
			send_void(_pasteboard, get_selector("clearContents"));
			
			// The cast is needed because ToNSArray is an explicit interface implementation and
			// cannot be called through this directly.
			nint objectsArray = ((ICocoaInterface)this).ToNSArray(new []{ nsImage });
			
			send_void(_pasteboard, get_selector("writeObjects:"), objectsArray);
		}

		
		
	}
}
