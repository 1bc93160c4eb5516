/*
 * Draws one tile layer of a room, or the free-standing macro-page tile map of a tileset, and
 * passes mouse and keyboard input on it to the selected tile tool. Model state arrives through
 * BoundLayer or TileSet, whose setters choose LayerTileMap and the tileset texture and hook change
 * events that set RequireRender. TileLayer_Process advances the animation frame and the
 * selection-outline phase on each tick. TileLayer_RenderTiles asks the active tool for a preview,
 * then batches quads into three static PrimitiveBuilders that every instance shares under one
 * writer lock. Mouse events from the layer and its PanArea are converted to tile coordinates and
 * handed to the tool's MouseDown, MouseMove and MouseUp.
 */
using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using SolbeTec.Plugins.CorePlugins.RoomEditor;
using SolbeTec.Plugins.CorePlugins.TileSetEditor;
using SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes;

namespace SolbeTec.Plugins.CorePlugins.RoomEditorTools
{
    /// <summary>
    /// Works in two modes, fixed at construction by m_isBoundToLayer. When bound, it follows a
    /// GMRTileLayer in the room editor, whose position and tiles drive it. When unbound, it shows a
    /// tileset's macroPageTiles inside a PanArea and sizes itself to that map. Many members branch
    /// on this flag.
    /// </summary>
    public class RoomEditor_TileLayer : GUIBase, IRoomLayerContents
    {

        #region --- Constants ---

        /// <summary>
        /// Vertex cap per builder batch. Every quad adds 6 vertices, so 30000 allows 5000 quads
        /// before a batch is ended and the builder reset. It is also the capacity passed when the
        /// builders are created.
        /// </summary>
        private int MAX_VERTS = 30000;

        #endregion

        #region --- Static ---

        // We need to lock on tile builder initialisation and never release until it is freed up, because 
        // there can be multiple rendering threads at one time, and they must wait for one to finish having
        // built the vertex data before continuing (this only engages with alternative scene view rendering, i.e. code snippet editor)

        private static System.Threading.ReaderWriterLock ms_TileBuilderLock = new System.Threading.ReaderWriterLock();
        /// <summary>
        /// The three builders are created lazily by LockAndAllocateTileBuilders and shared by all
        /// tile layers. ms_TileBuilder takes tileset tiles, whole-layer invalid tiles and selection
        /// outlines; ms_InvalidTileBuilder takes out-of-range indices; ms_OverlayTileBuilder takes
        /// untextured overlay colours.
        /// </summary>
        private static PrimitiveBuilder ms_TileBuilder = null;
        private static PrimitiveBuilder ms_InvalidTileBuilder = null;
        private static PrimitiveBuilder ms_OverlayTileBuilder = null;

        /// <summary>
        /// Frees the shared builders at shutdown. It first takes the writer lock with an infinite
        /// timeout (-1), so it waits for any render still filling a builder. It releases the lock
        /// after all three are nulled, and the next render would allocate fresh ones.
        /// </summary>
        internal static void RoomEditor_TileLayer_Quit()
        {
            // IsWriterLockHeld is true only when the calling thread already owns the lock, so this
            // logs a nested acquire. ReaderWriterLock lets the same thread take the lock again
            // rather than blocking.
            if (ms_TileBuilderLock.IsWriterLockHeld)
                StudioConsole.WriteLine(eOutputStream.Output, "Room Editor TileBuilderLock Still Locked");

            ms_TileBuilderLock.AcquireWriterLock(-1);

            if (ms_TileBuilder != null)
            {
                ms_TileBuilder.Free();
                ms_TileBuilder = null;
            }

            if (ms_InvalidTileBuilder != null)
            {
                ms_InvalidTileBuilder.Free();
                ms_InvalidTileBuilder = null;
            }

            if (ms_OverlayTileBuilder != null)
            {
                ms_OverlayTileBuilder.Free();
                ms_OverlayTileBuilder = null;
            }

            ms_TileBuilderLock.ReleaseWriterLock();
        }

        #endregion

        #region --- Members ---

        protected ITileEditingTool m_editingTool;

        /// <summary>
        /// m_texture is the tileset image and is set only through GeneratedTextureFile; when it is
        /// null, rendering falls back to the invalid texture.
        /// </summary>
        protected TextureRef m_texture;
        protected TextureRef m_selectionmasktexture;
        protected TextureRef m_invalidtexture;
        /// <summary>
        /// Phase of the selection outline in [0,1). TileLayer_Process lowers it by elapsed seconds,
        /// and RenderSelectionMaskOutline uses it as the U offset.
        /// </summary>
        protected float m_selectionanim;

        public bool ShowTileGrid;
        public Colour TileGridColour = Colour.HALFALPHA_White;

        /// <summary>
        /// m_nextFrame is the animation frame computed each tick and m_lastFrame is the frame last
        /// drawn; a difference between them requests a render.
        /// </summary>
        protected int m_lastFrame;
        protected int m_nextFrame;

        /// <summary>
        /// Count of enter events not yet matched by leave events. Both this gadget and
        /// ParentContainer report them, so the count can exceed 1.
        /// </summary>
        protected int m_mouseOver;
        /// <summary>
        /// True while WindowManager reports this layer or its parent container as the locked
        /// gadget. It keeps mouse moves processed after the pointer leaves.
        /// </summary>
        protected bool m_mouseLocked;

        /// <summary>
        /// Tile cell under the mouse from the last mouse event, possibly negative or beyond the
        /// map. Mouse, keyboard shortcut and preview code all share it.
        /// </summary>
        protected ipoint m_mousecoord;
        private readonly bool m_isBoundToLayer;

        protected GMTileSet m_tileset;
        protected PanArea m_parentContainer;

        /// <summary>
        /// Tool used instead of the selected tile tool whenever MacroEditingModeActive is false;
        /// its ToolSelected is called before each use.
        /// </summary>
        protected IRoomEditorTileTool macroPageTileSelectionMode = new RoomEditorTileSelectionTool();

        #endregion

        #region --- GUI Styling ---

        [CSS("selection_outline_thickness", "the thickness of the selection outline frame", eCSSMode.Image)]
        public int SelectionThickness { get; set; }

        /// <summary>
        /// The getter yields an empty string when no texture is loaded. The setter resolves the
        /// path and does nothing when it matches the current file. Otherwise it disposes the old
        /// texture before loading the new one, so only one is held, and then requests a render.
        /// </summary>
        [CSS("selection_outline_frame", "the texture file path for rendering the selection outline frame", eCSSMode.Image)]
        public string SelectionFrame
        {
            get
            {
                if ((m_selectionmasktexture == null) || (m_selectionmasktexture.GetActualTexture() == null))
                    return "";
                return m_selectionmasktexture.GetActualTexture().ImageRef.filename;
            }
            set
            {
                string resolved_value = GUIStyle.ResolveGUIPath(value);
                if (resolved_value != SelectionFrame)
                {
                    if (m_selectionmasktexture != null)
                    {
                        m_selectionmasktexture.Dispose();
                        m_selectionmasktexture = null;
                    }

                    if (resolved_value != null)
                        m_selectionmasktexture = TextureManager.Load(resolved_value);

                    RequireRender = true;
                }
            }
        }

        /// <summary>
        /// Same load-and-swap pattern as SelectionFrame. This texture is drawn over tiles whose
        /// index lies outside the tileset, and over whole layers when there is no tileset texture.
        /// </summary>
        [CSS("invalid_tileset_image", "the texture file path for rendering with an invalid tileset", eCSSMode.Image)]
        public string InvalidTileTexture
        {
            get
            {
                if ((m_invalidtexture == null) || (m_invalidtexture.GetActualTexture() == null))
                    return "";
                return m_invalidtexture.GetActualTexture().ImageRef.filename;
            }
            set
            {
                string resolved_value = GUIStyle.ResolveGUIPath(value);
                if (resolved_value != InvalidTileTexture)
                {
                    if (m_invalidtexture != null)
                    {
                        m_invalidtexture.Dispose();
                        m_invalidtexture = null;
                    }

                    if (value != null)
                        m_invalidtexture = TextureManager.Load(resolved_value);

                    RequireRender = true;
                }
            }
        }

        /// <summary>
        /// Grid lines along an axis are drawn only when a tile's size on screen is at least this
        /// many pixels. That size is tile size times absolute scale times clip scale.
        /// </summary>
        [CSS("min_pixel_grid_spacing", "The minimum pixels between grid row/columns for it to render")]
        public int MinGridSpacing { get; set; }

        #endregion

        #region --- Properties ---

