/*
 * Draws one grid of tiles, which is either a room tile layer bound to a model object or a
 * tileset's macro page, and turns mouse, keyboard and tool events into calls on the selected tile
 * tool. Assigning TileSet or BoundLayer chooses the tile map (LayerTileMap), moves change watchers
 * to the new objects and, for a macro page, sizes the gadget to the map. Each process tick
 * advances the outline animation and works out the current tile animation frame. Each render asks
 * the active tool for a preview, then fills shared static vertex builders under one writer lock
 * with map tiles, overlay colours and the selection outline. Mouse positions from the parent
 * container are converted into this gadget's space and then into tile coordinates before the tool
 * sees them. Outside macro-editing mode, a small selection tool replaces the user's tool for both
 * input and preview.
 */
namespace SolbeTec.Plugins.RoomEditor.Tools
{
    using SolbeTec.Plugins.CommonPluginFunctionality.RoomInterfaces;
    using System;
    using System.Collections.Generic;
    using SolbeTec.Core.Utils;
    using SolbeTec.Graphics;
    using SolbeTec.GUI;
    using SolbeTec.GUI.Gadgets;
    using SolbeTec.GUI.Styles;
    using SolbeTec.Plugins.RoomEditor.Tools.TileBrushes;
    using SolbeTec.Plugins.RoomEditor.TileEditing;
    using SolbeTec.Resources;
    /// <summary>
    /// The mode is fixed at construction. A bound instance follows a GMRTileLayer model object and
    /// takes its position from it. An unbound instance shows a tileset's macro-page tiles inside a
    /// pan area and sizes itself in pixels.
    /// </summary>
    public class RoomEditor_TileLayer : GUIBase, IRoomLayerContents, IImageLoadCompletionListener
    {
        #region Users tweakable settings
        /// <summary>
        /// This is the vertex budget for each shared builder and the point at which every render
        /// loop flushes and restarts a batch. At 6 vertices per quad, 30000 gives 5000 quads per
        /// batch. The builders are created with the value held by whichever instance allocates them
        /// first.
        /// </summary>
        private int MAX_VERTS = 30000;
        /// <summary>
        /// Passed straight to Scene.DrawGrid by TileLayer_RenderGrid.
        /// </summary>
        public Colour TileGridColour = Colour.HALFALPHA_White;
        #endregion
        #region Static double buffers used to reduce (CPU) memory allocation
        /// <summary>
        /// A single writer lock guards the three static builders below. They are shared by every
        /// tile layer instance, so all filling and ending of batches goes through
        /// UsingLockedBuilder.
        /// </summary>
        static private System.Threading.ReaderWriterLock ms_TileBuilderLock = new System.Threading.ReaderWriterLock();
        /// <summary>
        /// Holds textured quads for tiles from the tileset. RenderInvalidTiles and
        /// RenderSelectionMaskOutline also reuse it with their own textures.
        /// </summary>
        static private PrimitiveBuilder<VertexFormatXYCUV> ms_TileBuilder = null;
        /// <summary>
        /// Holds quads for tile indices at or beyond the tileset's tile count, each drawn with the
        /// invalid-tileset texture across its full 0 to 1 UV range.
        /// </summary>
        static private PrimitiveBuilder<VertexFormatXYCUV> ms_InvalidTileBuilder = null;
        /// <summary>
        /// Holds untextured coloured quads for the tool's preview overlay, drawn by RenderOverlay.
        /// </summary>
        static private PrimitiveBuilder<VertexFormatXYC> ms_OverlayTileBuilder = null;
        #endregion
        #region Variables
        protected IRoomEditor_TileTool macroPageTileSelectionMode = new RoomEditor_TileSelectionTool();// use a small selection tiled brush for mouseover in macropage editing mode, the users current tool needs to be restored when it changes

        /// <summary>
        /// Holds the shared editing state: the selected tool and brush, the mask selection and the
        /// map that owns it. The process, render and mouse handlers read it without a null check.
        /// </summary>
        protected IRoomEditor_TileEditingTool m_editingTool;
        /// <summary>
        /// True for a room layer bound to a model object, false for a tileset macro page. It
        /// decides the sizing flags, the style name, which tile map is edited, which tile-map
        /// events are subscribed, and whether invalid tiles are drawn.
        /// </summary>
        private readonly bool m_isBoundToLayer;
        /// <summary>
        /// This is the tileset image used for tile UVs, set only through GeneratedTextureFile. When
        /// it is null, TileLayer_RenderTiles falls back to RenderInvalidTiles.
        /// </summary>
        protected TextureRef m_texture;
        /// <summary>
        /// Loaded from the selection_outline_frame stylesheet property. It is disposed when
        /// replaced and in Destroy.
        /// </summary>
        protected TextureRef m_selectionmasktexture;
        /// <summary>
        /// Loaded from the invalid_tileset_image stylesheet property. While it is null,
        /// out-of-range tiles and layers without a tileset texture draw nothing.
        /// </summary>
        protected TextureRef m_invalidtexture;
        protected GMTileSet m_tileset;
        protected PanArea m_parentContainer;
        /// <summary>
        /// This is the U offset of the outline texture. TileLayer_Process lowers it by elapsed
        /// seconds and wraps it back into [0,1).
        /// </summary>
        protected float m_selectionanim;
        /// <summary>
        /// Checked first by TileLayer_RenderGrid. When false, no grid is drawn whatever the scale.
        /// </summary>
        public bool ShowTileGrid;

        /// <summary>
        /// The animation frame used by the last completed tile render. TileLayer_Process compares
        /// it with m_nextFrame.
        /// </summary>
        protected int m_lastFrame;
        /// <summary>
        /// The frame index that the next render uses. It is recomputed every tick from the module's
        /// shared elapsed play time.
        /// </summary>
        protected int m_nextFrame;
        /// <summary>
        /// Counts enter events minus leave events from both this gadget and its parent container,
        /// so it can reach 2 when both are entered.
        /// </summary>
        protected int m_mouseOver;
        /// <summary>
        /// True while the window manager has locked input to this gadget or its parent container.
        /// It keeps ProcessMouseMove true during a drag.
        /// </summary>
        protected bool m_mouseLocked;
        /// <summary>
        /// The last tile coordinate computed from the mouse. It may be negative or beyond the map
        /// size. Keyboard shortcuts and the preview use it as the tool position.
        /// </summary>
        protected ipoint m_mousecoord;

        /// <summary>
        /// Kept so the process handler can be removed in the OnDestroyed callback.
        /// </summary>
        private SystemWeakEventRegistration<ProcessEvent> m_registration_TileLayer_Process;
        #endregion
        #region Properties

        #region CSS properties
        /// <summary>
        /// This is the width in pixels of each outline strip, measured inward from the tile edge. A
        /// value of 0 or less turns the outline off.
        /// </summary>
        [CSS("selection_outline_thickness", "the thickness of the selection outline frame")]
        public int SelectionThickness { get; set; }

        [CSS("selection_outline_frame", "the texture file path for rendering the selection outline frame")]
        public string SelectionFrame
        {
            get
            {
                // Returns the file name of the loaded image. It returns an empty string when no
                // texture is held or when GetActualTexture gives null.
                if (m_selectionmasktexture != null && m_selectionmasktexture.GetActualTexture() != null)
                {
                    return m_selectionmasktexture.GetActualTexture().ImageRef.filename;
                }
                return "";
            }
            set
            {
                string resolved = GUIStyle.ResolveGUIPath(value);
                // The comparison is against the resolved path, so a stylesheet that sets an
                // equivalent path does not reload the texture.
                if (resolved != this.SelectionFrame)//stoge to help below (stop calling the manager repetitively if the path string has changed by its stylesheet path is the same 
                {
                    // The old reference is disposed before the new one is loaded, so the field
                    // never holds a disposed texture.
                    if (m_selectionmasktexture != null)
                    {
                        m_selectionmasktexture.Dispose();
                        m_selectionmasktexture = null;
                    }
                    if (resolved != null)
                    {
                        m_selectionmasktexture = TextureManager.Load(resolved);
                    }
                    // A new frame image needs a redraw even when loading yields nothing.
                    RequireRender = true;
                }
            }
        }

        /// <summary>
        /// This property follows the same pattern as SelectionFrame for the texture drawn in place
        /// of tiles that the tileset cannot supply.
        /// </summary>
        [CSS("invalid_tileset_image", "the texture file path for rendering with an invalid tileset")]
        public string InvalidTileTexture
        {
            get
            {
                if (m_invalidtexture != null && m_invalidtexture.GetActualTexture() != null)
                {
                    return m_invalidtexture.GetActualTexture().ImageRef.filename;
                }
                return "";
            }
            set
            {
                string resolved = GUIStyle.ResolveGUIPath(value);
                if (resolved != this.InvalidTileTexture)//stoge to help below (stop calling the manager repetitively if the path string has changed by its stylesheet path is the same 
                {
                    if (m_invalidtexture != null)
                    {
                        m_invalidtexture.Dispose();
                        m_invalidtexture = null;
                    }
                    if (value != null)
                    {
                        m_invalidtexture = TextureManager.Load(resolved);
                    }
                    RequireRender = true;
                }
            }
        }

