using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Core.CoreOS.FileAPI;
using StbImageSharp;
using StbImageWriteSharp;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// A decoded image: one or more frames of RGBA pixels (a pixel as uint is 0xAABBGGRR).
	/// Decoding of PNG, JPEG, BMP, GIF (every frame), TGA and PSD is handed to StbImageSharp, ICO
	/// to IcoImage; writing to StbImageWriteSharp.
	/// </summary>
	public class TelvoTia
	{
		/// <summary>
		/// The largest texture side the renderer takes.
		/// </summary>
		public const int MaxTextureSize = 16384;

		private static readonly string[] ms_extensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tga", ".psd", ".ico" };

		private readonly List<uint[]> m_frames = new List<uint[]>();

		public int Width { get; private set; }
		public int Height { get; private set; }
		public int FrameCount => m_frames.Count;
		public ImageFormat Format { get; private set; } = ImageFormat.PNG;

		/// <summary>
		/// Frames per second of an animated image (from its frame delay), else 0.
		/// </summary>
		public float PlaybackSpeed { get; private set; }

		public bool HasAlpha => m_frames.Any(f => f.Any(p => (p >> 24) != 0xFF));

		public TelvoTia(int _width, int _height)
			: this(_width, _height, new uint[_width * _height])
		{
		}

		public TelvoTia(int _width, int _height, uint[] _pixels)
		{
			Width = _width;
			Height = _height;
			m_frames.Add(_pixels);
		}

		/// <summary>
		/// From RGBA bytes (copied).
		/// </summary>
		public TelvoTia(int _width, int _height, byte[] _rgba)
			: this(_width, _height, TelvoTiaUtils.ByteToUintArray(_width, _height, _rgba))
		{
		}

		private TelvoTia()
		{
		}

		public static string GetExtensionFilter() => string.Join(";", ms_extensions.Select(e => "*" + e));

		public static bool IsSupportedExtension(string _extension) =>
			_extension != null && ms_extensions.Contains(_extension.StartsWith(".") ? _extension.ToLowerInvariant() : "." + _extension.ToLowerInvariant());

		public static bool HasSupportedExtension(string _filename) => IsSupportedExtension(Path.GetExtension(_filename ?? ""));

		public static ImageFormat GetImageFormat(string _filenameOrExtension)
		{
			string ext = Path.GetExtension(_filenameOrExtension ?? "");
			if (string.IsNullOrEmpty(ext)) ext = "." + _filenameOrExtension;
			switch (ext.ToLowerInvariant())
			{
				case ".png": return ImageFormat.PNG;
				case ".jpg":
				case ".jpeg": return ImageFormat.JPG;
				case ".bmp": return ImageFormat.BMP;
				case ".gif": return ImageFormat.GIF;
				case ".ico": return ImageFormat.ICO;
				default: return ImageFormat.NONE;
			}
		}

		public static bool IsImageSizeSupported(TelvoTia _image) =>
			_image != null && _image.Width > 0 && _image.Height > 0 && _image.Width <= MaxTextureSize && _image.Height <= MaxTextureSize;

		/// <summary>
		/// The largest width and height among the images.
		/// </summary>
		public static void GetDimensions(IEnumerable<TelvoTia> _images, out int _width, out int _height)
		{
			_width = 0;
			_height = 0;
			foreach (TelvoTia image in _images)
			{
				_width = Math.Max(_width, image.Width);
				_height = Math.Max(_height, image.Height);
			}
		}

		/// <summary>
		/// Reads the image file; null when it cannot be read or decoded.
		/// </summary>
		public static TelvoTia FromFilename(string _filename)
		{
			try
			{
				// options name their images by macro (${options_dir}/...), as the file system reads them
				using (FileStream stream = File.OpenRead(MacroExpansion.Expand(_filename)))
					return FromStream(stream, _filename);
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Developer, "TelvoTia: cannot read image {0}: {1}", _filename, e.Message);
				return null;
			}
		}

		/// <summary>
		/// The images of the files that could be read, in order.
		/// </summary>
		public static List<TelvoTia> GetImages(IReadOnlyList<string> _filenames) =>
			_filenames.Select(FromFilename).Where(i => i != null).ToList();

		/// <summary>
		/// Decodes the stream (from its current position); the name only tells ICO apart.
		/// Throws on data that is not an image.
		/// </summary>
		public static TelvoTia FromStream(Stream _stream, string _filename = "")
		{
			byte[] data;
			using (var ms = new MemoryStream())
			{
				_stream.CopyTo(ms);
				data = ms.ToArray();
			}

			bool isIco = data.Length >= 6 && data[0] == 0 && data[1] == 0 && data[2] == 1 && data[3] == 0;
			if (isIco || GetImageFormat(_filename) == ImageFormat.ICO)
				return FromIco(data);

			var result = new TelvoTia();
			if (data.Length >= 6 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F')
			{
				int totalDelay = 0;
				using (var ms = new MemoryStream(data))
				{
					foreach (AnimatedFrameResult frame in ImageResult.AnimatedGifFramesFromStream(ms, StbImageSharp.ColorComponents.RedGreenBlueAlpha))
					{
						result.Width = frame.Width;
						result.Height = frame.Height;
						result.m_frames.Add(TelvoTiaUtils.ByteToUintArray(frame.Width, frame.Height, (byte[])frame.Data.Clone()));
						totalDelay += frame.DelayInMs;
					}
				}
				result.Format = ImageFormat.GIF;
				if (result.FrameCount > 1 && totalDelay > 0)
					result.PlaybackSpeed = 1000.0f * result.FrameCount / totalDelay;
				if (result.FrameCount > 0)
					return result;
			}

			ImageResult image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
			result.Width = image.Width;
			result.Height = image.Height;
			result.m_frames.Add(TelvoTiaUtils.ByteToUintArray(image.Width, image.Height, image.Data));
			result.Format = GetImageFormat(_filename) == ImageFormat.NONE ? ImageFormat.PNG : GetImageFormat(_filename);
			return result;
		}

		/// <summary>
		/// The largest entry of an icon file.
		/// </summary>
		private static TelvoTia FromIco(byte[] _data)
		{
			using (var ms = new MemoryStream(_data))
			{
				ms.Position = 4;
				int count = ms.ReadByte() | (ms.ReadByte() << 8);
				var entries = new List<IcoImage>();
				for (int i = 0; i < count; i++)
					entries.Add(new IcoImage(ms));
				IcoImage best = entries.OrderByDescending(e => e.Width * e.Height).First();
				best.ReadPixelData(ms);
				var result = new TelvoTia(best.Width, best.Height, best.Pixels);
				result.Format = ImageFormat.ICO;
				return result;
			}
		}

		/// <summary>
		/// The frame rectangles of a strip of the given size, left to right then top to bottom;
		/// frames that fall outside the image are left out.
		/// </summary>
		public static List<irect> GetStripFrameRects(StripImportParams _params, int _imageWidth, int _imageHeight)
		{
			var rects = new List<irect>();
			int perRow = Math.Max(1, _params.FramesPerRow);
			for (int i = 0; i < _params.NumFrames; i++)
			{
				int col = i % perRow, row = i / perRow;
				int x = _params.PixelOffsetX + (_params.CellOffsetX + col) * (_params.FrameWidth + _params.SeparationX);
				int y = _params.PixelOffsetY + (_params.CellOffsetY + row) * (_params.FrameHeight + _params.SeparationY);
				if (_params.FrameWidth <= 0 || _params.FrameHeight <= 0 || x < 0 || y < 0 || x + _params.FrameWidth > _imageWidth || y + _params.FrameHeight > _imageHeight)
					continue;
				rects.Add(new irect(x, y, _params.FrameWidth, _params.FrameHeight));
			}
			return rects;
		}

		/// <summary>
		/// The frames cut out of the image's first frame.
		/// </summary>
		public static IReadOnlyList<TelvoTia> GetStripFrames(TelvoTia _image, StripImportParams _params)
		{
			var frames = new List<TelvoTia>();
			uint[] src = _image.GetPixelsUint(0);
			foreach (irect r in GetStripFrameRects(_params, _image.Width, _image.Height))
			{
				uint[] pixels = new uint[r.w * r.h];
				for (int y = 0; y < r.h; y++)
					Array.Copy(src, (r.y + y) * _image.Width + r.x, pixels, y * r.w, r.w);
				frames.Add(new TelvoTia(r.w, r.h, pixels));
			}
			return frames;
		}

		public uint[] GetPixelsUint(int _frame = 0) => m_frames[_frame];

		/// <summary>
		/// The frame's pixels as RGBA bytes (a copy).
		/// </summary>
		public byte[] GetPixelsByte(int _frame = 0)
		{
			uint[] pixels = m_frames[_frame];
			byte[] bytes = new byte[pixels.Length * 4];
			Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
			return bytes;
		}

		/// <summary>
		/// A copy scaled to the size (nearest neighbour), first frame only.
		/// </summary>
		public TelvoTia GetResizedImage(int _width, int _height)
		{
			return new TelvoTia(_width, _height, TelvoTiaUtils.ResizeImage(_width, _height, Width, Height, m_frames[0]));
		}

		/// <summary>
		/// The first frame written in the format (PNG for the PNG kinds, ICO with a PNG inside).
		/// </summary>
		public byte[] GetBinaryFile(ImageFormat _format = ImageFormat.PNG)
		{
			byte[] rgba = GetPixelsByte(0);
			using (var ms = new MemoryStream())
			{
				var writer = new ImageWriter();
				switch (_format)
				{
					case ImageFormat.PNG_NoAlpha:
						writer.WritePng(ToRgb(rgba), Width, Height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms);
						break;
					case ImageFormat.BMP:
						writer.WriteBmp(rgba, Width, Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
						break;
					case ImageFormat.JPG:
						writer.WriteJpg(ToRgb(rgba), Width, Height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, 90);
						break;
					case ImageFormat.ICO:
						return WrapPngInIco(GetBinaryFile(ImageFormat.PNG));
					default:
						writer.WritePng(rgba, Width, Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
						break;
				}
				return ms.ToArray();
			}
		}

		public void GetBinaryFileAsync(ImageFormat _format, TelvoTiaUtils.ConvertImageResult _result)
		{
			TelvoTiaUtils.ConvertImageAsync(this, _format, _result);
		}

		/// <summary>
		/// RGBA pixels (uint 0xAABBGGRR) written as a PNG file.
		/// </summary>
		public static byte[] GetBinaryPNG(uint _width, uint _height, uint[] _pixels) =>
			new TelvoTia((int)_width, (int)_height, _pixels).GetBinaryFile(ImageFormat.PNG);

		private byte[] WrapPngInIco(byte[] _png)
		{
			using (var ms = new MemoryStream())
			using (var w = new BinaryWriter(ms))
			{
				w.Write((ushort)0);
				w.Write((ushort)1);
				w.Write((ushort)1);
				w.Write((byte)(Width >= 256 ? 0 : Width));
				w.Write((byte)(Height >= 256 ? 0 : Height));
				w.Write((byte)0);
				w.Write((byte)0);
				w.Write((ushort)1);
				w.Write((ushort)32);
				w.Write((uint)_png.Length);
				w.Write((uint)22);
				w.Write(_png);
				return ms.ToArray();
			}
		}

		private static byte[] ToRgb(byte[] _rgba)
		{
			byte[] rgb = new byte[_rgba.Length / 4 * 3];
			for (int i = 0, j = 0; i < _rgba.Length; i += 4, j += 3)
			{
				rgb[j] = _rgba[i];
				rgb[j + 1] = _rgba[i + 1];
				rgb[j + 2] = _rgba[i + 2];
			}
			return rgb;
		}
	}
}