        /// <summary>
        /// Moves the five tool event subscriptions from the old tool to the new one; without the
        /// unsubscribe, the old tool would keep calling into this layer. Setting the same tool
        /// again changes nothing.
        /// </summary>
        public ITileEditingTool EditingTool
        {
            get { return m_editingTool; }
            set
            {
                if (m_editingTool != value)
                {
                    // disengage from previous editing tool events
                    if (m_editingTool != null)
                    {
                        m_editingTool.OnToolSelected -= TileLayer_ToolSelected;
                        m_editingTool.OnBrushSelected -= TileLayer_BrushSelected;
                        m_editingTool.OnMaskSelected -= TileLayer_MaskSelected;
                        m_editingTool.OnToolKeyboardShortcutActivated -= TileLayer_ToolKeyboardShortcutActivated;
                        m_editingTool.OnToolOneShotActivated -= TileLayer_ToolOneShotActivated;
                    }

                    m_editingTool = value;

                    // engage to new editing tool events
                    if (m_editingTool != null)
                    {
                        m_editingTool.OnToolSelected += TileLayer_ToolSelected;
                        m_editingTool.OnBrushSelected += TileLayer_BrushSelected;
                        m_editingTool.OnMaskSelected += TileLayer_MaskSelected;
                        m_editingTool.OnToolKeyboardShortcutActivated += TileLayer_ToolKeyboardShortcutActivated;
                        m_editingTool.OnToolOneShotActivated += TileLayer_ToolOneShotActivated;
                    }
                }
            }
        }

        /// <summary>
        /// Write-only. UpdateTextureRef points m_texture at the given file and registers
        /// TileLayer_ImageRefUpdated, so updates to the image request a render. Callers pass an
        /// empty string when the tileset has no generated map.
        /// </summary>
        protected string GeneratedTextureFile
        {
            set { TextureRef.UpdateTextureRef(value, ref m_texture, TileLayer_ImageRefUpdated); }
        }

        /// <summary>
        /// True only when all of these hold: mouse events are handled, the pointer is over the
        /// layer or the mouse is locked to it, and the layer is Editable.
        /// </summary>
        protected bool ProcessMouseMove
        {
            get
            {
                if (HandleMouseEvents && ((m_mouseOver > 0) || m_mouseLocked))
                    return Editable;
                return false;
            }
        }

        /// <summary>
        /// Unbound layers are always editable. A bound layer needs a live GMRTileLayer that is
        /// visible and whose hierarchy is not frozen.
        /// </summary>
        protected bool Editable
        {
            get
            {
                return (!m_isBoundToLayer || (BoundLayer != null) && !BoundLayer.hierarchyFrozen && BoundLayer.visible);
            }
        }

        /// <summary>
        /// Bound layers are always in macro editing mode, and for unbound ones the tool's flag
        /// decides. When the result is false, the input and preview paths use
        /// macroPageTileSelectionMode.
        /// </summary>
        private bool MacroEditingModeActive { get { return m_isBoundToLayer || m_editingTool.MacroEditingModeActive; } }

        /// <summary>
        /// Map being drawn and edited: the bound layer's tiles, or the tileset's macroPageTiles
        /// when unbound.
        /// </summary>
        public TileMap LayerTileMap { get; protected set; }
        public TileMap UndoContext
        {
            get
            {
                // detect if tileset is bound to a layer - if not, return inner tilemap for macro pages, else NULL
                return (m_isBoundToLayer || TileSet == null) ? null : TileSet.macroPageTiles;
            }
        }

        /// <summary>
        /// Always requests a render, even when the value is unchanged. For unbound layers, the old
        /// tileset watch and old map events are removed before new ones are hooked, and the parent
        /// PanArea is re-zoomed, so ParentContainer must already be set. For bound layers,
        /// BoundLayer must be set first, because LayerTileMap is read from it.
        /// </summary>
        public GMTileSet TileSet
        {
            get { return m_tileset; }
            set
            {
                RequireRender = true;
                if (m_tileset != value)
                {
                    if (!m_isBoundToLayer && m_tileset != null)
                        m_tileset.StopWatchingForChange(TileLayer_OnTileSetChanged);

                    // auto adjust view area
                    m_tileset = value;
                    // Map events are removed only for unbound layers, because only those were
                    // hooked.
                    if (LayerTileMap != null && !m_isBoundToLayer)
                    {
                        LayerTileMap.OnRestore -= TileLayer_RestoreTileMap;
                        LayerTileMap.OnSizeIncrease -= TileLayer_OnSizeIncrease;
                        LayerTileMap.OnChange -= TileLayer_UpdatedTileMap;
                    }

                    // Uses the tileset's generated tile map file as the texture when the adapter
                    // reports one, otherwise an empty name. The same expression appears again in
                    // both change handlers.
                    GeneratedTextureFile = (m_tileset != null) && m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
                    if (m_tileset != null)
                    {
                        LayerTileMap = (m_isBoundToLayer) ? BoundLayer.tiles : m_tileset.macroPageTiles;

                        if (!m_isBoundToLayer)
                        {
                            m_tileset.StartWatchingForChange(TileLayer_OnTileSetChanged);
                            // Passes 1 minus the parent's current clip scale as the zoom amount,
                            // about the point (0, 0).
                            m_parentContainer.PanAreaZoom(0.0f, 0.0f, 1.0f - m_parentContainer.Layout.ClipScale, true);

                            if (LayerTileMap != null)
                            {
                                // Restore and size events keep the pan and the mouse cell aligned
                                // when the macro map is restored or grows; change events only
                                // redraw.
                                LayerTileMap.OnRestore += TileLayer_RestoreTileMap;
                                LayerTileMap.OnSizeIncrease += TileLayer_OnSizeIncrease;
                                LayerTileMap.OnChange += TileLayer_UpdatedTileMap;
                            }
                        }

                        // Only unbound layers are resized here; see SetRenderArea.
                        SetRenderArea();
                    }
                }
            }
        }

        /// <summary>
        /// Event swapping and position sync happen only for bound layers. In both modes the tileset
        /// is then taken from the layer's tilesetId. Left and Top are set globally from the layer's
        /// x and y, so the gadget sits at the layer's offset.
        /// </summary>
        public GMRTileLayer BoundLayer
        {
            get { return BoundObject as GMRTileLayer; }
            protected set
            {
                if (value != BoundObject)
                {
                    if (m_isBoundToLayer)
                    {
                        // disengage old layer
                        if (BoundObject != null)
                        {
                            (BoundObject as GMRTileLayer).StopWatchingForChange(TileLayer_OnChanged);
                            (BoundObject as GMRTileLayer).OnDeleted -= TileLayer_OnDeleted;
                        }

                        BoundObject = value;

                        // engage new layer
                        if (BoundObject != null)
                        {
                            (BoundObject as GMRTileLayer).StartWatchingForChange(TileLayer_OnChanged);
                            (BoundObject as GMRTileLayer).OnDeleted += TileLayer_OnDeleted;
                        }

                        if (value != null)
                        {
                            Left = new GUIAlignmentInput(value.x, eGUIAlignmentMode.Global);
                            Top = new GUIAlignmentInput(value.y, eGUIAlignmentMode.Global);
                        }
                    }

                    // The ?. and the as cast give null when the layer or tilesetId is null, or
                    // when the resource is not a GMTileSet.
                    TileSet = (value != null) ? value.tilesetId?.resource as GMTileSet : null;
                }
            }
        }

        /// <summary>
        /// Subscribes to the container's enter, leave, move, up and down events, so input over the
        /// PanArea reaches this layer even outside its own bounds. The previous container is
        /// unhooked first, and OnDestroyed sets this to null to drop the subscriptions.
        /// </summary>
        public PanArea ParentContainer
        {
            get { return m_parentContainer; }
            set
            {
                if (m_parentContainer != value)
                {
                    if (m_parentContainer != null)
                    {
                        m_parentContainer.OnEnter -= TileLayer_MouseEnter;
                        m_parentContainer.OnLeave -= TileLayer_MouseLeave;
                        m_parentContainer.OnMouseMove -= TileLayer_ParentContainerMouseMove;
                        m_parentContainer.OnMouseUp -= TileLayer_ParentContainerMouseUp;
                        m_parentContainer.OnMouseDown -= TileLayer_ParentContainerMouseDown;
                    }

                    m_parentContainer = value;

                    if (value != null)
                    {
                        value.OnEnter += TileLayer_MouseEnter;
                        value.OnLeave += TileLayer_MouseLeave;
                        value.OnMouseMove += TileLayer_ParentContainerMouseMove;
                        value.OnMouseUp += TileLayer_ParentContainerMouseUp;
                        value.OnMouseDown += TileLayer_ParentContainerMouseDown;
                    }
                }
            }
        }

        /// <summary>
        /// Found through a RoomEditor_Room parent when there is one, otherwise through the parent
        /// window's owner. It is null outside a room editor window, and callers treat null as
        /// any-layer select being off.
        /// </summary>
        public RoomEditorModule OwnerRoomModule
        {
            get
            {
                if (ParentContainer is RoomEditor_Room)
                    return (ParentContainer as RoomEditor_Room).OwnerModule;

                Window wnd = GetParentWindow();
                if (wnd == null)
                    return null;

                return wnd.Owner as RoomEditorModule;
            }
        }

        #endregion