        /// <summary>
        /// Compared with tile size times the absolute and clip scale. For example, 16px tiles at a
        /// combined scale of 0.25 are 4 screen pixels apart, so a value of 8 hides those lines.
        /// </summary>
        [CSS("min_pixel_grid_spacing", "The minimum pixels between grid row/columns for it to render")]
        public int MinGridSpacing { get; set; }

        #endregion


        /// <summary>
        /// Swapping the tool moves all five event subscriptions from the old tool to the new one,
        /// so only the current tool can trigger re-renders or shortcut actions here. Assigning the
        /// same tool again does nothing.
        /// </summary>
        public IRoomEditor_TileEditingTool EditingTool
        {
            get
            {
                return m_editingTool;
            }
            set
            {
                if (m_editingTool != value)
                {
                    if (m_editingTool != null)
                    {
                        m_editingTool.OnToolSelected.Remove(TileLayer_ToolSelected);
                        m_editingTool.OnBrushSelected.Remove(TileLayer_BrushSelected);
                        m_editingTool.OnMaskSelected.Remove(TileLayer_MaskSelected);
                        m_editingTool.OnToolKeyboardShortcutActivated.Remove(TileLayer_ToolKeyboardShortcutActivated);
                        m_editingTool.OnToolOneShotActivated.Remove(TileLayer_ToolOneShotActivated);
                    }
                    m_editingTool = value;
                    if (m_editingTool != null)
                    {
                        m_editingTool.OnToolSelected.DoEveryTime(TileLayer_ToolSelected);
                        m_editingTool.OnBrushSelected.DoEveryTime(TileLayer_BrushSelected);
                        m_editingTool.OnMaskSelected.DoEveryTime(TileLayer_MaskSelected);
                        m_editingTool.OnToolKeyboardShortcutActivated.DoEveryTime(TileLayer_ToolKeyboardShortcutActivated);
                        m_editingTool.OnToolOneShotActivated.DoEveryTime(TileLayer_ToolOneShotActivated);
                    }
                }
            }
        }
        /// <summary>
        /// This setter is write-only. It passes the path and m_texture by reference to
        /// TextureRef.UpdateTextureRef, which may replace the field.
        /// </summary>
        protected string GeneratedTextureFile
        {
            set
            {
                TextureRef.UpdateTextureRef(value, ref m_texture);
            }
        }
        /// <summary>
        /// True only when the gadget handles mouse events, the pointer is over this layer or its
        /// container or input is locked to them, and the layer is Editable. It gates hover
        /// painting, keyboard shortcuts and the preview's active coordinate.
        /// </summary>
        protected bool ProcessMouseMove
        {
            get
            {
                if (HandleMouseEvents)
                {
                    return (m_mouseOver > 0 || m_mouseLocked) && Editable;
                }
                return false;
            }
        }
        /// <summary>
        /// An unbound macro page is always editable. A bound layer is editable only when it has a
        /// model layer that is visible and not hierarchy-frozen. Because &amp;&amp; binds tighter
        /// than ||, the grouping is !bound || (layer &amp;&amp; !frozen &amp;&amp; visible).
        /// </summary>
        protected bool Editable
        {
            get
            {
                return !m_isBoundToLayer || BoundLayer != null &&
                !BoundLayer.hierarchyFrozen && BoundLayer.visible;
            }
        }
        private bool MacroEditingModeActive
        {
            get
            {
                // A bound room layer always counts as macro-editing active. A tileset macro page
                // counts as active only when the tool says so.
                return m_isBoundToLayer || m_editingTool.MacroEditingModeActive;
            }
        }
        /// <summary>
        /// This is the tile map that is drawn and edited. It is set when a non-null tileset is
        /// assigned and again on a "tiles" property change, and it is null until then.
        /// </summary>
        public TileMap LayerTileMap { get; protected set; }
        public TileMap UndoContext
        {
            get
            {
                // Undo context exists only for a tileset macro page.
                if (m_isBoundToLayer || TileSet == null)
                {
                    return null;
                }
                return TileSet.macroPageTiles;
            }
        }
        public GMTileSet TileSet
        {
            get
            {
                return m_tileset;
            }
            // Old watchers and tile-map handlers are detached before the field changes. The
            // texture path, tile map, watchers and render area are then rebuilt from the new
            // tileset. Assigning null detaches and clears the texture path, but LayerTileMap keeps
            // its last value.
            set
            {
                RequireRender = true;
                // RequireRender is set even when the same tileset is assigned again.
                if (m_tileset != value)
                {
                    if (m_tileset != null)
                    {
                        m_tileset.StopWatchingForChange(TileLayer_OnTileSetChanged);
                    }

                    m_tileset = value;

                    // Only unbound layers subscribe to tile map restore, resize and change events,
                    // so only they unsubscribe here.
                    if (LayerTileMap != null && !m_isBoundToLayer)
                    {
                        LayerTileMap.OnRestore -= this.TileLayer_RestoreTileMap;
                        LayerTileMap.OnSizeIncrease -= this.TileLayer_OnSizeIncrease;
                        LayerTileMap.OnChange -= this.TileLayer_UpdatedTileMap;
                    }

                    // The generated tile-map path is used only when the tileset's adapter reports
                    // that it uses one. Otherwise an empty path is passed.
                    GeneratedTextureFile = m_tileset != null && m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ?
                        m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";

                    if (m_tileset != null)
                    {
                        // A bound layer edits its own tiles. A tileset page edits the tileset's
                        // macro-page tiles.
                        LayerTileMap = m_isBoundToLayer ? BoundLayer.tiles : m_tileset.macroPageTiles;

                        m_tileset.StartWatchingForChange(TileLayer_OnTileSetChanged);

                        if (!m_isBoundToLayer)
                        {
                            // The zoom amount is 1 minus the container's current clip scale, so at
                            // a clip scale of 1 it is 0. This branch dereferences
                            // m_parentContainer, so an unbound page needs its container set before
                            // a tileset is assigned.
                            m_parentContainer.PanAreaZoom(0, 0, 1f - m_parentContainer.Layout.ClipScale, true);

                            if (LayerTileMap != null)
                            {
                                LayerTileMap.OnRestore += this.TileLayer_RestoreTileMap;
                                LayerTileMap.OnSizeIncrease += this.TileLayer_OnSizeIncrease;
                                LayerTileMap.OnChange += this.TileLayer_UpdatedTileMap;
                            }
                        }

                        // This runs last, because SetRenderArea reads LayerTileMap's width and
                        // height, which were only just assigned.
                        SetRenderArea();
                    }
                }
            }
        }
        /// <summary>
        /// The getter returns null when the bound object is missing or is not a GMRTileLayer.
        /// </summary>
        public GMRTileLayer BoundLayer
        {
            get
            {
                return this.BoundObject as GMRTileLayer;
            }
            protected set
            {
                if (value != this.BoundObject)
                {
                    // For unbound layers, only the tileset is updated. The bound object and
                    // position are left as they are.
                    if (m_isBoundToLayer)
                    {
                        // The change and delete watchers move from the old model layer to the new
                        // one, so only the current layer can retarget or destroy this gadget.
                        if (this.BoundObject != null)
                        {
                            (this.BoundObject as GMRTileLayer).StopWatchingForChange(this.TileLayer_OnChanged);
                            (this.BoundObject as GMRTileLayer).OnDeleted -= this.TileLayer_OnDeleted;
                        }

                        this.BoundObject = value;

                        if (this.BoundObject != null)
                        {
                            (this.BoundObject as GMRTileLayer).StartWatchingForChange(this.TileLayer_OnChanged);
                            (this.BoundObject as GMRTileLayer).OnDeleted += this.TileLayer_OnDeleted;
                        }

                        // The layer's x and y become the gadget's pixel position. Later changes to
                        // x and y arrive through TileLayer_OnChanged.
                        if (value != null)
                        {
                            this.Left = new GUIMeasurement((float)value.x, eGUIMeasurementMode.Pixel);
                            this.Top = new GUIMeasurement((float)value.y, eGUIMeasurementMode.Pixel);
                        }
                    }

                    // This runs in both modes. Unbinding (value null) clears the tileset through
                    // its setter.
                    TileSet = value != null ? value.tilesetId : null;
                }
            }
        }
        /// <summary>
        /// The container's enter, leave and mouse events are forwarded to this layer, so input over
        /// the container reaches the tool. The previous container's subscriptions are removed
        /// first. The OnDestroyed callback sets this to null.
        /// </summary>
        public PanArea ParentContainer
        {
            get
            {
                return m_parentContainer;
            }
            set
            {
                if (m_parentContainer != value)
                {
                    if (m_parentContainer != null)
                    {
                        m_parentContainer.OnEnter.Remove(TileLayer_MouseEnter);
                        m_parentContainer.OnLeave.Remove(TileLayer_MouseLeave);
                        m_parentContainer.OnMouseOver.Remove(TileLayer_ParentContainerMouseOver);
                        m_parentContainer.OnMouseUp.Remove(TileLayer_ParentContainerMouseUp);
                        m_parentContainer.OnMouseDown.Remove(TileLayer_ParentContainerMouseDown);
                    }

                    m_parentContainer = value;

                    if (value != null)
                    {
                        value.OnEnter.DoEveryTime(TileLayer_MouseEnter);
                        value.OnLeave.DoEveryTime(TileLayer_MouseLeave);
                        value.OnMouseOver.DoEveryTime(TileLayer_ParentContainerMouseOver);
                        value.OnMouseUp.DoEveryTime(TileLayer_ParentContainerMouseUp);
                        value.OnMouseDown.DoEveryTime(TileLayer_ParentContainerMouseDown);
                    }
                }
            }
        }
        /// <summary>
        /// The parent container is tried first as a room. The owner of the parent window is the
        /// fallback. The result is null when neither gives a RoomEditorModule.
        /// </summary>
        public RoomEditorModule OwnerRoomModule
        {
            get
            {
                RoomEditor_Room container = ParentContainer as RoomEditor_Room;
                if (container != null)
                {
                    return container.OwnerModule;
                }

                Window window = GetParentWindow();
                if (window == null)
                {
                    return null;
                }

                return window.Owner as RoomEditorModule;
            }
        }

