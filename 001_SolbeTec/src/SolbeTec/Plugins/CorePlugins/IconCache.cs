/*
 * Keeps small icon images for sprite resources and caches each one as a PNG in an Icons folder
 * under the project cache directory. When a project loads, each sprite's cache file is checked,
 * and the results are queued and run a few per Tick. Each result either points the resource at the
 * existing file or starts a rebuild. A rebuild runs as a GenerateIconOp on a shared async queue:
 * Execute scales the first frame's composite image on a worker task and writes the PNG, and
 * ResultOperation then copies the pixels into the loaded icon image and restarts any build that
 * was asked for meanwhile. Static maps keyed by sprite hold per-sprite handles, callbacks, and
 * in-flight and pending builds; project close clears them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using SolbeTec.FileAPI;
using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.Attributes;
using FileError = Core.CoreOS.FileAPI.FileError;

namespace SolbeTec.Plugins.CorePlugins
{
    /// <summary>
    /// Reacts to project load and close, resource add and remove, and changes to a sprite's frames
    /// and name. Tick must keep being called, because deferred scan results, finished builds and
    /// icon-triggered image loads all advance only there.
    /// </summary>
    [ModuleName("Icon Cache", "Generates and updates all icons in the resource tree")]
    // ReSharper disable once InconsistentNaming
    class IconCache : IModule, IDisposable
    {
        /// <summary>
        /// Deferred actions produced by FileExists callbacks. Tick drains them from the end, so the
        /// most recently added runs first. Both sides lock the list itself.
        /// </summary>
        private List<Action> m_initialScanResults = new List<Action>();

        /// <summary>
        /// Set on project load and cleared on close. ProjectRelocated uses it to enumerate sprites,
        /// and close uses it to unsubscribe.
        /// </summary>
        private GMProject m_project;
        private bool disposed;

        /// <summary>
        /// Per-sprite state. The two callbacks are stored so the exact delegates that were
        /// subscribed can be unsubscribed later. IconImage is the image loaded from the cache file,
        /// and SourceImage is the first frame's composite.
        /// </summary>
        class IconInfo
        {
            /// <summary>
            /// Name of the first frame when the source was last set. ProjectOnChanged_frames
            /// compares it with the current first frame to decide whether to rebuild.
            /// </summary>
            public string ImageId;
            public ImageRef IconImage;
            public ImageRef SourceImage;
            public ImageLoadedHandler SourceLoadCallback;
            public Action IconRequestedCallback;
        }

        public delegate void GenerateIconOpCompleteCallback(uint[] _pixels, int _width, int _height);

        class GenerateIconOp : IAsyncRequest, IDisposable
        {
            /// <summary>
            /// Longest side of a generated icon. Sources already within 32x32 are used unscaled.
            /// </summary>
            public const int kThumbnailSize = 32;

            private GMSprite m_resource;
            private string m_cacheFilename;

            private uint[] m_iconPixels;
            private int m_iconWidth;
            private int m_iconHeight;
            private readonly IconCache cache;

            private bool disposed;

            /// <summary>
            /// Registers itself as the in-flight build for the sprite, so BuildIcon defers further
            /// requests to the pending set. It takes a reference on the source image, which is
            /// released in ResultOperation or on project close. If the image or the sprite is null,
            /// it returns before registering or storing anything.
            /// </summary>
            public GenerateIconOp(ImageRef img_ref, string _cacheFilename, GMSprite _resource, IconCache cache)
            {
                if (img_ref== null)
                {
                    return;
                }

                if (_resource == null)
                {
                    return;
                }

                // TryAdd does not replace an op already registered for the same sprite.
                ms_currentBuildRequests.TryAdd(_resource, this);

                SourceImageRef = img_ref;
                img_ref.IncRefCount();
                m_cacheFilename = _cacheFilename;
                m_resource = _resource;
                this.cache = cache;
                Priority = 1;
            }

            public ImageRef SourceImageRef
            {
                get;
                private set;
            }

            /// <summary>
            /// Runs the resize and the file write on a worker task. The icon's pixels and size are
            /// kept in fields for ResultOperation.
            /// </summary>
            public Task Execute()
            {
                Task task = Task.Run(() =>
                {
                    // If the source is not loaded, the task ends with no pixels computed and no
                    // file written.
                    if (!SourceImageRef.IsLoaded)
                    {
                        Console.WriteLine("ImageRef not loaded: {0} - {1}", m_resource.name, SourceImageRef.filename);
                        return;
                    }

                    TelvoTia img = new TelvoTia(SourceImageRef.width, SourceImageRef.height, SourceImageRef.Raw);

                    TelvoTia icon;
                    // A small source keeps its own size even when it is not square, for example
                    // 20x8 stays 20x8.
                    if (SourceImageRef.width <= kThumbnailSize && SourceImageRef.height <= kThumbnailSize)
                    {
                        icon = img;
                    }
                    else
                    {
                        float w, h;
                        // The longer side becomes 32 and the other side is scaled by the aspect
                        // ratio. Example: 128x64 gives ar 2, so w 32 and h 16. Example: 10x200
                        // gives ar 0.05, so h 32 and w 1.6.
                        float ar = (float)SourceImageRef.width / (float)SourceImageRef.height;
                        if (ar > 1.0)
                        {
                            w = kThumbnailSize;
                            h = w / ar;
                        }
                        else
                        {
                            h = kThumbnailSize;
                            w = h * ar;
                        }
                        // Keeps extreme ratios from collapsing to zero. Example: 1000x1 gives h
                        // 0.032, which becomes 1.
                        if (w < 1) w = 1;
                        if (h < 1) h = 1;

                        // The cast truncates. Example: 100x30 gives h 9.6, which becomes 9.
                        icon = img.GetResizedImage((int)w, (int)h);
                        // A failed resize ends the task without pixels or a file.
                        if (icon == null)
                        {
                            return;
                        }
                    }

                    m_iconWidth = (int)icon.Width;
                    m_iconHeight = (int)icon.Height;
                    m_iconPixels = icon.GetPixelsUint();

                    try
                    {
                        // Cleared by whichever callback ends the chain: directory failure, write
                        // success or write completion. The worker then polls every 100 ms until it
                        // is cleared, so the task does not finish before the PNG is written or has
                        // failed.
                        bool waitOnCallback = true;

                        // The write is only issued from the directory-created callback. A
                        // directory failure logs and releases the wait without writing.
                        FileSystem.CreateDirectory(ms_cacheDir, 
                            (_dirresult, _dirdata) =>
                            {
                                // Encodes the icon as PNG and writes it with CreateOrOpen to the
                                // per-sprite cache path.
                                FileSystem.WriteBinary(
                                    m_cacheFilename, icon.GetBinaryFile(ImageFormat.PNG),
                                        (_result, _userData) =>
                                        {
                                            waitOnCallback = false;
                                        },
                                        (_result, _message, _userData) =>
                                        {
                                            if (_result != FileError.Success)
                                                Log.WriteLine(eLog.Developer,
                                                    "IconCache: FileSystem.WriteBinary Failed: {0}: {1}",
                                                    _result.ToString(), _message);
                                            waitOnCallback = false;
                                        }, eFileMode.CreateOrOpen);
                            },
                            (_result, _message, _userData) =>
                            {
                                Log.WriteLine(eLog.Developer,
                                    "IconCache: FileSystem.CreateDirectory Failed: {0}: {1}",
                                    _result.ToString(), _message);
                                waitOnCallback = false;
                            });

                        while (waitOnCallback) Thread.Sleep(100);
                    }
                    catch (Exception e)
                    {
                        // Exceptions are logged rather than rethrown, so the returned task
                        // completes normally.
                        Log.WriteLine(eLog.Critical, e.ToString());
                    }
                });
                task.ConfigureAwait(false);

                return task;
            }

            /// <summary>
            /// Removes itself from the in-flight map first, so the RefreshIcon at the end can queue
            /// a new op instead of being deferred again.
            /// </summary>
            public void ResultOperation()
            {
                GenerateIconOp tryremove;
                ms_currentBuildRequests.TryRemove(m_resource, out tryremove);

                GMSprite res = m_resource;
                IconInfo iconInfo;
                // Applies the result only if the sprite still has a record and that record's
                // source is the same ImageRef this op was built from. A result built from a
                // replaced source is dropped, but its reference is still released below.
                if (res != null && ms_resourceImages.TryGetValue(m_resource, out iconInfo)
                    && iconInfo.SourceImage == SourceImageRef)
                {
                    // Pixels are pushed only into an icon image that is already loaded. The
                    // iconFile path is set either way.
                    if (iconInfo.IconImage.IsLoaded)
                    {
                        iconInfo.IconImage.UpdateData(m_iconWidth, m_iconHeight, m_iconPixels);
                    }

                    res.adapter<IDEResourceAdapter>().iconFile = m_cacheFilename;
                }

                m_iconPixels = null;
                // Balances the IncRefCount in the constructor.
                SourceImageRef.DecRefCount();

                // Restart icon generation if there was a pending request
                if ((res != null) &&  ms_pendingBuildRequests.Contains(m_resource))
                {
                    // Several requests made during one build collapse into this single rebuild,
                    // which uses the sprite's current source.
                    ms_pendingBuildRequests.Remove(m_resource);
                    RefreshIcon(res, cache);
                }
            }

            public int Priority { get; set; }

            /// <summary>
            /// A non-null request ranks above null; otherwise requests compare by Priority. Every
            /// op here uses 1.
            /// </summary>
            public int CompareTo(IAsyncRequest other)
            {
                if (other == null) return 1;
                return Priority.CompareTo(other.Priority);
            }

            public void Dispose()
            {
                Dispose(true);

                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
            }

            ~GenerateIconOp()
            {
                Dispose();
            }
        }
        /// <summary>
        /// Shared by every instance and created in Initialise with 8, so Tick and Dispose need
        /// Initialise to have run first.
        /// </summary>
        static AsyncQueue ms_asyncQueue;
        /// <summary>
        /// At most one op per sprite. Entries are added in the op constructor and removed in
        /// ResultOperation or on project close.
        /// </summary>
        static ConcurrentDictionary<GMSprite, GenerateIconOp> ms_currentBuildRequests = new ConcurrentDictionary<GMSprite, GenerateIconOp>();
        /// <summary>
        /// Sprites that need another build once their in-flight op finishes. A set, so repeats
        /// count once.
        /// </summary>
        static HashSet<GMSprite> ms_pendingBuildRequests = new HashSet<GMSprite>();

        /// <summary>
        /// Per-sprite records. UpdateResourceImageRef locks this dictionary while it adds or swaps
        /// an entry.
        /// </summary>
        static Dictionary<GMSprite, IconInfo> ms_resourceImages = new Dictionary<GMSprite, IconInfo>();

        /// <summary>
        /// Source images whose icon was requested. LoadIconFromQueue loads them one at a time, and
        /// project close replaces the queue to drop pending loads.
        /// </summary>
        private ConcurrentQueue<ImageRef> imagesToLoad = new ConcurrentQueue<ImageRef>();
        private ImageRef currentLoadingImage;

        #region IModule

        public ModulePackage Package { get; private set; }

        /// <summary>
        /// Order each tick: finish completed builds, run a batch of deferred scan results, then
        /// start at most one requested image load.
        /// </summary>
        [Function("iconcache_tick", "ide_tick", "Tick the module...", "command")]
        public void Tick()
        {
            ms_asyncQueue.DispatchCompletedRequests();

            lock (m_initialScanResults)
            {
                if (m_initialScanResults.Any())
                {
                    // don't dispatch too many image loads at once, its actually quicker for large item counts
                    int loadQueue = TelvoTiaUtils.LoadQueueCount;
                    // The batch is 8 minus the loads already queued. Example: 5 queued loads
                    // allows 3 actions; 8 or more allows none this tick. It is then capped at the
                    // number of results.
                    int dispatchCount = 8 - loadQueue;
                    if (m_initialScanResults.Count < dispatchCount) dispatchCount = m_initialScanResults.Count;
                    while ((dispatchCount > 0) && m_initialScanResults.Any())
                    {
                        dispatchCount--;
                        var result = m_initialScanResults.Last();
                        m_initialScanResults.RemoveAt(m_initialScanResults.Count-1);
                        // Runs inside the lock, so a FileExists callback trying to add a result
                        // blocks until the batch is done.
                        result();
                    }
                }
            }
            LoadIconFromQueue();
        }

        /// <summary>
        /// Creates the shared queue and hooks project load and close, where all project-level setup
        /// and teardown happens.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            Package = _ide;
            ms_asyncQueue = new AsyncQueue(8);

            IDE.OnProjectLoaded += () =>
            {
                if (ProjectManager.Current == null)
                    return;

                // The cache directory must be set before the sprite scan below, because every
                // cache path comes from it through CacheFile.
                ms_localCacheDir = MacroExpansion.Expand("${ide_cache_directory}");
                ms_projectCacheDir = MacroExpansion.Expand("${project_cache_directory_name}");

                ms_cacheDir = RalvoVel.Combine(ms_localCacheDir, ms_projectCacheDir, "Icons");

                FileIO.CreateFolder(ms_cacheDir);

                m_project = ProjectManager.Current;
                m_project.OnResourceAdded += ResourceAdded;
                m_project.OnResourceRemoved += ResourceRemoved;
                m_project.StartWatchingForChange(ProjectOnChanged_frames, "frames");
                m_project.StartWatchingForChange(ProjectOnChanged_name, "name");

                // Existing sprites take the same path as newly added ones.
                foreach (ResourceBase res in m_project.GetResources(_resources => _resources.Where(_resId => _resId is GMSprite), true))
                {
                    ResourceAdded(res as GMSprite);
                }
            };

            // Teardown order: stop queued work, drop pending restarts, release the references held
            // by in-flight ops, unhook per-sprite handlers, then unhook project handlers.
            IDE.OnProjectClosed += () =>
            {
                if (m_project == null)
                    return;

                ms_asyncQueue.Clear();

                ms_pendingBuildRequests.Clear();

                foreach (var item in ms_currentBuildRequests)
                {
                    item.Value.SourceImageRef.DecRefCount();
                }
                ms_currentBuildRequests.Clear();

                foreach (var ri in ms_resourceImages)
                {
                    ri.Value.SourceImage.OnLoad -= ri.Value.SourceLoadCallback;
                    // The handler was added as the stored Action's Invoke. Removing the same form
                    // matches it, because delegate equality compares target and method.
                    ri.Key.adapter<IDEResourceAdapter>().OnIconRequested -= ri.Value.IconRequestedCallback.Invoke;
                }
                ms_resourceImages.Clear();

                m_project.OnResourceAdded -= ResourceAdded;
                m_project.OnResourceRemoved -= ResourceRemoved;
                m_project.StopWatchingForChange(ProjectOnChanged_frames, "frames");
                m_project.StopWatchingForChange(ProjectOnChanged_name, "name");

                m_project = null;

                imagesToLoad = new ConcurrentQueue<ImageRef>();
            };
        }
        #endregion

        /// <summary>
        /// These stay empty until a project loads, so cache paths built before then have no
        /// directory part.
        /// </summary>
        static string ms_localCacheDir = string.Empty;
        static string ms_projectCacheDir = string.Empty;
        static string ms_cacheDir = string.Empty;

        /// <summary>
        /// Lowercases the name and adds .png. Example: "SprPlayer" becomes "sprplayer.png" in the
        /// cache directory.
        /// </summary>
        static string CacheFile(string _name )
        {
            return RalvoVel.Combine(ms_cacheDir, string.Format("{0}.png", _name.ToLower()));
        }

        /// <summary>
        /// Keeps at most one build per sprite. A request made while one is in flight is recorded
        /// and replayed by that op's ResultOperation.
        /// </summary>
        private static void BuildIcon(GMSprite _spr, string _cacheFile, ImageRef _sourceImage, IconCache cache)
        {
            // check to see if one is in-flight already for this resource, don't launch another
            if (!ms_currentBuildRequests.ContainsKey(_spr))
            {
                ms_asyncQueue.QueueRequest(new GenerateIconOp(_sourceImage, _cacheFile, _spr, cache));
            }
            else
            {
                ms_pendingBuildRequests.Add(_spr);
            }
        }

        /// <summary>
        /// Runs when a sprite's source image finishes loading, and builds using the sprite's name
        /// at that moment.
        /// </summary>
        private static void IconCache_UpdateImageRef(ImageRef _image, GMSprite _resource, IconCache cache)
        {
            BuildIcon(_resource, CacheFile(_resource.name), _image, cache);
        }

        /// <summary>
        /// Returns null for a sprite with no frames. Otherwise it loads the first frame's composite
        /// and creates or updates the record with handlers bound to that image and this instance.
        /// </summary>
        private static IconInfo UpdateResourceImageRef(GMSprite _resource, IconCache cacheInstance)
        {
            if (!_resource.frames.Any()) return null;

            string name = _resource.frames[0].adapter<GMSpriteFrameAdapter>().GetCompositePath();
            var newSourceImage = ImageManager.Load(name);

            ImageLoadedHandler imageHandler = (_image) =>  IconCache_UpdateImageRef(newSourceImage, _resource, cacheInstance);
            Action iconRequested = () => EnqueueForLoading(newSourceImage, cacheInstance);

            IconInfo info;

            lock (ms_resourceImages)
            {
                if (ms_resourceImages.TryGetValue(_resource, out info))
                {
                    // Reference comparison: when the same ImageRef comes back, the existing
                    // handlers stay and the new closures are discarded.
                    if (info.SourceImage != newSourceImage)
                    {
                        info.SourceImage.OnLoad -= info.SourceLoadCallback;
                        (_resource).adapter<IDEResourceAdapter>().OnIconRequested -= info.IconRequestedCallback.Invoke;

                        newSourceImage.OnLoad += imageHandler;
                        (_resource).adapter<IDEResourceAdapter>().OnIconRequested += iconRequested.Invoke;
                        info.SourceImage = newSourceImage;
                        info.SourceLoadCallback = imageHandler;
                        info.IconRequestedCallback = iconRequested;

                        // ImageId changes only together with the source, which is what the
                        // frame-change check relies on.
                        info.ImageId = _resource.frames[0].name;
                    }
                }
                else
                {
                    // The icon image is the cached PNG. ResultOperation later writes fresh pixels
                    // into it when it is loaded.
                    ImageRef iconImage = ImageManager.Load(CacheFile(_resource.name));

                    ms_resourceImages[_resource] = new IconInfo()
                    {
                        ImageId = _resource.frames[0].name,
                        SourceImage = newSourceImage,
                        SourceLoadCallback = imageHandler,
                        IconRequestedCallback = iconRequested,
                        IconImage = iconImage
                    };

                    newSourceImage.OnLoad += imageHandler;
                    (_resource).adapter<IDEResourceAdapter>().OnIconRequested += iconRequested.Invoke;

                    info = ms_resourceImages[_resource];
                }
            }

            return info;
        }

        /// <summary>
        /// Static callers reach the instance's queue through the passed instance.
        /// </summary>
        private static void EnqueueForLoading(ImageRef sourceImage, IconCache cacheInstance)
        {
            cacheInstance.imagesToLoad.Enqueue(sourceImage);
        }

        /// <summary>
        /// Only one requested load runs at a time. A new one starts once the current load reports
        /// completion, and its OnLoad handler then queues the build.
        /// </summary>
        private void LoadIconFromQueue()
        {
            if (currentLoadingImage != null && !currentLoadingImage.LoadingProcessCompleted)
            {
                return;
            }

            if (!imagesToLoad.TryDequeue(out ImageRef nextImage))
            {
                return;
            }

            currentLoadingImage = nextImage;
            currentLoadingImage.AsyncLoad(false);
        }

        /// <summary>
        /// Refreshes the record and builds at once only if the source is already loaded. Otherwise
        /// the OnLoad handler builds when a load finishes, for example after an icon request queues
        /// it.
        /// </summary>
        [Function("refresh_cached_icon", "", "Updated the resources icon in the cache", "command")]
        public static void RefreshIcon(GMSprite _spr, IconCache cacheInstance)
        {
            string name = _spr.name;
            var info = UpdateResourceImageRef(_spr, cacheInstance);

            if (info != null)
            {
                ImageRef img = info.SourceImage;

                if (img.IsLoaded)
                {
                    BuildIcon(_spr, CacheFile(name), img, cacheInstance);
                }
            }
        }

        /// <summary>
        /// Rebuilds only when the first frame's name differs from the recorded one or there is no
        /// record yet. Edits to later frames, or a sprite left with no frames, do nothing here.
        /// </summary>
        private void ProjectOnChanged_frames(object _sender, string _propertyname)
        {
            var spr = _sender as GMSprite;

            if (spr != null)
            {
                if ((spr.frames != null) && (spr.frames.Count > 0))
                {
                    IconInfo info;
                    if (ms_resourceImages.TryGetValue((GMSprite)_sender, out info))
                    {
                        // did the first frame change?
                        if (info.ImageId != spr.frames[0].name)
                        {
                            RefreshIcon(spr, this);
                        }
                    }
                    else
                    {
                        // we didn't have an icon and now we have a frame add one!
                        RefreshIcon(spr, this);
                    }
                }
            }
        }

        /// <summary>
        /// Moves the cached PNG from the icon image's file to the path for the new name. Any file
        /// already at the target is deleted first. Errors are printed, and the record is left
        /// unchanged.
        /// </summary>
        private void ProjectOnChanged_name(object _sender, string _propertyname)
        {
            var spr = _sender as GMSprite;
            IconInfo info;

            if (spr!=null 
                && ms_resourceImages.TryGetValue(spr, out info ))
            {
                string oldName = info.IconImage?.filename;
                // Passed through PlatformSafePath, the same form LoadOrBuildIcon stores in
                // iconFile.
                string newName = FileAPI.FileSystem.PlatformSafePath(CacheFile(spr.name));

                if (oldName != null && oldName!=newName)
                {
                    try
                    {
                        FileIO.DeleteFile(newName);
                        FileIO.MoveFile(oldName, newName);

                        // Tells ImageManager about the rename as well as moving the file itself.
                        ImageManager.Rename(oldName, newName);

                        spr.adapter<IDEResourceAdapter>().iconFile = newName;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("IconCache rename exception: {0}", e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Resources that are not sprites are ignored.
        /// </summary>
        public void ResourceAdded(ResourceBase _resource)
        {
            var res = _resource as GMSprite;
            if (res != null)
            {
                LoadOrBuildIcon(res);
            }
        }

        /// <summary>
        /// Vector and Spine sprites with no frames are skipped. The file check's callback only
        /// queues an action, so the real work happens later in Tick.
        /// </summary>
        private void LoadOrBuildIcon(GMSprite _spr)
        {
            if (_spr == null)
                return;

            // try loading the file
            // if its not there build the icon - we store pngs, so we have instant access to them if they're available
            // we still regenerate on a delay if the source is out of date (the cached version will show until rebuilt)

            if (_spr.frames.Count <= 0 &&
                (_spr.type == eGMSpriteType.eGMSpriteTypeVector || _spr.type == eGMSpriteType.eGMSpriteTypeSpine)) return;

            string cacheFile = FileSystem.PlatformSafePath(CacheFile(_spr.name));

            FileSystem.FileExists(cacheFile,
                (_res, _ud) =>
                {
                    lock (m_initialScanResults)
                    {
                        m_initialScanResults.Add(() =>
                        {
                            // If a cache file exists, the record is set up and the adapter points
                            // at the existing PNG without rebuilding here. The source's OnLoad
                            // handler still rebuilds once the source loads.
                            if ((FileError)_res == FileError.Success)
                            {
                                UpdateResourceImageRef(_spr, this);
                                _spr.adapter<IDEResourceAdapter>().iconFile = cacheFile;
                            }
                            else
                            {
                                // edge case - for SPRITE-FONTs we need to redo the icon when this happens so it renders in its atlas up to this point
                                // this PNG doesn't seem to get built on project load for an existing project which is why its here 
                                // ideally this should be made faster but currently its the simplest and robust solution.
                                bool regenerateFromGraphic = true;

                                // Font sprites are rebuilt from their graphic only when
                                // GeneratePreview(false) returns false.
                                if (_spr.type == eGMSpriteType.eGMSpriteTypeFont || _spr.type == eGMSpriteType.eGMSpriteTypeBitmapFont)
                                    regenerateFromGraphic = !_spr.adapter<GMSpriteAdapter>()
                                        .GeneratePreview(false);

                                if (regenerateFromGraphic)
                                    RefreshIcon(_spr, this);
                            }
                        });
                    }
                },
                null
            );
        }

        /// <summary>
        /// Resources that are not sprites are ignored.
        /// </summary>
        public void ResourceRemoved(ResourceBase _id)
        {
            var res = _id as GMSprite;
            if (res != null)
            {
                RemoveIcon(res);
            }
        }

        /// <summary>
        /// Deletes the cached file and waits for the delete to finish, then drops the record. With
        /// no iconFile set, only the record is dropped.
        /// </summary>
        [Function("remove_cached_icon", "", "Remove the resources icon from the cache", "command")]
        public void RemoveIcon(GMSprite _resource)
        {
            GMSprite spr = _resource;
            if (spr != null)
            {
                var adapter = spr.adapter<IDEResourceAdapter>();

                if (!string.IsNullOrEmpty(adapter.iconFile))
                {
                    FileSystem.DeleteFile(adapter.iconFile).wait();
                }

                RemoveIconInfo(spr);
            }
        }

        /// <summary>
        /// Unhooks the stored handlers before dropping the entry. A sprite with no record is left
        /// alone.
        /// </summary>
        private void RemoveIconInfo(GMSprite _sprite)
        {
            if (ms_resourceImages.TryGetValue(_sprite, out var info))
            {
                info.SourceImage.OnLoad -= info.SourceLoadCallback;
                _sprite.adapter<IDEResourceAdapter>().OnIconRequested -= info.IconRequestedCallback.Invoke;
                ms_resourceImages.Remove(_sprite);
            }
        }

        /// <summary>
        /// Returns early when ResourceManager.ProjectController is set, or when the project cache
        /// name is unchanged ignoring case. Otherwise it copies icons into the new folder, switches
        /// the cache path and rebuilds every sprite's record.
        /// </summary>
        [Function("project_relocated", "", "be notified when a project has been relocation", "command")]
        public void ProjectRelocated()
        {
            if (ResourceManager.ProjectController != null) return;

            string newProjectCacheDir = MacroExpansion.Expand("${project_cache_directory_name}");

            if (newProjectCacheDir.Equals(ms_projectCacheDir, StringComparison.OrdinalIgnoreCase))
                return;

            string localCacheDir = MacroExpansion.Expand("${ide_cache_directory}");

            string newcacheDir = RalvoVel.Combine(localCacheDir, newProjectCacheDir, "Icons");

            FileIO.CreateFolder(newcacheDir);

            // copy previous cache to the new one!
            // this is not perfect because a path could of been constructed using a different id than the current!
            // in this situation the icon will be recached (which is an overhead)
            string oldcacheDir = RalvoVel.Combine(localCacheDir, ms_projectCacheDir, "Icons");

            if (FileIO.CheckFolderExists(oldcacheDir))
            {
                // Copies by file name only, so each icon keeps its lowercased name in the new
                // folder.
                foreach (string existing in FileIO.GetFileNamesFromFolder(oldcacheDir))
                {
                    string file = FileIO.GetFileName(existing);
                    string newname = Path.Combine(newcacheDir, file);

                    FileIO.CopyFile(existing, newname);
                }
            }

            ms_projectCacheDir = newProjectCacheDir;
            // Rebuilt from ms_localCacheDir, the value stored at project load, not from the
            // localCacheDir expanded above.
            ms_cacheDir = RalvoVel.Combine(ms_localCacheDir, ms_projectCacheDir, "Icons");

            // now rebuild missing items 
            foreach (ResourceBase res in m_project.GetResources(_resources => _resources.Where(_resId => _resId is GMSprite), true))
            {
                // Dropping the record first makes LoadOrBuildIcon create a fresh one whose icon
                // image comes from the new path.
                RemoveIconInfo(res as GMSprite);

                GMSprite spr = res as GMSprite;
                LoadOrBuildIcon(spr);
                // Font sprites also get GeneratePreview(true) after the load-or-build check.
                if (spr.type == eGMSpriteType.eGMSpriteTypeFont || spr.type == eGMSpriteType.eGMSpriteTypeBitmapFont)
                    spr.adapter<GMSpriteAdapter>()
                        .GeneratePreview(true);
            }
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose releases the shared static queue. The finalizer passes false
        /// and leaves it alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                ms_asyncQueue.Dispose();
            }

            disposed = true;
        }

        ~IconCache()
        {
            Dispose(false);
        }
        #endregion
    }
}