        /// <summary>
        /// Bound layers get absolute sizing and the room editor style. Unbound ones get relative
        /// sizing and the tileset editor style, and their size is later overwritten by
        /// SetRenderArea. The editing tool is assigned last, after all handlers are attached.
        /// </summary>
        public RoomEditor_TileLayer(ITileEditingTool _editingTool, bool _isBoundToLayer = true)
        {
            m_isBoundToLayer = _isBoundToLayer;
            m_mousecoord = new ipoint(0, 0);

            Width = new GUIAlignmentInput(100.0f);
            Height = new GUIAlignmentInput(100.0f);

            if (m_isBoundToLayer)
            {
                WidthFlags = eGUIAlignmentFlags.Absolute;
                HeightFlags = eGUIAlignmentFlags.Absolute;
                StyleName = "room_editor_tile_layer";
            }
            else
            {
                WidthFlags = eGUIAlignmentFlags.Relative;
                HeightFlags = eGUIAlignmentFlags.Relative;
                StyleName = "tileset_editor_tile_layer";
            }

            OnRender += TileLayer_RenderTiles;
            OnMouseDown += TileLayer_MouseDown;
            OnMouseUp += TileLayer_MouseUp;
            OnEnter += TileLayer_MouseEnter;
            OnLeave += TileLayer_MouseLeave;
            // These events are reached through the WindowManager type and outlive this gadget, so
            // both are removed again in OnDestroyed; otherwise the manager would keep calling a
            // destroyed layer.
            WindowManager.OnProcess += TileLayer_Process;
            WindowManager.OnGadgetLocked += TileLayer_GadgetLocked;

            // Clearing ParentContainer and TileSet here also runs their setters' unsubscribe code.
            OnDestroyed += delegate (GUIBase _destroy)
            {
                ParentContainer = null;

                WindowManager.OnProcess -= TileLayer_Process;
                WindowManager.OnGadgetLocked -= TileLayer_GadgetLocked;

                TileSet = null;

            };

            // manage the registering/unregistering of scene render with the panel area
            OnSetParent += delegate(GUIBase _newParent)
            {
                // parent still holds the old parent when this runs, so the grid callback moves
                // from the old parent's post-client render to the new one's. The grid is therefore
                // drawn by the parent after its client area.
                if (parent != null)
                    parent.OnPostClientRender -= TileLayer_RenderGrid;

                if (_newParent != null)
                    _newParent.OnPostClientRender += TileLayer_RenderGrid;
            };

            EditingTool = _editingTool;
        }

        /// <summary>
        /// Disposes the two textures loaded through styling before the base teardown.
        /// </summary>
        public override void Destroy()
        {
            if (m_selectionmasktexture != null)
                m_selectionmasktexture?.Dispose();

            if (m_invalidtexture != null)
                m_invalidtexture?.Dispose();

            base.Destroy();
        }

        #region --- Util Methods ---

        /// <summary>
        /// Per-tick update. The outline phase falls by the elapsed seconds and is wrapped back into
        /// [0,1) by adding 1: a phase of 0.2 after a 0.5 s tick becomes -0.3, then 0.7. The
        /// animation frame stays 0 unless both a tileset and an owning room module exist.
        /// </summary>
        private void TileLayer_Process(TimeSpan _delta)
        {
            m_selectionanim -= (float)_delta.TotalSeconds;
            while (m_selectionanim < 0)
                m_selectionanim++;

            m_nextFrame = 0;

            if (TileSet != null)
            {
                RoomEditorModule mod = OwnerRoomModule;
                if (mod != null)
                {
                    m_nextFrame = 0;
                    if (TileSet.tileAnimationSpeed != 0)
                    {
                        // Frame from elapsed play time. Speed 15 gives a frame length of 1/15 s,
                        // so 2.0 s gives frame 30, and with 4 frames 30 % 4 = 2. Speeds below 1
                        // are treated as 1, and a frame count of 0 as 1, so the modulo never
                        // divides by zero.
                        int nf = Math.Max(1, TileSet.tileAnimation.FrameData_FrameCount);
                        double len = 1.0f / Math.Max(1.0f, TileSet.tileAnimationSpeed);

                        m_nextFrame = (int)(mod.PlayAnimation_ElapsedTime.TotalSeconds / len) % nf;
                    }
                }
            }

            // While a mask selection exists, every tick redraws so the outline phase keeps moving.
            // Otherwise only a frame change redraws.
            if ((m_editingTool.MaskSelection != null) || (m_lastFrame != m_nextFrame))
                RequireRender = true;
        }

        /// <summary>
        /// Tool, brush and mask changes only request a render; the new state is read on the next
        /// draw.
        /// </summary>
        private void TileLayer_BrushSelected(IRoomEditorTileBrush _brush)
        {
            RequireRender = true;
        }

        private void TileLayer_ToolSelected(IRoomEditorTileTool _tool)
        {
            RequireRender = true;
        }

        private void TileLayer_MaskSelected(TileBrush _mask)
        {
            RequireRender = true;
        }

        /// <summary>
        /// Reaches the tool only while the mouse is being processed, so the shortcut acts at
        /// m_mousecoord, the last cell under the pointer.
        /// </summary>
        private void TileLayer_ToolKeyboardShortcutActivated(IRoomEditorTileTool _tool)
        {
            if (MacroEditingModeActive && ProcessMouseMove && (_tool != null) && (m_tileset != null))
            {
                // redraw on tool update, as the tile map may have changed inbetween
                GMRTileLayer layer = BoundLayer;
                if (_tool.KeyboardShortcutActivated(LayerTileMap, m_editingTool.SelectedTileBrush, layer, m_mousecoord))
                    RequireRender = true;
            }
        }
        /// <summary>
        /// Unlike the keyboard shortcut, this does not require the mouse to be over the layer, and
        /// it passes no coordinate.
        /// </summary>
        private void TileLayer_ToolOneShotActivated(IRoomEditorTileTool _tool)
        {
            if (MacroEditingModeActive && (_tool != null) && (m_tileset != null))
            {
                // redraw on tool update, as the tile map may have changed inbetween
                GMRTileLayer layer = BoundLayer;
                if (_tool.OneShotActivated(LayerTileMap, m_editingTool.SelectedTileBrush, layer))
                    RequireRender = true;
            }

        }
        private void TileLayer_ImageRefUpdated(ImageRef _sender)
        {
            RequireRender = true;
        }

        /// <summary>
        /// Reacts only to changes of the bound layer. A new tilesetId reruns the TileSet setter,
        /// and sprite or generated-map changes reload the texture. 'tiles' points LayerTileMap at
        /// the layer's new map, and x and y move the gadget. Every change to the layer requests a
        /// render.
        /// </summary>
        private void TileLayer_OnChanged(object _sender, string _property)
        {
            if (_sender == BoundLayer)
            {
                if (_property == "tilesetId")
                    TileSet = BoundLayer.tilesetId?.resource as GMTileSet;
                else if ((_property == "tilesetId.spriteId") || (_property == "tilesetId.generated_map"))
                    GeneratedTextureFile = (m_tileset != null) && m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
                else if (_property == "tiles")
                    LayerTileMap = (m_isBoundToLayer) ? BoundLayer.tiles : m_tileset.macroPageTiles;

                if (m_isBoundToLayer)
                {
                    if (_property == "x")
                        Left = new GUIAlignmentInput(BoundLayer.x, eGUIAlignmentMode.Global);

                    if (_property == "y")
                        Top = new GUIAlignmentInput(BoundLayer.y, eGUIAlignmentMode.Global);
                }

                RequireRender = true;
            }
        }

        /// <summary>
        /// Watched only for unbound layers. It reloads the texture when the tileset's sprite or
        /// generated map changes.
        /// </summary>
        private void TileLayer_OnTileSetChanged(object _sender, string _property)
        {
            if ((_property == "spriteId") || (_property == "generated_map"))
                GeneratedTextureFile = (m_tileset != null) && m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
        }

        /// <summary>
        /// Destroys this gadget once its layer is deleted; OnDestroyed then unhooks it.
        /// </summary>
        private void TileLayer_OnDeleted(object _sender)
        {
            if (_sender == BoundLayer)
                Destroy();
        }

