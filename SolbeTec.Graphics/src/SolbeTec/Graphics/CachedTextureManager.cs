using System;
using Core.CoreOS.Graphics;
using Core.CoreOS.Library;
using Core.CoreOS.Library.CacheSystem;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{
	/// <summary>
	/// Images drawn straight from files (start page media, icons, previews): each file is decoded
	/// once on a worker thread into a GPU texture and kept in a cache while it is used.
	/// </summary>
	public static class CachedTextureManager
	{
		public enum DrawImageFromFileResult
		{
			/// <summary>The load has just been asked for.</summary>
			STARTED,
			/// <summary>The load is still running.</summary>
			UPLOADING,
			/// <summary>No file name was given.</summary>
			EMPTY_WITH_ERROR,
			/// <summary>The file is missing or could not be decoded.</summary>
			Missing,
			/// <summary>The image was drawn.</summary>
			Drawn,
		}

		private const double SuccessRetentionSeconds = 60.0;
		private const double FailureRetentionSeconds = 5.0;

		private static GMCache<string, CachedTexture, CacheTextureLineManager> sm_cache;

		internal static UserIdleTimeAction sm_idleTimeAction;

		internal static Action<string> sm_loadCompletedOk = _ => { };

		/// <summary>
		/// Sets up the cache; _loadCompletedOk is told the path of each image loaded. Expired
		/// images are let go when the user is idle, after a load has hinted at it.
		/// </summary>
		public static void Init(Action<string> _loadCompletedOk, double _retentionSeconds = SuccessRetentionSeconds)
		{
			sm_loadCompletedOk = _loadCompletedOk ?? (_ => { });
			sm_cache = new GMCache<string, CachedTexture, CacheTextureLineManager>(new CacheTextureLineManager(), _retentionSeconds, FailureRetentionSeconds);
			sm_idleTimeAction = UserIdleTimeActionManager.NewIdleAction(TickTheCachedTextureManager, 2000, 5000);
		}

		public static void TickTheCachedTextureManager()
		{
			sm_cache?.Tick();
		}

		public static bool RefreshIfNotPinned(string _imageFilePath, bool _loadIfNotPresent)
		{
			return sm_cache != null && sm_cache.RefreshIfNotPinned(_imageFilePath, _loadIfNotPresent);
		}

		public static void EjectIfNotPinned(string _imageFilePath)
		{
			sm_cache?.EjectIfNotPinned(_imageFilePath);
		}

		/// <summary>The image's size once it is loaded; null while loading or when it failed.</summary>
		public static (int, int)? TryGetDimensions(string _imageFilePath)
		{
			CachedTexture texture = sm_cache?.TryFetch(_imageFilePath)?.SuccessObject;
			if (texture == null)
			{
				return null;
			}
			return (texture.Width, texture.Height);
		}

		/// <summary>
		/// Draws the image into _area: stretched over it, or scaled to fit inside it keeping its
		/// aspect ratio and centred. Asks for the load the first time.
		/// </summary>
		public static DrawImageFromFileResult DrawImageFromFile(string _imageFilePath, rect _area, Scene.eImageStretchAndAlignment _stretchMode, RendererTextureFlags _filter, RendererTextureMode _mode, Colour _col = null)
		{
			if (string.IsNullOrEmpty(_imageFilePath) || sm_cache == null)
			{
				return DrawImageFromFileResult.EMPTY_WITH_ERROR;
			}
			GMResult<CachedTexture> result = sm_cache.TryFetch(_imageFilePath);
			if (result == null)
			{
				return DrawImageFromFileResult.STARTED;
			}
			CachedTexture texture = result.SuccessObject;
			if (texture == null)
			{
				return DrawImageFromFileResult.Missing;
			}
			float x = _area.x, y = _area.y, w = _area.w, h = _area.h;
			if ((_stretchMode & Scene.eImageStretchAndAlignment.CentrePreservingAspect) != 0 && texture.Width > 0 && texture.Height > 0)
			{
				float scale = Math.Min(w / texture.Width, h / texture.Height);
				x += (w - texture.Width * scale) * 0.5f;
				y += (h - texture.Height * scale) * 0.5f;
				w = texture.Width * scale;
				h = texture.Height * scale;
			}
			TexturedPrimitiveParameters parameters = new TexturedPrimitiveParameters(texture.GPUMutableTexture, _filter, _mode);
			Scene.DrawTexturedQuad(parameters, new point(x, y), (int)w, (int)h, _col);
			return DrawImageFromFileResult.Drawn;
		}
	}
}
