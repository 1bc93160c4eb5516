using SDL2;
using Core.CoreOS.System;
using System.Runtime.InteropServices;
using System;

namespace Core.CoreOS.Graphics
{
	public sealed class MouseCursor
	{
		/// <summary>
		/// 16x16 pixels at 4 bytes each gives 1024 zero bytes; the hotspot (0,0) lies inside the
		/// 16x16 bounds the constructor demands.
		/// </summary>
		public static readonly MouseCursor Empty = new MouseCursor(0, 0, 16, 16, new byte[16 * 16 * 4]);

		// SDL Interface Can Handle These
		public static readonly MouseCursor Default = new MouseCursor(SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_ARROW);
		public static readonly MouseCursor Wait = new MouseCursor(SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_WAIT);
		public static readonly MouseCursor IBeam = new MouseCursor(SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_IBEAM);
		public static readonly MouseCursor Hand = new MouseCursor(SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_HAND);
		public static readonly MouseCursor No = new MouseCursor(SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_NO);

		public nint NativeHandle { get; }

		public MouseCursor(SDL.SDL_SystemCursor systemCursor)
		{
			NativeHandle = SystemPlatformSDL2.CreateSystemCursor(systemCursor);
		}


		public MouseCursor(int hotx, int hoty, int width, int height, byte[] data)
		{
			// The hotspot must lie inside the image, so width or height of 0 or less always throws
			// here.
			if (hotx < 0 || hotx >= width || hoty < 0 || hoty >= height) {
				throw new ArgumentOutOfRangeException();
			}
			if (data == null) {
				throw new ArgumentNullException("data");
			}
			NativeHandle = Windowing.CreateCursor(data, width, height, hotx, hoty);
		}

		// Available on Win32
		private enum RawInputDeviceType : uint
		{
			MOUSE = 0,
			KEYBOARD = 1,
			HID = 2
		}
		[StructLayout(LayoutKind.Sequential)]
		private struct RAWINPUTDEVICELIST
		{
			public IntPtr hDevice;

			public RawInputDeviceType Type;
		}

		[DllImport("user32.dll", SetLastError = true)]
		[CLSCompliant(false)]
		private static extern uint GetRawInputDeviceList([In][Out] IntPtr RawInputDeviceList, [In][Out] ref uint NumDevices, uint Size);

		// Indirect access to the Win32 API pixie.. :?
		public static int ConnectedMouseDeviceCount()
		{
			// Should be there on any platform but restrict calls in Windows to machines that are definitely running it
			if (Platform.OSType == OSType.Windows) {
				// The first call passes a zero pointer with count 0 so the API only writes the
				// device count into deviceCount.
				var rid = (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICELIST));
				uint deviceCount = 0;
				IntPtr list = 0;
				GetRawInputDeviceList(list, ref deviceCount, rid);
				// Freeing the zero pointer from the sizing call does nothing.
				Marshal.FreeHGlobal(list);
				//Calculate the total length of a continuous chunk of RAWINPUTDEVICELIST structs
				IntPtr ptr = Marshal.AllocHGlobal((int)(deviceCount * rid));
				GetRawInputDeviceList(ptr, ref deviceCount, rid);
				long addr = ptr.ToInt64();
				int result = 0;
				for (var i = 0; i < deviceCount; i++) {
					// Each entry is read at base address plus i times the struct size, matching
					// the contiguous layout the API writes.
					RAWINPUTDEVICELIST device = (RAWINPUTDEVICELIST)Marshal.PtrToStructure(new IntPtr((long)(addr + rid * i)), typeof(RAWINPUTDEVICELIST));
					if (device.Type == RawInputDeviceType.MOUSE) {
						result += 1;
					}
				}
				Marshal.FreeHGlobal(ptr);
				return result;
			}
			// Unix etc is at least as accurate as windows, no point in pinvoking :L
			return 1;
		}
	}
}