        /// <summary>
        /// Draw order is the tiles with the tool preview merged in, then the tool's colour overlay
        /// (macro mode only), then the selection outline. Without a texture, RenderInvalidTiles
        /// draws the invalid image on every used cell instead. m_lastFrame advances only when
        /// textured tiles were drawn.
        /// </summary>
        protected void TileLayer_RenderTiles(TimeSpan _delta, rect _renderArea)
        {
            TileMap map = LayerTileMap;
            if (map == null)
                return;

            int w = map.Width;
            int h = map.Height;

            point p = _renderArea.position;

            if (m_texture != null)
            {
                uint[,] previewmap = null;
                ipoint previewoffset = null;
                Colour[,] previewoverlay = null;
                ipoint previewoveroffset = null;

                IRoomEditorTileTool tl = m_editingTool.SelectedTileTool;
                // Outside macro mode, the selection tool replaces the chosen tool for the preview
                // too, matching what the mouse handlers use.
                if (!MacroEditingModeActive)
                {
                    tl = macroPageTileSelectionMode;
                    tl.ToolSelected(m_editingTool);
                }

                if (HandleMouseEvents && (tl != null))
                {
                    // The preview gets the mouse cell only while the layer processes the mouse and
                    // any-layer select is off; otherwise null is passed.
                    ipoint mc = (ProcessMouseMove && ((OwnerRoomModule == null) || !OwnerRoomModule.AllowAnyLayerSelect)) ? m_mousecoord : null;

                    // The tool fills the four ref outputs: a tile grid with its offset in cells,
                    // and a colour grid with its offset. Any of them can stay null.
                    tl.Preview(ref previewmap, ref previewoffset, ref previewoverlay, ref previewoveroffset, m_editingTool.SelectedTileBrush, BoundLayer, map, new ipoint(w, h), TileSet, mc, WindowManager.MouseButtons);
                }

                RenderTiles(map.Tiles, previewmap, w, h, p, previewoffset, m_nextFrame);
                if ((previewoverlay != null) && (MacroEditingModeActive))
                    RenderOverlay(previewoverlay, p, previewoveroffset);
                RenderSelectionMaskOutline(p);

                m_lastFrame = m_nextFrame;

            }
            else
            {
                RenderInvalidTiles(map.Tiles, w, h, p);
            }
        }

        /// <summary>
        /// Draws only when the grid is on and the scale is non-zero, since the width calculation
        /// divides by the scale.
        /// </summary>
        protected void TileLayer_RenderGrid(TimeSpan _delta, rect _renderArea)
        {
            if (ShowTileGrid && (m_layout.AbsoluteScale != 0.0f))
            {
                float scale = m_layout.AbsoluteScale;
                float rel_scale = scale * m_layout.ClipScale;
                int tw = m_tileset.tileWidth;
                int th = m_tileset.tileHeight;
                // r follows tile width and c follows tile height. At 16 px tiles and a relative
                // scale of 0.5, a cell spans 8 screen pixels, so with MinGridSpacing 10 both flags
                // are false.
                bool r = (tw * rel_scale) >= MinGridSpacing;
                bool c = (th * rel_scale) >= MinGridSpacing;

                // render a grid across the background - adjust it so that it'll work with any set pan/zoom
                point pan = m_layout.ContainingOffset;
                rect parent_viewing = m_layout.AbsoluteContainingClipRect;

                // Starts one tile before the first whole tile in view. For example, pan.x 40 and
                // tile width 16 give -40 + 8 - 16 = -48, a multiple of 16. The width adds two
                // tiles so both edges stay covered while panning.
                float x = -pan.x + (pan.x % tw) - tw;
                float y = -pan.y + (pan.y % th) - th;
                float w = (parent_viewing.w / scale) + tw * 2;
                float h = (parent_viewing.h / scale) + th * 2;

                Scene.DrawGrid(new rect(x, y, w, h, true), tw, th, r, c, TileGridColour);
            }
        }

        // Tile Buffers are a static singleton, lock them
        private void LockAndAllocateTileBuilders()
        {
            if (ms_TileBuilderLock.IsWriterLockHeld)
                StudioConsole.WriteLine(eOutputStream.Output, "Room Editor TileBuilderLock Still Locked");

            // Waits indefinitely for the writer lock, so the caller must call UnlockTileBuffers
            // once on every exit path; otherwise renders on other threads and
            // RoomEditor_TileLayer_Quit block for good. Builders are created on first use and kept
            // until Quit frees them.
            ms_TileBuilderLock.AcquireWriterLock(-1);

            if (ms_TileBuilder == null)
                ms_TileBuilder = new PrimitiveBuilder(ePrimType.TriList, null, VertexFormat.Standard2D, MAX_VERTS, "RoomEditor_TileLayer");

            if (ms_InvalidTileBuilder == null)
                ms_InvalidTileBuilder = new PrimitiveBuilder(ePrimType.TriList, null, VertexFormat.Standard2D, MAX_VERTS, "RoomEditor_TileLayer_InvalidTiles");

            // The overlay builder uses a vertex format without texture coordinates, matching
            // RenderOverlay, which emits only positions and colours.
            if (ms_OverlayTileBuilder == null)
                ms_OverlayTileBuilder = new PrimitiveBuilder(ePrimType.TriList, null, VertexFormat.Standard2D_NoTexture, MAX_VERTS, "RoomEditor_TileLayeOverlaySelection");
        }
        // Tile Buffers are a static singleton, unlock them when this layers tiles are done
        private void UnlockTileBuffers()
        {
            // Releases one acquisition; each LockAndAllocateTileBuilders call needs exactly one of
            // these.
            ms_TileBuilderLock.ReleaseWriterLock();
        }

