/*
 * Keeps each tile set's generated tile map in step with its source sprite image and blocks project
 * saving while any generation is pending. After a project loads, or an import ends, every tile set
 * is registered, and its property changes, its deletion and its image's load results are watched.
 * UpdateTileSet loads the composite image of the sprite's first frame and queues the tile set when
 * a rebuild is requested or the generated map file is missing. Once the image is loaded, a
 * GenerateTileSetOperation is queued on the async queue to build a padded tile atlas on a worker
 * thread, and TileSetProcessed stores the result. Three lists track progress: queued (waiting for
 * the image), processing (request running) and awaiting (needs one more pass when the current one
 * finishes). The first queued item sends "save_blocked", and "save_unblocked" is sent only when
 * both the queued and processing lists are empty.
 */
using System;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins
{
    [ModuleName("Tileset Generation", "Generates tilesets")]
    class TileSetGeneration : IModule
    {
        public void Initialise(ModulePackage _ide)
        {
            this.Package = _ide;
            m_asyncQueue = new AsyncQueue(8); //8 parallel tasks 
            m_alltilesets = new Dictionary<GMTileSet, ImageRef>();
            m_allimages = new List<ImageRef>();
            m_processingtilesets = new List<GMTileSet>();
            m_queuedtilesets = new List<GMTileSet>();
            m_awaitingtilesets = new List<GMTileSet>();

            IDE.OnProjectLoaded += OnLoadProjectComplete;

            m_blockingsave = false;
        }

        public ModulePackage Package { get; private set; }

        [Function("tileset_tick", "ide_tick", "Tick the module...", "command")]
        public void Tick()
        {
            // Completed generation requests are handed back before any new work is queued;
            // property changes collected since the last tick are then rebuilt once per tile set.
            m_asyncQueue.DispatchCompletedRequests(-1);

            if (m_regenerateTilesets.Any())
            {
                foreach (var tileset in m_regenerateTilesets)
                {
                    UpdateTileSet(tileset, true);
                }
                m_regenerateTilesets.Clear();
            }
        }

        #region Private

        private IAsyncQueue m_asyncQueue;
        /// <summary>
        /// Maps each tracked tile set to the image its map is built from; the value stays null
        /// until UpdateTileSet first assigns an image.
        /// </summary>
        private Dictionary<GMTileSet, ImageRef> m_alltilesets;
        /// <summary>
        /// Holds each image whose OnLoadResult is subscribed, once per image, even when several
        /// tile sets share it.
        /// </summary>
        private List<ImageRef> m_allimages;
        private List<GMTileSet> m_processingtilesets, m_queuedtilesets, m_awaitingtilesets;
        /// <summary>
        /// While true, UpdateTileSet ignores every request, so changes made during a project load
        /// do not start generation.
        /// </summary>
        private bool m_loading;
        /// <summary>
        /// Makes sure save_blocked and save_unblocked are sent once each, in matching pairs.
        /// </summary>
        private bool m_blockingsave;
        private GMProject m_project;

        private void OnResourceAdded(ResourceBase _resourceId)
        {
            GMTileSet tileset = _resourceId as GMTileSet;
            if (tileset != null && !m_alltilesets.ContainsKey(tileset))
            {
                // A null image placeholder makes the entry exist before UpdateTileSet reads it,
                // and passing false means generation only runs if the generated map file is
                // missing.
                m_alltilesets.Add(tileset, null);
                tileset.StartWatchingForChange(TileSetChanged);
                tileset.OnDeleted += TileSetDeleted;
                UpdateTileSet(tileset, false);
            }
        }

        private void TileSetProcessed(GMTileSet _tileset, int _tileCount, int _width, int _height, uint[] _data)
        {
            _tileset.adapter<GMTileSetAdapter>().UpdateGeneratedTileMap(_width, _height, _data, _tileCount);
            m_processingtilesets.Remove(_tileset);
            // If the tile set changed while its request was running, it gets a full rebuild now;
            // UnBlockSave comes after this, so a requeued tile set keeps saving blocked.
            if (m_awaitingtilesets.Remove(_tileset))
            {
                UpdateTileSet(_tileset, true);
            }
            UnBlockSave();
        }

        private void TileSetDeleted(object _sender)
        {
            GMTileSet tileset = _sender as GMTileSet;
            if (tileset != null && m_alltilesets.ContainsKey(tileset))
            {
                // img can still be null if the tile set never used a generated map;
                // RemoveImageRefCallback then finds nothing to remove.
                ImageRef img = m_alltilesets[tileset];
                m_alltilesets.Remove(tileset);
                RemoveTileSetCallbacks(tileset);
                m_awaitingtilesets.Remove(tileset);
                m_regenerateTilesets.Remove(tileset);
                if (m_queuedtilesets.Remove(tileset))
                {
                    // Release the reference taken when the tile set was queued.
                    img.DecRefCount();
                    UnBlockSave();
                }
                // This runs after the dictionary entry is removed, so the check inside sees only
                // the remaining tile sets that still use this image.
                RemoveImageRefCallback(img);
            }
        }

        private void RemoveTileSetCallbacks(GMTileSet _tileset)
        {
            _tileset.StopWatchingForChange(TileSetChanged);
            _tileset.OnDeleted -= TileSetDeleted;
        }

        private void AddImageRefCallback(ImageRef _image)
        {
            if (!m_allimages.Contains(_image))
            {
                m_allimages.Add(_image);
                _image.OnLoadResult += ImageChanged;
            }
        }

        private void RemoveImageRefCallback(ImageRef _image)
        {
            // A shared image stays subscribed until no tracked tile set refers to it.
            if (m_allimages.Contains(_image) && !m_alltilesets.Any(_tileset => _tileset.Value == _image))
            {
                m_allimages.Remove(_image);
                _image.OnLoadResult -= ImageChanged;
            }
        }

        private void ImageChanged(ImageRef _sender, bool _success, bool _manualupdate, irect _dirtyRect)
        {
            foreach (var tileset in m_alltilesets.Where(_tileset => _tileset.Value == _sender))
            {
                if (_success)
                {
                    // A queued tile set already holds a reference from UpdateTileSet; a manual
                    // update of an idle tile set takes a new one here, and the worker releases it
                    // once the atlas is built.
                    bool queued = m_queuedtilesets.Contains(tileset.Key);
                    if (queued || _manualupdate)
                    {
                        if (!m_processingtilesets.Contains(tileset.Key))
                        {
                            if (!queued)
                            {
                                _sender.IncRefCount();
                            }
                            SpawnTask(_sender, tileset.Key);
                        }
                        else if (!m_awaitingtilesets.Contains(tileset.Key))
                        {
                            m_awaitingtilesets.Add(tileset.Key);
                        }
                    }
                }
                else // image loading failed, don't generate tileset
                {
                    // Dropping the tile set from both lists lets UnBlockSave release the save
                    // block if nothing else is pending.
                    m_processingtilesets.Remove(tileset.Key);
                    m_queuedtilesets.Remove(tileset.Key);
                    UnBlockSave();
                }
            }
        }

        private void TileSetChanged(object _sender, string _property)
        {
            // Serialisation flags, outputs written by generation and animation data do not change
            // the atlas, so they are ignored.
            if (_property != "isSerialising" && _property != "isDeserialising" && // handled
                _property != "generated_map" && _property != "macroPageTiles" && _property != "autoTileSets" && // don't need to care
                _property != "tile_count" && !_property.Contains("animation") && _property != "out_columns") // encoded in out_tilexxx
            {
                // Sprite sub-properties only count when the path contains "frames":
                // "spriteId.name" is ignored, while "spriteId.frames" and "tileWidth" both trigger
                // a rebuild.
                if (!_property.Contains("spriteId.") || _property.Contains("frames")) // not notified of change to name
                {
                    m_regenerateTilesets.Add(_sender as GMTileSet);
                }
            }
        }

        /// <summary>
        /// A set, so several property changes to one tile set within a single tick cause only one
        /// rebuild in Tick.
        /// </summary>
        private HashSet<GMTileSet> m_regenerateTilesets = new HashSet<GMTileSet>();

        private void UpdateTileSet(GMTileSet _tileset, bool _recreate)
        {
            if (!m_loading && _tileset != null)
            {
                // A tile set can only be in one pipeline stage at a time; a later request is
                // turned into an awaiting mark and handled when the current stage finishes.
                if (m_queuedtilesets.Contains(_tileset) || m_processingtilesets.Contains(_tileset))
                {
                    if (!m_awaitingtilesets.Contains(_tileset))
                    {
                        m_awaitingtilesets.Add(_tileset);
                    }
                    return; // deal with regenerating once other operation has completed
                }

                if (_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap())
                {
                    // The source is the composite of the sprite's first frame, so the sprite must
                    // have at least one frame.
                    ImageRef image = ImageManager.Load(_tileset.spriteId.frames[0].adapter<GMSpriteFrameAdapter>().GetCompositePath());
                    ImageRef oldimage = m_alltilesets[_tileset];
                    // When the sprite's image changes, the load-result subscription moves from the
                    // old image to the new one.
                    if (image != oldimage)
                    {
                        m_alltilesets[_tileset] = image;
                        if (oldimage != null)
                        {
                            RemoveImageRefCallback(oldimage);
                        }
                        AddImageRefCallback(image);
                    }

                    // Without a forced rebuild, generation only happens when the generated map
                    // file cannot be found.
                    if (_recreate || FileSystem.FileExists(_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap()).wait() != FileError.NoError)
                    {
                        m_queuedtilesets.Add(_tileset);
						// This reference keeps the image alive until the worker task releases it
						// after building the atlas.
						image.IncRefCount();
                        BlockSave();
                        if (image.IsLoaded)
                        {
                            SpawnTask(image, _tileset);
                        }
                        // else task will be spawned when OnLoadResult callback is triggered
                    }
                }
            }
        }

        private void SpawnTask(ImageRef _image, GMTileSet _resource)
        {
			// BlockSave is called again here because a manual update from ImageChanged can reach
			// this method without passing through UpdateTileSet.
			BlockSave();
			m_queuedtilesets.Remove(_resource);
			// If the IDE is closing, no request is queued, and the tile set ends up in neither the
			// queued nor the processing list.
			if (!SolbeTec.IDE.ProjectClosing)
			{
				m_processingtilesets.Add(_resource);
				IAsyncRequest request = new GenerateTileSetOperation(_image, _resource, TileSetProcessed);
				m_asyncQueue.QueueRequest(request);
			}
        }

        private void BlockSave()
        {
            if (!m_blockingsave)
            {
                Command.execute("save_blocked");
                m_blockingsave = true;
            }
        }

        private void UnBlockSave()
        {
            // The block is only released when nothing is waiting for an image and nothing is being
            // generated.
            if (m_blockingsave && m_processingtilesets.Count == 0 && m_queuedtilesets.Count == 0)
            {
                m_blockingsave = false;
                Command.execute("save_unblocked");
            }
        }

        #endregion

        #region timing function hooks

        [Function("tile_set_generation_new_proj", "load_project", "Deactivate tile set generation during project load", "function")]
        public void OnLoadProject()
        {
            // Every subscription is dropped and all state is cleared, so nothing from the previous
            // project survives; m_loading then stops UpdateTileSet until OnLoadProjectComplete
            // runs.
            foreach (var tileset in m_alltilesets)
            {
                RemoveTileSetCallbacks(tileset.Key);
            }
            m_alltilesets.Clear();
            foreach (var image in m_allimages)
            {
                image.OnLoadResult -= ImageChanged;
            }
            m_allimages.Clear();
            m_awaitingtilesets.Clear();
            m_processingtilesets.Clear();
            m_queuedtilesets.Clear();
            if (m_project != null)
            {
                m_project.OnResourceAdded -= OnResourceAdded;
                m_project = null;
            }
            m_loading = true;
        }

        [Function("tile_set_generation_import_complete", "import_project_end", "respond to the import complete triggering the generation before the project attempts to save", "command")]
        public void OnImportComplete()
        {
            OnLoadProjectComplete();
        }

        #endregion

        private void OnLoadProjectComplete()
        {
            // With no current project, the method returns and m_loading keeps its value, so
            // generation stays paused.
            if (ProjectManager.Current == null)
            {
                return;
            }
            m_project = ProjectManager.Current;
            m_project.OnResourceAdded += OnResourceAdded;
            // m_loading must be cleared before existing tile sets are registered, or UpdateTileSet
            // would skip every one of them.
            m_loading = false;
            foreach (GMTileSet tileset in ResourcesHelper.RetrieveResourceIdListByType<GMTileSet>())
            {
                OnResourceAdded(tileset);
            }
        }

        public void OnConfigSelected(string _new, string _old)
        {
        }

        #region Tileset Generation

        /// <summary>
        /// Receives the built atlas: the number of tiles it holds, its pixel size and its row-major
        /// pixels.
        /// </summary>
        public delegate void GenerationComplete(GMTileSet _tileset, int _tileCount, int _width, int _height, uint[] _data);

        class GenerateTileSetOperation : IAsyncRequest
        {
            public GenerateTileSetOperation(ImageRef _image, GMTileSet _resource, GenerationComplete _callback)
            {
                m_sourceImage = _image;
                m_resource = _resource;
                m_callback = _callback;
            }

            public Task Execute()
            {
                // All of the work runs on a worker task; it reads only the tile set's values and
                // the image's Raw pixels, and writes into this request's own fields.
                Task task = Task.Run(delegate()
                {
                    int tilewidth = m_resource.tileWidth;
                    int tileheight = m_resource.tileHeight;
                    int hborder = m_resource.out_tilehborder;
                    int vborder = m_resource.out_tilevborder;
                    int imagewidth = m_sourceImage.width;
                    int imageheight = m_sourceImage.height;
                    int tilexoff = m_resource.tilexoff;
                    int tileyoff = m_resource.tileyoff;

                    // Each atlas slot has the tile plus a border on both sides, while tileJump and
                    // columnJump are the source strides including separation; for a 16x16 tile
                    // with 2-pixel borders and 1-pixel separation the slot is 20x20 and the stride
                    // is 17.
                    int borderedTileWidth = tilewidth + hborder * 2;
                    int borderedTileHeight = tileheight + vborder * 2;
                    int tileJump = tilewidth + m_resource.tilehsep;
                    int columnJump = tileheight + m_resource.tilevsep;

                    int columns, rows, tilecount;
                    m_resource.adapter<GMTileSetAdapter>().RetrieveOutputTextureLayout(imagewidth, imageheight, out columns, out rows, out tilecount);

                    int atlaswidth = columns * borderedTileWidth;
                    int atlasheight = rows * borderedTileHeight;

                    // Reduce the atlas to the maximum texture size..
                    int maxTextureSize = TextureHelper.GetTextureMaxSize();
                    // When the atlas is too wide, the slot and tile are clamped to the limit and
                    // the border shrinks to whatever space is left; then the column count is
                    // refitted. For example, a limit of 1024 with 20-pixel slots gives 51 columns
                    // and a width of 1020.
                    if(atlaswidth > maxTextureSize)
                    {
                        // Reduce the border sizes first..
                        borderedTileWidth = Math.Min(maxTextureSize, borderedTileWidth);
                        tilewidth = Math.Min(maxTextureSize, tilewidth);
                        hborder = Math.Min(hborder, (int)Math.Floor((borderedTileWidth - tilewidth) * 0.5f)); 

                        columns = Math.Max(1, (int)Math.Floor((float)maxTextureSize / (float)borderedTileWidth));
                        atlaswidth = columns * borderedTileWidth;

                        // Fewer columns or rows means fewer slots, so the tile count is capped to
                        // what still fits.
                        tilecount = Math.Min(tilecount, rows * columns);
                    }
                    if (atlasheight > maxTextureSize)
                    {
                        // Reduce the border sizes first..
                        borderedTileHeight = Math.Min(maxTextureSize, borderedTileHeight);
                        tileheight = Math.Min(maxTextureSize, tileheight);
                        vborder = Math.Min(vborder, (int)Math.Floor((borderedTileHeight - tileheight) * 0.5f)); 

                        rows = Math.Max(1, (int)Math.Floor((float)maxTextureSize / (float)borderedTileHeight));
                        atlasheight = rows * borderedTileHeight;

                        tilecount = Math.Min(tilecount, rows * columns);
                    }

                    // Both buffers are row-major, so pixel (x, y) is at y * width + x; the atlas
                    // width is atlaswidth and the source width is imagewidth.
                    uint[] data = new uint[atlaswidth * atlasheight];
                    uint[] source = m_sourceImage.Raw;

                    // This is the first interior pixel of slot 0, which gets a checker pattern
                    // instead of image data; its border pixels stay zero.
                    int currentTileDataIndex = vborder * atlaswidth + hborder;

                    // Create the checkerboard..
                    uint checkerColA = 0xFF000000;
                    uint checkerColB = 0xFFFFFFFF;
                    // The checker square side is a quarter of the smaller tile side, rounded up
                    // and at least 1; for a 16x16 tile, rows and columns flip colour every 4
                    // pixels.
                    int checkerSize = (int)Math.Ceiling(Math.Max(1, Math.Min(tilewidth, tileheight) / 4.0f));
                    float checkerInc = 1.0f / checkerSize;
                    for (int checkery = 0; checkery < tileheight; ++checkery)
                    {
                        int cy = (int)(((checkery * checkerInc) % 2));
                        for (int checkerx = 0; checkerx < tilewidth; ++checkerx)
                        {
                            int cx = (int)((checkerx * checkerInc) % 2) + cy;
                            uint checkerCol = (cx % 2 == 0) ? checkerColA : checkerColB;
                            data[currentTileDataIndex + checkery * atlaswidth + checkerx] = checkerCol;
                        }
                    }

                    // Tiles are only copied when the first tile at the offset lies fully inside
                    // the image.
                    if ((tilexoff + tilewidth <= imagewidth) && (tileyoff + tileheight <= imageheight))
                    {
                        // The atlas walk starts at slot 1 (jumper is one slot width), and the
                        // source walk starts one stride to the right of the offset.
                        int tilex = tilexoff + tileJump;
                        int jumper = borderedTileWidth;
                        int tiley = tileyoff;
                        int columnStart = 0;
                        for (int it = 1; it < tilecount; ++it)
                        {
                            // When the next source tile would run past the image's right edge, the
                            // walk returns to the x offset and moves down one row stride.
                            if (tilex + tilewidth > imagewidth)
                            {
                                tilex = tilexoff;
                                tiley += columnJump;
                            }
                            // When the atlas slot position reaches the atlas width, it wraps to
                            // the start of the next slot row.
                            if (jumper >= atlaswidth)
                            {
                                jumper = 0;
                                columnStart += borderedTileHeight;
                            }

                            // Do the corners..
                            int rowEnd = columnStart + tileheight + vborder;
                            // For slot x 20 and row 0, with a 16x16 tile and 2-pixel borders,
                            // columnEnd is 38 and rowEnd is 18: the right and bottom border strips
                            // of that 20x20 slot.
                            int columnEnd = jumper + tilewidth + hborder;

                            int sourceTopRowIndex = tiley * imagewidth;
                            int sourceBottomRowIndex = (tiley + tileheight - 1) * imagewidth;
                            // This holds the x of the tile's last source column, which is used for
                            // the right-hand corners and edge.
                            int sourceLeftColIndex = tilex + tilewidth - 1;

                            // These are the top-left pixels of the slot's four corner blocks, in
                            // order: top-left, top-right, bottom-left and bottom-right.
                            int[] startLocations = new int[] { 
                                        columnStart * atlaswidth + jumper, columnStart * atlaswidth + columnEnd,
                                        rowEnd * atlaswidth + jumper, rowEnd * atlaswidth + columnEnd
                                    };
                            uint[] colours = new uint[]{
                                            source[sourceTopRowIndex + tilex], source[sourceTopRowIndex + sourceLeftColIndex],
                                            source[sourceBottomRowIndex + tilex], source[sourceBottomRowIndex + sourceLeftColIndex]
                                        };

                            // Each corner block of hborder by vborder pixels is filled with the
                            // matching corner pixel of the source tile.
                            for (int rowoff = 0; rowoff < vborder; ++rowoff)
                            {
                                for (int coloff = 0; coloff < hborder; ++coloff)
                                {
                                    int rowPixelOffset = rowoff * atlaswidth + coloff; //don't put them into array index yet

                                    for (int i = 0; i < 4; ++i)
                                    {
                                        data[startLocations[i] + rowPixelOffset] = colours[i];
                                    }
                                }
                            }

                            // Do the edges (including horizontal..)
                            for (int voff = 0; voff < vborder; ++voff)
                            {
                                // The top border repeats the tile's first source row and the
                                // bottom border repeats its last, for each of the vborder rows.
                                for (int hoff = 0; hoff < tilewidth; ++hoff)
                                {
                                    int sourceOffset = voff * atlaswidth + hoff;

                                    // Upper and lower edge..
                                    data[startLocations[0] + hborder + sourceOffset] = source[sourceTopRowIndex + tilex + hoff];
                                    data[startLocations[2] + hborder + sourceOffset] = source[sourceBottomRowIndex + tilex + hoff];
                                }
                            }

                            // Do the edges (including vertical..)
                            for (int voff = 0; voff < tileheight; ++voff)
                            {
                                // The left border repeats the tile's first source column and the
                                // right border its last, across hborder pixels for each tile row.
                                for (int hoff = 0; hoff < hborder; ++hoff)
                                {
                                    int sourceOffset = voff * atlaswidth + hoff;

                                    // Left and right edge..
                                    data[startLocations[0] + vborder * atlaswidth + sourceOffset] 
                                        = source[sourceTopRowIndex + voff * imagewidth + tilex];
                                    data[startLocations[1] + vborder * atlaswidth + sourceOffset] 
                                        = source[sourceTopRowIndex + voff * imagewidth + sourceLeftColIndex];
                                }
                            }

                            // Do the body..
                            currentTileDataIndex = (columnStart + vborder) * atlaswidth + jumper + hborder;
                            int sourceDataIndex = tiley * imagewidth + tilex;
                            for (int vtilesize = 0; vtilesize < tileheight; ++vtilesize)
                            {
                                for (int htilesize = 0; htilesize < tilewidth; ++htilesize)
                                {
                                    data[currentTileDataIndex + vtilesize * atlaswidth + htilesize] = source[sourceDataIndex + vtilesize * imagewidth + htilesize];
                                }
                            }

                            tilex += tileJump;
                            jumper += borderedTileWidth;
                        }
                    }

                    // These results are read back by ResultOperation, which passes them to the
                    // callback.
                    m_data = data;
                    m_width = atlaswidth;
                    m_height = atlasheight;
                    m_tileCount = tilecount;
                    // This releases the reference taken in UpdateTileSet or ImageChanged, so each
                    // queued request frees exactly one.
                    m_sourceImage.DecRefCount(); //release this reference before the resource frees it in ResultOperation
                });
                task.ConfigureAwait(false);
                return task;
            }

            public void ResultOperation()
            {
                m_callback(m_resource, m_tileCount, m_width, m_height, m_data);
            }

            public int Priority { get; set; }

            /// <summary>
            /// A null request sorts before this one; this class never assigns Priority, so its own
            /// requests compare equal.
            /// </summary>
            public int CompareTo(IAsyncRequest other)
            {
                if (other == null)
                    return 1;

                return Priority.CompareTo(other.Priority);
            }

            private ImageRef m_sourceImage;
            private GMTileSet m_resource;
            private GenerationComplete m_callback;
            private int m_tileCount, m_width, m_height;
            private uint[] m_data;

            #region IDisposable Support
            private bool disposed; // To detect redundant calls

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    disposed = true;
                }
            }

            ~GenerateTileSetOperation()
            {
                Dispose();
            }
            #endregion
        }
        #endregion Tileset Generation

        #region IDisposable Support
        private bool disposed; // To detect redundant calls

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The async queue is only disposed on an explicit Dispose call, not from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    m_asyncQueue.Dispose();
                }

                disposed = true;
            }
        }

        ~TileSetGeneration()
        {
            Dispose(false);
        }
        #endregion
    }
}
