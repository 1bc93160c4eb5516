/*
 * Draws one tile animation as a horizontal strip of frames inside a grid gadget, with one gadget
 * per animation row. Binding a GMTileSet through TileSet or BindModelObject hooks its change
 * notifications and loads its generated tile map texture, which the tile rendering then slices by
 * tile id. FrameDisplay_RenderFrame paints the row background and switches to the InvalidFrame
 * style when AnimationIsValid rejects the animation. FrameDisplay_RenderTiles is attached to the
 * child "frames" panel once the layout exists, and batches backgrounds, tiles and invalid markers
 * into primitive builders. The owning TileSetEditor_Animations supplies the row index, the
 * selection, the current frame, the display scale and the frame border.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Anim;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Dialogs;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.JSON;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Undoable;
using SolbeTec.Graphics;
using SolbeTec.Resources;


namespace SolbeTec.Plugins.CorePlugins.TileSetEditor
{
	public class TileSetEditor_AnimationFrames : Grid
	{
		/// <summary>
		/// Texture drawn over frames whose tile id is non-zero but cannot be shown; its size also
		/// gives the source region for that image.
		/// </summary>
		protected TextureRef		m_invalidtexture = null;
		protected TextureRef		m_backgroundtexture = null;
		/// <summary>
		/// Generated tile map that valid frame ids are cut from; it is set only through
		/// GeneratedTextureFile, and while it is null every frame takes the invalid path.
		/// </summary>
		protected TextureRef		m_generatedtexture = null;
		
		protected GMTileSet			m_tileset = null;
		
		[CSSFlags(eCSSFlags.Dynamic)] public GUIStyle InvalidFrame { get; private set; }
		[CSS("invalid_frame", "Style applied to frame when it is an invalid animation")] public string InvalidFrame_StyleName
		{
			get { return InvalidFrame.StyleName; }
			set { InvalidFrame.StyleName = value; }
		}
		[CSSFlags(eCSSFlags.Dynamic)] public GUIStyle SelectedTileBackground { get; private set; }
		[CSS("selected_tile_background", "Style applied behind selected tile frame")] public string SelectedTileBackground_StyleName
		{
			get { return SelectedTileBackground.StyleName; }
			set { SelectedTileBackground.StyleName = value; }
		}
		[CSSFlags(eCSSFlags.Dynamic)] public GUIStyle InvalidTileBackground { get; private set; }
		[CSS("invalid_tile_background", "Style applied behind an invalid tile")] public string InvalidTileBackground_StyleName
		{
			get { return InvalidTileBackground.StyleName; }
			set { InvalidTileBackground.StyleName = value; }
		}
		[CSS("invalid_tile_image", "the texture file path for rendering an invalid tile index")] public string InvalidTileTexture
		{
			// Reports an empty string while no reference exists or its actual texture has not
			// resolved; otherwise it reports the loaded image's file name.
			get { return (m_invalidtexture == null || m_invalidtexture.GetActualTexture() == null) ? "" : m_invalidtexture.GetActualTexture().ImageRef.filename; }
			// The CSS value is resolved as a GUI path before the reference is replaced, and
			// Animations_ImageRefUpdated requests a redraw when the image changes.
			set { TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_invalidtexture, Animations_ImageRefUpdated); }
		}
		[CSS("tile_background_image", "the texture file path for rendering behind valid tiles")] public string TileBackgroundTexture
		{
			get { return (m_backgroundtexture == null || m_backgroundtexture.GetActualTexture() == null) ? "" : m_backgroundtexture.GetActualTexture().ImageRef.filename; }
			set { TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_backgroundtexture, Animations_ImageRefUpdated); }
		}
		/// <summary>
		/// Write-only, and the path is used as given with no GUI path resolution; callers pass an
		/// empty string when no generated map applies.
		/// </summary>
		protected string GeneratedTextureFile { set { TextureRef.UpdateTextureRef(value, ref m_generatedtexture, Animations_ImageRefUpdated); } }
		protected int TotalGeneratedTileColumns
		{
			get
			{
				if (m_generatedtexture == null)
				{
					return 0;
				}
				// Each map cell is a tile plus its border on both sides, and the result is at
				// least 1: a 256 wide map with 16 pixel tiles and a border of 2 has 256 / 20 = 12
				// columns.
				return Math.Max(1, (int)m_generatedtexture.width / (m_tileset.tileWidth + (m_tileset.out_tilehborder * 2)));
			}
		}
		
		public GMTileSet TileSet
		{
			get { return m_tileset; }
			set
			{
				// A redraw is requested even when the same tileset is assigned again.
				RequireRender			= true;
				if (m_tileset != value)
				{
					if (m_tileset != null)
					{
						// The old tileset is unhooked before it is replaced, so its later changes
						// no longer reach this gadget.
						m_tileset.StopWatchingForChange(AnimationFrames_TileSetChanged);
					}
					m_tileset			= value;
					if (m_tileset != null)
					{
						if (m_tileset != null)
						{
							m_tileset.StartWatchingForChange(AnimationFrames_TileSetChanged);
						}
						// The generated texture follows the new tileset only when its adapter
						// reports that a generated map is in use.
						GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
					}
					else
					{
						GeneratedTextureFile = "";
					}
				}
			}
		}
		public TileSetEditor_FramesScrollPanel FramePanel { get; protected set; }
		/// <summary>
		/// Owning list of animation rows; rendering and validation read the row index, selection
		/// and scale from it, so it must be set before either runs.
		/// </summary>
		public TileSetEditor_Animations Animations = null;
		/// <summary>
		/// Row data for this animation; when Unassigned, the frame count comes from its frames
		/// combo box rather than from the tileset.
		/// </summary>
		public TileAnimationInfo		AnimationInfo;
		
		protected int					AnimationIndex
		{
			get
			{
				// The position in the owner's list is also used as the index into the tileset's
				// tileAnimationFrames.
				return Animations.GetListIndex(this);
			}
		}
		protected int					SelectedFrame
		{
			get
			{
				// -1 means this row is not selected and no highlight is drawn; a selected
				// unassigned row always highlights frame 0.
				if (AnimationInfo == Animations.SelectedAnim)
				{
					return AnimationInfo.Unassigned ? 0 : Animations.CurrentFrame;
				}
				return -1;
			}
		}

		//====================================================================================================
		public TileSetEditor_AnimationFrames()
		{
			InvalidFrame							= new GUIStyle();
			InvalidFrame_StyleName					= "tileset_invalid_animation_frames";
			SelectedTileBackground					= new GUIStyle();
			SelectedTileBackground_StyleName		= "tileset_selected_tile_background";
			InvalidTileBackground					= new GUIStyle();
			InvalidTileBackground_StyleName			= "tileset_invalid_tile_background";
			InvalidFrame.Frame.OnTextureLoaded		+= delegate { RequireRender = true; };
			InvalidTileBackground.Frame.OnTextureLoaded += delegate { RequireRender = true; };
			SelectedTileBackground.Frame.OnTextureLoaded += delegate { RequireRender = true; };
			
			StyleName								= "tileset_animation_frames";
			
			// The grid's default content renderer is replaced, so this gadget draws only its frame
			// background itself.
			OnRender								-= RenderContent;
			OnRender								+= FrameDisplay_RenderFrame;
			// Tiles are drawn by the "frames" panel, which can only be found after the layout is
			// created.
			OnLayoutCreated							+= FrameDisplay_LayoutCreated;
		}
		public override void Destroy()
		{
			// The three styles created in the constructor belong to this gadget and are released
			// before the base teardown.
			InvalidFrame.Destroy();
			SelectedTileBackground.Destroy();
			InvalidTileBackground.Destroy();
			
			base.Destroy();
		}

		//====================================================================================================
		public override void BindModelObject(IChangeable _obj)
		{
			// A model that is not a GMTileSet binds as null, which unhooks any previous tileset.
			TileSet						= _obj as GMTileSet;
		}
		public override void UnbindModelObject()
		{
			TileSet						= null;
			
			base.UnbindModelObject();
		}
		//====================================================================================================
		protected void AnimationFrames_TileSetChanged(object _sender, string _property)
		{
			if (_sender == m_tileset)
			{
				// Only spriteId and generated_map can change which generated map applies, so other
				// properties are ignored.
				switch (_property)
				{
					case "spriteId":
					case "generated_map":
						GeneratedTextureFile		= m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
						break;
				}
			}
		}

		//----------------------------------------------------------------------------------------------------
		protected void FrameDisplay_LayoutCreated()
		{
			// The search is recursive; if the layout has no such panel, no tiles are drawn.
			FramePanel							= FindGadget<TileSetEditor_FramesScrollPanel>("frames", true);
			if (FramePanel != null)
			{
				FramePanel.OnClientRender			+= FrameDisplay_RenderTiles;
			}
		}
		//====================================================================================================
		protected void FrameDisplay_RenderFrame(TimeSpan _delta, rect _contentArea)
		{
			bool		valid					= AnimationIsValid();
			// An invalid animation takes both its frame and its colour from the InvalidFrame
			// style.
			GUIFrame	frame					= valid ? this.Frame : InvalidFrame.Frame;
			Colour		col						= valid ? this.ContentColour : InvalidFrame.ContentColour;
			
			// A null or zero colour skips drawing; without a valid frame texture, a flat quad in
			// that colour fills the area.
			if (col != null && col.Value != 0)
			{
				if (frame.Valid)
				{
					frame.RenderFrame(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, col);
				}
				else
				{
					Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, col);
				}
			}
		}
		protected void FrameDisplay_RenderTiles(TimeSpan _delta, rect _renderArea)
		{
			if (m_tileset != null)
			{
				int			t_width					= m_tileset.tileWidth;
				int			t_height				= m_tileset.tileHeight;
				
				int			padding					= m_tileset.out_tilehborder;
				int			spacing					= m_tileset.out_tilevborder;
				
				int			_w						= t_width + padding * 2;
				int			_h						= t_height + spacing * 2;
				
				int			columns					= TotalGeneratedTileColumns;
				
				float		sizeFactor				= Animations.CalculateTileDisplayScale();
				float		scaled_w				= t_width * sizeFactor;
				float		scaled_h				= t_height * sizeFactor;
				// Source region in the generated map; its position is rewritten for each frame,
				// and its size stays one tile without borders.
				rect		im_rect					= new rect(padding, spacing, t_width, t_height);
				rect		tile_rect				= new rect(0.0f, 0.0f, scaled_w, scaled_h);
				rect		invalid_rect			= m_invalidtexture != null ? new rect(0.0f, 0.0f, m_invalidtexture.width, m_invalidtexture.height) : new rect();
				
				int			tileindex				= AnimationIndex;
				int			selectedFrame			= SelectedFrame;
				
				// Gap placed before each frame; wpadding is the step between frames, for example a
				// scaled width of 32 with a border of 4 steps by 36.
				float		halfpadding				= Animations.TileFrameBorder.value;
				float		wpadding				= scaled_w + halfpadding;
				// Tiles are centred vertically in the panel and floored to a whole pixel.
				float		t_y						= (float)Math.Floor((_renderArea.h - scaled_h) * 0.5f) + _renderArea.y;
				rect		t_rect					= new rect(0.0f, t_y, scaled_w, scaled_h);
				
				ResourceList<GMTileAnimation>	animations	= m_tileset.tileAnimationFrames;
				GMTileAnimation	anim				= (tileindex >= 0 && tileindex < animations.Count) ? animations[tileindex] : null;
				
				List<uint>	frames					= (anim != null) ? anim.frames : null;
				int			framecount				= 0;
				
				// With no tileset animation at this index, an unassigned row still draws as many
				// empty slots as its combo box reads; a non-numeric value leaves the count at 0
				// and nothing is drawn.
				if (frames != null)
				{
					framecount						= frames.Count;
				}else if (AnimationInfo.Unassigned)
				{
					int.TryParse(AnimationInfo.FramesComboBox.ValueToString(), out framecount);
				}
				
				if (framecount > 0)
				{
					if (selectedFrame != -1 && SelectedTileBackground.ContentColour != null && SelectedTileBackground.ContentColour.Value != 0)
					{
						// The highlight extends half the frame border, rounded up, past each side
						// of the tile: with a border of 4, highlight_y is 2, so it starts 2 pixels
						// left of the tile, is 4 pixels wider, and spans the full panel height.
						float	highlight_y		= (float)Math.Ceiling(halfpadding * 0.5f);
						float	highlight_x		= selectedFrame * wpadding + _renderArea.x + halfpadding - highlight_y;
						float	highlight_w		= scaled_w + 2.0f * highlight_y;
						if (SelectedTileBackground.Frame.Valid)
						{
							SelectedTileBackground.Frame.RenderFrame(highlight_x, _renderArea.y, highlight_w, _renderArea.h, SelectedTileBackground.ContentColour);
						}
						else
						{
							Scene.DrawQuad(highlight_x, _renderArea.y, highlight_w, _renderArea.h, SelectedTileBackground.ContentColour);
						}
					}
					
					int			tilecount			= TileSet.tile_count;
					// Each builder is sized for one six-vertex quad per frame; the invalid
					// background builder allows nine such quads per frame for its framed style,
					// and is not created when that style has no frame or no visible colour.
					PrimitiveBuilder	backgroundPrims	= (m_backgroundtexture != null) ? new PrimitiveBuilder(ePrimType.TriList, m_backgroundtexture, VertexFormat.Standard2D, framecount * 6, "TileSetEditor_AnimationFrames Backgrounds") : null;
					PrimitiveBuilder	invalidBGPrims	= (InvalidTileBackground.Frame.Valid && InvalidTileBackground.ContentColour != null && InvalidTileBackground.ContentColour.Value != 0) ? new PrimitiveBuilder(ePrimType.TriList, InvalidTileBackground.FrameTexture, VertexFormat.Standard2D, framecount * 6 * 9, "TileSetEditor_AnimationFrames Invalid Backgrounds") : null;
					PrimitiveBuilder	tilePrims		= new PrimitiveBuilder(ePrimType.TriList, m_generatedtexture, VertexFormat.Standard2D, framecount * 6, "TileSetEditor_AnimationFrames Valid Tiles");
					PrimitiveBuilder	invalidPrims	= new PrimitiveBuilder(ePrimType.TriList, m_invalidtexture, VertexFormat.Standard2D, framecount * 6, "TileSetEditor_AnimationFrames Invalid Tiles");
					
					for (int framenum = 0; framenum < framecount; ++framenum)
					{
						// Unassigned rows have no frame list, so every slot gets id 0.
						uint		id				= frames != null ? frames[framenum] : 0;
						
						t_rect.x					= framenum * wpadding + _renderArea.x + halfpadding;
						
						// Id 0 and ids at or past tile_count take the invalid path. Otherwise the
						// id maps row-major to a cell: id 27 with 12 columns, 20 pixel strides and
						// borders of 2 is column 3, row 2, so the source starts at (62, 42).
						if (m_generatedtexture != null && id > 0 && id < tilecount)
						{
							int		imageX			= (int)id % columns;
							int		imageY			= (int)id / columns;
							
							im_rect.x				= padding + imageX * _w;
							im_rect.y				= spacing + imageY * _h;
							
							if (backgroundPrims != null)
							{
								Scene.DrawTexturedQuadRegion(m_backgroundtexture, t_rect, tile_rect, null, backgroundPrims);
							}
							Scene.DrawTexturedQuadRegion(m_generatedtexture, t_rect, im_rect, null, tilePrims);
						}
						else
						{
							if (invalidBGPrims != null)
							{
								InvalidTileBackground.Frame.RenderFrame(t_rect.x, t_rect.y, t_rect.w, t_rect.h, InvalidTileBackground.ContentColour, null, invalidBGPrims);
							}
							// Id 0 gets only the invalid background; the invalid image marks
							// non-zero ids that are out of range or have no generated map.
							if (id > 0 && m_invalidtexture != null)
							{
								Scene.DrawTexturedQuadRegion(m_invalidtexture, t_rect, invalid_rect, null, invalidPrims);
							}
						}
					}
					
					// The builders are ended only after every frame has been added, so each
					// texture's quads are submitted together.
					if (backgroundPrims != null)
					{
						backgroundPrims.End(true);
					}
					if (invalidBGPrims != null)
					{
						invalidBGPrims.End(true);
					}
					
					tilePrims.End(true);
					invalidPrims.End(true);
				}
			}
		}
		
		//====================================================================================================
		protected void Animations_ImageRefUpdated(ImageRef _image)
		{
			// Shared by all three texture references, so any image update triggers a redraw.
			RequireRender						= true;
		}
		//====================================================================================================
		protected bool AnimationIsValid()
		{
			// With no tileset, or an index outside the animation list, there is nothing to check
			// and the row counts as valid.
			if (m_tileset == null)
			{
				return true;
			}
			
			int			index					= AnimationIndex;
			ResourceList<GMTileAnimation>	animations			= m_tileset.tileAnimationFrames;
			int			count					= animations.Count;
			
			if (index < 0 || index >= count)
			{
				return true;
			}
			
			GMTileAnimation anim				= animations[index];
			List<uint>	frames					= anim.frames;
			
			uint		firstTile				= frames[0];
			
			// An animation whose first frame is tile 0 is invalid.
			if (firstTile == 0)
			{
				return false;
			}
			
			int			maxTileID				= m_tileset.tile_count - 1;
			
			// Another animation that starts on the same first tile also makes this one invalid.
			if (animations.Any(delegate(GMTileAnimation _data) { return (_data != anim && _data.frames[0] == firstTile); }))
			{
				return false;
			}
			
			// Every frame id must be at most tile_count - 1; a 0 after the first frame is
			// accepted.
			foreach (uint id in frames)
			{
				if (id > maxTileID)
				{
					return false;
				}
			}
			
			return true;
		}
	}
}