        /// <summary>
        /// Rebuilds the visible tiles into the shared builders on each call. It works out the cell
        /// range, culls it to the view, maps each index through the animation table to an atlas
        /// cell, and emits two triangles per tile. It requires m_tileset and m_texture; _offset is
        /// the gadget's top-left in scene space.
        /// </summary>
        protected void RenderTiles(uint[,] _renderMap, uint[,] _previewMap, int _mapWidth, int _mapHeight, point _offset, ipoint _previewoffset, int _frame)
        {
            // Preview grid size in cells and its cell offset. With no preview all of these are 0,
            // so the preview test below never matches.
            int pw = (_previewMap != null) ? _previewMap.GetLength(0) : 0;
            int ph = (_previewMap != null) ? _previewMap.GetLength(1) : 0;

            int ox = (_previewoffset != null) ? _previewoffset.x : 0;
            int oy = (_previewoffset != null) ? _previewoffset.y : 0;

            int pw_o = ox + pw;
            int ph_o = oy + ph;

            int sx = 0;
            int sy = 0;

            int ex = _mapWidth;
            int ey = _mapHeight;

            // Room-independent, so determine full preview width/height offset
            if (BoundLayer == null)
            {
                // Without a room layer, the range also covers preview cells outside the map. A
                // preview at ox -2 with width 3 on a 10-wide map gives sx -2 and ex max(1, 10) =
                // 10.
                sx = Math.Min(ox, 0);
                sy = Math.Min(oy, 0);

                ex = Math.Max(pw_o, _mapWidth);
                ey = Math.Max(ph_o, _mapHeight);
            }

            int tw = m_tileset.tileWidth;
            int th = m_tileset.tileHeight;
            int th_b = m_tileset.out_tilehborder;
            int tv_b = m_tileset.out_tilevborder;
            // Atlas columns, counting the horizontal border on both sides of each tile. A 256 px
            // texture with 16 px tiles and a 2 px border gives 256 / 20 = 12 columns; the result
            // is never below 1.
            int cols = Math.Max(1, m_texture.width / (tw + th_b * 2));

            // Tile size and border expressed as fractions of the texture, so texture coordinates
            // run from 0 to 1.
            float tile_width = (float)tw / m_texture.width;
            float tile_height = (float)th / m_texture.height;

            float padding_width = (float)th_b / m_texture.width;
            float padding_height = (float)tv_b / m_texture.height;

            float tile_width_pad = tile_width + padding_width * 2.0f;
            float tile_height_pad = tile_height + padding_height * 2.0f;


            // The lock is held from here until every return below.
            LockAndAllocateTileBuilders();

            PrimitiveBuilder builder = ms_TileBuilder;
            builder.Reset(m_texture);

            PrimitiveBuilder invalidbuilder = null;
            if (m_invalidtexture != null)
            {
                invalidbuilder = ms_InvalidTileBuilder;
                invalidbuilder.Reset(m_invalidtexture);
            }

            // Vertex counts in the current batch of each builder.
            int vc1 = 0;
            int vc2 = 0;

            Colour col = Colour.White;
            int tl_count = TileSet.tile_count;
            TileAnimation tlan = TileSet.tileAnimation;

            // rule out out-of-view renders asap to improve speed:
            // obviously if render x/y is greater than the view bounds, we can stop rendering immediately
            rect view = Scene.CalculateRelativeView();

            // Scene-space bounds of the whole range. The four checks below release the lock and
            // skip drawing entirely when the range lies fully outside the view.
            float render_left = sx * tw + _offset.x;
            float render_right = ex * tw + _offset.x;
            float render_top = sy * th + _offset.y;
            float render_bottom = ey * th + _offset.y;

            if (render_left > view.right)
            {
                UnlockTileBuffers();
                return;
            }

            if (render_top > view.bottom)
            {
                UnlockTileBuffers();
                return;
            }

            if (render_right < view.left)
            {
                UnlockTileBuffers();
                return;
            }

            if (render_bottom < view.top)
            {
                UnlockTileBuffers();
                return;
            }

            // Clamp to the view so only visible cells are walked.
            if (render_left < view.left)
                render_left = view.left;

            if (render_right > view.right)
                render_right = view.right;

            if (render_top < view.top)
                render_top = view.top;

            if (render_bottom > view.bottom)
                render_bottom = view.bottom;

            // Converts back to cell indices with one tile of margin on each side; the long casts
            // truncate toward zero. With offset 100, 16 px tiles and a visible span from 150 to
            // 300, this gives (150-100-16)/16 = 2 and (300-100+16)/16 = 13, which are then clamped
            // to the full range.
            int view_x1 = (int)(((long)render_left - (long)_offset.x - tw) / tw);
            int view_x2 = (int)(((long)render_right - (long)_offset.x + tw) / tw);
            int view_y1 = (int)(((long)render_top - (long)_offset.y - th) / th);
            int view_y2 = (int)(((long)render_bottom - (long)_offset.y + th) / th);

            // normalise the start co-ord
            if (view_x1 < sx)
                view_x1 = sx;

            if (view_x2 > ex)
                view_x2 = ex;

            if (view_y1 < sy)
                view_y1 = sy;

            if (view_y2 > ey)
                view_y2 = ey;

            sx = view_x1;
            ex = view_x2;
            sy = view_y1;
            ey = view_y2;

            // x_3/x_4 and y_2/y_3 are the tile's left/right and top/bottom edges in scene space,
            // stepped by one tile per iteration.
            float x_3 = ((sx) * tw) + _offset.x;
            float x_4 = x_3 + tw;
            for (int _x = sx; _x < ex; ++_x)
            {
                float y_2 = (sy) * th + _offset.y;
                float y_3 = y_2 + th;

                for (int _y = sy; _y < ey; ++_y)
                {
                    uint tileidx = 0;
                    // Inside the preview rectangle the preview index wins even when it is 0, which
                    // leaves that cell empty. Outside it, positions beyond the map read as 0.
                    if ((_x < (ox + pw)) && (_x >= ox) && (_y < (oy + ph)) && (_y >= oy))
                        tileidx = _previewMap[_x - ox, _y - oy];
                    else if ((_x < _mapWidth) && (_x >= 0) && (_y < _mapHeight) && (_y >= 0))
                        tileidx = _renderMap[_x, _y];

                    // GetTileIndex extracts the tile number; the untouched tileidx is still passed
                    // to the flip, mirror and rotate tests below.
                    uint tiledata = TileMap.GetTileIndex(tileidx);

                    if (tiledata > 0)
                    {
                        // Indices below tile_count are remapped through the animation table for
                        // this frame, and a result of 0 draws nothing. An index at or above
                        // tile_count goes to the invalid builder when an invalid texture exists.
                        if (tl_count > tiledata)
                            tiledata = tlan[(int)tiledata, _frame];

                        if (tiledata > 0)
                        {
                            // Render a valid tile, else render an invalid tile if one was specified
                            if (tl_count > tiledata)
                            {
                                // Atlas position: with 12 columns, index 14 sits in column 2, row
                                // 1. In pixels, with 16 px tiles and a 2 px border, its left edge
                                // is 2 + 2*20 = 42 and its right edge is 58. The row uses integer
                                // division.
                                float x_0 = padding_width + ((tiledata % cols) * tile_width_pad);
                                float x_1 = x_0 + tile_width;

                                float y_0 = padding_height + ((tiledata / cols) * tile_height_pad);
                                float y_1 = y_0 + tile_height;

                                // Flip swaps the vertical texture edges and mirror swaps the
                                // horizontal ones, both before any rotation.
                                if (TileMap.IsTileFlipped(tileidx))
                                {
                                    float temp = y_0;

                                    y_0 = y_1;
                                    y_1 = temp;
                                }

                                if (TileMap.IsTileMirrored(tileidx))
                                {
                                    float temp = x_0;

                                    x_0 = x_1;
                                    x_1 = temp;
                                }

                                // Rotation shifts the texture coordinates one corner round the
                                // quad, so the top-left corner takes what the bottom-left would
                                // have had, turning the image a quarter turn.
                                if (TileMap.IsTileRotated(tileidx))
                                {
                                    builder.Position(x_3, y_2);
                                    builder.Colour(col);
                                    builder.TextureCoordinate(x_0, y_1);

                                    builder.Position(x_4, y_2);
                                    builder.Colour(col);
                                    builder.TextureCoordinate(x_0, y_0);

                                    builder.Position(x_4, y_3);
                                    builder.Colour(col);
                                    builder.TextureCoordinate(x_1, y_0);

                                    builder.Position(x_4, y_3);
                                    builder.Colour(col);
                                    builder.TextureCoordinate(x_1, y_0);

                                    builder.Position(x_3, y_3);
                                    builder.Colour(col);
                                    builder.TextureCoordinate(x_1, y_1);

                                    builder.Position(x_3, y_2);
                                    builder.Colour(col);
                                    builder.TextureCoordinate(x_0, y_1);
                                }
                                else
                                {
                                    // Two triangles: top-left, top-right, bottom-right, then
                                    // bottom-right, bottom-left, top-left. Each vertex is given
                                    // its position, colour and texture coordinate in that order.
                                    builder.Position(x_3, y_2);
                                    builder.Colour(col);
                                    builder.TextureCoordinate(x_0, y_0);

                                    builder.Position(x_4, y_2);
                                    builder.Colour(col);
                                    builder.TextureCoordinate(x_1, y_0);

                                    builder.Position(x_4, y_3);
                                    builder.Colour(col);
                                    builder.TextureCoordinate(x_1, y_1);

                                    builder.Position(x_4, y_3);
                                    builder.Colour(col);
                                    builder.TextureCoordinate(x_1, y_1);

                                    builder.Position(x_3, y_3);
                                    builder.Colour(col);
                                    builder.TextureCoordinate(x_0, y_1);

                                    builder.Position(x_3, y_2);
                                    builder.Colour(col);
                                    builder.TextureCoordinate(x_0, y_0);
                                }


                                // Once a batch reaches MAX_VERTS it is ended and the builder
                                // reset, so large maps are drawn in several batches.
                                vc1 += 6;
                                if (vc1 >= MAX_VERTS)
                                {
                                    builder.End(false);
                                    builder.Reset();
                                    vc1 = 0;
                                }

                            }
                            else if (invalidbuilder != null)
                            {
                                // Out-of-range tiles show the whole invalid texture, 0 to 1 on
                                // both axes, one copy per cell.
                                invalidbuilder.Position(x_3, y_2);
                                invalidbuilder.Colour(col);
                                invalidbuilder.TextureCoordinate(0.0f, 0.0f);

                                invalidbuilder.Position(x_4, y_2);
                                invalidbuilder.Colour(col);
                                invalidbuilder.TextureCoordinate(1.0f, 0.0f);

                                invalidbuilder.Position(x_4, y_3);
                                invalidbuilder.Colour(col);
                                invalidbuilder.TextureCoordinate(1.0f, 1.0f);

                                invalidbuilder.Position(x_4, y_3);
                                invalidbuilder.Colour(col);
                                invalidbuilder.TextureCoordinate(1.0f, 1.0f);

                                invalidbuilder.Position(x_3, y_3);
                                invalidbuilder.Colour(col);
                                invalidbuilder.TextureCoordinate(0.0f, 1.0f);

                                invalidbuilder.Position(x_3, y_2);
                                invalidbuilder.Colour(col);
                                invalidbuilder.TextureCoordinate(0.0f, 0.0f);

                                vc2 += 6;
                                if (vc2 >= MAX_VERTS)
                                {
                                    invalidbuilder.End(false);
                                    invalidbuilder.Reset();
                                    vc2 = 0;
                                }
                            }
                        }
                    }

                    y_2 += th;
                    y_3 += th;
                }

                x_3 += tw;
                x_4 += tw;
            }

            // Flush the remaining vertices, then release the lock taken above.
            builder.End(false);
            if (invalidbuilder != null)
                invalidbuilder.End(false);

            UnlockTileBuffers();
        }

        // For the overlays
        protected void RenderOverlay(Colour[,] _overlayMap, point _offset, ipoint _overlayoffset)
        {
            // Tints cells from the tool's colour grid with untextured quads, starting
            // _overlayoffset cells from the layer origin. Null colours leave a cell untouched, and
            // an empty grid locks and draws nothing.
            int ow = _overlayMap.GetLength(0);
            int oh = _overlayMap.GetLength(1);

            int cells = ow * oh;
            if (cells > 0)
            {
                int tw = m_tileset.tileWidth;
                int th = m_tileset.tileHeight;

                float x = _offset.x;
                float y = _offset.y;
                if (_overlayoffset != null)
                {
                    // The offset is in cells, so it is scaled by the tile size: offset (2, 1) with
                    // 16x16 tiles starts 32 px right and 16 px down.
                    x += _overlayoffset.x * tw;
                    y += _overlayoffset.y * th;
                }

                LockAndAllocateTileBuilders();

                PrimitiveBuilder builder = ms_OverlayTileBuilder;
                // Reset with no texture, since the overlay vertex format carries none.
                builder.Reset(null);

                int vc = 0;
                float x_0 = x;
                float x_1 = x_0 + tw;
                for (int _x = 0; _x < ow; ++_x)
                {
                    float y_0 = y;
                    float y_1 = y_0 + th;

                    for (int _y = 0; _y < oh; ++_y)
                    {
                        Colour col = _overlayMap[_x, _y];

                        if (col != null)
                        {

                            builder.Position(x_0, y_0);
                            builder.Colour(col);

                            builder.Position(x_1, y_0);
                            builder.Colour(col);

                            builder.Position(x_1, y_1);
                            builder.Colour(col);

                            builder.Position(x_1, y_1);
                            builder.Colour(col);

                            builder.Position(x_0, y_1);
                            builder.Colour(col);

                            builder.Position(x_0, y_0);
                            builder.Colour(col);

                            vc += 6;
                            if (vc >= MAX_VERTS)
                            {
                                builder.End(false);
                                builder.Reset();
                                vc = 0;
                            }
                        }

                        y_0 += th;
                        y_1 += th;
                    }

                    x_0 += tw;
                    x_1 += tw;
                }

                builder.End(false);
                UnlockTileBuffers();
            }
        }

