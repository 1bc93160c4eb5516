using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Shares ImageRefs by file name: Load takes a reference (the first one starts the background
	/// read), ReleaseImage gives it back and drops the image when nobody holds it.
	/// </summary>
	public static class ImageManager
	{
		private static readonly Dictionary<string, ImageRef> ms_images = new Dictionary<string, ImageRef>(StringComparer.OrdinalIgnoreCase);
		private static readonly object ms_lock = new object();
		private static ImageRef ms_errorImage;
		private static ImageRef ms_loadingImage;

		/// <summary>
		/// Shown while an image is still loading: transparent.
		/// </summary>
		public static ImageRef LoadingImage => ms_loadingImage ??= new ImageRef(16, 16, new uint[16 * 16], true);

		/// <summary>
		/// Shown for an image that failed to load: a blank placeholder.
		/// </summary>
		public static ImageRef ErrorImage => ms_errorImage ??= new ImageRef(16, 16, Enumerable.Repeat(0xFFFF00FFu, 16 * 16).ToArray(), true);

		public static void Initialise()
		{
			_ = LoadingImage;
			_ = ErrorImage;
		}

		public static bool IsTextureSizeSupported(int _width, int _height) =>
			_width >= 0 && _height >= 0 && _width <= TelvoTia.MaxTextureSize && _height <= TelvoTia.MaxTextureSize;

		/// <summary>
		/// Logs and returns false for an image too large for a texture.
		/// </summary>
		public static bool VerifyTextureSizeSupported(int _width, int _height, string _name)
		{
			if (IsTextureSizeSupported(_width, _height))
				return true;
			Log.WriteLine(eLog.Critical, "Image {0} is {1}x{2}, larger than the supported {3}x{3}", _name ?? "(generated)", _width, _height, TelvoTia.MaxTextureSize);
			return false;
		}

		private static string Key(string _filename) => MacroExpansion.IsReady() ? MacroExpansion.Expand(_filename) : _filename;

		/// <summary>
		/// The shared image of the file, with one more reference taken.
		/// </summary>
		public static ImageRef Load(string _filename, bool _readOnly = false)
		{
			string key = Key(_filename);
			ImageRef image;
			lock (ms_lock)
			{
				if (!ms_images.TryGetValue(key, out image))
				{
					image = new ImageRef(key, _readOnly);
					ms_images[key] = image;
				}
			}
			image.IncRefCount();
			return image;
		}

		/// <summary>
		/// Loads the image and calls _onResult once its load finished (at once if it already has).
		/// </summary>
		public static ImageRef Load(string _filename, ImageLoadResult _onResult)
		{
			string key = Key(_filename);
			ImageRef image;
			bool created = false;
			lock (ms_lock)
			{
				if (!ms_images.TryGetValue(key, out image))
				{
					image = new ImageRef(key, false);
					ms_images[key] = image;
					created = true;
				}
			}
			if (!created && image.IsLoaded)
			{
				image.IncRefCount();
				_onResult?.Invoke(image, !image.LoadFailed, false, null);
				return image;
			}
			if (_onResult != null)
				image.OnLoadResult.DoOnce(_onResult);
			image.IncRefCount();
			return image;
		}

		public static ImageRef Find(string _filename)
		{
			lock (ms_lock)
				return ms_images.TryGetValue(Key(_filename), out ImageRef image) ? image : null;
		}

		public static void ReleaseImage(ImageRef _image)
		{
			if (_image == null)
				return;
			if (!_image.DecRefCount() && _image.filename != null)
			{
				lock (ms_lock)
				{
					if (ms_images.TryGetValue(_image.filename, out ImageRef held) && held == _image)
						ms_images.Remove(_image.filename);
				}
			}
		}

		/// <summary>
		/// Moves the image kept under the old file name to the new one.
		/// </summary>
		public static void Rename(string _oldFilename, string _newFilename)
		{
			lock (ms_lock)
			{
				string oldKey = Key(_oldFilename), newKey = Key(_newFilename);
				if (ms_images.TryGetValue(oldKey, out ImageRef image))
				{
					ms_images.Remove(oldKey);
					image.filename = newKey;
					ms_images[newKey] = image;
				}
			}
		}

		public static void ReloadAll()
		{
			List<ImageRef> images;
			lock (ms_lock)
				images = ms_images.Values.ToList();
			foreach (ImageRef image in images)
				image.Reload();
		}

		/// <summary>
		/// Counts of the images held, those under the path named apart.
		/// </summary>
		public static string GetDebugInfo(string _path)
		{
			lock (ms_lock)
			{
				int under = string.IsNullOrEmpty(_path) ? 0 : ms_images.Keys.Count(k => k.StartsWith(_path, StringComparison.OrdinalIgnoreCase));
				long pixels = ms_images.Values.Where(i => i.IsLoaded && i.width > 0).Sum(i => (long)i.width * i.height);
				var sb = new StringBuilder();
				sb.Append("Images: ").Append(ms_images.Count);
				sb.Append("\nProject images: ").Append(under);
				sb.Append("\nImage memory: ").Append(pixels * 4 / 1024).Append("KB");
				return sb.ToString();
			}
		}
	}

	/// <summary>
	/// A language pack that is missing a required tag.
	/// </summary>
	public class LanguageException : Exception
	{
		public LanguageException(string _message) : base(_message)
		{
		}
	}
}
