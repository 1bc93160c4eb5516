/*
 * Builds padded tile-map textures for tileset resources from their sprite's composite image, doing
 * the pixel work on an async queue. The module maps each tileset to its source ImageRef and reacts
 * to tileset property changes and image load results. A tileset moves through three lists: queued
 * (waiting for its image to load), processing (task running) and awaiting (needs another pass once
 * the current one finishes). Tick dispatches finished requests, whose callback stores the pixels
 * and may start a follow-up pass, and then regenerates tilesets flagged since the last tick.
 * Saving is blocked through commands while anything is queued or processing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CorePlugins.Attributes;
using SolbeTec.FileAPI;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using Core.CoreOS.FileAPI;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.MiscPlugins {
    [global::CorePlugins.Attributes.Module("Tileset Generation", "Generates tilesets")]
    internal class TileSetGeneration : IProvideIDE, IDisposable, IShortcutContext {
        /// <summary>
        /// Receives the finished output: the tileset, the number of tiles written, the output size
        /// in pixels and the pixel array of width times height.
        /// </summary>
        public delegate void GenerationComplete(GMTileSet _tileset, int _tileCount, int _width, int _height, uint[] _data);

        /// <summary>
        /// One generation request: Execute builds the pixels on a thread-pool task and keeps them
        /// in fields, and ResultOperation later hands them to the callback, so it must run after
        /// the task has finished.
        /// </summary>
        class GenerateTileSetOperation : IAsyncRequest {
            private ImageRef m_sourceImage;
            private GMTileSet m_resource;
            private GenerationComplete m_callback;

            private int m_tileCount;
            private int m_width;
            private int m_height;
            private uint[] m_data;
            private bool disposed;

            public int Priority { get; set; }


            public GenerateTileSetOperation(ImageRef _image, GMTileSet _resource, GenerationComplete _callback) {
                m_sourceImage = _image;
                m_resource = _resource;
                m_callback = _callback;
            }

            public Task Execute() {
                var task = Task.Run(() => {
                    //Grab data and initialise
                    int tw = m_resource.tileWidth;
                    int th = m_resource.tileHeight;
                    int ob = m_resource.out_tilehborder;
                    int vb = m_resource.out_tilevborder;
                    int iw = m_sourceImage.width;
                    int ih = m_sourceImage.height;
                    int ox = m_resource.tilexoff;
                    int oy = m_resource.tileyoff;

                    // Each output cell is the tile plus a border on both sides, e.g. tw 16 and ob
                    // 2 give ntw 20.
                    int ntw = (tw + ob * 2);
                    int nth = (th + vb * 2);
                    // Source stride between neighbouring tiles, including the separation gap.
                    int pitch = tw + m_resource.tilehsep;
                    int breadth = th + m_resource.tilevsep;

                    // The adapter decides how many columns, rows and tiles the output holds for
                    // this image size.
                    m_resource.adapter<GMTileSetAdapter>().RetrieveOutputTextureLayout(iw, ih, out int columns, out int rows, out int tileCount);
                    int otw = columns * ntw;
                    int oth = rows * nth;

                    //Check if the tile size is larger than max texture size, in which case we need to band the tiles
                    int maxSize = TextureHelper.GetTextureMaxSize();
                    // If the output row is wider than the texture limit, tile and cell widths are
                    // clamped and columns recounted so columns times ntw fits, with at least one
                    // column; e.g. maxSize 4096 and ntw 20 give 204 columns and otw 4080. Tiles
                    // beyond rows times columns are dropped.
                    if (otw > maxSize) {
                        ntw = Math.Min(maxSize, ntw);
                        tw = Math.Min(maxSize, tw);
                        // The border may use at most half of what the clamped cell leaves beyond
                        // the clamped tile.
                        ob = Math.Min(ob, (int)Math.Floor((ntw - tw) * 0.5f));
                        columns = Math.Max(1, (int)Math.Floor(maxSize / (float)ntw));
                        otw = columns * ntw;
                        tileCount = Math.Min(tileCount, rows * columns);
                    }

                    // Same banding for height: clamp rows so rows times nth fits the limit, and
                    // cap tileCount again.
                    if (oth > maxSize) {
                        nth = Math.Min(maxSize, nth);
                        th = Math.Min(maxSize, th);
                        vb = Math.Min(vb, (int)Math.Floor((nth - th) * 0.5f));
                        rows = Math.Max(1, (int)Math.Floor(maxSize / (float)nth));
                        oth = rows * nth;
                        tileCount = Math.Min(tileCount, rows * columns);
                    }

                    //outputs
                    uint[] od = new uint[otw * oth];
                    uint[] id = m_sourceImage.Raw;
                    // Points at the inner tile area of cell 0, skipping vb border rows and ob
                    // border columns.
                    int dx = vb * otw + ob; //running tile destination data offset

                    //Some colours for filling the gaps in our tiles where they exceed our tile map;
                    const uint opaqueColor1 = 0xFF000000;
                    const uint opaqueColor2 = 0xFFFFFFFF;

                    // Cell 0 gets a black and white checker; squares are a quarter of the smaller
                    // tile side, rounded up and at least 1, so a 16x16 tile gives 4x4 squares.
                    // Only its interior is written, so its border stays zero.
                    int blockSize = (int)Math.Ceiling(Math.Max(1.0f, (Math.Min(tw, th)/4.0f)));
                    float blockFraction = 1.0f / blockSize; //invert so multiplications instead of division
                    for (int i = 0; i < th; ++i) {
                        // Parity of the checker row; combined below with the column parity so
                        // adjacent squares alternate.
                        int parityCol = (int)((i * blockFraction) % 2.0f);
                        //use this to select which to use for fill
                        for (int j = 0; j < tw; ++j) {
                            uint color = (((int)((j * blockFraction) % 2.0f) + parityCol) % 2 == 0) ? opaqueColor1 : opaqueColor2;
                            od[dx + i * otw + j] = color;
                        }
                    }

                    // Tiles are copied only when the first tile at the offset fits inside the
                    // image; otherwise the output holds just the checker cell.
                    if (ox + tw <= iw && oy + th <= ih) {
                        int isx = ox + pitch;
                        int dsx = ntw;
                        int isy = oy;
                        int dsy = 0;
                        // Starts at 1 because cell 0 holds the checker, so source tile 1 (ox plus
                        // pitch) lands in output cell 1.
                        for (int tidx = 1; tidx < tileCount; ++tidx) {
                            //Increment and check the row/col
                            if (isx + tw > iw) {
                                isx = ox;
                                isy += breadth;
                            }

                            // Moves the destination to the next cell row once the column position
                            // reaches the output width.
                            if (dsx >= otw) {
                                dsx = 0;
                                dsy += nth;
                            }

                            //wrap
                            int dex = dsy + th + vb;
                            int dsxb = dsx + tw + ob;

                            // Origins of the four corner blocks of this cell, in the same order as
                            // the source corners below.
                            int di = dsy * otw + dsx; //destination - top left
                            int db = dsy * otw + dsxb; //destination - top right
                            int tdi = dex * otw + dsx; //destination_bottom left
                            int tdb = dex * otw + dsxb; //destination - bottom right
                            int[] destinationWorkCells = new int[] { di, db, tdi, tdb };

                            // Indices of the four corner pixels of the source tile.
                            int is_tl = isy * iw + isx;
                            int is_tr = isy * iw + (isx + tw - 1);
                            int is_bl = ((isy + th - 1) * iw) + isx;
                            int is_br = ((isy + th - 1) * iw) + (isx + tw - 1);
                            uint[] sourceWorkCells = new uint[] { id[is_tl], id[is_tr], id[is_bl], id[is_br] };

                            //Fill the corners using the corner pixels of the source tile
                            for (int n = 0; n < vb; ++n) {
                                for (int m = 0; m < ob; ++m) {
                                    int oi = n * otw + m;
                                    for (int k = 0; k < 4; ++k) {
                                        od[destinationWorkCells[k] + oi] = sourceWorkCells[k];
                                    }
                                }
                            }

                            //fill in the borders by just projecting the working lines 
                            for (int n = 0; n < vb; ++n) {
                                for (int m = 0; m < tw; ++m) {
                                    //Work rows

                                    int oi = n * otw + m;
                                    od[destinationWorkCells[0] + ob + oi] = id[is_tl + m]; //top left
                                    od[destinationWorkCells[2] + ob + oi] = id[is_bl + m]; //bottom left
                                }
                            }

                            // Left and right borders repeat each row's first and last pixel ob
                            // times, starting below the vb top rows.
                            for (int n = 0; n < th; ++n) {
                                for (int m = 0; m < ob; ++m) {
                                    //Work columns
                                    int oi = n * otw + m;
                                    od[destinationWorkCells[0] + vb * otw + oi] = id[isy * iw + isx + n * iw];
                                    od[destinationWorkCells[1] + vb * otw + oi] = id[isy * iw + isx + (tw - 1) + n * iw];
                                }
                            }

                            // fill in the main body
                            di = ((dsy + vb) * otw + dsx + ob); //destination - top left
                            int si = (isy * iw + isx);

                            for (int i = 0; i < th; ++i) {
                                for (int j = 0; j < tw; ++j) {
                                    od[di + i * otw + j] = id[si + i * iw + j];
                                }
                            }

                            isx += pitch;
                            dsx += ntw;
                        }
                    }

                    //Assign
                    m_data = od;
                    m_width = otw;
                    m_height = oth;
                    m_tileCount = tileCount;

                    //free
                    m_sourceImage.DecRefCount();
                });
                task.ConfigureAwait(false);
                return task;
            }
            /// <summary>
            /// Forwards what Execute produced; for this module the callback is TileSetProcessed.
            /// </summary>
            public void ResultOperation() {
                m_callback(m_resource, m_tileCount, m_width, m_height, m_data);
            }

            /// <summary>
            /// Orders requests by Priority; a null request counts as lower.
            /// </summary>
            public int CompareTo(IAsyncRequest other) {
                if (other == null) {
                    return 1;
                } else {
                    return Priority.CompareTo(other.Priority);
                }
            }

            /// <summary>
            /// Only marks the flag; the source image's reference is released by Execute, not here.
            /// </summary>
            public void Dispose() {
                Dispose(true);
                System.GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing) {
                if (!disposed) {
                    disposed = true;
                }
            }

            ~GenerateTileSetOperation() {
                Dispose();
            }
        }


        public ModulePackage Package { get; private set; }


        /// <summary>
        /// Completed requests are dispatched first, so their callbacks run before this tick's
        /// regenerations.
        /// </summary>
        [PluginFunction("tileset_tick", "ide_tick", "Tick the module...", "command")]
        public void Tick() {
            m_asyncQueue.DispatchCompletedRequests(-1);

            //Regen stuff
            if (m_regenerateTilesets.Any()) {
                // The set holds each tileset once however many properties changed; all are rebuilt
                // with recreate and the set is emptied.
                foreach (var set in m_regenerateTilesets) {
                    UpdateTileSet(set, true);
                }
                m_regenerateTilesets.Clear();
            }
        }

        /// <summary>
        /// Creates the tracking collections and subscribes to project load events; tilesets are
        /// registered only when a load completes.
        /// </summary>
        public void Initialise(ModulePackage _ide) {
            Package = _ide;
            m_asyncQueue = new AsyncQueue(8);

            m_alltilesets = new Dictionary<GMTileSet, ImageRef>();
            m_allimages = new List<ImageRef>();

            m_processingtilesets = new List<GMTileSet>();
            m_queuedtilesets = new List<GMTileSet>();
            m_awaitingtilesets = new List<GMTileSet>();

            IDE.OnProjectLoadBegun.DoEveryTime(OnLoadProjectBegin);
            IDE.OnProjectLoaded.DoEveryTime(OnLoadProjectComplete);

            m_blockingsave = false;
        }

        /// <summary>
        /// Registers a new tileset once with no image yet, subscribes to its changes and deletion,
        /// and generates only if no generated file exists.
        /// </summary>
        private void OnResourceAdded(ResourceBase _resourceId) {
            if (_resourceId is GMTileSet tile_set) {
                //init the image
                if (!m_alltilesets.ContainsKey(tile_set)) {
                    m_alltilesets.Add(tile_set, null);
                    tile_set.StartWatchingForChange(TileSetChanged);
                    tile_set.OnDeleted += TileSetDeleted;
                    UpdateTileSet(tile_set, false);
                }
            }
        }

        /// <summary>
        /// Hands the pixels to the adapter, then, if a request arrived while this pass ran, starts
        /// a fresh pass before trying to unblock saving.
        /// </summary>
        private void TileSetProcessed(GMTileSet _tileset, int _tileCount, int _width, int _height, uint[] _data) {
            _tileset.adapter<GMTileSetAdapter>().UpdateGeneratedTileMap(_width, _height, _data, _tileCount);

            m_processingtilesets.Remove(_tileset);
            if (m_awaitingtilesets.Remove(_tileset)) {
                UpdateTileSet(_tileset, true);
            }

            UnBlockSave();
        }

        /// <summary>
        /// Drops the tileset from every tracking collection; if it was still queued, the reference
        /// taken in UpdateTileSet is released here since no task will release it.
        /// </summary>
        private void TileSetDeleted(object _sender) {
            var tile_set = _sender as GMTileSet;
            if (tile_set != null && m_alltilesets.ContainsKey(tile_set)) {
                var tile_image = m_alltilesets[tile_set];
                m_alltilesets.Remove(tile_set);
                m_awaitingtilesets.Remove(tile_set);
                m_regenerateTilesets.Remove(tile_set);
                if (m_queuedtilesets.Remove(tile_set) && tile_image != null) {
                    tile_image.DecRefCount();
                }

                // The dictionary entry is already gone, so the image's callback is removed unless
                // another tileset still uses it.
                RemoveTileSetCallbacks(tile_set);
                RemoveImageRefCallback(tile_image);
                UnBlockSave();
            }
        }

        private void RemoveTileSetCallbacks(GMTileSet _tileset) {
            _tileset.StopWatchingForChange(TileSetChanged);
            _tileset.OnDeleted -= TileSetDeleted;
        }

        /// <summary>
        /// Subscribes once per image even when several tilesets share it.
        /// </summary>
        private void AddImageRefCallback(ImageRef _image) {
            if (!m_allimages.Contains(_image)) {
                m_allimages.Add(_image);
                _image.OnLoadResult.DoEveryTime(ImageChanged);
            }
        }

        /// <summary>
        /// Unsubscribes only when no tileset maps to the image any more, so callers must update the
        /// dictionary first.
        /// </summary>
        private void RemoveImageRefCallback(ImageRef _image) {
            if (m_allimages.Contains(_image)) {
                if (!m_alltilesets.Any(_tileset => _tileset.Value == _image)) {
                    m_allimages.Remove(_image);
                    _image.OnLoadResult.Remove(ImageChanged);
                }
            }
        }

        /// <summary>
        /// On a successful load, tilesets using this image that are queued or hit by a manual
        /// update get a task; if one is already running they are marked awaiting. Queued tilesets
        /// already hold a reference from UpdateTileSet, others take one here.
        /// </summary>
        private void ImageChanged(ImageRef _sender, bool _success, bool _manualupdate, irect _dirtyRect) {
            foreach (var _tileset in m_alltilesets.Where(_tileset => _tileset.Value == _sender)) {
                if (_success) {
                    bool queued = m_queuedtilesets.Contains(_tileset.Key);
                    if (queued || _manualupdate) {
                        //spawn a new task for this image
                        //but check there isn't a task running for it
                        if (!m_processingtilesets.Contains(_tileset.Key)) {
                            if (!queued) {
                                _sender.IncRefCount();
                            }
                            SpawnTask(_sender, _tileset.Key);
                        } else {
                            if (!m_awaitingtilesets.Contains(_tileset.Key)) {
                                m_awaitingtilesets.Add(_tileset.Key);
                            }
                        }
                    }
                } else {
                    //We need to unblock on errors
                    m_processingtilesets.Remove(_tileset.Key);
                    m_queuedtilesets.Remove(_tileset.Key);
                    UnBlockSave();
                }
            }
        }

        private void TileSetChanged(object _sender, string _property) {
            // Changes to the listed properties, to any property containing animation, and to
            // sprite sub-properties not containing frames are ignored; the rest flag the tileset
            // for rebuilding on the next Tick.
            if (_property != "isSerialising" && _property != "isDeserialising" && _property != "generated_map" && _property != "macroPageTiles" && _property != "autoTileSets" && _property != "tile_count" && !_property.Contains("animation") && _property != "out_columns") {
                if (!_property.Contains("spriteId.") || _property.Contains("frames")) {
                    if (_sender is GMTileSet gmTileSet) {
                        m_regenerateTilesets.Add(gmTileSet);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing during project load. A tileset already queued or processing is only marked
        /// awaiting; otherwise, when the adapter uses a generated map, its source image is
        /// refreshed and a pass is queued if recreate is set or the generated file is missing.
        /// </summary>
        private void UpdateTileSet(GMTileSet _tileset, bool _recreate) {
            if (!m_loading && _tileset != null) {
                if (m_queuedtilesets.Contains(_tileset) || m_processingtilesets.Contains(_tileset)) {
                    if (!m_awaitingtilesets.Contains(_tileset)) {
                        m_awaitingtilesets.Add(_tileset);
                    }
                } else {
                    //obtain the source texture
                    if (_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap()) {
                        // Takes the composite of the sprite's first frame, so the sprite must have
                        // at least one frame.
                        var tex = ImageManager.Load(_tileset.spriteId.frames[0].adapter<GMSpriteFrameAdapter>().GetCompositePath(), false);
                        var old_tex = m_alltilesets[_tileset];

                        // The dictionary is updated before RemoveImageRefCallback so the old image
                        // no longer counts as in use by this tileset.
                        if (old_tex != tex) {
                            //update the source image ref
                            m_alltilesets[_tileset] = tex;

                            if (old_tex != null) {
                                RemoveImageRefCallback(old_tex);
                            }
                            AddImageRefCallback(tex);
                        }

                        // The file check is waited on synchronously before deciding.
                        if (_recreate || FileSystem.FileExists(_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap()).wait() != FileError.OK) {
                            //spawn the task
                            //add us to the queued tilesets
                            m_queuedtilesets.Add(_tileset);
                            tex.IncRefCount();
                            BlockSave();

                            //test if we already have the texture loaded by the time we got here
                            //if so we must process now
                            if (tex.IsLoaded) {
                                SpawnTask(tex, _tileset);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the tileset from queued to processing and queues the request; if the project is
        /// closing, nothing is queued and the tileset leaves both lists.
        /// </summary>
        private void SpawnTask(ImageRef _image, GMTileSet _resource) {
            BlockSave();

            m_queuedtilesets.Remove(_resource);
            if (!IDE.ProjectClosing) {
                m_processingtilesets.Add(_resource);
                IAsyncRequest operation = new GenerateTileSetOperation(_image, _resource, TileSetProcessed);
                m_asyncQueue.QueueRequest(operation);
            }
        }

        /// <summary>
        /// The flag keeps save_blocked from being sent twice in a row.
        /// </summary>
        private void BlockSave() {
            if (!m_blockingsave) {
                Command.execute("save_blocked");
                m_blockingsave = true;
            }
        }

        /// <summary>
        /// Unblocks only when nothing is queued or processing; the awaiting list is not checked.
        /// </summary>
        private void UnBlockSave() {
            if (m_blockingsave && m_processingtilesets.Count == 0 && m_queuedtilesets.Count == 0) {
                m_blockingsave = false;
                Command.execute("save_unblocked");
            }
        }

        /// <summary>
        /// Unsubscribes every tileset and image and clears tracking; m_loading then makes
        /// UpdateTileSet ignore calls until loading completes.
        /// </summary>
        public void OnLoadProjectBegin() {
            //Clear allthe callbacks		
            if (m_alltilesets != null) {
                foreach (var pair in m_alltilesets) {
                    RemoveTileSetCallbacks(pair.Key);
                }

                m_alltilesets.Clear();
            }

            if (m_allimages != null) {
                foreach (var image in m_allimages) {
                    image.OnLoadResult.Remove(ImageChanged);
                }

                m_allimages.Clear();
            }

            m_awaitingtilesets.Clear();
            m_processingtilesets.Clear();
            m_queuedtilesets.Clear();

            if (m_project != null) {
                m_project.OnResourceAdded -= OnResourceAdded;
                m_project = null;
            }

            m_loading = true;
        }

        /// <summary>
        /// With a current project, subscribes to resource additions, clears m_loading and registers
        /// every existing tileset through OnResourceAdded.
        /// </summary>
        void OnLoadProjectComplete() {

            if (ProjectManager.Current == null) {
                return;
            }

            m_project = ProjectManager.Current;
            m_project.OnResourceAdded += OnResourceAdded;
            m_loading = false;

            foreach (var tile_set in ResourcesHelper.RetrieveResourceIdListByType<GMTileSet>()) {
                OnResourceAdded(tile_set);
            }
        }

        public void OnConfigSelected(string _new, string _old) {
        }
        /// <summary>
        /// Filled by TileSetChanged and drained by Tick.
        /// </summary>
        private HashSet<GMTileSet> m_regenerateTilesets = new HashSet<GMTileSet>();

        #region Dispose
        private IAsyncQueue m_asyncQueue;

        /// <summary>
        /// Each tracked tileset's current source image, null until UpdateTileSet first loads one.
        /// </summary>
        private Dictionary<GMTileSet, ImageRef> m_alltilesets;  //source images
        /// <summary>
        /// Images whose load results this module is subscribed to.
        /// </summary>
        private List<ImageRef> m_allimages; //source images

        /// items are removed from processing as they complete
        private List<GMTileSet> m_processingtilesets;
        /// <summary>
        /// Tilesets in this list hold a reference on their image until a task releases it.
        /// </summary>
        private List<GMTileSet> m_queuedtilesets; //awaiting image load
        private List<GMTileSet> m_awaitingtilesets; //queued for another item

        private bool m_loading;
        private bool m_blockingsave;

        private GMProject m_project;

        /// <summary>
        /// Standard dispose pattern; only the async queue is released, and only when called through
        /// Dispose rather than the finalizer.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        private bool disposed;
        protected virtual void Dispose(bool disposing) {
            if (!disposed)
            {
                if (disposing)
                {
                    ((IDisposable)m_asyncQueue).Dispose();
                    // dispose managed resources
                }
                disposed = true;
            }
        }

        ~TileSetGeneration() {

            Dispose(false);
        }
        #endregion
    }
}