        // requires matching invalid tile texture in TSE
        protected void RenderInvalidTiles(uint[,] _renderMap, int _mapWidth, int _mapHeight, point _offset)
        {
            // Used when the tileset texture is missing, and only bound layers draw it. The size
            // comes from the layer's prevTileWidth and prevTileHeight, because there may be no
            // tileset to supply a tile size.
            if (!m_isBoundToLayer)
                return;

            int cells = _mapWidth * _mapHeight;
            // Every non-empty cell, whatever its index, gets the full invalid texture. There is no
            // view culling here, so the whole map is emitted.
            if ((m_invalidtexture != null) && (cells > 0))
            {
                int tw = BoundLayer.prevTileWidth;
                int th = BoundLayer.prevTileHeight;

                LockAndAllocateTileBuilders();

                PrimitiveBuilder builder = ms_TileBuilder;
                builder.Reset(m_invalidtexture);

                int vc1 = 0;

                Colour col = Colour.White;
                float x_0 = _offset.x;
                float x_1 = x_0 + tw;
                for (int _x = 0; _x < _mapWidth; ++_x)
                {
                    float y_0 = _offset.y;
                    float y_1 = y_0 + th;

                    for (int _y = 0; _y < _mapHeight; ++_y)
                    {
                        if (TileMap.GetTileIndex(_renderMap[_x, _y]) > 0)
                        {
                            builder.Position(x_0, y_0);
                            builder.Colour(col);
                            builder.TextureCoordinate(0.0f, 0.0f);

                            builder.Position(x_1, y_0);
                            builder.Colour(col);
                            builder.TextureCoordinate(1.0f, 0.0f);

                            builder.Position(x_1, y_1);
                            builder.Colour(col);
                            builder.TextureCoordinate(1.0f, 1.0f);

                            builder.Position(x_1, y_1);
                            builder.Colour(col);
                            builder.TextureCoordinate(1.0f, 1.0f);

                            builder.Position(x_0, y_1);
                            builder.Colour(col);
                            builder.TextureCoordinate(0.0f, 1.0f);

                            builder.Position(x_0, y_0);
                            builder.Colour(col);
                            builder.TextureCoordinate(0.0f, 0.0f);

                            vc1 += 6;
                            if (vc1 >= MAX_VERTS)
                            {
                                builder.End(false);
                                builder.Reset();
                                vc1 = 0;
                            }
                        }

                        y_0 += th;
                        y_1 += th;
                    }

                    x_0 += tw;
                    x_1 += tw;
                }

                builder.End(false);
                UnlockTileBuffers();

            }
        }

        /// <summary>
        /// Outlines the mask selection only when it belongs to this layer's map. It draws a strip
        /// SelectionThickness pixels wide along each cell side that borders an unselected cell or
        /// the brush edge, measured from the layer origin.
        /// </summary>
        protected void RenderSelectionMaskOutline(point _offset)
        {
            if (m_editingTool.MaskSelectionTileMap != LayerTileMap)
                return;

            TileBrush selection = m_editingTool.MaskSelection;
            if ((selection != null) && (m_selectionmasktexture != null) && (SelectionThickness > 0))
            {
                int sw = selection.Width;
                int sh = selection.Height;

                int tw = m_tileset.tileWidth;
                int th = m_tileset.tileHeight;

                LockAndAllocateTileBuilders();

                PrimitiveBuilder builder = ms_TileBuilder;
                builder.Reset(m_selectionmasktexture);

                int vc = 0;

                // The U range runs from the phase to the phase plus 1, so each strip spans one
                // texture width, shifted as m_selectionanim changes each tick.
                float selstart = m_selectionanim;
                float selend = m_selectionanim + 1.0f;
                for (int x = 0; x < sw; ++x)
                {
                    for (int y = 0; y < sh; ++y)
                    {
                        if (selection.IsTileUsed(x, y))
                        {
                            // For example, in a 2x1 selection, cell (0,0) gets top, bottom and
                            // left strips but no right strip, because (1,0) is used. Together the
                            // strips trace the outside of the shape.
                            bool left = (x <= 0) || !selection.IsTileUsed(x - 1, y);
                            bool right = (x >= sw - 1) || !selection.IsTileUsed(x + 1, y);
                            bool up = (y <= 0) || !selection.IsTileUsed(x, y - 1);
                            bool down = (y >= sh - 1) || !selection.IsTileUsed(x, y + 1);

                            // as the frame is specified as relative co-ordinates it is best for the co-ordinates to be calculated in vertex space
                            float x_0 = x * tw + _offset.x;
                            float y_0 = y * th + _offset.y;
                            float x_1 = x_0 + tw;
                            float y_1 = y_0 + th;

                            Colour col = Colour.White;
                            if (up)
                            {
                                // Each strip lies inside its cell. The order of selstart/selend
                                // and of the 0/1 V values differs per side, so the texture is laid
                                // along each edge in its own direction.
                                float edge = y_0 + SelectionThickness;
                                builder.Position(x_0, y_0);
                                builder.Colour(col);
                                builder.TextureCoordinate(selstart, 0.0f);

                                builder.Position(x_1, y_0);
                                builder.Colour(col);
                                builder.TextureCoordinate(selend, 0.0f);

                                builder.Position(x_1, edge);
                                builder.Colour(col);
                                builder.TextureCoordinate(selend, 1.0f);

                                builder.Position(x_1, edge);
                                builder.Colour(col);
                                builder.TextureCoordinate(selend, 1.0f);

                                builder.Position(x_0, edge);
                                builder.Colour(col);
                                builder.TextureCoordinate(selstart, 1.0f);

                                builder.Position(x_0, y_0);
                                builder.Colour(col);
                                builder.TextureCoordinate(selstart, 0.0f);

                                vc += 6;
                                if (vc >= MAX_VERTS)
                                {
                                    builder.End(false);
                                    builder.Reset();
                                    vc = 0;
                                }
                            }
                            if (down)
                            {
                                float edge = y_1 - SelectionThickness;

                                builder.Position(x_0, edge);
                                builder.Colour(col);
                                builder.TextureCoordinate(selend, 0.0f);

                                builder.Position(x_1, edge);
                                builder.Colour(col);
                                builder.TextureCoordinate(selstart, 0.0f);

                                builder.Position(x_1, y_1);
                                builder.Colour(col);
                                builder.TextureCoordinate(selstart, 1.0f);

                                builder.Position(x_1, y_1);
                                builder.Colour(col);
                                builder.TextureCoordinate(selstart, 1.0f);

                                builder.Position(x_0, y_1);
                                builder.Colour(col);
                                builder.TextureCoordinate(selend, 1.0f);

                                builder.Position(x_0, edge);
                                builder.Colour(col);
                                builder.TextureCoordinate(selend, 0.0f);

                                vc += 6;
                                if (vc >= MAX_VERTS)
                                {
                                    builder.End(false);
                                    builder.Reset();
                                    vc = 0;
                                }
                            }
                            if (left)
                            {
                                float edge = x_0 + SelectionThickness;

                                builder.Position(x_0, y_0);
                                builder.Colour(col);
                                builder.TextureCoordinate(selend, 1.0f);

                                builder.Position(edge, y_0);
                                builder.Colour(col);
                                builder.TextureCoordinate(selend, 0.0f);

                                builder.Position(edge, y_1);
                                builder.Colour(col);
                                builder.TextureCoordinate(selstart, 0.0f);

                                builder.Position(edge, y_1);
                                builder.Colour(col);
                                builder.TextureCoordinate(selstart, 0.0f);

                                builder.Position(x_0, y_1);
                                builder.Colour(col);
                                builder.TextureCoordinate(selstart, 1.0f);

                                builder.Position(x_0, y_0);
                                builder.Colour(col);
                                builder.TextureCoordinate(selend, 1.0f);

                                vc += 6;
                                if (vc >= MAX_VERTS)
                                {
                                    builder.End(false);
                                    builder.Reset();
                                    vc = 0;
                                }
                            }
                            if (right)
                            {
                                float edge = x_1 - SelectionThickness;

                                builder.Position(edge, y_0);
                                builder.Colour(col);
                                builder.TextureCoordinate(selstart, 1.0f);

                                builder.Position(x_1, y_0);
                                builder.Colour(col);
                                builder.TextureCoordinate(selstart, 0.0f);

                                builder.Position(x_1, y_1);
                                builder.Colour(col);
                                builder.TextureCoordinate(selend, 0.0f);

                                builder.Position(x_1, y_1);
                                builder.Colour(col);
                                builder.TextureCoordinate(selend, 0.0f);

                                builder.Position(edge, y_1);
                                builder.Colour(col);
                                builder.TextureCoordinate(selend, 1.0f);

                                builder.Position(edge, y_0);
                                builder.Colour(col);
                                builder.TextureCoordinate(selstart, 1.0f);

                                vc += 6;
                                if (vc >= MAX_VERTS)
                                {
                                    builder.End(false);
                                    builder.Reset();
                                    vc = 0;
                                }
                            }
                        }
                    }
                }

                builder.End(false);
                UnlockTileBuffers();
            }
        }

