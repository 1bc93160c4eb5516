/*
 * Loads image files into GPU textures for a string-keyed cache, handling load, registration and
 * ejection callbacks. CachedTexture pairs the decoded pixel array with the GPU texture holding a
 * copy of it. FetchAsyncThen does its work on a background task and reports a success or failure
 * result only through the supplied callback. NotifyRegistered reports successful loads to
 * CachedTextureManager. VetoEject pins textures under the expanded skin path, and Eject performs
 * no cleanup.
 */
using Core.CoreOS.Graphics;
using Core.CoreOS.Library;
using Core.CoreOS.Library.CacheSystem;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace SolbeTec.Graphics
{
    internal class CachedTexture
    {
        public readonly uint[]                 Pixels;
        public readonly GPUMutableTexture GPUMutableTexture;

        /// <summary>
        /// Size is read from the GPU texture rather than stored separately.
        /// </summary>
        public int Width  => GPUMutableTexture.Width;
        public int Height => GPUMutableTexture.Height;

        public CachedTexture(int width, int height, uint[] pixels, GPUMutableTexture gPUMutableTexture)
        {
            this.Pixels             = pixels;
            this.GPUMutableTexture  = gPUMutableTexture;
        }
    }

    internal class CacheTextureLineManager : IGMCacheHandler<string, CachedTexture>
    {
        public void FetchAsyncThen(string imageFilePath, Action<GMResult<CachedTexture>> continuationOnceLoadedOrFailed)
        {
            // This catch sees only exceptions raised while scheduling the task; errors inside the
            // body surface through the ContinueWith below.
            try
            {
                // The task is discarded, so the caller waits only on the callback.
                _ = Task.Factory.StartNew(() =>
                {
                    if (!FileIO.CheckFileExists(imageFilePath))
                    {
                        string failMsg = string.Format("CachedTextureManager: Image file not found: {0}", imageFilePath);
                        continuationOnceLoadedOrFailed(GMResult.Failed<CachedTexture>(failMsg));
                        return;
                    }

                    TelvoTia image = TelvoTia.FromFilename(imageFilePath);
                    if (image == null)
                    {
                        string failMsg = string.Format("CachedTextureManager: Load failed for image file {0}", imageFilePath);
                        continuationOnceLoadedOrFailed(GMResult.Failed<CachedTexture>(failMsg));
                        return;
                    }

                    // The texture is sized to the decoded image and created on the current
                    // window's renderer.
                    GPUMutableTexture newTexture = GPUMutableTexture.CreateTexture(DesktopManager.Current.WindowDetails.Renderer, image.Width, image.Height, 1);
                    CachedTexture cachedTexture = new CachedTexture(image.Width, image.Height, image.GetPixelsUint(0), newTexture);
                    // Uploads the full width-by-height region of the decoded pixels into the new
                    // texture.
                    newTexture.SetTextureData2D(0, 0, cachedTexture.Width, cachedTexture.Height, 0, cachedTexture.Pixels);
                    continuationOnceLoadedOrFailed(GMResult.Success<CachedTexture>(cachedTexture));

                }).ContinueWith(x =>
                {
                    // Any exception thrown in the task body faults the task and is turned into a
                    // failed result here.
                    if (x.IsFaulted)
                    {
                        continuationOnceLoadedOrFailed(GMResult.Failed<CachedTexture>(x.Exception?.Message));
                    }
                });
            }
            catch (Exception ex)
            {
                continuationOnceLoadedOrFailed(GMResult.Failed<CachedTexture>(ex.Message));
            }
        }

        public void NotifyRegistered(string imageFilePath, GMResult<CachedTexture> loadResult)
        {
            // Failed loads are registered silently, without the idle hint or the completion
            // notice.
            if (loadResult.SuccessObject != null)
            {
                CachedTextureManager.sm_idleTimeAction.Hint();
                CachedTextureManager.sm_loadCompletedOk(imageFilePath);
            }
        }

        public bool VetoEject(string imageFilePath, CachedTexture userObject)
        {
            // For example, if the skin path expands to a folder, every image path beginning with
            // that folder's path is kept in the cache.
            var limiterSubstring = MacroExpansion.Expand("${skin_path}");
            if (imageFilePath.StartsWith(limiterSubstring))
            {
                Trace.WriteLine("CachedTextureManager:  VETOED EJECT OF: "+imageFilePath);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ejection releases nothing here.
        /// </summary>
        public void Eject(string imageFilePath, CachedTexture userObject)
        {

        }
    }
}