        #endregion

        #region Constructor
        /// <summary>
        /// _isBoundToLayer fixes the mode for the life of the gadget. The tool is attached at the
        /// end, after the event hooks are in place.
        /// </summary>
        public RoomEditor_TileLayer(IRoomEditor_TileEditingTool _editingTool, bool _isBoundToLayer = true)
        {
            m_isBoundToLayer = _isBoundToLayer;
            m_mousecoord = new ipoint(0, 0);

            this.Width = GUIMeasurement.Percentage(100);
            this.Height = GUIMeasurement.Percentage(100);

            // A bound layer scales to fit its parent. An unbound page sets no alignment flags, and
            // SetRenderArea later gives it an exact pixel size.
            if (m_isBoundToLayer)
            {
                this.WidthFlags = eGUIAlignmentFlags.ScaleToFit;
                this.HeightFlags = eGUIAlignmentFlags.ScaleToFit;
                this.StyleName = "room_editor_tile_layer";
            }
            else
            {
                this.WidthFlags = eGUIAlignmentFlags.None;
                this.HeightFlags = eGUIAlignmentFlags.None;
                this.StyleName = "tileset_editor_tile_layer";
            }

            // The layer's own render and pointer handlers. The parent container's events are added
            // separately through ParentContainer.
            OnRender.DoEveryTime(TileLayer_RenderTiles);
            OnMouseDown.DoEveryTime(TileLayer_MouseDown);
            OnMouseUp.DoEveryTime(TileLayer_MouseUp);
            OnMouseOver.DoEveryTime(TileLayer_MouseOver);
            OnEnter.DoEveryTime(TileLayer_MouseEnter);
            OnLeave.DoEveryTime(TileLayer_MouseLeave);

            // The process handler runs on every window-manager tick for the animation and frame
            // updates. The lock handler tracks which gadget has captured the mouse.
            m_registration_TileLayer_Process = WindowManager.OnProcess.DoEveryTime(TileLayer_Process);
            WindowManager.OnGadgetLocked.DoEveryTime(TileLayer_GadgetLocked);

            // Unhooks the parent container, the process and lock handlers, and the tileset
            // watchers when the gadget is destroyed.
            OnDestroyed.DoEveryTime((_destroy) =>
            {
                ParentContainer = null;
                m_registration_TileLayer_Process?.Remove();
                WindowManager.OnGadgetLocked.Remove(TileLayer_GadgetLocked);
                TileSet = null;
            });

            // The grid is drawn in the parent's post-client-render pass, so the hook moves
            // whenever the parent changes.
            OnSetParent.DoEveryTime((_newParent) =>
                {
                    if (parent != null)
                    {
                        parent.OnPostClientRender.Remove(this.TileLayer_RenderGrid);
                    }

                    if (_newParent != null)
                    {
                        _newParent.OnPostClientRender.DoEveryTime(this.TileLayer_RenderGrid);
                    }
                });

            // Assigning through the property subscribes to the tool's selection and shortcut
            // events.
            this.EditingTool = _editingTool;
        }
        #endregion