        #endregion

        #region --- Interface Implementation ---

        #region --- Workspace Mouse Event Handson ---

        /// <summary>
        /// Accepts the room's mouse event only while any-layer select is active. In normal editing,
        /// this layer takes input through its PanArea handlers instead.
        /// </summary>
        public bool AllowRoomMouseEvent(float _mx, float _my, eMouseButtons _buttons, bool _anyLayerSelectActive)
        {
            return _anyLayerSelectActive;
        }

        /// <summary>
        /// Under any-layer select, a hit on a non-empty cell also makes that tile the current brush
        /// and reports the layer as the hit. Empty cells and cells outside the map return null.
        /// </summary>
        public ResourceBase FindMouseOverItem(float _mouseX, float _mouseY, bool _clearPrevious)
        {
            ipoint _mousecoord = GetMouseTileCoordinates(_mouseX, _mouseY);

            if ((_mousecoord != null) && SelectTileAsBrush(_mousecoord, true))
                return BoundLayer;

            return null;
        }

        /// <summary>
        /// This layer has no selectable items or item bounds, so both return null, and the
        /// controller methods below do nothing.
        /// </summary>
        public List<ResourceBase> SelectItemsInArea(rect _area) { return null; }
        public List<rect> GetItemAABounds(List<GMRItem> _exclusions) { return null; }

        #endregion

        #region --- Controller Dropping ---

        public bool CanPaintControllers(List<ResourceBase> _controllers) { return false; }

        public void PreviewPaintControllers(List<ResourceBase> _controllers, float _mouseX, float _mouseY) { }

        public List<GMRItem> PaintControllers(List<ResourceBase> _controllers, float _mouseX, float _mouseY, List<GMRItem> _selectedItems) { return null; }

        public void EndPaintControllers() { }

        #endregion

        #region --- UI Representation ---

        /// <summary>
        /// Fills a localisation key and its arguments for the status text. It shows coordinates
        /// when the mouse cell lies inside the map, and brush indices when the selected tool uses a
        /// brush with a non-empty indices string. It shows both when both hold, and nulls when
        /// neither holds or there is no map.
        /// </summary>
        public void GetLayerStatusInfo(float _mouseX, float _mouseY, out string _localisedcaption, out string[] _localisedarguments)
        {
            _localisedcaption = null;
            _localisedarguments = null;
            if (LayerTileMap != null)
            {
                // GetMouseTileCoordinates never returns null, so coord can be read directly.
                ipoint coord = GetMouseTileCoordinates(_mouseX, _mouseY);
                bool validcoord = TileBrush.ValidTileCoord(coord.x, coord.y, LayerTileMap.Width, LayerTileMap.Height);

                // Brush indices are shown only when a tool is selected and that tool uses the
                // selected brush.
                TileBrush selectedbrush = (m_editingTool != null) && (m_editingTool.SelectedTileTool != null) && m_editingTool.SelectedTileTool.UsesSelectedBrush ? m_editingTool.BrushSelection : null;
                string idx = (selectedbrush != null) ? selectedbrush.GetTileIndicesString() : null;

                bool validtileindices = !String.IsNullOrEmpty(idx);

                if (validcoord || validtileindices)
                {
                    if (validcoord && validtileindices)
                    {
                        _localisedcaption = "RoomEditor_TileLayerStatus_Full";
                        _localisedarguments = new string[] { coord.x.ToString(), coord.y.ToString(), idx };
                    }
                    else
                    {
                        _localisedcaption = validcoord ? "RoomEditor_TileLayerStatus_Coord" : "RoomEditor_TileLayerStatus_BrushIndices";
                        _localisedarguments = validcoord ? new string[] { coord.x.ToString(), coord.y.ToString() } : new string[] { idx };
                    }
                }
            }
        }

        /// <summary>
        /// Only GMRTileLayer objects bind as the layer; the base call still receives every object.
        /// </summary>
        public override void BindModelObject(IChangeable _obj)
        {
            if (_obj is GMRTileLayer)
                BoundLayer = _obj as GMRTileLayer;

            base.BindModelObject(_obj);
        }
        /// <summary>
        /// Clearing BoundLayer first unhooks the layer events and clears the tileset before the
        /// base unbinds.
        /// </summary>
        public override void UnbindModelObject()
        {
            BoundLayer = null;

            base.UnbindModelObject();
        }

        #endregion

        #endregion

        #region --- Tile Editing Methods --- 

        /// <summary>
        /// PanArea coordinates are converted to its child space and, inside a room, to the room
        /// container's gadget origin, then handled as a move over this layer.
        /// GetMouseTileCoordinates later converts once more to this gadget's origin.
        /// </summary>
        protected void TileLayer_ParentContainerMouseMove(float _x, float _y, eMouseButtons _button)
        {
            float mx, my;
            ParentContainer.Layout.ConvertRelativePositionToChildSpace(_x, _y, out mx, out my);

            RoomEditor_Room room = ParentContainer as RoomEditor_Room;
            if (room != null)
                room.InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(mx, my, out mx, out my);
            TileLayer_MouseMove(mx, my, _button);
        }
        /// <summary>
        /// Same conversion as for moves, but only while HandleMouseEvents is set.
        /// </summary>
        protected void TileLayer_ParentContainerMouseUp(float _x, float _y, eMouseButtons _button)
        {
            if (HandleMouseEvents)
            {
                float mx, my;
                ParentContainer.Layout.ConvertRelativePositionToChildSpace(_x, _y, out mx, out my);

                RoomEditor_Room room = ParentContainer as RoomEditor_Room;
                if (room != null)
                    room.InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(mx, my, out mx, out my);
                TileLayer_MouseUp(mx, my, _button);
            }
        }

        protected void TileLayer_ParentContainerMouseDown(float _x, float _y, eMouseButtons _button)
        {
            if (HandleMouseEvents)
            {
                float mx, my;
                ParentContainer.Layout.ConvertRelativePositionToChildSpace(_x, _y, out mx, out my);

                RoomEditor_Room room = ParentContainer as RoomEditor_Room;
                if (room != null)
                    room.InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(mx, my, out mx, out my);
                TileLayer_MouseDown(mx, my, _button);
            }
        }

        /// <summary>
        /// Updates m_mousecoord and lets the tool react. Under any-layer select, the tool gets 0
        /// buttons, so it sees no held button. If the tool reports a change during a left drag on
        /// an unbound map, the gadget is resized, since the macro map may have grown.
        /// </summary>
        protected void TileLayer_MouseMove(float _mx, float _my, eMouseButtons _buttons)
        {
            if (ProcessMouseMove && PanArea.ShouldListenToMouseEvents(_buttons))
            {
                // get the mouse co-ord
                m_mousecoord = GetMouseTileCoordinates(_mx, _my);

                IRoomEditorTileTool tl = m_editingTool.SelectedTileTool;
                if (!MacroEditingModeActive)
                {
                    tl = macroPageTileSelectionMode;
                    tl.ToolSelected(m_editingTool);
                }

                if ((tl != null) && (m_tileset != null))
                {
                    // update tile draw preview
                    GMRTileLayer layer = BoundLayer;
                    if (tl.MouseMove(LayerTileMap, m_editingTool.SelectedTileBrush, layer, TileSet, m_mousecoord, ((OwnerRoomModule == null) || !OwnerRoomModule.AllowAnyLayerSelect) ? _buttons : 0))
                    {
                        if (!m_isBoundToLayer && _buttons.HasFlag(eMouseButtons.Left))
                            SetRenderArea();

                        RequireRender = true;
                    }
                }
            }
        }

