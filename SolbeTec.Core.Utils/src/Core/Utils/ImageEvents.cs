using System;
using SolbeTec.Core.Utils;

namespace SolbeTec
{
	/// <summary>
	/// Raised by ImageRef.OnLoad when its pixels were loaded.
	/// </summary>
	public delegate void ImageLoadedHandler(ImageRef _image);
}

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Raised by ImageRef.OnLoadResult after every load or update: whether it worked, whether it
	/// was a forced reload or manual update, and the region changed (null for all of it).
	/// </summary>
	public delegate void ImageLoadResult(ImageRef _image, bool _success, bool _manualUpdate, irect _dirtyRect);
}

namespace SolbeTec.Resources
{
	/// <summary>
	/// Tells the IDE (through the action given at start-up) which image file finished loading.
	/// </summary>
	public static class ImageRefManager
	{
		private static Action<string> ms_onLoaded;

		public static void Init(Action<string> _onLoaded)
		{
			ms_onLoaded = _onLoaded;
		}

		public static void AsyncLoadCompletedAction(string _filename)
		{
			ms_onLoaded?.Invoke(_filename);
		}
	}
}