        #region Destructor
        /// <summary>
        /// Frees the three builders shared by all instances. LockAndAllocateTileBuilders creates
        /// them again if a layer renders afterwards.
        /// </summary>
        internal static void RoomEditor_TileLayer_Quit()
        {
            // IsWriterLockHeld reports only on the calling thread, so this logs when the current
            // thread still holds the lock.
            if (ms_TileBuilderLock.IsWriterLockHeld)
            {
                StudioConsole.WriteLine(eOutputStream.Output, "Room Editor TileBuilderLock Still Locked");
            }
            // Waits without a time limit for any render in progress, then frees the shared
            // builders. The next render allocates them again.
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

        public override void Destroy()
        {
            macroPageTileSelectionMode?.ToolDeselected();

            m_selectionmasktexture?.Dispose();
            m_invalidtexture?.Dispose();

            base.Destroy();
        }
        #endregion 

        #region Methods
        #region IRoomLayerContents
        public bool AllowRoomMouseEvent(float _mx, float _my, eMouseButtons _buttons, bool _anyLayerSelectActive)
        {
            // Room mouse events are allowed only while any-layer select is active.
            return _anyLayerSelectActive;
        }

        /// <summary>
        /// This picks the hovered tile as a 1x1 brush as a side effect. It reports the bound layer
        /// only when that cell lies inside the map and holds a non-zero tile index.
        /// </summary>
        public ResourceBase FindMouseOverItem(float _mouseX, float _mouseY, bool _clearPrevious)
        {
            ipoint coord = GetMouseTileCoordinates(_mouseX, _mouseY);
            if (coord != null && SelectTileAsBrush(coord, true))
            {
                return BoundLayer;
            }
            return null;
        }

        public List<ResourceBase> SelectItemsInArea(rect _area)
        {
            return null;//unused
        }

        public List<rect> GetItemAABounds(List<GMRItem> _exclusions)
        {
            return null;//unused
        }

        public bool CanPaintControllers(List<ResourceBase> _controllers)
        {
            return false;//unused
        }

        public void PreviewPaintControllers(List<ResourceBase> _controllers, float _mouseX, float _mouseY)
        {
            //unused
        }

        public List<GMRItem> PaintControllers(List<ResourceBase> _controllers, float _mouseX, float _mouseY, List<GMRItem> _selectedItems)
        {
            return null;//unused
        }

        public void EndPaintControllers()
        {
            //unused
        }
        /// <summary>
        /// Both outputs stay null when there is no tile map or when neither part is valid. Brush
        /// indices are shown only when the selected tool uses the selected brush. For example, tile
        /// (3,5) with brush indices "12" gives the Full caption with arguments "3", "5", "12".
        /// </summary>
        public void GetLayerStatusInfo(float _mouseX, float _mouseY, out string _localisedcaption, out string[] _localisedarguments)
        {
            _localisedcaption = null;
            _localisedarguments = null;
            if (LayerTileMap != null)
            {
                ipoint coordinate = GetMouseTileCoordinates(_mouseX, _mouseY);
                // This line dereferences coordinate without a check; GetMouseTileCoordinates
                // always returns a new point.
                bool validCoord = TileBrush.ValidTileCoord(coordinate.x, coordinate.y, LayerTileMap.Width, LayerTileMap.Height);
                TileBrush brush = m_editingTool != null && m_editingTool.SelectedTileTool != null && m_editingTool.SelectedTileTool.UsesSelectedBrush ? m_editingTool.BrushSelection : null;
                string indices = brush != null ? brush.GetTileIndicesString() : null;
                bool validIndices = !string.IsNullOrEmpty(indices);
                // The status shows coordinates, brush indices, or both, depending on which of them
                // are valid.
                if (validCoord || validIndices)// show something, one of them is valid
                {
                    if (validCoord && validIndices)
                    {
                        _localisedcaption = "RoomEditor_TileLayerStatus_Full";
                        _localisedarguments = new string[3];
                        _localisedarguments[0] = coordinate.x.ToString();
                        _localisedarguments[1] = coordinate.y.ToString();
                        _localisedarguments[2] = indices;
                    }
                    else
                    {
                        // When only one part is valid, the caption is chosen by validCoord. The
                        // coordinate caption takes two arguments (x, y) and the indices caption
                        // takes one.
                        _localisedcaption = validCoord ? "RoomEditor_TileLayerStatus_Coord" : "RoomEditor_TileLayerStatus_BrushIndices";
                        _localisedarguments = validCoord ? new string[2] : new string[1];
                        _localisedarguments[0] = validCoord ? coordinate.x.ToString() : indices;
                        if (validCoord)
                        {
                            _localisedarguments[1] = coordinate.y.ToString();
                        }
                    }
                }
            }
        }
        #endregion

        #region IInspectable
        /// <summary>
        /// Only tile layers are routed into BoundLayer, before the base bind. In bound mode that
        /// attaches watchers, sets the position and assigns the tileset.
        /// </summary>
        public override void BindModelObject(IChangeable _obj)
        {
            if (_obj is GMRTileLayer)
            {
                BoundLayer = _obj as GMRTileLayer;
            }
            base.BindModelObject(_obj);
        }

        /// <summary>
        /// BoundLayer is cleared first, which detaches the model watchers and clears the tileset
        /// before the base unbind.
        /// </summary>
        public override void UnbindModelObject()
        {
            BoundLayer = null;
            base.UnbindModelObject();
        }
        #endregion

        private void TileLayer_Process(TimeSpan _delta)
        {
            // This keeps the selection outline's texture scroll inside [0,1). For example, a value
            // of -0.3 becomes 0.7, which gives a marching-ants offset that loops.
            m_selectionanim -= (float)_delta.TotalSeconds;
            while (m_selectionanim < 0f)
            {
                m_selectionanim++;
            }

            // Reset on every tick, so with no tileset or no owning module the layer draws frame 0.
            m_nextFrame = 0;
            if (TileSet != null)
            {
                RoomEditorModule owner = OwnerRoomModule;
                if (owner != null)
                {
                    m_nextFrame = 0;
                    // The frame count has a floor of 1 so the modulo never divides by zero. An
                    // animation speed of 0 is treated as 1000 frames per second.
                    int framecount = Math.Max(1, TileSet.tileAnimation.GetFrameCount());
                    // A zero speed would make frametime infinite, so 1000 is used in its place.
                    float speed = m_tileset.tileAnimationSpeed != 0 ? m_tileset.tileAnimationSpeed : 1000;
                    double frametime = 1f / speed;

                    // The frame comes from the module's shared play time, so every layer stays on
                    // the same frame. For example, at 1.5s and speed 10 (a 0.1s frame time) with 4
                    // frames, the result is 15 % 4 = 3.
                    m_nextFrame = ((int)(owner.PlayAnimation_ElapsedTime.TotalSeconds / frametime)) % framecount;
                }
            }

            // While a mask selection exists, every tick re-renders, so the scrolling outline keeps
            // animating.
            if (m_editingTool.MaskSelection != null || m_lastFrame != m_nextFrame)
            {
                RequireRender = true;
            }
        }

        /// <summary>
        /// A brush, tool or mask change only asks for a redraw. The preview is rebuilt from the new
        /// state in the next render.
        /// </summary>
        private void TileLayer_BrushSelected(IRoomEditor_TileBrush _brush)
        {
            this.RequireRender = true;
        }

        private void TileLayer_ToolSelected(IRoomEditor_TileTool _tool)
        {
            this.RequireRender = true;
        }

        private void TileLayer_MaskSelected(TileBrush _mask)
        {
            this.RequireRender = true;
        }

        /// <summary>
        /// A shortcut acts at m_mousecoord, the last hovered tile, so it requires ProcessMouseMove:
        /// the mouse must be over the layer or locked to it.
        /// </summary>
        private void TileLayer_ToolKeyboardShortcutActivated(IRoomEditor_TileTool _tool)
        {
            if (MacroEditingModeActive && ProcessMouseMove && _tool != null && m_tileset != null)
            {
                GMRTileLayer owner = BoundLayer;
                if (_tool.KeyboardShortcutActivated(LayerTileMap, m_editingTool.SelectedTileBrush, owner, m_mousecoord))
                {
                    RequireRender = true;
                }
            }
        }

        /// <summary>
        /// Unlike a shortcut, a one-shot action needs no hover and gets no coordinate. Only macro
        /// mode and a tileset are required.
        /// </summary>
        private void TileLayer_ToolOneShotActivated(IRoomEditor_TileTool _tool)
        {
            if (MacroEditingModeActive && _tool != null && m_tileset != null)
            {
                GMRTileLayer owner = BoundLayer;
                if (_tool.OneShotActivated(LayerTileMap, m_editingTool.SelectedTileBrush, owner))
                {
                    RequireRender = true;
                }
            }
        }

        /// <summary>
        /// Changes from anything other than the current bound layer are ignored. Every accepted
        /// change ends in a redraw. Property names are matched as exact strings, with dotted names
        /// for the tileset's own properties.
        /// </summary>
        private void TileLayer_OnChanged(object _sender, string _property)
        {
            if (_sender == BoundLayer)
            {
                if (_property == "tilesetId")
                {
                    TileSet = BoundLayer.tilesetId;
                }
                else if (_property == "tilesetId.spriteId" || _property == "tilesetId.generated_map")
                {
                    GeneratedTextureFile = m_tileset != null && m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ?
                            m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
                }
                else if (_property == "tiles")
                {
                    // A "tiles" change means the layer's tile map object was replaced, so
                    // LayerTileMap is pointed at it again.
                    LayerTileMap = m_isBoundToLayer ? BoundLayer.tiles : m_tileset.macroPageTiles;
                }

                // Only bound layers follow the model's position. Both x and y are checked, so
                // either one updates on its own.
                if (m_isBoundToLayer)
                {
                    if (_property == "x")
                    {
                        this.Left = new GUIMeasurement((float)BoundLayer.x, eGUIMeasurementMode.Pixel);
                    }
                    if (_property == "y")
                    {
                        this.Top = new GUIMeasurement((float)BoundLayer.y, eGUIMeasurementMode.Pixel);
                    }
                }
                this.RequireRender = true;
            }
        }

        /// <summary>
        /// The tileset's image or generated map changed, so the texture path is worked out again
        /// from the adapter and the texture reference is updated.
        /// </summary>
        private void TileLayer_OnTileSetChanged(object _sender, string _property)
        {
            if (_property == "spriteId" || _property == "generated_map")
            {
                GeneratedTextureFile = m_tileset != null && m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ?
                        m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
            }
        }

        /// <summary>
        /// Deleting the bound model layer destroys this gadget, and the OnDestroyed callback then
        /// unhooks its container, process handler and tileset watchers.
        /// </summary>
        private void TileLayer_OnDeleted(object _sender)
        {
            if (_sender == BoundLayer)
            {
                this.Destroy();
            }
        }

        //render

        protected void TileLayer_RenderTiles(TimeSpan _delta, rect _renderArea)
        {
            // LayerTileMap is read once into a local, so the whole render works on one map even if
            // the property changes meanwhile.
            var map = LayerTileMap;
            if (map == null)
            {
                return;
            }
            int mapwidth = map.Width;
            int mapheight = map.Height;
            point offset = _renderArea.position;
            // Without a tileset texture, tiles cannot get UVs, so the layer draws placeholders
            // through RenderInvalidTiles instead.
            if (m_texture != null)
            {
                // get brush preview
                uint[,] previewMap = null;
                ipoint previewMapOffset = null;
                Colour[,] previewOverlayMap = null;
                ipoint previewOverlayOffset = null;

                IRoomEditor_TileTool selectedtool = m_editingTool.SelectedTileTool;
                // Outside macro mode, input and preview go through the small tile-selection tool
                // instead of the user's tool. ToolSelected is called again each time so that tool
                // stays tied to the current editing tool.
                if (!MacroEditingModeActive)
                {
                    selectedtool = macroPageTileSelectionMode;
                    selectedtool.ToolSelected(m_editingTool);
                }
                if (HandleMouseEvents && selectedtool != null)
                {
                    // The hovered tile is passed to Preview only when this layer handles the mouse
                    // and any-layer select is off.
                    ipoint activecoord = (ProcessMouseMove && (OwnerRoomModule == null || !OwnerRoomModule.AllowAnyLayerSelect)) ? m_mousecoord : null;
                    selectedtool.Preview(ref previewMap, ref previewMapOffset, ref previewOverlayMap, ref previewOverlayOffset, m_editingTool.SelectedTileBrush, BoundLayer, map, new ipoint(mapwidth, mapheight), TileSet, activecoord, WindowManager.MouseButtons);
                }
                // Draw order is tiles, then the overlay, then the outline, so later passes cover
                // earlier ones.
                RenderTiles(map.Tiles, previewMap, mapwidth, mapheight, offset, previewMapOffset, m_nextFrame);
                if (previewOverlayMap != null && MacroEditingModeActive)
                {
                    RenderOverlay(previewOverlayMap, offset, previewOverlayOffset);
                }
                RenderSelectionMaskOutline(offset);
                // The frame that was drawn is recorded here. TileLayer_Process compares it with
                // the next frame and asks for a re-render only when the animation frame has
                // actually changed.
                m_lastFrame = m_nextFrame; //this needs to pulse to keep animation going, however for the GUI poke above it can trigger another re-render and cause an inifinite loop
            }
            else
            {
                RenderInvalidTiles(map.Tiles, mapwidth, mapheight, offset);
            }
        }

        /// <summary>
        /// This runs in the parent's post-client-render pass, after the parent's children have
        /// drawn. A zero absolute scale skips it, which also keeps the division below from dividing
        /// by zero.
        /// </summary>
        protected void TileLayer_RenderGrid(TimeSpan _delta, rect _renderArea)
        {
            if (this.ShowTileGrid && m_layout.AbsoluteScale != 0 && m_tileset != null)
            {
                float absScale = m_layout.AbsoluteScale;
                // This is the screen size factor for one unscaled pixel, combining the absolute
                // scale and the clip scale.
                float sizeScale = absScale * m_layout.ClipScale;

                int tilewidth = m_tileset.tileWidth;
                int tileheight = m_tileset.tileHeight;

                // Grid lines are drawn only when tiles are at least MinGridSpacing screen pixels
                // apart after scaling.
                bool drawHorizontalLines = (float)tilewidth * sizeScale >= MinGridSpacing;
                bool drawVerticalLines = (float)tileheight * sizeScale >= MinGridSpacing;

                point offset = m_layout.ContainingOffset;
                rect clipRect = m_layout.AbsoluteContainingClipRect;

                //find start and end of canvas
                float startx = -offset.x + (offset.x % tilewidth) - tilewidth;
                float starty = -offset.y + (offset.y % tileheight) - tileheight;
                float endx = (clipRect.w / absScale) + (tilewidth * 2);
                float endy = (clipRect.h / absScale) + (tileheight * 2);

                Scene.DrawGrid(new rect(startx, starty, endx, endy, true), tilewidth, tileheight, drawHorizontalLines, drawVerticalLines, TileGridColour);
            }
        }

        /// <summary>
        /// Every use of the shared static builders goes through this writer lock. The builders are
        /// allocated lazily on first use.
        /// </summary>
        private void UsingLockedBuilder(Action action)
        {
            // An early return inside the action leaves only the delegate, so the unlock below
            // still runs.
            LockAndAllocateTileBuilders();
            action.Invoke();
            UnlockTileBuffers();
        }

        private void LockAndAllocateTileBuilders()
        {
            if (ms_TileBuilderLock.IsWriterLockHeld)
            {
                StudioConsole.WriteLine(eOutputStream.Output, "Room Editor TileBuilderLock Still Locked");
            }
            // A timeout of -1 waits with no time limit. Builders that are still null, including
            // those freed by RoomEditor_TileLayer_Quit, are created here.
            ms_TileBuilderLock.AcquireWriterLock(-1);
            if (ms_TileBuilder == null)
            {
                ms_TileBuilder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, MAX_VERTS, "RoomEditor_TileLayer");
            }
            if (ms_InvalidTileBuilder == null)
            {
                ms_InvalidTileBuilder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, MAX_VERTS, "RoomEditor_TileLayer_InvalidTiles");
            }
            if (ms_OverlayTileBuilder == null)
            {
                ms_OverlayTileBuilder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, MAX_VERTS, "RoomEditor_TileLayeOverlaySelection");
            }
        }
        private void UnlockTileBuffers()
        {
            ms_TileBuilderLock.ReleaseWriterLock();
        }

        protected void RenderTiles(uint[,] _renderMap, uint[,] _previewMap, int _mapWidth, int _mapHeight, point _offset, ipoint _previewoffset, int _frame)
        {
            // Preview size and offset default to 0 when there is no preview, which makes the
            // preview range empty.
            int previewwidth = _previewMap != null ? _previewMap.GetLength(0) : 0;
            int previewheight = _previewMap != null ? _previewMap.GetLength(1) : 0;
            int previewX = _previewoffset != null ? _previewoffset.x : 0;
            int previewY = _previewoffset != null ? _previewoffset.y : 0;
            int endPreviewX = previewX + previewwidth;
            int endPreviewY = previewY + previewheight;
            int startX = 0;
            int startY = 0;
            int endX = _mapWidth;
            int endY = _mapHeight;

            //unbound layers change the dimensions, the tilemap is the same and there's no preview state
            if (BoundLayer == null)
            {
                // For example, a 3x3 preview at (-2,1) on a 10x10 map widens the range to x -2..10
                // and y 0..10, so a brush hanging off the map still shows.
                startX = Math.Min(previewX, 0);
                startY = Math.Min(previewY, 0);
                endX = Math.Max(endPreviewX, _mapWidth);
                endY = Math.Max(endPreviewY, _mapHeight);
            }

            // The tile size and the horizontal and vertical borders come from the tileset, in
            // texture pixels.
            int tileWidth = m_tileset.tileWidth;
            int tileHeight = m_tileset.tileHeight;
            int border = m_tileset.out_tilehborder;
            int yborder = m_tileset.out_tilevborder;
            // The division can be zero when the texture is narrower than one bordered tile. The
            // floor of 1 keeps the index % tileMapColumns division above from dividing by zero.
            int tileMapColumns = Math.Max(1, m_texture.width / (tileWidth + (border * 2))); //force min width 1
            // UV sizes are fractions of the texture. A 16px tile in a 200px-wide texture is 0.08
            // wide, and totalTW adds the border on both sides to give the step between columns.
            float tileTW = (float)tileWidth / (float)m_texture.width;
            float tileTH = (float)tileHeight / (float)m_texture.height;
            float borderTW = (float)border / (float)m_texture.width;
            float borderTH = (float)yborder / (float)m_texture.height;
            float totalTW = tileTW + (borderTW * 2);
            float totalTH = tileTH + (borderTH * 2);

            UsingLockedBuilder(delegate ()
            {
                // Reset drops the previous batch. Texture 1 is the tile sheet and texture 2 is
                // cleared.
                PrimitiveBuilder<VertexFormatXYCUV> builder = ms_TileBuilder;
                builder.Reset();
                builder.SetTexture1(m_texture).SetTexture2(null);

                PrimitiveBuilder<VertexFormatXYCUV> invalidtilesBuilder = null;
                // Out-of-range tiles are batched only when an invalid texture exists. Otherwise
                // they are skipped.
                if (m_invalidtexture != null)
                {
                    invalidtilesBuilder = ms_InvalidTileBuilder;
                    invalidtilesBuilder.Reset();
                    invalidtilesBuilder.SetTexture1(m_invalidtexture).SetTexture2(null);
                }

                int vertCount = 0;
                int vertCount_InvalidTiles = 0;
                Colour colour = Colour.White;
                int tilecount = TileSet.tile_count;
                TileAnimation animationData = TileSet.tileAnimation;

                // The visible region, compared below against the layer's pixel bounds to cull and
                // clip the loop range.
                rect renderArea = Scene.CalculateRelativeView();
                float drawXLeft = (startX * tileWidth) + _offset.x;
                float drawXRight = (endX * tileWidth) + _offset.x;
                float drawYTop = (startY * tileHeight) + _offset.y;
                float drawYBottom = (endY * tileHeight) + _offset.y;
                // If the layer's bounds lie entirely outside the view, nothing is drawn. Both
                // builders are only Reset and have not been Ended yet.
                if (drawXLeft > renderArea.right) { return; }
                if (drawYTop > renderArea.bottom) { return; }
                if (drawXRight < renderArea.left) { return; }
                if (drawYBottom < renderArea.top) { return; }
                if (drawXLeft < renderArea.left) { drawXLeft = renderArea.left; }
                if (drawXRight > renderArea.right) { drawXRight = renderArea.right; }
                if (drawYTop < renderArea.top) { drawYTop = renderArea.top; }
                if (drawYBottom > renderArea.bottom) { drawYBottom = renderArea.bottom; }

                // Start and end are widened by one tile on each side before clamping, so a tile
                // that is only partly inside the visible area is still drawn. The casts to long
                // keep the subtraction from overflowing when the offset is large.
                int drawStartX = (int)(((long)drawXLeft - (long)_offset.x - tileWidth) / tileWidth);
                int drawEndX = (int)(((long)drawXRight - (long)_offset.x + tileWidth) / tileWidth);
                int drawStartY = (int)(((long)drawYTop - (long)_offset.y - tileHeight) / tileHeight);
                int drawEndY = (int)(((long)drawYBottom - (long)_offset.y + tileHeight) / tileHeight);
                // The widened range is clamped back to the layer's own range. For example, with
                // 16px tiles, offset 0 and a view starting at x 40, (40 - 16) / 16 = 1, so column
                // 1 is visited although column 2 holds the view edge.
                if (drawStartX < startX) { drawStartX = startX; }
                if (drawEndX > endX) { drawEndX = endX; }
                if (drawStartY < startY) { drawStartY = startY; }
                if (drawEndY > endY) { drawEndY = endY; }
                startX = drawStartX;
                endX = drawEndX;
                startY = drawStartY;
                endY = drawEndY;

                // The positions start at the first visible column and row and then advance by one
                // tile per step, without recomputing from the index.
                float relX = startX * tileWidth + _offset.x;
                float relX2 = relX + tileWidth;
                for (int i = startX; i < endX; i++)
                {
                    float relY = startY * tileHeight + _offset.y;
                    float relY2 = relY + tileHeight;
                    for (int j = startY; j < endY; j++)
                    {
                        uint tile = 0;
                        // Preview tiles take priority over map tiles. Cells outside both the
                        // preview and the map keep tile 0, so nothing is drawn for them.
                        if (i < endPreviewX && i >= previewX &&
                            j < endPreviewY && j >= previewY)
                        {
                            tile = _previewMap[i - previewX, j - previewY];
                        }
                        else if (i >= 0 && i < _mapWidth &&
                                 j >= 0 && j < _mapHeight)
                        {
                            tile = _renderMap[i, j];
                        }
                        // This takes the index part of the stored value. The flip, mirror and
                        // rotate flags are read from the same value below.
                        uint index = TileMap.GetTileIndex(tile);
                        if (index > 0)
                        {
                            //un-pack animation
                            index = (long)index < tilecount ? animationData[(int)index, _frame] : index;
                            if (index > 0)
                            {
                                // Only indices inside the tileset get texture coordinates.
                                // Anything larger is drawn with the invalid texture, if there is
                                // one, or is skipped.
                                if ((long)index < tilecount)
                                {
                                    // Each tile cell in the texture is tile size plus a border on
                                    // both sides. For example, with 16px tiles, a 2px border and a
                                    // 200px texture there are 200/20 = 10 columns, so index 23 is
                                    // column 3, row 2.
                                    float texStartX = borderTW + ((float)(index % tileMapColumns) * totalTW);
                                    float texStartY = borderTH + ((float)(index / tileMapColumns) * totalTH);
                                    float texEndX = texStartX + tileTW;
                                    float texEndY = texStartY + tileTH;
                                    // Flip swaps the V range, and mirror swaps the U range. Both
                                    // act on the same pair of values, so they can combine.
                                    if (TileMap.IsTileFlipped(tile))
                                    {
                                        float swap = texStartY;
                                        texStartY = texEndY;
                                        texEndY = swap;
                                    }
                                    if (TileMap.IsTileMirrored(tile))
                                    {
                                        float swap = texStartX;
                                        texStartX = texEndX;
                                        texEndX = swap;
                                    }
                                    // When a tile is rotated, the UV corners are shifted one
                                    // position around the quad, which turns the image by 90
                                    // degrees. Flip and mirror have already swapped the UV ranges,
                                    // so the three transforms combine.
                                    if (TileMap.IsTileRotated(tile))
                                    {
                                        builder.AddXYCUV(relX, relY, colour, texStartX, texEndY); //c
                                        builder.AddXYCUV(relX2, relY, colour, texStartX, texStartY); //d
                                        builder.AddXYCUV(relX2, relY2, colour, texEndX, texStartY); //b
                                        builder.AddXYCUV(relX2, relY2, colour, texEndX, texStartY); //b
                                        builder.AddXYCUV(relX, relY2, colour, texEndX, texEndY); //a
                                        builder.AddXYCUV(relX, relY, colour, texStartX, texEndY); //c
                                    }
                                    else
                                    {
                                        builder.AddXYCUV(relX, relY, colour,    texStartX, texStartY);      //d
                                        builder.AddXYCUV(relX2, relY, colour,   texEndX, texStartY);        //c
                                        builder.AddXYCUV(relX2, relY2, colour,  texEndX, texEndY);          //a
                                        builder.AddXYCUV(relX2, relY2, colour,  texEndX, texEndY);          //a
                                        builder.AddXYCUV(relX, relY2, colour,   texStartX, texEndY);        //b
                                        builder.AddXYCUV(relX, relY, colour,    texStartX, texStartY);      //d
                                    }
                                    vertCount += 6;
                                    // The buffer is flushed once it reaches MAX_VERTS and is then
                                    // refilled. Every quad adds exactly 6 vertices, so a flush
                                    // always falls on a quad boundary.
                                    if (vertCount >= MAX_VERTS)
                                    {
                                        builder.End();
                                        builder.Reset();
                                        vertCount = 0;
                                    }
                                }
                                else if (invalidtilesBuilder != null)
                                {
                                    invalidtilesBuilder.AddXYCUV(relX, relY, colour, 0, 0);
                                    invalidtilesBuilder.AddXYCUV(relX2, relY, colour, 1, 0);
                                    invalidtilesBuilder.AddXYCUV(relX2, relY2, colour, 1, 1);
                                    invalidtilesBuilder.AddXYCUV(relX2, relY2, colour, 1, 1);
                                    invalidtilesBuilder.AddXYCUV(relX, relY2, colour, 0, 1);
                                    invalidtilesBuilder.AddXYCUV(relX, relY, colour, 0, 0);
                                    vertCount_InvalidTiles += 6;
                                    if (vertCount_InvalidTiles >= MAX_VERTS)
                                    {
                                        invalidtilesBuilder.End();
                                        invalidtilesBuilder.Reset();
                                        vertCount_InvalidTiles = 0;
                                    }
                                }
                            }
                        }
                        relY += tileHeight;
                        relY2 += tileHeight;
                    }
                    relX += tileWidth;
                    relX2 += tileWidth;
                }
                // The last partial batch is submitted here, after any mid-loop flushes.
                builder.End();
                if (invalidtilesBuilder != null)
                {
                    invalidtilesBuilder.End();
                }
            });
        }

        /// <summary>
        /// Draws one untextured quad per non-null colour cell. The overlay offset is in tiles, so
        /// an offset of (2,1) with 16px tiles shifts it by (32,16) pixels.
        /// </summary>
        protected void RenderOverlay(Colour[,] _overlayMap, point _offset, ipoint _overlayoffset)
        {
            int mapWidth = _overlayMap.GetLength(0);
            int mapHeight = _overlayMap.GetLength(1);

            // The check skips building when either dimension is zero.
            if (mapWidth * mapHeight > 0)
            {
                int tileWidth = m_tileset.tileWidth;
                int tileHeight = m_tileset.tileHeight;
                float offX = _offset.x;
                float offY = _offset.y;
                if (_overlayoffset != null)
                {
                    offX += _overlayoffset.x * tileWidth;
                    offY += _overlayoffset.y * tileHeight;
                }
                UsingLockedBuilder(delegate ()
                {
                    PrimitiveBuilder<VertexFormatXYC> builder = ms_OverlayTileBuilder;
                    builder.Reset();
                    // Both textures are cleared, so the quads use only their vertex colours.
                    builder.SetTexture1(null).SetTexture2(null);

                    int vertCount = 0;

                    float relX = offX;
                    float relX2 = relX + tileWidth;
                    for (int i = 0; i < mapWidth; i++)
                    {
                        float relY = offY;
                        float relY2 = relY + tileHeight;
                        for (int j = 0; j < mapHeight; j++)
                        {
                            Colour colour = _overlayMap[i, j];
                            if (colour != null)
                            {
                                builder.AddXYC(relX, relY, colour);
                                builder.AddXYC(relX2, relY, colour);
                                builder.AddXYC(relX2, relY2, colour);
                                builder.AddXYC(relX2, relY2, colour);
                                builder.AddXYC(relX, relY2, colour);
                                builder.AddXYC(relX, relY, colour);
                                vertCount += 6;
                                if (vertCount >= MAX_VERTS)
                                {
                                    builder.End();
                                    builder.Reset();
                                    vertCount = 0;
                                }
                            }
                            relY += tileHeight;
                            relY2 += tileHeight;
                        }
                        relX += tileWidth;
                        relX2 += tileWidth;
                    }
                    builder.End();
                });
            }
        }

        protected void RenderInvalidTiles(uint[,] _renderMap, int _mapWidth, int _mapHeight, point _offset)
        {
            //unbound layers do not render tile selection masks, or invalid tileset highlighting
            if (!m_isBoundToLayer)
            {
                return;
            }

            // An empty map skips locking and building.
            int total = _mapWidth * _mapHeight;
            if (m_invalidtexture != null && total > 0)
            {
                // There is no usable texture here, so the layer's stored tile sizes are used
                // instead of the tileset's.
                int tileWidth = BoundLayer.prevTileWidth;
                int tileHeight = BoundLayer.prevTileHeight;

                UsingLockedBuilder(delegate ()
                {
                    PrimitiveBuilder<VertexFormatXYCUV> builder = ms_TileBuilder;
                    builder.Reset();
                    builder.SetTexture1(m_invalidtexture).SetTexture2(null);

                    int vertCount = 0;

                    Colour colour = Colour.White;
                    float relX = _offset.x;
                    float relX2 = relX + tileWidth;
                    for (int i = 0; i < _mapWidth; i++)
                    {
                        float relY = _offset.y;
                        float relY2 = relY + tileHeight;
                        for (int j = 0; j < _mapHeight; j++)
                        {
                            // Every non-empty cell gets the placeholder, whatever its index, since
                            // there is no tileset texture to draw it with.
                            if (TileMap.GetTileIndex(_renderMap[i, j]) > 0)
                            {
                                builder.AddXYCUV(relX, relY, colour, 0, 0);
                                builder.AddXYCUV(relX2, relY, colour, 1, 0);
                                builder.AddXYCUV(relX2, relY2, colour, 1, 1);
                                builder.AddXYCUV(relX2, relY2, colour, 1, 1);
                                builder.AddXYCUV(relX, relY2, colour, 0, 1);
                                builder.AddXYCUV(relX, relY, colour, 0, 0);
                                vertCount += 6;
                                if (vertCount >= MAX_VERTS)
                                {
                                    builder.End();
                                    builder.Reset();
                                    vertCount = 0;
                                }
                            }
                            relY += tileHeight;
                            relY2 += tileHeight;
                        }
                        relX += tileWidth;
                        relX2 += tileWidth;
                    }
                    builder.End();
                });
            }
        }

        protected void RenderSelectionMaskOutline(point _offset)
        {
            // The outline is drawn only on the layer whose tile map owns the mask selection.
            if (m_editingTool.MaskSelectionTileMap != LayerTileMap)
            {
                return;
            }

            TileBrush mask = m_editingTool.MaskSelection;
            // Nothing is drawn without a mask, an outline texture and a positive thickness.
            if (mask != null && m_selectionmasktexture != null && SelectionThickness > 0)
            {
                int maskWidth = mask.Width;
                int maskHeight = mask.Height;
                int tWidth = m_tileset.tileWidth;
                int tHeight = m_tileset.tileHeight;

                UsingLockedBuilder(delegate ()
                {
                    PrimitiveBuilder<VertexFormatXYCUV> builder = ms_TileBuilder;
                    builder.Reset();
                    builder.SetTexture1(m_selectionmasktexture).SetTexture2(null);

                    int vertCount = 0;

                    // The U range is always one texture width wide and starts at the animated
                    // offset, so changing m_selectionanim slides the pattern along each strip.
                    float texOffX = m_selectionanim;
                    float texOffX2 = m_selectionanim + 1;

                    for (int i = 0; i < maskWidth; i++)
                    {
                        for (int j = 0; j < maskHeight; j++)
                        {
                            if (mask.IsTileUsed(i, j))
                            {
                                // An edge is outlined only where the neighbouring cell is outside
                                // the mask, so only the outer border of the selection is drawn.
                                bool drawLeft = i <= 0 || !mask.IsTileUsed(i - 1, j);
                                bool drawRight = i >= maskWidth - 1 || !mask.IsTileUsed(i + 1, j);
                                bool drawTop = j <= 0 || !mask.IsTileUsed(i, j - 1);
                                bool drawBottom = j >= maskHeight - 1 || !mask.IsTileUsed(i, j + 1);
                                // Mask cell (i,j) is placed from the layer origin in tile units,
                                // with no mask offset.
                                float relX = i * tWidth + _offset.x;
                                float relY = j * tHeight + _offset.y;
                                float relX2 = relX + tWidth;
                                float relY2 = relY + tHeight;
                                Colour colour = Colour.White;
                                // The top strip runs from the tile's top edge downward by
                                // SelectionThickness. The bottom strip runs upward from the bottom
                                // edge, with its U range reversed.
                                if (drawTop)
                                {
                                    float relYt = relY + SelectionThickness;
                                    //top
                                    builder.AddXYCUV(relX, relY, colour, texOffX, 0); //c
                                    builder.AddXYCUV(relX2, relY, colour, texOffX2, 0); //d
                                    builder.AddXYCUV(relX2, relYt, colour, texOffX2, 1); //b
                                    builder.AddXYCUV(relX2, relYt, colour, texOffX2, 1); //b
                                    builder.AddXYCUV(relX, relYt, colour, texOffX, 1); //a
                                    builder.AddXYCUV(relX, relY, colour, texOffX, 0); //c
                                    vertCount += 6;
                                    if (vertCount >= MAX_VERTS)
                                    {
                                        builder.End();
                                        builder.Reset();
                                        vertCount = 0;
                                    }
                                }
                                if (drawBottom)
                                {
                                    float relYt = relY2 - SelectionThickness;
                                    //bottom
                                    builder.AddXYCUV(relX, relYt, colour, texOffX2, 0); //c
                                    builder.AddXYCUV(relX2, relYt, colour, texOffX, 0); //d
                                    builder.AddXYCUV(relX2, relY2, colour, texOffX, 1); //b
                                    builder.AddXYCUV(relX2, relY2, colour, texOffX, 1); //b
                                    builder.AddXYCUV(relX, relY2, colour, texOffX2, 1); //a
                                    builder.AddXYCUV(relX, relYt, colour, texOffX2, 0); //c
                                    vertCount += 6;
                                    if (vertCount >= MAX_VERTS)
                                    {
                                        builder.End();
                                        builder.Reset();
                                        vertCount = 0;
                                    }
                                }
                                // For the left and right strips, U changes along y and V changes
                                // across the thickness, so the texture runs along the vertical
                                // edge. Left and right use the U range in opposite directions.
                                if (drawLeft)
                                {
                                    float relXt = relX + SelectionThickness;
                                    //left
                                    builder.AddXYCUV(relX, relY, colour, texOffX2, 1); //c
                                    builder.AddXYCUV(relXt, relY, colour, texOffX2, 0); //d
                                    builder.AddXYCUV(relXt, relY2, colour, texOffX, 0); //b
                                    builder.AddXYCUV(relXt, relY2, colour, texOffX, 0); //b
                                    builder.AddXYCUV(relX, relY2, colour, texOffX, 1); //a
                                    builder.AddXYCUV(relX, relY, colour, texOffX2, 1); //c
                                    vertCount += 6;
                                    if (vertCount >= MAX_VERTS)
                                    {
                                        builder.End();
                                        builder.Reset();
                                        vertCount = 0;
                                    }
                                }
                                if (drawRight)
                                {
                                    float relXt = relX2 - SelectionThickness;
                                    //right
                                    builder.AddXYCUV(relXt, relY, colour, texOffX, 1); //c
                                    builder.AddXYCUV(relX2, relY, colour, texOffX, 0); //d
                                    builder.AddXYCUV(relX2, relY2, colour, texOffX2, 0); //b
                                    builder.AddXYCUV(relX2, relY2, colour, texOffX2, 0); //b
                                    builder.AddXYCUV(relXt, relY2, colour, texOffX2, 1); //a
                                    builder.AddXYCUV(relXt, relY, colour, texOffX, 1); //c
                                    vertCount += 6;
                                    if (vertCount >= MAX_VERTS)
                                    {
                                        builder.End();
                                        builder.Reset();
                                        vertCount = 0;
                                    }
                                }
                            }
                        }
                    }
                    builder.End();
                });
            }
        }


        //events
        protected void TileLayer_ParentContainerMouseOver(float _x, float _y, eMouseButtons _button)
        {
            // Parent coordinates are converted into child space before the tile coordinates are
            // calculated.
            ParentContainer.Layout.ConvertRelativePositionToChildSpace(_x, _y, out _x, out _y);
            // Inside a room, the position is made relative to the internal container's origin as
            // well. The other two parent handlers do the same.
            RoomEditor_Room room = ParentContainer as RoomEditor_Room;
            if (room != null)
            {
                room.InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_x, _y, out _x, out _y);
            }
            TileLayer_MouseOver(_x, _y, _button);
        }
        /// <summary>
        /// Parent up and down events are dropped when the gadget does not handle mouse events. The
        /// mouse-over path checks this later, through ProcessMouseMove.
        /// </summary>
        protected void TileLayer_ParentContainerMouseUp(float _x, float _y, eMouseButtons _button)
        {
            if (HandleMouseEvents)
            {
                ParentContainer.Layout.ConvertRelativePositionToChildSpace(_x, _y, out _x, out _y);
                RoomEditor_Room room = ParentContainer as RoomEditor_Room;
                if (room != null)
                {
                    // In a room, the position is converted a second time, relative to the internal
                    // container's origin.
                    room.InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_x, _y, out _x, out _y);
                }
                TileLayer_MouseUp(_x, _y, _button);
            }
        }
        protected void TileLayer_ParentContainerMouseDown(float _x, float _y, eMouseButtons _button)
        {
            if (HandleMouseEvents)
            {
                ParentContainer.Layout.ConvertRelativePositionToChildSpace(_x, _y, out _x, out _y);
                RoomEditor_Room room = ParentContainer as RoomEditor_Room;
                if (room != null)
                {
                    room.InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(_x, _y, out _x, out _y);
                }
                TileLayer_MouseDown(_x, _y, _button);
            }
        }

        protected void TileLayer_MouseOver(float _mx, float _my, eMouseButtons _buttons)
        {
            // This needs ProcessMouseMove and buttons accepted by
            // PanArea.ShouldListenToMouseEvents.
            if (ProcessMouseMove && PanArea.ShouldListenToMouseEvents(_buttons))
            {
                // Stored for later keyboard shortcuts and for the active coordinate in the
                // preview.
                m_mousecoord = GetMouseTileCoordinates(_mx, _my);

                IRoomEditor_TileTool selectedtool = m_editingTool.SelectedTileTool;
                if (!MacroEditingModeActive)
                {
                    selectedtool = macroPageTileSelectionMode;
                    selectedtool.ToolSelected(m_editingTool);
                }

                if (selectedtool != null && m_tileset != null)
                {
                    GMRTileLayer owner = BoundLayer;
                    // While any-layer select is on, mouse buttons are hidden from the tool, so
                    // hovering never paints.
                    if (selectedtool.MouseOver(LayerTileMap, m_editingTool.SelectedTileBrush, owner, TileSet, m_mousecoord, OwnerRoomModule == null || !OwnerRoomModule.AllowAnyLayerSelect ? _buttons : eMouseButtons.None))
                    {
                        // A left drag on a tileset page can resize the map, so the render area is
                        // recalculated.
                        if (!m_isBoundToLayer && _buttons.HasFlag(eMouseButtons.Left))
                        {
                            SetRenderArea();
                        }
                        RequireRender = true;
                    }
                }
            }
        }
        protected void TileLayer_MouseDown(float _mx, float _my, eMouseButtons _buttons)
        {
            // Unlike hover, a press is ignored completely while any-layer select is on. It needs
            // Editable, but the pointer does not have to be over the layer.
            if (PanArea.ShouldListenToMouseEvents(_buttons) && (OwnerRoomModule == null || !OwnerRoomModule.AllowAnyLayerSelect))
            {
                if (Editable)
                {
                    m_mousecoord = GetMouseTileCoordinates(_mx, _my);

                    IRoomEditor_TileTool selectedtool = m_editingTool.SelectedTileTool;
                    if (!MacroEditingModeActive)
                    {
                        selectedtool = macroPageTileSelectionMode;
                        selectedtool.ToolSelected(m_editingTool);
                    }

                    if (selectedtool != null && m_tileset != null)
                    {
                        GMRTileLayer owner = BoundLayer;
                        if (selectedtool.MouseDown(LayerTileMap, m_editingTool.SelectedTileBrush, owner, TileSet, m_mousecoord, _buttons))
                        {
                            RequireRender = true;
                        }
                    }
                }
            }
        }
        protected void TileLayer_MouseUp(float _mx, float _my, eMouseButtons _buttons)
        {
            // Release has no button filter and no any-layer-select check, so a drag started
            // earlier can always finish.
            if (Editable)
            {
                m_mousecoord = GetMouseTileCoordinates(_mx, _my);

                IRoomEditor_TileTool selectedtool = m_editingTool.SelectedTileTool;
                if (!MacroEditingModeActive)
                {
                    selectedtool = macroPageTileSelectionMode;
                    selectedtool.ToolSelected(m_editingTool);
                }

                if (selectedtool != null && m_tileset != null)
                {
                    GMRTileLayer owner = BoundLayer;
                    if (selectedtool.MouseUp(LayerTileMap, m_editingTool.SelectedTileBrush, owner, TileSet, m_mousecoord, _buttons))
                    {
                        RequireRender = true;
                    }
                }

                // Start of value preservation -----------------
                if (!MacroEditingModeActive)
                {
                    // The copy has to be taken before UpdateSelectionFromMap and SelectBrush run,
                    // because those calls change MaskSelection.
                    TileBrush storedmask = m_editingTool.MaskSelection != null ? new TileBrush(m_editingTool.MaskSelection) : null;
                    // After a release outside macro mode, the mask is refreshed from its source
                    // map and chosen as the brush. The pre-update copy is then put back as the
                    // mask, and the selection is hidden on the tileset.
                    if (m_editingTool.MaskSelection != null)
                    {
                        m_editingTool.MaskSelection.UpdateSelectionFromMap(m_editingTool.MaskSelectionTileMap, false, true, true, null);

                        m_editingTool.SelectBrush(m_editingTool.MaskSelection, true, null);
                        m_editingTool.MaskSelection = storedmask;
                        m_editingTool.ShowSelectionOnTileSet = false;
                    }
                }
                // End of value preservation -----------------
            }
        }
        protected void TileLayer_MouseEnter(float _mx, float _my, eMouseButtons _buttons)
        {
            // m_mouseOver counts how many times enter has fired on this layer and on its parent
            // container. A re-render is needed only when that count moves between zero and
            // non-zero.
            if (m_mouseOver == 0)
            {
                RequireRender = true;
            }
            ++m_mouseOver;
        }
        protected void TileLayer_MouseLeave(float _mx, float _my, eMouseButtons _buttons)
        {
            // The count has a floor of 0, so an unmatched leave can never drive it negative.
            m_mouseOver = Math.Max(0, m_mouseOver - 1);
            if(m_mouseOver == 0)
            {
                RequireRender = true;
            }
        }

        protected void TileLayer_GadgetLocked(GUIBase _gadget)
        {
            // A lock on either this layer or its parent container counts as being mouse-locked.
            // This lets a drag keep working after the cursor leaves the layer.
            bool lockvalue = _gadget != null && (_gadget == this || _gadget == m_parentContainer);
            // A redraw happens only when the locked state changes. The field is updated on every
            // notification.
            if (lockvalue != m_mouseLocked)
            {
                RequireRender = true;
            }
            m_mouseLocked = lockvalue;
        }

        /// <summary>
        /// _userData is read as a tile offset. Anything else, or null, only causes a redraw.
        /// </summary>
        protected void TileLayer_RestoreTileMap(TileMap _sender, object _userData)
        {
            if (_userData != null)
            {
                ipoint point = _userData as ipoint;
                if (point != null)
                {
                    RestorePanAreaPosition(point);
                    // After the map restores with an offset, the pan area and the stored mouse
                    // tile coordinate move by the same number of tiles, so they stay aligned.
                    m_mousecoord.x += point.x;
                    m_mousecoord.y += point.y;
                }
            }
            RequireRender = true;
        }

        protected void TileLayer_UpdatedTileMap(TileMap _sender)
        {
            RequireRender = true;
        }

        /// <summary>
        /// The parent's pan is moved by a pixel amount. A null amount leaves the pan as it is.
        /// </summary>
        protected void TileLayer_AdjustTileMap(ipoint _adjustAmount)
        {
            if (_adjustAmount != null)
            {
                point newpoint = new point(this.ParentContainer.Pan.x + _adjustAmount.x, this.ParentContainer.Pan.y + _adjustAmount.y);
                this.ParentContainer.Pan = newpoint;
            }
        }

        protected void TileLayer_OnSizeIncrease(int _addedLeftColumns, int _addedTopRows, int _newWidth, int _newHeight)
        {
            if (_addedLeftColumns > 0 || _addedTopRows > 0)
            {
                // Columns or rows added on the left or top move existing tiles right or down.
                // Panning by the added pixels keeps them still on screen. For example, 2 columns
                // of 16px tiles pan by 32px.
                ipoint amt = new ipoint(_addedLeftColumns * m_tileset.tileWidth, _addedTopRows * m_tileset.tileHeight);
                TileLayer_AdjustTileMap(amt);
            }
        }

        //utils

        protected ipoint GetMouseTileCoordinates(float _mx, float _my)
        {
            int tileWidth = 1;
            int tileHeight = 1;
            // Tile size comes from the tileset when there is one. Otherwise it comes from the
            // bound layer's stored sizes, and 1x1 when there is neither.
            if (m_tileset != null)
            {
                tileWidth = m_tileset.tileWidth;
                tileHeight = m_tileset.tileHeight;
            }
            else if (BoundLayer != null)
            {
                tileWidth = BoundLayer.prevTileWidth;
                tileHeight = BoundLayer.prevTileHeight;
            }

            tileWidth = Math.Max(1, tileWidth);
            tileHeight = Math.Max(1, tileHeight);

            // The position is made relative to the gadget's origin first. For example, x -5 with
            // 16px tiles gives floor(-0.3125) = -1, and x 33 gives 2.
            Layout.ConvertRelativePositionToGadgetOrigin(_mx, _my, out _mx, out _my);
            // Floor is used instead of truncation so that positions left of or above the origin
            // map to negative tile coordinates, not to tile 0. The tile size has a floor of 1 to
            // avoid dividing by zero.
            return new ipoint((int)Math.Floor(_mx / tileWidth), (int)Math.Floor(_my / tileHeight));
        }

        protected bool SelectTileAsBrush(ipoint _coord, bool _hasTileIndex)
        {
            // The cell must lie inside the map. Negative coordinates and coordinates at or past
            // the width or height return false.
            if (LayerTileMap != null && _coord.x >= 0 && _coord.y >= 0 && _coord.x < LayerTileMap.Width && _coord.y < LayerTileMap.Height)
            {
                // When _hasTileIndex is set, empty cells (index 0) are not picked up as brushes.
                if (!_hasTileIndex || LayerTileMap.GetTileIndex(_coord.x, _coord.y) != 0)
                {
                    TileBrush mouseover = new TileBrush(1, 1);
                    // The top bit of the stored tile is masked off before the tile is used as a
                    // brush.
                    mouseover[0, 0] = LayerTileMap[_coord.x, _coord.y] & 0x7FFFFFFF;
                    // The 1x1 brush is selected and shown on the tileset. If the current tool does
                    // not paint with a brush, the tool defaults are applied so the picked brush
                    // can be used.
                    m_editingTool.SelectBrush(mouseover, true, m_tileset);
                    m_editingTool.ShowSelectionOnTileSet = true;
                    IRoomEditor_TileTool tool = m_editingTool.SelectedTileTool;
                    if (tool == null || !tool.UsesSelectedBrush)
                    {
                        m_editingTool.SelectToolDefaults(false);
                    }
                    return true;
                }
            }

            return false;
        }
        protected void RestorePanAreaPosition(ipoint _adjustAmount)
        {
            // Converts a tile offset into pixels. For example, (1,-2) with 16x8 tiles gives
            // (16,-16).
            ipoint newCoord = new ipoint(_adjustAmount.x * m_tileset.tileWidth, _adjustAmount.y * m_tileset.tileHeight);
            TileLayer_AdjustTileMap(newCoord);
        }
        protected void SetRenderArea()
        {
            if (!m_isBoundToLayer)
            {
                // An unbound tileset layer sizes itself to the whole macro-page map in pixels.
                // This needs LayerTileMap and m_tileset to be non-null.
                this.Width = new GUIMeasurement(LayerTileMap.Width * m_tileset.tileWidth, eGUIMeasurementMode.Pixel);
                this.Height = new GUIMeasurement(LayerTileMap.Height * m_tileset.tileHeight, eGUIMeasurementMode.Pixel);
            }
        }
        protected override bool IsInView()
        {
            // An unbound layer counts as in view while the mouse is over it, so it keeps getting
            // input and renders even when the base check says otherwise.
            if (!m_isBoundToLayer && m_mouseOver > 0)
            {
                return true;
            }
            return base.IsInView();
        }
        #endregion
    }
}