        /// <summary>
        /// Mouse down reaches the tool only when any-layer select is off and the layer is Editable;
        /// the tool's return value decides whether to redraw.
        /// </summary>
        protected void TileLayer_MouseDown(float _mx, float _my, eMouseButtons _buttons)
        {
            if (PanArea.ShouldListenToMouseEvents(_buttons))
            {
                if ((OwnerRoomModule == null) || !OwnerRoomModule.AllowAnyLayerSelect)
                {
                    // actually do something
                    if (Editable)
                    {
                        m_mousecoord = GetMouseTileCoordinates(_mx, _my);
                        IRoomEditorTileTool tl = m_editingTool.SelectedTileTool;
                        if (!MacroEditingModeActive)
                        {
                            tl = macroPageTileSelectionMode;
                            tl.ToolSelected(m_editingTool);
                        }

                        if ((tl != null) && (m_tileset != null))
                        {
                            GMRTileLayer layer = BoundLayer;
                            if (tl.MouseDown(LayerTileMap, m_editingTool.SelectedTileBrush, layer, TileSet, m_mousecoord, _buttons))
                                RequireRender = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike mouse down, this checks neither any-layer select nor ShouldListenToMouseEvents,
        /// so a release reaches the tool whenever the layer is Editable.
        /// </summary>
        protected void TileLayer_MouseUp(float _mx, float _my, eMouseButtons _buttons)
        {
            // actually do something
            if (Editable)
            {
                m_mousecoord = GetMouseTileCoordinates(_mx, _my);
                IRoomEditorTileTool tl = m_editingTool.SelectedTileTool;
                if (!MacroEditingModeActive)
                {
                    tl = macroPageTileSelectionMode;
                    tl.ToolSelected(m_editingTool);
                }

                if ((tl != null) && (m_tileset != null))
                {
                    // update tile draw preview
                    GMRTileLayer layer = BoundLayer;
                    if (tl.MouseUp(LayerTileMap, m_editingTool.SelectedTileBrush, layer, TileSet, m_mousecoord, _buttons))
                        RequireRender = true;
                }

                // clean selection mask
                if (!MacroEditingModeActive)
                {
                    // The copy is taken before UpdateSelectionFromMap may change the current mask.
                    // The updated object then becomes the selected brush while the mask slot gets
                    // the copy, and the tileset view's selection display is turned off.
                    TileBrush maskclone = (m_editingTool.MaskSelection != null) ? new TileBrush(m_editingTool.MaskSelection) : null;
                    if (m_editingTool.MaskSelection != null)
                    {
                        m_editingTool.MaskSelection.UpdateSelectionFromMap(m_editingTool.MaskSelectionTileMap, false, true, true, null);
                        m_editingTool.SelectBrush(m_editingTool.MaskSelection, true, null);
                        m_editingTool.MaskSelection = maskclone;
                        m_editingTool.ShowSelectionOnTileSet = false;
                    }

                }
            }
        }

        /// <summary>
        /// A render is requested only on the first enter and the last leave. The count is clamped
        /// at 0, so an extra leave cannot make it negative.
        /// </summary>
        protected void TileLayer_MouseEnter(float _mx, float _my, eMouseButtons _buttons)
        {
            if (m_mouseOver == 0)
                RequireRender = true;
            ++m_mouseOver;
        }

        protected void TileLayer_MouseLeave(float _mx, float _my, eMouseButtons _buttons)
        {
            m_mouseOver = Math.Max(0, m_mouseOver - 1);
            if (m_mouseOver == 0)
                RequireRender = true;
        }

        /// <summary>
        /// Runs on every lock change, including a lock on another gadget; it updates m_mouseLocked
        /// and redraws only if the value flipped.
        /// </summary>
        protected void TileLayer_GadgetLocked(GUIBase _gadget)
        {
            bool locked = (_gadget != null) && ((_gadget == this) || (_gadget == m_parentContainer));
            if (locked != m_mouseLocked)
                RequireRender = true;
            m_mouseLocked = locked;

        }

        /// <summary>
        /// When the restored map carries a cell shift in _userData, the pan and the stored mouse
        /// cell move by it so the view stays on the same tiles. Any other user data only redraws.
        /// </summary>
        protected void TileLayer_RestoreTileMap(TileMap _sender, object _userData)
        {
            if (_userData != null)
            {
                ipoint move = _userData as ipoint;
                if (move != null)
                {
                    RestorePanAreaPosition(move);

                    m_mousecoord.x += move.x;
                    m_mousecoord.y += move.y;
                }
            }
            RequireRender = true;
        }

        protected void TileLayer_UpdatedTileMap(TileMap _sender)
        {
            RequireRender = true;
        }

        protected void TileLayer_AdjustTileMap(ipoint _adjustAmount)
        {
            // PanAreas are confusing, you need to select the PARENT of the panArea, not the panArea itself
            if (_adjustAmount != null)
            {
                // Adds the pixel amount to the container's current pan.
                point newPan = new point(ParentContainer.Pan.x + _adjustAmount.x, ParentContainer.Pan.y + _adjustAmount.y);
                ParentContainer.Pan = newPan;
            }
        }

        /// <summary>
        /// Columns or rows added at the left or top shift the existing tiles, so the pan moves by
        /// the same amount: 2 columns of 32 px tiles move it 64 px in x. Growth only at the right
        /// or bottom leaves the pan alone.
        /// </summary>
        protected void TileLayer_OnSizeIncrease(int _addedLeftColumns, int _addedTopRows, int _newWidth, int _newHeight)
        {
            if (_addedLeftColumns > 0 || _addedTopRows > 0)
            {
                ipoint panMove = new ipoint(_addedLeftColumns * m_tileset.tileWidth,
                                            _addedTopRows * m_tileset.tileHeight);
                TileLayer_AdjustTileMap(panMove);
            }
        }

        /// <summary>
        /// Tile size comes from the tileset, otherwise from the layer's previous tile size, and is
        /// at least 1 so the division is safe. Floor keeps negative positions negative: x -5 with
        /// 16 px tiles gives cell -1, not 0. Never returns null.
        /// </summary>
        protected ipoint GetMouseTileCoordinates(float _mx, float _my)
        {
            int tw = 1;
            int th = 1;
            if (m_tileset != null)
            {
                tw = m_tileset.tileWidth;
                th = m_tileset.tileHeight;
            }
            else if (BoundLayer != null)
            {
                tw = BoundLayer.prevTileWidth;
                th = BoundLayer.prevTileHeight;
            }

            tw = Math.Max(1, tw);
            th = Math.Max(1, th);

            Layout.ConvertRelativePositionToGadgetOrigin(_mx, _my, out _mx, out _my);

            return new ipoint((int)Math.Floor((float)_mx / tw), (int)Math.Floor((float)_my / th));
        }

        /// <summary>
        /// Makes a 1x1 brush from the map cell. It rejects coordinates outside the map and, when
        /// _hasTileIndex is set, empty cells. The mask 0x7FFFFFFFu clears only the highest bit of
        /// the stored value. If the current tool ignores brushes, the tool defaults are selected.
        /// </summary>
        protected bool SelectTileAsBrush(ipoint _coord, bool _hasTileIndex)
        {
            if (LayerTileMap != null)
            {
                if ((_coord.x >= 0) && (_coord.y >= 0) && (_coord.x < LayerTileMap.Width) && (_coord.y < LayerTileMap.Height))
                {
                    if (!_hasTileIndex || (LayerTileMap.GetTileIndex(_coord.x, _coord.y) != 0))
                    {
                        TileBrush brush = new TileBrush(1, 1);
                        brush[0, 0] = LayerTileMap[_coord.x, _coord.y] & 0x7FFFFFFFu;
                        m_editingTool.SelectBrush(brush, true, m_tileset);
                        m_editingTool.ShowSelectionOnTileSet = true;

                        IRoomEditorTileTool tl = m_editingTool.SelectedTileTool;
                        if ((tl == null) || !tl.UsesSelectedBrush)
                            m_editingTool.SelectToolDefaults(false);

                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Converts a shift in cells to pixels: (1, -2) with 16x16 tiles pans by (16, -32).
        /// </summary>
        protected void RestorePanAreaPosition(ipoint _adjustAmount)
        {
            ipoint panMove = new ipoint(_adjustAmount.x * m_tileset.tileWidth,
                                        _adjustAmount.y * m_tileset.tileHeight);
            TileLayer_AdjustTileMap(panMove);
        }

        /// <summary>
        /// Unbound layers size themselves to the whole map in pixels; for example, 20x10 cells of
        /// 16 px give 320x160. This requires LayerTileMap and m_tileset to be set.
        /// </summary>
        protected void SetRenderArea()
        {
            if (!m_isBoundToLayer)
            {
                Width = new GUIAlignmentInput(LayerTileMap.Width * m_tileset.tileWidth, eGUIAlignmentMode.Global);
                Height = new GUIAlignmentInput(LayerTileMap.Height * m_tileset.tileHeight, eGUIAlignmentMode.Global);
            }
        }

        #endregion

        /// <summary>
        /// Keeps an unbound layer counted as in view while the mouse is over it, whatever the base
        /// check says.
        /// </summary>
        protected override bool IsInView()
        {
            if (!m_isBoundToLayer && (m_mouseOver > 0))
                return true;

            return base.IsInView();
        }
    }

}
