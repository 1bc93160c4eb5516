/*
 * Previews one tile animation as a single tile and cycles through its frames while PlayAnimation
 * is on. Binding a GMTileSet hooks its change notifications and loads its generated tile map, from
 * which the current frame's tile is cut with row-major grid arithmetic. While playing, a handler
 * on WindowManager.OnProcess recomputes the frame index on each update from the owner's elapsed
 * play time and the tileset's animation speed, and requests a redraw only when that index changes.
 * Load, AddLayout and Save pass layout persistence to LayoutManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Anim;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Dialogs;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.TileSetEditor
{
	public class TileSetEditor_PlayAnimationFrame : GUIBase, IGadget
	{
		protected TextureRef m_invalidtexture = null;
		protected TextureRef m_backgroundtexture = null;
		protected TextureRef m_generatedtexture = null;
		protected GMTileSet	  m_tileset = null;
		public TileSetEditor_Animations Animations = null;
		/// <summary>
		/// Index into the current animation's frame list; it is reset to 0 when playback stops.
		/// </summary>
		private int m_frameindex = 0;
		/// <summary>
		/// Records whether PlayAnimation_Process is subscribed, so that Destroy knows whether to
		/// remove it.
		/// </summary>
		private bool m_playanimation = false;
		
		[CSSFlags(eCSSFlags.Dynamic)] public GUIStyle InvalidTileBackground { get; private set; }
		[CSS("invalid_tile_background", "Style applied behind an invalid tile")] public string InvalidTileBackground_StyleName
		{
			get { return InvalidTileBackground.StyleName; }
			set { InvalidTileBackground.StyleName = value; }
		}
		[CSS("invalid_tile_image", "the texture file path for rendering an invalid tile index")] public string InvalidTileTexture
		{
			get { return (m_invalidtexture == null || m_invalidtexture.GetActualTexture() == null) ? "" : m_invalidtexture.GetActualTexture().ImageRef.filename; }
			set { TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_invalidtexture, Animations_ImageRefUpdated); }
		}
		[CSS("tile_background_image", "the texture file path for rendering behind valid tiles")] public string TileBackgroundTexture
		{
			get { return (m_backgroundtexture == null || m_backgroundtexture.GetActualTexture() == null) ? "" : m_backgroundtexture.GetActualTexture().ImageRef.filename; }
			set { TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_backgroundtexture, Animations_ImageRefUpdated); }
		}
		protected string GeneratedTextureFile { set { TextureRef.UpdateTextureRef(value, ref m_generatedtexture, Animations_ImageRefUpdated); } }
		protected int TotalGeneratedTileColumns
		{
			get
			{
				if (m_generatedtexture == null)
				{
					return 0;
				}
				// Columns in the generated map, at least 1 once a texture exists: a 256 wide map
				// with 16 pixel tiles and a border of 2 gives 12.
				return Math.Max(1, (int)m_generatedtexture.width / (m_tileset.tileWidth + (m_tileset.out_tilehborder * 2)));
			}
		}
		
		public GMTileSet TileSet
		{
			get { return m_tileset; }
			set
			{
				// A redraw is requested even if the same tileset is assigned again.
				RequireRender = true;
				if (m_tileset != value)
				{
					if (m_tileset != null)
					{
						// The previous tileset is unhooked first, so its changes stop refreshing
						// this preview.
						m_tileset.StopWatchingForChange(PlayAnimation_TileSetChanged);
					}
					m_tileset = value;
					if (m_tileset != null)
					{
						m_tileset.StartWatchingForChange(PlayAnimation_TileSetChanged);
						// A generated map texture is loaded only when the adapter reports one in
						// use.
						GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
					}
					else
					{
						GeneratedTextureFile = "";
					}
				}
			}
		}
		/// <summary>
		/// The row index in the owner's list also indexes the tileset's tileAnimationFrames.
		/// </summary>
		protected int AnimationIndex { get { return Animations.GetListIndex(this); } }
		public bool PlayAnimation
		{
			get { return m_playanimation; }
			set
			{
				// Only a real change subscribes or unsubscribes, so repeated assignments never add
				// a second OnProcess handler.
				if (m_playanimation != value)
				{
					if (value)
					{
						WindowManager.OnProcess += PlayAnimation_Process;
						// The frame is computed at once, so the preview is correct before the
						// first process tick.
						CalculateFrame();
					}
					else
					{
						WindowManager.OnProcess -= PlayAnimation_Process;
						m_frameindex = 0;
					}
					m_playanimation = value;
				}
			}
		}
		
		//====================================================================================================
		public TileSetEditor_PlayAnimationFrame()
		{
			InvalidTileBackground			= new GUIStyle();
			InvalidTileBackground_StyleName	= "tileset_invalid_tile_background";
			
			StyleName							= "tileset_play_animation_frame";
			
			OnRender							+= PlayAnimation_RenderFrame;
		}
		//----------------------------------------------------------------------------------------------------
		public override void Destroy()
		{
			// The handler is subscribed only while playing; removing it stops WindowManager from
			// calling into a destroyed gadget.
			if (m_playanimation)
			{
				WindowManager.OnProcess						-= PlayAnimation_Process;
			}
			
			InvalidTileBackground.Destroy();
			
			base.Destroy();
		}
		//----------------------------------------------------------------------------------------------------
		public override void BindModelObject(IChangeable _obj)
		{
			// A model that is not a GMTileSet binds as null and unhooks the current tileset.
			TileSet										= _obj as GMTileSet;
		}
		public override void UnbindModelObject()
		{
			TileSet										= null;
			
			base.UnbindModelObject();
		}
		//====================================================================================================
		protected void PlayAnimation_TileSetChanged(object _sender, string _property)
		{
			if (_sender == m_tileset)
			{
				// Only spriteId and generated_map can change the generated map, so other
				// properties are ignored.
				switch (_property)
				{
					case "spriteId":
					case "generated_map":
						GeneratedTextureFile					= m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
						break;
				}
			}
		}
		protected void PlayAnimation_Process(TimeSpan _delta)
		{
			CalculateFrame();
		}
		
		//----------------------------------------------------------------------------------------------------
		protected void CalculateFrame()
		{
			if (m_tileset != null)
			{
				int				animindex			= AnimationIndex;
				ResourceList<GMTileAnimation>	animations			= m_tileset.tileAnimationFrames;
				GMTileAnimation	anim				= (animindex >= 0 && animindex < animations.Count) ? animations[animindex] : null;
				
				if (anim != null)
				{
					int			prevframe			= 0;
					// A speed of 0 or an empty frame list keeps the frame at 0.
					if (m_tileset.tileAnimationSpeed != 0 && anim.frames.Count > 0)
					{
						int			frame_count		= anim.frames.Count;
						// Speed acts as frames per second, clamped to at least 1: speed 10 gives
						// 0.1 s per frame, so 2.35 s elapsed is step 23, and with 4 frames 23 % 4
						// shows frame 3.
						double		time_between	= 1.0f / Math.Max(1.0f, m_tileset.tileAnimationSpeed);
						// Time comes from the owner's PlayAnimation_ElapsedTime rather than a
						// per-gadget clock, so previews under the same owner step from one clock.
						prevframe					= (int)(Animations.PlayAnimation_ElapsedTime.TotalSeconds / time_between) % frame_count;
					}
					
					// A redraw is requested only when the frame changes, not on every process
					// tick.
					if (m_frameindex != prevframe)
					{
						m_frameindex				= prevframe;
						RequireRender				= true;
					}
				}
			}
		}
		
		//====================================================================================================
		protected void PlayAnimation_RenderFrame(TimeSpan _delta, rect _renderArea)
		{
			if (m_tileset != null)
			{
				int			t_width					= m_tileset.tileWidth;
				int			t_height				= m_tileset.tileHeight;
				
				float		sizeFactor				= Animations.CalculateTileDisplayScale();
				float		scaled_w				= t_width * sizeFactor;
				float		scaled_h				= t_height * sizeFactor;
				// The tile is centred both ways in the render area and floored to whole pixels.
				float		t_x						= (float)Math.Floor((_renderArea.w - scaled_w) * 0.5f) + _renderArea.x;
				float		t_y						= (float)Math.Floor((_renderArea.h - scaled_h) * 0.5f) + _renderArea.y;
				
				rect		t_rect					= new rect(t_x, t_y, scaled_w, scaled_h);
				
				ResourceList<GMTileAnimation>	animations			= m_tileset.tileAnimationFrames;
				int			animindex				= AnimationIndex;
				// 0 stands for no tile, which is also the result when the animation or frame index
				// is out of range.
				uint		tileIndex				= 0;
				
				if (animindex >= 0 && animindex < animations.Count)
				{
					List<uint> frames				= animations[animindex].frames;
					// The stored index is checked against the current frame list before it is
					// used.
					if (m_frameindex >= 0 && m_frameindex < frames.Count)
					{
						tileIndex					= frames[m_frameindex];
					}
				}
				
				// A tile is drawn only for a non-zero id below tile_count while a generated map is
				// present; any other case takes the invalid path.
				if (m_generatedtexture != null && tileIndex > 0 && tileIndex < m_tileset.tile_count)
				{
					int			padding				= m_tileset.out_tilehborder;
					int			spacing				= m_tileset.out_tilevborder;
					
					int			_w					= t_width + padding * 2;
					int			_h					= t_height + spacing * 2;
					
					int			columns				= TotalGeneratedTileColumns;
					
					// Row-major lookup: id 27 with 12 columns is cell (3, 2), and each cell step
					// is one tile plus both borders.
					int			imageX				= (int)tileIndex % columns;
					int			imageY				= (int)tileIndex / columns;
					
					rect		im_rect				= new rect(padding + imageX * _w, spacing + imageY * _h, t_width, t_height);
					
					if (m_backgroundtexture != null)
					{
						// The background texture is sampled from its origin at the tile's
						// on-screen size.
						Scene.DrawTexturedQuadRegion(m_backgroundtexture, t_rect, new rect(0.0f, 0.0f, t_rect.w, t_rect.h, false));
					}
					Scene.DrawTexturedQuadRegion(m_generatedtexture, t_rect, im_rect);
				}
				else
				{
					// The invalid background is drawn only when its style has a frame texture and
					// a visible colour; the invalid image is then added for non-zero ids.
					if (InvalidTileBackground.Frame.Valid && InvalidTileBackground.ContentColour != null && InvalidTileBackground.ContentColour.Value != 0)
					{
						InvalidTileBackground.Frame.RenderFrame(t_rect.x, t_rect.y, t_rect.w, t_rect.h, InvalidTileBackground.ContentColour);
					}
					
					if (tileIndex > 0 && m_invalidtexture != null)
					{
						rect		im_rect				= new rect(0.0f, 0.0f, m_invalidtexture.width, m_invalidtexture.height);
						Scene.DrawTexturedQuadRegion(m_invalidtexture, t_rect, im_rect);
					}
				}
			}
		}
		
		//====================================================================================================
		protected void Animations_ImageRefUpdated(ImageRef _image)
		{
			// Shared by all three texture references, so any image update requests a redraw.
			RequireRender						= true;
		}
		
		//====================================================================================================
		public void Load(XmlElement _node)
		{
			// These three methods meet IGadget by delegating to LayoutManager's generic load,
			// layout and save helpers.
			LayoutManager.BasicLoad<TileSetEditor_PlayAnimationFrame>(this, _node);
		}
		public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
		{
			LayoutManager.BasicAddLayout<TileSetEditor_PlayAnimationFrame>(this, _node, _instance, true);
		}
		public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
		}
	}
}
