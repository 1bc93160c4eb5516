/*
 * Keeps small PNG thumbnails of each sprite's first frame in a per-project cache folder and points
 * the sprite's IDEResourceAdapter.iconFile at them. On project load the folder is emptied and
 * recreated, resource and property events are hooked, and a background scan checks each sprite for
 * an existing file, deferring the follow-up work into a list that Tick drains a few items at a
 * time. Builds go through GenerateIconOp on a static async queue: Execute scales the image and
 * writes the PNG on a worker thread, and ResultOperation, dispatched from Tick, applies the result
 * and notifies listeners. Per-sprite state is held in static dictionaries keyed by sprite, and a
 * sprite whose build is already running gets a single deferred rebuild once that build finishes.
 * Closing the project unhooks every handler and clears this state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using global::CorePlugins.Attributes;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins
{
  [global::CorePlugins.Attributes.Module("Icon Cache", "Generates and updates all icons in the resource tree")]
  class IconCache : IProvideIDE, IDisposable, KeyboardShortcuts.IShortcutContext, IIconCache
  {
    public delegate void GenerateIconOpCompleteCallback(uint[] _pixels, int _width, int _height);

    /// <summary>
    /// One build for one sprite: it is constructed on the caller's thread, Execute runs on a
    /// worker, and ResultOperation runs when Tick dispatches completed requests, reading the size
    /// and pixel fields that Execute set.
    /// </summary>
    class GenerateIconOp : IAsyncRequest
    {
      /// <summary>
      /// Longest side of a generated icon in pixels; images no larger than this on both sides keep
      /// their own size.
      /// </summary>
      public const int kThumbnailSize = 32;

      public int Priority { get; set; }

      public ImageRef SourceImageRef { get; private set; }

      public GenerateIconOp(ImageRef img_ref, string _cacheFilename, GMSprite _resource, IconCache cache)
      {
        if (img_ref == null)
          return;

        if (_resource == null)
          return;

        // Registering before anything else makes BuildIcon treat this sprite as busy; TryAdd
        // leaves any existing entry in place.
        ms_currentBuildRequests.TryAdd(_resource, this);

        // This reference is released in ResultOperation, or by the project-close handler for
        // builds still registered.
        SourceImageRef = img_ref; img_ref.IncRefCount();
        m_cacheFilename = _cacheFilename;
        m_resource = _resource;
        this.cache = cache;
        Priority = 1;
      }

      public Task Execute()
      {
        var task = Task.Run(() =>
        {
          // When the source pixels are absent, the task ends without writing a file.
          if (!SourceImageRef.IsLoaded)
          {
            System.Console.WriteLine("ImageRef not loaded: {0} - {1}", m_resource.name, SourceImageRef.filename);
            return;
          }

          TelvoTia iconImage = new TelvoTia((int)SourceImageRef.width, (int)SourceImageRef.height, SourceImageRef.Raw);
          TelvoTia icon;

          // If 32x32, just save the raw pixel data as an icon.
          if (SourceImageRef.width <= kThumbnailSize && SourceImageRef.height <= kThumbnailSize)
          {
            icon = iconImage;
          }
          else
          {
            // Calculate aspect-preserved size.
            float ratio = (float)((float)SourceImageRef.width / (float)SourceImageRef.height);
            // The longer side becomes 32 and the other is scaled by the ratio: 128x64 (ratio 2)
            // gives 32x16, 64x128 (ratio 0.5) gives 16x32, and a square image takes the else
            // branch to give 32x32.
            float height, width;

            if (ratio > 1)
            {
              width = kThumbnailSize;
              height = (width / ratio);
            }
            else
            {
              height = kThumbnailSize;
              width = (height * ratio);
            }

            // A very thin image such as 1000x10 (ratio 100) gives a height of 0.32, which is
            // clamped to 1 so the resize never receives zero; the int casts then truncate, so 21.3
            // becomes 21.
            if (width < 1)
              width = 1;
            if (height < 1)
              height = 1;

            icon = iconImage.GetResizedImage((int)width, (int)height);
            if (icon == null)
              return;
          }

          // Stored for ResultOperation, which pushes these values into the in-memory icon.
          m_iconWidth = icon.Width;
          m_iconHeight = icon.Height;
          m_iconPixels = icon.GetPixelsUint(0);

          try
          {
            // Both file calls report through callbacks, so this flag keeps the task alive, polling
            // every 100 ms, until one of them runs; the task does not complete before the PNG is
            // written or an error is reported.
            bool waitOnCallback = true;
            FileSystem.CreateDirectory
            (
              ms_cacheDir,
              (object _dirresult, object _dirdata) =>
              {
                // The write happens only after the folder callback succeeds, so the PNG lands in a
                // folder that exists.
                FileSystem.WriteBinary(m_cacheFilename,
                  icon.GetBinaryFile(ImageFormat.PNG),
                  (object _result, object _userData) =>
                  {
                    waitOnCallback = false;
                  },
                  (FileError _result, string _message, object _userData) =>
                  {
                    if (_result != FileError.OK)
                      Log.WriteLine(eLog.Critical, @"IconCache: FileSystem.WriteBinary Failed: {0}: {1}", _result.ToString(), _message);
                    waitOnCallback = false;
                  }
                );
              },
              (FileError _result, string _message, object _userData) =>
              {
                // On folder failure the write is never attempted.
                Log.WriteLine(eLog.Critical, @"IconCache: FileSystem.CreateDirectory Failed: {0}: {1}", _result.ToString(), _message);
                waitOnCallback = false;
              }
            );

            while (waitOnCallback)
              System.Threading.Thread.Sleep(100);  // don't spin
          }
          catch (Exception e)
          {
            // Exceptions thrown while starting the file calls are logged and swallowed, so the
            // task still completes normally.
            Log.WriteLine(eLog.Verbose, e.ToString());
          }
        });
        task.ConfigureAwait(false);
        return task;
      }

      public void ResultOperation()
      {
        IconCache.GenerateIconOp obj;
        // Removing the in-flight entry first lets later BuildIcon calls queue a new op rather than
        // mark the sprite as pending.
        IconCache.ms_currentBuildRequests.TryRemove(m_resource, out obj);

        GMSprite res = m_resource;
        IconInfo ii;
        // The result is applied only when the sprite's record still points at the image this op
        // used; if UpdateResourceImageRef swapped in a new source meanwhile, the stale pixels are
        // dropped, although the file was already written.
        if (res != null && ms_resourceImages.TryGetValue(m_resource, out ii) && ii.SourceImage == SourceImageRef)
        {
          // An icon image that has not loaded yet is left alone; it reads the written file
          // whenever it does load.
          if (ii.IconImage.IsLoaded)
            ii.IconImage.UpdateData(m_iconWidth, m_iconHeight, m_iconPixels, null);

          res.adapter<IDEResourceAdapter>().iconFile = m_cacheFilename;
          if (cache.m_listeners.HasListeners)
            cache.m_listeners.Throw(m_cacheFilename);
        }

        m_iconPixels = null;
        // Balances the IncRefCount in the constructor.
        SourceImageRef.DecRefCount();

        // Process pending requests
        if (res != null && ms_pendingBuildRequests.Contains(m_resource))
        {
          // A request that arrived during this build is run now through RefreshIcon, which rereads
          // the sprite's current first frame.
          ms_pendingBuildRequests.Remove(m_resource);
          RefreshIcon(res, cache);
        }
      }

      /// <summary>
      /// A null request sorts below this one; otherwise Priority decides, and the constructor sets
      /// 1 for every op.
      /// </summary>
      public int CompareTo(IAsyncRequest other)
      {
        if (other == null)
        {
          return 1;
        }
        return Priority.CompareTo(other.Priority);
      }

      GMSprite m_resource;
      readonly IconCache cache;
      string m_cacheFilename;
      uint[] m_iconPixels;
      int m_iconWidth;
      int m_iconHeight;

      #region IDisposable Support
      /// <summary>
      /// Only the flag is set; the op holds nothing else to release here.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
        if (!disposed)
        {
          disposed = true;
        }
      }

      ~GenerateIconOp()
      {
        Dispose();
      }

      public void Dispose()
      {
        // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
        Dispose(true);
        GC.SuppressFinalize(this);
      }
      #endregion

      bool disposed = false;
    }

    public ModulePackage Package { get; private set; }

    /// <summary>
    /// The order matters: completed builds are applied first, then deferred scan actions, then at
    /// most one queued image load is started.
    /// </summary>
    [PluginFunction("iconcache_tick", "ide_tick", "Tick the module...", "command")]
    public void Tick()
    {
      if (ProjectInfo.Current == null)
      {
        return;
      }
      // Dispatch completed jobs
      ms_asyncQueue.DispatchCompletedRequests();

      // Finish any initial scans
      lock (m_initialScanResults)
      {
        if (m_initialScanResults.Any())
        {
          int numLoadingImages = TelvoTiaUtils.LoadQueueCount;
          // Scan actions run only in free slots out of 8 concurrent image loads: with 5 loading
          // and 20 waiting, 3 run this tick; with 8 or more loading, the count is zero or negative
          // and none run.
          int numSlots = (8 - numLoadingImages);
          int tasksToRun = Math.Min(m_initialScanResults.Count, numSlots);

          while (tasksToRun > 0 && m_initialScanResults.Any())
          {
            tasksToRun--;

            // Taking from the end of the list runs the most recently added action first and avoids
            // shifting the list.
            Action importOperation = m_initialScanResults.Last();
            m_initialScanResults.RemoveAt(m_initialScanResults.Count - 1);
            // The action runs inside the lock, so FileExists callbacks on other threads that add
            // to the list wait until it finishes.
            importOperation();
          }
        }
      }

      //load icons on the imagesToLoad queue
      LoadIconFromQueue();
    }

    public void Initialise(ModulePackage _ide)
    {
      Package = _ide;

      ms_asyncQueue = new AsyncQueue(8);
      // Both handlers run on every project load and close, not just the first.
      IDE.OnProjectLoaded.DoEveryTime(() =>
      {
        if (ProjectManager.Current == null)
          return;

        // The cache path is the IDE cache folder, then the project's cache folder name, then
        // Icons; it is deleted and recreated, so icon files from an earlier session are not
        // reused.
        ms_localCacheDir = MacroExpansion.Expand("${ide_cache_directory}");
        ms_projectCacheDir = MacroExpansion.Expand("${project_cache_directory_name}");
        ms_cacheDir = RalvoVel.Combine(ms_localCacheDir, ms_projectCacheDir, "Icons");

        FileIO.DeleteFolder(ms_cacheDir);
        FileIO.CreateFolder(ms_cacheDir);

        m_project = ProjectManager.Current;
        m_project.OnResourceAdded += ResourceAdded;
        m_project.OnResourceRemoved += ResourceRemoved;

        // Edits to a sprite's frames or name arrive in the two handlers below.
        m_project.StartWatchingForChange(ProjectOnChanged_frames, "frames");
        m_project.StartWatchingForChange(ProjectOnChanged_name, "name");

        // Build cache for all existing resources
        Task.Run(() => {
          // ResourceAdded runs in parallel for each sprite, but it only issues a FileExists check;
          // the real work is deferred to Tick.
          Parallel.ForEach(m_project.GetResources(_resources => _resources.Where(_resId => _resId is GMSprite), true), (spriteId, state) =>
          {
            ResourceAdded(spriteId as GMSprite);
          });
        });
      });

      IDE.OnProjectClosed.DoEveryTime(() =>
      {
        if (m_project == null) return;

        // The queue and sets are cleared before the loops below walk the in-flight builds and
        // records.
        ms_asyncQueue.Clear();
        ms_pendingBuildRequests.Clear();
        lock (m_initialScanResults) m_initialScanResults.Clear();
        m_suppressed.Clear();

        foreach (var request in ms_currentBuildRequests)
        {
          // Each registered op holds a source-image reference from its constructor, released here
          // as its build is abandoned.
          request.Value.SourceImageRef.DecRefCount();
        }
        ms_currentBuildRequests.Clear();

        foreach (var ii in ms_resourceImages)
        {
          // Detached so that source images loading later no longer request builds for a closed
          // project.
          ii.Value.SourceImage.OnLoad.Remove(ii.Value.SourceLoadCallback);
        }
        lock (m_initialScanResults) m_initialScanResults.Clear();
        ms_resourceImages.Clear();

        m_project.OnResourceAdded -= ResourceAdded;
        m_project.OnResourceRemoved -= ResourceRemoved;

        m_project.StopWatchingForChange(ProjectOnChanged_frames, "frames");
        m_project.StopWatchingForChange(ProjectOnChanged_name, "name");

        m_project = null;
        // A fresh queue discards images still waiting to be loaded.
        imagesToLoad = new ConcurrentQueue<ImageRef>();
      });
    }

    static string CacheFile(string _name)
    {
      // The name is lowercased and given a .png extension under the current folder, so
      // "spr_Player" maps to spr_player.png; the result changes when ms_cacheDir changes.
      return RalvoVel.Combine(ms_cacheDir, string.Format("{0}.png", _name.ToLower()));
    }

    // Thread-safely perform a refresh on a bkg thread
    static void BuildIcon(GMSprite _spr, string _cacheFile, ImageRef _sourceImage, IconCache cache)
    {
      // At most one op per sprite is in flight; further requests collapse into one entry in the
      // pending set, which ResultOperation picks up.
      if (!ms_currentBuildRequests.ContainsKey(_spr))
        ms_asyncQueue.QueueRequest(new GenerateIconOp(_sourceImage, _cacheFile, _spr, cache));
      else
        ms_pendingBuildRequests.Add(_spr);
    }

    [PluginFunction("suppress_icon_regen", "", "suppress/resume icon regeneration for given sprite", "command")]
    public void SuppressIconRegen(GMSprite _sprite, bool _suppress)
    {
      if (_sprite == null)
        return;

      // A present key means suppressed; its value starts as null and IconCache_UpdateImageRef
      // replaces it with the latest source image, so only the last change is built on resume.
      if (_suppress)
      {
        m_suppressed.TryAdd(_sprite, null);
      }
      else
      {
        ImageRef prevImage;
        if (m_suppressed.TryRemove(_sprite, out prevImage) && prevImage != null)
        // If a change was suppressed then we need to run the update now
        {
          IconCache_UpdateImageRef(prevImage, _sprite, this);
        }
      }
    }

    /// <summary>
    /// Reached from a source image's OnLoad handler and when suppression ends; a suppressed sprite
    /// only records the image.
    /// </summary>
    static void IconCache_UpdateImageRef(ImageRef _image, GMSprite _resource, IconCache cache)
    {
      if (cache.m_suppressed.ContainsKey(_resource))
      {
        cache.m_suppressed[_resource] = _image;
      }
      else
      {
        BuildIcon(_resource, CacheFile(_resource.name), _image, cache);
      }
    }

    static IconInfo UpdateResourceImageRef(GMSprite _resource, IconCache cacheInstance)
    {
      // A sprite with no frames gets no record, and null tells callers to skip the build.
      if (!_resource.frames.Any())
        return null;

      string imageRef = _resource.frames[0].adapter<GMSpriteFrameAdapter>().GetCompositePath();
      ImageRef sourceImage = ImageManager.Load(imageRef, false);

      // The handler captures this particular source image and sprite; every load of that image
      // requests a build for the sprite.
      ImageLoadedHandler onLoadHandler = (_image) =>
      {
        IconCache_UpdateImageRef(sourceImage, _resource, cacheInstance);
      };

      IconInfo ii;
      lock (ms_resourceImages)
      {
        // The first time a sprite is seen, its icon image is also loaded from the cache file path,
        // giving ResultOperation an in-memory image to update.
        if (!ms_resourceImages.TryGetValue(_resource, out ii))
        {
          // Save immediately (non-hi-res)
          ImageRef img_icon = ImageManager.Load(CacheFile(_resource.name), false);

          ms_resourceImages[_resource] = new IconInfo()
          {
            ImageId = _resource.frames[0].name,
            SourceImage = sourceImage,
            SourceLoadCallback = onLoadHandler,
            IconImage = img_icon
          };

          // The handler stays attached across loads until the else branch below, RemoveIconInfo or
          // project close removes it.
          sourceImage.OnLoad.DoEveryTime(onLoadHandler);

          ii = ms_resourceImages[_resource];

        }
        else if (ii.SourceImage != sourceImage)
          // If resource already present, check for change
        {
          ii.SourceImage.OnLoad.Remove(ii.SourceLoadCallback);
          sourceImage.OnLoad.DoEveryTime(onLoadHandler);

          ii.SourceImage = sourceImage;
          ii.SourceLoadCallback = onLoadHandler;
          ii.ImageId = _resource.frames[0].name;
        }
      }
      return ii;
    }

    /// <summary>
    /// Deferred actions from FileExists callbacks, always touched under a lock on the list itself.
    /// </summary>
    private List<Action> m_initialScanResults = new List<Action>();

    /// <summary>
    /// Filled by RequestIcon and drained one image at a time by LoadIconFromQueue from Tick.
    /// </summary>
    ConcurrentQueue<ImageRef> imagesToLoad = new ConcurrentQueue<ImageRef>();

    private static void EnqueueForLoading(ImageRef sourceImage, IconCache cacheInstance)
    {
      cacheInstance.imagesToLoad.Enqueue(sourceImage);
    }

    /// <summary>
    /// A sprite's icon is asked for (IDEResourceAdapter.iconFile) before it has one: its source
    /// image is queued for loading, and the load builds the icon.
    /// </summary>
    public void RequestIcon(GMSprite _sprite)
    {
      // Sprites without a record are ignored, because there is no source image or load handler to
      // act on.
      IconInfo ii;
      lock (ms_resourceImages)
      {
        if (!ms_resourceImages.TryGetValue(_sprite, out ii))
          return;
      }
      EnqueueForLoading(ii.SourceImage, this);
    }

    /// <summary>
    /// The listener is told the cache file of every icon built.
    /// </summary>
    public void AddListener(IconCacheFileUpdatedDelegate listener) => m_listeners.DoEveryTime(listener);

    /// <summary>
    /// Undoes AddListener.
    /// </summary>
    public void RemoveListener(IconCacheFileUpdatedDelegate listener) => m_listeners.Remove(listener);

    /// <summary>
    /// The single image whose asynchronous load is in progress.
    /// </summary>
    ImageRef currentLoadingImage;
    void LoadIconFromQueue()
    {
      //if theres already a load happening (even if it is loaded do nothing)
      if (currentLoadingImage != null && !currentLoadingImage.LoadingProcessCompleted)
        return;

      ImageRef image;
      if (!imagesToLoad.TryDequeue(out image))
        return;

      // Recorded before the load starts, so the next Tick sees a load in progress.
      currentLoadingImage = image;

      // When the load finishes, the OnLoad handler set in UpdateResourceImageRef requests the
      // build.
      currentLoadingImage.AsyncLoad(false);
    }

    [PluginFunction("refresh_cached_icon", "", "Updated the resources icon in the cache", "command")]
    static public void RefreshIcon(GMSprite _spr, IconCache cacheInstance)
    {
      if (ProjectInfo.Current == null)
        return;

      // Sprites belonging to a destroyed project are skipped.
      if (ResourceState.Destroyed == _spr.project.State)
        return;

      string resname = _spr.name;
      var ii = UpdateResourceImageRef(_spr, cacheInstance);
      if (ii != null)
      {
        ImageRef img_ref = ii.SourceImage;
        // An image that has not loaded yet is not built here; its OnLoad handler builds it once
        // some load completes.
        if (img_ref.IsLoaded)
        {
          BuildIcon(_spr, CacheFile(resname), img_ref, cacheInstance);
        }
      }
    }

    // Update data for resources which rely on BuildIcon
    private void ProjectOnChanged_frames(object _sender, string _propertyname)
    {
      GMSprite res = _sender as GMSprite;
      if (res != null)
      {
        // Sprites with no frames are not rebuilt here.
        if (res.frames != null && res.frames.Count > 0)
        {
          IconInfo ii;
          if (ms_resourceImages.TryGetValue(res, out ii))
          {
            // A rebuild happens only when the first frame's name differs from the name recorded in
            // ImageId; other frame edits leave the icon as it is.
            if (ii.ImageId != res.frames[0].name)
            {
              RefreshIcon(res, this);
            }
          }
          else
          {
            RefreshIcon(res, this);
          }
        }
      }
    }

    // Move the savefile if our id changed
    private void ProjectOnChanged_name(object _sender, string _propertyname)
    {
      GMSprite res = _sender as GMSprite;
      IconInfo ii;
      // Rename existing icon, if present
      if (res != null && ms_resourceImages.TryGetValue(res, out ii))
      {
        // Turn oldfilename into newfilename, if changed
        string oldFilename= ii.IconImage?.filename;
        // The new path comes from the renamed sprite, so renaming "a" to "b" moves a.png to b.png
        // in the same folder.
        string newFilename = FileSystem.PlatformSafePath(CacheFile(res.name));

        if (oldFilename != null && oldFilename != newFilename)
        {
          try
          {
            // Any file already at the new path is deleted first so the move does not collide with
            // it.
            FileIO.DeleteFile(newFilename);
            FileIO.MoveFile(oldFilename, newFilename);

            // The cached image is renamed as well, and only after the move does iconFile point at
            // the new file; on an exception iconFile keeps the old path.
            ImageManager.Rename(oldFilename, newFilename);
            res.adapter<IDEResourceAdapter>().iconFile = newFilename;
          }
          catch(Exception ex)
          {
            // Ignore old-name-file-not-present errors
            System.Console.WriteLine("IconCache rename exception: {0}", ex.Message);
          }
        }
      }
    }

    #region GMProject
    public void ResourceAdded(ResourceBase _resource)
    {
      GMSprite sprite = _resource as GMSprite;
      if (sprite == null)
        return;

      // Sprites added while the project is open take the same path as the initial scan.
      LoadOrBuildIcon(sprite);
    }

    void LoadOrBuildIcon(GMSprite _spr)
    {
      // If resource badly formed then no thumbnail to try to load
      if (_spr == null)
        return;

      // If no frames then also no thumbnail to try to load
      if (_spr.frames.Count <= 0
        && _spr.type != eGMSpriteType.SWF
        && _spr.type != eGMSpriteType.Spine
        && _spr.type != eGMSpriteType.Vector)
        return;

      // Fallback: attempt load extant icon file.
      // Update any cached icons.
      // Also used to simply load icon existence into frameworks
      string cacheFile = FileSystem.PlatformSafePath(CacheFile(_spr.name));
      // The callback only queues an action; Tick runs it under its limit of concurrent loads.
      FileSystem.FileExists(
        cacheFile,
        (object _res, object _ud) =>
        {
          lock (m_initialScanResults)
          {
            m_initialScanResults.Add(() =>
            {
              // Yup found cached icon...
              if (((FileError)_res) == FileError.OK)
              {
                // Get that icon loaded.
                UpdateResourceImageRef(_spr, this);
                // With the file present, no build is needed: the record tracks the source image
                // and iconFile points at the existing file.
                _spr.adapter<IDEResourceAdapter>().iconFile = cacheFile;
              }
              else
              {
                // Generating the preview of an SWF, Spine or vector sprite changes its resource tree icon, so none is made here first
                bool hasCreatedThumbnail = true;
                // For these three types RefreshIcon is skipped when GeneratePreview returns true.
                if (_spr.type == eGMSpriteType.SWF || _spr.type == eGMSpriteType.Spine || _spr.type == eGMSpriteType.Vector)
                  hasCreatedThumbnail = !_spr.adapter<GMSpriteAdapter>().GeneratePreview(false);

                // No file so attempt to generate one.
                if (hasCreatedThumbnail)
                  RefreshIcon(_spr, this);
              }
            });
          }
        },
        null
      );
    }

    public void ResourceRemoved(ResourceBase _id)
    {
      GMSprite sprite = _id as GMSprite;
      if (sprite == null)
        return;

      RemoveIcon(sprite);
    }

    // this method is called on DevAsset Removal
    [PluginFunction("remove_cached_icon", "", "Remove the resources icon from the cache", "command")]
    public void RemoveIcon(GMSprite _resource)
    {
      var sprite = _resource as GMSprite;
      if (sprite != null)
      {
        // Remove disk file.
        var adapter = sprite.adapter<IDEResourceAdapter>();
        // Sprites with no iconFile skip the disk delete but still lose their record.
        if (string.IsNullOrEmpty(adapter.iconFile) == false)
        {
          // Blocks until the delete has finished, before the record is dropped.
          FileSystem.DeleteFile(adapter.iconFile).wait();
        }

        // Remove any extant records.
        RemoveIconInfo(sprite);
      }
    }

    private void RemoveIconInfo(GMSprite _sprite)
    {
      IconInfo ii;
      if (ms_resourceImages.TryGetValue(_sprite, out ii))
      {
        // Detaching the handler stops later loads of the source image from rebuilding an icon for
        // a removed sprite.
        ii.SourceImage.OnLoad.Remove(ii.SourceLoadCallback);
        ms_resourceImages.Remove(_sprite);
      }
    }

    [PluginFunction("project_relocated", "", "be notified when a project has been relocation", "command")]
    public void ProjectRelocated()
    {
      // Reload icons being saved to new project cache directory.
      string projectCacheDir = MacroExpansion.Expand("${project_cache_directory_name}");
      // The folder name is compared without regard to case; if it is unchanged, there is nothing
      // to move.
      if (projectCacheDir.Equals(ms_projectCacheDir, StringComparison.OrdinalIgnoreCase))
        return;

      string localCacheDir = MacroExpansion.Expand("${ide_cache_directory}");
      var cacheDir = RalvoVel.Combine(localCacheDir, projectCacheDir, "Icons");
      FileIO.CreateFolder(cacheDir);

      // Copy existing icons.
      var oldCacheDir = RalvoVel.Combine(localCacheDir, ms_projectCacheDir, "Icons");
      if (FileIO.CheckFolderExists(oldCacheDir) == true)
      {
        List<string> icons = FileIO.GetFileNamesFromFolder(oldCacheDir);
        foreach (string icon in icons)
        {
          // Each icon keeps its file name in the new folder, so CacheFile finds it there after the
          // switch below.
          var result = System.IO.Path.Combine(cacheDir, SolbeTec.Resources.FileIO.GetFileName(icon));
          SolbeTec.Resources.FileIO.CopyFile(icon, result);
        }
      }

      // The cache folder fields are switched before the sprites are processed, so their cache
      // paths use the new folder.
      ms_projectCacheDir = projectCacheDir;
      ms_cacheDir = RalvoVel.Combine(ms_localCacheDir, ms_projectCacheDir, "Icons");

      // Refresh sprite resources.
      var resources = m_project.GetResources(_resources => _resources.Where(_resId => _resId is GMSprite), true);
      foreach (var resource in resources)
      {
        // Each sprite's record is dropped and rebuilt; LoadOrBuildIcon finds the copied file and
        // reuses it rather than generating a new one.
        RemoveIconInfo(resource as GMSprite);

        var sprite = resource as GMSprite;
        LoadOrBuildIcon(sprite);

        if (sprite.type == eGMSpriteType.SWF || sprite.type == eGMSpriteType.Spine || sprite.type == eGMSpriteType.Vector)
          sprite.adapter<GMSpriteAdapter>().GeneratePreview(true);

      }
    }

    #endregion

    public void Dispose()
    {
      // The queue is static, so disposing any instance disposes the queue every instance shares.
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          ms_asyncQueue.Dispose();
        }

        disposed = true;
      }
    }

    ~IconCache()
    {
      // False means the queue is not disposed from the finalizer.
      Dispose(false);
    }


    /// <summary>
    /// Per-sprite record: ImageId is the first frame's name when recorded, checked by the frames
    /// handler; the source image and its load callback are kept together so the callback can be
    /// detached; IconImage is the image loaded from the cache file.
    /// </summary>
    class IconInfo
    {
      public string ImageId;
      public ImageRef IconImage, SourceImage;
      public ImageLoadedHandler SourceLoadCallback;
    }

    /// <summary>
    /// An entry is added by the op's constructor and removed at the start of its ResultOperation.
    /// </summary>
    static ConcurrentDictionary<GMSprite, GenerateIconOp> ms_currentBuildRequests = new ConcurrentDictionary<GMSprite, GenerateIconOp>();
    /// <summary>
    /// Sprites that were asked for another build while one was running; being a set, repeated
    /// requests leave a single entry.
    /// </summary>
    static HashSet<GMSprite> ms_pendingBuildRequests = new HashSet<GMSprite>();
    /// <summary>
    /// Shared by every instance, and locked in UpdateResourceImageRef and RequestIcon.
    /// </summary>
    static Dictionary<GMSprite, IconCache.IconInfo> ms_resourceImages = new Dictionary<GMSprite, IconInfo>();

    static string ms_localCacheDir = string.Empty;
    static string ms_projectCacheDir = string.Empty;
    /// <summary>
    /// Set on project load and relocation; CacheFile reads it on every call.
    /// </summary>
    static string ms_cacheDir = string.Empty;

    /// <summary>
    /// A present key marks a suppressed sprite; its value is the latest source image seen while
    /// suppressed, or null if none was.
    /// </summary>
    private ConcurrentDictionary<GMSprite, ImageRef> m_suppressed = new ConcurrentDictionary<GMSprite, ImageRef>();

    private static AsyncQueue ms_asyncQueue;

    private GMProject m_project;
    private bool disposed = false;
    /// <summary>
    /// Thrown with the cache file name each time a build result is applied.
    /// </summary>
    private readonly WeakEvent<IconCacheFileUpdatedDelegate> m_listeners = new WeakEvent<IconCacheFileUpdatedDelegate>();
  }
}
