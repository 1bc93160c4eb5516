using System;
using System.Runtime.InteropServices;
using System.Threading;
using Core.CoreOS.System;
using SDL2;

namespace SolbeTec.Utils
{
	/// <summary>
	/// The operating system's clipboard. Text goes through SDL; images through GTK (the Linux
	/// desktop), handed over as 32-bit BGRA pixels.
	/// </summary>
	public static class SystemClipboard
	{
		// GTK keeps using the pixel buffer of the image on the clipboard, so it lives until the next image replaces it
		private static IntPtr ms_imagePixels = IntPtr.Zero;

		// #############################################################################################
		/// <summary>
		/// Puts _text on the clipboard; false when the system refused it.
		/// </summary>
		// #############################################################################################
		public static bool SetText(string _text)
		{
			string error = null;
			return SetText(_text, ref error);
		}

		// #############################################################################################
		/// <summary>
		/// Puts _text on the clipboard; on failure returns false with the system's reason in _error.
		/// </summary>
		// #############################################################################################
		public static bool SetText(string _text, ref string _error)
		{
			if (SDL.SDL_SetClipboardText(_text ?? string.Empty) != 0)
			{
				_error = SDL.SDL_GetError();
				return false;
			}
			return true;
		}

		// #############################################################################################
		/// <summary>
		/// The clipboard's text, or an empty string when it holds none.
		/// </summary>
		// #############################################################################################
		public static string GetText()
		{
			return SDL.SDL_HasClipboardText() == SDL.SDL_bool.SDL_TRUE ? SDL.SDL_GetClipboardText() ?? string.Empty : string.Empty;
		}

		// #############################################################################################
		/// <summary>
		/// Puts an image (BgraData, Width * Height) on the clipboard.
		/// </summary>
		// #############################################################################################
		public static void SetImage(SystemClipboardBitmapInfo _bitmapInfo)
		{
			if (_bitmapInfo?.BgraData == null || _bitmapInfo.Width <= 0 || _bitmapInfo.Height <= 0)
				return;

			// GdkPixbuf wants R, G, B, A bytes in that order
			int count = _bitmapInfo.Width * _bitmapInfo.Height;
			var rgba = new byte[count * 4];
			for (int i = 0; i < count; ++i)
			{
				uint bgra = _bitmapInfo.BgraData[i];
				rgba[i * 4 + 0] = (byte)(bgra >> 16);
				rgba[i * 4 + 1] = (byte)(bgra >> 8);
				rgba[i * 4 + 2] = (byte)bgra;
				rgba[i * 4 + 3] = (byte)(bgra >> 24);
			}

			IntPtr pixels = Marshal.AllocHGlobal(rgba.Length);
			Marshal.Copy(rgba, 0, pixels, rgba.Length);
			RunOnGtkThread(() =>
			{
				IntPtr pixbuf = Gtk.PixbufNewFromData(pixels, eGtkColorspace.RGB, true, 8, _bitmapInfo.Width, _bitmapInfo.Height, _bitmapInfo.Width * 4, IntPtr.Zero, IntPtr.Zero);
				IntPtr clipboard = Gtk.ClipboardGet(Gtk.GTK_SELECTION_CLIPBOARD);
				Gtk.ClipboardSetImage(clipboard, pixbuf);
				Gtk.ClipboardStore(clipboard);
				// the old image is off the clipboard now
				if (ms_imagePixels != IntPtr.Zero)
					Marshal.FreeHGlobal(ms_imagePixels);
				ms_imagePixels = pixels;
			});
		}

		// #############################################################################################
		/// <summary>
		/// The clipboard's image as BGRA pixels, or null when it holds none.
		/// </summary>
		// #############################################################################################
		public static SystemClipboardBitmapInfo GetImage()
		{
			SystemClipboardBitmapInfo result = null;
			using var received = new ManualResetEventSlim();
			Gtk.GtkClipboardImageReceivedFunc onImage = (_clipboard, _pixbuf, _data) =>
			{
				try
				{
					if (_pixbuf != IntPtr.Zero)
						result = FromPixbuf(_pixbuf);
				}
				finally
				{
					received.Set();
				}
			};
			RunOnGtkThread(() => Gtk.ClipboardRequestImage(Gtk.ClipboardGet(Gtk.GTK_SELECTION_CLIPBOARD), onImage, IntPtr.Zero));
			received.Wait(TimeSpan.FromSeconds(5));
			GC.KeepAlive(onImage);
			return result;
		}

		private static SystemClipboardBitmapInfo FromPixbuf(IntPtr _pixbuf)
		{
			int width = Gtk.PixbufGetWidth(_pixbuf);
			int height = Gtk.PixbufGetHeight(_pixbuf);
			var bytes = new byte[Gtk.PixbufGetByteLength(_pixbuf)];
			Marshal.Copy(Gtk.PixbufGetPixels(_pixbuf), bytes, 0, bytes.Length);

			// Rows may be padded; the pixel size follows from what is left of each row
			int rowStride = height > 0 ? bytes.Length / height : 0;
			int channels = width > 0 && rowStride >= width * 4 ? 4 : 3;
			var bgra = new uint[width * height];
			for (int y = 0; y < height; ++y)
			{
				for (int x = 0; x < width; ++x)
				{
					int i = y * rowStride + x * channels;
					uint a = channels == 4 ? bytes[i + 3] : 255u;
					bgra[y * width + x] = (a << 24) | ((uint)bytes[i] << 16) | ((uint)bytes[i + 1] << 8) | bytes[i + 2];
				}
			}
			return new SystemClipboardBitmapInfo { BgraData = bgra, Width = width, Height = height };
		}

		private static void RunOnGtkThread(Action _action)
		{
			Gtk.Initialize();
			Gtk.InvokeOnGtkThread(_action);
		}
	}
}
