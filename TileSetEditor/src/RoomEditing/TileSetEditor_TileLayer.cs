/*
 * Draws a tile map as a GUI gadget and turns mouse and keyboard input on it into calls on the
 * selected tile editing tool. A flag fixed at construction picks the mode: bound to a room
 * GMRTileLayer, drawing its tiles at its x/y, or the tileset editor, drawing the tileset's
 * macroPageTiles at the map's pixel size. Setting BoundLayer, then TileSet, chooses the map and
 * texture and hooks change events. Render callbacks draw tiles with tool previews, overlays, an
 * animated selection outline and a grid through three vertex builders shared by all instances
 * under one static lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes;
using SolbeTec.Plugins.CommonPluginFunctionality.RoomInterfaces;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing
{
	/// <summary>
	/// One instance per drawn tile map; m_isBoundToLayer, fixed in the constructor, decides whether
	/// it serves a room layer or the tileset editor's macro page, and most handlers branch on it.
	/// </summary>
	public class TileSetEditor_TileLayer : GUIBase, IRoomLayerContents, IImageLoadCompletionListener
	{
		#region -- Static - Stuff -------------------------------------------------------

		/// <summary>
		/// Guards the three static builders below; every draw and the quit clean-up take its writer
		/// lock, so no two threads fill or free the builders at the same time.
		/// </summary>
		private static ReaderWriterLock ms_TileBuilderLock = new ReaderWriterLock();
		/// <summary>
		/// Shared by every instance and created lazily by LockAndAllocateTileBuilders; each stays
		/// null until the first draw and again after RoomEditor_TileLayer_Quit.
		/// </summary>
		private static PrimitiveBuilder<VertexFormatXYCUV> ms_TileBuilder = null;
		private static PrimitiveBuilder<VertexFormatXYCUV> ms_InvalidTileBuilder = null;
		private static PrimitiveBuilder<VertexFormatXYC> ms_OverlayTileBuilder = null;

		/// <summary>
		/// Capacity each builder is created with and the vertex count at which a draw loop flushes
		/// and resets it; 30000 is a multiple of 6, so a batch always ends on a whole two-triangle
		/// quad.
		/// </summary>
		int	MAX_VERTS = 30000;

		#endregion

		#region -- CSS -------------------------------------------------------------

		/// <summary>
		/// Read as a pixel depth by RenderSelectionMaskOutline; zero or less turns the outline off.
		/// </summary>
		[CSS( "selection_outline_thickness", "the thickness of the selection outline frame" )]
		public int SelectionThickness { get; set; }

		[CSS( "selection_outline_frame", "the texture file path for rendering the selection outline frame" )]
		public string SelectionFrame
		{
			get
			{
				if ( m_selectionmasktexture == null || m_selectionmasktexture.GetActualTexture() == null )
					return "";
				return m_selectionmasktexture.GetActualTexture().ImageRef.filename;
			}
			set
			{
				// The resolved path is compared with the filename of the loaded texture, so
				// setting the same file again keeps the current texture and skips a reload.
				string resolvedPath = GUIStyle.ResolveGUIPath( value );
				if ( resolvedPath != SelectionFrame ) 
				{
                    if (m_selectionmasktexture != null)
                    {
                        m_selectionmasktexture.Dispose();
                        m_selectionmasktexture = null;
                    }

                    // A null resolved path leaves no selection texture, which turns off the
                    // outline in RenderSelectionMaskOutline.
                    if (resolvedPath != null)
                    {
                        m_selectionmasktexture = TextureManager.Load(resolvedPath);
                    }
                    RequireRender = true;
                }
            }
		}

		/// <summary>
		/// Used by RenderTiles for tile indices at or beyond tile_count, and by RenderInvalidTiles
		/// when there is no tileset texture at all.
		/// </summary>
		[CSS( "invalid_tileset_image", "the texture file path for rendering with an invalid tileset" )]
		public string InvalidTileTexture
		{
			get
			{
				if ( m_invalidtexture == null || m_invalidtexture.GetActualTexture() == null )
					return "";
				return m_invalidtexture.GetActualTexture().ImageRef.filename;
			}
			set
			{
				string resolvedPath = GUIStyle.ResolveGUIPath( value );
                if (resolvedPath != InvalidTileTexture)
                {
                    if (m_invalidtexture != null)
                    {
                        m_invalidtexture.Dispose();
                        m_invalidtexture = null;
                    }

                    if (value != null)
                    {
                        m_invalidtexture = TextureManager.Load(resolvedPath);
                    }
                    RequireRender = true;
                }
            }
		}

		/// <summary>
		/// Compared with a tile's on-screen size in TileLayer_RenderGrid; grid rows or columns
		/// closer together than this are not drawn.
		/// </summary>
		[CSS( "min_pixel_grid_spacing", "The minimum pixels between grid row/columns for it to render" )]
		public int MinGridSpacing { get; set; }

		#endregion

		#region -- Instance Variables -----------------------------------------------

		/// <summary>
		/// The setter moves the five tool event handlers from the old tool to the new one, so the
		/// layer reacts only to the tool it holds and assigning the same tool again adds nothing.
		/// </summary>
		public ITileSetEditor_TileEditingTool EditingTool 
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

		public Colour TileGridColour = Colour.HALFALPHA_White;

		protected ITileSetEditor_TileEditingTool    m_editingTool;
		protected TextureRef						m_texture;
		protected TextureRef						m_selectionmasktexture;
		protected TextureRef						m_invalidtexture;
		/// <summary>
		/// Scroll phase of the selection outline texture, kept in [0,1) by TileLayer_Process and
		/// used as the starting U of each outline strip.
		/// </summary>
		protected float								m_selectionanim;
		public bool									ShowTileGrid = false;
		/// <summary>
		/// m_lastFrame starts at -1 and m_nextFrame is set to 0 each tick, so they differ only
		/// until the first tile render; m_nextFrame is also the animation frame handed to
		/// RenderTiles.
		/// </summary>
		protected int								m_lastFrame = -1;
		protected int								m_nextFrame = 0;
		/// <summary>
		/// Enter and leave events from both this gadget and its ParentContainer feed this counter,
		/// which never drops below zero.
		/// </summary>
		protected int								m_mouseOver = 0;
		/// <summary>
		/// True while this gadget or its ParentContainer holds the window manager's gadget lock;
		/// set in TileLayer_GadgetLocked.
		/// </summary>
		protected bool								m_mouseLocked = false;
		/// <summary>
		/// Last cursor position in tile units; TileLayer_RestoreTileMap shifts it when a restore
		/// moves the map.
		/// </summary>
		protected ipoint							m_mousecoord = null;
		/// <summary>
		/// Fixed at construction: true for a room layer, false for the tileset editor's macro page.
		/// </summary>
		private readonly bool						m_isBoundToLayer;

		protected GMTileSet							m_tileset;
		protected PanArea							m_parentContainer;
		private SystemWeakEventRegistration<ProcessEvent> m_registration_TileLayer_Process;

		/// <summary>
		/// Write-only; each assignment goes through TextureRef.UpdateTextureRef on m_texture, the
		/// texture RenderTiles samples.
		/// </summary>
		protected string							GeneratedTextureFile 
		{
			set { TextureRef.UpdateTextureRef(value, ref m_texture); }
		}

		/// <summary>
		/// Used in place of the selected tool whenever MacroEditingModeActive is false, so the
		/// macro page then only selects tiles.
		/// </summary>
		protected ITileSetEditor_TileTool			macroPageTileSelectionMode = new TileSetEditor_TileSelectionTool();

		/// <summary>
		/// True only when mouse events are handled, the cursor is over this gadget or its parent
		/// (or one of them holds the lock), and the layer is Editable; it gates hover handling,
		/// keyboard shortcuts and the cursor passed to previews.
		/// </summary>
		protected bool								ProcessMouseMove 
		{ 
			get 
			{
				return HandleMouseEvents && ( m_mouseOver > 0 || m_mouseLocked ) && Editable;
			}
		}

		#endregion

		#region -- Constructor ------------------------------------------------------

		/// <summary>
		/// The tileset editor is always editable; a room layer is editable only while a layer is
		/// bound, not frozen in the hierarchy, and visible.
		/// </summary>
		protected bool Editable
		{
			get
			{
				return (!m_isBoundToLayer || (BoundLayer != null && !BoundLayer.hierarchyFrozen && BoundLayer.visible) );
			}
		}

		/// <summary>
		/// Room layers always edit their tiles; in the tileset editor the tool decides, so that
		/// mode requires a non-null m_editingTool.
		/// </summary>
		private bool MacroEditingModeActive 
		{
			get
			{ 
				return m_isBoundToLayer || m_editingTool.MacroEditingModeActive;
			}
		}

        public TileMap LayerTileMap { get; protected set; }

        /// <summary>
        /// Null for room layers and when there is no tileset; in the tileset editor it is the macro
        /// page tile map.
        /// </summary>
        public SolbeTec.Resources.TileMap UndoContext 
		{ 
			get 
			{
				if (m_isBoundToLayer || TileSet == null)
					return null;

				return TileSet.macroPageTiles;
			}
		}

		/// <summary>
		/// Starts at 100% of the parent in both modes; in the tileset editor SetRenderArea later
		/// replaces this with the map's pixel size.
		/// </summary>
		public TileSetEditor_TileLayer( ITileSetEditor_TileEditingTool _editingTool, bool _isBoundToLayer = true )
		{
			m_isBoundToLayer = _isBoundToLayer;
			m_mousecoord = new ipoint( 0, 0 );

			Width	= GUIMeasurement.Percentage( 100.0f );
			Height	= GUIMeasurement.Percentage( 100.0f );
			if ( m_isBoundToLayer )
			{
				WidthFlags	= eGUIAlignmentFlags.None;
				HeightFlags	= eGUIAlignmentFlags.None;
				StyleName = "room_editor_tile_layer";
			}
			else
			{
				WidthFlags	= eGUIAlignmentFlags.None;
				HeightFlags	= eGUIAlignmentFlags.None;
				StyleName = "tileset_editor_tile_layer";
			}

			// Tiles are drawn in this gadget's own render pass, while the grid is drawn in the
			// parent's post-client pass hooked up in OnSetParent.
			OnRender.DoEveryTime( TileLayer_RenderTiles );
			OnMouseDown.DoEveryTime( TileLayer_MouseDown );
			OnMouseUp.DoEveryTime( TileLayer_MouseUp );
			OnMouseOver.DoEveryTime( TileLayer_MouseOver );
			OnEnter.DoEveryTime( TileLayer_MouseEnter );
			OnLeave.DoEveryTime( TileLayer_MouseLeave );

			// The registration is kept so OnDestroyed can remove exactly this subscription.
			m_registration_TileLayer_Process = WindowManager.OnProcess.DoEveryTime( TileLayer_Process );
			WindowManager.OnGadgetLocked.DoEveryTime( TileLayer_GadgetLocked );

			// Tear-down: clearing ParentContainer unhooks the container's mouse handlers, then the
			// window manager subscriptions go, and TileSet = null stops watching the tileset and
			// its tile map events.
			OnDestroyed.DoEveryTime( ( GUIBase _destroy ) =>
				{
					ParentContainer = null;

					m_registration_TileLayer_Process?.Remove();
					WindowManager.OnGadgetLocked.Remove( TileLayer_GadgetLocked );

					TileSet = null;
				} );

			// Moves TileLayer_RenderGrid from the current parent's post-client render to the new
			// parent's, so only one parent draws the grid, after its client rendering.
			OnSetParent.DoEveryTime( ( GUIBase _newParent ) =>
				{
					if ( parent != null )
						parent.OnPostClientRender.Remove( TileLayer_RenderGrid );
					if ( _newParent != null )
						_newParent.OnPostClientRender.DoEveryTime( TileLayer_RenderGrid );
				} );

			// Assigned last, through the property, so the tool's five events are hooked once
			// everything else is set up.
			EditingTool = _editingTool;
		} 

		#endregion

		#region -- Destruction / Clean-up -------------------------------------------	

		/// <summary>
		/// Frees the shared builders at shutdown under the same writer lock the draw code takes, so
		/// it waits for a draw in progress; nulling them lets a later draw rebuild them.
		/// </summary>
		internal static void RoomEditor_TileLayer_Quit()
		{	
			// IsWriterLockHeld reports whether the calling thread already owns the lock; the
			// message is only a diagnostic and execution continues.
			if ( ms_TileBuilderLock.IsWriterLockHeld )
				StudioConsole.WriteLine( eOutputStream.Output, "Room Editor TileBuilderLock Still Locked" );

			// A timeout of -1 waits without limit.
			ms_TileBuilderLock.AcquireWriterLock( -1 );
			
			if ( ms_TileBuilder != null )
			{
				ms_TileBuilder.Free();
				ms_TileBuilder = null;
			}

			if ( ms_InvalidTileBuilder != null )
			{
				ms_InvalidTileBuilder.Free();
				ms_InvalidTileBuilder = null;
			}
			
			if ( ms_OverlayTileBuilder != null )
			{
				ms_OverlayTileBuilder.Free();
				ms_OverlayTileBuilder = null;
			}

			ms_TileBuilderLock.ReleaseWriterLock();
		}

		/// <summary>
		/// Disposes the two style textures loaded through the CSS setters before the base clean-up.
		/// </summary>
		public override void Destroy()
		{
			m_selectionmasktexture?.Dispose();
			m_invalidtexture?.Dispose();

			base.Destroy();
		} 

		#endregion

		#region -- IRoomLayerContents --------------------------------------------------

		/// <summary>
		/// Room mouse events reach this layer only while some layer-select mode is active; position
		/// and buttons are ignored.
		/// </summary>
		public bool AllowRoomMouseEvent( float _mx, float _my, eMouseButtons _buttons, bool _anyLayerSelectActive )
		{
			return _anyLayerSelectActive;
		}

		/// <summary>
		/// Picking has a side effect: a non-empty tile under the cursor becomes the selected 1x1
		/// brush and the bound layer is returned as the hit item; an empty or outside cell returns
		/// null.
		/// </summary>
		public ResourceBase FindMouseOverItem( float _mouseX, float _mouseY, bool _clearPrevious )
		{
			ipoint mouseCoord = GetMouseTileCoordinates( _mouseX, _mouseY );

			if ( mouseCoord != null && SelectTileAsBrush( mouseCoord, true ) )
				return BoundLayer;

			return null;
		}

		/// <summary>
		/// The remaining IRoomLayerContents members are empty: tile layers offer no area selection,
		/// item bounds or controller painting.
		/// </summary>
		public List<ResourceBase> SelectItemsInArea( rect _area ) { return null; }
		public List<rect> GetItemAABounds( List<GMRItem> _exclusions ) { return null; }

		public bool CanPaintControllers( List<ResourceBase> _controllers ) { return false; }
		public void PreviewPaintControllers( List<ResourceBase> _controllers, float _mouseX, float _mouseY ) { }
		public List<GMRItem> PaintControllers( List<ResourceBase> _controllers, float _mouseX, float _mouseY, List<GMRItem> _selectedItems ) { return null; }
		public void EndPaintControllers() { }

		/// <summary>
		/// Picks one of three status captions, or leaves both outputs null. Example: cursor on tile
		/// (3,5) with a brush whose indices string is "12" gives the Full caption with arguments 3,
		/// 5 and 12; a cursor outside the map with the same brush gives only the brush indices.
		/// </summary>
		public void GetLayerStatusInfo( float _mouseX, float _mouseY, out string _localisedcaption, out string[] _localisedarguments )
		{
			_localisedcaption = null;
			_localisedarguments = null;

			if ( LayerTileMap != null )
			{
				ipoint mouseCoord = GetMouseTileCoordinates( _mouseX, _mouseY );

				bool validCoord = TileBrush.ValidTileCoord( mouseCoord.x, mouseCoord.y, LayerTileMap.Width, LayerTileMap.Height );
				// The brush counts only when the selected tool paints with the selected brush.
				TileBrush usedbrush = ( m_editingTool != null
										&& m_editingTool.SelectedTileTool != null && m_editingTool.SelectedTileTool.UsesSelectedBrush ) ? m_editingTool.BrushSelection : null;
				string brushIndicesString = ( usedbrush != null ) ? usedbrush.GetTileIndicesString() : null;

				bool validBrush = !String.IsNullOrEmpty( brushIndicesString );

				if ( validCoord || validBrush )
				{
					if ( validCoord && validBrush )
					{
						_localisedcaption = "RoomEditor_TileLayerStatus_Full";
						_localisedarguments = new string[] { mouseCoord.x.ToString(), mouseCoord.y.ToString(), brushIndicesString };
					}
					else
					{
						_localisedcaption = validCoord ? "RoomEditor_TileLayerStatus_Coord" : "RoomEditor_TileLayerStatus_BrushIndices";
						_localisedarguments = validCoord ? new string[] { mouseCoord.x.ToString(), mouseCoord.y.ToString() } : new string[] { brushIndicesString };
					}
				}
			}
		}

		public SolbeTec.Resources.GMTileSet TileSet 
		{
			get 
			{
				return m_tileset;
			}
			set
			{
				// A render is requested on every assignment, even when the value is unchanged.
				RequireRender = true;

				if ( m_tileset != value )
				{
					// Only the tileset editor watches the tileset; room layers learn of tileset
					// changes through their layer's tilesetId.* properties in TileLayer_OnChanged.
					if ( !m_isBoundToLayer && m_tileset != null )
						m_tileset.StopWatchingForChange( TileLayer_OnTileSetChanged );

					m_tileset = value;

					// LayerTileMap still holds the previous map here, so these removals detach the
					// old map's events before the new map is chosen.
					if (LayerTileMap != null && !m_isBoundToLayer)
                    {
						LayerTileMap.OnRestore -= TileLayer_RestoreTileMap;
						LayerTileMap.OnSizeIncrease -= TileLayer_OnSizeIncrease;
						LayerTileMap.OnChange -= TileLayer_UpdatedTileMap;
					}

					// Uses the adapter's generated tile map image only when the adapter says to;
					// otherwise an empty string is passed.
					GeneratedTextureFile = ( m_tileset != null && m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ) ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";

					if ( m_tileset != null )
					{
                        // Room layers draw the bound layer's tiles, which needs BoundObject
                        // already set; the tileset editor draws the tileset's macro page.
                        LayerTileMap = m_isBoundToLayer ? BoundLayer.tiles : m_tileset.macroPageTiles;

                        if ( !m_isBoundToLayer )
						{
							m_tileset.StartWatchingForChange( TileLayer_OnTileSetChanged );

							// Needs ParentContainer set in the tileset editor; the zoom amount is
							// 1 minus the container's current clip scale.
							m_parentContainer.PanAreaZoom( 0, 0, 1.0f - m_parentContainer.Layout.ClipScale, true );

							if (LayerTileMap != null)
                            {
								LayerTileMap.OnRestore += TileLayer_RestoreTileMap;
								LayerTileMap.OnSizeIncrease += TileLayer_OnSizeIncrease;
								LayerTileMap.OnChange += TileLayer_UpdatedTileMap;
							}
						}

						// Resizes the gadget to the new map in the tileset editor; does nothing
						// for room layers.
						SetRenderArea();
					}
				}
			}
		}
		#endregion

		#region -- Tileset Editor / Layer Binding

		public override void BindModelObject( IChangeable _obj )
		{
			// Only a GMRTileLayer becomes BoundLayer; other objects reach just the base binding.
			if ( _obj is GMRTileLayer )
				BoundLayer = _obj as GMRTileLayer;

			base.BindModelObject( _obj );
		}
		public override void UnbindModelObject()
		{
			BoundLayer = null;
			base.UnbindModelObject();
		}

		/// <summary>
		/// BoundObject changes only in room-layer mode; in the tileset editor the setter only
		/// forwards the layer's tileset.
		/// </summary>
		public GMRTileLayer BoundLayer
        {
			get
            {
				return BoundObject as GMRTileLayer;
			}

			protected set
			{
				if ( value != BoundObject )
				{
					if ( m_isBoundToLayer )
					{
						if ( BoundObject != null )
                        {
							( BoundObject as GMRTileLayer ).StopWatchingForChange( TileLayer_OnChanged );
							( BoundObject as GMRTileLayer ).OnDeleted -= TileLayer_OnDeleted;
                        }

						// The old layer's change watch and delete handler are removed before
						// switching and added to the new layer after, so callbacks come only from
						// the current layer.
						BoundObject = value;

						if ( BoundObject != null )
                        {
							( BoundObject as GMRTileLayer ).StartWatchingForChange( TileLayer_OnChanged );
							( BoundObject as GMRTileLayer ).OnDeleted += TileLayer_OnDeleted;
                        }

						// Places the gadget at the layer's pixel offset; TileLayer_OnChanged keeps
						// this in step with later x/y edits.
						if ( value != null )
                        {
							Left = new GUIMeasurement( value.x, eGUIMeasurementMode.Pixel );
							Top = new GUIMeasurement( value.y, eGUIMeasurementMode.Pixel );
						}
					}

					// Runs after BoundObject is set, which TileSet's setter relies on to read
					// BoundLayer.tiles; a null layer clears the tileset.
					TileSet = value?.tilesetId;
				}
			}
		}
		#endregion


		#region -- General Features - Properties, Update, etc. ---------------------------------------------------- 

		public PanArea ParentContainer
		{
			get
			{
				return m_parentContainer;
			}
			set
			{
				// Moves the enter/leave and mouse handlers from the old container to the new one;
				// container positions are converted to child space before reaching the tile
				// handlers.
				if ( m_parentContainer != value )
				{
					if ( m_parentContainer != null )
					{
						m_parentContainer.OnEnter.Remove( TileLayer_MouseEnter );
						m_parentContainer.OnLeave.Remove( TileLayer_MouseLeave );
						m_parentContainer.OnMouseOver.Remove( TileLayer_ParentContainerMouseOver );
						m_parentContainer.OnMouseUp.Remove( TileLayer_ParentContainerMouseUp );
						m_parentContainer.OnMouseDown.Remove( TileLayer_ParentContainerMouseDown );
					}

					m_parentContainer = value;

					if ( value != null )
					{
						value.OnEnter.DoEveryTime( TileLayer_MouseEnter );
						value.OnLeave.DoEveryTime( TileLayer_MouseLeave );
						value.OnMouseOver.DoEveryTime( TileLayer_ParentContainerMouseOver );
						value.OnMouseUp.DoEveryTime( TileLayer_ParentContainerMouseUp );
						value.OnMouseDown.DoEveryTime( TileLayer_ParentContainerMouseDown );
					}
				}
			}
		}

		/// <summary>
		/// Always null here, so each check against it in this class passes and cursor and buttons
		/// are always handed to the tools.
		/// </summary>
		public object OwnerRoomModule => null;

		/// <summary>
		/// Per-frame tick. Example: phase 0.2 with a 0.5 s frame becomes -0.3 and wraps to 0.7, so
		/// the outline texture scrolls one full width per second.
		/// </summary>
		private void TileLayer_Process( TimeSpan _delta )
		{
			m_selectionanim -= (float)_delta.TotalSeconds;
			while ( m_selectionanim < 0.0f )
				m_selectionanim += 1.0f;

			m_nextFrame = 0;

			// While a mask selection exists the layer re-renders every tick to animate the
			// outline; requires a non-null m_editingTool.
			if ( m_editingTool.MaskSelection != null || m_lastFrame != m_nextFrame )
				RequireRender = true;
		}

		/// <summary>
		/// Tool, brush and mask changes only request a redraw; the new state is read from
		/// m_editingTool at render time.
		/// </summary>
		private void TileLayer_BrushSelected( ITileSetEditor_TileBrush _brush )
		{
			RequireRender = true;
		}

		private void TileLayer_ToolSelected( ITileSetEditor_TileTool _tool )
		{	
			RequireRender = true;
		}

		private void TileLayer_MaskSelected( TileBrush _mask )
		{
			RequireRender = true;
		}

		private void TileLayer_ToolKeyboardShortcutActivated( ITileSetEditor_TileTool _tool )
		{	
			// Shortcuts act only while the cursor is over an editable layer, and the tool gets the
			// last cursor tile.
			if ( MacroEditingModeActive && ProcessMouseMove && _tool != null && m_tileset != null )
			{
				GMRTileLayer layer = BoundLayer;

				if ( _tool.KeyboardShortcutActivated( LayerTileMap, m_editingTool.SelectedTileBrush, layer, m_mousecoord ) )
					RequireRender = true;			
			}		
		}

		private void TileLayer_ToolOneShotActivated( ITileSetEditor_TileTool _tool )
		{	
			// One-shot actions need no cursor or Editable check, only macro editing mode, a tool
			// and a tileset.
			if ( MacroEditingModeActive && _tool != null && m_tileset != null )
			{
				GMRTileLayer layer = BoundLayer;

				if ( _tool.OneShotActivated( LayerTileMap, m_editingTool.SelectedTileBrush, layer ) )
					RequireRender = true;			
			}		
		}

		private void TileLayer_OnChanged( object _sender, string _property )
		{
			// Reacts only to the bound layer's own notifications; names like tilesetId.spriteId
			// report changes inside its tileset.
			if ( _sender == BoundLayer )
			{
				if ( _property == "tilesetId" )
					TileSet = BoundLayer.tilesetId;

				else if ( _property == "tilesetId.spriteId" || _property == "tilesetId.generated_map" )
                {
					GeneratedTextureFile = ( m_tileset != null && m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ) ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
				}
				else if ( _property == "tiles" )
				{
					// Refreshes the map reference after the layer's tiles object is replaced.
					LayerTileMap = m_isBoundToLayer ? BoundLayer.tiles : m_tileset.macroPageTiles;
                }

				if ( m_isBoundToLayer )
				{
					if ( _property == "x" )
						Left = new GUIMeasurement( BoundLayer.x, eGUIMeasurementMode.Pixel );
					if ( _property == "y" )
						Top = new GUIMeasurement( BoundLayer.y, eGUIMeasurementMode.Pixel );
				}
				// Any notification from the bound layer triggers a redraw, including properties
				// not handled above.
				RequireRender = true;
			}
		}

		private void TileLayer_OnTileSetChanged( object _sender, string _property )
		{
			// Subscribed only in the tileset editor; a new sprite or generated map swaps the
			// texture.
			if ( _property == "spriteId" || _property == "generated_map" )
            {
				GeneratedTextureFile = ( m_tileset != null && m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ) ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
			}
		}

		private void TileLayer_OnDeleted( object _sender )
		{
			// Destroying the gadget runs the OnDestroyed clean-up registered in the constructor.
			if ( _sender == BoundLayer )
				Destroy(); // GUIBase.
		}
		#endregion
		#region -- Rendering of TileMaps -------------------------------------------------------

		/// <summary>
		/// Draw order is tiles with the tool preview merged in, then the tool's overlay, then the
		/// selection outline, each over the previous; without a tileset texture only placeholder
		/// quads are drawn.
		/// </summary>
		protected void TileLayer_RenderTiles( TimeSpan _delta, rect _renderArea )
		{
			SolbeTec.Resources.TileMap map = LayerTileMap;
			if ( map == null )
				return;

			int mapWidth = map.Width;
			int mapHeight = map.Height;

			point offset = _renderArea.position; // offset to render-area

			if ( m_texture != null )
			{
				uint[,] previewmap = null;
				ipoint previewoffset = null;
				Colour[,] overlaymap = null;
				ipoint overlayoffset = null;

				ITileSetEditor_TileTool tool = m_editingTool.SelectedTileTool;

				// Outside macro editing the selection tool replaces the user's tool, and
				// ToolSelected is called on it every frame.
				if ( !MacroEditingModeActive )
				{
					tool = macroPageTileSelectionMode;
					tool.ToolSelected( m_editingTool );
				}

				if ( HandleMouseEvents && tool != null )
				{
					// The cursor is withheld when the layer isn't processing mouse moves, so the
					// tool previews without a hover position.
					ipoint mouseCoord = ( ProcessMouseMove && OwnerRoomModule == null ) ? m_mousecoord : null;
				
					// Preview fills the ref arguments: previewmap holds tile values drawn in place
					// of the map at previewoffset, overlaymap holds a colour per cell at
					// overlayoffset; any of them may stay null.
					tool.Preview( ref previewmap, ref previewoffset, ref overlaymap, ref overlayoffset, m_editingTool.SelectedTileBrush, BoundLayer, map, new ipoint( mapWidth, mapHeight ), TileSet, mouseCoord, WindowManager.MouseButtons );
				}

				RenderTiles( map.Tiles, previewmap, mapWidth, mapHeight, offset, previewoffset, m_nextFrame );

				if ( overlaymap != null && MacroEditingModeActive )
					RenderOverlay( overlaymap, offset, overlayoffset );

				RenderSelectionMaskOutline( offset );
				// Recorded so TileLayer_Process stops forcing renders once frame 0 has been drawn.
				m_lastFrame = m_nextFrame;
			}
			else
			{
				RenderInvalidTiles(map.Tiles, mapWidth, mapHeight, offset );
			}
		}

		protected void TileLayer_RenderGrid( TimeSpan _delta, rect _renderArea )
		{
			// Example for the spacing test: 16 px tiles at scale 0.25 are 4 px on screen, so with
			// MinGridSpacing 8 neither rows nor columns are drawn.
			if ( ShowTileGrid && m_layout.AbsoluteScale != 0.0f && m_tileset != null )
			{
				float absoluteScale = m_layout.AbsoluteScale;
				float scale = absoluteScale * m_layout.ClipScale;

				int tileWidth = m_tileset.tileWidth;
				int tileHeight = m_tileset.tileHeight;

				// only draw the lines when they are far enough apart on screen:
				bool showColumns = tileWidth * scale >= MinGridSpacing;
				bool showRows = tileHeight * scale >= MinGridSpacing;

				point containingOffset = m_layout.ContainingOffset;
				rect clipRect = m_layout.AbsoluteContainingClipRect;

				// Snaps the grid start to a tile boundary one tile before the visible origin.
				// Example: containing offset x 70 with 32 px tiles gives -70 + 6 - 32 = -96.
				float gridX = -containingOffset.x + containingOffset.x % tileWidth - tileWidth;
				float gridY = -containingOffset.y + containingOffset.y % tileHeight - tileHeight;
				// Covers the clip rect in unscaled units plus a spare tile each side. Example:
				// clip width 640 at absolute scale 2 gives 320 + 64 = 384.
				float gridWidth = clipRect.w / absoluteScale + tileWidth * 2;
				float gridHeight = clipRect.h / absoluteScale + tileHeight * 2;

				Scene.DrawGrid( new rect( gridX, gridY, gridWidth, gridHeight, true ), tileWidth, tileHeight, showColumns, showRows, TileGridColour );
			}
		}

		/// <summary>
		/// Holds the writer lock across the whole action, so the shared builders are not reset or
		/// freed by another thread while one is being filled.
		/// </summary>
		private void UsingLockedBuilder( Action action )
		{
			LockAndAllocateTileBuilders();
			action.Invoke();
			UnlockTileBuffers();
		}

		/// <summary>
		/// Creates each missing builder with MAX_VERTS capacity; each call must be followed by
		/// UnlockTileBuffers.
		/// </summary>
		private void LockAndAllocateTileBuilders()
		{
			if ( ms_TileBuilderLock.IsWriterLockHeld )
                StudioConsole.WriteLine( eOutputStream.Output, "Room Editor TileBuilderLock Still Locked" );

			ms_TileBuilderLock.AcquireWriterLock( -1 );

			if ( ms_TileBuilder == null )
				ms_TileBuilder = new PrimitiveBuilder<VertexFormatXYCUV>( ePrimType.TriList, MAX_VERTS, "RoomEditor_TileLayer" );
			if ( ms_InvalidTileBuilder == null )
				ms_InvalidTileBuilder = new PrimitiveBuilder<VertexFormatXYCUV>( ePrimType.TriList, MAX_VERTS, "RoomEditor_TileLayer_InvalidTiles" );
			if ( ms_OverlayTileBuilder == null )
				ms_OverlayTileBuilder = new PrimitiveBuilder<VertexFormatXYC>( ePrimType.TriList, MAX_VERTS, "RoomEditor_TileLayeOverlaySelection" );
		}

		private void UnlockTileBuffers()
		{
			ms_TileBuilderLock.ReleaseWriterLock();
		}

		/// <summary>
		/// Builds textured quads for every visible cell, taking preview values over map values, and
		/// sends tile-image quads and out-of-range quads through separate builders.
		/// </summary>
		protected void RenderTiles( uint[,] _renderMap, uint[,] _previewMap,
									int _mapWidth, int _mapHeight, point _offset, ipoint _previewoffset, int _frame )
		{
			int previewSizeX = ( _previewMap != null ) ? _previewMap.GetLength( 0 ) : 0;
			int previewSizeY = ( _previewMap != null ) ? _previewMap.GetLength( 1 ) : 0;

			int previewX = ( _previewoffset != null ) ? _previewoffset.x : 0;
			int previewY = ( _previewoffset != null ) ? _previewoffset.y : 0;
			int endPreviewX = previewX + previewSizeX;
			int endPreviewY = previewY + previewSizeY;

			int startX = 0;
			int startY = 0;
			int endX = _mapWidth;
			int endY = _mapHeight;

			// In the tileset editor the range grows to cover the preview, so a brush hanging past
			// the map edge, at negative cells or beyond width/height, is still drawn; room layers
			// draw only inside the map.
			if ( BoundLayer == null )
			{
				startX = Math.Min( previewX, 0 );
				startY = Math.Min( previewY, 0 );
				endX = Math.Max( endPreviewX, _mapWidth );
				endY = Math.Max( endPreviewY, _mapHeight );
			}

			int tileWidth = m_tileset.tileWidth;
			int tileHeight = m_tileset.tileHeight;

			int borderH		= m_tileset.out_tilehborder;
			int borderV		= m_tileset.out_tilevborder;

			// Tiles sit in rows of this many cells, each tile plus a border on both sides.
			// Example: 256 px texture, 16 px tiles, 2 px border gives 256 / 20 = 12 columns; at
			// least 1 even when the texture is narrower than one cell.
			int tileMapColumns	= Math.Max( 1, m_texture.width / ( tileWidth + borderH * 2 ) );

			// Sizes as texture coordinates. Example continued: tileTW = 16/256 = 0.0625, borderTW
			// = 2/256 ≈ 0.0078, so totalTW ≈ 0.0781.
			float tileTW	= (float)tileWidth / (float)m_texture.width;
			float tileTH	= (float)tileHeight / (float)m_texture.height;

			float borderTW = (float)borderH / (float)m_texture.width;
			float borderTH = (float)borderV / (float)m_texture.height;
			float totalTW = tileTW + borderTW * 2.0f;
			float totalTH = tileTH + borderTH * 2.0f;

			UsingLockedBuilder( () =>
				{
					PrimitiveBuilder<VertexFormatXYCUV> builder = ms_TileBuilder;

					builder.Reset()
						   .SetTexture1( m_texture )
						   .SetTexture2( null );

					PrimitiveBuilder<VertexFormatXYCUV> builderInvalidTexture = null;

					if ( m_invalidtexture != null )
					{
						builderInvalidTexture = ms_InvalidTileBuilder;
						builderInvalidTexture.Reset()
											 .SetTexture1( m_invalidtexture )
											 .SetTexture2( null );
					}

					int vertsInPrimitive = 0;
					int vertsInPrimitiveInv = 0;

					Colour tileColour = Colour.White; // white means no colour blending

					int tileCount = TileSet.tile_count;

					// Indices below tile_count are passed through the tileset's animation table
					// for the current frame.
					TileAnimation map = TileSet.tileAnimation;

					rect renderView = Scene.CalculateRelativeView();

					// Pixel extent of the tile range; if it lies wholly outside the view the
					// lambda returns before any End, so nothing is drawn.
					float rX1 = startX * tileWidth + _offset.x;
					float rX2 = endX * tileWidth + _offset.x;
					float rY1 = startY * tileHeight + _offset.y;
					float rY2 = endY * tileHeight + _offset.y;

					// clamp the start and end X/Y to what the renderer-view-area is:
					if ( rX1 > renderView.right )
						return;
					if ( rY1 > renderView.bottom )
						return;
					if ( rX2 < renderView.left )
						return;
					if ( rY2 < renderView.top )
						return;

					// Clamp to the view, then convert back to tile indices with one spare tile
					// each side; the float-to-long casts truncate. Example: 32 px tiles, offset 0,
					// view left 100: (100 - 0 - 32) / 32 = 2, so drawing starts at column 2.
					if ( rX1 < renderView.left )
						rX1 = renderView.left;
					if ( rX2 > renderView.right )
						rX2 = renderView.right;
					if ( rY1 < renderView.top )
						rY1 = renderView.top;
					if ( rY2 > renderView.bottom )
						rY2 = renderView.bottom;

					int startx = (int)(((long)rX1 - (long)_offset.x - tileWidth) / tileWidth);
					int endx = (int)(((long)rX2 - (long)_offset.x + tileWidth) / tileWidth);
					int starty = (int)(((long)rY1 - (long)_offset.y - tileHeight) / tileHeight);
					int endy = (int)(((long)rY2 - (long)_offset.y + tileHeight) / tileHeight);

					// The padded indices are clamped back into the original range so the margin
					// never reaches past it.
					if ( startx < startX )
						startx = startX;
					if ( endx > endX )
						endx = endX;
					if ( starty < startY )
						starty = startY;
					if ( endy > endY )
						endy = endY;

					startX = startx;
					endX = endx;
					startY = starty;
					endY = endy;

					// Cells are walked column by column; pixel positions advance one tile per step
					// instead of being recomputed.
					float px1 = startX * tileWidth + _offset.x;
					float px2 = px1 + tileWidth;

					for ( int ix = startX; ix < endX; ++ix )
					{
						float py1 = startY * tileHeight + _offset.y;
						float py2 = py1 + tileHeight;

						for ( int iy = startY; iy < endY; ++iy )
						{
							uint tileIndex = 0;

							// Preview cells win over map cells; a cell in neither, possible in the
							// tileset editor's widened range, stays 0 and draws nothing.
							if ( ix < endPreviewX && ix >= previewX && iy < endPreviewY && iy >= previewY )
							{
								tileIndex = _previewMap[ix - previewX, iy - previewY];
							}
							else if ( ix >= 0 && ix < _mapWidth && iy >= 0 && iy < _mapHeight )
							{
								tileIndex = _renderMap[ix, iy];
							}

							// GetTileIndex drops the flag bits; 0 is an empty cell and is skipped.
							uint clippedIndex = TileMap.GetTileIndex( tileIndex );

							if ( clippedIndex > 0 )
							{
								// Only indices below tile_count are animated; larger ones, or
								// animation results at or beyond tile_count, fall to the
								// invalid-texture branch.
								if ( clippedIndex < tileCount )
								{
									clippedIndex = map[(int)clippedIndex, _frame];
								}

								if ( clippedIndex > 0 )
								{
									if ( clippedIndex < tileCount )
									{
										// Example continued: index 13 with 12 columns is column 1,
										// row 1, so U starts at borderTW + 1 × totalTW and V at
										// borderTH + 1 × totalTH.
										float tileInTileMapX = borderTW + (float)( clippedIndex % tileMapColumns ) * totalTW;
										float tileInTileMapX2 = tileInTileMapX + tileTW;
										float tileInTileMapY = borderTH + (float)( clippedIndex / tileMapColumns ) * totalTH;
										float tileInTileMapY2 = tileInTileMapY + tileTH;

										// Y is flipped for rendering, so flip it manually here:
										if ( TileMap.IsTileFlipped( tileIndex ) )
										{
											float temp = tileInTileMapY;
											tileInTileMapY = tileInTileMapY2;
											tileInTileMapY2 = temp;
										}

										// X is flipped for rendering, so flip it manually here:
										if ( TileMap.IsTileMirrored( tileIndex ) )
										{
											float temp = tileInTileMapX;
											tileInTileMapX = tileInTileMapX2;
											tileInTileMapX2 = temp;
										}

										// A rotated tile keeps the same screen quad but gives its
										// corners a turned set of texture coordinates, applied
										// after flip and mirror.
										if ( TileMap.IsTileRotated( tileIndex ) )
										{
											builder.AddXYCUV( px1, py1, tileColour, tileInTileMapX, tileInTileMapY2 );
											builder.AddXYCUV( px2, py1, tileColour, tileInTileMapX, tileInTileMapY );
											builder.AddXYCUV( px2, py2, tileColour, tileInTileMapX2, tileInTileMapY );
											builder.AddXYCUV( px2, py2, tileColour, tileInTileMapX2, tileInTileMapY );
											builder.AddXYCUV( px1, py2, tileColour, tileInTileMapX2, tileInTileMapY2 );
											builder.AddXYCUV( px1, py1, tileColour, tileInTileMapX, tileInTileMapY2 );
										}
										else
										{
											builder.AddXYCUV( px1, py1, tileColour, tileInTileMapX, tileInTileMapY );
											builder.AddXYCUV( px2, py1, tileColour, tileInTileMapX2, tileInTileMapY );
											builder.AddXYCUV( px2, py2, tileColour, tileInTileMapX2, tileInTileMapY2 );
											builder.AddXYCUV( px2, py2, tileColour, tileInTileMapX2, tileInTileMapY2 );
											builder.AddXYCUV( px1, py2, tileColour, tileInTileMapX, tileInTileMapY2 );
											builder.AddXYCUV( px1, py1, tileColour, tileInTileMapX, tileInTileMapY );
										}

										// When a batch reaches MAX_VERTS it is drawn and the
										// builder reset, and filling continues.
										vertsInPrimitive += 6;

										if ( vertsInPrimitive >= MAX_VERTS )
										{
											builder.End( false );
											builder.Reset();
											vertsInPrimitive = 0;
										}
									}
									else if ( builderInvalidTexture != null )
									{
										// Indices at or beyond tile_count show the whole
										// invalid-tileset texture stretched over the cell; without
										// that texture they are skipped.
										builderInvalidTexture.AddXYCUV( px1, py1, tileColour, 0, 0 );
										builderInvalidTexture.AddXYCUV( px2, py1, tileColour, 1, 0 );
										builderInvalidTexture.AddXYCUV( px2, py2, tileColour, 1, 1 );
										builderInvalidTexture.AddXYCUV( px2, py2, tileColour, 1, 1 );
										builderInvalidTexture.AddXYCUV( px1, py2, tileColour, 0, 1 );
										builderInvalidTexture.AddXYCUV( px1, py1, tileColour, 0, 0 );

										vertsInPrimitiveInv += 6;

										if ( vertsInPrimitiveInv >= MAX_VERTS )
										{
											builderInvalidTexture.End( false );
											builderInvalidTexture.Reset();
											vertsInPrimitiveInv = 0;
										}
									}
								}
							}

							py1 += tileHeight;
							py2 += tileHeight;
						}

						px1 += tileWidth;
						px2 += tileWidth;
					}

					// Draws whatever remains in each builder after the loops.
					builder.End( false );

					if ( builderInvalidTexture != null )
						builderInvalidTexture.End( false );
				} );
		}

		/// <summary>
		/// Draws one flat-coloured quad per non-null cell of the tool's overlay, shifted by
		/// overlayoffset in tiles; an empty overlay draws nothing.
		/// </summary>
		protected void RenderOverlay( Colour[,] _overlayMap,
									  point _offset, ipoint _overlayoffset )
		{
			int mapWidth = _overlayMap.GetLength( 0 );
			int mapHeight = _overlayMap.GetLength( 1 );

			if ( mapWidth * mapHeight > 0 )
			{
				int tileWidth = m_tileset.tileWidth;
				int tileHeight = m_tileset.tileHeight;

				float offX = _offset.x;
				float offY = _offset.y;

				if ( _overlayoffset != null )
				{
					// Example: overlay offset (2,1) with 16 px tiles moves it 32 px right and 16
					// px down.
					offX += _overlayoffset.x * tileWidth;
					offY += _overlayoffset.y * tileHeight;
				}

				UsingLockedBuilder( () =>
					{
						PrimitiveBuilder<VertexFormatXYC> builder = ms_OverlayTileBuilder;
						builder.Reset()
							   .SetTexture1( null )
							   .SetTexture2( null );

						int vertsInPrimitive = 0;

						float px1 = offX;
						float px2 = px1 + tileWidth;

						for ( int ix = 0; ix < mapWidth; ++ix )
						{
							float py1 = offY;
							float py2 = py1 + tileHeight;

							for ( int iy = 0; iy < mapHeight; ++iy )
							{
								Colour colour = _overlayMap[ix, iy];

								if ( colour != null )
								{
									builder.AddXYC( px1, py1, colour );
									builder.AddXYC( px2, py1, colour );
									builder.AddXYC( px2, py2, colour );
									builder.AddXYC( px2, py2, colour );
									builder.AddXYC( px1, py2, colour );
									builder.AddXYC( px1, py1, colour );

									vertsInPrimitive += 6;

									if ( vertsInPrimitive >= MAX_VERTS )
									{
										builder.End( false );
										builder.Reset();
										vertsInPrimitive = 0;
									}
								}

								py1 += tileHeight;
								py2 += tileHeight;
							}

							px1 += tileWidth;
							px2 += tileWidth;
						}

						builder.End( false );
					} );
			}
		}

		/// <summary>
		/// Used when there is no tileset texture: marks each non-empty cell with the invalid
		/// texture, sized by the layer's last known tile size.
		/// </summary>
		protected void RenderInvalidTiles( uint[,] _renderMap, int _mapWidth, int _mapHeight, point _offset )
		{
			if ( !m_isBoundToLayer )
				// Tileset Editor doesn't store the last tile size for a tile layer
				return;

			int mapSize = _mapWidth * _mapHeight;

			if ( m_invalidtexture != null && mapSize > 0 )
			{
				// Cell size comes from the layer's prevTileWidth/prevTileHeight rather than
				// m_tileset.
				int tileWidth = BoundLayer.prevTileWidth;
				int tileHeight = BoundLayer.prevTileHeight;

				UsingLockedBuilder( () =>
					{
						PrimitiveBuilder<VertexFormatXYCUV> builder = ms_TileBuilder;
						builder.Reset()
							   .SetTexture1( m_invalidtexture )
							   .SetTexture2( null );

						int vertsInPrimitive = 0;
						Colour tileColour = Colour.White; // no colour blending on tiles

						float px1 = _offset.x;
						float px2 = px1 + tileWidth;

						for ( int ix = 0; ix < _mapWidth; ++ix )
						{
							float py1 = _offset.y;
							float py2 = py1 + tileHeight;

							for ( int iy = 0; iy < _mapHeight; ++iy )
							{
								if ( TileMap.GetTileIndex( _renderMap[ix, iy] ) > 0 )
								{
									builder.AddXYCUV( px1, py1, tileColour, 0, 0 );
									builder.AddXYCUV( px2, py1, tileColour, 1, 0 );
									builder.AddXYCUV( px2, py2, tileColour, 1, 1 );
									builder.AddXYCUV( px2, py2, tileColour, 1, 1 );
									builder.AddXYCUV( px1, py2, tileColour, 0, 1 );
									builder.AddXYCUV( px1, py1, tileColour, 0, 0 );

									vertsInPrimitive += 6;

									if ( vertsInPrimitive >= MAX_VERTS )
									{
										builder.End( false );
										builder.Reset();
										vertsInPrimitive = 0;
									}
								}

								py1 += tileHeight;
								py2 += tileHeight;
							}

							px1 += tileWidth;
							px2 += tileWidth;
						}

						builder.End( false );
					} );
			}
		}

		protected void RenderSelectionMaskOutline( point _offset )
		{
			// Draws only on the tile map the mask was made on, so other layers sharing the same
			// tool show no outline.
			if ( LayerTileMap != m_editingTool.MaskSelectionTileMap )
			{
				return;
			}

			TileBrush mask = m_editingTool.MaskSelection;

			// Needs a mask, a loaded frame texture and a positive SelectionThickness.
			if ( mask != null && m_selectionmasktexture != null && SelectionThickness > 0 )
			{
				int maskWidth = mask.Width;
				int maskHeight = mask.Height;

				int tWidth = m_tileset.tileWidth;
				int tHeight = m_tileset.tileHeight;

				UsingLockedBuilder( () =>
					{
						PrimitiveBuilder<VertexFormatXYCUV> builder = ms_TileBuilder;
						builder.Reset()
							   .SetTexture1( m_selectionmasktexture )
							   .SetTexture2( null );

						int vertsInPrimitive = 0;

						float uv1 = m_selectionanim;
						float uv2 = m_selectionanim + 1.0f;

						for ( int ix = 0; ix < maskWidth; ++ix )
						{
							// A used cell gets a strip on each edge whose neighbour is unused or
							// outside the mask, so only the outer boundary of each selected region
							// is outlined. Example: for a 2x1 mask, cell (0,0) draws top, bottom
							// and left but not right.
							for ( int iy = 0; iy < maskHeight; ++iy )
							{
								// when the block is selected as part of the mask:
								if ( mask.IsTileUsed( ix, iy ) )
								{
									// left side of the block:
									bool leftUsed = ( ix <= 0 || !mask.IsTileUsed( ix - 1, iy ) );
									// right side of the block:
									bool rightUsed = ( ix >= maskWidth - 1 || !mask.IsTileUsed( ix + 1, iy ) );
									// top side of the block:
									bool topUsed = ( iy <= 0 || !mask.IsTileUsed( ix, iy - 1 ) );
									// bottom side of the block:
									bool bottomUsed = ( iy >= maskHeight - 1 || !mask.IsTileUsed( ix, iy + 1 ) );

									// calculating the x-axis on screen:
									float tX1 = ix * tWidth + _offset.x;
									// calculating the y-axis on screen:
									float tY1 = iy * tHeight + _offset.y;

									// calc maximum width of x-axis on screen:
									float tX2 = tX1 + tWidth;

									// calc maximum height of y-axis on screen:
									float tY2 = tY1 + tHeight;

									Colour col = Colour.White; // whiten the colour so it doesnt distort the mask

									#region -- outside border:
									// the 'top' side of the block:
									if ( topUsed )
									{
										// amount of pixels down from tY1 the edge mask's height is:
										float offsetY = tY1 + SelectionThickness;

										// U runs from uv1 to uv2 clockwise round each cell:
										// rightward on top, downward on the right, leftward on the
										// bottom, upward on the left, so the scrolling phase moves
										// the pattern along the outline.
										builder.AddXYCUV( tX1, tY1, col, uv1, 0 );
										builder.AddXYCUV( tX2, tY1, col, uv2, 0 );
										builder.AddXYCUV( tX2, offsetY, col, uv2, 1 );
										builder.AddXYCUV( tX2, offsetY, col, uv2, 1 );
										builder.AddXYCUV( tX1, offsetY, col, uv1, 1 );
										builder.AddXYCUV( tX1, tY1, col, uv1, 0 );

										vertsInPrimitive += 6;

										if ( vertsInPrimitive >= MAX_VERTS )
										{
											builder.End( false );
											builder.Reset();
											vertsInPrimitive = 0;
										}
									}

									// the 'bottom' side of the block:
									if ( bottomUsed )
									{
										// amount of pixels up from tY2 the edge mask's height is:
										float offsetY = tY2 - SelectionThickness;

										builder.AddXYCUV( tX1, offsetY, col, uv2, 0 );
										builder.AddXYCUV( tX2, offsetY, col, uv1, 0 );
										builder.AddXYCUV( tX2, tY2, col, uv1, 1 );
										builder.AddXYCUV( tX2, tY2, col, uv1, 1 );
										builder.AddXYCUV( tX1, tY2, col, uv2, 1 );
										builder.AddXYCUV( tX1, offsetY, col, uv2, 0 );

										vertsInPrimitive += 6;

										if ( vertsInPrimitive >= MAX_VERTS )
										{
											builder.End( false );
											builder.Reset();
											vertsInPrimitive = 0;
										}
									}

									// the 'left' side of the block:
									if ( leftUsed )
									{
										// amount of pixels right from tX1 the edge mask's height is:
										float offsetX = tX1 + SelectionThickness;

										builder.AddXYCUV( tX1, tY1, col, uv2, 1 );
										builder.AddXYCUV( offsetX, tY1, col, uv2, 0 );
										builder.AddXYCUV( offsetX, tY2, col, uv1, 0 );
										builder.AddXYCUV( offsetX, tY2, col, uv1, 0 );
										builder.AddXYCUV( tX1, tY2, col, uv1, 1 );
										builder.AddXYCUV( tX1, tY1, col, uv2, 1 );

										vertsInPrimitive += 6;

										if ( vertsInPrimitive >= MAX_VERTS )
										{
											builder.End( false );
											builder.Reset();
											vertsInPrimitive = 0;
										}
									}

									// the 'right' side of the block:
									if ( rightUsed )
									{
										// amount of pixels left from tX2 the edge mask's height is:
										float offsetX = tX2 - SelectionThickness;

										builder.AddXYCUV( offsetX, tY1, col, uv1, 1 );
										builder.AddXYCUV( tX2, tY1, col, uv1, 0 );
										builder.AddXYCUV( tX2, tY2, col, uv2, 0 );
										builder.AddXYCUV( tX2, tY2, col, uv2, 0 );
										builder.AddXYCUV( offsetX, tY2, col, uv2, 1 );
										builder.AddXYCUV( offsetX, tY1, col, uv1, 1 );

										vertsInPrimitive += 6;

										if ( vertsInPrimitive >= MAX_VERTS )
										{
											builder.End( false );
											builder.Reset();
											vertsInPrimitive = 0;
										}
									}
									#endregion
								}
							}
						}

						builder.End( false );
					} );
			}
		}
		#endregion
		#region -- Main Logic For Tile Editing ------------------------------------------

		protected void TileLayer_ParentContainerMouseOver( float _x, float _y, eMouseButtons _button )
		{
			// The container reports positions in its own space; converting to this gadget's child
			// space lets the same handler serve both sources.
			m_parentContainer.Layout.ConvertRelativePositionToChildSpace( _x, _y, out float newX, out float newY );
			TileLayer_MouseOver( newX, newY, _button );
		}

		protected void TileLayer_ParentContainerMouseUp( float _x, float _y, eMouseButtons _button )
		{
			if ( HandleMouseEvents )
			{
				m_parentContainer.Layout.ConvertRelativePositionToChildSpace( _x, _y, out float newX, out float newY );
				TileLayer_MouseUp( newX, newY, _button );
			}
		}

		protected void TileLayer_ParentContainerMouseDown( float _x, float _y, eMouseButtons _button )
		{
			if ( HandleMouseEvents )
			{
				m_parentContainer.Layout.ConvertRelativePositionToChildSpace( _x, _y, out float newX, out float newY );
				TileLayer_MouseDown( newX, newY, _button );
			}
		}

		protected void TileLayer_MouseOver( float _mx, float _my, SolbeTec.Core.Utils.eMouseButtons _buttons )
		{
			if ( ProcessMouseMove && PanArea.ShouldListenToMouseEvents( _buttons ) )
			{
				// Hover updates the cursor tile and lets the tool react; nothing is redrawn unless
				// the tool reports a change.
				m_mousecoord = GetMouseTileCoordinates( _mx, _my );

				ITileSetEditor_TileTool tool = m_editingTool.SelectedTileTool;

				if ( !MacroEditingModeActive )
				{
					tool = macroPageTileSelectionMode;
					tool.ToolSelected( m_editingTool );
				}

				if ( tool != null && m_tileset != null )
				{
					GMRTileLayer layer = BoundLayer;

					if ( tool.MouseOver( LayerTileMap, m_editingTool.SelectedTileBrush, layer, TileSet, m_mousecoord, ( OwnerRoomModule == null ) ? _buttons : 0 ) )
					{
						// After a left-button change on the macro page the gadget is resized to
						// the map's current size in case its dimensions changed.
						if ( !m_isBoundToLayer && _buttons.HasFlag( eMouseButtons.Left ) )
							SetRenderArea();

						RequireRender = true;
					}
				}
			}
		}

		protected void TileLayer_MouseDown( float _mx, float _my, eMouseButtons _buttons )
		{
			// Presses go to the tool only on an editable layer; once a tool gets one,
			// pinch-to-zoom on the container stays off until the next mouse up.
			if ( PanArea.ShouldListenToMouseEvents( _buttons ) )
			{
				if ( OwnerRoomModule == null && Editable )
				{
					m_mousecoord = GetMouseTileCoordinates( _mx, _my );

					ITileSetEditor_TileTool tool = m_editingTool.SelectedTileTool;

					if ( !MacroEditingModeActive )
					{
						tool = macroPageTileSelectionMode;
						tool.ToolSelected( m_editingTool );
					}

					if ( tool != null && m_tileset != null )
					{
						GMRTileLayer layer = BoundLayer;

						if ( tool.MouseDown( LayerTileMap, m_editingTool.SelectedTileBrush, layer, TileSet, m_mousecoord, _buttons ) )
							RequireRender = true;

						ParentContainer.AllowPinchToZoom = false;
					}
                }
            }
		}

		protected void TileLayer_MouseUp( float _mx, float _my, eMouseButtons _buttons )
		{
			// Unlike press and hover, release skips PanArea.ShouldListenToMouseEvents.
			if ( Editable )
			{
				m_mousecoord = GetMouseTileCoordinates( _mx, _my );

				ITileSetEditor_TileTool tool = m_editingTool.SelectedTileTool;

				if ( !MacroEditingModeActive )
				{
					tool = macroPageTileSelectionMode;
					tool.ToolSelected( m_editingTool );
				}

				if ( tool != null && m_tileset != null )
				{
					GMRTileLayer layer = BoundLayer;

					if ( tool.MouseUp( LayerTileMap, m_editingTool.SelectedTileBrush, layer, TileSet, m_mousecoord, _buttons ) )
						RequireRender = true;
				}

				// On the macro page a finished selection becomes the brush: the mask is refreshed
				// from its tile map and selected as brush, then a TileBrush built from the mask
				// before the refresh is set as MaskSelection, so brush and mask are separate
				// objects.
				if ( !MacroEditingModeActive )
				{
					TileBrush tmpCopyMask = ( m_editingTool.MaskSelection != null ) ? new TileBrush( m_editingTool.MaskSelection ) : null;

					if ( m_editingTool.MaskSelection != null )
					{
						m_editingTool.MaskSelection.UpdateSelectionFromMap( m_editingTool.MaskSelectionTileMap, false, true, true );

						m_editingTool.SelectBrush( m_editingTool.MaskSelection, true, null );
						m_editingTool.MaskSelection = tmpCopyMask;
						m_editingTool.ShowSelectionOnTileSet = false;
					}
				}
			}

            // Pinch-to-zoom is turned back on for every release, even on a non-editable layer.
            ParentContainer.AllowPinchToZoom = true;
        }

		protected void TileLayer_MouseEnter( float _mx, float _my, eMouseButtons _buttons )
		{
			// Redraws only when the count goes from 0 to 1.
			if ( m_mouseOver == 0 )
				RequireRender = true;

			++m_mouseOver;
		}

		protected void TileLayer_MouseLeave( float _mx, float _my, eMouseButtons _buttons )
		{
			// Clamped at 0 so an unmatched leave cannot make the count negative; redraws when it
			// returns to 0.
			m_mouseOver = Math.Max( 0, m_mouseOver - 1 );

			if ( m_mouseOver == 0 )
				RequireRender = true;
		}

		protected void TileLayer_GadgetLocked( GUIBase _gadget )
		{
			// Called for every lock change in the window manager; a lock on any other gadget, or a
			// null gadget, clears m_mouseLocked.
			bool lockon = ( _gadget != null && ( _gadget == this || _gadget == ParentContainer ) );

			if ( lockon != m_mouseLocked )
				RequireRender = true;

			m_mouseLocked = lockon;
		}

		protected void TileLayer_RestoreTileMap( SolbeTec.Resources.TileMap _sender, object _userData )
		{
			// When a restore shifts the map, _userData is the shift in tiles; the pan and the
			// cursor tile are moved by it so they stay on the same content.
			if ( _userData != null )
			{
				ipoint adjustAmount = _userData as ipoint;

				if ( adjustAmount != null )
				{
					RestorePanAreaPosition( adjustAmount );

					m_mousecoord.x += adjustAmount.x;
					m_mousecoord.y += adjustAmount.y;
				}
			}

			RequireRender = true;
		}

		protected void TileLayer_UpdatedTileMap( SolbeTec.Resources.TileMap _sender )
		{
			RequireRender = true;
		}

		protected void TileLayer_AdjustTileMap( ipoint _adjustAmount )
		{
			if ( _adjustAmount != null )
			{
				// Adds a pixel amount to the container's pan.
				point adjustedPanPosition = new point( ParentContainer.Pan.x + _adjustAmount.x, ParentContainer.Pan.y + _adjustAmount.y );
				ParentContainer.Pan = adjustedPanPosition;
			}
		}

		protected void TileLayer_OnSizeIncrease( int _addedLeftColumns, int _addedTopRows, int _newWidth, int _newHeight )
		{
			// Example: two columns added on the left with 16 px tiles shifts the pan 32 px in x;
			// growth only on the right or bottom leaves the pan alone.
			if ( _addedLeftColumns > 0 || _addedTopRows > 0 )
			{
				// we need to work out where to move the tile map data by amounts represented by tiles
				ipoint adjustAmount = new ipoint( _addedLeftColumns * m_tileset.tileWidth, _addedTopRows * m_tileset.tileHeight );

				TileLayer_AdjustTileMap( adjustAmount ); // drawing position of the overlay selection doesnt need adjusting
			}
		}

		protected ipoint GetMouseTileCoordinates( float _mx, float _my )
		{
			// Falls back to the layer's last tile size when there is no tileset, then to at least
			// 1 so the division is never by zero. Floor keeps cells left of or above the origin
			// negative: -5 px with 16 px tiles gives -1, not 0.
			int tileWidth = 1;
			int tileHeight = 1;

			if ( m_tileset != null )
			{
				tileWidth = m_tileset.tileWidth;
				tileHeight = m_tileset.tileHeight;
			}
			else if ( BoundLayer != null )
			{
				tileWidth = BoundLayer.prevTileWidth;
				tileHeight = BoundLayer.prevTileHeight;
			}

			tileWidth = Math.Max( 1, tileWidth );
			tileHeight = Math.Max( 1, tileHeight );

			Layout.ConvertRelativePositionToGadgetOrigin( _mx, _my, out _mx, out _my );

			return new ipoint( (int)Math.Floor( _mx / tileWidth ), (int)Math.Floor( _my / tileHeight ) );
		}

		protected bool SelectTileAsBrush( ipoint _coord, bool _hasTileIndex )
		{
			// Outside the map always fails; with _hasTileIndex true an empty cell is refused too.
			if ( LayerTileMap != null
				 && _coord.x >= 0 && _coord.y >= 0 && _coord.x < LayerTileMap.Width && _coord.y < LayerTileMap.Height )
			{
				if ( !_hasTileIndex || LayerTileMap.GetTileIndex( _coord.x, _coord.y ) != 0 )
				{
					// ignore rotation flags when converting to brush so selection isnt affected by rotation angles:
					TileBrush newBrush = new TileBrush( 1, 1 );
					// The mask clears only bit 31; every other bit of the stored value is copied
					// unchanged.
					newBrush[0, 0] = LayerTileMap[_coord.x, _coord.y] & 0x7FFFFFFFu;

					// The brush is also marked as shown on the tileset; if the current tool
					// doesn't paint with a brush, the default tools are selected so the new brush
					// is usable.
					m_editingTool.SelectBrush( newBrush, true, m_tileset );
					m_editingTool.ShowSelectionOnTileSet = true;

					ITileSetEditor_TileTool selectedTileTool = m_editingTool.SelectedTileTool;

					if ( selectedTileTool == null || !selectedTileTool.UsesSelectedBrush )
					{
						// force the usual selection tool since there's no tool at the moment and our brush is already pasted
						m_editingTool.SelectToolDefaults( false );
					}

					return true;
				}
			}

			return false;
		}

		protected void RestorePanAreaPosition( ipoint _adjustAmount )
		{
			// work out the amount to shift the layer back by, all changes to tileset tile map are done through tileset columns and rows, not points
			ipoint adjustAmount = new ipoint( _adjustAmount.x * m_tileset.tileWidth, _adjustAmount.y * m_tileset.tileHeight );

			TileLayer_AdjustTileMap( adjustAmount ); // drawing position of the overlay selection doesnt need adjusting
		}

		protected void SetRenderArea()
		{
			// Example: a 10x4 macro map of 32 px tiles makes the gadget 320x128 px; requires
			// LayerTileMap and m_tileset, and room layers keep their size.
			if ( !m_isBoundToLayer )
			{
				// Tileset render area is whatever tile map size dictates
				Width = new GUIMeasurement( LayerTileMap.Width * m_tileset.tileWidth, eGUIMeasurementMode.Pixel );
				Height = new GUIMeasurement( LayerTileMap.Height * m_tileset.tileHeight, eGUIMeasurementMode.Pixel );
			}
		}

		protected override bool IsInView()
		{
			// In the tileset editor a hovered layer counts as in view whatever the base check
			// says.
			if ( !m_isBoundToLayer && m_mouseOver > 0 )
				return true;

			return base.IsInView();
		}
		#endregion
	}
}
